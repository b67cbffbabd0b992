using BepInEx;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// The plug-in the mod loader creates: probes the runtime prerequisites on Awake and reports
    /// the lanes they allow.
    /// </summary>
    [BepInPlugin("StrongholdEuropeDE.Diplomacy", "StrongholdEuropeDE.Diplomacy", "1.0.0")]
    public sealed class DiplomacyPlugin : BaseUnityPlugin
    {
        private EuropeCapabilities _capabilities;
        private bool _shuttingDown;

        private void Awake()
        {
            _capabilities = EuropeCapabilities.Probe();
            Logger.LogInfo(_capabilities.Report);
            if (!_capabilities.Core)
                Logger.LogError("core lane failed: " + _capabilities.CoreFailure);
            if (!_capabilities.R3)
                Logger.LogWarning("r3 lane failed: " + _capabilities.R3Failure);
        }

        private void OnDestroy()
        {
            if (!RuntimeDecision.TryBeginShutdown(ref _shuttingDown))
                return;
            Logger.LogInfo("shutdown");
        }
    }
}
