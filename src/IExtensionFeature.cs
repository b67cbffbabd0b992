using System.Collections.Generic;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// A feature the plug-in hosts. The host takes the feature's exclusive claims first, then calls
    /// Prepare until it succeeds, then Apply once, Tick once per frame, and RollbackOwned at quit.
    /// </summary>
    internal interface IExtensionFeature
    {
        string Id { get; }

        /// <summary>
        /// Hooks and UI elements this feature owns alone. A claim another feature already holds
        /// keeps this feature from starting.
        /// </summary>
        IReadOnlyList<ExtensionLeaseClaim> ExclusiveClaims { get; }

        /// <summary>
        /// Resolves everything Apply needs without changing the game. Returns false with a
        /// failure text when something is missing.
        /// </summary>
        bool Prepare(out string failure);

        void Apply();

        void Tick();

        /// <summary>
        /// Undoes what Apply installed and what the feature changed in the game.
        /// </summary>
        void RollbackOwned();
    }
}
