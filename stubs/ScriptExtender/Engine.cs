// Stand-in for the game engine's functions that the script extender hooks (SHCDESE), which can't be had here:
// each raises its hook's Before phase, runs the original unless a handler skipped it, changes the world, and
// raises the After phase. The host's commands call them; each returns whether the game went on.
using System;
using System.Linq;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.Buildings;
using SHCDESE.EventAPI.MapLoader;
using SHCDESE.EventAPI.Player;
using SHCDESE.EventAPI.Projectiles;
using SHCDESE.EventAPI.Tribes;
using SHCDESE.EventAPI.Units;
using SHCDESE.Interop.Enums;

namespace StandIn
{
    public static class Engine
    {
        public const int FireTicks = 100;
        public const int MeleeDamage = 10;
        public const int ProjectileDamage = 8;

        private static void Raise<T>(R3EventHook<T> hook, T args, EventHookPhase phase) where T : HookEventArgs
        {
            args.Phase = phase;
            hook.Raise(args);
        }

        /// <summary>Before and After of a hookable function; false when a Before handler skipped the original.</summary>
        private static bool Run<T, TResult>(R3EventHook<T> hook, T args, Func<TResult> original) where T : SkippableEventArgs<TResult>
        {
            Raise(hook, args, EventHookPhase.Before);
            if (args.SkipOriginalFunction)
                return false;
            args.ReturnValue = original();
            Raise(hook, args, EventHookPhase.After);
            return true;
        }

        /// <summary>A tribe is given an order with a target (attack orders on a unit set the tribe's target).</summary>
        public static bool TribeOrder(int tribeId, TribeAICommand command, int target1, int target2)
        {
            Tribe tribe;
            if (!World.Tribes.TryGetValue(tribeId, out tribe) || !tribe.IsAlive) return false;
            var args = new TribeIssueOrderWithTargetEventArgs { TribeId = tribeId, AICommand = command, TargetValue1 = target1, TargetValue2 = target2 };
            return Run(TribeR3EventHooks.OnTribeIssueOrderWithTarget, args, () =>
            {
                Unit target;
                if ((command == TribeAICommand.AttackTarget_Unit || command == TribeAICommand.UnitTarget)
                    && World.Units.TryGetValue(target1, out target) && target.IsAlive)
                {
                    tribe.AttackTargetUnit = (ushort)target1;
                    tribe.AttackTargetOwner = (uint)target.Owner;
                }
                return 1L;
            });
        }

        /// <summary>The player's troops are sent to a tile: each selected unit's tribe is ordered onto the other
        /// player's unit standing there (the unit and its global id).</summary>
        public static void OrderTroops(int[] units, int tileX, int tileY)
        {
            foreach (int id in units)
            {
                Unit unit;
                if (!World.Units.TryGetValue(id, out unit) || !unit.IsAlive) continue;
                Unit target = World.Units.Values.FirstOrDefault(other => other.IsAlive && other.Owner != unit.Owner
                    && other.X / World.WorldUnitsPerTile == tileX && other.Y / World.WorldUnitsPerTile == tileY);
                if (target != null)
                    TribeOrder(unit.Tribe, TribeAICommand.UnitTarget, target.Id, (int)target.GlobalId);
            }
        }

        /// <summary>A unit shoots at another; the projectile's id, or 0 when the spawn was stopped.</summary>
        public static int Shoot(Unit source, Unit target, ProjectileType type)
        {
            var args = new ProjectileSpawnEventArgs { PlayerSourceId = source.Owner, UnitPlayerSourceId = source.Owner,
                SourceUnitId = source.Id, AttackedUnitId = target.Id, TargetWorldTileX = target.X, TargetWorldTileY = target.Y, ProjectileType = type };
            int id = 0;
            Run(ProjectileR3EventHooks.OnProjectileSpawn, args, () =>
            {
                id = World.AddProjectile(source.Owner, source.Id, target.Id, target.X, target.Y, (int)type).Id;
                return (long)id;
            });
            return id;
        }

        /// <summary>A player's fire starts at a world position; buildings within the spread catch fire.</summary>
        public static bool SpawnFire(int sourcePlayer, int worldX, int worldY, int spreadRadius)
        {
            var args = new SpawnFireEventArgs { SourcePlayerId = sourcePlayer, WorldTileX = worldX, WorldTileY = worldY, SpreadRadius = spreadRadius };
            return Run(ProjectileR3EventHooks.OnSpawnFire, args, () =>
            {
                long reach = (long)(spreadRadius + World.WorldUnitsPerTile) * (spreadRadius + World.WorldUnitsPerTile);
                foreach (Building building in World.Buildings.Values.Where(b => b.IsAlive))
                {
                    long dx = building.X * World.WorldUnitsPerTile + World.WorldUnitsPerTile / 2 - worldX;
                    long dy = building.Y * World.WorldUnitsPerTile + World.WorldUnitsPerTile / 2 - worldY;
                    if (dx * dx + dy * dy > reach) continue;
                    building.OnFireTicks = FireTicks;
                    building.FireCausedBy = sourcePlayer;
                }
                return 1L;
            });
        }

        public static bool Melee(Unit attacker, Unit victim)
        {
            var args = new UnitTakeDamageByMeleeEventArgs { AttackingUnitId = attacker.Id, DamagedUnitId = victim.Id };
            return Run(UnitR3EventHooks.OnUnitTakeMeleeDamage, args, () => { World.DamageUnit(victim, MeleeDamage); return 1L; });
        }

        /// <summary>A projectile strikes a unit and is gone.</summary>
        public static bool ProjectileHit(Projectile projectile, Unit victim)
        {
            var args = new UnitTakeDamageByProjectileEventArgs { ProjectileId = projectile.Id, AttackedUnitId = victim.Id };
            bool went = Run(UnitR3EventHooks.OnUnitTakeProjectileDamage, args, () => { World.DamageUnit(victim, ProjectileDamage); return 1L; });
            World.RemoveProjectile(projectile.Id);
            return went;
        }

        /// <summary>A player's fire damages a building; the damage left after the hook is done and sets it on fire.</summary>
        public static int BurnBuilding(int sourcePlayer, Building building, int damage)
        {
            var args = new BuildingTileTakeDamageEventArgs { PlayerIdSource = sourcePlayer,
                TileId = building.Y * World.MapSize + building.X, Damage = damage };
            Raise(BuildingR3EventHooks.OnBuildingTileTakeDamage, args, EventHookPhase.Before);
            if (args.Damage > 0)
            {
                building.Health = Math.Max(0, building.Health - args.Damage);
                building.OnFireTicks = FireTicks;
                building.FireCausedBy = sourcePlayer;
            }
            Raise(BuildingR3EventHooks.OnBuildingTileTakeDamage, args, EventHookPhase.After);
            return args.Damage;
        }

        public static Building PlaceBuilding(int owner, int type, int tileX, int tileY)
        {
            Building building = World.AddBuilding(owner, type, tileX, tileY);
            if (type == (int)SHCDESE.Interop.eStructs.Wall)
            {
                Raise(BuildingR3EventHooks.OnBuildWall, new BuildWallEventArgs { BuildingId = building.Id }, EventHookPhase.Before);
                Raise(BuildingR3EventHooks.OnBuildWall, new BuildWallEventArgs { BuildingId = building.Id }, EventHookPhase.After);
            }
            else
            {
                Raise(BuildingR3EventHooks.OnBuildingSpawn, new BuildingSpawnEventArgs { BuildingId = building.Id }, EventHookPhase.Before);
                Raise(BuildingR3EventHooks.OnBuildingSpawn, new BuildingSpawnEventArgs { BuildingId = building.Id }, EventHookPhase.After);
            }
            return building;
        }

        /// <summary>An AI lord weighs attacking a player on its own account; on yes it lays siege to it.</summary>
        public static bool EvaluateAttack(int ai, int target, out bool decided)
        {
            var decision = new AiDecision { Kind = AiDecisionKind.AttackOrder, Lord = ai, Requester = ai, Target = target };
            bool attacks = AiDecisions.Decide(decision);
            decided = decision.Decided;
            if (attacks) World.Player(ai).SiegeTarget = target;
            return attacks;
        }

        /// <summary>An AI lord weighs defending a player.</summary>
        public static bool EvaluateDefend(int ai, int defended, out bool decided)
        {
            var decision = new AiDecision { Kind = AiDecisionKind.DefendOrder, Lord = ai, Requester = defended, Target = defended };
            bool defends = AiDecisions.Decide(decision);
            decided = decision.Decided;
            return defends;
        }

        /// <summary>An AI asks a player for goods; the request stands in the play state unless stopped.</summary>
        public static bool RequestGoods(int ai, int asked, int good, int amount)
        {
            var args = new PlayerAIRequestGoodsEventArgs { SourcePlayerId = asked, TargetPlayerId = ai };
            return Run(PlayerR3EventHooks.OnPlayerAIRequestGoods, args, () =>
            {
                World.Player(ai).RequestGood = good;
                World.Player(ai).RequestAmount = amount;
                Session.Sync();
                return true;
            });
        }

        /// <summary>Players are enemies unless both are on one team above 0.</summary>
        public static bool Hostile(int a, int b)
        {
            PlayerState pa = World.Player(a), pb = World.Player(b);
            return pa != null && pb != null && a != b && (pa.Team == 0 || pa.Team != pb.Team);
        }

        /// <summary>The map loader's events around starting a new map (setUp builds the world in between).</summary>
        public static void StartMap(Action setUp)
        {
            Raise(MapLoaderR3EventHooks.OnLoadMap, new MapLoadEventArgs(), EventHookPhase.Before);
            setUp();
            Raise(MapLoaderR3EventHooks.OnLoadMap, new MapLoadEventArgs(), EventHookPhase.After);
            Raise(MapLoaderR3EventHooks.OnStartMap, new MapStartEventArgs(), EventHookPhase.Before);
            Raise(MapLoaderR3EventHooks.OnStartMap, new MapStartEventArgs(), EventHookPhase.After);
        }

        /// <summary>Loading a save: map and save events, then the mods' save slots, then the map starts.</summary>
        public static void LoadSave(Action restoreWorld, System.Collections.Generic.IDictionary<string, byte[]> slots)
        {
            Raise(MapLoaderR3EventHooks.OnLoadMap, new MapLoadEventArgs(), EventHookPhase.Before);
            Raise(MapLoaderR3EventHooks.OnLoadSave, new LoadSaveGameEventArgs(), EventHookPhase.Before);
            restoreWorld();
            ModSaveDataAPI.Instance.LoadAll(slots);
            Raise(MapLoaderR3EventHooks.OnLoadSave, new LoadSaveGameEventArgs(), EventHookPhase.After);
            Raise(MapLoaderR3EventHooks.OnLoadMap, new MapLoadEventArgs(), EventHookPhase.After);
            Raise(MapLoaderR3EventHooks.OnStartMap, new MapStartEventArgs(), EventHookPhase.Before);
            Raise(MapLoaderR3EventHooks.OnStartMap, new MapStartEventArgs(), EventHookPhase.After);
        }

        /// <summary>The map is torn down: the unload event comes while players and teams still exist.</summary>
        public static void UnloadMap()
        {
            Raise(MapLoaderR3EventHooks.OnUnloadMap, new MapUnloadEventArgs(), EventHookPhase.Before);
            Session.End();
            World.Reset();
            Raise(MapLoaderR3EventHooks.OnUnloadMap, new MapUnloadEventArgs(), EventHookPhase.After);
        }
    }
}
