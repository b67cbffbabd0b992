/*
 * Probes the runtime once on Awake, logs the report and any lane failure, and only when the core
 * lanes pass builds one diplomacy feature around a Harmony instance and the logger's info, warning
 * and error writers. StartFeature runs a fixed sequence: reserve the feature's exclusive claims,
 * then Prepare, then Apply. Only a feature that gets through all three is kept in _feature, so
 * Update ticks and OnDestroy rolls back only that feature. OnDestroy goes on only when
 * RuntimeDecision.TryBeginShutdown, given the _shuttingDown flag by reference, allows it.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// The plug-in the mod loader creates: probes the runtime prerequisites on Awake and, when the
    /// core lanes allow it, prepares and applies the diplomacy feature, ticks it every frame and
    /// rolls it back at quit.
    /// </summary>
    [BepInPlugin("StrongholdEuropeDE.Diplomacy", "StrongholdEuropeDE.Diplomacy", "1.0.0")]
    public sealed class DiplomacyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Claims reserved by this plug-in, compared by ExtensionLeaseClaim's own equality; a
        /// feature is refused if any of its claims is already here, including a claim its own list
        /// repeats.
        /// </summary>
        private readonly HashSet<ExtensionLeaseClaim> _heldClaims = new HashSet<ExtensionLeaseClaim>();
        private EuropeCapabilities _capabilities;
        /// <summary>
        /// Null until a feature passes claims, Prepare and Apply; Update and OnDestroy check for
        /// null before using it.
        /// </summary>
        private DiplomacyFeature _feature;
        private bool _shuttingDown;

        private void Awake()
        {
            _capabilities = EuropeCapabilities.Probe();
            Logger.LogInfo(_capabilities.Report);
            if (!_capabilities.Core)
                Logger.LogError("core lane failed: " + _capabilities.CoreFailure);
            if (!_capabilities.R3)
                Logger.LogWarning("r3 lane failed: " + _capabilities.R3Failure);
            if (_capabilities.CoreLanes)
                StartFeature(new DiplomacyFeature(
                    new Harmony("StrongholdEuropeDE.Diplomacy"), Logger.LogInfo, Logger.LogWarning, Logger.LogError));
        }

        /// <summary>
        /// The claims are checked first, so a refused feature is never prepared; Apply runs only
        /// after Prepare succeeds, and the feature is stored only after Apply returns, so if Apply
        /// throws, _feature stays null.
        /// </summary>
        private void StartFeature(DiplomacyFeature feature)
        {
            foreach (ExtensionLeaseClaim claim in feature.ExclusiveClaims)
            {
                if (!_heldClaims.Add(claim))
                {
                    Logger.LogError(feature.Id + " refused: claim already held: " + claim);
                    return;
                }
            }
            string failure;
            if (!feature.Prepare(out failure))
            {
                Logger.LogError(feature.Id + " prepare failed: " + failure);
                return;
            }
            feature.Apply();
            _feature = feature;
        }

        private void Update()
        {
            if (_feature != null)
                _feature.Tick();
        }

        private void OnDestroy()
        {
            // The flag goes by reference so the helper can both read and set it; when it answers
            // false, nothing is rolled back or logged.
            if (!RuntimeDecision.TryBeginShutdown(ref _shuttingDown))
                return;
            if (_feature != null)
            {
                _feature.RollbackOwned();
                // Read after RollbackOwned: true means the feature keeps its hooks in place, which
                // is logged as a warning instead of a completed rollback.
                if (_feature.RequiresFailClosedHooks)
                    Logger.LogWarning(_feature.Id + " keeps its hooks: rollback not proven");
                else
                    Logger.LogInfo(_feature.Id + " rolled back");
            }
            Logger.LogInfo("shutdown");
        }
    }
}
