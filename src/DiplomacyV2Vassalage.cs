/*
 * Manages a vassal relationship stored on a relation's V2 state. Offers are first staged into
 * pending fields. Establish turns an allied relation into a vassal pair and records the role as
 * seen by the local player. Release and ClearWithoutRelease tear it down, and only Release counts
 * a release. Repeated strength comparisons build a streak that lets the vassal open an equality
 * request. That request's response window counts down on presented days and closes with a
 * cooldown. Ratio tests, tribute sizing and a rebellion score supply the numbers. Normalize
 * repairs saved fields so role, ids and agreement stay consistent.
 */
namespace StrongholdEuropeDE.Runtime
{
    using System;

    internal static class DiplomacyV2Vassalage
    {
        /// <summary>
        /// 400 percent means the strong side needs four times the weak side's military.
        /// </summary>
        internal const int SubjugationRatioPercent = 400;
        internal const int SubjugationMinimumMilitaryValue = 250;
        internal const int SubjugationEdgeDays = 5;
        internal const int RebellionEdgeDays = 5;
        internal const int MinimumTermDays = 40;
        internal const int EqualityRequestGraceDays = 10;
        internal const int EqualityRequestCooldownDays = 20;
        internal const int PressureRatioPercent = 200;
        /// <summary>
        /// The weak side counts as near defeat at or below 20 percent of the strongest military on
        /// the map.
        /// </summary>
        internal const int NearDefeatPercentOfStrongest = 20;
        internal const int MinimumTributeAmount = 25;
        internal const int MaximumTributeAmount = 1000;
        /// <summary>
        /// Divides the coalition target in TributeAmountFor, e.g. 4000 gives 500.
        /// </summary>
        internal const int TributeTargetDivisor = 8;
        internal const int RebellionBreakThreshold = 40;

        internal static bool IsActive(DiplomacyV2RelationState state)
        {
            return state != null && state.VassalRole != DiplomacyV2VassalRole.None;
        }

        /// <summary>
        /// Only records a pending offer and does not create the vassalage.
        /// </summary>
        internal static bool StageVassalOffer(
            RelationState relation,
            int overlordPlayer,
            int amount,
            int day)
        {
            // Rejected when not allied, already a vassal pair, an ultimatum is outstanding,
            // another offer is pending, the overlord id is outside 1 to 8, the amount is outside
            // 25 to 1000, or the day is invalid.
            if (relation == null || relation.V2 == null || !relation.Allied || IsActive(relation.V2) ||
                DiplomacyV2StateMachine.HasOutstandingUltimatum(relation) ||
                relation.V2.PendingVassalOverlordPlayerId != 0 ||
                overlordPlayer < 1 ||
                overlordPlayer > 8 ||
                amount < MinimumTributeAmount || amount > MaximumTributeAmount ||
                !DiplomacyLogicalClock.IsValidSavedDay(day))
            {
                return false;
            }
            relation.V2.PendingVassalOverlordPlayerId = overlordPlayer;
            relation.V2.PendingVassalTributeAmount = amount;
            relation.V2.PendingVassalOfferDay = day;
            return true;
        }

        internal static bool ObeysOrders(DiplomacyV2RelationState state)
        {
            // A vassal with an open equality request or any missed tribute cycle does not obey.
            return IsActive(state) && !EqualityRequestOpen(state) && state.TributeMissedCycles == 0;
        }

        internal static int VassalOf(DiplomacyV2RelationState state)
        {
            // -1 signals that no vassalage is active.
            return IsActive(state) ? state.VassalPlayerId : -1;
        }

        internal static int OverlordOf(DiplomacyV2RelationState state)
        {
            return IsActive(state) ? state.VassalOverlordPlayerId : -1;
        }

        internal static bool CoalitionIsVassal(DiplomacyV2RelationState state)
        {
            return state != null && state.VassalRole == DiplomacyV2VassalRole.CoalitionIsVassal;
        }

        internal static bool LocalIsVassal(DiplomacyV2RelationState state)
        {
            return state != null && state.VassalRole == DiplomacyV2VassalRole.LocalIsVassal;
        }

        /// <summary>
        /// Integer test that truncates. Weak 100 needs at least 400. A weak value of 0 or below
        /// still needs 1, so any positive strong value passes. A strong value of 0 or below always
        /// fails.
        /// </summary>
        internal static bool SubjugationRatioReached(long strongMilitary, long weakMilitary)
        {
            if (strongMilitary <= 0)
            {
                return false;
            }
            long requiredAbsolute = Math.Max(0L, weakMilitary) * SubjugationRatioPercent / 100L;
            long required = Math.Max(1L, requiredAbsolute);
            return strongMilitary >= required;
        }

        /// <summary>
        /// Stricter than SubjugationRatioReached: strong must be at least 250, and decimal
        /// arithmetic avoids truncation and long overflow.
        /// </summary>
        internal static bool SubjugationWarranted(
            long strongMilitary,
            long weakMilitary,
            long strongestOnMap)
        {
            if (strongMilitary < SubjugationMinimumMilitaryValue || weakMilitary < 0)
            {
                return false;
            }
            if (strongMilitary >= (decimal)weakMilitary *
                SubjugationRatioPercent / 100m)
            {
                return true;
            }
            // Second route: at least double the weak side while the weak side is near defeat.
            // Example: strong 300, weak 120, strongest 1000 fails 300 >= 480, but passes because
            // 300 >= 240 and 120 <= 200.
            bool pressure = strongMilitary >=
                            (decimal)weakMilitary *
                            PressureRatioPercent / 100m;
            bool weakNearDefeat = strongestOnMap > 0 &&
                                  weakMilitary <=
                                  (decimal)strongestOnMap *
                                  NearDefeatPercentOfStrongest / 100m;
            return pressure && weakNearDefeat;
        }

        /// <summary>
        /// Examples: target 4000 gives 500, target 100 gives 12 raised to 25, and target 20000
        /// gives 2500 capped at 1000.
        /// </summary>
        internal static int TributeAmountFor(int coalitionTarget)
        {
            if (coalitionTarget <= 0)
            {
                return MinimumTributeAmount;
            }
            int proportional = coalitionTarget / TributeTargetDivisor;
            return proportional < MinimumTributeAmount ? MinimumTributeAmount :
                   proportional > MaximumTributeAmount ? MaximumTributeAmount : proportional;
        }

        /// <summary>
        /// Takes 2 percent, rounds halves away from zero, then clamps to 25 to 1000. For example,
        /// 3025 gives 60.5, which rounds to 61. Negative strength counts as 0 and yields 25.
        /// </summary>
        internal static int TributeAmountForEconomy(long economicStrength)
        {
            decimal proportional = decimal.Round(
                Math.Max(0L, economicStrength) * 0.02m,
                0,
                MidpointRounding.AwayFromZero);
            return (int)Math.Max(
                MinimumTributeAmount,
                Math.Min(MaximumTributeAmount, proportional));
        }

        /// <summary>
        /// Checks the vassal id first, so a local player matching both ids gets LocalIsVassal; any
        /// other local player gives WithinCoalition.
        /// </summary>
        internal static DiplomacyV2VassalRole RoleFor(int vassalPlayerId, int overlordPlayerId, int localPlayerId)
        {
            if (vassalPlayerId == localPlayerId)
            {
                return DiplomacyV2VassalRole.LocalIsVassal;
            }
            if (overlordPlayerId == localPlayerId)
            {
                return DiplomacyV2VassalRole.CoalitionIsVassal;
            }
            return DiplomacyV2VassalRole.WithinCoalition;
        }

        /// <summary>
        /// Needs an allied relation on an Alliance agreement, with no active vassal pair and no
        /// outstanding ultimatum, and distinct positive ids. Only a negative day is rejected here,
        /// not other invalid days. No tribute schedule is set.
        /// </summary>
        internal static bool Establish(
            RelationState relation,
            int vassalPlayerId,
            int overlordPlayerId,
            int localPlayerId,
            int day)
        {
            if (relation == null || !relation.Allied)
            {
                return false;
            }
            DiplomacyV2RelationState state = relation.V2;
            if (state == null || day < 0 || IsActive(state) ||
                DiplomacyV2StateMachine.HasOutstandingUltimatum(relation) ||
                state.Agreement != DiplomacyV2AgreementKind.Alliance)
            {
                return false;
            }
            if (vassalPlayerId <= 0 || overlordPlayerId <= 0 ||
                vassalPlayerId == overlordPlayerId)
            {
                return false;
            }

            state.VassalPlayerId = vassalPlayerId;
            state.VassalOverlordPlayerId = overlordPlayerId;
            state.VassalRole = RoleFor(vassalPlayerId, overlordPlayerId, localPlayerId);
            state.VassalSinceDay = day;
            // Clears equality state, strength streak and pending offer so that nothing from before
            // the vassalage carries over. It then closes any submission offer and suspends vassal
            // maintenance.
            ClearEqualityResponse(state);
            state.VassalEqualityNextAllowedDay = 0;
            state.VassalStrengthEdgeDays = 0;
            ClearPendingOffer(state);
            DiplomacyV2Submission.CloseOffer(state, day, false);
            DiplomacyV2StateMachine.SuspendVassalMaintenance(relation);
            return true;
        }

        /// <summary>
        /// The pending vassal action is cleared only when it is a subjugation, so any other action
        /// kind survives.
        /// </summary>
        internal static void ClearPendingOffer(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            if (DiplomacyV2VassalActions.IsSubjugation(state.PendingVassalAction))
            {
                DiplomacyV2VassalActions.Clear(state);
            }
            state.PendingVassalOverlordPlayerId = 0;
            state.PendingVassalTributeAmount = 0;
            state.PendingVassalOfferDay = -1;
        }

        /// <summary>
        /// Counts a release only when a pair was active. Unlike ClearWithoutRelease, it leaves the
        /// pending offer, the submission offer and the agreement kind untouched. Its tribute
        /// schedule is wiped.
        /// </summary>
        internal static void Release(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            if (IsActive(state))
            {
                state.VassalReleases++;
            }
            DiplomacyV2VassalActions.Clear(state);
            state.VassalRole = DiplomacyV2VassalRole.None;
            state.VassalPlayerId = -1;
            state.VassalOverlordPlayerId = -1;
            state.VassalSinceDay = -1;
            ClearEqualityResponse(state);
            state.VassalEqualityNextAllowedDay = 0;
            state.VassalStrengthEdgeDays = 0;
            DiplomacyV2Tribute.Clear(state);
        }

        internal static bool TermElapsed(DiplomacyV2RelationState state, int day)
        {
            // Example: vassal since day 10, so the term is elapsed from day 50.
            return IsActive(state) && state.VassalSinceDay >= 0 &&
                   day - state.VassalSinceDay >= MinimumTermDays;
        }

        /// <summary>
        /// Each call with the vassal strictly stronger extends the streak by one, capped at
        /// int.MaxValue. Any call where it is not stronger resets the streak to 0. Returns whether
        /// an equality request could be opened on this day.
        /// </summary>
        internal static bool NoteStrengthComparison(
            DiplomacyV2RelationState state,
            long vassalMilitary,
            long overlordMilitary,
            int day)
        {
            if (!IsActive(state))
            {
                return false;
            }
            if (vassalMilitary <= overlordMilitary)
            {
                state.VassalStrengthEdgeDays = 0;
                return false;
            }
            if (state.VassalStrengthEdgeDays < int.MaxValue)
            {
                state.VassalStrengthEdgeDays++;
            }
            return CanRequestEquality(state, day);
        }

        internal static bool CanRequestEquality(DiplomacyV2RelationState state, int day)
        {
            // Needs the 40-day term, a streak of at least 5, no open request, and the cooldown day
            // reached.
            return EqualityStrengthAndTermSatisfied(state, day) &&
                   !EqualityRequestOpen(state) && day >= state.VassalEqualityNextAllowedDay;
        }

        private static bool EqualityStrengthAndTermSatisfied(DiplomacyV2RelationState state, int day)
        {
            return IsActive(state) && DiplomacyLogicalClock.IsValidSavedDay(day) &&
                   TermElapsed(state, day) && state.VassalStrengthEdgeDays >= RebellionEdgeDays;
        }

        internal static bool EqualityRequestStillJustified(DiplomacyV2RelationState state, int day)
        {
            return EqualityRequestOpen(state) && EqualityStrengthAndTermSatisfied(state, day);
        }

        /// <summary>
        /// Drops an open request once the term or streak test fails, e.g. after a reset streak.
        /// Returns true only when something was cleared.
        /// </summary>
        internal static bool CancelUnjustifiedEqualityRequest(DiplomacyV2RelationState state, int day)
        {
            if (!EqualityRequestOpen(state) || EqualityRequestStillJustified(state, day))
            {
                return false;
            }
            ClearEqualityResponse(state);
            return true;
        }

        internal static bool RequestEquality(DiplomacyV2RelationState state, int day)
        {
            if (!CanRequestEquality(state, day))
            {
                return false;
            }
            // Last response day equals the request day, so the request day itself never consumes a
            // response day.
            state.VassalEqualityRequestedDay = day;
            state.VassalEqualityResponseDaysRemaining = EqualityRequestGraceDays;
            state.VassalEqualityLastResponseDay = day;
            return true;
        }

        internal static void ClearEqualityResponse(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            // Only an equality-kind pending action is cleared here.
            if (DiplomacyV2VassalActions.IsEquality(state.PendingVassalAction))
            {
                DiplomacyV2VassalActions.Clear(state);
            }
            state.VassalEqualityRequestedDay = -1;
            state.VassalEqualityResponseDaysRemaining = 0;
            state.VassalEqualityLastResponseDay = -1;
        }

        /// <summary>
        /// Rebuilds the response clock from the request day alone. An open request gets a full 10
        /// days starting from day. A closed one gets 0 and -1, which ValidateEqualityResponse
        /// expects.
        /// </summary>
        internal static void RestoreLegacyEqualityResponse(DiplomacyV2RelationState state, int day)
        {
            if (state == null)
            {
                return;
            }
            state.VassalEqualityResponseDaysRemaining = EqualityRequestOpen(state)
                ? EqualityRequestGraceDays : 0;
            state.VassalEqualityLastResponseDay = EqualityRequestOpen(state) ? day : -1;
        }

        /// <summary>
        /// Counts down once per strictly later presented day, and not while an equality action is
        /// pending. Repeat or skipped days consume nothing. Returns true once the count reaches 0,
        /// e.g. a request on day 30 presented on days 31 to 40 expires on day 40.
        /// </summary>
        internal static bool ElapseEqualityResponseDay(
            DiplomacyV2RelationState state,
            int day,
            bool presented)
        {
            if (!EqualityRequestOpen(state) || !presented ||
                DiplomacyV2VassalActions.IsEquality(state.PendingVassalAction) ||
                !DiplomacyLogicalClock.IsValidSavedDay(day) ||
                day <= state.VassalEqualityRequestedDay ||
                day <= state.VassalEqualityLastResponseDay)
            {
                return false;
            }
            state.VassalEqualityLastResponseDay = day;
            state.VassalEqualityResponseDaysRemaining = Math.Max(
                0,
                state.VassalEqualityResponseDaysRemaining - 1);
            return EqualityRequestExpired(state, day);
        }

        internal static void ValidateEqualityResponse(DiplomacyV2RelationState state, int day)
        {
            bool open = EqualityRequestOpen(state);
            // Throws instead of repairing. An open request needs a last response day between the
            // request day and day, and at most 10 days left. A closed one needs 0 days left and
            // -1.
            if (state.VassalEqualityResponseDaysRemaining < 0 ||
                state.VassalEqualityResponseDaysRemaining > EqualityRequestGraceDays ||
                (open ? state.VassalEqualityLastResponseDay < state.VassalEqualityRequestedDay ||
                        state.VassalEqualityLastResponseDay > day :
                        state.VassalEqualityResponseDaysRemaining != 0 ||
                        state.VassalEqualityLastResponseDay != -1))
            {
                throw new InvalidOperationException("equality response clock is invalid");
            }
        }

        internal static void CloseEqualityRequest(DiplomacyV2RelationState state, int day)
        {
            if (state == null)
            {
                return;
            }
            ClearEqualityResponse(state);
            // Example: closed on day 45, the next request is allowed from day 65; a negative day
            // counts as 0.
            state.VassalEqualityNextAllowedDay = checked(Math.Max(0, day) + EqualityRequestCooldownDays);
        }

        internal static void CloseEqualityRequest(DiplomacyV2RelationState state)
        {
            // The cooldown counts from the request day, and a closed request's -1 becomes 0,
            // giving day 20.
            CloseEqualityRequest(
                state,
                state == null ? 0 : Math.Max(0, state.VassalEqualityRequestedDay));
        }

        internal static void NoteRebellion(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            state.VassalRebellions++;
        }

        internal static void ClearWithoutRelease(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            DiplomacyV2VassalActions.Clear(state);
            state.VassalRole = DiplomacyV2VassalRole.None;
            state.VassalPlayerId = -1;
            state.VassalOverlordPlayerId = -1;
            state.VassalSinceDay = -1;
            ClearEqualityResponse(state);
            state.VassalEqualityNextAllowedDay = 0;
            state.VassalStrengthEdgeDays = 0;
            ClearPendingOffer(state);
            DiplomacyV2Tribute.Clear(state);
            DiplomacyV2Submission.CloseOffer(state, 0, false);
        }

        internal static bool EqualityRequestOpen(DiplomacyV2RelationState state)
        {
            return IsActive(state) && state.VassalEqualityRequestedDay >= 0;
        }

        internal static bool EqualityRequestExpired(DiplomacyV2RelationState state, int day)
        {
            return EqualityRequestOpen(state) && state.VassalEqualityResponseDaysRemaining == 0;
        }

        /// <summary>
        /// Score = min(edge days, 60) × 2 + min(sensitivity, 300) / 5 − min(gratitude, 100) / 4, so
        /// it ranges from -25 to 180. Example: edge 10, sensitivity 100, gratitude 40 gives 20 + 20
        /// − 10 = 30, which is below the break threshold of 40.
        /// </summary>
        internal static int RebellionResolve(
            DiplomacyV2RelationState state,
            int breachSensitivityPercent)
        {
            if (state == null)
            {
                return 0;
            }
            int edgeDays = Math.Max(
                0,
                Math.Min(
                    60,
                    state.VassalStrengthEdgeDays));
            int sensitivity = Math.Max(
                0,
                Math.Min(300, breachSensitivityPercent));
            // Gratitude is clamped first, then the cast drops its fraction.
            int gratitudeWhole = (int)Math.Max(0m, Math.Min(100m, state.Gratitude));
            return edgeDays * 2 +
                   sensitivity / 5 -
                   gratitudeWhole / 4;
        }

        internal static bool RejectionBreaksRelation(
            DiplomacyV2RelationState state,
            int breachSensitivityPercent)
        {
            return RebellionResolve(state, breachSensitivityPercent) >= RebellionBreakThreshold;
        }

        /// <summary>
        /// Counters are floored at 0. An undefined role or bad ids collapse the pair to None, which
        /// wipes vassal fields and turns a Vassalage agreement into None. An active pair with a
        /// Vassalage agreement is stored as Alliance. The tribute schedule and pending offer are
        /// left alone.
        /// </summary>
        internal static void Normalize(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            state.VassalStrengthEdgeDays = Math.Max(0, state.VassalStrengthEdgeDays);
            state.VassalReleases = Math.Max(0, state.VassalReleases);
            state.VassalRebellions = Math.Max(0, state.VassalRebellions);

            if (!Enum.IsDefined(typeof(DiplomacyV2VassalRole), state.VassalRole))
            {
                state.VassalRole = DiplomacyV2VassalRole.None;
            }
            if (state.VassalPlayerId <= 0 || state.VassalOverlordPlayerId <= 0 ||
                state.VassalPlayerId == state.VassalOverlordPlayerId)
            {
                state.VassalRole = DiplomacyV2VassalRole.None;
            }
            if (state.VassalRole == DiplomacyV2VassalRole.None)
            {
                state.VassalPlayerId = -1;
                state.VassalOverlordPlayerId = -1;
                state.VassalSinceDay = -1;
                ClearEqualityResponse(state);
                state.VassalEqualityNextAllowedDay = 0;
                state.VassalStrengthEdgeDays = 0;
                if (state.Agreement == DiplomacyV2AgreementKind.Vassalage)
                {
                    state.Agreement = DiplomacyV2AgreementKind.None;
                }
                return;
            }
            // An active pair with no start day gets day 0, so its minimum term counts from day 0.
            if (state.VassalSinceDay < 0)
            {
                state.VassalSinceDay = 0;
            }
            if (state.Agreement == DiplomacyV2AgreementKind.Vassalage)
            {
                state.Agreement = DiplomacyV2AgreementKind.Alliance;
            }
        }
    }
}
