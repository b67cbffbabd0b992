// Stand-in for the script extender's unit and tribe managers (SHCDESE.API), which can't be had here: the units
// and tribes (troop groups) of the world stand-in, their costs, and the tribe orders that raise TribeR3EventHooks.
using System.Collections.Generic;
using System.Linq;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.Tribes;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using StandIn;

namespace SHCDESE.API
{
    internal static class Filters
    {
        /// <summary>How an owner stands to a player: Self is the player, Hostile is not on the player's team.</summary>
        internal static bool Matches(int owner, PlayerRelationship? relationship, int? player)
        {
            if (relationship == null || relationship == PlayerRelationship.None || player == null)
                return true;
            if (relationship == PlayerRelationship.Self)
                return owner == player.Value;
            PlayerState a = World.Player(owner), b = World.Player(player.Value);
            return a != null && b != null && owner != player.Value && (a.Team == 0 || a.Team != b.Team);
        }

        internal static bool Matches(NativeRecord record, AliveState? alive)
        {
            return alive == null || record.IsAlive == (alive.Value == AliveState.Alive);
        }
    }

    public class GameUnitManagerAPI
    {
        public static GameUnitManagerAPI Instance { get; } = new GameUnitManagerAPI();

        private static Unit Find(int unitId)
        {
            Unit unit;
            return World.Units.TryGetValue(unitId, out unit) ? unit : null;
        }

        public bool IsValidId(int unitId) { Unit unit = Find(unitId); return unit != null && unit.IsAlive; }
        public int GetOwner(int unitId) { Unit unit = Find(unitId); return unit == null ? 0 : unit.Owner; }
        public eChimps GetType(int unitId) { Unit unit = Find(unitId); return unit == null ? eChimps.None : (eChimps)unit.Type; }
        public int GetTribe(int unitId) { Unit unit = Find(unitId); return unit == null ? 0 : unit.Tribe; }
        public int GetCurrentHealth(int unitId) { Unit unit = Find(unitId); return unit == null ? 0 : unit.Health; }
        public int GetMaxHealth(int unitId) { Unit unit = Find(unitId); return unit == null ? 0 : unit.MaxHealth; }

        public IEnumerable<int> GetAllAliveUnits()
        {
            return World.Units.Values.Where(unit => unit.IsAlive).Select(unit => unit.Id).ToList();
        }

        public void GetAllUnits(List<int> result, AliveState? aliveState = null, eChimps? unitType = null,
            PlayerRelationship? relationshipToPlayer = null, int? targetPlayerId = null)
        {
            result.Clear();
            foreach (Unit unit in World.Units.Values)
                if (Filters.Matches(unit, aliveState) && (unitType == null || (int)unitType.Value == unit.Type)
                    && Filters.Matches(unit.Owner, relationshipToPlayer, targetPlayerId))
                    result.Add(unit.Id);
        }

        /// <summary>Health of a fresh unit: the lord 1000, knights 400, others 100.</summary>
        public int GetDefaultHealth(eChimps type)
        {
            if (type == eChimps.Lord) return 1000;
            return type.ToString().Contains("Knight") ? 400 : 100;
        }

        public int GetUnitGoldCost(eChimps type)
        {
            if (type == eChimps.Lord || type == eChimps.None) return 0;
            return type.ToString().Contains("Knight") ? 40 : 12;
        }

        /// <summary>The weapon and armour a unit is recruited with.</summary>
        public UnitGoodCosts GetUnitGoodCosts(eChimps type)
        {
            string name = type.ToString().ToLowerInvariant();
            var costs = new UnitGoodCosts();
            if (name.Contains("crossbow")) costs.cost1 = (eGoods32)eGoods.Crossbow;
            else if (name.Contains("archer") || name.Contains("bowman")) costs.cost1 = (eGoods32)eGoods.Bow;
            else if (name.Contains("spear")) costs.cost1 = (eGoods32)eGoods.Spear;
            else if (name.Contains("pike")) { costs.cost1 = (eGoods32)eGoods.Pike; costs.cost2 = (eGoods32)eGoods.Armour; }
            else if (name.Contains("mace")) { costs.cost1 = (eGoods32)eGoods.Mace; costs.cost2 = (eGoods32)eGoods.LeatherArmour; }
            else if (name.Contains("sword") || name.Contains("knight")) { costs.cost1 = (eGoods32)eGoods.Sword; costs.cost2 = (eGoods32)eGoods.Armour; }
            return costs;
        }

        public UnmanagedVector2<ushort> GetCurrentWorldTilePosition(int unitId)
        {
            Unit unit = Find(unitId);
            return unit == null ? default(UnmanagedVector2<ushort>)
                : new UnmanagedVector2<ushort> { X = (ushort)unit.X, Y = (ushort)unit.Y };
        }

        public unsafe bool TryGetUnitById(int unitId, ref GameUnit* unit)
        {
            Unit record = Find(unitId);
            if (record == null) return false;
            unit = (GameUnit*)record.Native;
            return true;
        }
    }

    public class GameTribeManagerAPI
    {
        public static GameTribeManagerAPI Instance { get; } = new GameTribeManagerAPI();

        private static Tribe Find(int tribeId)
        {
            Tribe tribe;
            return World.Tribes.TryGetValue(tribeId, out tribe) ? tribe : null;
        }

        public bool IsValidId(int tribeId) { Tribe tribe = Find(tribeId); return tribe != null && tribe.IsAlive; }

        public unsafe bool TryGetTribeById(int tribeId, out GameTribe* tribe)
        {
            Tribe record = Find(tribeId);
            tribe = record == null ? null : (GameTribe*)record.Native;
            return record != null;
        }

        public void GetAllTribes(List<int> result, AliveState? alive, PlayerRelationship? relationship, int? player)
        {
            result.Clear();
            foreach (Tribe tribe in World.Tribes.Values)
                if (Filters.Matches(tribe, alive) && Filters.Matches(tribe.Owner, relationship, player))
                    result.Add(tribe.Id);
        }

        public int GetLeaderUnitId(int tribeId) { Tribe tribe = Find(tribeId); return tribe == null ? 0 : tribe.LeaderUnit; }
        public TribeStance GetStance(int tribeId) { Tribe tribe = Find(tribeId); return tribe == null ? default(TribeStance) : (TribeStance)tribe.Stance; }
        public bool GetAttackNearestUnit(int tribeId) { Tribe tribe = Find(tribeId); return tribe != null && tribe.AttackNearest; }

        public bool SetStance(int tribeId, TribeStance stance)
        {
            if (!IsValidId(tribeId)) return false;
            Find(tribeId).Stance = (int)stance;
            return true;
        }

        public bool SetAttackNearestUnit(int tribeId, bool value)
        {
            if (!IsValidId(tribeId)) return false;
            Find(tribeId).AttackNearest = value;
            return true;
        }

        /// <summary>Orders a tribe to a tile; the order hook may stop it.</summary>
        public bool IssueMoveHereCommand(int tribeId, int tileX, int tileY, bool flag, int count, TribeMoveType moveType)
        {
            Tribe tribe = Find(tribeId);
            if (tribe == null || !tribe.IsAlive || !World.InsideMap(tileX, tileY)) return false;
            var args = new TribeIssueOrderMoveHereEventArgs { Phase = EventHookPhase.Before, TribeId = tribeId, TileX = tileX, TileY = tileY };
            TribeR3EventHooks.OnTribeIssueOrderMoveHere.Raise(args);
            if (args.SkipOriginalFunction) return args.ReturnValue != 0;
            tribe.MoveX = tileX; tribe.MoveY = tileY;
            tribe.AttackTargetOwner = 0; tribe.AttackTargetUnit = 0;
            foreach (Unit unit in World.Units.Values.Where(unit => unit.Tribe == tribeId && unit.IsAlive))
            {
                // This stub sets the tribe's living units down at once on the centre of the target
                // tile, whereas in the game a move order sends them walking there over later
                // ticks.
                unit.X = tileX * World.WorldUnitsPerTile + World.WorldUnitsPerTile / 2;
                unit.Y = tileY * World.WorldUnitsPerTile + World.WorldUnitsPerTile / 2;
            }
            args.Phase = EventHookPhase.After; args.ReturnValue = 1;
            TribeR3EventHooks.OnTribeIssueOrderMoveHere.Raise(args);
            return true;
        }

        /// <summary>Stops a tribe: it drops its target and its move order.</summary>
        public bool Stop(int tribeId)
        {
            Tribe tribe = Find(tribeId);
            if (tribe == null || !tribe.IsAlive) return false;
            tribe.AttackTargetOwner = 0; tribe.AttackTargetUnit = 0;
            tribe.MoveX = -1; tribe.MoveY = -1;
            return true;
        }
    }
}
