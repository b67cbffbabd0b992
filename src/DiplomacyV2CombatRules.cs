/*
 * Pure rules for diplomacy combat checks in world positions, where eight positions span one local
 * tile. They decide when periodic scans are due and whether a truce or trade pact protects a pair.
 * They also set how long an input window stays open, check whether a recorded attack target
 * matches hover input, judge whether a force is substantial, and test whether a position lies in a
 * circular zone.
 */
namespace StrongholdEuropeDE.Runtime {
    using System;

    internal static class DiplomacyV2CombatRules {
        // A local tile center is station four and spans stations 0-7,
        // stations 8-15, and so on.
        internal const int WorldPositionsPerLocalTile = 8;

        internal const int IntimateZoneRadiusLocalTiles = 18;
        internal const int SubstantialForceMinimumUnits = 8;
        internal const int SubstantialForceMinimumValue = 250;
        internal const int MassedForceMinimumUnits = 12;
        internal const int HeavyForceMinimumUnits = 4;
        internal const int HeavyForceMinimumValue = 600;
        internal const int HostileAttributionIntervalTicks = 32;
        internal const int TreatyRecallIntervalTicks = 128;
        // No successful scan may occur before this value. Zero is a real
        // simulation tick and must not be overloaded as never-scanned.
        internal const long NeverScannedTick = -1L;

        internal const int InputWindowTicks = 8;

        /// <summary>
        /// A scan is due when none has happened, when nowTick is earlier than the last scan, or
        /// when a full interval has passed. Example: with the last scan at 100 and an interval of
        /// 32, tick 131 is not due but 132 is.
        /// </summary>
        internal static bool ScanDue(
            long lastScanTick,
            long nowTick,
            int intervalTicks) {
            return lastScanTick == NeverScannedTick
                || nowTick < lastScanTick
                || nowTick - lastScanTick >= intervalTicks;
        }

        /// <summary>
        /// 18 tiles times 8 is 144 world positions, which squares to 20,736 for comparing against
        /// squared distances.
        /// </summary>
        internal static long IntimateZoneSquaredRadiusWorld {
            get {
                long radius = (long)IntimateZoneRadiusLocalTiles
                    * WorldPositionsPerLocalTile;
                return radius * radius;
            }
        }

        internal static bool IsTreaty(DiplomacyV2AgreementKind agreement) {
            return agreement == DiplomacyV2AgreementKind.Truce
                || agreement == DiplomacyV2AgreementKind.TradePact;
        }

        /// <summary>
        /// An allied pair gets no treaty protection. The strict comparison ends protection on
        /// agreementUntilDay itself.
        /// </summary>
        internal static bool TreatyProtects(
            bool allied,
            DiplomacyV2AgreementKind agreement,
            int agreementUntilDay,
            int day) {
            return !allied
                && IsTreaty(agreement)
                && agreementUntilDay > day;
        }

        /// <summary>
        /// Saturates at long.MaxValue instead of wrapping. With InputWindowOpen's inclusive test,
        /// input at tick 100 stays open through tick 108.
        /// </summary>
        internal static long InputWindowUntil(long simulationTick) {
            if (simulationTick > long.MaxValue - InputWindowTicks) {
                return long.MaxValue;
            }

            return simulationTick + InputWindowTicks;
        }

        internal static bool InputWindowOpen(
            long simulationTick,
            long inputUntilTick) {
            return simulationTick <= inputUntilTick;
        }

        /// <summary>
        /// Ids must be positive and tiles non-negative, so the 0 and -1 values of a cleared input
        /// never match. A wall target may match either the hovered building tile or the hovered
        /// tile.
        /// </summary>
        internal static bool ExplicitAttackMatches(
            DiplomacyV2AttackTargetKind kind,
            int targetValue1,
            int targetValue2,
            DiplomacyV2ExplicitAttackInput input) {
            switch (kind) {
                case DiplomacyV2AttackTargetKind.Unit:
                    return targetValue1 > 0
                        && targetValue1 == input.HoverUnitId;
                case DiplomacyV2AttackTargetKind.Building:
                    return targetValue1 > 0
                        && targetValue1 == input.HoverBuildingId;
                case DiplomacyV2AttackTargetKind.WallTile:
                    return targetValue1 >= 0
                        && (targetValue1 == input.HoverBuildingTileId
                            || targetValue1 == input.HoverTileId);
                case DiplomacyV2AttackTargetKind.GroundTile:
                    return targetValue1 >= 0
                        && targetValue2 >= 0
                        && targetValue1 == input.TileX
                        && targetValue2 == input.TileY;
                default:
                    return false;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, giving three ways to qualify: 8 units worth 250, any
        /// 12 units, or 4 units worth 600. So 5 units worth 700 qualify, but 10 units worth 200 do
        /// not.
        /// </summary>
        internal static bool IsSubstantialForce(int units, long militaryValue) {
            return units >= SubstantialForceMinimumUnits
                && militaryValue >= SubstantialForceMinimumValue
                || units >= MassedForceMinimumUnits
                || units >= HeavyForceMinimumUnits
                && militaryValue >= HeavyForceMinimumValue;
        }

        /// <summary>
        /// Tile 3 gives 3 * 8 + 4 = 28, position four of positions 24 to 31. Overflow throws
        /// instead of wrapping.
        /// </summary>
        internal static int TileCenterWorld(int localTile) {
            checked {
                return localTile * WorldPositionsPerLocalTile
                    + WorldPositionsPerLocalTile / 2;
            }
        }

        /// <summary>
        /// Fails with both outputs zero when the map size is not positive, the door is off the map,
        /// or the door is at (0, 0).
        /// </summary>
        internal static bool TryKeepCenter(
            int keepDoorX,
            int keepDoorY,
            int mapSize,
            out int worldX,
            out int worldY) {
            worldX = 0;
            worldY = 0;
            if (mapSize <= 0
                || keepDoorX < 0 || keepDoorX >= mapSize
                || keepDoorY < 0 || keepDoorY >= mapSize
                || keepDoorX == 0 && keepDoorY == 0) {
                return false;
            }

            worldX = TileCenterWorld(keepDoorX);
            worldY = TileCenterWorld(keepDoorY);
            return true;
        }

        /// <summary>
        /// A negative band counts as zero, so only the exact centre lies within it.
        /// </summary>
        internal static bool WithinBandTiles(
            int x,
            int y,
            int centerX,
            int centerY,
            int bandTiles) {
            long radius = (long)Math.Max(0, bandTiles)
                * WorldPositionsPerLocalTile;
            return InsideZone(x, y, centerX, centerY, radius * radius);
        }

        /// <summary>
        /// The differences are taken as long so the squares cannot overflow, and a point exactly on
        /// the radius counts as inside.
        /// </summary>
        internal static bool InsideZone(
            int unitX,
            int unitY,
            int centerX,
            int centerY,
            long squaredRadius) {
            long dx = (long)unitX - centerX;
            long dy = (long)unitY - centerY;
            return dx * dx + dy * dy <= squaredRadius;
        }
    }
}
