/*
 * Activates and runs the diplomacy feature of a game mod, and tears it down again. Apply claims a
 * static single-owner slot, patches four methods of the native allies panel with Harmony,
 * registers a save-data handler, subscribes to map-loader events and hooks the simulation tick;
 * any failure rolls all of this back and rethrows. Tick runs once per managed frame under _gate:
 * it handles deferred work, starts a scheduled map session, then runs an ordered chain of
 * maintenance steps. The static patch methods fetch the owner under OwnerGate and forward to
 * instance handlers, which either disable the map or degrade the UI on failure. Map and save loads
 * open a new epoch and schedule the bootstrap that Tick later runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using R3;
using SHC_DESE_Loader;
using SHCDESE.API;
using SHCDESE.API.Components.SaveData;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.MapLoader;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Each patch and registration sets its own flag right after it succeeds, so the catch
        /// arm's RollbackOwned undoes only what was actually installed, in reverse order.
        /// </summary>
        public void Apply()
        {
            NoteLane(LaneLifecycle);
            // Apply is valid only once per prepared instance: an unprepared instance or a second
            // call throws before anything is touched.
            if (!_prepared || _applied) throw new InvalidOperationException("Diplomacy must be prepared exactly once before apply");
            // _activeOwner is the static slot that every static Harmony patch method reads. A
            // different instance is refused; the same instance may claim it again.
            lock (OwnerGate)
            {
                if (_activeOwner != null && !ReferenceEquals(_activeOwner, this))
                {
                    throw new InvalidOperationException("Another diplomacy feature already owns the HUD hook");
                }
                _activeOwner = this;
            }
            try
            {
                // These name lookups must match the private static patch methods further down in
                // this class.
                MethodInfo prefix = typeof(DiplomacyFeature).GetMethod("AlliesButtonPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo postfix = typeof(DiplomacyFeature).GetMethod("AlliesButtonPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo rosterPrefix = typeof(DiplomacyFeature).GetMethod("AlliesGetAllyListPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo updatePostfix = typeof(DiplomacyFeature).GetMethod("AlliesUpdatePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo rolloverPrefix = typeof(DiplomacyFeature).GetMethod("AlliesRolloverPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                // The button target receives both a prefix and a postfix. Each of the other three
                // targets receives one patch.
                _harmony.Patch(_getAllyListTarget, prefix: new HarmonyMethod(rosterPrefix));
                _rosterPatchApplied = true;
                _harmony.Patch(_updateAlliesTarget, postfix: new HarmonyMethod(updatePostfix));
                _updatePatchApplied = true;
                _harmony.Patch(_buttonTarget, new HarmonyMethod(prefix), new HarmonyMethod(postfix));
                _buttonPatchApplied = true;
                _harmony.Patch(_rolloverTarget, prefix: new HarmonyMethod(rolloverPrefix));
                _rolloverPatchApplied = true;
                // A false return is treated as the identifier already being taken. The registered
                // flag is set only after success, so a rollback never unregisters a handler this
                // instance did not add.
                if (!ModSaveDataAPI.Instance.RegisterModDataHandler("StrongholdEuropeDE.Diplomacy.v2", SaveData, LoadData, null))
                {
                    throw new InvalidOperationException("diplomacy save-data identifier is already registered");
                }
                _saveHandlerRegistered = true;
                RegisterV2LegacySaveImport();
                // The subscriptions are kept in fields so RollbackOwned can dispose them in
                // reverse order.
                _mapStartSubscription = MapLoaderR3EventHooks.OnStartMap.Observable.Subscribe(OnStartMap);
                _mapLoadSubscription = MapLoaderR3EventHooks.OnLoadMap.Observable.Subscribe(OnLoadMap);
                _saveLoadSubscription = MapLoaderR3EventHooks.OnLoadSave.Observable.Subscribe(OnLoadSave);
                _mapUnloadSubscription = MapLoaderR3EventHooks.OnUnloadMap.Observable.Subscribe(OnUnloadMap);
                string inventoryFailure;
                // The resolver's failure text becomes the exception message, and the catch arm
                // then rolls back everything installed so far.
                if (!TryResolveNativeInventoryMonitor(out inventoryFailure))
                {
                    throw new InvalidOperationException(inventoryFailure);
                }
                WarmUpNativeManagers();
                ApplyCombatSafety();
                // The simulation tick is hooked last, just before _applied. RollbackOwned removes
                // it first.
                GameTimeManagerAPI.Instance.OnTick += OnSimulationTick;
                _applied = true;
                Log("activation", "status=active|canary=" + BoolText(GeneratedDiplomacyContract.IsolatedCanary));
            }
            catch
            {
                // RollbackOwned may deliberately keep the hooks when cleanup cannot be proven, but
                // the original exception is rethrown in either case.
                RollbackOwned();
                throw;
            }
        }

        /// <summary>
        /// _featureTicks counts every call, including frames that return early. The bootstrap delay
        /// and the same-frame save payload check in OnLoadSave both compare against it.
        /// </summary>
        public void Tick()
        {
            lock (_gate)
            {
                _featureTicks = _featureTicks + 1L;
                // A map boundary that the battle gate had to defer must not
                // leave the old team's vanilla alliance portraits bound to capture.
                if (_deferredPortraitRestore && CanPresentDiplomacyUi)
                {
                    // The flag is cleared before the attempt, so a restore that keeps failing is
                    // logged once instead of on every frame.
                    _deferredPortraitRestore = false;
                    try { RestoreVanillaPortraitLayout(CurrentAlliesPanel()); }
                    catch (Exception ex) { Log("ui", "status=portrait_restore_failed|reason=" + ex.GetType().Name); }
                }
                // The Continue quit is deferred out of its own button callback
                // (its DestroyMap cycle invalidates the calling overlay). The saved session
                // resumes on the next managed frame or harmlessly at the main menu.
                if (_deferredDisableStage != null)
                {
                    // A deferred disable applies only in the epoch that requested it. Once a new
                    // map epoch has begun, the request is dropped without running.
                    if (_deferredDisableEpoch == _mapEpoch)
                    {
                        DisableMap(_deferredDisableStage, _deferredDisableException, _deferredDisableExpectedTeardown);
                    }
                    else
                    {
                        _deferredDisableStage = null;
                        _deferredDisableException = null;
                    }
                    // If the stage is still set after that call, the rest of this frame is skipped
                    // and the deferral is checked again on the next tick.
                    if (_deferredDisableStage != null) return;
                }
                if (_saveFailurePending != null)
                {
                    // Save serialization ran where the failure is not game-fatal (say, the
                    // battle-frame relationship writer). Surface it as an ordinary incident
                    // on a managed frame: the save already carries its explicit inactive
                    // marker; an honest message beats a fatal quit afterwards.
                    Exception saveFailure = _saveFailurePending;
                    // The pending failure is cleared before DisableMap, so one save failure
                    // produces exactly one disable and one message.
                    _saveFailurePending = null;
                    DisableMap("save_serialize", saveFailure, false);
                    try
                    {
                        // Text chooses between the German and English strings. Exceptions from the
                        // dialog are swallowed so the frame continues.
                        ShowOkMessageNative(Text("Diplomatie", "Diplomacy"), null, Text(
                            "Die Diplomatie konnte nicht sicher gespeichert werden und wurde f\u00fcr diese Partie abgeschaltet. Der Spielstand enth\u00e4lt einen ausdr\u00fccklichen Inaktiv-Vermerk.",
                            "Diplomacy could not be saved safely and has been disabled for this match. The save contains an explicit inactive marker."));
                    }
                    catch { }
                }
                if (_mapBootstrapPending)
                {
                    // The bootstrap waits at least one Tick after scheduling. Scheduled at
                    // _featureTicks 40, the limit is 41, so the earliest start is the next call,
                    // which raises the count to 41. If the runtime is not yet ready, the check
                    // simply repeats each frame.
                    if (_featureTicks < _mapBootstrapNotBeforeTick || !IsPlayableMapRuntimeReady())
                    {
                        return;
                    }
                    BeginMapSession(_mapBootstrapTrigger ?? "lifecycle");
                }
                // Without an active, enabled session, none of the maintenance steps run.
                if (!_mapActive || _mapDisabled) return;
                try
                {
                    LogLaneIdentityOnce();
                    // Human war intents are pumped here and again after ally orders, so intents
                    // queued by those orders are picked up in the same frame.
                    PumpV2HumanWarIntents(true);
                    // Each GateStep below measures the time since the previous mark, which makes
                    // every label the cost of the steps just before it.
                    GateStepBegin();
                    // Package compensation is the first managed maintenance item.
                    // Startup re-arms the unproven probe before the next transfer can run.
                    if (_inventoryRestorePending)
                    {
                        if (_nativeTransferProbe != null) ReconcileSavedTransferProbe();
                        if (_pendingPackage != null) RestoreV2PendingPackage(_pendingPackage);
                        // The restore flag clears only when both the probe and the package are
                        // gone. Until then every frame returns here, and no later step such as a
                        // new transfer can run.
                        if (_nativeTransferProbe == null && _pendingPackage == null) _inventoryRestorePending = false;
                        if (_inventoryRestorePending) return;
                    }
                    // A false result stops the frame while a team transition is still being
                    // processed.
                    if (!ProcessTeamTransitionFrame()) return;
                    GateStep("team_transition");
                    PollNativeDay();
                    GateStep("day");
                    RetryV2PackageRecovery();
                    FlushV2DeferredNotice();
                    GateStep("deferred_notice");
                    PumpV2AllyOrders();
                    PumpV2HumanWarIntents(true);
                    TickV2CastleBoundaries();
                    EvaluateV2MilitaryIncursions();
                    RetryV2AgreementSafety();
                    GateStep("incursions");
                    TickV2Probe();
                    GateStep("probe");
                    // An outstanding native transfer probe is verified on every frame that reaches
                    // this point, as well as in the ConfirmGoods postfix.
                    if (_nativeTransferProbe != null) VerifyNativeTransferProbe();
                    RetryPendingPackageRollback();
                    NormalizeV2VassalDemands();
                    PumpPendingGoodsCommand();
                    PumpV2SubmissionAssessments();
                    PumpV2FealtyCommand();
                    PumpV2VassalActions();
                    PumpV2VassalGoodsRequests();
                    PumpV2GoodsRequests();
                    PumpPendingRelationshipDecisions();
                    PumpV2TributeReassessments();
                    PumpDiplomacyDialogs();
                }
                catch (Exception exception)
                {
                    // Any exception from the maintenance chain disables the current map with stage
                    // runtime_frame while _gate is still held.
                    DisableMap("runtime_frame", exception, false);
                }
                finally
                {
                    // The snapshot is published after the early returns inside the try as well. It
                    // is not published after the returns that come before the try.
                    PublishCombatProtectionSnapshot();
                }
            }
        }

        // Touch every game manager once at a cold point before the first
        // map session needs it.
        private void WarmUpNativeManagers()
        {
            // The names only choose a switch case, and "time" falls to the default. A manager
            // counts as warmed when it is non-null, and a throwing manager is logged while the
            // loop goes on. For example, one failure is reported as 6/7.
            string[] names = new string[] { "players", "units", "buildings", "tribes", "tiles", "projectiles", "time" };
            object[] touched = new object[names.Length];
            int warmed = 0;
            for (int index = 0; index < names.Length; index++)
            {
                try
                {
                    switch (names[index])
                    {
                        case "players": touched[index] = GamePlayerManagerAPI.Instance; break;
                        case "units": touched[index] = GameUnitManagerAPI.Instance; break;
                        case "buildings": touched[index] = GameBuildingManagerAPI.Instance; break;
                        case "tribes": touched[index] = GameTribeManagerAPI.Instance; break;
                        case "tiles": touched[index] = GameTileManagerAPI.Instance; break;
                        case "projectiles": touched[index] = GameProjectileManagerAPI.Instance; break;
                        default: touched[index] = GameTimeManagerAPI.Instance; break;
                    }
                    if (touched[index] != null) warmed++;
                }
                catch (Exception exception)
                {
                    Log("warmup", "status=failed|manager=" + Safe(names[index]) + "|reason=" + Safe(exception.GetType().Name));
                }
            }
            Log("warmup", "status=done|managers=" + warmed.ToString(CultureInfo.InvariantCulture) + "/" + names.Length.ToString(CultureInfo.InvariantCulture));
        }

        // Lane-gate diagnostics. The first step that sets a new worst time
        // above five milliseconds is logged once.
        private void GateStepBegin()
        {
            // The stopwatch starts lazily on the first gated frame and is never reset, so the
            // start mark is an offset into its running total.
            if (!_gateWatch.IsRunning) _gateWatch.Start();
            _gateStepStartTicks = _gateWatch.ElapsedTicks;
        }

        private void GateStep(string step)
        {
            long now = _gateWatch.ElapsedTicks;
            // Stopwatch ticks are converted to milliseconds, so 30000 ticks at a Frequency of
            // 10,000,000 give 3.0 ms.
            double ms = (now - _gateStepStartTicks) * 1000.0 / Stopwatch.Frequency;
            _gateStepStartTicks = now;
            // Only a new worst time is recorded. The over-wait line is written for the first such
            // step only, while later worst values still feed the combat_guard log.
            if (ms <= _gateWorstMilliseconds) return;
            _gateWorstMilliseconds = ms;
            _gateWorstStep = step;
            if (ms > CombatGateWaitMilliseconds && !_gateWorstLogged)
            {
                _gateWorstLogged = true;
                Log("gate_hold", "status=over_wait|step=" + Safe(step) + "|ms=" + ms.ToString("F1", CultureInfo.InvariantCulture) + "|wait_ms=" + CombatGateWaitMilliseconds.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The frame thread id is refreshed on every call. Stack alignment and the native thread id
        /// are captured once, with a negative _frameStackAlign marking them as not yet taken.
        /// </summary>
        private void LogLaneIdentityOnce()
        {
            NoteLane(LaneFrame);
            ReportLaneMap();
            _frameThreadId = Environment.CurrentManagedThreadId;
            if (_frameStackAlign < 0)
            {
                _frameStackAlign = StackAlignment();
                _frameNativeThreadId = GetCurrentThreadId();
                _nativeThreadIdWarm = true;
            }
            // The simulation lane is reported once, as soon as its thread id has been recorded as
            // non-zero, together with a comparison against the frame thread.
            if (!_laneSimulationLogged && _simulationThreadId != 0)
            {
                _laneSimulationLogged = true;
                Log("lane_identity", "lane=simulation_tick|thread=" + _simulationThreadId.ToString(CultureInfo.InvariantCulture) +
                    "|stack_align=" + _simulationStackAlign.ToString(CultureInfo.InvariantCulture) + "|frame_thread=" + _frameThreadId.ToString(CultureInfo.InvariantCulture) +
                    "|frame_stack_align=" + _frameStackAlign.ToString(CultureInfo.InvariantCulture) +
                    "|native_thread=" + _simulationNativeThreadId.ToString(CultureInfo.InvariantCulture) + "|frame_native_thread=" + _frameNativeThreadId.ToString(CultureInfo.InvariantCulture) +
                    "|same_thread=" + BoolText(_simulationThreadId == _frameThreadId));
            }
            // The combat counters are read with Volatile.Read so this frame sees their latest
            // published values.
            int skips = Volatile.Read(ref _combatGateSkips);
            int blocks = Volatile.Read(ref _combatSnapshotBlocks);
            int faults = Volatile.Read(ref _combatSnapshotFaults);
            if (skips != _combatGateSkipsLogged || blocks != _combatSnapshotBlocksLogged || faults != _combatSnapshotFaultsLogged)
            {
                // Log the skip growth at most once per five
                // seconds on the frequent map lane instead of every frame.
                if (_gateWatch.ElapsedMilliseconds - _combatGateSkipLogAt >= 5000L)
                {
                    _combatGateSkipLogAt = _gateWatch.ElapsedMilliseconds;
                    _combatGateSkipsLogged = skips;
                    _combatSnapshotBlocksLogged = blocks;
                    _combatSnapshotFaultsLogged = faults;
                    Log("combat_guard", "status=gate_skipped|count=" + skips.ToString(CultureInfo.InvariantCulture) +
                        "|snapshot_blocks=" + blocks.ToString(CultureInfo.InvariantCulture) +
                        "|snapshot_faults=" + faults.ToString(CultureInfo.InvariantCulture) +
                        "|worst_step=" + Safe(_gateWorstStep ?? "none") + "|worst_ms=" + _gateWorstMilliseconds.ToString("F1", CultureInfo.InvariantCulture));
                }
            }
            // The detour lane is reported once, after NoteDetourLane has recorded a non-zero
            // thread id.
            if (!_laneDetourLogged && _detourThreadId != 0)
            {
                _laneDetourLogged = true;
                Log("lane_identity", "lane=combat_detour|thread=" + _detourThreadId.ToString(CultureInfo.InvariantCulture) +
                    "|stack_align=" + _detourStackAlign.ToString(CultureInfo.InvariantCulture) + "|frame_stack_align=" + _frameStackAlign.ToString(CultureInfo.InvariantCulture) +
                    "|source=" + Safe(_detourLaneName) + "|native_thread=" + _detourNativeThreadId.ToString(CultureInfo.InvariantCulture) +
                    "|frame_native_thread=" + _frameNativeThreadId.ToString(CultureInfo.InvariantCulture) + "|same_thread=" + BoolText(_detourThreadId == _frameThreadId));
            }
        }

        /// <summary>
        /// Only the first caller is recorded. The thread id, the field LogLaneIdentityOnce tests,
        /// is assigned last, after the other detour fields have been filled.
        /// </summary>
        private void NoteDetourLane(string lane)
        {
            if (_detourThreadId != 0) return;
            _detourStackAlign = StackAlignment();
            _detourLaneName = lane;
            _detourNativeThreadId = SafeNativeThreadId();
            _detourThreadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Rollback has two phases. Under _gate, any live session state is disabled and the code
        /// decides whether cleanup is proven. Only a proven rollback goes on to remove hooks,
        /// outside the lock and in reverse order of Apply. An unproven rollback keeps every hook
        /// and the owner slot.
        /// </summary>
        public void RollbackOwned()
        {
            NoteLane(LaneLifecycle);
            bool proven;
            lock (_gate)
            {
                // Normal disable already proved cleanup. The catch arm must repeat a matching
                // generation/alliance/goods rollback before the hooks disappear, while a fence
                // that cannot be proven keeps them installed rather than discarding ownership.
                if (_mapActive || _nativeTransferProbe != null || _pendingPackage != null || _ownedAssignedTeams.Count > 0 || _disabledTeamRecoveryPending)
                {
                    DisableMap("feature_rollback", new InvalidOperationException("runtime requested diplomacy rollback"), false);
                }
            
            
                // A mixed native ownership or alliance-membership state means the rollback was
                // already retained deliberately. Keep the command hooks too, instead of removing the
                // only remaining public vanilla route back to the owner.
                proven = !_rollbackGuardActive && _nativeTransferProbe == null && _pendingPackage == null && !_disabledTeamRecoveryPending;
                if (proven)
                {
                    // A new session generation sets the cleared state apart from the session that
                    // was just torn down.
                    _sessionGeneration = _sessionGeneration + 1;
                    _mapActive = false;
                    _mapBootstrapPending = false;
                    _mapBootstrapTrigger = null;
                    _pendingGoodsTarget = 0;
                    _ownedAssignedTeams.Clear();
                    _ownedOriginalTeams.Clear();
                    ClearMapState();
                }
                else
                {
                    _error("SEDE_RUNTIME_V2|lane=diplomacy_v2|event=fail_closed|status=hooks_retained|reason=rollback_unproven|seq=" + Interlocked.Increment(ref _logSequence).ToString(CultureInfo.InvariantCulture));
                }
            }
            // An unproven rollback returns here, and the fail_closed line above is the only trace
            // it leaves.
            if (!proven) return;
            // The simulation tick is unhooked first, so no tick can run against state that is half
            // torn down.
            GameTimeManagerAPI.Instance.OnTick -= OnSimulationTick;
            RollbackCombatSafety();
            Dispose(ref _mapUnloadSubscription);
            Dispose(ref _saveLoadSubscription);
            Dispose(ref _mapLoadSubscription);
            Dispose(ref _mapStartSubscription);
            UnregisterV2LegacySaveImport();
            if (_saveHandlerRegistered)
            {
                _saveHandlerRegistered = false;
                ModSaveDataAPI.Instance.UnregisterModDataHandler("StrongholdEuropeDE.Diplomacy.v2");
            }
            // Each flag is cleared before its unpatch, so a repeated rollback does nothing. Only
            // patches under this instance's Harmony id are removed.
            if (_buttonPatchApplied && _buttonTarget != null) { _buttonPatchApplied = false; _harmony.Unpatch(_buttonTarget, HarmonyPatchType.Prefix, _harmony.Id); _harmony.Unpatch(_buttonTarget, HarmonyPatchType.Postfix, _harmony.Id); }
            if (_rolloverPatchApplied && _rolloverTarget != null) { _rolloverPatchApplied = false; _harmony.Unpatch(_rolloverTarget, HarmonyPatchType.Prefix, _harmony.Id); }
            if (_updatePatchApplied && _updateAlliesTarget != null) { _updatePatchApplied = false; _harmony.Unpatch(_updateAlliesTarget, HarmonyPatchType.Postfix, _harmony.Id); }
            if (_rosterPatchApplied && _getAllyListTarget != null) { _rosterPatchApplied = false; _harmony.Unpatch(_getAllyListTarget, HarmonyPatchType.Prefix, _harmony.Id); }
            lock (OwnerGate)
            {
                // The slot is released only if it still names this instance.
                if (ReferenceEquals(_activeOwner, this)) _activeOwner = null;
            }
            // _prepared is left unchanged, so after a proven rollback the Apply precondition holds
            // again.
            _applied = false;
        }

        internal bool RequiresFailClosedHooks
        {
            get
            {
                // These are the same four conditions that make RollbackOwned unproven, so a true
                // value means a rollback would keep the hooks installed.
                lock (_gate) return _rollbackGuardActive || _nativeTransferProbe != null || _pendingPackage != null || _disabledTeamRecoveryPending;
            }
        }

        /// <summary>
        /// In Harmony a prefix that returns false skips the original method. __instance and
        /// lordData are bound by name by Harmony. With no owner the native roster runs, and a
        /// roster failure disables the map and skips the native list as well.
        /// </summary>
        private static bool AlliesGetAllyListPrefix(object __instance, int[,] lordData)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) owner = _activeOwner;
            if (owner == null) return true;
            bool skip;
            try
            {
                owner.NoteLane(LaneUiPanel);
                skip = owner.PopulateCombinedRoster(__instance, lordData);
            }
            catch (Exception exception)
            {
                owner.DisableMap("ui_roster", exception, false);
                skip = true;
            }
            return !skip;
        }

        /// <summary>
        /// A refresh failure only degrades the UI and leaves the map running, unlike roster and
        /// command failures.
        /// </summary>
        private static void AlliesUpdatePostfix(object __instance)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) owner = _activeOwner;
            if (owner == null) return;
            try
            {
                owner.RefreshVanillaDiplomacyUi(__instance);
            }
            catch (Exception exception)
            {
                owner.DegradeUiRefresh("ui_refresh", __instance, exception);
            }
        }

        /// <summary>
        /// Hiding the panel and notifying the fallback happen on every call, each with its own
        /// errors swallowed. The warning is logged only once per instance, because nothing here
        /// resets the flag. The panel is null when this is called from the rollover path.
        /// </summary>
        private void DegradeUiRefresh(string stage, object panel, Exception exception)
        {
            lock (_gate)
            {
                try { HideV2DetailPanel(panel); } catch { }
                try { NotifyV2UiFallback(); } catch { }
                if (_uiRefreshDegradedLogged) return;
                _uiRefreshDegradedLogged = true;
                try
                {
                    _warning("SEDE_RUNTIME_V2|lane=diplomacy_v2|event=ui_integration|status=refresh_degraded|stage=" + Safe(stage) +
                        "|reason=" + Safe(exception == null ? "Unknown:unspecified" : exception.GetType().Name + ":" + exception.Message) + "|seq=" + Interlocked.Increment(ref _logSequence).ToString(CultureInfo.InvariantCulture));
                }
                catch { }
            }
        }

        /// <summary>
        /// When HandleRollover reports it handled the event, the native rollover is skipped. A
        /// failure degrades the UI and also skips the native rollover.
        /// </summary>
        private static bool AlliesRolloverPrefix(object sender)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) owner = _activeOwner;
            if (owner == null) return true;
            bool skip;
            try { skip = owner.HandleRollover(sender); }
            catch (Exception exception)
            {
                owner.DegradeUiRefresh("ui_rollover", null, exception);
                skip = true;
            }
            return !skip;
        }

        /// <summary>
        /// HandleButton returns true for commands it fully handled, which suppresses the native
        /// command. A failure disables the map and suppresses the native command too.
        /// </summary>
        private static bool AlliesButtonPrefix(object __instance, string param)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) owner = _activeOwner;
            if (owner == null) return true;
            try { return !owner.HandleButton(__instance, param); }
            catch (Exception exception)
            {
                owner.DisableMap("ui_command", exception, false);
                return false;
            }
            finally
            {
                // The combat snapshot is republished after every button, including those passed on
                // to the game. Taking _gate again here is allowed because the lock is reentrant
                // and the earlier lock has already been released.
                lock (owner._gate)
                {
                    owner.PublishCombatProtectionSnapshot();
                }
            }
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original, so every ConfirmGoods
        /// leads to this check on an allied native transfer probe.
        /// </summary>
        private static void AlliesButtonPostfix(string param)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) owner = _activeOwner;
            if (owner == null || param != "ConfirmGoods") return;
            try
            {
                owner.NoteLane(LaneUiPanel);
                lock (owner._gate)
                {
                    if (owner._nativeTransferProbe != null && owner._nativeTransferProbe.AlliedNativeTransfer && !owner._mapDisabled) owner.VerifyNativeTransferProbe();
                }
            }
            catch (Exception exception)
            {
                owner.DisableMap("transfer_postfix", exception, false);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: goods ledger, inactive guard, ConfirmGoods, Back/Exit,
        /// slot selection, alliance UI, then per-player actions. Returning true suppresses the
        /// native command, and false lets it run.
        /// </summary>
        private bool HandleButton(object panel, string param)
        {
            NoteLane(LaneUiPanel);
            lock (_gate)
            {
                // The one V2 goods ledger owns the shared request dialog. It handles
                // its increment buttons and Confirm before old TransferVM/alliance branches.
                bool goodsCommandHandled;
                // When the V2 ledger claims the command, its out value alone decides whether the
                // native command is suppressed.
                if (TryHandleV2GoodsRequestCommand(panel, param, out goodsCommandHandled)) return goodsCommandHandled;
                // With no active session, a disabled map or an empty parameter, every command goes
                // to the game unchanged.
                if (!_mapActive || _mapDisabled || string.IsNullOrEmpty(param)) return false;
                // A pending target is set by an allied Send further down. If a command is already
                // pending it is shown again instead of a second one being queued. Otherwise the
                // resource and amount are read from the panel's fields by reflection.
                if (param == "ConfirmGoods" && _pendingGoodsTarget > 0)
                {
                    if (HasPendingGoodsCommand)
                    {
                        PresentPendingGoodsCommand();
                        return true;
                    }
                    int resource = (int)_selectedGoodsField.GetValue(panel);
                    int amount = (int)_selectedGoodsAmountField.GetValue(panel);
                    QueueGoodsCommand(panel, _pendingGoodsTarget, resource, amount, null);
                    return true;
                }
                // This runs only when no allied Send is pending. It is refused unless no command
                // is pending, the request-goods view is visible and the selected player is a valid
                // ally. If it passes, no later branch matches, so the final check returns false
                // and the game sends.
                if (param == "ConfirmGoods")
                {
                    // A reopened native goods dialog is authority to SEND, not to alter a
                    // bridge-demanded package. V2 demands are accepted with their true ledger.
                    int confirmTarget = SelectedPlayer(panel);
                    if (HasPendingGoodsCommand || CrusaderDE.MainViewModel.Instance == null ||
                        !CrusaderDE.MainViewModel.Instance.Allies_RequestGoodsViewVis || confirmTarget <= 0 ||
                        !IsCoalitionAllied(confirmTarget))
                    {
                        Log("transfer", "status=rejected|reason=stale_send_confirm");
                        return true;
                    }
                }
                // Back during a pending allied send cancels it and still lets the native Back run.
                if (param == "Back" && _pendingGoodsTarget > 0)
                {
                    CancelPendingGoodsCommand("back");
                    _pendingGoodsTarget = 0;
                    return false;
                }
                // Back without a pending target, or Exit, cancels any goods command and then
                // continues through the remaining checks.
                if (param == "Back" || param == "Exit")
                {
                    CancelPendingGoodsCommand(param == "Back" ? "back" : "exit");
                    _pendingGoodsTarget = 0;
                }
                int selected;
                // NumberStyles.None accepts plain digits only, so "3" selects slot 3 while "-1"
                // and " 3" do not parse. An index past the visible list leaves the selection
                // unchanged, but the native command still runs.
                if (int.TryParse(param, NumberStyles.None, CultureInfo.InvariantCulture, out selected) && selected >= 0 && selected <= 5)
                {
                    CancelPendingGoodsCommand("target_selection");
                    if (selected < _visiblePlayers.Count) { _selectedVisibleIndex = selected; _v2OverviewVisible = false; }
                    return false;
                }
                // The seventh slot is handled entirely by the mod. It sets the panel's
                // current-ally field to 6 and invokes the update target directly. With six or
                // fewer visible players nothing changes, but the command is still suppressed.
                if (param == "Diplomacy:Select:6")
                {
                    CancelPendingGoodsCommand("target_selection");
                    if (_visiblePlayers.Count > 6)
                    {
                        _selectedVisibleIndex = 6; _v2OverviewVisible = false; _currentAllyField.SetValue(panel, 6);
                        _updateAlliesTarget.Invoke(panel, null);
                    }
                    return true;
                }
                // Every branch below treats a player value above zero as a selected player.
                int player = SelectedPlayer(panel);
                // Vassal acceptance is modal and owns NO/YES. Suppress the hidden
                // native alliance buttons so a no answer cannot request alliance with the lord.
                if (TryHandleV2AllianceUiCommand(panel, param)) return true;
                // While the alliance overview is shown, all per-player actions are suppressed.
                if (_v2OverviewVisible && (param == "Request" || param == "Send" || param == "Orders" ||
                    param == "Diplomacy:Fealty" || param == "Diplomacy:Break" || param == "Diplomacy:DeclineDemand")) return true;
                if (param == "Diplomacy:Fealty" && player > 0) { V2HandleFealtyAction(player); RefreshVanillaDiplomacyUi(panel); return true; }
                if (param == "Diplomacy:DeclineDemand" && player > 0) { V2HandleDeclineDemandForPlayer(player); RefreshVanillaDiplomacyUi(panel); return true; }
                // A pending coalition demand takes precedence and is queued with zero resource and
                // amount plus the demand itself. An ally gets the V2 request flow. Anyone else
                // falls through to the alliance request below.
                if (param == "Request" && player > 0)
                {
                    string coalition;
                    RelationState relation;
                    // Demand labels own the adjacent action; Confirm never depends
                    // on which rollover text arrived last and native resources never mutate.
                    if (_playerCoalition.TryGetValue(player, out coalition) && _relations.TryGetValue(coalition, out relation) && relation.Demand != null)
                    {
                        QueueGoodsCommand(panel, player, 0, 0, relation.Demand);
                        RefreshVanillaDiplomacyUi(panel);
                        return true;
                    }
                    if (IsCoalitionAllied(player))
                    {
                        BeginV2GoodsRequest(panel, player, false);
                        return true;
                    }
                }
                if (param == "Send" && player > 0)
                {
                    // For an ally the native goods dialog opens, and its ConfirmGoods is later
                    // captured by the pending-target branch above. A non-ally gets the mod's own
                    // selection, and the native command is suppressed.
                    if (IsCoalitionAllied(player)) { _pendingGoodsTarget = player; return false; }
                    BeginGoodsSelection(panel, player);
                    return true;
                }
                if (param == "Request" && player > 0 && !IsCoalitionAllied(player))
                {
                    RequestAlliance(player);
                    RefreshVanillaDiplomacyUi(panel);
                    return true;
                }
                // Orders to allies are passed to the game, while orders to non-allies are
                // swallowed.
                if (param == "Orders" && player > 0 && !IsCoalitionAllied(player)) return true;
                if (param == "Diplomacy:Overview" || param == "Diplomacy:Details")
                {
                    if (param == "Diplomacy:Overview") V2OpenAllianceOverview(panel, player);
                    else _v2OverviewVisible = false;
                    RefreshVanillaDiplomacyUi(panel);
                    return true;
                }
                if (param == "Diplomacy:Break")
                {
                    // With no selected player, Break is swallowed without any action.
                    if (player > 0 && IsCoalitionAllied(player)) ConfirmPlayerBreakOne(player);
                    else if (player > 0) ConfirmV2BreakAgreement(player);
                    return true;
                }
                // Any leftover custom "Diplomacy:" command is suppressed, so the game never
                // receives one. Every other parameter goes to the game.
                return param.StartsWith("Diplomacy:", StringComparison.Ordinal);
            }
        }


        private void OnLoadMap(MapLoadEventArgs e)
        {
            NoteLane(LaneMapLoader);
            // Only the Before phase of a map load opens an epoch. Marking it as opened by the map
            // load stops a save load in the same cycle from opening a second one.
            if (e == null || e.Phase != EventHookPhase.Before) return;
            lock (_gate)
            {
                BeginNativeMapEpoch("map_load");
                _epochOpenedByMapLoad = true;
            }
            ScheduleMapBootstrap("map_load");
        }

        private void OnLoadSave(LoadSaveGameEventArgs e)
        {
            NoteLane(LaneMapLoader);
            if (e == null || e.Phase != EventHookPhase.Before) return;
            lock (_gate)
            {
                // Goods requests are reset on every Before-phase save load, whoever opens the
                // epoch.
                ResetV2GoodsRequests();
                // A bootstrap already scheduled in the current epoch with no active map counts as
                // that load's epoch, so no second epoch is opened.
                bool alreadyOpenedForScheduledBoot = _mapBootstrapPending && _mapBootstrapEpoch == _mapEpoch && !_mapActive;
                if (!_epochOpenedByMapLoad && !alreadyOpenedForScheduledBoot)
                {
                    BeginNativeMapEpoch("save_load");
                    _epochOpenedByMapLoad = true;
                }
                // A Save payload that was staged on the same game frame as this
                // very Load is consumed by that Load handler below; discarding it
                // here would erase the exact new-map envelope
                // the restore gate compares against. Older stale payloads are
                // discarded as before.
                if (_pendingSavePayload != null && _pendingSaveEpoch != _mapEpoch)
                {
                    // For example, a payload staged at feature tick 120 with this Load also at
                    // tick 120 is moved into the new epoch. One staged at tick 118 is discarded.
                    if (_pendingSaveStagedFeatureTick == _featureTicks)
                    {
                        _pendingSaveEpoch = _mapEpoch;
                    }
                    else
                    {
                        _pendingSavePayload = null;
                        _pendingSaveEpoch = -1L;
                        _pendingSaveStagedFeatureTick = -1L;
                        Log("saving", "status=stale_payload_discarded|trigger=save_load_epoch");
                    }
                }
                ReconcileV2LegacySaveEpoch();
            }
            try
            {
                // Resumed sessions stay paused until a human observes a safe
                // state and resumes play.
                if (IsPlayableMapRuntimeReady()) PauseRestoredSession();
            }
            catch (Exception exception)
            {
                DisableMap("save_load_pause", exception, false);
                return;
            }
            ScheduleMapBootstrap("save_load");
        }

        /// <summary>
        /// Tick later consumes the trigger and epoch recorded here. A second call before that only
        /// overwrites them with the newer values.
        /// </summary>
        private void ScheduleMapBootstrap(string trigger)
        {
            lock (_gate)
            {
                // A latched map failure must survive ordinary lifecycle churn. The only
                // fresh-epoch path that may clear it is the attested restore-map prepare hook.
                if (_mapFailureLatched)
                {
                    Log("activation", "status=bootstrap_ignored|reason=failure_latched|trigger=" + Safe(trigger));
                    return;
                }
                _mapBootstrapPending = true;
                _mapBootstrapTrigger = trigger;
                _mapBootstrapEpoch = _mapEpoch;
                // Scheduled when _featureTicks is 40, the bootstrap may start once Tick has
                // counted to 41, that is, no earlier than the next call.
                _mapBootstrapNotBeforeTick = _featureTicks + 1L;
                Log("activation", "status=bootstrap_pending|trigger=" + Safe(trigger));
            }
        }
    }
}
