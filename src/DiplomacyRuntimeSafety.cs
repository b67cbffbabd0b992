using System;
using System.Collections.Generic;
using System.Threading;

namespace StrongholdEuropeDE.Runtime
{
    internal static class DiplomacyRuntimeSafety
    {
        /// <summary>
        /// Adds one atomically and stops at int.MaxValue, so a counter shared between threads
        /// never wraps to a negative value.
        /// </summary>
        internal static void SaturatingIncrement(ref int counter)
        {
            int seen = Volatile.Read(ref counter);
            while (seen != int.MaxValue)
            {
                int previous = Interlocked.CompareExchange(ref counter, seen + 1, seen);
                if (previous == seen) return;
                seen = previous;
            }
        }

        /// <summary>
        /// A resource event belongs to a call only when it arrives on the calling thread with the
        /// call's exact player, good and amount.
        /// </summary>
        internal static bool MatchesResourceCall(
            int ownerThread, int currentThread,
            int expectedPlayer, int observedPlayer,
            int expectedGood, int observedGood,
            int expectedAmount, int observedAmount)
        {
            return ownerThread == currentThread &&
                expectedPlayer == observedPlayer &&
                expectedGood == observedGood &&
                expectedAmount == observedAmount;
        }

        /// <summary>
        /// Runs one day in two phases. Phase one processes every coalition in order and keeps what
        /// each returns; then the day is committed once; then phase two runs for every coalition
        /// in the same order with that result. A throw in phase one leaves the day uncommitted.
        /// </summary>
        internal static void RunDayPhases<T>(
            IReadOnlyList<T> coalitions,
            Func<T, bool> processDay,
            Action commitDay,
            Action<T, bool> afterDay)
        {
            bool[] results = new bool[coalitions.Count];
            for (int i = 0; i < coalitions.Count; i++)
                results[i] = processDay(coalitions[i]);
            commitDay();
            for (int i = 0; i < coalitions.Count; i++)
                afterDay(coalitions[i], results[i]);
        }
    }
}
