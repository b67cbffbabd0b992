namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Stages of the treaty probe battery, run in this order from Territory to Done. Idle (the
        /// default) means no stage is running.
        /// </summary>
        private enum V2ProbeStage
        {
            Idle,
            Territory,
            StanceHold,
            NoAutoTarget,
            ClearTarget,
            RedirectMove,
            Done
        }
    }
}
