// Stand-in for the script extender's building, tile and projectile managers (SHCDESE.API), which can't be had
// here: the buildings, tile map and projectiles of the world stand-in.
using System.Collections.Generic;
using System.Linq;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using StandIn;

namespace SHCDESE.API
{
    public class GameBuildingManagerAPI
    {
        public static GameBuildingManagerAPI Instance { get; } = new GameBuildingManagerAPI();

        private static Building Find(int buildingId)
        {
            Building building;
            return World.Buildings.TryGetValue(buildingId, out building) ? building : null;
        }

        public bool IsValidId(int buildingId) { Building building = Find(buildingId); return building != null && building.IsAlive; }
        public int GetOwner(int buildingId) { Building building = Find(buildingId); return building == null ? 0 : building.Owner; }
        public eStructs GetType(int buildingId) { Building building = Find(buildingId); return building == null ? eStructs.None : (eStructs)building.Type; }
        public bool IsSleeping(int buildingId) { Building building = Find(buildingId); return building == null || building.Sleeping; }
        public int GetOnFireTicks(int buildingId) { Building building = Find(buildingId); return building == null ? 0 : building.OnFireTicks; }

        public void SetOnFireTicks(int buildingId, int ticks)
        {
            Building building = Find(buildingId);
            if (building != null) building.OnFireTicks = ticks;
        }

        public IEnumerable<int> GetAllAliveBuildings()
        {
            return World.Buildings.Values.Where(building => building.IsAlive).Select(building => building.Id).ToList();
        }

        public void GetAllBuildings(List<int> result, AliveState? aliveState = null, PlayerRelationship? relationship = null, int? targetPlayerId = null)
        {
            result.Clear();
            foreach (Building building in World.Buildings.Values)
                if (Filters.Matches(building, aliveState) && Filters.Matches(building.Owner, relationship, targetPlayerId))
                    result.Add(building.Id);
        }

        /// <summary>Workshops and farms need workers; other buildings none.</summary>
        public int GetRequiredWorkers(int buildingId)
        {
            Building building = Find(buildingId);
            return building != null && World.ProducedGood(building.Type) > 0 ? 1 : 0;
        }

        public eGoods GetCurrentlyProducedGood(int buildingId)
        {
            Building building = Find(buildingId);
            return building == null ? eGoods.kNone : (eGoods)World.ProducedGood(building.Type);
        }

        /// <summary>Castle parts cost stone, workshops and farms wood and gold.</summary>
        public BuildingCost GetDefaultCost(eStructs type)
        {
            return (int)type >= 40 ? new BuildingCost { Stone = 10 } : new BuildingCost { Wood = 10, Gold = 20 };
        }

        public unsafe bool TryGetBuildingById(int buildingId, ref GameBuilding* building)
        {
            Building record = Find(buildingId);
            if (record == null) return false;
            building = (GameBuilding*)record.Native;
            return true;
        }
    }

    /// <summary>Tiles: id = y * size + x.</summary>
    public class GameTileManagerAPI
    {
        public static GameTileManagerAPI Instance { get; } = new GameTileManagerAPI();

        public bool IsTileInsideMapBounds(int x, int y) { return World.InsideMap(x, y); }
        public int GetTileId(int x, int y) { return World.InsideMap(x, y) ? y * World.MapSize + x : -1; }
        public bool IsValidTileId(int tileId) { return tileId >= 0 && tileId < World.MapSize * World.MapSize; }
        public int GetTileBuildingId(int tileId) { return IsValidTileId(tileId) ? World.TileBuilding[tileId] : 0; }
        public int GetTilePlayerOwnerId(int tileId) { return IsValidTileId(tileId) ? World.TileOwner[tileId] : 0; }

        public TilePropertyFlag GetTilePropertyFlag(int tileId)
        {
            return GetTilePlayerOwnerId(tileId) > 0 ? TilePropertyFlag.HasOwner : TilePropertyFlag.None;
        }
    }

    public class GameProjectileManagerAPI
    {
        public static GameProjectileManagerAPI Instance { get; } = new GameProjectileManagerAPI();

        public bool IsValidId(int projectileId) { return World.Projectiles.ContainsKey(projectileId); }

        public unsafe bool TryGetProjectileById(int projectileId, out GameProjectile* projectile)
        {
            Projectile record;
            bool found = World.Projectiles.TryGetValue(projectileId, out record);
            projectile = found ? (GameProjectile*)record.Native : null;
            return found;
        }

        public void GetAllProjectiles(List<int> result, AliveState? alive)
        {
            result.Clear();
            foreach (Projectile projectile in World.Projectiles.Values)
                if (Filters.Matches(projectile, alive))
                    result.Add(projectile.Id);
        }

        public bool DeleteProjectileSafe(int projectileId)
        {
            if (!World.Projectiles.ContainsKey(projectileId)) return false;
            World.RemoveProjectile(projectileId);
            return true;
        }
    }
}
