namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Build switches of the diplomacy feature.
    /// </summary>
    internal static class GeneratedDiplomacyContract
    {
        /// <summary>
        /// An isolated canary build first sends goods to a non-allied lord through the game's own
        /// transfer command, to find out whether the game carries it out. A release build is not
        /// one, and sends such goods by the direct transfer.
        /// </summary>
        internal const bool IsolatedCanary = false;
    }
}
