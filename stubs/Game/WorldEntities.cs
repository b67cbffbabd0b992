// Stand-in for the game's native entity tables (engine memory behind Assembly-CSharp), which can't be had here:
// AI lord characters, units, buildings, tribes, projectiles and the tile map. Fields the script extender maps
// as native structs live in unmanaged memory at fixed offsets, so a write through such a pointer changes the world.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace StandIn
{
    /// <summary>A block of native memory; the script extender's interop structs map the same offsets.</summary>
    public abstract class NativeRecord
    {
        public const int Size = 32;
        public const int Alive = 1;
        public readonly int Id;
        public readonly IntPtr Native = Allocate();

        protected NativeRecord(int id)
        {
            Id = id;
            GlobalId = ++World.LastGlobalId;
            World.NextId = Math.Max(World.NextId, id);
        }

        public static IntPtr Allocate()
        {
            IntPtr block = Marshal.AllocHGlobal(Size);
            for (int offset = 0; offset < Size; offset += 4)
                Marshal.WriteInt32(block, offset, 0);
            return block;
        }

        protected int Read(int offset) { return Marshal.ReadInt32(Native, offset); }
        protected void Write(int offset, int value) { Marshal.WriteInt32(Native, offset, value); }

        // Offsets 0, 4 and 8 are shared: alive state, owner, generation id.
        public bool IsAlive { get { return Read(0) == Alive; } set { Write(0, value ? Alive : 0); } }
        public int Owner { get { return Read(4); } set { Write(4, value); } }
        public uint GlobalId { get { return (uint)Read(8); } set { Write(8, (int)value); } }
    }

    /// <summary>Native layout: 0 alive, 4 controlling player, 8 global id, 12 tribe, 16 selected by player.</summary>
    public sealed class Unit : NativeRecord
    {
        public int Type;
        /// <summary>World position (8 world units per tile).</summary>
        public int X, Y;
        public int Health, MaxHealth;

        public Unit(int id) : base(id) { IsAlive = true; }
        public int Tribe { get { return Read(12); } set { Write(12, value); } }
        public int SelectedBy { get { return Read(16); } set { Write(16, value); } }
    }

    /// <summary>Native layout: 0 alive, 4 owner, 8 global id, 12 type, 16 fire ticks, 20 player who set the fire.</summary>
    public sealed class Building : NativeRecord
    {
        /// <summary>Tile position.</summary>
        public int X, Y;
        public int Health = 1000;
        public bool Sleeping;

        public Building(int id) : base(id) { IsAlive = true; }
        public int Type { get { return Read(12); } set { Write(12, value); } }
        public int OnFireTicks { get { return Read(16); } set { Write(16, value); } }
        public int FireCausedBy { get { return Read(20); } set { Write(20, value); } }
    }

    /// <summary>Native layout: 0 alive, 4 owner, 8 global id, 12 attack target's owner, 16 attack target unit (16 bit).</summary>
    public sealed class Tribe : NativeRecord
    {
        public int Stance;
        public bool AttackNearest = true;
        public int LeaderUnit;
        /// <summary>Tile the tribe was last ordered to, -1 if none.</summary>
        public int MoveX = -1, MoveY = -1;

        public Tribe(int id) : base(id) { IsAlive = true; }
        public uint AttackTargetOwner { get { return (uint)Read(12); } set { Write(12, (int)value); } }
        public ushort AttackTargetUnit { get { return (ushort)Marshal.ReadInt16(Native, 16); } set { Marshal.WriteInt16(Native, 16, (short)value); } }
    }

    /// <summary>Native layout: 0 alive, 4 source player, 8 global id, 12 source unit, 16 target unit, 20/24 target world x/y, 28 type.</summary>
    public sealed class Projectile : NativeRecord
    {
        public Projectile(int id) : base(id) { IsAlive = true; }
        public int SourceUnit { get { return Read(12); } set { Write(12, value); } }
        public int TargetUnit { get { return Read(16); } set { Write(16, value); } }
        public int TargetX { get { return Read(20); } set { Write(20, value); } }
        public int TargetY { get { return Read(24); } set { Write(24, value); } }
        public int Type { get { return Read(28); } set { Write(28, value); } }
    }

    public static partial class World
    {
        public const int MapSize = 800;
        public const int WorldUnitsPerTile = 8;
        public const int KeepRadius = 40;
        public const int LordCount = 17;

        public static uint LastGlobalId;
        public static readonly Dictionary<int, Unit> Units = new Dictionary<int, Unit>();
        public static readonly Dictionary<int, Building> Buildings = new Dictionary<int, Building>();
        public static readonly Dictionary<int, Tribe> Tribes = new Dictionary<int, Tribe>();
        public static readonly Dictionary<int, Projectile> Projectiles = new Dictionary<int, Projectile>();
        public static int[] TileOwner = new int[MapSize * MapSize];
        public static int[] TileBuilding = new int[MapSize * MapSize];
        /// <summary>The last id given to a unit, building, tribe or projectile.</summary>
        public static int NextId;

        private static void ResetEntities()
        {
            foreach (Unit unit in Units.Values) Marshal.FreeHGlobal(unit.Native);
            foreach (Building building in Buildings.Values) Marshal.FreeHGlobal(building.Native);
            foreach (Tribe tribe in Tribes.Values) Marshal.FreeHGlobal(tribe.Native);
            foreach (Projectile projectile in Projectiles.Values) Marshal.FreeHGlobal(projectile.Native);
            Units.Clear(); Buildings.Clear(); Tribes.Clear(); Projectiles.Clear();
            Array.Clear(TileOwner, 0, TileOwner.Length);
            Array.Clear(TileBuilding, 0, TileBuilding.Length);
            NextId = 0;
        }

        public static bool InsideMap(int x, int y)
        {
            return x >= 0 && y >= 0 && x < MapSize && y < MapSize;
        }

        /// <summary>Gives a player its keep at a tile and the land around it.</summary>
        public static void PlaceKeep(int player, int x, int y)
        {
            PlayerState state = Player(player);
            state.KeepX = x; state.KeepY = y;
            for (int ty = Math.Max(0, y - KeepRadius); ty <= Math.Min(MapSize - 1, y + KeepRadius); ty++)
                for (int tx = Math.Max(0, x - KeepRadius); tx <= Math.Min(MapSize - 1, x + KeepRadius); tx++)
                    TileOwner[ty * MapSize + tx] = player;
        }

        /// <summary>A unit at a tile, in a tribe (troop group) of its own led by it.</summary>
        public static Unit AddUnit(int owner, int type, int tileX, int tileY, int health)
        {
            Unit unit = new Unit(++NextId) { Owner = owner, Type = type, Health = health, MaxHealth = health,
                X = tileX * WorldUnitsPerTile + WorldUnitsPerTile / 2, Y = tileY * WorldUnitsPerTile + WorldUnitsPerTile / 2 };
            Units.Add(unit.Id, unit);
            Tribe tribe = new Tribe(++NextId) { Owner = owner, LeaderUnit = unit.Id };
            Tribes.Add(tribe.Id, tribe);
            unit.Tribe = tribe.Id;
            return unit;
        }

        public static Building AddBuilding(int owner, int type, int tileX, int tileY)
        {
            Building building = new Building(++NextId) { Owner = owner, Type = type, X = tileX, Y = tileY };
            Buildings.Add(building.Id, building);
            TileBuilding[tileY * MapSize + tileX] = building.Id;
            return building;
        }

        public static Projectile AddProjectile(int sourcePlayer, int sourceUnit, int targetUnit, int worldX, int worldY, int type)
        {
            Projectile projectile = new Projectile(++NextId) { Owner = sourcePlayer, SourceUnit = sourceUnit,
                TargetUnit = targetUnit, TargetX = worldX, TargetY = worldY, Type = type };
            Projectiles.Add(projectile.Id, projectile);
            return projectile;
        }

        public static void RemoveProjectile(int id)
        {
            Projectile projectile;
            if (Projectiles.TryGetValue(id, out projectile))
            {
                Projectiles.Remove(id);
                projectile.IsAlive = false;
            }
        }

        /// <summary>Damages a unit; at no health it dies, and its tribe with it when it led it alone.</summary>
        public static void DamageUnit(Unit unit, int damage)
        {
            unit.Health = Math.Max(0, unit.Health - damage);
            if (unit.Health > 0)
                return;
            unit.IsAlive = false;
            Tribe tribe;
            if (Tribes.TryGetValue(unit.Tribe, out tribe) && tribe.LeaderUnit == unit.Id)
                tribe.IsAlive = false;
        }

        /// <summary>Burning buildings lose health until the fire is out.</summary>
        private static void BurnFires()
        {
            foreach (Building building in Buildings.Values)
                if (building.IsAlive && building.OnFireTicks > 0)
                {
                    building.OnFireTicks--;
                    building.Health = Math.Max(0, building.Health - 1);
                }
        }

        /// <summary>The AI character of a lord (the game's AIC table): field name to value.</summary>
        public static Dictionary<string, int> AiCharacter(int lord)
        {
            int k = lord % 5;
            var fields = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "base_gold_reserves", 500 + 100 * k },
                { "blacksmiths_make", k % 2 == 0 ? 22 : 21 },
                { "fletchers_make", k % 2 == 0 ? 17 : 18 },
                { "poleturners_make", k % 2 == 0 ? 19 : 20 },
                { "buy_apples_at", 10 + k }, { "buy_bread_at", 10 + k }, { "buy_cheese_at", 5 + k },
                { "buy_hops_at", 5 }, { "buy_wheat_at", 8 }, { "buy_weapons", k % 2 },
                { "trade_ale_at", 40 }, { "trade_flour_at", 40 }, { "trade_pitch_at", 30 },
                { "trade_resources_at", 100 }, { "trade_stone_at", 80 }, { "trade_weapons_at", 20 }, { "trade_wood_at", 80 },
                { "chance_of_defensive1", 20 + 10 * k }, { "chance_of_defensive2", 30 }, { "chance_of_defensive3", 40 },
                { "chance_of_harrasment1", 50 - 10 * k }, { "chance_of_harrasment2", 30 }, { "chance_of_harrasment3", 20 },
                { "chance_of_seiging1", 10 * k }, { "chance_of_seiging2", 20 }, { "chance_of_seiging3", 30 },
                { "send_goods_margin", 10 + 5 * k },
                { "defensive_troops1", k % 2 == 0 ? 22 : 23 }, { "defensive_troops2", 27 },
                { "harrasment_troops1", 28 }, { "siege_wall_troops1", 26 }, { "sortie_troop", 29 },
            };
            return fields;
        }

        /// <summary>The good a building of this type makes (0 = none).</summary>
        public static int ProducedGood(int buildingType)
        {
            int[] goods = { 2, 4, 6, 7, 3, 9, 10, 11, 13, 14, 16, 17, 19, 22, 24, 23 };
            int index = buildingType - 20;
            return index >= 0 && index < goods.Length ? goods[index] : 0;
        }
    }
}
