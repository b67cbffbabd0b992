/*
 * Decides when a lord facing a one-member coalition will offer submission for a tribute, and
 * tracks that offer in the relation's DiplomacyV2RelationState. Each day ObservePressure turns a
 * band from PressureBand into a streak of consecutive pressure days. Once the streak reaches the
 * lord's profile requirement, TryAttempt (which rolls against ChancePercent and sets cooldowns) or
 * StageOffer may create a quote. An open offer then moves through TryQueueAcceptance,
 * TryAcceptOffer and CanCommitOffer, or counts down in ElapseResponseDay until it is renewed at a
 * higher tribute or closed. Availability and Assess report the same gates without changing state,
 * and Validate throws when saved fields break these rules.
 */
using System;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// The fixed, state-visible submission vocabulary. Runtime rolls draw only
    /// from the temperament table below.
    /// </summary>
    internal static class DiplomacyV2Submission
    {
        /// <summary>
        /// Length of an offer's response window; CreateQuote and a renewal reset the countdown to
        /// this value, and CanAcceptQuote and Validate reject anything outside 1 to this value.
        /// </summary>
        internal const int ResponseDays = 7;
        internal const int OfferImprovementPercent = 25;
        /// <summary>
        /// Renewal chance on the same tenths scale that TryAttempt produces by multiplying a
        /// percent by ten, so 500 here is a 50% roll.
        /// </summary>
        internal const int OfferRenewalChanceTenths = 500;
        /// <summary>
        /// Cooldown after a player demand or a withdrawn offer; Validate also uses it as the
        /// furthest ahead a saved next-offer or next-demand day may lie.
        /// </summary>
        internal const int OfferCooldownDays = 20;
        internal const int AutomaticRetryDays = 5;
        /// <summary>
        /// Upper cap on the consecutive-pressure streak in ObservePressure; Validate rejects saved
        /// values above it.
        /// </summary>
        internal const int MaximumPressureDays = 8;
        /// <summary>
        /// When a saved state carries a different rule version, ObservePressure discards its streak
        /// and comparison day before counting again.
        /// </summary>
        internal const int CurrentPressureRuleVersion = 1;
        /// <summary>
        /// Minimum size the besieging force must reach before PressureBand returns anything above
        /// zero.
        /// </summary>
        internal const int MinimumBesiegingUnits = 12;
        internal const long MinimumBesiegingMilitary = 750L;
        internal const long MinimumTotalMilitary = 1500L;

        // Roster array. Index zero is empty; one through twenty-nine are the
        // lords.
        internal static DiplomacyV2SubmissionProfile ProfileFor(int lordId)
        {
            // Ids outside 1 to Profiles.Length - 1 yield null, so callers that dereference the
            // profile must first pass CanAiSubmit or a null check.
            if (lordId <= 0 || lordId >= Profiles.Length)
            {
                return null;
            }

            return Profiles[lordId];
        }

        internal static bool CanAiSubmit(int lordId)
        {
            // Ids 4, 5 and 8 have profiles but are still refused here, so CanAiSubmit is true only
            // for the remaining roster entries.
            return ProfileFor(lordId) != null && !NeverSubmits(lordId);
        }

        internal static bool NeverSubmits(int lordId)
        {
            return lordId == 4 || lordId == 5 || lordId == 8;
        }

        // Four discrete bands: local >= target * N and besieging >= defending * M.
        internal static int PressureBand(int lordId, long localMilitary, long targetMilitary,
            int besiegingUnits, long besiegingMilitary, long defendingMilitary)
        {
            // Any failed floor returns band 0, including a besieging strength larger than the
            // total local strength, which the code treats as inconsistent input.
            if (!CanAiSubmit(lordId) || targetMilitary < 0L || defendingMilitary < 0L
                || localMilitary < MinimumTotalMilitary || besiegingUnits < MinimumBesiegingUnits
                || besiegingMilitary < MinimumBesiegingMilitary || besiegingMilitary > localMilitary)
            {
                return 0;
            }

            // Values are widened to decimal so that multiplying a large long strength by 10 cannot
            // overflow. Worked example: local 2000, target 180, besieging 900, defending 100, with
            // 15 units, passes the floors. 2000 >= 1800 and 900 >= 800, so the result is band 3.
            // With defending 150 instead, 900 < 1200 fails band 3, but 2000 >= 1080 and 900 >= 750
            // give band 2.
            decimal local = localMilitary;
            decimal target = targetMilitary;
            decimal besieging = besiegingMilitary;
            decimal defending = defendingMilitary;
            if (local >= target * 10m && besieging >= defending * 8m)
            {
                return 3;
            }
            if (local >= target * 6m && besieging >= defending * 5m)
            {
                return 2;
            }
            if (local >= target * 4m && besieging >= defending * 3m)
            {
                return 1;
            }
            return 0;
        }

        internal static int ChancePercent(int lordId, int band, DiplomacyV2SubmissionOfferOrigin origin)
        {
            DiplomacyV2SubmissionProfile profile = ProfileFor(lordId);
            // Band 0, a band below the lord's minimum, or an origin other than AiOffer or
            // PlayerDemand all give zero chance, and TryAttempt and Assess treat zero as not
            // attemptable.
            if (profile == null || NeverSubmits(lordId) || band < profile.MinimumPressureBand || band > 3
                || !ValidOrigin(origin))
            {
                return 0;
            }

            // A player demand always reads from the higher of each temperament's two charts. For
            // example, Yielding at band 3 gives 100 on a demand but 95 on an AI offer, and
            // Adaptable at band 1 gives 50 against 20.
            bool demand = origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand;
            int chart;
            switch (profile.Temperament)
            {
                case DiplomacyV2SubmissionTemperament.Yielding:
                    chart = demand ? (band == 2 ? 95 : band == 1 ? 80 : 100)
                                    : (band == 2 ? 75 : band == 1 ? 50 : 95);
                    break;
                case DiplomacyV2SubmissionTemperament.Adaptable:
                    chart = demand ? (band == 2 ? 75 : band == 1 ? 50 : 95)
                                    : (band == 2 ? 45 : band == 1 ? 20 : 75);
                    break;
                case DiplomacyV2SubmissionTemperament.Steadfast:
                    chart = demand ? (band == 2 ? 45 : 75) : (band == 2 ? 20 : 45);
                    break;
                case DiplomacyV2SubmissionTemperament.Proud:
                    // Proud lords use one figure regardless of band.
                    chart = demand ? 45 : 20;
                    break;
                default:
                    // Temperaments without a chart, such as Unyielding, fall through to zero.
                    return 0;
            }
            // The profile's bonus is added after the chart lookup and capped, so a Yielding chart
            // of 95 plus a bonus of 10 yields 100, not 105.
            return Math.Min(100, chart + profile.ChanceBonusPercent);
        }

        private static bool ValidOrigin(DiplomacyV2SubmissionOfferOrigin origin)
        {
            return origin == DiplomacyV2SubmissionOfferOrigin.AiOffer
                || origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand;
        }

        // Read-only inspection path; it changes no state.
        internal static DiplomacyV2SubmissionAvailability Availability(RelationState relation, int day,
            int knownLordId, int coalitionMemberCount, bool canJoinAlliance)
        {
            // The first blocker found wins. The rest of this method only grades how far an
            // eligible coalition has progressed toward an offer.
            DiplomacyV2SubmissionAvailability? blocker = EligibilityBlocker(relation, day, knownLordId,
                coalitionMemberCount, canJoinAlliance);
            if (blocker.HasValue)
            {
                return blocker.Value;
            }
            DiplomacyV2RelationState state = relation.V2;
            if (HasOffer(state))
            {
                // An open offer reports OfferPending until acceptance is queued or granted, and
                // OfferCommitting after that.
                return (!state.SubmissionOfferAccepted && !state.SubmissionAcceptancePending)
                    ? DiplomacyV2SubmissionAvailability.OfferPending
                    : DiplomacyV2SubmissionAvailability.OfferCommitting;
            }
            // This uses only the AI offer cooldown; Assess refines the result with the per-origin
            // next-attempt day.
            if (day < state.SubmissionNextOfferDay)
            {
                return DiplomacyV2SubmissionAvailability.OfferCooldown;
            }
            // Pressure figures are only trusted on the day ObservePressure last ran, so a stale
            // comparison day reports AwaitingDailyAssessment instead of an outdated streak.
            if (state.SubmissionLastComparedDay != day)
            {
                return DiplomacyV2SubmissionAvailability.AwaitingDailyAssessment;
            }
            if (state.SubmissionPressureDays <= 0)
            {
                return DiplomacyV2SubmissionAvailability.PressureNotEstablished;
            }
            // The profile cannot be null here, because EligibilityBlocker already required
            // CanAiSubmit for this lord.
            DiplomacyV2SubmissionProfile profile = ProfileFor(knownLordId);
            return state.SubmissionPressureDays < profile.RequiredPressureDays
                ? DiplomacyV2SubmissionAvailability.PressureDeveloping
                : DiplomacyV2SubmissionAvailability.AwaitingOffer;
        }

        internal static DiplomacyV2SubmissionAssessment Assess(RelationState relation, int day, int lordId,
            int coalitionMemberCount, bool canJoinAlliance, int pressureBand,
            DiplomacyV2SubmissionOfferOrigin origin)
        {
            DiplomacyV2SubmissionProfile profile = ProfileFor(lordId);
            DiplomacyV2RelationState state = relation == null ? null : relation.V2;
            // The fields are filled even when the coalition is blocked, so callers can show the
            // chance and streak alongside the blocking reason.
            DiplomacyV2SubmissionAssessment result = new DiplomacyV2SubmissionAssessment
            {
                Profile = profile,
                Availability = Availability(relation, day, lordId, coalitionMemberCount, canJoinAlliance),
                PressureBand = pressureBand,
                PressureDays = state == null ? 0 : state.SubmissionPressureDays,
                RequiredPressureDays = profile == null ? 0 : profile.RequiredPressureDays,
                ChancePercent = ChancePercent(lordId, pressureBand, origin),
                NextAttemptDay = state == null ? 0 : (origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand
                    ? state.SubmissionNextDemandDay : state.SubmissionNextOfferDay)
            };
            // Blocked, already-offered or bad-origin cases keep the Availability result computed
            // above, and CanAttempt stays false.
            if (EligibilityBlocker(relation, day, lordId, coalitionMemberCount, canJoinAlliance).HasValue
                || HasOffer(state) || !ValidOrigin(origin))
            {
                return result;
            }
            // Unlike Availability, the cooldown here depends on the origin: a player demand waits
            // on SubmissionNextDemandDay, an AI offer on SubmissionNextOfferDay.
            if (day < result.NextAttemptDay)
            {
                result.Availability = DiplomacyV2SubmissionAvailability.OfferCooldown;
            }
            else if (state.SubmissionLastComparedDay != day)
            {
                result.Availability = DiplomacyV2SubmissionAvailability.AwaitingDailyAssessment;
            }
            else if (pressureBand < profile.MinimumPressureBand || pressureBand > 3
                || state.SubmissionPressureDays == 0)
            {
                result.Availability = DiplomacyV2SubmissionAvailability.PressureNotEstablished;
            }
            else if (state.SubmissionPressureDays < profile.RequiredPressureDays)
            {
                result.Availability = DiplomacyV2SubmissionAvailability.PressureDeveloping;
            }
            else
            {
                result.Availability = DiplomacyV2SubmissionAvailability.AwaitingOffer;
                // Reaching the required streak is not enough on its own; a zero chance still
                // leaves CanAttempt false.
                result.CanAttempt = result.ChancePercent > 0;
            }
            return result;
        }

        internal static DiplomacyV2SubmissionAvailability? EligibilityBlocker(RelationState relation, int day,
            int knownLordId, int coalitionMemberCount, bool canJoinAlliance)
        {
            // The checks run in a fixed priority order, so a relation with several problems
            // reports only the earliest one. A member count of zero or less is a plain
            // Unavailable, while any count other than one reports CoalitionHasMultipleMembers
            // further down.
            if (relation == null || relation.V2 == null || coalitionMemberCount < 1
                || !DiplomacyLogicalClock.IsValidSavedDay(day))
            {
                return DiplomacyV2SubmissionAvailability.Unavailable;
            }
            DiplomacyV2RelationState state = relation.V2;
            if (DiplomacyV2Vassalage.IsActive(state))
            {
                return DiplomacyV2SubmissionAvailability.ActiveFealty;
            }
            if (state.PendingVassalOverlordPlayerId != 0 || relation.PendingOffer)
            {
                return DiplomacyV2SubmissionAvailability.OtherDecisionPending;
            }
            if (coalitionMemberCount != 1)
            {
                return DiplomacyV2SubmissionAvailability.CoalitionHasMultipleMembers;
            }
            if (relation.Allied)
            {
                return DiplomacyV2SubmissionAvailability.EqualAlliance;
            }
            if (state.Agreement != DiplomacyV2AgreementKind.None)
            {
                return DiplomacyV2SubmissionAvailability.ActiveTreaty;
            }
            if (relation.Demand != null)
            {
                return DiplomacyV2SubmissionAvailability.NegotiationPending;
            }
            if (day < relation.RelationshipBlockedUntilDay)
            {
                return DiplomacyV2SubmissionAvailability.RelationshipBlocked;
            }
            if (knownLordId <= 0)
            {
                return DiplomacyV2SubmissionAvailability.LordUnknown;
            }
            // This check comes before CanAiSubmit so ids 4, 5 and 8 report LordNeverSubmits rather
            // than the generic LordNotEligible.
            if (NeverSubmits(knownLordId))
            {
                return DiplomacyV2SubmissionAvailability.LordNeverSubmits;
            }
            if (!CanAiSubmit(knownLordId))
            {
                return DiplomacyV2SubmissionAvailability.LordNotEligible;
            }
            if (!canJoinAlliance)
            {
                return DiplomacyV2SubmissionAvailability.NoRemainingOpponent;
            }
            // Null means no blocker applies; the caller still has to check cooldowns and pressure.
            return null;
        }

        internal static bool HasOffer(DiplomacyV2RelationState state)
        {
            // A nonzero offering player id is the single marker of an open offer; CloseOffer
            // clears it together with the other offer fields.
            return state != null && state.SubmissionOfferPlayerId != 0;
        }

        /// <summary>
        /// This checks the rule version and whether the band qualifies for this lord, but not the
        /// length of the day streak.
        /// </summary>
        internal static bool HasCurrentPressure(DiplomacyV2RelationState state, int lordId, int band)
        {
            DiplomacyV2SubmissionProfile profile = ProfileFor(lordId);
            return state != null
                && state.SubmissionPressureRuleVersion == CurrentPressureRuleVersion
                && CanAiSubmit(lordId) && profile != null && band >= profile.MinimumPressureBand
                && band <= 3;
        }

        internal static bool OfferPressureHolds(DiplomacyV2RelationState state)
        {
            return state != null && state.SubmissionPressureDays > 0;
        }

        /// <summary>
        /// The improvement is computed in long, so large amounts cannot overflow int before the
        /// clamp. Example: 400 becomes 400 * 125 / 100 = 500, then is clamped to the vassalage
        /// minimum and maximum.
        /// </summary>
        internal static int ImprovedTribute(int amount)
        {
            if (amount <= 0)
            {
                return 0;
            }
            long improved = (amount * (100L + OfferImprovementPercent)) / 100L;
            // The minimum tribute is the same floor CanStageQuote, CanAcceptQuote and Validate
            // enforce.
            if (improved < DiplomacyV2Vassalage.MinimumTributeAmount)
            {
                improved = DiplomacyV2Vassalage.MinimumTributeAmount;
            }
            return improved > DiplomacyV2Vassalage.MaximumTributeAmount
                ? DiplomacyV2Vassalage.MaximumTributeAmount : (int)improved;
        }

        // Used when the recognized preconditions for a live offer are no
        // longer present. The offer itself and its cooldowns are left untouched.
        internal static void LosePressure(DiplomacyV2RelationState state, int day)
        {
            if (state == null || !DiplomacyLogicalClock.IsValidSavedDay(day))
            {
                return;
            }
            // The rule version is stamped here too, so a state that only ever lost pressure still
            // satisfies CanStageQuote's version check later.
            state.SubmissionPressureRuleVersion = CurrentPressureRuleVersion;
            state.SubmissionPressureDays = 0;
            // Max keeps the comparison day from moving backwards, so ObservePressure's same-day
            // latch still holds if an earlier day is passed.
            state.SubmissionLastComparedDay = Math.Max(state.SubmissionLastComparedDay, day);
        }

        internal static bool CanCommitOffer(RelationState relation)
        {
            // Commit needs the accepted flag set and the pending flag cleared, which only
            // TryAcceptOffer produces.
            return CanAcceptQuote(relation) && relation.V2.SubmissionOfferAccepted
                && !relation.V2.SubmissionAcceptancePending;
        }

        private static bool CanAcceptQuote(RelationState relation)
        {
            if (relation == null || !HasOffer(relation.V2))
            {
                return false;
            }
            DiplomacyV2RelationState state = relation.V2;
            // These are the same structural conditions CanStageQuote checks before creating a
            // quote, plus the offer's own stored fields, so a quote that became inconsistent after
            // staging can no longer be accepted or committed.
            return !relation.Allied
                && !relation.PendingOffer
                && relation.Demand == null
                && state.Agreement == DiplomacyV2AgreementKind.None
                && !DiplomacyV2Vassalage.IsActive(state)
                && state.PendingVassalOverlordPlayerId == 0
                && CanAiSubmit(state.SubmissionOfferLordId)
                && state.SubmissionOfferPlayerId > 0
                && state.SubmissionOfferPlayerId <= 8
                && state.SubmissionOfferCreatedDay >= 0
                && state.SubmissionResponseDaysRemaining > 0
                && state.SubmissionResponseDaysRemaining <= ResponseDays
                && ValidOrigin(state.SubmissionOfferOrigin)
                && state.SubmissionOfferTributeAmount >= DiplomacyV2Vassalage.MinimumTributeAmount
                && state.SubmissionOfferTributeAmount <= DiplomacyV2Vassalage.MaximumTributeAmount;
        }

        internal static bool ObservePressure(DiplomacyV2RelationState state, int day, bool eligible)
        {
            // This overload always judges the situation with lord 1 and band 1 or 0, so it is
            // meaningful only where those defaults fit the caller.
            return ObservePressure(state, day, 1,
                eligible ? 1 : 0, eligible);
        }

        // One call per coalition per day. The same-day latch ignores repeated
        // observations of the same day.
        internal static bool ObservePressure(DiplomacyV2RelationState state, int day, int lordId, int band,
            bool structurallyEligible)
        {
            if (state == null || !DiplomacyLogicalClock.IsValidSavedDay(day))
            {
                return false;
            }
            // A state from an older rule version loses its streak, and its comparison day goes to
            // -1 so the next day is treated as a fresh start.
            if (state.SubmissionPressureRuleVersion != CurrentPressureRuleVersion)
            {
                state.SubmissionPressureDays = 0;
                state.SubmissionLastComparedDay = -1;
                state.SubmissionPressureRuleVersion = CurrentPressureRuleVersion;
            }
            // The same-day latch also ignores earlier days, so a day that has already been
            // compared cannot be counted twice or replayed.
            if (day <= state.SubmissionLastComparedDay)
            {
                return false;
            }
            DiplomacyV2SubmissionProfile profile = ProfileFor(lordId);
            // The profile is dereferenced only after CanAiSubmit has confirmed it exists.
            bool currentlyEligible = structurallyEligible && CanAiSubmit(lordId)
                && band >= profile.MinimumPressureBand && band <= 3;
            bool continues = state.SubmissionLastComparedDay == day - 1;
            state.SubmissionLastComparedDay = day;
            // Example: last compared day 10 with a streak of 3. An eligible day 11 continues the
            // streak to 4, an eligible day 13 restarts it at 1 because day 12 was skipped, and any
            // ineligible day resets it to 0. The streak never rises above MaximumPressureDays.
            state.SubmissionPressureDays = currentlyEligible
                ? Math.Min(MaximumPressureDays, continues ? state.SubmissionPressureDays + 1 : 1) : 0;
            // True means an offer may be tried today: there is no open offer, the streak meets the
            // profile requirement, and the AI offer cooldown has passed.
            return currentlyEligible && !HasOffer(state)
                && state.SubmissionPressureDays >= profile.RequiredPressureDays
                && day >= state.SubmissionNextOfferDay;
        }

        internal static DiplomacyV2SubmissionAttemptResult TryAttempt(RelationState relation,
            int player, int lordId, int amount, int day, string mapFingerprint,
            DiplomacyV2SubmissionOfferOrigin origin, int pressureBand)
        {
            // CanStageQuote already covers the structural, player, day-range and tribute-range
            // rules, so the checks after this only concern timing, streak and chance.
            if (string.IsNullOrEmpty(mapFingerprint) || relation == null
                || string.IsNullOrEmpty(relation.CoalitionId) || !ValidOrigin(origin)
                || !CanStageQuote(relation, player, lordId, amount, day))
            {
                return DiplomacyV2SubmissionAttemptResult.Blocked;
            }

            DiplomacyV2RelationState state = relation.V2;
            DiplomacyV2SubmissionProfile profile = ProfileFor(lordId);
            int nextAttempt = origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand
                ? state.SubmissionNextDemandDay : state.SubmissionNextOfferDay;
            int chance = ChancePercent(lordId, pressureBand, origin);
            // An attempt needs today's pressure observation to have run, so ObservePressure must
            // be called for this day before TryAttempt.
            if (day < nextAttempt || state.SubmissionLastComparedDay != day
                || state.SubmissionPressureDays < profile.RequiredPressureDays || chance <= 0)
            {
                return DiplomacyV2SubmissionAttemptResult.Blocked;
            }

            // The roll is keyed by the map fingerprint, the coalition id and the day. The percent
            // chance is scaled by ten to the tenths scale used by OfferRoll.
            bool accepted = DiplomacyBalance.OfferRoll(mapFingerprint,
                "submission:" + relation.CoalitionId,
                day, 0, chance * 10);
            // Cooldowns are written before the outcome is checked, so a refusal and a success both
            // delay the next try: 5 days for an AI offer, 20 for a player demand. Checked
            // arithmetic throws rather than wrapping near int.MaxValue, and Max never moves an
            // existing later date earlier.
            int cooldown = origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand
                ? OfferCooldownDays : AutomaticRetryDays;
            state.SubmissionNextOfferDay = Math.Max(state.SubmissionNextOfferDay, checked(day + cooldown));
            // A demand also pushes back the AI offer day, so neither path can retry for 20 days
            // after a demand.
            if (origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand)
            {
                state.SubmissionNextDemandDay = Math.Max(state.SubmissionNextDemandDay,
                    checked(day + OfferCooldownDays));
            }
            if (!accepted)
            {
                return DiplomacyV2SubmissionAttemptResult.Refused;
            }
            CreateQuote(state, player, lordId, amount, day, origin);
            return DiplomacyV2SubmissionAttemptResult.Offered;
        }

        // Marks the acceptance as pending until it is committed.
        internal static bool TryQueueAcceptance(RelationState relation)
        {
            // An offer already accepted cannot be queued again; an offer only queued may be queued
            // again without harm.
            if (!CanAcceptQuote(relation) || relation.V2.SubmissionOfferAccepted)
            {
                return false;
            }
            relation.V2.SubmissionAcceptancePending = true;
            return true;
        }

        // Only changes a currently acceptable offer.
        internal static bool TryAcceptOffer(RelationState relation)
        {
            if (!CanAcceptQuote(relation))
            {
                return false;
            }
            // Setting accepted and clearing pending together keeps the pair in the combination
            // CanCommitOffer needs; Validate rejects both flags set at once.
            relation.V2.SubmissionOfferAccepted = true;
            relation.V2.SubmissionAcceptancePending = false;
            return true;
        }

        // Without a team transition, an accepted or committing offer returns
        // to a pending acceptance.
        internal static void RestoreUncommittedOffer(RelationState relation,
            DiplomacyPendingTeamTransition transition)
        {
            // A team transition in progress, or an existing alliance, leaves the flags as they
            // are; otherwise the offer drops back so acceptance must go through again.
            if (relation == null || relation.Allied || transition != null || !HasOffer(relation.V2))
            {
                return;
            }
            if (relation.V2.SubmissionOfferAccepted || relation.V2.SubmissionAcceptancePending)
            {
                relation.V2.SubmissionOfferAccepted = false;
                relation.V2.SubmissionAcceptancePending = true;
            }
        }

        internal static bool StageOffer(RelationState relation, int player, int lordId, int amount, int day)
        {
            // Unlike TryAttempt there is no roll, no cooldown written and no same-day observation
            // check, and the origin is always AiOffer. ProfileFor is safe here because
            // CanStageQuote already required CanAiSubmit.
            if (!CanStageQuote(relation, player, lordId, amount, day)
                || day < relation.V2.SubmissionNextOfferDay
                || relation.V2.SubmissionPressureDays < ProfileFor(lordId).RequiredPressureDays)
            {
                return false;
            }
            CreateQuote(relation.V2, player, lordId, amount, day,
                DiplomacyV2SubmissionOfferOrigin.AiOffer);
            return true;
        }

        private static bool CanStageQuote(RelationState relation, int player, int lordId, int amount, int day)
        {
            // Requiring the current rule version means pressure must have been observed or lost at
            // least once under the current rules before any quote can be staged.
            return relation != null && relation.V2 != null && !relation.Allied && relation.Demand == null
                && !relation.PendingOffer && relation.V2.Agreement == DiplomacyV2AgreementKind.None
                && !DiplomacyV2Vassalage.IsActive(relation.V2) && relation.V2.PendingVassalOverlordPlayerId == 0
                && relation.V2.SubmissionPressureRuleVersion == CurrentPressureRuleVersion
                && CanAiSubmit(lordId) && player >= 1 && player <= 8
                && DiplomacyLogicalClock.IsValidSavedDay(day)
                && day >= relation.RelationshipBlockedUntilDay && !HasOffer(relation.V2)
                && amount >= DiplomacyV2Vassalage.MinimumTributeAmount
                && amount <= DiplomacyV2Vassalage.MaximumTributeAmount;
        }

        /// <summary>
        /// Every quote starts with both acceptance flags cleared and a full response window;
        /// callers check eligibility before calling, since this method does no checks of its own.
        /// </summary>
        private static void CreateQuote(DiplomacyV2RelationState state, int player, int lordId, int amount,
            int day, DiplomacyV2SubmissionOfferOrigin origin)
        {
            state.SubmissionOfferPlayerId = player;
            state.SubmissionOfferLordId = lordId;
            state.SubmissionOfferTributeAmount = amount;
            state.SubmissionOfferCreatedDay = day;
            state.SubmissionResponseDaysRemaining = ResponseDays;
            state.SubmissionOfferAccepted = false;
            state.SubmissionAcceptancePending = false;
            state.SubmissionOfferOrigin = origin;
        }

        internal enum DiplomacyV2OfferDayResult
        {
            Pending,
            Improved,
            Withdrawn
        }

        // Decrements only after the offer's creation day and once it was
        // presented this session. On expiry the offer is renewed with a 25%
        // higher tribute at a 50% chance, otherwise withdrawn.
        internal static DiplomacyV2OfferDayResult ElapseResponseDay(DiplomacyV2RelationState state, int day,
            bool presentedThisSession, string mapFingerprint, string coalitionId)
        {
            // The countdown is frozen while acceptance is in progress, while the offer has not
            // been shown in this session, and on the day it was created.
            if (!HasOffer(state) || state.SubmissionOfferAccepted || state.SubmissionAcceptancePending
                || !presentedThisSession || day <= state.SubmissionOfferCreatedDay)
            {
                return DiplomacyV2OfferDayResult.Pending;
            }
            // Each qualifying call takes one day off; an offer created on day 10 with 7 days left
            // reaches zero after seven such calls, for example one per day on days 11 through 17.
            state.SubmissionResponseDaysRemaining = Math.Max(0, state.SubmissionResponseDaysRemaining - 1);
            if (state.SubmissionResponseDaysRemaining != 0)
            {
                return DiplomacyV2OfferDayResult.Pending;
            }
            // Renewal needs a live pressure streak, both key strings and a 50% roll keyed by the
            // coalition and day. Any missing piece withdraws the offer.
            if (OfferPressureHolds(state) && !string.IsNullOrEmpty(mapFingerprint)
                && !string.IsNullOrEmpty(coalitionId)
                && DiplomacyBalance.OfferRoll(mapFingerprint,
                    "submission_renewal:" + coalitionId,
                    day, 0, OfferRenewalChanceTenths))
            {
                // The renewal raises the tribute by a quarter, clamped to the vassalage limits,
                // and restarts the full response window.
                state.SubmissionOfferTributeAmount = ImprovedTribute(state.SubmissionOfferTributeAmount);
                state.SubmissionResponseDaysRemaining = ResponseDays;
                return DiplomacyV2OfferDayResult.Improved;
            }
            // A withdrawal applies the 20-day cooldown to both the AI offer and the player demand
            // paths.
            CloseOffer(state, day, true);
            return DiplomacyV2OfferDayResult.Withdrawn;
        }

        internal static void CloseOffer(DiplomacyV2RelationState state, int day, bool cooldown)
        {
            if (state == null)
            {
                return;
            }
            if (cooldown)
            {
                // Checked addition throws on overflow; Max keeps any later cooldown that is
                // already stored.
                int readyAt = checked(day + OfferCooldownDays);
                state.SubmissionNextOfferDay = Math.Max(state.SubmissionNextOfferDay, readyAt);
                state.SubmissionNextDemandDay = Math.Max(state.SubmissionNextDemandDay, readyAt);
            }
            // These reset values are exactly the closed-offer shape Validate demands: no lord,
            // zero tribute, created day -1, no response days, both flags false and origin None.
            state.SubmissionOfferPlayerId = 0;
            state.SubmissionOfferLordId = 0;
            state.SubmissionOfferTributeAmount = 0;
            state.SubmissionOfferCreatedDay = -1;
            state.SubmissionResponseDaysRemaining = 0;
            state.SubmissionOfferAccepted = false;
            state.SubmissionAcceptancePending = false;
            state.SubmissionOfferOrigin = DiplomacyV2SubmissionOfferOrigin.None;
            // Closing also clears the pressure streak, so a new offer needs a fresh run of
            // consecutive pressure days.
            state.SubmissionPressureDays = 0;
        }

        internal static void CancelAcceptedTeamTransition(DiplomacyV2RelationState state, int day)
        {
            if (state != null && state.SubmissionOfferAccepted)
            {
                // The offer closes without any cooldown, so the next attempt is limited only by
                // the dates already stored.
                CloseOffer(state, Math.Max(0, day), false);
            }
        }

        internal static void Validate(RelationState relation, int day)
        {
            DiplomacyV2RelationState state = relation.V2;
            bool open = HasOffer(state);
            // The date bounds match what the setters can produce. The comparison day is -1 or at
            // most today, and the next-offer and next-demand days can be at most today plus the
            // 20-day cooldown, computed in long so the sum cannot overflow. Version 0 is allowed
            // only with a zero streak.
            if (state.SubmissionPressureDays < 0 || state.SubmissionPressureDays > MaximumPressureDays
                || state.SubmissionPressureRuleVersion < 0
                || state.SubmissionPressureRuleVersion > CurrentPressureRuleVersion
                || (state.SubmissionPressureRuleVersion == 0
                    && state.SubmissionPressureDays != 0) || state.SubmissionLastComparedDay < -1
                || state.SubmissionLastComparedDay > day || state.SubmissionNextOfferDay < 0
                || state.SubmissionNextOfferDay > (long)day + OfferCooldownDays
                || state.SubmissionNextDemandDay < 0 || state.SubmissionNextDemandDay > (long)day + OfferCooldownDays)
            {
                throw new InvalidOperationException("submission history has invalid dates or pressure");
            }
            if (!open)
            {
                // With no offering player, every other offer field must hold CloseOffer's reset
                // value.
                if (state.SubmissionOfferLordId != 0 || state.SubmissionOfferTributeAmount != 0
                    || state.SubmissionOfferCreatedDay != -1 || state.SubmissionResponseDaysRemaining != 0
                    || state.SubmissionOfferAccepted || state.SubmissionAcceptancePending
                    || state.SubmissionOfferOrigin != DiplomacyV2SubmissionOfferOrigin.None)
                {
                    throw new InvalidOperationException("closed submission retains a decision");
                }
                return;
            }
            // An open offer must still meet the conditions CanAcceptQuote checks, its creation day
            // must not lie in the future, and acceptance cannot be pending and granted at the same
            // time.
            if ((state.SubmissionOfferAccepted && state.SubmissionAcceptancePending)
                || relation.Allied || relation.PendingOffer || relation.Demand != null
                || state.Agreement != DiplomacyV2AgreementKind.None || DiplomacyV2Vassalage.IsActive(state)
                || state.PendingVassalOverlordPlayerId != 0
                || state.SubmissionOfferPlayerId < 1
                || state.SubmissionOfferPlayerId > 8
                || !CanAiSubmit(state.SubmissionOfferLordId)
                || !ValidOrigin(state.SubmissionOfferOrigin)
                || state.SubmissionOfferCreatedDay < 0 || state.SubmissionOfferCreatedDay > day
                || state.SubmissionResponseDaysRemaining < 1 || state.SubmissionResponseDaysRemaining > ResponseDays
                || state.SubmissionOfferTributeAmount < DiplomacyV2Vassalage.MinimumTributeAmount
                || state.SubmissionOfferTributeAmount > DiplomacyV2Vassalage.MaximumTributeAmount)
            {
                throw new InvalidOperationException("pending submission is invalid");
            }
        }

        /// <summary>
        /// Each entry's first argument equals its index, so ProfileFor can index this array
        /// directly by lord id. Lords 4, 5 and 8 are Unyielding, which agrees with NeverSubmits.
        /// </summary>
        private static readonly DiplomacyV2SubmissionProfile[] Profiles = new DiplomacyV2SubmissionProfile[]
        {
            null,
            new DiplomacyV2SubmissionProfile(1, DiplomacyV2SubmissionTemperament.Yielding, 5, 10),
            new DiplomacyV2SubmissionProfile(2, DiplomacyV2SubmissionTemperament.Adaptable, 5, 0),
            new DiplomacyV2SubmissionProfile(3, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(4, DiplomacyV2SubmissionTemperament.Unyielding, 0, 0),
            new DiplomacyV2SubmissionProfile(5, DiplomacyV2SubmissionTemperament.Unyielding, 0, 0),
            new DiplomacyV2SubmissionProfile(6, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(7, DiplomacyV2SubmissionTemperament.Yielding, 5, 0),
            new DiplomacyV2SubmissionProfile(8, DiplomacyV2SubmissionTemperament.Unyielding, 0, 0),
            new DiplomacyV2SubmissionProfile(9, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(10, DiplomacyV2SubmissionTemperament.Steadfast, 6, 0),
            new DiplomacyV2SubmissionProfile(11, DiplomacyV2SubmissionTemperament.Adaptable, 6, 0),
            new DiplomacyV2SubmissionProfile(12, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(13, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(14, DiplomacyV2SubmissionTemperament.Steadfast, 6, 0),
            new DiplomacyV2SubmissionProfile(15, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(16, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(17, DiplomacyV2SubmissionTemperament.Adaptable, 6, 0),
            new DiplomacyV2SubmissionProfile(18, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(19, DiplomacyV2SubmissionTemperament.Adaptable, 6, 0),
            new DiplomacyV2SubmissionProfile(20, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(21, DiplomacyV2SubmissionTemperament.Adaptable, 5, 0),
            new DiplomacyV2SubmissionProfile(22, DiplomacyV2SubmissionTemperament.Adaptable, 5, 0),
            new DiplomacyV2SubmissionProfile(23, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(24, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(25, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(26, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
            new DiplomacyV2SubmissionProfile(27, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(28, DiplomacyV2SubmissionTemperament.Steadfast, 7, 0),
            new DiplomacyV2SubmissionProfile(29, DiplomacyV2SubmissionTemperament.Proud, 8, 0),
        };
    }
}
