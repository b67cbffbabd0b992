using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using R3;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.Diplomacy;
using SHCDESE.EventAPI.Player;
using SHCDESE.EventAPI.Projectiles;
using SHCDESE.EventAPI.Tiles;
using SHCDESE.EventAPI.Tribes;
using SHCDESE.EventAPI.Units;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using SHCDESE.Structs;
using CrusaderDE.Diplomacy;
using CrusaderDE.GameManagers.Players;
using CrusaderDE.GameManagers.Players.AI;
using CrusaderDE.GameManagers.Player;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Guards the native AI attack-evaluation hook. In Before, an alliance between the event's
        /// TargetPlayerId and ContextPlayerId forces a false result and skips the native call.
        /// Otherwise a vassal order bias may force true. Any other exception also forces false with
        /// the native call skipped, so a failing guard leans toward no attack.
        /// </summary>
        private void OnDiplomacyAiAttackEvaluation(PlayerAIEvaluateAttackOrder e)
        {
            NoteLane(LaneNative);
            if (e == null)
            {
                return;
            }

            // The After phase only records the value the native function returned. Blocking happens
            // solely in Before.
            if (e.Phase == EventHookPhase.After)
            {
                NoteV2AllyOrderDecision(false, e.TargetPlayerId, e.SourcePlayerId, e.ContextPlayerId, e.ReturnValue, false);
                return;
            }

            if (e.Phase != EventHookPhase.Before)
            {
                return;
            }

            // When the gate cannot be entered, ApplyContendedCombatProtection still gets a chance
            // to block. The decision is recorded only if that path chose to skip the native
            // function.
            if (!TryEnterCombatGate())
            {
                ApplyContendedCombatProtection(e);
                if (e.SkipOriginalFunction)
                {
                    NoteV2AllyOrderDecision(false, e.TargetPlayerId, e.SourcePlayerId, e.ContextPlayerId, e.ReturnValue, true);
                }
                return;
            }
            // The finally releases _gate, which a successful TryEnterCombatGate leaves held. Every
            // return inside this try passes through it, including the CombatGuardOperational
            // bail-out.
            try
            {

            if (!CombatGuardOperational())
            {
                return;
            }

            try
            {
                // The alliance check pairs TargetPlayerId with ContextPlayerId. SourcePlayerId
                // only goes to the logs and decision records.
                var sourcePlayer = e.TargetPlayerId;
                var targetPlayer = e.ContextPlayerId;
                if (NativePlayersAreAllied(sourcePlayer, targetPlayer))
                {
                    NoteV2AllyOrderDecision(false, e.TargetPlayerId, e.SourcePlayerId, e.ContextPlayerId, false, true);
                    e.ReturnValue = false;
                    e.SkipOriginalFunction = true;
                    RecordBlockedCombat("ai_attack_evaluation", e.TargetPlayerId, e.ContextPlayerId);
                    // Detail lines are written only while _transitionBlockedCombatEvents is at
                    // most 8, which limits log volume when many evaluations are blocked.
                    if (_transitionBlockedCombatEvents <= 8)
                    {
                        Log("combat_guard", "status=blocked_detail|path=ai_attack_evaluation" +
                            "|source=" + e.SourcePlayerId.ToString(CultureInfo.InvariantCulture) +
                            "|target=" + e.TargetPlayerId.ToString(CultureInfo.InvariantCulture) +
                            "|context=" + e.ContextPlayerId.ToString(CultureInfo.InvariantCulture) +
                            "|local=" + _localPlayer.ToString(CultureInfo.InvariantCulture));
                    }
                    return;
                }

                // The vassal bias runs in its own try. A fault there is noted and the native
                // evaluation goes ahead unchanged, instead of reaching the outer handler that
                // forces false.
                try
                {
                    if (V2VassalOrderBias("attack", e.TargetPlayerId, e.SourcePlayerId, e.ContextPlayerId, false))
                    {
                        e.ReturnValue = true;
                        e.SkipOriginalFunction = true;
                        NoteV2AllyOrderDecision(false, e.TargetPlayerId, e.SourcePlayerId, e.ContextPlayerId, true, true);
                    }
                }
                catch (Exception vassalOrderEx)
                {
                    V2NoteVassalOrderFault("attack", vassalOrderEx);
                }
            }
            catch (Exception ex)
            {
                e.ReturnValue = false;
                e.SkipOriginalFunction = true;
                CaptureCombatSafetyFault("AI attack evaluation guard", ex);
            }
            }
            finally
            {
                Monitor.Exit(_gate);
            }
        }

        /// <summary>
        /// Post-call observer for a native goods-request completion. It acts only in the After
        /// phase, when a transfer probe exists and the event matches it exactly: the local player
        /// as sender, plus the probe's target, good id and amount. A mismatch on any field leaves
        /// the event untouched.
        /// </summary>
        private void OnDiplomacyReceivedGoods(PlayerAIRequestReceivedGoodsEventArg e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != EventHookPhase.After)
            {
                return;
            }

            if (!TryEnterCombatGate()) { return; }
            try
            {
            var probe = _nativeTransferProbe;
            if (!CombatGuardOperational() || probe == null ||
                e.SourcePlayerId != _localPlayer ||
                e.TargetPlayerId != probe.TargetPlayer ||
                (int)e.Good != probe.GoodId ||
                e.Amount != probe.Amount)
            {
                return;
            }

            // Probes flagged DirectAtomicTransfer are left as they are, and this hook records no
            // completion for them.
            if (probe.DirectAtomicTransfer)
            {
                return;
            }

            probe.CompletionObserved = true;
            probe.CompletionReturnHint = e.ReturnValue;
            // StartedTick is set NativeTransferVerificationTicks before the current simulation
            // tick. checked makes an underflow throw OverflowException, which leaves this method
            // after the finally releases the gate.
            probe.StartedTick = checked(ReadSimulationTick() - NativeTransferVerificationTicks);
            try
            {
                int senderAfter;
                int recipientAfter;
                // If either inventory read fails, the completion amounts stay unset and the native
                // return value is kept.
                if (!TryReadTransferAmount(_localPlayer, probe.GoodId, out senderAfter) ||
                    !TryReadTransferAmount(probe.TargetPlayer, probe.GoodId, out recipientAfter))
                {
                    return;
                }

                probe.CompletionSenderAmount = senderAfter;
                probe.CompletionRecipientAmount = recipientAfter;
                // The before and after amounts of both sides are compared against the probe
                // amount. Only a confirmed debit upgrades the return to true; a failed check never
                // downgrades it.
                probe.CompletionPostInventoryExact = DiplomacyTransferReceipt.IsSenderDebitConfirmed(
                    probe.SenderBefore,
                    probe.RecipientBefore,
                    probe.Amount,
                    senderAfter,
                    recipientAfter);
                if (probe.CompletionPostInventoryExact)
                {
                    e.ReturnValue = true;
                }
            }
            catch (Exception readEx)
            {
                // Preserve the native method return.
                Log("transfer", "status=native_post_read_failed|reason=" + readEx.GetType().Name);
            }
                return;
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// The nine AI commands treated as attacks. TryAttackOrderTargetOwner resolves a target
        /// owner for exactly this set.
        /// </summary>
        private static bool IsAttackCommand(TribeAICommand command)
        {
            switch (command)
            {
                case TribeAICommand.AttackTarget_Unit:
                case TribeAICommand.AttackTarget_GroundTile:
                case TribeAICommand.AttackTarget_Building:
                case TribeAICommand.AttackTarget_Building_ExcludingWallsAndGates:
                case TribeAICommand.AttackTarget_MainAttackUnits:
                case TribeAICommand.AntiAir_AttackUnit:
                case TribeAICommand.AntiAir_AttackBuilding:
                case TribeAICommand.AdvanceAndAttack_Human:
                case TribeAICommand.AdvanceAndAttack_AI:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each attack command stores its target differently: a unit, building or tile id in
        /// TargetValue1, or an x/y tile pair in TargetValue1 and TargetValue2. Commands outside the
        /// switch leave owner at 0. The result is true only for a resolved owner, and every
        /// resolver here limits that to 1..8.
        /// </summary>
        private bool TryAttackOrderTargetOwner(TribeIssueOrderWithTargetEventArgs e, out int owner)
        {
            owner = 0;
            switch (e.AICommand)
            {
                case TribeAICommand.AttackTarget_Unit:
                case TribeAICommand.AdvanceAndAttack_Human:
                    owner = UnitOwner(e.TargetValue1);
                    break;
                case TribeAICommand.AttackTarget_Building:
                case TribeAICommand.AntiAir_AttackBuilding:
                case TribeAICommand.AttackTarget_Building_ExcludingWallsAndGates:
                    owner = BuildingOwner(e.TargetValue1);
                    break;
                case TribeAICommand.AttackTarget_GroundTile:
                case TribeAICommand.AdvanceAndAttack_AI:
                    owner = TileOwnerById(e.TargetValue1);
                    break;
                case TribeAICommand.AntiAir_AttackUnit:
                case TribeAICommand.AttackTarget_MainAttackUnits:
                    owner = TileOwner(e.TargetValue1, e.TargetValue2);
                    break;
            }
            return owner > 0;
        }

        /// <summary>
        /// Falls back in order: the event's player source, then its unit player source, then the
        /// owner of the source unit. Each step runs only when the previous value is not in _roster.
        /// If SourceUnitId is not positive, UnitPlayerSourceId is returned whether or not it is a
        /// roster member.
        /// </summary>
        private int ProjectileEventSourceOwner(ProjectileSpawnEventArgs e)
        {
            var owner = e.PlayerSourceId;
            if (!_roster.Contains(owner)) { owner = e.UnitPlayerSourceId; }
            if (!_roster.Contains(owner) && e.SourceUnitId > 0) { owner = UnitOwner(e.SourceUnitId); }
            return owner;
        }

        /// <summary>
        /// Returns 0 for a missing manager, an invalid id, or an owner outside 1..8, so callers can
        /// treat 0 as no player.
        /// </summary>
        private int UnitOwner(int unitId)
        {
            var manager = GameUnitManagerAPI.Instance;
            if (manager == null || !manager.IsValidId(unitId)) { return 0; }
            var owner = manager.GetOwner(unitId);
            return owner > 0 && owner <= 8 ? owner : 0;
        }

        private int BuildingOwner(int buildingId)
        {
            var manager = GameBuildingManagerAPI.Instance;
            if (manager == null || !manager.IsValidId(buildingId)) { return 0; }
            var owner = manager.GetOwner(buildingId);
            return owner > 0 && owner <= 8 ? owner : 0;
        }

        /// <summary>
        /// A dead tribe reports owner 0 even when its id is still valid, because only
        /// AliveState.Alive passes the check.
        /// </summary>
        private unsafe int TribeOwner(int tribeId)
        {
            var manager = GameTribeManagerAPI.Instance;
            GameTribe* tribe;
            if (manager == null || !manager.IsValidId(tribeId) ||
                !manager.TryGetTribeById(tribeId, out tribe) || tribe == null ||
                (*tribe).r_AliveState != AliveState.Alive) { return 0; }
            var owner = (*tribe).r_PlayerIdOwner;
            return owner > 0 && owner <= 8 ? owner : 0;
        }

        /// <summary>
        /// Membership is checked against the snapshot when one is given, and against the live
        /// _roster otherwise. A raw source id that is a member is returned without the 1..8 clamp.
        /// If it is not a member, the source unit's owner is used, or the raw id when there is no
        /// source unit.
        /// </summary>
        private unsafe int ProjectileOwner(int projectileId, CombatProtectionSnapshot snapshot = null)
        {
            var manager = GameProjectileManagerAPI.Instance;
            GameProjectile* projectile;
            if (manager == null || !manager.IsValidId(projectileId) ||
                !manager.TryGetProjectileById(projectileId, out projectile) || projectile == null)
            { return 0; }
            var owner = (int)(*projectile).r_PlayerSourceId;
            if (!(snapshot == null ? _roster.Contains(owner) : snapshot.Contains(owner)) &&
                (*projectile).r_SourceUnitId > 0) { owner = UnitOwner((*projectile).r_SourceUnitId); }
            return owner;
        }

        /// <summary>
        /// Bounds are checked before coordinates become a tile id, so out-of-map coordinates give 0
        /// and never reach GetTileId.
        /// </summary>
        private int TileOwner(int tileX, int tileY)
        {
            if (!GameTileManagerAPI.Instance.IsTileInsideMapBounds(tileX, tileY)) { return 0; }
            return TileOwnerById(GameTileManagerAPI.Instance.GetTileId(tileX, tileY));
        }

        /// <summary>
        /// Accepts world coordinates in 0..6399 and divides them by WorldPositionsPerLocalTile to
        /// get local tile coordinates before resolving the owner. Anything outside that square
        /// returns 0.
        /// </summary>
        private int WorldTileOwner(int worldTileX, int worldTileY)
        {
            const int worldSize = 6400;
            if (worldTileX < 0 || worldTileX >= worldSize ||
                worldTileY < 0 || worldTileY >= worldSize) { return 0; }
            return TileOwner(worldTileX / WorldPositionsPerLocalTile, worldTileY / WorldPositionsPerLocalTile);
        }

        /// <summary>
        /// A tile with no player owner falls back to the owner of the building on it, so ground
        /// under a building counts as that building's owner. Both paths end in the same 1..8 clamp.
        /// </summary>
        private int TileOwnerById(int tileId)
        {
            var manager = GameTileManagerAPI.Instance;
            if (tileId < 0 || !manager.IsValidTileId(tileId)) { return 0; }
            var owner = manager.GetTilePlayerOwnerId(tileId);
            if (owner <= 0)
            {
                var buildingId = manager.GetTileBuildingId(tileId);
                if (buildingId > 0) { owner = BuildingOwner(buildingId); }
            }
            return owner > 0 && owner <= 8 ? owner : 0;
        }

        /// <summary>
        /// Widens to long before adding the padding, so a spreadRadius near int.MaxValue cannot
        /// overflow. Negative spread counts as 0 and the result is capped at 6400. For example, a
        /// spread of -5 gives just the padding, and int.MaxValue gives 6400.
        /// </summary>
        private static int FireRiskRadius(int spreadRadius)
        {
            var boundedSpread = Math.Max(0L, spreadRadius);
            var conservative = boundedSpread + FireUnitFootprintPaddingWorld;
            var maxRadius = 6400L;
            return (int)Math.Min(conservative, maxRadius);
        }

        /// <summary>
        /// Reports whether any unit whose owner is allied with sourcePlayer stands within
        /// riskRadius of the world point. With targetPartition null the native alliance table
        /// decides; otherwise the given partition decides. A source outside _roster or a point
        /// outside the world square gives false.
        /// </summary>
        private bool TryFindAlliedUnitNearWorldTarget(
            int sourcePlayer,
            int worldTileX,
            int worldTileY,
            int riskRadius,
            IDictionary<int, int> targetPartition,
            out int alliedUnitOwner)
        {
            alliedUnitOwner = 0;
            const int worldSize = 6400;
            if (!_roster.Contains(sourcePlayer) ||
                worldTileX < 0 || worldTileX >= worldSize ||
                worldTileY < 0 || worldTileY >= worldSize)
            {
                return false;
            }

            // The radius is clamped to 0..6400 and squared in long, so the distance test needs no
            // square root and cannot overflow.
            var boundedRadius = Math.Max(0, Math.Min(riskRadius, worldSize));
            var radiusSquared = (long)boundedRadius * boundedRadius;
            var units = new List<int>();
            GameUnitManagerAPI.Instance.GetAllUnits(
                units,
                AliveState.Alive,
                relationshipToPlayer: PlayerRelationship.Self,
                targetPlayerId: 1);
            // Sorting by id fixes the scan order. When several allied units are in range, the
            // lowest id decides alliedUnitOwner.
            units.Sort();
            foreach (var unitId in units)
            {
                var owner = UnitOwner(unitId);
                var allied = targetPartition == null
                    ? NativePlayersAreAllied(sourcePlayer, owner)
                    : PartitionAllies(targetPartition, sourcePlayer, owner);
                if (!allied) { continue; }
                var position = GameUnitManagerAPI.Instance
                    .GetCurrentWorldTilePosition(unitId);
                var dx = (long)position.X - worldTileX;
                var dy = (long)position.Y - worldTileY;
                // This is a squared Euclidean distance test. A unit 3 east and 4 north of the
                // point scores 25 against radiusSquared, so it is kept for radius 5 and skipped
                // for radius 4.
                if ((dx * dx) + (dy * dy) > radiusSquared) { continue; }
                alliedUnitOwner = owner;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tile counterpart of the unit search. It finds an allied-owned tile whose area comes
        /// within riskRadius of the world point, scanning rows from the smallest y and returning
        /// the first hit.
        /// </summary>
        private bool TryFindAlliedOwnedTileNearWorldTarget(
            int sourcePlayer,
            int worldTileX,
            int worldTileY,
            int riskRadius,
            IDictionary<int, int> targetPartition,
            out int alliedTileOwner)
        {
            alliedTileOwner = 0;
            const int worldSize = 6400;
            if (!_roster.Contains(sourcePlayer) ||
                worldTileX < 0 || worldTileX >= worldSize ||
                worldTileY < 0 || worldTileY >= worldSize)
            {
                return false;
            }

            var boundedRadius = Math.Max(0, Math.Min(riskRadius, worldSize));
            var radiusSquared = (long)boundedRadius * boundedRadius;
            // The candidate box is the radius square around the point, clipped to world bounds and
            // turned into local tile indices by integer division. This visits every tile the
            // circle could touch.
            var minTileX = Math.Max(0, worldTileX - boundedRadius) / WorldPositionsPerLocalTile;
            var maxTileX = Math.Min(worldSize - 1, worldTileX + boundedRadius) / WorldPositionsPerLocalTile;
            var minTileY = Math.Max(0, worldTileY - boundedRadius) / WorldPositionsPerLocalTile;
            var maxTileY = Math.Min(worldSize - 1, worldTileY + boundedRadius) / WorldPositionsPerLocalTile;
            for (var tileY = minTileY; tileY <= maxTileY; tileY++)
            {
                for (var tileX = minTileX; tileX <= maxTileX; tileX++)
                {
                    var owner = TileOwner(tileX, tileY);
                    var allied = targetPartition == null
                        ? NativePlayersAreAllied(sourcePlayer, owner)
                        : PartitionAllies(targetPartition, sourcePlayer, owner);
                    if (!allied) { continue; }
                    var tileMinX = (long)tileX * WorldPositionsPerLocalTile;
                    var tileMaxX = tileMinX + WorldPositionsPerLocalTile - 1L;
                    var tileMinY = (long)tileY * WorldPositionsPerLocalTile;
                    var tileMaxY = tileMinY + WorldPositionsPerLocalTile - 1L;
                    // dx and dy measure from the point to the nearest edge of the tile's world
                    // rectangle. Each is 0 on any axis where the point lies within the tile's
                    // span, so a point inside a tile always matches that tile.
                    var dx = worldTileX < tileMinX ? tileMinX - worldTileX :
                        worldTileX > tileMaxX ? worldTileX - tileMaxX : 0L;
                    var dy = worldTileY < tileMinY ? tileMinY - worldTileY :
                        worldTileY > tileMaxY ? worldTileY - tileMaxY : 0L;
                    if ((dx * dx) + (dy * dy) > radiusSquared) { continue; }
                    alliedTileOwner = owner;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Four projectile types count as ground fire. Only these get the collateral check in
        /// QuarantineAlliedProjectiles.
        /// </summary>
        private static bool IsGroundFireProjectile(ProjectileType projectileType)
        {
            return projectileType == ProjectileType.FIRE ||
                projectileType == ProjectileType.FIRE_ARROW ||
                projectileType == ProjectileType.FIRE_ARROW_UNLIT ||
                projectileType == ProjectileType.GREEK_FIRE;
        }

        /// <summary>
        /// Stops each living tribe in the manager's list whose owner is allied, by targetPartition,
        /// with its attack target's owner. The target owner is AttackTargetOwnerPlayerId when
        /// positive, otherwise the target unit's owner. The current thread must hold the native
        /// diplomacy monitor. Returns the number of tribes stopped.
        /// </summary>
        private unsafe int QuarantineAlliedTribes(IDictionary<int, int> targetPartition)
        {
            RequireNativeDiplomacySection();
            var ids = new List<int>();
            var manager = GameTribeManagerAPI.Instance;
            manager.GetAllTribes(ids, AliveState.Alive, PlayerRelationship.Self, 1);
            var stopped = 0;
            foreach (var tribeId in ids)
            {
                GameTribe* tribe;
                if (!manager.TryGetTribeById(tribeId, out tribe) || tribe == null) { continue; }
                var ownerId = (*tribe).r_PlayerIdOwner;
                // Owner and global id are captured before Stop, so a failed stop can be told apart
                // from the tribe being removed or reused.
                var ownershipGeneration = (*tribe).r_GlobalId;
                var target = (*tribe).r_AttackTargetOwnerPlayerId > 0 ?
                    (int)(*tribe).r_AttackTargetOwnerPlayerId :
                    UnitOwner((*tribe).r_AttackTargetUnitId);
                if (!PartitionAllies(targetPartition, ownerId, target)) { continue; }
                // When Stop fails, the tribe is read again. If it still has the same owner and
                // global id, this throws. If it vanished or changed identity, it is skipped
                // without being counted.
                if (!manager.Stop(tribeId))
                {
                    GameTribe* atomicConfirm;
                    if (manager.TryGetTribeById(tribeId, out atomicConfirm) && atomicConfirm != null &&
                        NativeDiplomacyIdentityMatches(ownerId, ownershipGeneration,
                            (*atomicConfirm).r_PlayerIdOwner, (*atomicConfirm).r_GlobalId))
                    { throw new InvalidOperationException("failed to stop allied tribe " + tribeId.ToString(CultureInfo.InvariantCulture)); }
                    continue;
                }
                stopped++;
            }
            return stopped;
        }

        /// <summary>
        /// Deletes living projectiles whose source and target owners are allied by targetPartition.
        /// It also deletes ground fire aimed at a bare world point near an allied unit or allied
        /// tile. Requires the native diplomacy monitor and returns the number deleted.
        /// </summary>
        private unsafe int QuarantineAlliedProjectiles(IDictionary<int, int> targetPartition)
        {
            RequireNativeDiplomacySection();
            var ids = new List<int>();
            var manager = GameProjectileManagerAPI.Instance;
            manager.GetAllProjectiles(ids, AliveState.Alive);
            var deleted = 0;
            foreach (var projectileId in ids)
            {
                GameProjectile* projectile;
                if (!manager.TryGetProjectileById(projectileId, out projectile) || projectile == null) { continue; }
                var source = (int)(*projectile).r_PlayerSourceId;
                var sourceGeneration = (*projectile).r_GlobalId;
                // The raw source id is replaced by the source unit's owner only when it is not a
                // roster member and a source unit exists.
                if (!_roster.Contains(source) && (*projectile).r_SourceUnitId > 0)
                { source = UnitOwner((*projectile).r_SourceUnitId); }
                // A positive target unit decides the target owner. Otherwise the owner of the tile
                // under the target world point is used.
                var target = (*projectile).r_TargetUnidId > 0 ?
                    UnitOwner((*projectile).r_TargetUnidId) :
                    WorldTileOwner((*projectile).r_TargetWorldTileX,
                        (*projectile).r_TargetWorldTileY);
                var collateralOwner = 0;
                var groundFireCollateralSafeguard = false;
                // The collateral check applies only to ground fire aimed at a point. The tile scan
                // runs only if the unit scan found nothing, and collateralOwner holds the owner
                // from whichever scan succeeded.
                if ((*projectile).r_TargetUnidId == 0 &&
                    IsGroundFireProjectile((*projectile).r_ProjectileType))
                {
                    groundFireCollateralSafeguard =
                        TryFindAlliedUnitNearWorldTarget(
                            source,
                            (*projectile).r_TargetWorldTileX,
                            (*projectile).r_TargetWorldTileY,
                            GroundFireProjectileRiskRadiusWorld,
                            targetPartition,
                            out collateralOwner) ||
                        TryFindAlliedOwnedTileNearWorldTarget(
                            source,
                            (*projectile).r_TargetWorldTileX,
                            (*projectile).r_TargetWorldTileY,
                            GroundFireProjectileRiskRadiusWorld,
                            targetPartition,
                            out collateralOwner);
                }
                if (!PartitionAllies(targetPartition, source, target) &&
                    !groundFireCollateralSafeguard) { continue; }
                // On a failed delete, this throws only if a projectile with the same global id is
                // still present. One that already expired or was replaced is skipped. Unlike the
                // tribe path, the owner is not compared here.
                if (!manager.DeleteProjectileSafe(projectileId))
                {
                    GameProjectile* atomicConfirm;
                    if (manager.TryGetProjectileById(projectileId, out atomicConfirm) && atomicConfirm != null &&
                        (*atomicConfirm).r_GlobalId == sourceGeneration)
                    { throw new InvalidOperationException("failed to delete allied projectile " + projectileId.ToString(CultureInfo.InvariantCulture)); }
                    continue;
                }
                deleted++;
            }
            return deleted;
        }


        /// <summary>
        /// Puts out fires on living buildings where the player recorded as starting the fire is
        /// allied, by targetPartition, with the building's owner. Ids are sorted so buildings are
        /// handled in a fixed order. Requires the native diplomacy monitor.
        /// </summary>
        private unsafe int QuarantineAlliedBuildingFires(IDictionary<int, int> targetPartition)
        {
            RequireNativeDiplomacySection();
            var ids = new List<int>();
            var manager = GameBuildingManagerAPI.Instance;
            manager.GetAllBuildings(ids, AliveState.Alive, relationship: PlayerRelationship.Self, targetPlayerId: 1);
            ids.Sort();
            var extinguished = 0;
            GameBuilding* building = null;
            foreach (var buildingId in ids)
            {
                if (!manager.TryGetBuildingById(buildingId, ref building) ||
                    building == null || building->r_OnFireTicks == 0) { continue; }
                var source = building->r_CausedFireByPlayer;
                var owner = building->r_PlayerIdOwner;
                var ownershipGeneration = building->r_GlobalId;
                if (!PartitionAllies(targetPartition, source, owner)) { continue; }
                // After clearing, the building is read again. Only if it is still the same
                // building, by owner and global id, must both the struct field and the getter show
                // zero ticks, or this throws. A building that changed identity is neither checked
                // nor counted.
                manager.SetOnFireTicks(buildingId, 0);
                GameBuilding* atomicConfirm = null;
                if (manager.TryGetBuildingById(buildingId, ref atomicConfirm) && atomicConfirm != null &&
                    NativeDiplomacyIdentityMatches(owner, ownershipGeneration,
                        atomicConfirm->r_PlayerIdOwner, atomicConfirm->r_GlobalId))
                {
                    if (atomicConfirm->r_OnFireTicks != 0 || manager.GetOnFireTicks(buildingId) != 0)
                    { throw new InvalidOperationException("failed to extinguish allied-caused building fire " + buildingId.ToString(CultureInfo.InvariantCulture)); }
                    extinguished++;
                }
            }
            return extinguished;
        }

        /// <summary>
        /// Clears the siege target of each living skirmish AI player other than the local player,
        /// when that target is allied with it by targetPartition. Missing player resources throw
        /// instead of being skipped. The value is written straight into the native resources struct
        /// and read back; if it did not stay 0, this throws.
        /// </summary>
        private unsafe int QuarantineAlliedAiTargets(IDictionary<int, int> targetPartition)
        {
            RequireNativeDiplomacySection();
            var cleared = 0;
            foreach (var player in _roster)
            {
                if (player == _localPlayer || !IsAlivePlayer(player) || !GameData.Instance.lastGameState.is_skirmish_player(player)) { continue; }
                GamePlayerResources* resources = null;
                if (!GamePlayerManagerAPI.Instance.TryGetPlayerResourcesById(player, out resources) || resources == null) { throw new InvalidOperationException("AI diplomacy target resources are unavailable for player " + player.ToString(CultureInfo.InvariantCulture)); }
                var observedTarget = (*resources).r_AISiegePlayerIdTarget;
                // Targets outside 1..8, including 0 for no target, are skipped before the alliance
                // test.
                if (observedTarget < 1 || observedTarget > 8 ||
                    !PartitionAllies(targetPartition, player, (int)observedTarget)) { continue; }
                (*resources).r_AISiegePlayerIdTarget = 0u;
                if ((*resources).r_AISiegePlayerIdTarget != 0u)
                { throw new InvalidOperationException("AI diplomacy target clear was rejected for player " + player.ToString(CultureInfo.InvariantCulture)); }
                cleared++;
            }
            return cleared;
        }


        /// <summary>
        /// Returns a new transition with both partitions copied into fresh dictionaries, so changes
        /// to the copy's partitions do not reach the source. A null input gives null. A null
        /// partition on a non-null source makes the Dictionary constructor throw
        /// ArgumentNullException.
        /// </summary>
        private static DiplomacyPendingTeamTransition CopyPendingTeamTransition(
            DiplomacyPendingTeamTransition source)
        {
            if (source == null) { return null; }
            return new DiplomacyPendingTeamTransition
            {
                Kind = source.Kind,
                CoalitionId = source.CoalitionId,
                GameDay = source.GameDay,
                Reason = source.Reason,
                ExpectedPartition = new Dictionary<int, int>(source.ExpectedPartition),
                TargetPartition = new Dictionary<int, int>(source.TargetPartition),
            };
        }

        /// <summary>
        /// Drops the per-map combat safety state. That covers V2 orders, castle boundaries and
        /// vassal goods requests, accepted team transitions in every relation, the pending
        /// transition and its verification data, the blocked-event counter and any recorded fault.
        /// With preserveRollbackGuard the rollback guard is kept and a fresh snapshot is published;
        /// otherwise the guard is cleared and the empty snapshot is published.
        /// </summary>
        private void ResetCombatSafetyMapState(bool preserveRollbackGuard = false)
        {
            ClearV2AllyOrders();
            ClearV2HumanOrders();
            ClearV2CastleBoundaries();
            ResetV2VassalGoodsRequests();
            foreach (var relation in _relations.Values)
            {
                DiplomacyV2Submission.CancelAcceptedTeamTransition(
                    relation.V2, _lastProcessedDay);
            }
            _pendingTeamTransition = null;
            _pendingTransitionGeneration = 0L;
            _pendingTransitionFingerprint = null;
            _transitionGuardPartition = null;
            _transitionVerificationPartition = null;
            _transitionVerificationStartedTick = 0L;
            _transitionBlockedCombatEvents = 0;
            _combatSafetyFault = null;
            if (!preserveRollbackGuard)
            {
                _rollbackGuardActive = false;
                _rollbackGuardBeforePartition = null;
                _rollbackGuardAfterPartition = null;
            }
            if (preserveRollbackGuard)
            {
                PublishCombatProtectionSnapshot();
                return;
            }
            // Volatile.Write makes the empty snapshot visible to readers on other threads without
            // a lock.
            Volatile.Write(ref _combatProtectionSnapshot, CombatProtectionSnapshot.Empty);
        }

        /// <summary>
        /// True only when the engine monitor has been resolved and the calling thread holds it,
        /// since Monitor.IsEntered tests ownership by the current thread.
        /// </summary>
        internal static bool IsNativeDiplomacySectionHeld
        {
            get
            {
                var monitor = Volatile.Read(ref _nativeInventoryMonitor);
                return monitor != null && Monitor.IsEntered(monitor);
            }
        }

        /// <summary>
        /// Each quarantine method calls this before touching native state. It throws instead of
        /// going ahead without the engine monitor.
        /// </summary>
        private static void RequireNativeDiplomacySection()
        {
            if (!IsNativeDiplomacySectionHeld)
            {
                throw new InvalidOperationException(
                    "Native diplomacy mutation requires the engine monitor.");
            }
        }

        /// <summary>
        /// The identities match only when the expected owner is in 1..8, equals the observed owner,
        /// and the global ids are equal. For example, (3, 77, 3, 77) matches, while (3, 77, 3, 78)
        /// and (0, 77, 0, 77) do not.
        /// </summary>
        internal static bool NativeDiplomacyIdentityMatches(
            int expectedOwner,
            uint expectedGlobalId,
            int owner,
            uint globalId)
        {
            return expectedOwner > 0 && expectedOwner <= 8 &&
                expectedOwner == owner && expectedGlobalId == globalId;
        }

        /// <summary>
        /// Resolves the engine's lock object once through reflection. It looks for a non-public
        /// static field named threadLock, of type exactly System.Object, on EngineInterface in the
        /// assembly that holds MainViewModel. The checks before and inside the lock mean only one
        /// thread does the lookup, and a cached monitor returns true at once. Failures are reported
        /// through failure and are not cached, so later calls retry.
        /// </summary>
        internal static bool TryResolveNativeInventoryMonitor(out string failure)
        {
            failure = null;
            if (Volatile.Read(ref _nativeInventoryMonitor) != null) { return true; }
            lock (NativeInventoryBindingGate)
            {
                if (_nativeInventoryMonitor != null) { return true; }
                try
                {
                    var engineType = typeof(CrusaderDE.MainViewModel).Assembly
                        .GetType("EngineInterface", false);
                    var field = engineType == null ? null : engineType.GetField(
                        "threadLock",
                        BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    // The field type must be exactly object; any other type is refused instead of
                    // being used as a monitor.
                    if (field == null || !field.IsStatic || field.FieldType != typeof(object))
                    {
                        failure = "EngineInterface::threadLock static System.Object missing";
                        return false;
                    }
                    var value = field.GetValue(null);
                    if (value == null) { failure = "EngineInterface::threadLock is null"; return false; }
                    Volatile.Write(ref _nativeInventoryMonitor, value);
                    return true;
                }
                catch (Exception ex)
                {
                    failure = "EngineInterface::threadLock " + ex.GetType().Name;
                    return false;
                }
            }
        }

        /// <summary>
        /// Tries the engine monitor with a zero timeout, so the caller never blocks. On success the
        /// caller owns the returned lease. It returns false with no lease when the monitor is
        /// unresolved or busy.
        /// </summary>
        private static bool TryEnterNativeInventorySection(out IDisposable lease)
        {
            lease = null;
            var monitor = Volatile.Read(ref _nativeInventoryMonitor);
            if (monitor == null) { return false; }
            var candidate = new NativeInventoryLease(monitor);
            var acquired = false;
            try
            {
                Monitor.TryEnter(monitor, 0, ref acquired);
                if (!acquired) { return false; }
                lease = candidate;
                return true;
            }
            catch
            {
                // If TryEnter threw after the lock was taken, the lock is released here, so no
                // hold is left without a lease.
                if (acquired) { Monitor.Exit(monitor); }
                return false;
            }
        }

        private bool HasPendingGoodsCommand
        {
            get { return _pendingGoodsCommand != null; }
        }

        private string PendingGoodsCommandStatusText()
        {
            return Text(
                "Die Sendung wartet auf das Spiel. Zurück oder Schließen bricht sie ab.",
                "The transfer is waiting for the game. Back or Close cancels it.");
        }

        /// <summary>
        /// Clears the pending target even when no command exists. A live command has its lifetime
        /// disposed before the slot is emptied and the reason is logged.
        /// </summary>
        private void CancelPendingGoodsCommand(string reason)
        {
            _pendingGoodsTarget = 0;
            if (_pendingGoodsCommand == null) { return; }
            _pendingGoodsCommand.Lifetime.Dispose();
            _pendingGoodsCommand = null;
            Log("transfer", "status=command_cancelled|reason=" + Safe(reason));
        }

        /// <summary>
        /// Keeps at most one goods command. If one is pending, it is shown again and the new
        /// request is dropped. A target with no coalition or relation is ignored silently. The new
        /// command records the session generation, map fingerprint and local player at queue time,
        /// and is pumped at once.
        /// </summary>
        private void QueueGoodsCommand(
            object panel,
            int target,
            int good,
            int amount,
            GoodsDemand demand = null)
        {
            if (_pendingGoodsCommand != null)
            {
                PresentPendingGoodsCommand();
                return;
            }

            string id;
            RelationState relation;
            if (!_playerCoalition.TryGetValue(target, out id) ||
                !_relations.TryGetValue(id, out relation))
            {
                return;
            }
            var selectionPlayer = SelectedPlayer(panel);
            // Players are recorded only while the originating view is still
            // selected. No ownership inference is made after panel invalidation.
            if (demand == null && selectionPlayer != target)
            {
                // Without a demand, the selected player must equal target. On a mismatch the
                // pending target is cleared and nothing is queued.
                CancelPendingGoodsCommand("stale_goods_selection");
                return;
            }
            _pendingGoodsCommand = new PendingGoodsCommand(
                panel,
                _sessionGeneration,
                _mapFingerprint,
                _localPlayer,
                target,
                selectionPlayer,
                good,
                amount,
                relation,
                demand);
            Log("transfer", "status=command_queued|target=" + target);
            PumpPendingGoodsCommand();
        }

        /// <summary>
        /// Two demands count as the same quote only if every header field matches, the current one
        /// is not complete, and the items agree pairwise in order. Reordered items, a null item or
        /// different lengths all give false, so [wood, stone] does not match [stone, wood].
        /// </summary>
        private static bool SameGoodsDemandQuote(
            GoodsDemand current,
            GoodsDemand quote)
        {
            if (current == null || quote == null || current.Complete ||
                current.IssuedDay != quote.IssuedDay ||
                current.ExpiresDay != quote.ExpiresDay ||
                current.IsUltimatum != quote.IsUltimatum || current.Items == null || quote.Items == null ||
                current.Items.Length != quote.Items.Length) { return false; }
            if (current.V2Purpose != quote.V2Purpose ||
                current.V2Urgency != quote.V2Urgency) { return false; }
            for (var index = 0; index < current.Items.Length; index++)
            {
                var currentItem = current.Items[index];
                var quoteItem = quote.Items[index];
                if (currentItem == null || quoteItem == null ||
                    currentItem.GoodId != quoteItem.GoodId ||
                    currentItem.UnitValue != quoteItem.UnitValue ||
                    currentItem.RequiredAmount != quoteItem.RequiredAmount ||
                    currentItem.DeliveredAmount != quoteItem.DeliveredAmount) { return false; }
            }
            return true;
        }

        /// <summary>
        /// A command is current only while its lifetime is not cancelled, its panel is the same
        /// object as the current allies panel, and that panel still selects the recorded player.
        /// Any exception degrades the UI refresh and counts as not current.
        /// </summary>
        private bool IsGoodsCommandSelectionCurrent(PendingGoodsCommand command)
        {
            try
            {
                return !command.Lifetime.Cancelled && command.Panel == CurrentAlliesPanel() &&
                    SelectedPlayer(command.Panel) == command.SelectionPlayer;
            }
            catch (Exception ex)
            {
                DegradeUiRefresh("goods_command_selection", command.Panel, ex);
                return false;
            }
        }
    }
}
