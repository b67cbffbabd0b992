using System;

namespace StrongholdEuropeDE.Runtime {
    /// <summary>
    /// The diplomacy calendar counts logical days from 0, one per processed game day. -1 means the
    /// calendar has not started. The upper bound leaves room for the day spans added to a saved
    /// day (at most 365 plus rule periods) without overflow.
    /// </summary>
    internal static class DiplomacyLogicalClock {
        private const int MaximumDay = 1000000;

        internal static bool IsValidSavedDay(int day) {
            return day >= 0 && day <= MaximumDay;
        }

        /// <summary>
        /// The day after the last processed one; -1 (not started) gives day 0.
        /// </summary>
        internal static int NextDay(int lastProcessedDay) {
            if (lastProcessedDay < -1 || lastProcessedDay >= MaximumDay)
                throw new ArgumentOutOfRangeException("lastProcessedDay");
            return lastProcessedDay + 1;
        }
    }
}
