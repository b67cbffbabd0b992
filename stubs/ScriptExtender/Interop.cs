// Stand-in for the script extender's interop layer (SHCDESE.Interop), which can't be had here: the game's enums
// and the native structs it maps over engine memory. The struct offsets match the records of the world stand-in
// (StandIn.NativeRecord), so reading or writing through a pointer reads or changes the world.
using System.Runtime.InteropServices;
using SHCDESE.Interop.Enums;

namespace SHCDESE.Interop
{
    /// <summary>Goods; gold is 15.</summary>
    public enum eGoods : short
    {
        kNone = 0, Wood = 2, Hops = 3, Stone = 4, Iron = 6, Pitch = 7, Wheat = 9, Bread = 10, Cheese = 11, Meat = 12,
        Apple = 13, Ale = 14, Gold = 15, Flour = 16, Bow = 17, Crossbow = 18, Spear = 19, Pike = 20, Mace = 21,
        Sword = 22, LeatherArmour = 23, Armour = 24,
    }

    /// <summary>The same goods, 32 bits wide (unit recruitment costs).</summary>
    public enum eGoods32
    {
        kNone = 0,
    }

    public enum eChimps
    {
        None = 0,
        Archer = 22, Crossbowman, Bowman, Horsebowman, Spearman, Pikeman, Maceman, Swordsman, Knight, Infantry, Article,
        Monk, Tracker, Assassin, LightArcher, Longbowman, DungeonInfantry, KnightTemplar, Lancer, Slinger,
        KnightHospitaller, HeavyCrossbowman, Mameluke, MamelukeArcher, RoyalFootman, KnightTeutonic, Cataphract,
        Armouredcrossbowman, Marksman, WoodsmanArcher, WoodsmanSpear, WoodsmanMace, WoodsmanSword,
        Lord = 55, Officer,
    }

    /// <summary>Building types: 20..35 workshops and farms (see World.ProducedGood), 40 keep, 60 wall.</summary>
    public enum eStructs
    {
        None = 0, Keep = 40, Wall = 60,
    }

    /// <summary>AI lords; 30..37 speak with keyed speech.</summary>
    public enum eLord
    {
        None = 0, E_KA_CHIMP_BASE = 30, E_KA_PHONE_FRANCE = 37,
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct GameUnit
    {
        [FieldOffset(0)] public AliveState r_AliveState;
        [FieldOffset(4)] public int r_ControllableForPlayerId;
        [FieldOffset(8)] public uint r_GlobalId;
        [FieldOffset(12)] public int r_TribeId;
        [FieldOffset(16)] public int r_UnitSelected2;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct GameBuilding
    {
        [FieldOffset(0)] public AliveState r_AliveState;
        [FieldOffset(4)] public int r_PlayerIdOwner;
        [FieldOffset(8)] public uint r_GlobalId;
        [FieldOffset(12)] public eStructs r_BuildingType;
        [FieldOffset(16)] public int r_OnFireTicks;
        [FieldOffset(20)] public int r_CausedFireByPlayer;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct GameTribe
    {
        [FieldOffset(0)] public AliveState r_AliveState;
        [FieldOffset(4)] public int r_PlayerIdOwner;
        [FieldOffset(8)] public uint r_GlobalId;
        [FieldOffset(12)] public uint r_AttackTargetOwnerPlayerId;
        [FieldOffset(16)] public ushort r_AttackTargetUnitId;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct GameProjectile
    {
        [FieldOffset(4)] public int r_PlayerSourceId;
        [FieldOffset(8)] public uint r_GlobalId;
        [FieldOffset(12)] public int r_SourceUnitId;
        [FieldOffset(16)] public int r_TargetUnidId;
        [FieldOffset(20)] public int r_TargetWorldTileX;
        [FieldOffset(24)] public int r_TargetWorldTileY;
        [FieldOffset(28)] public ProjectileType r_ProjectileType;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct GamePlayerResources
    {
        [FieldOffset(0)] public uint r_AISiegePlayerIdTarget;
    }

    public struct UnitGoodCosts
    {
        public eGoods32 cost1, cost2, cost3, cost4;
    }

    public struct BuildingCost
    {
        public int Wood, Stone, Iron, Pitch, Gold;
    }

    public struct UnmanagedVector2<T> where T : unmanaged
    {
        public T X, Y;
    }

    /// <summary>An AI lord's character (the game's AIC record).</summary>
    public struct InternalAIC
    {
        public int base_gold_reserves, blacksmiths_make, fletchers_make, poleturners_make;
        public int buy_apples_at, buy_bread_at, buy_cheese_at, buy_hops_at, buy_wheat_at, buy_weapons;
        public int trade_ale_at, trade_flour_at, trade_pitch_at, trade_resources_at, trade_stone_at, trade_weapons_at, trade_wood_at;
        public int chance_of_defensive1, chance_of_defensive2, chance_of_defensive3;
        public int chance_of_harrasment1, chance_of_harrasment2, chance_of_harrasment3;
        public int chance_of_seiging1, chance_of_seiging2, chance_of_seiging3;
        public int send_goods_margin;
        public int defensive_troops1, defensive_troops2, harrasment_troops1, siege_wall_troops1, sortie_troop;
    }
}

namespace SHCDESE.Interop.Enums
{
    public enum AliveState
    {
        Dead = 0, Alive = 1,
    }

    /// <summary>How a thing's owner stands to a given player; None does not filter.</summary>
    public enum PlayerRelationship
    {
        None = 0, Self, Hostile,
    }

    public enum TribeStance
    {
        Aggressive = 0, Defensive, StandGround,
    }

    /// <summary>Target orders: TargetValue1 is a unit, building or tile id, or a tile x with TargetValue2 as y.</summary>
    public enum TribeAICommand
    {
        None = 0,
        AttackTarget_Unit, AttackTarget_GroundTile, AttackTarget_Building, AttackTarget_Building_ExcludingWallsAndGates,
        AttackTarget_MainAttackUnits, AntiAir_AttackUnit, AntiAir_AttackBuilding, AdvanceAndAttack_Human, AdvanceAndAttack_AI,
        AttackGround9K, AttackGroundX, BuildingDemolish, BuildingMove, BuildingOrder, GuardPosition, MapXYMove, MapXYTarget,
        MoveToAndAttack, TileMove, TileTarget, UnitTarget,
    }

    public enum ProjectileType
    {
        ARROW = 0, BOLT, STONE, FIRE, FIRE_ARROW, FIRE_ARROW_UNLIT, GREEK_FIRE,
    }

    [System.Flags]
    public enum TilePropertyFlag
    {
        None = 0, HasOwner = 0x100,
    }

    public enum TribeMoveType
    {
        Walk = 0, Run,
    }
}
