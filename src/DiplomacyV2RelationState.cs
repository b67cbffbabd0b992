/*
 * Keeps the diplomacy state for one relation and the rules for a staged vassal action.
 * DiplomacyV2RelationState is a mutable set of counters, days, offers and pending decisions, and
 * Clone copies it with its own gift-memory list. DiplomacyV2VassalActions stages a pending vassal
 * action by copying anchor values out of that state. Matches then rejects the action as soon as
 * any anchor differs from the live fields, and Validate throws when the stored anchors are
 * inconsistent. The submission profile derives a minimum pressure band from a temperament, and the
 * assessment class only carries submission results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Other code reads and writes this relation record directly through its internal fields. Day
    /// and player-id fields that start at -1 begin with no value, TrustCeiling starts at 100 and
    /// every other field starts at its type default.
    /// </summary>
    internal sealed class DiplomacyV2RelationState
    {
        internal DiplomacyV2PersonalityKind Personality;
        internal decimal Trust;
        internal decimal Gratitude;
        internal decimal Respect;
        internal decimal Grudge;
        internal DiplomacyV2NegotiationStage Stage;
        internal DiplomacyV2AgreementKind Agreement;
        internal int AgreementUntilDay;
        internal int LastGiftGoodId;
        internal int RepeatedGiftCount;
        internal int FulfilledDemands;
        internal int MissedDemands;
        internal int BrokenAgreements;
        internal int MaintenanceDueDay;
        internal int MaintenanceWarningLevel;
        internal decimal StrategicLeverage;
        internal decimal LastCreditedGiftValue;
        internal DiplomacyV2EventKind LastEvent;
        internal decimal Reliability;
        internal decimal PositiveMomentum;
        internal decimal NegativeMomentum;
        internal int NegotiationRequestsWithoutGift;
        internal int FailedNegotiations;
        internal int ConsecutiveMissedDemands;
        internal int PrimaryLordId = -1;
        internal int LastStrategicDay = -1;
        internal int LastInteractionDay = -1;
        internal int LastHostileActDay = -1;
        internal int HostileActs;
        internal int LastEventDay = -1;
        internal decimal TrustCeiling = 100m;
        internal int LastPositiveEventDay = -1;
        internal int LastNegativeEventDay = -1;
        internal int LastNegotiationRequestDay = -1;
        internal int ManualTreatyEnds;
        internal int TreacherousAttacks;
        internal int MilitaryIncursions;
        internal int AllianceAbandonments;
        internal int ObservedAllianceAbandonments;
        internal int BreachPoints;
        internal decimal RestitutionOutstandingValue;
        internal bool AllianceTermsFulfilled;
        internal int LastMilitaryIncursionDay = -1;
        internal int LastSupportDay = -1;
        internal decimal StrategicThreat;
        internal decimal StrategicDependency;
        internal decimal CoalitionValue;
        internal int CommonEnemyCoalitions;
        internal int HostileCoalitions;
        internal int PlayerAllianceCount;
        internal List<DiplomacyV2GiftMemory> GiftMemory = new List<DiplomacyV2GiftMemory>();
        internal decimal MaintenanceCredit;
        internal decimal SupportValueSinceMaintenance;
        internal int FulfilledSupportStreak;
        internal int UltimatumsIssued;
        internal int VariedGiftStreak;
        internal DiplomacyV2GoodCategory LastGiftCategory;
        internal decimal LifetimeCreditedGiftValue;
        internal int TributeGoodId;
        internal int TributeAmount;
        internal int TributeIntervalDays;
        internal int TributeMissedCycles;
        internal int TributePaidCycles;
        internal int TributeDefaults;
        internal bool TributeReassessmentPending;
        internal int TributeNextDueDay = -1;
        internal DiplomacyV2VassalRole VassalRole;
        internal int VassalPlayerId = -1;
        internal int VassalOverlordPlayerId = -1;
        internal int VassalSinceDay = -1;
        internal int VassalEqualityNextAllowedDay;
        internal int VassalEqualityRequestedDay = -1;
        internal int VassalEqualityLastResponseDay = -1;
        internal int VassalEqualityResponseDaysRemaining;
        internal int VassalStrengthEdgeDays;
        internal int VassalReleases;
        internal int VassalRebellions;
        internal int PendingVassalOverlordPlayerId;
        internal int PendingVassalTributeAmount;
        internal int PendingVassalOfferDay = -1;
        internal int SubmissionPressureDays;
        internal int SubmissionPressureRuleVersion;
        internal int SubmissionNextOfferDay;
        internal int SubmissionNextDemandDay;
        internal int SubmissionOfferPlayerId;
        internal int SubmissionOfferLordId;
        internal int SubmissionOfferTributeAmount;
        internal int SubmissionOfferCreatedDay = -1;
        internal int SubmissionResponseDaysRemaining;
        internal bool SubmissionOfferAccepted;
        internal bool SubmissionAcceptancePending;
        internal int SubmissionLastComparedDay = -1;
        internal DiplomacyV2SubmissionOfferOrigin SubmissionOfferOrigin;
        /// <summary>
        /// Stage fills these anchor fields. Their defaults are 0 for the ids, quote and release
        /// count and -1 for the two days. Clear writes the same values, and Validate requires them
        /// whenever no action is pending, so a freshly built state passes.
        /// </summary>
        internal DiplomacyV2VassalActionKind PendingVassalAction;
        internal int PendingVassalActionVassalPlayerId;
        internal int PendingVassalActionOverlordPlayerId;
        internal int PendingVassalActionSinceDay = -1;
        internal int PendingVassalActionRequestDay = -1;
        internal int PendingVassalActionQuoteAmount;
        internal int PendingVassalActionReleaseCount;
        internal DiplomacyV2RelationshipDecisionKind PendingRelationshipDecision;
        internal int PendingRelationshipDecisionPlayerId;
        internal int PendingRelationshipDecisionDay = -1;
        internal string PendingRelationshipDecisionContract;
        internal bool ImportedFromV1;
        internal int MigrationSourceVersion;
        /// <summary>
        /// MemberwiseClone copies every field, which would leave both objects sharing one
        /// GiftMemory list. Rebuilding it from cloned entries keeps later gift edits on either copy
        /// apart, and a null list becomes an empty one in the clone.
        /// </summary>
        internal DiplomacyV2RelationState Clone()
        {
            DiplomacyV2RelationState clone = (DiplomacyV2RelationState)MemberwiseClone();
            clone.GiftMemory = GiftMemory == null ? new List<DiplomacyV2GiftMemory>() : GiftMemory.Select(memory => memory.Clone()).ToList();
            return clone;
        }
    }

    /// <summary>
    /// These helpers guard a vassal action waiting for confirmation. Stage records a snapshot of
    /// the contract it answers, and Matches re-checks that snapshot against the current relation so
    /// a stale action cannot be applied.
    /// </summary>
    internal static class DiplomacyV2VassalActions
    {
        /// <summary>
        /// Accepting or refusing subjugation answers a pending offer and needs no vassalage to
        /// exist yet.
        /// </summary>
        internal static bool IsSubjugation(DiplomacyV2VassalActionKind kind)
        {
            return kind == DiplomacyV2VassalActionKind.AcceptSubjugation || kind == DiplomacyV2VassalActionKind.RefuseSubjugation;
        }

        internal static bool IsEquality(DiplomacyV2VassalActionKind kind)
        {
            return kind == DiplomacyV2VassalActionKind.GrantEquality || kind == DiplomacyV2VassalActionKind.RejectEquality;
        }

        /// <summary>
        /// A null state counts as having nothing pending.
        /// </summary>
        internal static bool HasPending(DiplomacyV2RelationState s)
        {
            return s != null && s.PendingVassalAction != DiplomacyV2VassalActionKind.None;
        }

        /// <summary>
        /// This writes exactly the values Validate expects for an idle state, so it must reset
        /// every anchor field and not only the kind.
        /// </summary>
        internal static void Clear(DiplomacyV2RelationState s)
        {
            if (s == null) return;
            s.PendingVassalAction = DiplomacyV2VassalActionKind.None;
            s.PendingVassalActionVassalPlayerId = 0;
            s.PendingVassalActionOverlordPlayerId = 0;
            s.PendingVassalActionSinceDay = -1;
            s.PendingVassalActionRequestDay = -1;
            s.PendingVassalActionQuoteAmount = 0;
            s.PendingVassalActionReleaseCount = 0;
        }

        /// <summary>
        /// The action must be pending on an allied relation with an Alliance agreement. Both player
        /// ids must fall in 1 to 8 and differ, and the release count must be unchanged since
        /// staging, so a release recorded in between voids the action.
        /// </summary>
        internal static bool Matches(RelationState relation, int local)
        {
            DiplomacyV2RelationState s = relation == null ? null : relation.V2;
            if (!HasPending(s) || !relation.Allied || s.Agreement != DiplomacyV2AgreementKind.Alliance
                || s.PendingVassalActionVassalPlayerId < 1 || s.PendingVassalActionVassalPlayerId > 8
                || s.PendingVassalActionOverlordPlayerId < 1 || s.PendingVassalActionOverlordPlayerId > 8
                || s.PendingVassalActionVassalPlayerId == s.PendingVassalActionOverlordPlayerId
                || s.PendingVassalActionReleaseCount != s.VassalReleases) return false;
            DiplomacyV2VassalActionKind kind = s.PendingVassalAction;
            // For subjugation there must be no active vassalage and the local player must be the
            // vassal. The anchors must still equal the pending offer's overlord, day and tribute,
            // and the tribute must lie within the vassalage limits. An outstanding ultimatum also
            // blocks it.
            if (IsSubjugation(kind))
                return !DiplomacyV2Vassalage.IsActive(s) && s.PendingVassalActionVassalPlayerId == local
                    && s.PendingVassalActionSinceDay == -1 && s.PendingVassalActionOverlordPlayerId == s.PendingVassalOverlordPlayerId
                    && s.PendingVassalActionRequestDay == s.PendingVassalOfferDay && s.PendingVassalActionQuoteAmount == s.PendingVassalTributeAmount
                    && s.PendingVassalActionRequestDay >= 0 && s.PendingVassalActionQuoteAmount >= DiplomacyV2Vassalage.MinimumTributeAmount
                    && s.PendingVassalActionQuoteAmount <= DiplomacyV2Vassalage.MaximumTributeAmount
                    && !DiplomacyV2StateMachine.HasOutstandingUltimatum(relation);
            // Every other kind acts on an existing vassalage, so the active vassal, overlord and
            // start day must equal the anchors and no quote may be stored.
            if (!DiplomacyV2Vassalage.IsActive(s) || s.PendingVassalActionVassalPlayerId != s.VassalPlayerId
                || s.PendingVassalActionOverlordPlayerId != s.VassalOverlordPlayerId || s.PendingVassalActionSinceDay != s.VassalSinceDay
                || s.PendingVassalActionQuoteAmount != 0) return false;
            // Granting or rejecting equality is only the overlord's move, and only while the same
            // equality request, identified by its day, is still open.
            if (IsEquality(kind))
                return s.VassalOverlordPlayerId == local && DiplomacyV2Vassalage.EqualityRequestOpen(s)
                    && s.PendingVassalActionRequestDay == s.VassalEqualityRequestedDay;
            // Release belongs to the overlord and ClaimEquality to the vassal, and neither carries
            // a request day. Any other kind falls through to false.
            return s.PendingVassalActionRequestDay == -1 && ((kind == DiplomacyV2VassalActionKind.Release && s.VassalOverlordPlayerId == local)
                || (kind == DiplomacyV2VassalActionKind.ClaimEquality && s.VassalPlayerId == local));
        }

        /// <summary>
        /// Staging fails on a null relation, on None, or when another action is already pending, so
        /// it never overwrites one.
        /// </summary>
        internal static bool Stage(RelationState relation, int local, DiplomacyV2VassalActionKind kind)
        {
            DiplomacyV2RelationState s = relation == null ? null : relation.V2;
            if (s == null || HasPending(s) || kind == DiplomacyV2VassalActionKind.None) return false;
            // Anchors come from the offer fields for subjugation and from the live vassalage
            // otherwise. For example, with a pending offer from overlord 3 on day 12 for tribute
            // 50, a subjugation staged by local player 2 stores vassal 2, overlord 3, since -1,
            // request day 12 and quote 50.
            s.PendingVassalAction = kind;
            s.PendingVassalActionVassalPlayerId = IsSubjugation(kind) ? local : s.VassalPlayerId;
            s.PendingVassalActionOverlordPlayerId = IsSubjugation(kind) ? s.PendingVassalOverlordPlayerId : s.VassalOverlordPlayerId;
            s.PendingVassalActionSinceDay = IsSubjugation(kind) ? -1 : s.VassalSinceDay;
            s.PendingVassalActionRequestDay = IsSubjugation(kind) ? s.PendingVassalOfferDay : IsEquality(kind) ? s.VassalEqualityRequestedDay : -1;
            s.PendingVassalActionQuoteAmount = IsSubjugation(kind) ? s.PendingVassalTributeAmount : 0;
            s.PendingVassalActionReleaseCount = s.VassalReleases;
            // The fresh snapshot is checked at once. On failure it is cleared so that no
            // half-valid pending action stays behind.
            if (Matches(relation, local)) return true;
            Clear(s);
            return false;
        }

        /// <summary>
        /// This check throws rather than repairing. The relation and its V2 state are read without
        /// a null check.
        /// </summary>
        internal static void Validate(RelationState relation, int local, int day)
        {
            DiplomacyV2RelationState s = relation.V2;
            if (!HasPending(s))
            {
                // An idle state must carry only the reset anchor values, so leftovers from an
                // action that was not cleared are caught here.
                if (s.PendingVassalActionVassalPlayerId != 0 || s.PendingVassalActionOverlordPlayerId != 0
                    || s.PendingVassalActionSinceDay != -1 || s.PendingVassalActionRequestDay != -1
                    || s.PendingVassalActionQuoteAmount != 0 || s.PendingVassalActionReleaseCount != 0)
                    throw new InvalidOperationException("inactive vassal action retains contract anchors");
                return;
            }
            // A pending action must still match its contract, and neither anchored day may lie
            // after the given day.
            if (!Matches(relation, local) || s.PendingVassalActionSinceDay > day || s.PendingVassalActionRequestDay > day)
                throw new InvalidOperationException("pending vassal action does not match its contract");
        }
    }

    /// <summary>
    /// This holds a lord's fixed submission settings. Only MinimumPressureBand is derived, while
    /// the other fields store the constructor arguments as given.
    /// </summary>
    internal sealed class DiplomacyV2SubmissionProfile
    {
        internal readonly int LordId;
        internal readonly DiplomacyV2SubmissionTemperament Temperament;
        internal readonly int MinimumPressureBand;
        internal readonly int RequiredPressureDays;
        internal readonly int ChanceBonusPercent;
        internal DiplomacyV2SubmissionProfile(int lordId, DiplomacyV2SubmissionTemperament temperament, int days, int bonus = 0)
        {
            LordId = lordId; Temperament = temperament; RequiredPressureDays = days; ChanceBonusPercent = bonus;
            // Unyielding maps to band 4, Proud to 3, Steadfast to 2, and any other temperament to
            // 1. A Proud lord therefore needs a pressure band of at least 3.
            MinimumPressureBand = temperament == DiplomacyV2SubmissionTemperament.Unyielding ? 4
                : temperament == DiplomacyV2SubmissionTemperament.Proud ? 3
                : temperament == DiplomacyV2SubmissionTemperament.Steadfast ? 2 : 1;
        }
    }

    /// <summary>
    /// This is a mutable result holder with no logic of its own, so whoever computes an assessment
    /// fills every field.
    /// </summary>
    internal sealed class DiplomacyV2SubmissionAssessment
    {
        internal DiplomacyV2SubmissionProfile Profile;
        internal DiplomacyV2SubmissionAvailability Availability;
        internal int PressureBand;
        internal int PressureDays;
        internal int RequiredPressureDays;
        internal int ChancePercent;
        internal int NextAttemptDay;
        internal bool CanAttempt;
    }

}
