using System;

namespace StrongholdEuropeDE.Runtime {
    /// <summary>
    /// The base (V1) alliance transitions of a relation. The V2 state machine runs these first
    /// and then adjusts its own scores. Each leaves the relation in the shape the V1 save
    /// validator accepts: no offer and no demand while allied, -1 as the issued day of no offer,
    /// and locks and grace periods counted from the given day.
    /// </summary>
    internal static class DiplomacyStateMachine {
        /// <summary>
        /// A starting alliance gets the longer grace period before support is expected.
        /// </summary>
        internal static void BeginAlliance(RelationState relation, int gameDay, bool startingAlliance, DiplomacyRules rules) {
            Require(relation, gameDay, rules);
            relation.Allied = true;
            relation.StartingAlliance = startingAlliance;
            relation.PendingOffer = false;
            relation.PendingOfferIssuedDay = -1;
            relation.Demand = null;
            relation.AllianceGraceUntilDay = checked(gameDay +
                (startingAlliance ? rules.StartingAllianceGraceDays : rules.NewAllianceGraceDays));
        }

        /// <summary>
        /// Ends the alliance and locks new requests and offers for BreakLockDays (a longer lock
        /// already in place stays).
        /// </summary>
        internal static void BreakAlliance(RelationState relation, int gameDay, DiplomacyRules rules) {
            Require(relation, gameDay, rules);
            relation.Allied = false;
            relation.StartingAlliance = false;
            relation.PendingOffer = false;
            relation.PendingOfferIssuedDay = -1;
            relation.Demand = null;
            relation.AllianceGraceUntilDay = 0;
            int lockedUntil = checked(gameDay + rules.BreakLockDays);
            relation.RelationshipBlockedUntilDay = Math.Max(relation.RelationshipBlockedUntilDay, lockedUntil);
            relation.SpontaneousOfferBlockedUntilDay = Math.Max(relation.SpontaneousOfferBlockedUntilDay, lockedUntil);
        }

        internal static void BeginPendingOffer(RelationState relation, int gameDay) {
            if (relation == null) throw new ArgumentNullException("relation");
            if (!DiplomacyLogicalClock.IsValidSavedDay(gameDay)) throw new ArgumentOutOfRangeException("gameDay");
            relation.PendingOffer = true;
            relation.PendingOfferIssuedDay = gameDay;
        }

        /// <summary>
        /// The player declined the pending offer: no new offer for OfferRejectionLockDays.
        /// </summary>
        internal static void RejectPendingOffer(RelationState relation, int gameDay, DiplomacyRules rules) {
            RejectOffer(relation, gameDay, rules);
        }

        internal static void RejectSpontaneousOffer(RelationState relation, int gameDay, DiplomacyRules rules) {
            RejectOffer(relation, gameDay, rules);
        }

        private static void RejectOffer(RelationState relation, int gameDay, DiplomacyRules rules) {
            Require(relation, gameDay, rules);
            relation.PendingOffer = false;
            relation.PendingOfferIssuedDay = -1;
            relation.SpontaneousOfferBlockedUntilDay = Math.Max(relation.SpontaneousOfferBlockedUntilDay,
                checked(gameDay + rules.OfferRejectionLockDays));
        }

        private static void Require(RelationState relation, int gameDay, DiplomacyRules rules) {
            if (relation == null) throw new ArgumentNullException("relation");
            if (!DiplomacyLogicalClock.IsValidSavedDay(gameDay)) throw new ArgumentOutOfRangeException("gameDay");
            if (rules == null || rules.Validate() != null) throw new InvalidOperationException("diplomacy rules are invalid");
        }
    }
}
