// Stand-in for the script extender's event API (SHCDESE.EventAPI), which can't be had here: R3 event streams
// the game raises synchronously, on the calling thread, around the things that happen (Before, then After
// unless a Before handler skipped the original function). Goods added to or taken from a player anywhere in
// the world raise the resource events (Before) with exactly that player, good and amount; AI lords' decisions
// (StandIn.AiDecisions) raise the AI evaluation and received-goods events.
using System;
using R3;
using SHCDESE.EventAPI.Buildings;
using SHCDESE.EventAPI.MapLoader;
using SHCDESE.EventAPI.Player;
using SHCDESE.EventAPI.Projectiles;
using SHCDESE.EventAPI.Tribes;
using SHCDESE.EventAPI.Units;
using SHCDESE.Interop;
using StandIn;

namespace SHCDESE.EventAPI
{
    public enum EventHookPhase
    {
        Before = 0, After = 1,
    }

    public sealed class R3EventHook<T>
    {
        private readonly Subject<T> _subject = new Subject<T>();

        public Observable<T> Observable { get { return _subject; } }

        /// <summary>The game raises the event; every subscriber runs before this returns.</summary>
        public void Raise(T args) { _subject.OnNext(args); }
    }

    public static class MapLoaderR3EventHooks
    {
        public static readonly R3EventHook<MapStartEventArgs> OnStartMap = new R3EventHook<MapStartEventArgs>();
        public static readonly R3EventHook<MapLoadEventArgs> OnLoadMap = new R3EventHook<MapLoadEventArgs>();
        public static readonly R3EventHook<LoadSaveGameEventArgs> OnLoadSave = new R3EventHook<LoadSaveGameEventArgs>();
        public static readonly R3EventHook<MapUnloadEventArgs> OnUnloadMap = new R3EventHook<MapUnloadEventArgs>();
    }

    public static class TribeR3EventHooks
    {
        public static readonly R3EventHook<TribeIssueOrderWithTargetEventArgs> OnTribeIssueOrderWithTarget = new R3EventHook<TribeIssueOrderWithTargetEventArgs>();
        public static readonly R3EventHook<TribeIssueOrderMoveHereEventArgs> OnTribeIssueOrderMoveHere = new R3EventHook<TribeIssueOrderMoveHereEventArgs>();
    }

    public static class ProjectileR3EventHooks
    {
        public static readonly R3EventHook<ProjectileSpawnEventArgs> OnProjectileSpawn = new R3EventHook<ProjectileSpawnEventArgs>();
        public static readonly R3EventHook<SpawnFireEventArgs> OnSpawnFire = new R3EventHook<SpawnFireEventArgs>();
    }

    public static class UnitR3EventHooks
    {
        public static readonly R3EventHook<UnitTakeDamageByMeleeEventArgs> OnUnitTakeMeleeDamage = new R3EventHook<UnitTakeDamageByMeleeEventArgs>();
        public static readonly R3EventHook<UnitTakeDamageByProjectileEventArgs> OnUnitTakeProjectileDamage = new R3EventHook<UnitTakeDamageByProjectileEventArgs>();
    }

    public static class BuildingR3EventHooks
    {
        public static readonly R3EventHook<BuildingTileTakeDamageEventArgs> OnBuildingTileTakeDamage = new R3EventHook<BuildingTileTakeDamageEventArgs>();
        public static readonly R3EventHook<BuildingSpawnEventArgs> OnBuildingSpawn = new R3EventHook<BuildingSpawnEventArgs>();
        public static readonly R3EventHook<BuildWallEventArgs> OnBuildWall = new R3EventHook<BuildWallEventArgs>();
        public static readonly R3EventHook<BuildingDeleteEventArgs> OnBuildingDelete = new R3EventHook<BuildingDeleteEventArgs>();
        public static readonly R3EventHook<WallBulldozeEventArgs> OnWallBulldoze = new R3EventHook<WallBulldozeEventArgs>();
    }

    public static class PlayerR3EventHooks
    {
        public static readonly R3EventHook<PlayerAIEvaluateAttackOrder> OnPlayerAIEvaluateAttackOrder = new R3EventHook<PlayerAIEvaluateAttackOrder>();
        public static readonly R3EventHook<PlayerAIEvaluateDefendOrder> OnPlayerAIEvaluateDefendOrder = new R3EventHook<PlayerAIEvaluateDefendOrder>();
        public static readonly R3EventHook<PlayerAIRequestGoodsEventArgs> OnPlayerAIRequestGoods = new R3EventHook<PlayerAIRequestGoodsEventArgs>();
        public static readonly R3EventHook<PlayerAIRequestReceivedGoodsEventArg> OnPlayerAIRequestReceivedGoods = new R3EventHook<PlayerAIRequestReceivedGoodsEventArg>();
        public static readonly R3EventHook<PlayerAddResourceEventArgs> OnPlayerAddResource = new R3EventHook<PlayerAddResourceEventArgs>();
        public static readonly R3EventHook<PlayerSubtractResourceEventArgs> OnPlayerSubtractResource = new R3EventHook<PlayerSubtractResourceEventArgs>();

        static PlayerR3EventHooks()
        {
            World.AddingResource += (player, good, amount) => OnPlayerAddResource.Raise(
                new PlayerAddResourceEventArgs { Phase = EventHookPhase.Before, PlayerId = player, Good = (eGoods)good, Amount = amount });
            World.SubtractingResource += (player, good, amount) => OnPlayerSubtractResource.Raise(
                new PlayerSubtractResourceEventArgs { Phase = EventHookPhase.Before, PlayerId = player, Good = (eGoods)good, Amount = amount });
            AiDecisions.Deciding += Deciding;
            AiDecisions.Decided += Decided;
        }

        /// <summary>Before an AI lord decides: a handler that skips the original function decides in its place.</summary>
        private static void Deciding(AiDecision decision)
        {
            if (decision.Kind == AiDecisionKind.AttackOrder)
            {
                var args = new PlayerAIEvaluateAttackOrder { Phase = EventHookPhase.Before, SourcePlayerId = decision.Requester,
                    TargetPlayerId = decision.Lord, ContextPlayerId = decision.Target };
                OnPlayerAIEvaluateAttackOrder.Raise(args);
                if (args.SkipOriginalFunction) { decision.Decided = true; decision.Result = args.ReturnValue; }
            }
            else if (decision.Kind == AiDecisionKind.DefendOrder)
            {
                var args = new PlayerAIEvaluateDefendOrder { Phase = EventHookPhase.Before, SourcePlayerId = decision.Requester, TargetPlayerId = decision.Lord };
                OnPlayerAIEvaluateDefendOrder.Raise(args);
                if (args.SkipOriginalFunction) { decision.Decided = true; decision.Result = args.ReturnValue; }
            }
        }

        /// <summary>After an AI lord decided natively (as with every hookable function, no After when a Before handler
        /// skipped the original); the received-goods handler may change the result.</summary>
        private static void Decided(AiDecision decision)
        {
            if (decision.Decided) return;
            if (decision.Kind == AiDecisionKind.AttackOrder)
                OnPlayerAIEvaluateAttackOrder.Raise(new PlayerAIEvaluateAttackOrder { Phase = EventHookPhase.After, SourcePlayerId = decision.Requester,
                    TargetPlayerId = decision.Lord, ContextPlayerId = decision.Target, ReturnValue = decision.Result });
            else if (decision.Kind == AiDecisionKind.DefendOrder)
                OnPlayerAIEvaluateDefendOrder.Raise(new PlayerAIEvaluateDefendOrder { Phase = EventHookPhase.After, SourcePlayerId = decision.Requester,
                    TargetPlayerId = decision.Lord, ReturnValue = decision.Result });
            else
            {
                var args = new PlayerAIRequestReceivedGoodsEventArg { Phase = EventHookPhase.After, SourcePlayerId = decision.Requester,
                    TargetPlayerId = decision.Lord, Good = (eGoods)decision.Good, Amount = decision.Amount, ReturnValue = decision.Result };
                OnPlayerAIRequestReceivedGoods.Raise(args);
                decision.Result = args.ReturnValue;
            }
        }
    }

    /// <summary>What every hook's args carry.</summary>
    public abstract class HookEventArgs
    {
        public EventHookPhase Phase;
    }

    /// <summary>Args of hooks whose handlers may skip the original function and give its result.</summary>
    public abstract class SkippableEventArgs<TResult> : HookEventArgs
    {
        public bool SkipOriginalFunction;
        public TResult ReturnValue;
    }
}

namespace SHCDESE.EventAPI.MapLoader
{
    public sealed class MapStartEventArgs : HookEventArgs { }
    public sealed class MapLoadEventArgs : HookEventArgs { }
    public sealed class LoadSaveGameEventArgs : HookEventArgs { }
    public sealed class MapUnloadEventArgs : HookEventArgs { }
}

namespace SHCDESE.EventAPI.Tribes
{
    public sealed class TribeIssueOrderWithTargetEventArgs : SkippableEventArgs<long>
    {
        public int TribeId;
        public Interop.Enums.TribeAICommand AICommand;
        public int TargetValue1, TargetValue2;
    }

    public sealed class TribeIssueOrderMoveHereEventArgs : SkippableEventArgs<long>
    {
        public int TribeId, TileX, TileY;
    }
}

namespace SHCDESE.EventAPI.Projectiles
{
    public sealed class ProjectileSpawnEventArgs : SkippableEventArgs<long>
    {
        public int PlayerSourceId, UnitPlayerSourceId, SourceUnitId, AttackedUnitId;
        public int TargetWorldTileX, TargetWorldTileY;
        public Interop.Enums.ProjectileType ProjectileType;
    }

    public sealed class SpawnFireEventArgs : SkippableEventArgs<long>
    {
        public int SourcePlayerId, WorldTileX, WorldTileY, SpreadRadius;
    }
}

namespace SHCDESE.EventAPI.Units
{
    public sealed class UnitTakeDamageByMeleeEventArgs : SkippableEventArgs<long>
    {
        public int AttackingUnitId, DamagedUnitId;
    }

    public sealed class UnitTakeDamageByProjectileEventArgs : SkippableEventArgs<long>
    {
        public int ProjectileId, AttackedUnitId;
    }
}

namespace SHCDESE.EventAPI.Buildings
{
    public sealed class BuildingTileTakeDamageEventArgs : HookEventArgs
    {
        public int PlayerIdSource, TileId, Damage;
    }

    public sealed class BuildingSpawnEventArgs : HookEventArgs { public int BuildingId; }
    public sealed class BuildWallEventArgs : HookEventArgs { public int BuildingId; }
    public sealed class BuildingDeleteEventArgs : HookEventArgs { public int BuildingId; }
    public sealed class WallBulldozeEventArgs : HookEventArgs { public int BuildingId; }
}

namespace SHCDESE.EventAPI.Player
{
    public sealed class PlayerAIEvaluateAttackOrder : SkippableEventArgs<bool>
    {
        public int SourcePlayerId, TargetPlayerId, ContextPlayerId;
    }

    public sealed class PlayerAIEvaluateDefendOrder : SkippableEventArgs<bool>
    {
        public int SourcePlayerId, TargetPlayerId;
    }

    /// <summary>TargetPlayerId asks SourcePlayerId for goods.</summary>
    public sealed class PlayerAIRequestGoodsEventArgs : SkippableEventArgs<bool>
    {
        public int SourcePlayerId, TargetPlayerId;
    }

    public sealed class PlayerAIRequestReceivedGoodsEventArg : HookEventArgs
    {
        public int SourcePlayerId, TargetPlayerId, Amount;
        public eGoods Good;
        public bool ReturnValue;
    }

    public sealed class PlayerAddResourceEventArgs : HookEventArgs
    {
        public int PlayerId, Amount;
        public eGoods Good;
    }

    public sealed class PlayerSubtractResourceEventArgs : HookEventArgs
    {
        public int PlayerId, Amount;
        public eGoods Good;
    }
}
