/*
 * Runs the diplomacy feature through each map's lifetime. Map-loader and save hooks open a
 * numbered map epoch and stage saved payloads. They also schedule a bootstrap that decides whether
 * diplomacy runs on this map, then restores or builds coalition relations. Epoch, feature-tick and
 * session-generation counters tie staged saves and deferred bootstraps to the map they were made
 * for, so leftovers from an earlier map are dropped. Once the map is active, a native day poll
 * drives daily processing under the shared _gate lock, and unload or failure paths roll back owned
 * team changes through DisableMap. Saving returns a held stable snapshot, a live or recovery
 * snapshot, or an inactive marker, while lane counters record which threads enter each hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using CrusaderDE;
using HarmonyLib;
using SHCDESE;
using SHCDESE.API;
using SHCDESE.API.Components.SaveData;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.AI;
using SHCDESE.EventAPI.Buildings;
using SHCDESE.EventAPI.Goods;
using SHCDESE.EventAPI.Jobs;
using SHCDESE.EventAPI.Menus;
using SHCDESE.EventAPI.MapLoader;
using SHCDESE.EventAPI.Players;
using SHCDESE.EventAPI.Unit;
using SHCDESE.Interop;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime {
    internal sealed partial class DiplomacyFeature : IExtensionFeature {
        /// <summary>
        /// Goods id treated as gold. FreezePrices prices it at 1 per unit instead of reading the
        /// trade table. RefreshCoalition skips it among goods because gold is counted from the
        /// player's gold balance.
        /// </summary>
        const int GoldGoodId = 15;
        /// <summary>
        /// Unit type that RefreshCoalition values at the fixed _rules.LordMilitaryValue instead of
        /// from its gold and equipment costs.
        /// </summary>
        const int LordUnitType = 55;

        /// <summary>
        /// Opens a new map epoch and resets all per-map session state. Anything stamped with the
        /// previous epoch, such as a staged save or a scheduled bootstrap, is stale from here on.
        /// </summary>
        void BeginNativeMapEpoch(string trigger) {
            long previousEpoch = _mapEpoch;
            // checked makes an overflow throw instead of wrapping to a value that could match an
            // older epoch stamp.
            _mapEpoch = checked(_mapEpoch + 1L);
            ResetV2GoodsRequests();
            BeginV2LegacyMapEpoch(previousEpoch);
            // A payload staged in the previous epoch is dropped only if it was staged on an
            // earlier feature tick. A load staged in the same tick that opens this epoch moves
            // into this epoch.
            if (_pendingSavePayload != null
                && _pendingSaveEpoch == previousEpoch
                && _pendingSaveStagedFeatureTick < _featureTicks) {
                _pendingSavePayload = null;
                _pendingSaveEpoch = -1L;
                _pendingSaveStagedFeatureTick = -1L;
                Log("saving","status=stale_payload_discarded|trigger=native_epoch");
            } else if (_pendingSavePayload != null && _pendingSaveEpoch == previousEpoch)
                _pendingSaveEpoch = _mapEpoch;
            // Marks a new session; BeginMapSession and a clean unload bump the same counter.
            _sessionGeneration++;
            _mapActive = false;
            _mapDisabled = false;
            // Clearing the latch matters because BeginMapSession refuses to bootstrap while it is
            // set, so a failure on the previous map would otherwise block this one.
            _mapFailureLatched = false;
            _mapBootstrapPending = false;
            _mapBootstrapTrigger = null;
            _pendingGoodsTarget = 0;
            _ownedAssignedTeams.Clear();
            _ownedOriginalTeams.Clear();
            _nativeTransferProbe = null;
            _pendingPackage = null;
            _inventoryRecoveryBaseState = null;
            _inventoryRecoveryRetryTick = 0L;
            _inventoryRestorePending = false;
            _transferBookkeepingInProgress = false;
            _lastObservedNativeDay = -1L;
            // Log budgets and per-session V2 vassal-order counters restart so each map gets its
            // own allowance; BeginMapSession repeats this exact reset.
            _uiRefreshInProgress = false; _uiStepBudget = LogLineBudget; _uiCycleLogged = false; _rareStepBudget = 200; _v2OverviewVisible = false; _v2MilitaryByPlayer=null; _v2MilitaryByPlayerDay=-1; _v2VassalOrdersSeen=0; _v2VassalOrdersForced=0; _v2VassalOrdersMismatched=0; _v2VassalOrderLogLines=0; _v2VassalOrderFaults=0;
            _nativeEnemyTransferSupported = null;
            ClearMapState();
            Log("activation","status=native_epoch_started|epoch="
                + _mapEpoch.ToString(CultureInfo.InvariantCulture)
                + "|trigger=" + Safe(trigger));
        }

        /// <summary>
        /// Map-start hook for the After phase only. It either consumes the one-shot flag left when
        /// a map load already opened the epoch, or opens the epoch itself, then schedules a
        /// bootstrap unless the map is already active with nothing pending.
        /// </summary>
        void OnStartMap(MapStartEventArgs e) {
            NoteLane(LaneMapLoader);
            if (e == null || e.Phase != EventHookPhase.After) return;
            lock (_gate) {
                if (_epochOpenedByMapLoad) {
                    // MapLoaded deliberately checked this exact authoritative
                    // map surface first. Skip exactly once while preserving
                    // every guard below and the later After-only bootstrap.
                    _epochOpenedByMapLoad = false;
                } else {
                    // One feature tick can carry both facts, so don't double-open.
                    if (_lastMapStartFeatureTick == _featureTicks) {
                        // Returning here also skips ScheduleMapBootstrap, since the earlier start
                        // in this tick already made the bootstrap decision.
                        Log("activation", "status=bootstrap_ignored|reason=duplicate_map_start|epoch="
                            + _mapEpoch.ToString(CultureInfo.InvariantCulture));
                        return;
                    }
                    BeginNativeMapEpoch("map_start");
                }
                // Recorded on both branches, so a second start in the same tick is caught as a
                // duplicate.
                _lastMapStartFeatureTick = _featureTicks;
                // BeginNativeMapEpoch sets _mapActive to false, so this early return can only
                // happen on the skip-once path where the epoch was not reopened.
                if (_mapActive && !_mapBootstrapPending) return;
            }
            // Scheduling happens after _gate is released.
            ScheduleMapBootstrap("map_start");
        }

        /// <summary>
        /// Runs a scheduled bootstrap. It checks that the request belongs to the current epoch and
        /// that no failure is latched, then takes the native inventory section and resets session
        /// state. It then decides whether this map qualifies, and restores a staged save or builds
        /// fresh relations before marking the map active.
        /// </summary>
        void BeginMapSession(string trigger) {
            // A bootstrap scheduled in an earlier epoch is dropped and its pending flag cleared,
            // so the current map does not run it.
            if (_mapBootstrapEpoch != _mapEpoch) {
                _mapBootstrapPending=false; _mapBootstrapTrigger=null;
                Log("activation","status=bootstrap_ignored|reason=stale_epoch|trigger="+Safe(trigger));
                return;
            }
            if(_mapFailureLatched){
                _mapBootstrapPending=false; _mapBootstrapTrigger=null;
                Log("activation","status=bootstrap_ignored|reason=failure_latched|trigger="+Safe(trigger));
                return;
            }
            IDisposable operation;
            // On a busy section the method returns with the pending flag and trigger still set, so
            // the bootstrap can be attempted again.
            if (!TryEnterNativeInventorySection(out operation)) return;
            try {
                // Only a payload stamped with the current epoch is used. For example, a payload
                // stamped 3 while _mapEpoch is 4 is logged as stale below and then cleared along
                // with the rest of the staging fields.
                byte[] startedSave = _pendingSaveEpoch==_mapEpoch
                    ? _pendingSavePayload : null;
                // The legacy payload is taken here, before the staging fields are cleared and
                // ConsumeV2PendingLegacySave runs.
                byte[] startedLegacySave = StageV2LegacySaveForBootstrap();
                if(_pendingSavePayload!=null && startedSave==null){
                    Log("saving","status=stale_payload_discarded|trigger=bootstrap");
                }
                // Clear only when this native operation owns entry, so a
                // busy-boundary deferral does not discard the pending request.
                _mapBootstrapPending = false; _mapBootstrapTrigger = null;
                _epochOpenedByMapLoad = false;
                _sessionGeneration++; _pendingSavePayload = null;
                _pendingSaveEpoch=-1L;
                _pendingSaveStagedFeatureTick=-1L;
                ConsumeV2PendingLegacySave();
                ClearMapState();
                _ownedAssignedTeams.Clear();
                _ownedOriginalTeams.Clear();
                _nativeTransferProbe=null;
                _pendingPackage = null;
                _inventoryRecoveryBaseState = null;
                _inventoryRecoveryRetryTick=0L;
                _inventoryRestorePending = false;
                _transferBookkeepingInProgress = false;
                _lastObservedNativeDay = -1L;
                _uiRefreshInProgress=false; _uiStepBudget=LogLineBudget; _uiCycleLogged=false; _rareStepBudget=200; _v2OverviewVisible=false; _v2MilitaryByPlayer=null; _v2MilitaryByPlayerDay=-1; _v2VassalOrdersSeen=0; _v2VassalOrdersForced=0; _v2VassalOrdersMismatched=0; _v2VassalOrderLogLines=0; _v2VassalOrderFaults=0;
                _mapActive = false; _mapDisabled = false;
                _nativeEnemyTransferSupported = null;
                try {
                    // An offline game keeps localHost true and both counts at -1. A networked game
                    // reads host status and active players, and counts remote humans; that count
                    // stays -1 if the player list is null.
                    bool networked = GameNetworkAPI.IsNetworkedEnvironment();
                    bool localHost = true; int otherHumans = -1; int activePlayers = -1;
                    if(networked){
                        localHost = GameNetworkAPI.IsLocalHost();
                        activePlayers = GameNetworkAPI.GetNumActivePlayers();
                        var snapshotPlayers = GameNetworkAPI.GetPlayers();
                        if(snapshotPlayers != null){
                            otherHumans = 0;
                            // A member is counted only if it passes every filter, including a
                            // steamID above 1000.
                            foreach(var member in snapshotPlayers){
                                // These are remote present humans, not local AI lords.
                                if(member != null && !member.kicked
                                    && !member.skirmishAI && !member.isSelf
                                    && member.steamID > 1000UL) otherHumans++;
                            }
                        }
                    }
                    // -1 means the game data is unavailable. Because coopTrail then reads -1, the
                    // plausibility test below fails and the map is disabled.
                    int skirmishPath = GameData.Instance == null
                        ? -1 : GameData.Instance.SkirmishGameType;
                    int coopTrail = GameData.Instance == null
                        ? -1 : GameData.Instance.coopTrailID;
                    // Plausible only when the skirmish game type is neither 1 nor 2 and the coop
                    // trail id is exactly 0.
                    bool mapScopePlausible = skirmishPath != 1
                        && skirmishPath != 2 && coopTrail == 0;
                    // The scope line is logged before the decision, so the inputs are recorded
                    // even when the map is rejected.
                    Log("session_scope","status="
                        + RuntimeSessionScopeDecision.Status(networked,localHost,otherHumans)
                        + "|networked=" + (networked ? "true" : "false")
                        + "|local_host=" + (localHost ? "true" : "false")
                        + "|active_players=" + activePlayers.ToString(CultureInfo.InvariantCulture)
                        + "|other_humans=" + otherHumans.ToString(CultureInfo.InvariantCulture)
                        + "|skirmish_path=" + skirmishPath.ToString(CultureInfo.InvariantCulture)
                        + "|coop_trail=" + coopTrail.ToString(CultureInfo.InvariantCulture)
                        + "|trigger=" + Safe(trigger));
                    // Failing either test marks the map disabled and returns; the outer finally
                    // releases the native section.
                    if(!mapScopePlausible || !RuntimeSessionScopeDecision.AllowsDiplomacyMap(
                        networked, localHost, otherHumans,
                        GameData.Instance != null,
                        GameData.Instance != null && GameData.Instance.lastGameState != null,
                        GameData.Instance != null && GameData.Instance.multiplayerMap,
                        Director.instance != null,
                        Director.instance != null && Director.instance.MultiplayerGame,
                        MainViewModel.Instance != null,
                        MainViewModel.Instance != null
                            && MainViewModel.Instance.SkirmishModeVisAlly)){
                        _mapDisabled = true;
                        Log("activation","status=inactive|reason=not_offline_skirmish");
                        return;
                    }
                    // The legacy inactive marker counts only when no V2 payload was staged, so a
                    // V2 save takes priority over the legacy one.
                    if(DiplomacySaveV2Codec.IsInactive(startedSave)
                        || (startedSave==null
                            && DiplomacySaveCodec.IsInactive(startedLegacySave))){
                        // With _saveSuppressed set, later SaveData calls write the inactive marker
                        // again, so the disabled state carries into new saves.
                        _mapDisabled=true; _saveSuppressed=true;
                        Log("saving","status=inactive_marker_restored");
                        // Release native SaveManager first; a modal from its
                        // Load callback can suppress the menu's post-load fade.
                        operation.Dispose(); operation=null;
                        // Exceptions from the message box are swallowed so a failed dialog does
                        // not reach the DisableMap path in the catch below.
                        try{
                            ShowOkMessageNative(
                                Text("Diplomatie","Diplomacy"),null,
                                Text(
                                    "Dieser Spielstand hat die Diplomatie ausdrücklich abgeschaltet. Die gespeicherten Mannschaften bleiben erhalten.",
                                    "Diplomacy is explicitly disabled in this save. Its saved teams are preserved."));
                        }catch{}
                        return;
                    }
                    // Throws when the local player or any AI lord cannot be identified exactly;
                    // the catch turns that into DisableMap.
                    CaptureRosterAndCoalitions();
                    // Only AI players form coalitions, so a map with no AI opponents stays
                    // disabled.
                    if (_coalitions.Count < 1) {
                        _mapDisabled = true;
                        Log("activation","status=inactive|reason=no_ai_coalitions");
                        return;
                    }
                    // Prices must be frozen first, because RefreshCoalition, reached through
                    // restore or InitializeRelations, reads _frozenPrices for every non-gold good.
                    FreezePrices();
                    _mapFingerprint = Fingerprint(MapMaterial());
                    _legacyMapFingerprint=Fingerprint(LegacyMapMaterial());
                    _rosterFingerprint = Fingerprint(RosterMaterial());
                    _lastProcessedDay = 0;
                    // A V2 payload wins over a legacy one. Both restore paths pause the session
                    // first, and only a map without a staged save calls InitializeRelations.
                    if (startedSave != null) {
                        PauseRestoredSession();
                        RestoreV2PrimaryOrLegacySave(startedSave,startedLegacySave);
                    } else if(startedLegacySave!=null){
                        PauseRestoredSession();
                        RestoreV2LegacySave(startedLegacySave);
                    } else {
                        InitializeRelations();
                    }
                    // A day already set during restore is kept; otherwise it is seeded from the
                    // native clock so PollNativeDay does not treat the current day as a change.
                    if (_lastObservedNativeDay < 0L) {
                        _lastObservedNativeDay = ScriptExtenderNativeBridge.CurrentDay();
                    }
                    // Set only after relations exist, since OnDayChanged and SaveData treat
                    // _mapActive as permission to use them.
                    _mapActive = true;
                    RetryV2AgreementSafety();
                    PublishCombatProtectionSnapshot();
                    Log("activation","status=map_active|coalitions="
                        + _coalitions.Count.ToString(CultureInfo.InvariantCulture)
                        + "|roster=" + _rosterFingerprint
                        + "|trigger=" + Safe(trigger));
                    // The native section is released before dialogs open, as with the
                    // inactive-marker message. Pending decisions are restored only when a save was
                    // loaded.
                    operation.Dispose(); operation=null;
                    ShowNextPendingOffer();
                    if(startedSave!=null || startedLegacySave!=null)
                        RestoreV2PendingDecisions();
                    PumpDiplomacyDialogs();
                } catch (Exception error) {
                    // Disposed first so DisableMap runs outside the native section. Failure paths
                    // here pass false, while OnUnloadMap passes true.
                    if(operation!=null){operation.Dispose();operation=null;}
                    DisableMap("map_bootstrap_"+Safe(trigger),error,false);
                }
            } finally { if(operation!=null)operation.Dispose(); }
        }

        // After-only readiness: the object model is populated and a living
        // local player is present on a loaded tile map.
        static bool IsPlayableMapRuntimeReady() {
            // Any exception while probing counts as not ready.
            try {
                return GameData.Instance != null
                    && GameData.Instance.lastGameState != null
                    && GameData.Instance.playerID >= 1
                    && GameData.Instance.playerID <= 8
                    && Director.instance != null
                    && MainViewModel.Instance != null
                    && GameMap.tilemapSize > 0
                    && HasLivingLocalPlayer();
            } catch {
                return false;
            }
        }

        /// <summary>
        /// True only when the local id is between 1 and 8 and appears in the alive list; a null
        /// manager or null alive list gives false.
        /// </summary>
        static bool HasLivingLocalPlayer() {
            GamePlayerManagerAPI players=GamePlayerManagerAPI.Instance;
            if(players==null)return false;
            int local=players.GetLocalPlayerId(); int[] living=players.GetAlivePlayerIds();
            return local>=1 && local<=8 && living!=null && living.Contains(local);
        }

        /// <summary>
        /// Map-unload hook for the Before phase only. It rolls back anything this feature still
        /// owns, then clears session state unless recovery work had to be kept.
        /// </summary>
        void OnUnloadMap(MapUnloadEventArgs e) {
            NoteLane(LaneMapLoader);
            if (e == null || e.Phase != EventHookPhase.Before) return;
            lock (_gate) {
                // Also recover a deferred native restore/clear before local
                // membership is cleared.
                if (_mapActive || _nativeTransferProbe!=null || _pendingPackage!=null
                    || _ownedAssignedTeams.Count>0 || _disabledTeamRecoveryPending){
                    // Rollback is requested whenever the map is active or any native transfer,
                    // package, owned team or disabled-team recovery is outstanding, even on a map
                    // already disabled.
                    DisableMap("map_unload",new InvalidOperationException(
                        "native map unload requested diplomacy rollback"),true);
                }
                // State is wiped only when DisableMap left nothing pending and no rollback guard
                // is active. Otherwise recovery state is retained for a later attempt, and the
                // failure latch stays as it was.
                if(!_rollbackGuardActive && _nativeTransferProbe==null
                    && _pendingPackage==null && !_disabledTeamRecoveryPending){
                    _sessionGeneration++;
                    _ownedAssignedTeams.Clear(); _ownedOriginalTeams.Clear(); ClearMapState();
                    _mapFailureLatched=false;
                    _mapActive=false; _mapDisabled=false;
                    Log("activation","status=map_unloaded");
                } else Log("activation","status=map_unload_recovery_retained|epoch="+_mapEpoch.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Logs UI steps until the budget runs out. Once the "v2_visibility" step is logged,
        /// _uiCycleLogged silences further steps until it is reset on a new epoch or bootstrap.
        /// </summary>
        void UiStep(string step){
            if(_uiStepBudget<=0 || _uiCycleLogged)return;
            _uiStepBudget--;
            if(string.Equals(step,"v2_visibility",StringComparison.Ordinal)) _uiCycleLogged=true;
            Log("ui_step","at="+step);
        }
        /// <summary>
        /// _activeOwner is read under OwnerGate, but RareStep runs after that lock is released.
        /// </summary>
        static void RareStepStatic(string step){DiplomacyFeature owner;lock(OwnerGate)owner=_activeOwner;if(owner!=null)owner.RareStep(step);}
        /// <summary>
        /// Logs at most 200 lines per session, since the budget is reset to 200 on each epoch and
        /// each bootstrap.
        /// </summary>
        void RareStep(string step){
            if(_rareStepBudget<=0)return;
            _rareStepBudget--;
            Log("step","at="+step);
        }

        void PollNativeDay() {
            long observed;
            // A failing native read disables the map and leaves the last observation unchanged.
            try { observed = ScriptExtenderNativeBridge.CurrentDay(); }
            catch (Exception error) { DisableMap("day_poll",error,false); return; }
            if (observed == _lastObservedNativeDay) return;
            // The new day is recorded first. If OnDayChanged does not advance, the old value is
            // restored so the next poll sees the same change and retries. Example: stored 6,
            // observed 7, step deferred, stored goes back to 6, and the next poll tries again.
            long previousObservation = _lastObservedNativeDay;
            _lastObservedNativeDay = observed;
            if (!OnDayChanged()) _lastObservedNativeDay = previousObservation;
        }
        /// <summary>
        /// Advances one logical day under _gate. Returns true only when ProcessDay changed
        /// _lastProcessedDay, and false whenever the step must be retried later.
        /// </summary>
        bool OnDayChanged() {
            lock (_gate) {
                if (!_mapActive || _mapDisabled) return false;
                int oldDay = _lastProcessedDay;
                try {
                    // A pending probe is verified first; only if it is still pending afterwards is
                    // it aborted.
                    if (_nativeTransferProbe!=null) VerifyNativeTransferProbe();
                    if (_nativeTransferProbe!=null) {
                        string abortResult=AbortNativeTransferProbe();
                        // A busy native inventory defers the whole day step. Any other non-null
                        // abort result disables goods transfers but lets the day proceed, and null
                        // means the abort succeeded.
                        if(abortResult=="native_inventory_busy")return false;
                        if(abortResult!=null) DisableGoodsTransfers("day_boundary_rollback:"+abortResult);
                        else Log("transfer","status=aborted_for_day_boundary");
                    }
                    // ProcessDay does not run while a probe or package remains outstanding.
                    if (_nativeTransferProbe!=null || _pendingPackage!=null) return false;
                    // Team transitions must drain before the day is processed. The result of the
                    // second drain is not checked, since the day has already been processed by
                    // then.
                    if(!DrainTeamTransitionsAtDayBoundary("day_boundary_before"))return false;
                    ProcessDay(DiplomacyLogicalClock.NextDay(_lastProcessedDay));
                    DrainTeamTransitionsAtDayBoundary("day_boundary_after");
                } catch (Exception error) { DisableMap("day_change",error,false); }
                return _lastProcessedDay != oldDay;
            }
        }

        // Lock-free lane sentinel: records the first thread and stack alignment
        // per lane and counts entries from a different thread.
        void NoteLane(int lane){
            // Out-of-range lanes are ignored. In _laneThread, 0 means unclaimed, which works
            // because managed thread ids are positive.
            if(lane<0 || lane>=LaneCount)return;
            int thread=Thread.CurrentThread.ManagedThreadId;
            // The entry count saturates instead of wrapping.
            DiplomacyRuntimeSafety.SaturatingIncrement(ref _laneEntries[lane]);
            int seen=Interlocked.CompareExchange(ref _laneThread[lane],thread,0);
            if(seen==0){
                _laneStackAlign[lane]=StackAlignment();
                Interlocked.Exchange(ref _laneReportPending,1);
            }else if(seen!=thread){
                DiplomacyRuntimeSafety.SaturatingIncrement(ref _laneThreadDrift[lane]);
                if(Interlocked.CompareExchange(ref _laneSecondThread[lane],thread,0)==0)
                    Interlocked.Exchange(ref _laneReportPending,1);
            }
        }
        /// <summary>
        /// Emits the lane map at most once per five seconds. The Exchange lets only one caller
        /// claim the pending flag. A call during the cooldown leaves the flag set, so the report is
        /// emitted later.
        /// </summary>
        void ReportLaneMap(){
            long now=Stopwatch.GetTimestamp();
            if(Volatile.Read(ref _laneReportPending)==0 || now<_laneNextReportTimestamp)return;
            if(Interlocked.Exchange(ref _laneReportPending,0)==0)return;
            // Stopwatch.Frequency is ticks per second, so adding five times it puts the next
            // allowed report five seconds ahead.
            _laneNextReportTimestamp=now+Stopwatch.Frequency*5L;
            StringBuilder lanes=new StringBuilder(220);int foreign=0,drifting=0;
            for(int i=0;i<LaneCount;i++){
                if(_laneEntries[i]==0)continue;
                if(lanes.Length>0)lanes.Append(',');
                // Each lane is written as name:thread/stack_align/entries, for example
                // "Name:12/8/340", with "/DRIFT2" appended when drift was seen.
                lanes.Append(LaneNames[i]).Append(':').Append(_laneThread[i].ToString(CultureInfo.InvariantCulture)).Append('/').Append(_laneStackAlign[i].ToString(CultureInfo.InvariantCulture)).Append('/').Append(_laneEntries[i].ToString(CultureInfo.InvariantCulture));
                if(_laneThreadDrift[i]>0){lanes.Append("/DRIFT").Append(_laneThreadDrift[i].ToString(CultureInfo.InvariantCulture));drifting++;}
                // Counts lanes whose first thread differs from lane 0's first thread, once lane 0
                // has claimed one.
                if(_laneThread[i]!=_laneThread[0] && _laneThread[0]!=0)foreign++;
            }
            Log("lane_map","lanes="+lanes.ToString()+"|format=thread/stack_align/entries|foreign_threads="+foreign.ToString(CultureInfo.InvariantCulture)+"|drifting="+drifting.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the low four bits of a local variable's address, in the range 0 to 15; for
        /// example, an address ending in hex C gives 12.
        /// </summary>
        static unsafe int StackAlignment(){
            int probe=0;
            return (int)((ulong)(&probe)&15UL);
        }
        static uint SafeNativeThreadId(){
            // Returns 0 until the native thread id is marked warm, so GetCurrentThreadId is not
            // called before then.
            if(!_nativeThreadIdWarm)return 0u;
            return GetCurrentThreadId();
        }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit runtimes.
        /// </summary>
        long ReadSimulationTick() { return Interlocked.Read(ref _simulationTicks); }
        /// <summary>
        /// The argument is unused. Each tick bumps the counter and overwrites the recorded managed
        /// thread id, stack alignment and native thread id with the current thread's values.
        /// </summary>
        void OnSimulationTick(int ignored) {
            NoteLane(LaneSimulation);
            Interlocked.Increment(ref _simulationTicks);
            _simulationThreadId=Thread.CurrentThread.ManagedThreadId;
            _simulationStackAlign=StackAlignment();
            _simulationNativeThreadId=SafeNativeThreadId();
        }

        /// <summary>
        /// Non-save contexts get null. A map that is not running gets the inactive marker, and a
        /// held stable snapshot is returned if one exists. Otherwise a live or recovery snapshot is
        /// serialized, and a failure falls back to an inventory recovery snapshot, then to the
        /// inactive marker.
        /// </summary>
        byte[] SaveData(SaveContext context) {
            NoteLane(LaneSave);
            lock (_gate) {
                // A recovery session is a disabled map that still has a transfer probe, package or
                // team recovery pending. Its state must also be complete: one relation per
                // coalition, and the local player plus at least one AI in the roster.
                bool recoverySession = _mapDisabled
                    && (_nativeTransferProbe!=null || _pendingPackage!=null
                        || _disabledTeamRecoveryPending)
                    && _coalitions.Count>0 && _relations.Count==_coalitions.Count
                    && _roster.Count>1;
                if (context == null || !context.IsSaveFile) return null;
                // The inactive marker is written when saves are suppressed, when there is neither
                // an active nor a recovery session, or when the map is disabled without recovery.
                if (_saveSuppressed || (!_mapActive && !recoverySession)||(_mapDisabled && !recoverySession))
                    return DiplomacySaveV2Codec.SerializeInactive("map_inactive");
                try {
                    // A held stable snapshot is returned in preference to a
                    // live capture.
                    if(_stableSavePayload!=null){
                        // Cloned so changes by the caller do not reach the held snapshot.
                        byte[] stable=(byte[])_stableSavePayload.Clone();
                        Log("saving","status=stable_snapshot|reason="+Safe(_stableSaveReason ?? "native_operation")
                            +"|bytes="+stable.Length.ToString(CultureInfo.InvariantCulture));
                        return stable;
                    }
                    PumpV2HumanWarIntents(false);
                    byte[] data=DiplomacySaveV2Codec.Serialize(
                        recoverySession?SnapshotRecoverySave():SnapshotSave(),_rules);
                    Log("saving","status="+(recoverySession?"recovery_saved":"saved")+"|bytes="+data.Length.ToString(CultureInfo.InvariantCulture));
                    return data;
                } catch (Exception error) {
                    byte[] snapshot;
                    // An inventory recovery snapshot is preferred over the marker; the error is
                    // kept in _saveFailurePending in both cases.
                    if(TrySerializeInventoryRecovery(out snapshot)){
                        _saveFailurePending=error;
                        Log("saving","status=inventory_recovery_saved|reason="+Safe(error.GetType().Name));
                        return snapshot;
                    }
                    // While _saveSuppressed stays set, later saves return the inactive marker
                    // without trying to serialize.
                    _saveSuppressed=true;
                    _saveFailurePending=error;
                    Log("saving","status=inactive_marker_written|reason="+Safe(error.GetType().Name));
                    return DiplomacySaveV2Codec.SerializeInactive("serialization_failed");
                }
            }
        }
        /// <summary>
        /// Only stages the payload; BeginMapSession uses it if its epoch still matches. A null
        /// payload clears staging.
        /// </summary>
        void LoadData(byte[] payload, LoadContext context) {
            NoteLane(LaneSave);
            lock (_gate) {
                if (context == null || !context.IsSaveFile) return;
                _pendingSavePayload = payload == null ? null : (byte[])payload.Clone();
                // The epoch and feature-tick stamps let BeginNativeMapEpoch carry a load from the
                // same tick into the next epoch.
                _pendingSaveEpoch = payload == null ? -1L : _mapEpoch;
                _pendingSaveStagedFeatureTick = payload == null ? -1L : _featureTicks;
                Log("saving","status=load_staged|bytes="+(payload==null?"0":payload.Length.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Builds the roster, original team partition, lord ids and coalitions from the native
        /// player manager. It throws unless there is exactly one living local human and every other
        /// valid player is an AI.
        /// </summary>
        void CaptureRosterAndCoalitions() {
            GamePlayerManagerAPI players = GamePlayerManagerAPI.Instance;
            _localPlayer = players.GetLocalPlayerId();
            // The local id must lie between 1 and 8 and match GameData's playerID.
            if (_localPlayer < 1 || _localPlayer > 8 || _localPlayer != GameData.Instance.playerID)
                throw new InvalidOperationException("local player identity is not exact");
            if (!players.GetAlivePlayerIds().Contains(_localPlayer)
                || GameData.Instance.lastGameState.is_skirmish_player(_localPlayer))
                throw new InvalidOperationException("offline skirmish does not have exactly one local human");
            _roster.Add(_localPlayer);
            int localTeam = players.GetPlayerTeam(_localPlayer);
            _originalTeamPartition.Add(_localPlayer, localTeam);
            var groups = new SortedDictionary<string, List<int>>(StringComparer.Ordinal);
            // Ids are walked in ascending order. A non-AI id that is still a valid player means
            // another human and throws, while invalid ids are skipped.
            foreach (int id in players.GetAllPlayerIds().OrderBy(value => value)) {
                if (id == _localPlayer) continue;
                if (!GameData.Instance.lastGameState.is_skirmish_player(id)) {
                    if (GameData.Instance.lastGameState.is_valid_player(id))
                        throw new InvalidOperationException("human-human diplomacy is not supported");
                    continue;
                }
                _roster.Add(id);
                int lord = GameData.Instance.lastGameState.computer_register[id];
                // The lord index is range-checked against AicCount, so the Aic lookup in
                // CoalitionMargin receives an index in range.
                if (lord < 0 || lord >= ScriptExtenderNativeBridge.AicCount())
                    throw new InvalidOperationException("AI lord identity is unavailable for player " + id.ToString(CultureInfo.InvariantCulture));
                _capturedLordIds.Add(id, lord);
                int team = players.GetPlayerTeam(id);
                _originalTeamPartition.Add(id, team);
                // AIs with a team share one coalition; an AI with team 0 or below is alone.
                // Example: AIs 3 and 5 on team 2 share "team:2", while AI 6 with team 0 gets
                // "player:6".
                string key = team > 0 ? "team:" + team.ToString(CultureInfo.InvariantCulture)
                    : "player:" + id.ToString(CultureInfo.InvariantCulture);
                List<int> group;
                if (!groups.TryGetValue(key, out group)) { group = new List<int>(); groups.Add(key, group); }
                group.Add(id);
            }
            // The ordinal SortedDictionary fixes creation order by key: "player:6" comes before
            // "team:2", and "team:10" before "team:2".
            foreach (KeyValuePair<string, List<int>> pair in groups) {
                int[] ordered = pair.Value.OrderBy(value => value).ToArray();
                // StartingAlly requires the local player to have a team and the lowest-numbered
                // member to share it.
                var coalition = new CoalitionState {
                    CoalitionId = pair.Key, MemberPlayerIds = ordered,
                    OriginalTeams = ordered.Select(players.GetPlayerTeam).ToArray(),
                    StartingAlly = localTeam > 0 && players.GetPlayerTeam(ordered[0]) == localTeam
                };
                _coalitions.Add(pair.Key, coalition);
                foreach (int id in ordered) _playerCoalition.Add(id, pair.Key);
            }
        }

        /// <summary>
        /// Fixes one unit value per sendable good for the whole session. A non-positive value
        /// throws, which makes BeginMapSession disable the map.
        /// </summary>
        void FreezePrices() {
            GamePlayerManagerAPI players = GamePlayerManagerAPI.Instance;
            foreach (int good in SendableGoods) {
                int value = good == GoldGoodId ? 1
                    : DiplomacyBalance.UnitValueFromBaseSellPrice(players.GetDefaultTradeBasePrice((eGoods)good).SellPrice);
                if (value <= 0) throw new InvalidOperationException("default sell price is not positive for good " + good);
                _frozenPrices.Add(good, value);
            }
        }

        void InitializeRelations() {
            int day = AbsoluteGameDay();
            // Build every overview from fresh native samples before evaluation.
            foreach (CoalitionState coalition in _coalitions.Values.OrderBy(value => value.CoalitionId, StringComparer.Ordinal)) RefreshCoalition(coalition);
            // Second pass: coalitions that start allied get goodwill equal to their freshly
            // computed target and an alliance begun on the same day.
            foreach (CoalitionState coalition in _coalitions.Values) {
                var state = new RelationState { CoalitionId = coalition.CoalitionId, LastProcessedDay = day };
                InitializeV2Relation(state, coalition, day);
                if (coalition.StartingAlly) {
                    state.Goodwill = coalition.Target;
                    DiplomacyV2StateMachine.BeginAlliance(state, day, true, _rules);
                    coalition.Allied = true;
                }
                _relations.Add(state.CoalitionId, state);
            }
            // Strategic context is refreshed only after every relation exists, again in ordinal
            // coalition order.
            foreach (CoalitionState coalition in _coalitions.Values.OrderBy(
                value => value.CoalitionId, StringComparer.Ordinal)) {
                RefreshV2StrategicContext(coalition, day);
            }
        }

        /// <summary>
        /// Recomputes a coalition's economy and military, then its margin and target, using only
        /// living members.
        /// </summary>
        void RefreshCoalition(CoalitionState coalition) {
            GamePlayerManagerAPI players = GamePlayerManagerAPI.Instance;
            GameBuildingManagerAPI buildings = GameBuildingManagerAPI.Instance;
            GameUnitManagerAPI units = GameUnitManagerAPI.Instance;
            _ = buildings;
            // Members no longer alive contribute neither goods nor units.
            var alive = new HashSet<int>(players.GetAlivePlayerIds().Where(value => coalition.MemberPlayerIds.Contains(value)));
            long economy = 0;
            foreach (int id in alive) {
                // Negative balances count as 0, and all sums saturate instead of overflowing.
                economy = SaturatingAdd(economy, Math.Max(0, players.GetPlayerGold(id)));
                foreach (int good in SendableGoods) if (good != GoldGoodId)
                    economy = SaturatingAdd(economy, SaturatingMultiply(Math.Max(0, players.GetGoodAmount(id, (eGoods)good)), _frozenPrices[good]));
            }
            economy = SaturatingAdd(economy,V2ProductionEconomy(alive));
            long military = 0;
            // Every living unit in the game is scanned and kept only when its owner is a living
            // member.
            foreach (int id in units.GetAllAliveUnits()) {
                if (!alive.Contains(units.GetOwner(id))) continue;
                eChimps type = units.GetType(id);
                if ((int)type == LordUnitType) { military = SaturatingAdd(military,_rules.LordMilitaryValue); continue; }
                if (!IsCombatUnit(type)) continue;
                long cost = Math.Max(0, units.GetUnitGoldCost(type));
                UnitGoodCosts goods = units.GetUnitGoodCosts(type);
                cost = SaturatingAdd(cost, EquipmentValue(goods.cost1));
                cost = SaturatingAdd(cost, EquipmentValue(goods.cost2));
                cost = SaturatingAdd(cost, EquipmentValue(goods.cost3));
                cost = SaturatingAdd(cost, EquipmentValue(goods.cost4));
                // Value the full cost, then scale by health rounded up.
                if (cost <= 0) cost = DiplomacyBalance.UnknownUnitValue(units.GetDefaultHealth(type), _rules);
                int maxHealth = Math.Max(1, units.GetMaxHealth(id));
                int currentHealth = Math.Max(0, Math.Min(maxHealth, units.GetCurrentHealth(id)));
                // Example: cost 25 at 1 of 3 health gives 25 × 1 / 3 = 8.33, rounded up to 9.
                // Current health is clamped to the range 0 to max and max is at least 1, so the
                // result never exceeds cost.
                long healthScaledValue = unchecked( (long)Math.Ceiling((decimal)cost * currentHealth / maxHealth) );
                military = SaturatingAdd(military, healthScaledValue);
            }
            coalition.Economy = economy; coalition.Military = military;
            coalition.SendGoodsMargin = CoalitionMargin(coalition);
            coalition.Target = DiplomacyBalance.CalculateTarget(economy, military, coalition.SendGoodsMargin, _rules);
            // A line is logged only when margin or target changes, so shifts in economy or
            // military alone do not log.
            string signature = coalition.SendGoodsMargin.ToString(CultureInfo.InvariantCulture)+":"+coalition.Target.ToString(CultureInfo.InvariantCulture);
            string previous;
            if(!_coalitionValueLogSignatures.TryGetValue(coalition.CoalitionId,out previous) || !string.Equals(previous,signature,StringComparison.Ordinal)){
                _coalitionValueLogSignatures[coalition.CoalitionId]=signature;
                Log("value","coalition=" + coalition.CoalitionId + "|economy=" + economy.ToString(CultureInfo.InvariantCulture)
                    + "|military=" + military.ToString(CultureInfo.InvariantCulture)
                    + "|margin=" + coalition.SendGoodsMargin.ToString(CultureInfo.InvariantCulture)
                    + "|target=" + coalition.Target.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Returns the highest clamped send-goods margin among living members, or 0 when none is
        /// alive.
        /// </summary>
        int CoalitionMargin(CoalitionState coalition) {
            int maximum = 0;
            foreach (int id in coalition.MemberPlayerIds) if (IsAlivePlayer(id)) {
                InternalAIC ai = ScriptExtenderNativeBridge.Aic(_capturedLordIds[id]);
                maximum = Math.Max(maximum, DiplomacyBalance.ClampMargin(ai.send_goods_margin));
            }
            return maximum;
        }

}
}
