/*
 * Keeps a recurring tribute schedule on a relation state. Arrange sets the good, amount, interval
 * and first due day. RegisterPayment and RegisterMiss then move the due day to the next slot on
 * the interval grid, and either reset or count missed cycles. After a gold payment or miss,
 * TryReassessNextPeriod may recompute the amount before the new due day arrives. The query helpers
 * derive due, warning and grace status from the same fields and return -1 when no schedule is
 * active. Clear and Normalize reset or repair the stored fields.
 */
namespace StrongholdEuropeDE.Runtime
{
    using System;

    internal static class DiplomacyV2Tribute
    {
        /// <summary>
        /// A miss can be registered only once the day reaches the due day plus this many days.
        /// </summary>
        internal const int GraceDays = 5;
        internal const int WarningLeadDays = 3;
        internal const int DefaultIntervalDays = 20;
        internal const int MinimumIntervalDays = 5;
        internal const int MaximumIntervalDays = 120;
        /// <summary>
        /// RegisterMiss reports a break once consecutive misses reach this count, and any payment
        /// resets the count.
        /// </summary>
        internal const int MissedCyclesUntilBreak = 2;
        /// <summary>
        /// Only a tribute in this good marks the next period for reassessment.
        /// </summary>
        internal const int GoldGoodId = 15;

        /// <summary>
        /// Returns -1 when no schedule is active or no due day is set; the checked addition throws
        /// rather than wrapping near int.MaxValue.
        /// </summary>
        internal static int GraceDeadlineDay(DiplomacyV2RelationState state)
        {
            return IsActive(state) && state.TributeNextDueDay >= 0
                ? checked(state.TributeNextDueDay + GraceDays)
                : -1;
        }

        internal static int DaysUntilGraceDeadline(DiplomacyV2RelationState state, int day)
        {
            int deadline = GraceDeadlineDay(state);
            // Clamped at 0, so a passed deadline reads 0 and -1 stays reserved for "no schedule".
            return deadline < 0 ? -1 : Math.Max(0, deadline - day);
        }

        internal static bool CanRegisterMiss(DiplomacyV2RelationState state, int day)
        {
            return IsDue(state, day) && day >= GraceDeadlineDay(state);
        }

        internal static bool IsWarningDay(DiplomacyV2RelationState state, int day)
        {
            // True on exactly one day, e.g. due day 20 gives a warning on day 17 only.
            return IsActive(state) && state.TributeNextDueDay >= 0 &&
                   day == state.TributeNextDueDay - WarningLeadDays;
        }

        /// <summary>
        /// Returns the first grid slot strictly after day. For example, due 20, interval 20 and day
        /// 45 give (25 / 20) + 1 = 2 cycles, so the result is 60. Any day before the due day gives
        /// due plus one interval. The maths is done in long so the product cannot overflow before
        /// the checked cast, and callers reach this only through IsDue, which guarantees a positive
        /// interval.
        /// </summary>
        private static int NextScheduledDay(DiplomacyV2RelationState state, int day)
        {
            long next = state.TributeNextDueDay;
            long interval = state.TributeIntervalDays;
            long cycles = (Math.Max(0L, day - next) / interval) + 1L;
            return checked((int)(next + (cycles * interval)));
        }

        internal static bool IsActive(DiplomacyV2RelationState state)
        {
            return state != null && state.TributeGoodId > 0 && state.TributeAmount > 0 &&
                   state.TributeIntervalDays > 0;
        }

        internal static bool IsDue(DiplomacyV2RelationState state, int day)
        {
            return IsActive(state) && state.TributeNextDueDay >= 0 && day >= state.TributeNextDueDay;
        }

        internal static int DaysUntilDue(DiplomacyV2RelationState state, int day)
        {
            return IsActive(state) && state.TributeNextDueDay >= 0
                ? Math.Max(0, state.TributeNextDueDay - day)
                : -1;
        }

        internal static bool Arrange(
            DiplomacyV2RelationState state,
            int goodId,
            int amount,
            int intervalDays,
            int day)
        {
            // Accepts good ids 2 to 24 except 5 and 8, and amounts 1 to 1000000; a rejected call
            // leaves the state untouched.
            if (state == null || goodId < 2 || goodId > 24 || goodId == 5 || goodId == 8 ||
                amount <= 0 || amount > 1000000)
            {
                return false;
            }
            if (!DiplomacyLogicalClock.IsValidSavedDay(day) ||
                intervalDays < MinimumIntervalDays || intervalDays > MaximumIntervalDays)
            {
                return false;
            }
            // Paid-cycle and default totals are kept across a new arrangement; only the schedule
            // and the miss streak restart.
            state.TributeGoodId = goodId;
            state.TributeAmount = amount;
            state.TributeIntervalDays = intervalDays;
            state.TributeNextDueDay = day + intervalDays;
            state.TributeMissedCycles = 0;
            state.TributeReassessmentPending = false;
            return true;
        }

        /// <summary>
        /// Does nothing before the due day. A payment moves the due day to the next slot after the
        /// payment day, e.g. due 20, interval 20, paid on day 23 gives 40.
        /// </summary>
        internal static void RegisterPayment(DiplomacyV2RelationState state, int day)
        {
            if (!IsDue(state, day))
            {
                return;
            }
            state.TributePaidCycles++;
            state.TributeMissedCycles = 0;
            state.TributeNextDueDay = NextScheduledDay(state, day);
            // Also clears a stale pending flag when the good is not gold.
            state.TributeReassessmentPending = state.TributeGoodId == GoldGoodId;
        }

        /// <summary>
        /// Returns false when the grace period has not run out, and otherwise returns whether this
        /// miss reaches the break count.
        /// </summary>
        internal static bool RegisterMiss(DiplomacyV2RelationState state, int day)
        {
            if (!CanRegisterMiss(state, day))
            {
                return false;
            }
            // The miss streak resets on payment, while defaults keep counting. Example: due 20,
            // interval 20, miss on day 25 schedules from day 20, giving 40.
            state.TributeMissedCycles++;
            state.TributeDefaults++;
            // The next slot follows the missed due day, so a grace as long as the interval skips
            // none.
            state.TributeNextDueDay = NextScheduledDay(state, day - GraceDays);
            state.TributeReassessmentPending = state.TributeGoodId == GoldGoodId;
            return state.TributeMissedCycles >= MissedCyclesUntilBreak;
        }

        /// <summary>
        /// Replaces the amount only for a gold tribute flagged as pending and only before the next
        /// due day, so the period already due is never repriced.
        /// </summary>
        internal static bool TryReassessNextPeriod(
            DiplomacyV2RelationState state,
            int day,
            long economicStrength)
        {
            if (!IsActive(state) || !state.TributeReassessmentPending ||
                state.TributeGoodId != GoldGoodId ||
                !DiplomacyLogicalClock.IsValidSavedDay(day) ||
                state.TributeNextDueDay <= day)
            {
                return false;
            }
            state.TributeAmount = DiplomacyV2Vassalage.TributeAmountForEconomy(economicStrength);
            state.TributeReassessmentPending = false;
            return true;
        }

        /// <summary>
        /// Leaves the paid-cycle and default totals in place.
        /// </summary>
        internal static void Clear(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            state.TributeGoodId = 0;
            state.TributeAmount = 0;
            state.TributeIntervalDays = 0;
            state.TributeNextDueDay = -1;
            state.TributeMissedCycles = 0;
            state.TributeReassessmentPending = false;
        }

        internal static void Normalize(DiplomacyV2RelationState state)
        {
            if (state == null)
            {
                return;
            }
            // The interval must lie in 5 to 120 here, a stricter test than IsActive, which accepts
            // any positive interval.
            bool valid = state.TributeGoodId > 0 && state.TributeAmount > 0 &&
                         state.TributeIntervalDays >= MinimumIntervalDays &&
                         state.TributeIntervalDays <= MaximumIntervalDays;
            state.TributeDefaults = Math.Max(0, state.TributeDefaults);
            if (!valid)
            {
                Clear(state);
                state.TributePaidCycles = Math.Max(0, state.TributePaidCycles);
                return;
            }
            if (state.TributeNextDueDay < 0)
            {
                // A valid schedule with no due day gets day 0, which makes it due at once.
                state.TributeNextDueDay = 0;
            }
            // The miss streak is clamped to 0 up to the break count.
            state.TributeMissedCycles = Math.Max(
                0,
                Math.Min(MissedCyclesUntilBreak, state.TributeMissedCycles));
            state.TributePaidCycles = Math.Max(0, state.TributePaidCycles);
        }
    }
}
