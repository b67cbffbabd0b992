/*
 * Holds the current hover and tile input that ExplicitAttackMatches compares with a recorded
 * target.
 */
namespace StrongholdEuropeDE.Runtime {
    internal struct DiplomacyV2ExplicitAttackInput {
        internal int HoverUnitId;
        internal int HoverBuildingId;

        // -1 is not a valid packed tile.
        internal int HoverBuildingTileId;
        internal int HoverTileId;
        internal int TileX;
        internal int TileY;

        /// <summary>
        /// The 0 ids and -1 tiles are values that ExplicitAttackMatches never accepts.
        /// </summary>
        internal static DiplomacyV2ExplicitAttackInput Cleared => new DiplomacyV2ExplicitAttackInput {
            HoverUnitId = 0,
            HoverBuildingId = 0,
            HoverBuildingTileId = -1,
            HoverTileId = -1,
            TileX = -1,
            TileY = -1,
        };
    }
}
