namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Diplomacy runs only in an offline skirmish, or one hosted here with no other human present.
    /// </summary>
    internal static class RuntimeSessionScopeDecision
    {
        /// <summary>
        /// The session kind for the log. otherHumans is -1 when the player list could not be read.
        /// </summary>
        internal static string Status(bool networked, bool localHost, int otherHumans)
        {
            if (!networked) return "offline";
            if (!localHost) return "remote_client";
            if (otherHumans < 0) return "players_unknown";
            return otherHumans == 0 ? "solo_host" : "other_humans";
        }

        /// <summary>
        /// True for a local session (see Status) whose game data, last game state, director and
        /// view model all exist, that is no multiplayer map or game, and whose skirmish allies panel
        /// is available.
        /// </summary>
        internal static bool AllowsDiplomacyMap(
            bool networked, bool localHost, int otherHumans,
            bool hasGameData, bool hasLastGameState, bool multiplayerMap,
            bool hasDirector, bool directorMultiplayerGame,
            bool hasMainViewModel, bool skirmishModeVisAlly)
        {
            bool local = !networked || (localHost && otherHumans == 0);
            return local &&
                hasGameData && hasLastGameState && !multiplayerMap &&
                hasDirector && !directorMultiplayerGame &&
                hasMainViewModel && skirmishModeVisAlly;
        }
    }
}
