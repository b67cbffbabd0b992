using System;
using System.Linq;

namespace StrongholdEuropeDE.Runtime {
    /// <summary>
    /// The local player's relationship with one AI coalition: the base (V1) record plus the V2
    /// extension. Day fields use -1 for "never"; PendingOfferIssuedDay is -1 while no offer waits.
    /// </summary>
    internal sealed class RelationState {
        internal string CoalitionId;
        internal decimal Goodwill;
        internal int LastGiftDay = -1;
        internal int LastProcessedDay = -1;
        internal int LastOfferAttemptDay = -1;
        internal int OfferAttemptCounter;
        internal decimal GiftValueSinceOfferAttempt;
        internal int SpontaneousOfferBlockedUntilDay;
        internal int RelationshipBlockedUntilDay;
        internal int AllianceGraceUntilDay;
        internal bool Allied;
        internal bool StartingAlliance;
        internal bool PendingOffer;
        internal int PendingOfferIssuedDay = -1;
        internal GoodsDemand Demand;
        internal DiplomacyV2RelationState V2;
    }

    /// <summary>
    /// An AI team ("team:N") or a lone AI lord ("player:N") that acts as one party. OriginalTeams
    /// runs parallel to MemberPlayerIds.
    /// </summary>
    internal sealed class CoalitionState {
        internal string CoalitionId;
        internal int[] MemberPlayerIds;
        internal int[] OriginalTeams;
        internal int SendGoodsMargin;
        internal long Economy;
        internal long Military;
        internal int Target;
        internal bool StartingAlly;
        internal bool Allied;
    }

    /// <summary>
    /// Goods an AI coalition asks for. It is complete once every item is delivered in full.
    /// </summary>
    internal sealed class GoodsDemand {
        internal int IssuedDay;
        internal int ExpiresDay;
        internal bool IsUltimatum;
        internal DemandItem[] Items;
        internal DiplomacyV2DemandPurpose V2Purpose;
        internal int V2Urgency;

        internal bool Complete {
            get { return Items != null && Items.Length > 0 && Items.All(item => item != null && item.RemainingAmount == 0); }
        }

        /// <summary>
        /// Credits a delivery to the item of that good, up to what it still lacks, and returns the
        /// amount taken. A good the demand does not name takes nothing.
        /// </summary>
        internal int ApplyDelivery(int goodId, int amount) {
            if (Items == null || amount <= 0) return 0;
            DemandItem item = Items.FirstOrDefault(value => value != null && value.GoodId == goodId);
            if (item == null) return 0;
            int accepted = Math.Min(amount, item.RemainingAmount);
            item.DeliveredAmount += accepted;
            return accepted;
        }
    }

    internal sealed class DemandItem {
        internal int GoodId;
        internal int UnitValue;
        internal int RequiredAmount;
        internal int DeliveredAmount;

        internal int RemainingAmount {
            get { return Math.Max(0, RequiredAmount - DeliveredAmount); }
        }
    }

    /// <summary>
    /// A good a coalition lacks. RelativeNeed above 0 means needed; UnitValue is the frozen price.
    /// </summary>
    internal sealed class GoodNeed {
        internal int GoodId;
        internal decimal RelativeNeed;
        internal int UnitValue;
    }

    internal sealed class DiplomacyRequestResult {
        internal DiplomacyRequestOutcome Outcome;
        internal GoodsDemand Demand;
    }

    /// <summary>
    /// The game's team assignment as the team transaction sees it.
    /// </summary>
    internal interface IDiplomacyTeamPort {
        int GetTeam(int playerId);
        void SetTeam(int playerId, int team);
    }
}
