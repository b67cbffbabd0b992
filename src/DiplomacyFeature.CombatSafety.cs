/*
 * Keeps combat from breaking out between players that a queued, in-progress or just-committed team
 * change protects, and applies those team changes to the native game. PrepareCombatSafety checks
 * that every needed event hook and the game-over method exist. ApplyCombatSafety subscribes the
 * handlers and patches game-over; RollbackCombatSafety undoes both. QueueTeamTransition records a
 * pending change and publishes a protection snapshot. The per-frame path later applies it inside a
 * native inventory section, quarantines combat, reads the result back and restores the expected
 * partition on failure. The ContendedCombatProtection overloads cancel combat events by reading
 * that snapshot without taking _gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Reflection;
using HarmonyLib;
using R3;
using SHCDESE;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.Buildings;
using SHCDESE.EventAPI.Projectiles;
using SHCDESE.EventAPI.Tribes;
using SHCDESE.EventAPI.Player;
using SHCDESE.EventAPI.Units;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Resolves Scenarios.setGameOverState(int,int,int) by reflection and requires it to return
        /// void. It also needs the prefix method and a non-null observable on every listed hook. If
        /// any is missing it returns false with a message and subscribes or patches nothing.
        /// _gameOverTarget is still assigned before the check.
        /// </summary>
        private bool PrepareCombatSafety(out string failure)
        {
            // GetNestedType returns null when no nested Scenarios type exists, so the null check
            // on the next line covers both a missing type and a missing method.
            Type scenario = typeof(GameData).GetNestedType("Scenarios", BindingFlags.Public | BindingFlags.NonPublic);
            _gameOverTarget = scenario == null ? null : scenario.GetMethod("setGameOverState", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int), typeof(int), typeof(int) }, null);
            MethodInfo prefix = typeof(DiplomacyFeature).GetMethod(nameof(DiplomacyGameOverPrefix), BindingFlags.Static | BindingFlags.NonPublic);
            if (_gameOverTarget == null || _gameOverTarget.ReturnType != typeof(void) || prefix == null
                || TribeR3EventHooks.OnTribeIssueOrderWithTarget.Observable == null
                || ProjectileR3EventHooks.OnProjectileSpawn.Observable == null || ProjectileR3EventHooks.OnSpawnFire.Observable == null
                || UnitR3EventHooks.OnUnitTakeMeleeDamage.Observable == null || UnitR3EventHooks.OnUnitTakeProjectileDamage.Observable == null
                || BuildingR3EventHooks.OnBuildingTileTakeDamage.Observable == null || PlayerR3EventHooks.OnPlayerAIEvaluateAttackOrder.Observable == null
                || PlayerR3EventHooks.OnPlayerAIRequestGoods.Observable == null || PlayerR3EventHooks.OnPlayerAIEvaluateDefendOrder.Observable == null || PlayerR3EventHooks.OnPlayerAIRequestReceivedGoods.Observable == null
                || PlayerR3EventHooks.OnPlayerAddResource.Observable == null || PlayerR3EventHooks.OnPlayerSubtractResource.Observable == null
                || TribeR3EventHooks.OnTribeIssueOrderMoveHere.Observable == null || BuildingR3EventHooks.OnBuildingSpawn.Observable == null || BuildingR3EventHooks.OnBuildWall.Observable == null || BuildingR3EventHooks.OnBuildingDelete.Observable == null || BuildingR3EventHooks.OnWallBulldoze.Observable == null)
            { failure = "pinned native diplomacy safety surface is unavailable"; return false; }
            // Stops at the first failing preparation; the callee has already filled failure, so it
            // is passed through unchanged.
            if (!PrepareV2AllyOrders(out failure)) return false;
            if (!PrepareV2HumanOrders(out failure)) return false;
            failure = null; return true;
        }

        /// <summary>
        /// Uses _gameOverTarget and the hook observables without null checks, so it relies on
        /// PrepareCombatSafety having returned true first.
        /// </summary>
        private void ApplyCombatSafety()
        {
            // _gameOverPatchApplied is set only after Patch returns, so RollbackCombatSafety
            // unpatches only a prefix that was actually installed.
            ApplyV2AllyOrders(); ApplyV2HumanOrders(); ApplyV2CastleBoundaryEvents(); _v2VassalRequestSubscription = PlayerR3EventHooks.OnPlayerAIRequestGoods.Observable.Subscribe(OnV2NativeGoodsRequest); MethodInfo gameOverPrefix = typeof(DiplomacyFeature).GetMethod(nameof(DiplomacyGameOverPrefix), BindingFlags.Static | BindingFlags.NonPublic); _harmony.Patch(_gameOverTarget, prefix: new HarmonyMethod(gameOverPrefix)); _gameOverPatchApplied = true;
            _diplomacyTribeOrderSubscription = TribeR3EventHooks.OnTribeIssueOrderWithTarget.Observable.Subscribe(OnDiplomacyTribeOrder);
            _diplomacyTribeMoveSubscription = TribeR3EventHooks.OnTribeIssueOrderMoveHere.Observable.Subscribe(OnV2TribeMoveOrder);
            _diplomacyProjectileSpawnSubscription = ProjectileR3EventHooks.OnProjectileSpawn.Observable.Subscribe(OnDiplomacyProjectileSpawn);
            _diplomacySpawnFireSubscription = ProjectileR3EventHooks.OnSpawnFire.Observable.Subscribe(OnDiplomacySpawnFire);
            _diplomacyMeleeDamageSubscription = UnitR3EventHooks.OnUnitTakeMeleeDamage.Observable.Subscribe(OnDiplomacyMeleeDamage);
            _diplomacyProjectileDamageSubscription = UnitR3EventHooks.OnUnitTakeProjectileDamage.Observable.Subscribe(OnDiplomacyProjectileDamage);
            _diplomacyBuildingDamageSubscription = BuildingR3EventHooks.OnBuildingTileTakeDamage.Observable.Subscribe(OnDiplomacyBuildingDamage);
            _diplomacyAiAttackSubscription = PlayerR3EventHooks.OnPlayerAIEvaluateAttackOrder.Observable.Subscribe(OnDiplomacyAiAttackEvaluation);
            _diplomacyAiDefendSubscription = PlayerR3EventHooks.OnPlayerAIEvaluateDefendOrder.Observable.Subscribe(OnDiplomacyAiDefendEvaluation);
            _diplomacyReceivedGoodsSubscription = PlayerR3EventHooks.OnPlayerAIRequestReceivedGoods.Observable.Subscribe(OnDiplomacyReceivedGoods);
        }
        /// <summary>
        /// Disposes the subscriptions roughly in reverse of the order they were made, then removes
        /// only this instance's prefix by its Harmony id before resetting map state.
        /// </summary>
        private void RollbackCombatSafety()
        {
            RollbackV2AllyOrders(); RollbackV2HumanOrders(); RollbackV2CastleBoundaryEvents();
            Dispose(ref _v2VassalRequestSubscription);
            Dispose(ref _diplomacyTribeMoveSubscription);
            Dispose(ref _diplomacyReceivedGoodsSubscription);
            Dispose(ref _diplomacyAiDefendSubscription);
            Dispose(ref _diplomacyAiAttackSubscription);
            Dispose(ref _diplomacyBuildingDamageSubscription);
            Dispose(ref _diplomacyProjectileDamageSubscription);
            Dispose(ref _diplomacyMeleeDamageSubscription);
            Dispose(ref _diplomacySpawnFireSubscription);
            Dispose(ref _diplomacyProjectileSpawnSubscription);
            Dispose(ref _diplomacyTribeOrderSubscription);
            if (_gameOverPatchApplied && _gameOverTarget != null)
            {
                // The flag is cleared before Unpatch, so a second rollback does not try to unpatch
                // again even if this call throws.
                _gameOverPatchApplied = false;
                _harmony.Unpatch(_gameOverTarget, HarmonyPatchType.Prefix, _harmony.Id);
            }
            ResetCombatSafetyMapState(false);
        }

        /// <summary>
        /// Harmony prefix: __0 is the first argument of setGameOverState, and returning false skips
        /// the original method. With no active owner, read under OwnerGate, the game-over call
        /// always goes ahead.
        /// </summary>
        private static bool DiplomacyGameOverPrefix(int __0)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) owner = _activeOwner;
            return owner == null || owner.AllowGameOverDuringTransition(__0);
        }

        /// <summary>
        /// Only state 1 is ever suppressed; every other state passes. The checks run in order:
        /// rollback guard, then inactive or disabled map, then the pending transition, then the
        /// current partition. Any exception while reading a partition suppresses the call rather
        /// than letting it through.
        /// </summary>
        private bool AllowGameOverDuringTransition(int state)
        {
            lock (_gate)
            {
                if (state != 1) return true;
                if (_rollbackGuardActive) { Log("team_transaction", "status=premature_victory_suppressed|reason=rollback_guard"); return false; }
                if (!_mapActive || _mapDisabled) return true;
                Dictionary<int, int> partition;
                try
                {
                    DiplomacyPendingTeamTransition pending = _pendingTeamTransition;
                    if (pending != null)
                    {
                        // Both partitions are tested because the live teams may be either one
                        // mid-transition. For example, expected hostile true and target hostile
                        // false still suppresses the call, since one of them keeps an enemy
                        // coalition.
                        bool expectedHostile = HostileCoalitionRemains(pending.ExpectedPartition);
                        bool targetHostile = HostileCoalitionRemains(pending.TargetPartition);
                        if (!expectedHostile && !targetHostile) return true;
                        Log("team_transaction", "status=premature_victory_suppressed|partition=pending_expected_and_target|expected_hostile=" + BoolText(expectedHostile) + "|target_hostile=" + BoolText(targetHostile));
                        return false;
                    }
                    // Precedence: the guard partition set while queued or applying, then the
                    // partition under post-commit verification, and only then the saved partition.
                    partition = _transitionGuardPartition ?? _transitionVerificationPartition ?? CurrentSavedPartition();
                    if (!HostileCoalitionRemains(partition)) return true;
                }
                catch (Exception exception)
                {
                    CaptureCombatSafetyFault("victory partition guard", exception);
                    Log("team_transaction", "status=premature_victory_suppressed|reason=partition_unavailable");
                    return false;
                }
                Log("team_transaction", "status=premature_victory_suppressed|partition=" + PartitionText(partition));
                return false;
            }
        }

        /// <summary>
        /// Refuses a second change while one is pending, and also while a native transfer probe is
        /// active outside transfer bookkeeping. AiBreak rejections are logged but not shown to the
        /// player. Both partitions are validated before anything is recorded, so a validation throw
        /// leaves no pending state.
        /// </summary>
        private void QueueTeamTransition(DiplomacyTeamTransitionKind kind, string coalitionId, int gameDay, string reason, Dictionary<int, int> targetPartition)
        {
            bool transferBusy = _nativeTransferProbe != null && !_transferBookkeepingInProgress;
            if (_pendingTeamTransition != null || transferBusy)
            {
                Log("team_transaction", "status=rejected|reason=" + (_pendingTeamTransition != null ? "transition_busy" : "transfer_busy") + "|kind=" + kind);
                if (kind != DiplomacyTeamTransitionKind.AiBreak)
                    ShowMessage(Text("Eine Beziehungsänderung wird noch abgeschlossen.", "A relationship change is still being completed."));
                return;
            }
            Dictionary<int, int> current = CurrentSavedPartition();
            ValidateRuntimePartition(current, true);
            ValidateRuntimePartition(targetPartition, false);
            _pendingTeamTransition = new DiplomacyPendingTeamTransition
            {
                Kind = kind,
                CoalitionId = coalitionId,
                GameDay = gameDay,
                Reason = string.IsNullOrEmpty(reason) ? "unspecified" : reason,
                ExpectedPartition = new Dictionary<int, int>(current),
                TargetPartition = new Dictionary<int, int>(targetPartition)
            };
            // Generation and fingerprint are stored so ProcessPendingTeamTransition can cancel the
            // change if the session or map changed before it ran.
            _pendingTransitionGeneration = _sessionGeneration;
            _pendingTransitionFingerprint = _mapFingerprint;
            // Guards with the target partition right away, so combat between players allied in the
            // target is blocked before the native change happens.
            _transitionGuardPartition = new Dictionary<int, int>(targetPartition);
            PublishCombatProtectionSnapshot();
            Log("team_transaction", "status=queued|kind=" + kind + "|coalition=" + Safe(coalitionId ?? "all") + "|target=" + PartitionText(targetPartition));
        }

        /// <summary>
        /// Waits at most CombatGateWaitMilliseconds for _gate and counts each timeout. A true
        /// result means the caller holds the monitor and must exit it.
        /// </summary>
        private bool TryEnterCombatGate() { if (Monitor.TryEnter(_gate, CombatGateWaitMilliseconds)) return true; Interlocked.Increment(ref _combatGateSkips); return false; }

        /// <summary>
        /// Reads the last published snapshot without _gate. With no protection it returns false
        /// without calling evaluate. If the evaluator throws, the event is treated as blocked and
        /// counted as a fault, so lookup errors stop combat rather than allow it.
        /// </summary>
        private bool ContendedCombatMustBeBlocked(Func<CombatProtectionSnapshot, bool> evaluate)
        {
            CombatProtectionSnapshot snapshot = Volatile.Read(ref _combatProtectionSnapshot);
            if (!snapshot.AnyProtection) return false;
            bool blocked;
            try { blocked = evaluate(snapshot); }
            catch { Interlocked.Increment(ref _combatSnapshotFaults); blocked = true; }
            if (blocked) Interlocked.Increment(ref _combatSnapshotBlocks);
            return blocked;
        }

        private void ApplyContendedCombatProtection(TribeIssueOrderWithTargetEventArgs e)
        {
            // Non-attack orders are never blocked here.
            if (!IsAttackCommand(e.AICommand)) return;
            if (!ContendedCombatMustBeBlocked(snapshot =>
            {
                int targetPlayer;
                int source = TribeOwner(e.TribeId);
                if (TryAttackOrderTargetOwner(e, out targetPlayer) && snapshot.Protects(source, targetPlayer)) return true;
                // Only MoveToAndAttack and GuardPosition target a position. The tile values are
                // scaled to world positions, and checked makes an overflow throw, which
                // ContendedCombatMustBeBlocked turns into a block.
                return (e.AICommand == TribeAICommand.MoveToAndAttack || e.AICommand == TribeAICommand.GuardPosition)
                    && checked(ContendedProtectedAssetNear(snapshot, source, e.TargetValue1 * WorldPositionsPerLocalTile, e.TargetValue2 * WorldPositionsPerLocalTile, GroundFireProjectileRiskRadiusWorld));
            })) return;
            // Skipping the native order function with return value 0 drops the order.
            e.SkipOriginalFunction = true;
            e.ReturnValue = 0L;
        }

        private void ApplyContendedCombatProtection(ProjectileSpawnEventArgs e)
        {
            if (!ContendedCombatMustBeBlocked(snapshot =>
            {
                // The source falls back from PlayerSourceId to UnitPlayerSourceId to the owner of
                // SourceUnitId (when positive), moving on whenever the snapshot does not contain
                // the candidate.
                int source = e.PlayerSourceId;
                if (!snapshot.Contains(source)) source = e.UnitPlayerSourceId;
                if (!snapshot.Contains(source) && e.SourceUnitId > 0) source = UnitOwner(e.SourceUnitId);
                // A projectile aimed at a unit is judged by that unit's owner; otherwise by the
                // owner of the target world tile.
                int target = e.AttackedUnitId > 0 ? UnitOwner(e.AttackedUnitId) : WorldTileOwner(e.TargetWorldTileX, e.TargetWorldTileY);
                // && binds tighter than ||, so the nearby-asset scan applies only to ground-fire
                // projectile types; direct protection alone also blocks.
                return snapshot.Protects(source, target) || IsGroundFireProjectile(e.ProjectileType)
                    && ContendedProtectedAssetNear(snapshot, source, e.TargetWorldTileX, e.TargetWorldTileY, GroundFireProjectileRiskRadiusWorld);
            })) return;
            e.SkipOriginalFunction = true;
            e.ReturnValue = 0L;
        }

        private void ApplyContendedCombatProtection(SpawnFireEventArgs e)
        {
            // A fire is blocked if the tile owner is protected from the source, or if a protected
            // asset lies within the radius FireRiskRadius derives from the spread radius.
            if (!ContendedCombatMustBeBlocked(snapshot => snapshot.Protects(e.SourcePlayerId, WorldTileOwner(e.WorldTileX, e.WorldTileY))
                || ContendedProtectedAssetNear(snapshot, e.SourcePlayerId, e.WorldTileX, e.WorldTileY, FireRiskRadius(e.SpreadRadius)))) return;
            e.SkipOriginalFunction = true;
            e.ReturnValue = 0L;
        }

        private void ApplyContendedCombatProtection(UnitTakeDamageByMeleeEventArgs e)
        {
            // Melee hits are judged only by the owners of the attacking and damaged units.
            if (!ContendedCombatMustBeBlocked(snapshot => snapshot.Protects(UnitOwner(e.AttackingUnitId), UnitOwner(e.DamagedUnitId)))) return;
            e.SkipOriginalFunction = true;
            e.ReturnValue = 0L;
        }

        private void ApplyContendedCombatProtection(UnitTakeDamageByProjectileEventArgs e)
        {
            // The projectile's owner is resolved with the snapshot available, unlike the unit
            // owners.
            if (!ContendedCombatMustBeBlocked(snapshot => snapshot.Protects(ProjectileOwner(e.ProjectileId, snapshot), UnitOwner(e.AttackedUnitId)))) return;
            e.SkipOriginalFunction = true;
            e.ReturnValue = 0L;
        }

        private void ApplyContendedCombatProtection(BuildingTileTakeDamageEventArgs e)
        {
            // Building damage is not skipped; the damage value is set to zero instead.
            if (ContendedCombatMustBeBlocked(snapshot => snapshot.Protects(e.PlayerIdSource, TileOwnerById(e.TileId)))) e.Damage = 0;
        }

        private void ApplyContendedCombatProtection(PlayerAIEvaluateAttackOrder e)
        {
            // The snapshot is queried with the target player as the first argument and the
            // evaluating player as the second. A block makes the evaluation report false.
            if (!ContendedCombatMustBeBlocked(snapshot => snapshot.Protects(e.TargetPlayerId, e.ContextPlayerId))) return;
            e.SkipOriginalFunction = true;
            e.ReturnValue = false;
        }

        /// <summary>
        /// Returns false early when the source has no protection at all. It then looks for any
        /// protected unit within radius of the point, then any protected tile whose square comes
        /// within radius. Unit positions and tile bounds are compared in world positions.
        /// </summary>
        private bool ContendedProtectedAssetNear(CombatProtectionSnapshot snapshot, int source, int worldX, int worldY, int radius)
        {
            if (!snapshot.HasProtectionFor(source)) return false;
            const int width = 6400;
            // The uint cast turns negative coordinates into large values, so one comparison
            // rejects both negative and too-large positions on the 6400-wide map.
            if ((uint)worldX >= width || (uint)worldY >= width) return false;
            // The radius is clamped to 0..6400 and squared as a long, so large radii cannot
            // overflow the distance test.
            int radiusSafe = Math.Max(0, Math.Min(radius, width)); long radiusSq = (long)radiusSafe * radiusSafe;
            GameUnitManagerAPI units = GameUnitManagerAPI.Instance;
            List<int> unitIds = new List<int>();
            // Collects all alive units into a fresh list, then checks owners before positions so
            // distances are computed only for protected units.
            units.GetAllUnits(unitIds, AliveState.Alive, null, PlayerRelationship.None, 1);
            foreach (int id in unitIds)
            {
                if (!snapshot.Protects(source, UnitOwner(id))) continue;
                UnmanagedVector2<ushort> p = units.GetCurrentWorldTilePosition(id);
                long dx = p.X - worldX, dy = p.Y - worldY; if (dx * dx + dy * dy <= radiusSq) return true;
            }
            // The tile search box is the radius square around the point, clipped to the map and
            // divided down to local tile indices.
            int minX = Math.Max(0, worldX - radiusSafe) / WorldPositionsPerLocalTile, maxX = Math.Min(width - 1, worldX + radiusSafe) / WorldPositionsPerLocalTile;
            int minY = Math.Max(0, worldY - radiusSafe) / WorldPositionsPerLocalTile, maxY = Math.Min(width - 1, worldY + radiusSafe) / WorldPositionsPerLocalTile;
            for (int tileX = minX; tileX <= maxX; tileX++) for (int tileY = minY; tileY <= maxY; tileY++)
            {
                if (!snapshot.Protects(source, TileOwner(tileX, tileY))) continue;
                // Each tile spans left..left+7 and bottom..bottom+7 in world positions; the gap is
                // zero on an axis where the point lies inside that span.
                long left = (long)tileX * WorldPositionsPerLocalTile, bottom = (long)tileY * WorldPositionsPerLocalTile, right = left + 7, top = bottom + 7;
                long gapX = worldX < left ? left - worldX : worldX > right ? worldX - right : 0;
                long gapY = worldY < bottom ? bottom - worldY : worldY > top ? worldY - top : 0;
                // Example: worldX 100, radius 20, tile left 120 gives gapX 20; with gapY 0 that is
                // 400 <= 400, so it counts as near.
                if (gapX * gapX + gapY * gapY <= radiusSq) return true;
            }
            return false;
        }

        /// <summary>
        /// Rethrows any fault captured from a combat handler before doing any work. With nothing
        /// pending and nothing under verification it returns true. It returns false when the native
        /// inventory section cannot be entered. Verification of an earlier commit runs before the
        /// next pending change.
        /// </summary>
        private bool ProcessTeamTransitionFrame()
        {
            ThrowCombatSafetyFault();
            if (_transitionVerificationPartition == null && _pendingTeamTransition == null) return true;
            IDisposable handle;
            if (!TryEnterNativeInventorySection(out handle)) return false;
            using (handle)
            {
                VerifyCommittedTransition();
                return ProcessPendingTeamTransition("runtime_frame");
            }
        }

        private void ThrowCombatSafetyFault()
        {
            if (_combatSafetyFault != null)
            {
                Exception exception = _combatSafetyFault;
                // The fault is cleared before throwing, so it is raised exactly once.
                _combatSafetyFault = null;
                throw new InvalidOperationException("native diplomacy combat guard failed", exception);
            }
        }

        /// <summary>
        /// Returns true without work when nothing is pending or a native transfer probe exists. A
        /// stale session or map fingerprint discards the change. Otherwise the live teams must
        /// equal either the expected partition or, after an earlier apply, the target partition;
        /// anything else throws before any state is touched.
        /// </summary>
        private bool ProcessPendingTeamTransition(string executionLane)
        {
            DiplomacyPendingTeamTransition transition = _pendingTeamTransition;
            if (transition == null || _nativeTransferProbe != null) return true;
            if (_pendingTransitionGeneration != _sessionGeneration || !string.Equals(_pendingTransitionFingerprint, _mapFingerprint, StringComparison.Ordinal))
            {
                _pendingTeamTransition = null; _pendingTransitionGeneration = 0; _pendingTransitionFingerprint = null;
                _transitionGuardPartition = null;
                PublishCombatProtectionSnapshot();
                Log("team_transaction", "status=cancelled|reason=stale_session");
                return true;
            }
            IDisposable handle;
            if (!TryEnterNativeInventorySection(out handle)) return false;
            using (handle)
            {
                bool liveMatchesExpected = LivePartitionMatches(transition.ExpectedPartition);
                bool liveReplayComplete = !liveMatchesExpected && LivePartitionMatches(transition.TargetPartition);
                if (!liveMatchesExpected && !liveReplayComplete)
                    throw new InvalidOperationException("native team partition changed before diplomacy commit");
                // The save section, managed memento and target guard are set before the try, so
                // the finally and catch always have them to undo.
                BeginStableSaveSection("team_transition", transition.ExpectedPartition);
                bool targetMayBeApplied = false;
                DiplomacyManagedStateMemento before = CaptureManagedStateMemento();
                _transitionGuardPartition = new Dictionary<int, int>(transition.TargetPartition);
                PublishCombatProtectionSnapshot();
                try
                {
                    // A FormAlliance that has become pointless, or any failed precondition, is
                    // cancelled instead of applied.
                    string obsolete = ObsoleteFormAllianceReason(transition);
                    if (obsolete == null) obsolete = ValidateTransitionPrecondition(transition);
                    if (obsolete != null)
                    {
                        bool targetApplied = liveReplayComplete;
                        if (liveReplayComplete)
                        {
                            TeamTransactionResult restored = DiplomacyTeamTransaction.RestoreExpected(_teamPort, transition.ExpectedPartition);
                            if (!restored.Applied) throw new InvalidOperationException("obsolete alliance target could not be rolled back: " + restored.Failure);
                            // The flag is raised around the ownership update, so if that update
                            // throws the catch block restores the expected partition again.
                            targetMayBeApplied = true; RecordExpectedPartitionOwnership(transition.ExpectedPartition); targetMayBeApplied = false;
                            liveReplayComplete = false;
                        }
                        // The cancel path requires the expected partition to be live on readback
                        // before the change is dropped.
                        if (!LivePartitionMatches(transition.ExpectedPartition)) throw new InvalidOperationException("obsolete alliance rollback changed after readback");
                        CancelObsoleteTeamTransition(transition, obsolete, targetApplied);
                        return true;
                    }
                    // Skips the native apply when the target is already live from an earlier
                    // replay.
                    if (!liveReplayComplete)
                    {
                        if (!ApplyTeamPartition(transition.TargetPartition, executionLane + "_" + transition.Kind))
                            throw new InvalidOperationException("native team transaction was rejected");
                        targetMayBeApplied = true;
                    }
                    // Quarantine runs after the target is live and is followed by a readback, so
                    // the commit happens only if the partition held through quarantine.
                    int stoppedTribes = QuarantineAlliedTribes(transition.TargetPartition);
                    int deletedProjectiles = QuarantineAlliedProjectiles(transition.TargetPartition);
                    int clearedFires = QuarantineAlliedBuildingFires(transition.TargetPartition);
                    int clearedAiTargets = QuarantineAlliedAiTargets(transition.TargetPartition);
                    if (!LivePartitionMatches(transition.TargetPartition)) throw new InvalidOperationException("native team transaction readback changed during quarantine");
                    CommitTransitionState(transition);
                    _pendingTeamTransition = null; _pendingTransitionGeneration = 0; _pendingTransitionFingerprint = null;
                    // Moving the target into verification makes the game-over guard and the next
                    // frame check the committed result rather than the saved partition.
                    _transitionVerificationPartition = new Dictionary<int, int>(transition.TargetPartition);
                    _transitionVerificationStartedTick = ReadSimulationTick();
                    QueueNextExpiredUltimatum(transition.GameDay);
                    Log("team_transaction", "status=native_commit|kind=" + transition.Kind + "|journal_state=" + (liveReplayComplete ? "target_applied" : "expected")
                        + "|tribes_stopped=" + stoppedTribes.ToString(CultureInfo.InvariantCulture)
                        + "|projectiles_deleted=" + deletedProjectiles.ToString(CultureInfo.InvariantCulture)
                        + "|building_fires_cleared=" + clearedFires.ToString(CultureInfo.InvariantCulture)
                        + "|ai_targets_cleared=" + clearedAiTargets.ToString(CultureInfo.InvariantCulture)
                        + "|combat_events_blocked=" + _transitionBlockedCombatEvents.ToString(CultureInfo.InvariantCulture));
                    // Reset only after the count has been logged for this commit.
                    _transitionBlockedCombatEvents = 0;
                }
                catch (Exception exception)
                {
                    // Managed state is restored first, and its failure is recorded rather than
                    // thrown, so the native rollback still runs.
                    string restoreFailure = null, managedFailure = null;
                    try { RestoreManagedStateMemento(before); }
                    catch (Exception restoreException) { managedFailure = restoreException.GetType().Name + ":" + Safe(restoreException.Message); }
                    // The native partition is restored only when the target may be live, either
                    // applied here or already present at entry.
                    if (targetMayBeApplied || liveReplayComplete)
                    {
                        TeamTransactionResult rollback = DiplomacyTeamTransaction.RestoreExpected(_teamPort, transition.ExpectedPartition);
                        if (rollback.Applied) RebuildTeamOwnership(transition.ExpectedPartition);
                        else
                        {
                            restoreFailure = rollback.Failure;
                            // If the native restore fails, ownership records are patched from each
                            // live team read. Original teams are recorded for replays, and the
                            // assigned team is kept only when the live value equals the expected
                            // or target team.
                            foreach (KeyValuePair<int, int> expected in transition.ExpectedPartition)
                            {
                                if (liveReplayComplete && !_ownedOriginalTeams.ContainsKey(expected.Key)) _ownedOriginalTeams[expected.Key] = expected.Value;
                                int live; try { live = _teamPort.GetTeam(expected.Key); } catch (Exception readException) { restoreFailure += "; ownership_read=" + readException.GetType().Name; continue; }
                                int target = transition.TargetPartition[expected.Key];
                                if (live == expected.Value || live == target) _ownedAssignedTeams[expected.Key] = live;
                            }
                        }
                    }
                    // The wrapped exception carries the original cause plus any native and managed
                    // rollback failures.
                    throw new InvalidOperationException("diplomacy team transition failed"
                        + (restoreFailure == null ? string.Empty : "; rollback=" + restoreFailure)
                        + (managedFailure == null ? string.Empty : "; managed_rollback=" + managedFailure), exception);
                }
                finally
                {
                    // After a commit or cancel nothing is pending, so the guard is cleared. A
                    // change still pending keeps guarding its target partition.
                    _transitionGuardPartition = _pendingTeamTransition == null
                        ? null
                        : new Dictionary<int, int>(_pendingTeamTransition.TargetPartition);
                    EndStableSaveSection(); PublishCombatProtectionSnapshot();
                }
            }
            return true;
        }

        /// <summary>
        /// Applies only to FormAlliance with a known coalition and relation, neither of which is
        /// already allied; every other case returns null. It reports a defeated coalition first,
        /// then the rule that one hostile coalition must remain.
        /// </summary>
        private string ObsoleteFormAllianceReason(DiplomacyPendingTeamTransition transition)
        {
            if (transition == null || transition.Kind != DiplomacyTeamTransitionKind.FormAlliance) return null;
            CoalitionState coalition; RelationState relation;
            if (string.IsNullOrEmpty(transition.CoalitionId) || !_coalitions.TryGetValue(transition.CoalitionId, out coalition)
                || !_relations.TryGetValue(transition.CoalitionId, out relation) || relation.Allied || coalition.Allied) return null;
            if (!coalition.MemberPlayerIds.Any(IsAlivePlayer)) return "coalition_defeated";
            if (!CanJoinAlliance(transition.CoalitionId)) return "last_hostile_coalition";
            return null;
        }

        /// <summary>
        /// Clears the offer and any non-ultimatum demand, drops the pending change, and puts the
        /// expected partition under verification so the game-over guard still has a partition. It
        /// then shows the message matching the reason.
        /// </summary>
        private void CancelObsoleteFormAlliance(DiplomacyPendingTeamTransition transition, string reason, bool targetWasApplied)
        {
            RelationState relation = _relations[transition.CoalitionId];
            relation.PendingOffer = false; relation.PendingOfferIssuedDay = -1;
            // Ultimatum demands are kept; only ordinary demands are dropped.
            if (relation.Demand != null && !relation.Demand.IsUltimatum) relation.Demand = null;
            _pendingTeamTransition = null; _pendingTransitionGeneration = 0; _pendingTransitionFingerprint = null;
            _transitionVerificationPartition = new Dictionary<int, int>(transition.ExpectedPartition);
            _transitionVerificationStartedTick = ReadSimulationTick();
            CancelBlockedEnemyDemands();
            ShowMessage(string.Equals(reason, "coalition_defeated", StringComparison.Ordinal)
                ? Text("Bündnis nicht möglich: Die Koalition wurde besiegt.", "Alliance unavailable: the coalition was defeated.")
                : Text("Bündnis nicht möglich: Ein feindlicher KI-Verbund muss verbleiben.", "Alliance unavailable: one hostile AI coalition must remain."));
            Log("team_transaction", "status=cancelled|kind=FormAlliance|reason=" + reason + "|target_was_applied=" + BoolText(targetWasApplied) + "|partition=" + PartitionText(transition.ExpectedPartition));
        }
    }
}
