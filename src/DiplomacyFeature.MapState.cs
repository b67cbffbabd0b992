/*
 * Manages per-map diplomacy state: it checks saves against the live team partition, rebuilds which
 * team changes this feature owns, and tears a map down when it is disabled. Teardown runs under
 * `_gate`. It needs the native inventory section. When that section is busy, the request is stored
 * in the `_deferred*` fields, and the map is marked disabled straight away. With the section held,
 * it pauses the game, rolls back the transfer probe, pending package and owned teams, then reads
 * the partition back to prove the rollback. Other parts build SHA-256 fingerprint material for the
 * map and roster, read and restore goods with hook attestation, play coalition speech or defer it,
 * and localize text.
 */
using CrusaderDE;
using CrusaderDE.Interop;
using BepInEx.Configuration;
using HarmonyLib;
using Localization;
using SHCDESE;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.Player;
using SHCDESE.Interop;
using SHCDESE.Patch;
using SHCDESE.TextAPI;
using SHCDESE.UIAPI;
using SHCDESE.UIAPI.Buttons;
using SHCDESE.UIAPI.DiplomacySubMenu;
using SHCDESE.UIAPI.PlayerInfoWindow;
using SHCDESE.UIAPI.Popups.DiplomacySubMenu;
using R3;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Accepts a legacy save when it agrees with the live partition. A saved pending team
        /// transition is passed to the journal classifier and passes unless it is classed as
        /// Conflict. Otherwise every saved player must be in the live partition with the same team.
        /// Live players missing from the save are not checked, and an empty saved partition passes.
        /// </summary>
        private bool LegacySaveMatchesNativePartition(DiplomacySaveV1 saved)
        {
            var livePartition = CurrentSavedPartition();
            if (saved.PendingTeamTransition != null)
                return DiplomacyJournalRecovery.ClassifyTeamTransition(
                    livePartition, saved.PendingTeamTransition) !=
                    DiplomacyTeamJournalDisposition.Conflict;
            return saved.TeamPartition.All(entry =>
                livePartition.TryGetValue(entry.Key, out int current) &&
                current == entry.Value);
        }

        /// <summary>
        /// Pauses only if the game is not already paused, then reads the pause state again. If the
        /// pause did not take, it throws instead of letting a restored session run unpaused. The
        /// log records whether the pause was already in place.
        /// </summary>
        private void PauseRestoredSession()
        {
            var api = GamePlayerManagerAPI.Instance;
            bool alreadyPaused = api.IsLocalPaused();
            if (!alreadyPaused) api.SetLocalPaused(true);
            if (!api.IsLocalPaused())
                throw new InvalidOperationException(
                    "restored diplomacy session could not be paused safely");
            Log("saving", "status=restore_paused|already_paused=" +
                BoolText(alreadyPaused));
        }

        /// <summary>
        /// Builds the player-to-team map by asking `_teamPort` about each roster player. An empty
        /// roster gives an empty map.
        /// </summary>
        private Dictionary<int, int> CurrentSavedPartition()
        {
            var current = new Dictionary<int, int>();
            foreach (int playerId in _roster)
                current[playerId] = _teamPort.GetTeam(playerId);
            return current;
        }

        private void RebuildSavedTeamOwnership()
        {
            RebuildTeamOwnership(CurrentSavedPartition());
        }

        /// <summary>
        /// Works out which team assignments this feature owns: players whose current team differs
        /// from their original one. Example: player 3 with original team 2 and current team 5 gives
        /// `_ownedOriginalTeams[3]=2` and `_ownedAssignedTeams[3]=5`, while unchanged players are
        /// left out.
        /// </summary>
        private void RebuildTeamOwnership(
            IReadOnlyDictionary<int, int> current)
        {
            // The key sets must match exactly, so the `_originalTeamPartition` indexer below
            // cannot miss. A null map or a differing roster throws before any ownership is
            // cleared.
            if (current == null ||
                !new HashSet<int>(current.Keys).SetEquals(
                    _originalTeamPartition.Keys))
                throw new InvalidOperationException(
                    "saved original team ownership does not match the roster");
            // Both maps are cleared before refilling because `Add` throws on a key that is already
            // present.
            _ownedAssignedTeams.Clear();
            _ownedOriginalTeams.Clear();
            foreach (var item in current)
            {
                int original = _originalTeamPartition[item.Key];
                if (item.Value != original)
                {
                    _ownedOriginalTeams.Add(item.Key, original);
                    _ownedAssignedTeams.Add(item.Key, item.Value);
                }
            }
            Log("team_transaction",
                "status=save_ownership_rebuilt|owned=" +
                _ownedAssignedTeams.Count.ToString(
                    CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Fails the map closed. It resets request and dialog state, rolls back the UI, and then
        /// either defers the rest (native inventory busy) or rolls back transfers, packages and
        /// owned teams under a pause. It logs a quiet completion line only for an expected teardown
        /// in which every step succeeded and the team readback matched. Every other outcome sets
        /// `_mapFailureLatched` and writes a `fail_closed` error line.
        /// </summary>
        private void DisableMap(string stage, Exception exception,
                                bool expectedTeardown = false)
        {
            lock (_gate)
            {
                ResetV2GoodsRequests();
                // The session generation is bumped before any step that can fail, so the increment
                // happens even when the rest of the teardown is deferred.
                _sessionGeneration++;
                _dialogQueue.Clear();
                ClearDeferredDiplomacyUi();
                _mapBootstrapPending = false;
                _mapBootstrapTrigger = null;
                _pendingGoodsTarget = 0;
                string uiFailure = null;
                // A UI rollback failure is kept as text and is not rethrown, so the inventory and
                // team rollback below still runs. When the UI cannot be shown now, the portrait
                // restore is flagged to run later.
                try
                {
                    if (CanPresentDiplomacyUi)
                        RestoreVanillaPortraitLayout(CurrentAlliesPanel());
                    else
                        _deferredPortraitRestore = true;
                }
                catch (Exception uiException) { uiFailure = uiException.GetType().Name + ":" + Safe(uiException.Message); }

                // The section could not be entered. The latest stage, exception, teardown flag and
                // map epoch overwrite any earlier deferred request. The map still becomes disabled
                // and inactive at once, and the combat snapshot is republished. The rollback guard
                // is armed only when teams are owned, and its partitions are cleared.
                if (!TryEnterNativeInventorySection(out IDisposable inventoryLock))
                {
                    bool firstRequest = _deferredDisableStage == null;
                    _deferredDisableStage = stage;
                    _deferredDisableException = exception;
                    _deferredDisableExpectedTeardown = expectedTeardown;
                    _deferredDisableEpoch = _mapEpoch;
                    _disabledTeamRecoveryPending = _ownedAssignedTeams.Count > 0;
                    _rollbackGuardActive = _disabledTeamRecoveryPending;
                    _rollbackGuardBeforePartition = null;
                    _rollbackGuardAfterPartition = null;
                    _mapDisabled = true;
                    _mapActive = false;
                    PublishCombatProtectionSnapshot();
                    // Only the first deferral is logged. `firstRequest` is true only when no
                    // deferred stage was pending, so repeated busy retries do not flood the log.
                    if (firstRequest)
                        Log("team_transaction", "status=rollback_deferred|reason=native_engine_busy");
                    return;
                }
                // The section is released when this block exits, including the early return after
                // a clean teardown.
                using (inventoryLock)
                {
                    // Clearing the deferred request here marks it as being handled by this pass.
                    _deferredDisableStage = null;
                    _deferredDisableException = null;
                    bool ownsTeams = _ownedAssignedTeams.Count > 0;
                    string snapshotFailure = null;
                    // A guard partition is taken only when teams are owned. If arming it fails,
                    // the partition is null and the reason is reported below as a snapshot
                    // failure.
                    Dictionary<int, int> guardedPartition = ownsTeams
                        ? ArmTeamRollbackGuard(out snapshotFailure) : null;
                    // A pause is required only when there is something to roll back: owned teams,
                    // a live transfer probe, or a pending package.
                    bool needsDisabledSession = ownsTeams || _nativeTransferProbe != null
                        || _pendingPackage != null;
                    string pauseFailure = null;
                    if (needsDisabledSession)
                    {
                        try
                        {
                            GamePlayerManagerAPI api = GamePlayerManagerAPI.Instance;
                            if (!api.IsLocalPaused()) api.SetLocalPaused(true);
                            // The pause is read back because the setter alone does not prove the
                            // game stopped. A mismatch counts as a pause failure.
                            if (!api.IsLocalPaused()) pauseFailure = "pause_readback_mismatch";
                        }
                        catch (Exception pauseException) { pauseFailure = pauseException.GetType().Name + ":" + Safe(pauseException.Message); }
                    }

                    string transferFailure;
                    string teamFailure;
                    // Rollback is attempted only while paused. The transfer and package results
                    // are joined with ';' into one failure string.
                    if (pauseFailure == null)
                    {
                        transferFailure = AbortNativeTransferProbe();
                        string packageFailure = AbortV2PendingPackage();
                        if (packageFailure != null) transferFailure += ";" + packageFailure;
                        teamFailure = DiplomacyTeamTransaction.RollbackOwned(
                            _teamPort, _ownedAssignedTeams, _ownedOriginalTeams);
                    }
                    else
                    {
                        transferFailure = (_nativeTransferProbe != null || _pendingPackage != null)
                            ? "not_attempted_without_pause" : null;
                        teamFailure = ownsTeams ? "not_attempted_without_pause" : null;
                    }

                    // With no owned teams the partition counts as stable. With owned teams it is
                    // proven stable only by a successful readback against the guard partition. A
                    // missing guard partition or a failed pause leaves it false.
                    bool teamStable = !ownsTeams;
                    if (ownsTeams && guardedPartition != null && pauseFailure == null)
                    {
                        try { teamStable = LivePartitionMatches(guardedPartition); }
                        catch (Exception readbackException) { teamFailure = (teamFailure == null ? string.Empty : teamFailure + ";")
                            + "readback=" + readbackException.GetType().Name + ":" + Safe(readbackException.Message); }
                    }
                    if (snapshotFailure != null)
                        teamFailure = (teamFailure == null ? string.Empty : teamFailure + ";")
                            + "snapshot=" + snapshotFailure;
                    if (ownsTeams && !teamStable)
                        teamFailure = (teamFailure == null ? string.Empty : teamFailure + ";")
                            + "stable_readback_unproven";
                    // Ownership is dropped only after a proven rollback. In the unstable case the
                    // owned maps are kept and `_disabledTeamRecoveryPending` stays set, so a later
                    // recovery knows what to restore.
                    if (teamStable)
                    {
                        _ownedAssignedTeams.Clear();
                        _ownedOriginalTeams.Clear();
                    }
                    _disabledTeamRecoveryPending = !teamStable;
                    ResetCombatSafetyMapState(!teamStable);
                    _mapDisabled = true;
                    _mapActive = false;
                    PublishCombatProtectionSnapshot();
                    // Example: an expected teardown whose UI restore threw is not clean. It
                    // latches the failure and writes the error line with `ui_rollback` set to the
                    // exception text.
                    bool cleanTeardown = expectedTeardown && pauseFailure == null
                        && uiFailure == null && transferFailure == null
                        && teamFailure == null && teamStable;
                    _mapFailureLatched = !cleanTeardown;
                    if (cleanTeardown)
                    {
                        Log("activation", "status=map_teardown_rollback_complete|stage=" + Safe(stage) +
                            "|team_stable=true");
                        return;
                    }
                    // The log sequence number is taken with `Interlocked.Increment`, so each error
                    // line gets its own number even across threads.
                    _error("SEDE_RUNTIME_V2|lane=diplomacy_v2|event=fail_closed|status=aborted" +
                           "|stage=" + Safe(stage) +
                           "|reason=" + Safe(exception == null ? "Unknown:unspecified" : exception.GetType().Name + ":" + exception.Message) +
                           "|pause=" + Safe(pauseFailure ?? "ok") +
                           "|ui_rollback=" + Safe(uiFailure ?? "ok") +
                           "|transfer_rollback=" + Safe(transferFailure ?? "ok") +
                           "|team_rollback=" + Safe(teamFailure ?? "ok") +
                           "|team_stable=" + BoolText(teamStable) +
                           "|seq=" + Interlocked.Increment(ref _logSequence).ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Resets all per-map state for a fresh map: pending goods and dialogs, deferred disable
        /// and save state, per-lane thread tracking, log throttles, roster and coalition maps,
        /// fingerprints, and UI layout flags. It finishes by delegating to the V2 and combat-safety
        /// resets. The combat reset is passed false because no team recovery is pending after a
        /// full clear.
        /// </summary>
        private void ClearMapState()
        {
            CancelPendingGoodsCommand("map_reset");
            _dialogQueue.Clear();
            ClearDeferredDiplomacyUi();
            _deferredDisableStage = null;
            _deferredDisableException = null;
            _dialogCallbackInProgress = false;
            _dialogRetryNotBeforeTick = 0L;
            _saveFailurePending = null;
            _saveSuppressed = false;
            // Lane counters are reset with `Interlocked.Exchange`, matching the atomic access to
            // these arrays. The stack alignment fields use -1, as the frame, simulation and detour
            // fields below do.
            for (int lane = 0; lane < LaneCount; lane++)
            {
                Interlocked.Exchange(ref _laneThread[lane], 0);
                Interlocked.Exchange(ref _laneSecondThread[lane], 0);
                Interlocked.Exchange(ref _laneEntries[lane], 0);
                Interlocked.Exchange(ref _laneThreadDrift[lane], 0);
                _laneStackAlign[lane] = -1;
            }
            Interlocked.Exchange(ref _laneReportPending, 0);
            _laneNextReportTimestamp = 0L;
            _combatGateSkipsLogged = 0;
            _combatSnapshotBlocksLogged = 0;
            _combatSnapshotFaultsLogged = 0;
            _combatGateSkipLogAt = 0L;
            _laneSimulationLogged = false;
            _laneDetourLogged = false;
            _simulationThreadId = 0;
            _detourThreadId = 0;
            _frameStackAlign = -1;
            _simulationStackAlign = -1;
            _detourStackAlign = -1;
            _roster.Clear();
            _coalitions.Clear();
            _relations.Clear();
            _playerCoalition.Clear();
            _capturedLordIds.Clear();
            _frozenPrices.Clear();
            _originalTeamPartition.Clear();
            _visiblePlayers.Clear();
            _mapFingerprint = null;
            _legacyMapFingerprint = null;
            _rosterFingerprint = null;
            _localPlayer = 0;
            _lastProcessedDay = -1;
            _selectedVisibleIndex = 0;
            _goodsTransfersUnavailable = false;
            _uiExtensionWarningLogged = false;
            _uiRefreshDegradedLogged = false;
            _uiRosterSignature = null;
            _portraitLayoutPanel = null;
            _portraitLayoutApplied = false;
            _disabledTeamRecoveryPending = false;
            _stableSavePayload = null;
            _stableSaveReason = null;
            _coalitionValueLogSignatures.Clear();
            _inactiveCoalitionsLogged.Clear();
            ResetV2RuntimeMapState();
            ResetCombatSafetyMapState(false);
        }

        /// <summary>
        /// Returns the last processed day only when the logical clock accepts it as a valid saved
        /// day. Otherwise it throws, so callers cannot use a day from before initialization.
        /// </summary>
        private int AbsoluteGameDay()
        {
            if (!DiplomacyLogicalClock.IsValidSavedDay(_lastProcessedDay))
                throw new InvalidOperationException(
                    "diplomacy logical calendar is not initialized");
            return _lastProcessedDay;
        }

        /// <summary>
        /// Builds the roster fingerprint input. Sorting by player id makes the string independent
        /// of roster order. Each player adds `id:ai` or `id:human`, and every player except the
        /// local one also adds its captured lord id. Example: local player 1 with roster {2,1}
        /// gives `roster|local=1|1:human|2:ai:&lt;lord of 2&gt;`.
        /// </summary>
        private string RosterMaterial()
        {
            var material = new StringBuilder("roster|local=")
                .Append(_localPlayer.ToString(CultureInfo.InvariantCulture));
            foreach (int playerId in _roster.OrderBy(value => value))
            {
                material.Append('|').Append(playerId.ToString(CultureInfo.InvariantCulture));
                material.Append(':')
                    .Append(GameData.Instance.lastGameState.is_skirmish_player(playerId) ? "ai" : "human");
                if (playerId != _localPlayer)
                    material.Append(':').Append(_capturedLordIds[playerId].ToString(CultureInfo.InvariantCulture));
            }
            return material.ToString();
        }

        /// <summary>
        /// Builds the version-tagged map fingerprint input from the map name, mode, tile size, game
        /// and mission values, difficulty, eight keep slots, and the scenario overview. Every
        /// number uses the invariant culture, so the hash does not depend on locale.
        /// </summary>
        private static string MapMaterial()
        {
            GameData data = GameData.Instance;
            var material = new StringBuilder("map-v2");
            string mapName = data.currentMapName ?? "";
            // The name is length-prefixed, so `ab` becomes `2:ab`. A name containing `|` cannot
            // run into the next field.
            material.Append("|name=")
                .Append(mapName.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(mapName);
            material.Append("|mode=").Append(((int)data.mapType).ToString(CultureInfo.InvariantCulture));
            material.Append("|size=").Append(GameMap.tilemapSize.ToString(CultureInfo.InvariantCulture));
            material.Append("|game=").Append(data.game_type.ToString(CultureInfo.InvariantCulture));
            material.Append("|mission=").Append(data.mission_level.ToString(CultureInfo.InvariantCulture));
            material.Append("|text=").Append(data.mission_text_id.ToString(CultureInfo.InvariantCulture));
            material.Append("|skirmish=").Append(data.SkirmishGameType.ToString(CultureInfo.InvariantCulture));
            material.Append("|difficulty=").Append(((int)data.difficulty_level).ToString(CultureInfo.InvariantCulture));
            // Exactly eight keep slots are written, each as its two keep location coordinates plus
            // the start order.
            for (int slot = 0; slot < 8; slot++)
                material.Append("|keep").Append(slot.ToString(CultureInfo.InvariantCulture)).Append('=')
                    .Append(data.Keep_Locations[slot, 0].ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(data.Keep_Locations[slot, 1].ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(data.start_keep_location_order[slot].ToString(CultureInfo.InvariantCulture));

            EngineInterface.ScenarioOverview overview = data.scenarioOverview;
            // A missing scenario overview still gives a distinct, complete string, and no arrays
            // are read.
            if (overview == null)
            {
                material.Append("|scenario=null");
                return material.ToString();
            }
            material.Append("|scenario=")
                .Append(overview.startMonth.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(overview.startYear.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(overview.scenario_start_popularity.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(overview.scenario_buildings_count.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(overview.special_start_gold.ToString(CultureInfo.InvariantCulture));
            AppendFingerprintValues(material, "start_goods", overview.scenario_start_goods);
            AppendFingerprintValues(material, "trader_goods", overview.scenario_trader_goods_available);
            AppendFingerprintValues(material, "start_troops", overview.scenario_start_troops);
            AppendFingerprintValues(material, "start_siege", overview.scenario_start_siege_equipment);
            AppendFingerprintValues(material, "buildings", overview.scenario_buildings_available);
            // The event count comes before the entries, so lists with a different number of events
            // cannot produce the same text.
            material.Append("|events=")
                .Append(overview.entries.Count.ToString(CultureInfo.InvariantCulture));
            foreach (EngineInterface.ScenarioOverviewEntry entry in overview.entries)
                material.Append(';')
                    .Append(entry.month.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.year.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.entryType.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.data1.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.data2.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.message.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.repeatDuration.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(entry.repeatCount.ToString(CultureInfo.InvariantCulture));
            return material.ToString();
        }

        /// <summary>
        /// Builds the short map material: name, mode and tile size joined with `|`. There is no
        /// length prefix, and a null name joins as empty text.
        /// </summary>
        private static string LegacyMapMaterial()
        {
            return "map|" + GameData.Instance.currentMapName + "|" +
                ((int)GameData.Instance.mapType).ToString(CultureInfo.InvariantCulture) + "|" +
                GameMap.tilemapSize.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the array length first, then each value. Example: an empty array gives
        /// `|label=0`, and `[5,6]` gives `|label=2,5,6`. A null array throws instead of hashing
        /// incomplete material.
        /// </summary>
        private static void AppendFingerprintValues(
            StringBuilder builder, string label, int[] values)
        {
            if (values == null)
                throw new InvalidOperationException(
                    "map fingerprint array is unavailable: " + label);
            builder.Append('|').Append(label).Append('=')
                .Append(values.Length.ToString(CultureInfo.InvariantCulture));
            foreach (int value in values)
                builder.Append(',').Append(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the panel's ally array, ally count and current index through reflected fields.
        /// Returns 0 when the panel is null, the array is null, or the index falls outside either
        /// the count or the array length.
        /// </summary>
        private int SelectedPlayer(object panel)
        {
            if (panel == null) return 0;
            int[] allies = (int[])_allyField.GetValue(panel);
            int total = (int)_numAlliesField.GetValue(panel);
            int index = (int)_currentAllyField.GetValue(panel);
            return allies != null && index >= 0 && index < total && index < allies.Length
                ? allies[index] : 0;
        }

        /// <summary>
        /// True only when the player maps to a coalition, that coalition has a relation entry, and
        /// the entry is `Allied`.
        /// </summary>
        private bool IsCoalitionAllied(int player)
        {
            return _playerCoalition.TryGetValue(player, out string coalition)
                && _relations.ContainsKey(coalition) && _relations[coalition].Allied;
        }

        /// <summary>
        /// Only player ids 1 to 8 can be alive.
        /// </summary>
        private static bool IsAlivePlayer(int player)
        {
            if (player < 1 || player > 8) return false;
            // While the native diplomacy section is held, the live API list decides. Otherwise the
            // last game state is used, and missing state, a missing array or an id beyond it
            // counts as alive.
            if (IsNativeDiplomacySectionHeld)
                return GamePlayerManagerAPI.Instance.GetAlivePlayerIds().Contains(player);
            var lastState = GameData.Instance == null ? null
                : GameData.Instance.lastGameState;
            var alive = lastState == null ? null : lastState.lord_alive;
            return alive == null || player >= alive.Length || alive[player] != 0;
        }

        /// <summary>
        /// Reads an amount inside the native inventory section. Returns false when the section is
        /// busy, when the amount is negative, or on overflow. In the negative case `amount` keeps
        /// the negative value; in the overflow case it is reset to 0.
        /// </summary>
        private bool TryReadTransferAmount(int player, int goodId, out int amount)
        {
            amount = 0;
            if (!TryEnterNativeInventorySection(out IDisposable inventoryLock)) return false;
            try
            {
                using (inventoryLock)
                {
                    amount = GoodAmount(player, goodId);
                    return amount >= 0;
                }
            }
            catch (OverflowException) { amount = 0; return false; }
        }

        /// <summary>
        /// Gold is clamped to zero or more. Other goods come straight from the API.
        /// </summary>
        private int GoodAmount(int player, int goodId)
        {
            return goodId == (int)eGoods.Gold
                ? Math.Max(0, GamePlayerManagerAPI.Instance.GetPlayerGold(player))
                : GamePlayerManagerAPI.Instance.GetGoodAmount(player, (eGoods)goodId);
        }

        /// <summary>
        /// Adds a good and requires the native hook to report the same call. It throws when no
        /// matching Before event arrived, so a `true` result always means attested.
        /// </summary>
        private static bool AddGoodWithExactHookArguments(int player, int goodId, int amount)
        {
            bool preObserved = false;
            int ownerThread = Environment.CurrentManagedThreadId;
            // Only a Before-phase event on this thread with exactly this player, good and amount sets
            // the flag; later or mismatching events are ignored. The subscription is disposed in
            // finally, so it does not outlive the call even when TryAddGood throws.
            IDisposable subscription = PlayerR3EventHooks.OnPlayerAddResource.Observable.Subscribe(e =>
            {
                if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before ||
                    preObserved || !DiplomacyRuntimeSafety.MatchesResourceCall(
                        ownerThread, Environment.CurrentManagedThreadId, player,
                        e.PlayerId, goodId, (int)e.Good, amount, e.Amount))
                    return;
                preObserved = true;
            });
            try { GamePlayerManagerAPI.Instance.TryAddGood(player, (eGoods)goodId, amount); }
            finally { subscription.Dispose(); }
            if (!preObserved)
                throw new InvalidOperationException("native add-good hook did not attest its exact arguments");
            return true;
        }

        /// <summary>
        /// The remove counterpart of the attested add. It subscribes to the subtract hook, calls
        /// `RemoveGood`, disposes the subscription in finally, and throws unless a matching Before
        /// event from the same thread was seen.
        /// </summary>
        private static void RemoveGoodWithExactHookArguments(int player, int goodId, int amount)
        {
            bool preObserved = false;
            int ownerThread = Environment.CurrentManagedThreadId;
            IDisposable subscription = PlayerR3EventHooks.OnPlayerSubtractResource.Observable.Subscribe(e =>
            {
                if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before ||
                    preObserved || !DiplomacyRuntimeSafety.MatchesResourceCall(
                        ownerThread, Environment.CurrentManagedThreadId, player,
                        e.PlayerId, goodId, (int)e.Good, amount, e.Amount))
                    return;
                preObserved = true;
            });
            try { GamePlayerManagerAPI.Instance.RemoveGood(player, (eGoods)goodId, amount, false); }
            finally { subscription.Dispose(); }
            if (!preObserved)
                throw new InvalidOperationException("native remove-good hook did not attest its exact arguments");
        }

        /// <summary>
        /// Moves an inventory to a target amount by applying the difference, then reads it back.
        /// Example: current 30 and desired 50 adds 20; current 50 and desired 30 removes 20. Gold
        /// gets the signed difference in one call. Other goods use the attested add or remove. The
        /// result is true only when the readback equals `desired`.
        /// </summary>
        private bool RestoreGoodAmount(int player, int goodId, int desired)
        {
            int current = GoodAmount(player, goodId);
            int delta = desired - current;
            if (delta == 0) return true;
            if (goodId == (int)eGoods.Gold) GamePlayerManagerAPI.Instance.AddPlayerGold(player, delta);
            else if (delta > 0) AddGoodWithExactHookArguments(player, goodId, delta);
            else RemoveGoodWithExactHookArguments(player, goodId, -delta);
            return GoodAmount(player, goodId) == desired;
        }

        /// <summary>
        /// Marks the probe as rolling back before anything changes. It copies the pending transfer,
        /// fills in the sender and progress, and lets the transfer recovery code restore amounts
        /// through `GoodAmount` and `RestoreGoodAmount`. A failed restore is reported as an
        /// inventory conflict.
        /// </summary>
        private void RollbackObservedTransfer(NativeTransferProbe probe, int sender, int recipient, out string failure)
        {
            probe.RollbackPending = true;
            DiplomacyPendingTransfer transfer = CopyPendingTransfer(probe);
            transfer.SenderPlayer = ProbeSender(probe);
            transfer.Progress = probe.Progress;
            bool restored = DiplomacyTransferRecovery.Rollback(
                transfer, GoodAmount, RestoreGoodAmount);
            failure = restored ? null : "rollback_pending_inventory_conflict";
        }

        /// <summary>
        /// Returns null when there is no probe or the rollback succeeded, and a reason string
        /// otherwise. The probe stays set after any failure, so a later pass can retry.
        /// </summary>
        private string AbortNativeTransferProbe()
        {
            NativeTransferProbe probe = _nativeTransferProbe;
            if (probe == null) return null;
            if (!TryEnterNativeInventorySection(out IDisposable inventoryLock))
                return "native_inventory_busy";
            using (inventoryLock)
            {
                try
                {
                    RollbackObservedTransfer(probe, 0, 0, out string rollbackFailure);
                    if (rollbackFailure != null) return rollbackFailure;
                    _nativeTransferProbe = null;
                    // Recovery state is cleared and transfers are re-enabled only when no package
                    // is pending. A pending package still needs that state.
                    if (_pendingPackage == null)
                    {
                        _inventoryRecoveryBaseState = null;
                        _goodsTransfersUnavailable = false;
                    }
                    return null;
                }
                catch (Exception exception) { return exception.GetType().Name + ":" + Safe(exception.Message); }
            }
        }

        /// <summary>
        /// Sendable goods are valued at their frozen price. Every other good is worth 0.
        /// </summary>
        private long EquipmentValue(eGoods32 good)
        {
            int goodId = (int)good;
            return IsSendableGood(goodId) ? _frozenPrices[goodId] : 0L;
        }

        /// <summary>
        /// Only the unit types listed here count as combat units. Every other type returns false.
        /// </summary>
        private static bool IsCombatUnit(eChimps type)
        {
            switch (type)
            {
                case eChimps.Archer:
                case eChimps.Crossbowman:
                case eChimps.Bowman:
                case eChimps.Horsebowman:
                case eChimps.Spearman:
                case eChimps.Pikeman:
                case eChimps.Maceman:
                case eChimps.Swordsman:
                case eChimps.Knight:
                case eChimps.Infantry:
                case eChimps.Article:
                case eChimps.Monk:
                case eChimps.Tracker:
                case eChimps.Assassin:
                case eChimps.LightArcher:
                case eChimps.Longbowman:
                case eChimps.DungeonInfantry:
                case eChimps.KnightTemplar:
                case eChimps.Lancer:
                case eChimps.Slinger:
                case eChimps.KnightHospitaller:
                case eChimps.HeavyCrossbowman:
                case eChimps.Mameluke:
                case eChimps.MamelukeArcher:
                case eChimps.RoyalFootman:
                case eChimps.KnightTeutonic:
                case eChimps.Cataphract:
                case eChimps.Armouredcrossbowman:
                case eChimps.Marksman:
                case eChimps.WoodsmanArcher:
                case eChimps.WoodsmanSpear:
                case eChimps.WoodsmanMace:
                case eChimps.WoodsmanSword:
                case eChimps.Officer:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps any good outside `SendableGoods` to 0 and leaves sendable goods unchanged.
        /// </summary>
        private static int NormalizeProducedGood(int value)
        {
            return IsSendableGood(value) ? value : 0;
        }

        /// <summary>
        /// A linear search over `SendableGoods`.
        /// </summary>
        private static bool IsSendableGood(int goodId)
        {
            return Array.IndexOf(SendableGoods, goodId) >= 0;
        }

        /// <summary>
        /// The built-in German and English names are used only for an amount of exactly 1. Any
        /// other amount, and any good not listed, falls back to the translated lookup.
        /// </summary>
        private string GoodName(int goodId, int amount)
        {
            if (amount != 1) return GoodName(goodId);
            switch ((eGoods)goodId)
            {
                case eGoods.Wood:
                    return Text("Holz", "Wood");
                case eGoods.Hops:
                    return Text("Hopfen", "Hops");
                case eGoods.Stone:
                    return Text("Stein", "Stone");
                case eGoods.Iron:
                    return Text("Eisen", "Iron");
                case eGoods.Pitch:
                    return Text("Pech", "Pitch");
                case eGoods.Wheat:
                    return Text("Weizen", "Wheat");
                case eGoods.Bread:
                    return Text("Brot", "Bread");
                case eGoods.Cheese:
                    return Text("Käse", "Cheese");
                case eGoods.Meat:
                    return Text("Fleisch", "Meat");
                case eGoods.Apple:
                    return Text("Apfel", "Apple");
                case eGoods.Ale:
                    return Text("Bier", "Ale");
                case eGoods.Gold:
                    return Text("Gold", "Gold");
                case eGoods.Flour:
                    return Text("Mehl", "Flour");
                case eGoods.Bow:
                    return Text("Bogen", "Bow");
                case eGoods.Crossbow:
                    return Text("Armbrust", "Crossbow");
                case eGoods.Spear:
                    return Text("Lanze", "Spear");
                case eGoods.Pike:
                    return Text("Pike", "Pike");
                case eGoods.Mace:
                    return Text("Streitkolben", "Mace");
                case eGoods.Sword:
                    return Text("Schwert", "Sword");
                case eGoods.LeatherArmour:
                    return Text("Lederrüstung", "Leather armour");
                case eGoods.Armour:
                    return Text("Rüstung", "Armour");
                default:
                    return GoodName(goodId);
            }
        }

        /// <summary>
        /// Any exception from the lookup gives `Good &lt;id&gt;` written with invariant digits.
        /// </summary>
        private string GoodName(int goodId)
        {
            try { return Translate.Instance.lookUpText(Enums.eTextSections.GoodsSingular, goodId); }
            catch { return "Good " + goodId.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Adds seven spaces of room for the goods icon. They go after the text when Arabic is
        /// active with the left-to-right setting, and before it otherwise.
        /// </summary>
        private static string WithVanillaGoodsIconSpacing(string value)
        {
            return FatControler.arabic && ConfigSettings.Settings_ArabicL2R
                ? value + "       "
                : "       " + value;
        }

        /// <summary>
        /// Uses the game's popup button text 0 as the allies title, and the local text when the
        /// lookup throws.
        /// </summary>
        private static string VanillaAlliesTitle()
        {
            try { return Translate.Instance.lookUpText(Enums.eTextSections.PopupButtons, 0); }
            catch { return Text("Verbündete", "Allies"); }
        }

        /// <summary>
        /// A `dede` locale, matched without case, returns the German text. Other locales use the
        /// generated translation keyed by the German string, and fall back to English when there is
        /// none.
        /// </summary>
        private static string Text(string german, string english)
        {
            string locale = FatControler.locale;
            if (string.Equals(locale, "dede", StringComparison.OrdinalIgnoreCase)) return german;
            if (GeneratedDiplomacyTexts.TryTranslate(locale, german, out string translation)) return translation;
            return english;
        }

        /// <summary>
        /// Shows an OK popup titled Diplomacy whose callback does nothing.
        /// </summary>
        private static void ShowMessage(string message)
        {
            ShowOkMessage(Text("Diplomatie", "Diplomacy"), () => { }, message);
        }

        /// <summary>
        /// Plays the speech now when possible. It defers the speech when the UI cannot be shown, or
        /// when the attempt returns false because the inventory section was busy.
        /// </summary>
        private void PlayCoalitionSpeech(CoalitionState coalition, string mediaTag, string fileStem)
        {
            lock (_gate)
            {
                if (!CanPresentDiplomacyUi || !TryPlayCoalitionSpeechNow(coalition, mediaTag, fileStem))
                    DeferCoalitionSpeech(coalition, mediaTag, fileStem);
            }
        }

        /// <summary>
        /// Returns false only when the native inventory section is busy, which is the one case the
        /// caller defers. Every other outcome returns true and is not retried: no coalition, no
        /// living member, no sound manager, a logged exception, or a played line.
        /// </summary>
        private bool TryPlayCoalitionSpeechNow(
            CoalitionState coalition, string mediaTag, string fileStem)
        {
            if (coalition == null || coalition.MemberPlayerIds == null) return true;
            int player;
            int lord;
            try
            {
                // Both the active diplomacy menu and another native UI transaction
                // can mutate the same inventory/player dictionaries. Never wait
                // here: a menu render is itself inside that procedure. Defer the
                // whole announcement with its material coalition state intact.
                if (!TryEnterNativeInventorySection(out IDisposable inventoryLock)) return false;
                using (inventoryLock)
                {
                    // Uses the first living coalition member, or 0 when none is alive, which ends
                    // the attempt without sound.
                    player = coalition.MemberPlayerIds.Where(IsAlivePlayer).DefaultIfEmpty(0).First();
                    if (player <= 0) return true;
                    lord = (int)GamePlayerManagerAPI.Instance.GetAILord(player);
                }

                SFXManager manager = SFXManager.instance;
                if (manager == null)
                {
                    Log("speech", "status=skipped|reason=manager_unavailable|coalition=" +
                        coalition.CoalitionId);
                    return true;
                }

                string path;
                // Lords inside this enum range use the tagged path `*<player>*<tag>` instead of a
                // speech file.
                if (lord >= (int)eLord.E_KA_CHIMP_BASE && lord <= (int)eLord.E_KA_PHONE_FRANCE)
                    path = "*" + player.ToString(CultureInfo.InvariantCulture) + "*" + mediaTag;
                else
                {
                    // Lords outside the prefix table fall back to the `all` prefix.
                    string prefix = lord >= 0 && lord < StandardLordSpeechPrefixes.Length
                        ? StandardLordSpeechPrefixes[lord] : "all";
                    // Lords 1 to 4 have their own add and kick lines without the `_01` suffix.
                    // Example: lord 2 with `kick_player` gives `fx\speech\sn_kick_player.wav`.
                    if (lord >= 1 && lord <= 4
                        && (string.Equals(fileStem, "add_player", StringComparison.Ordinal)
                        || string.Equals(fileStem, "kick_player", StringComparison.Ordinal)))
                    {
                        string[] secondaryPrefixes = { "", "rt", "sn", "pg", "wf" };
                        path = "fx\\speech\\" + secondaryPrefixes[lord] + "_" + fileStem + ".wav";
                    }
                    else
                        path = "fx\\speech\\" + prefix + "_" + fileStem + "_01.wav";
                }
                manager.playSpeech(1, path, 1f, false, false);
                Log("speech", "status=played|coalition=" + coalition.CoalitionId +
                    "|player=" + player.ToString(CultureInfo.InvariantCulture) + "|tag=" + mediaTag);
                return true;
            }
            catch (Exception exception)
            {
                Log("speech", "status=skipped|reason=" + Safe(
                    exception.GetType().Name + ":" + exception.Message) +
                    "|coalition=" + coalition.CoalitionId);
                return true;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters without
        /// dashes. Null material is hashed as empty text.
        /// </summary>
        private static string Fingerprint(string material)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(
                    Encoding.UTF8.GetBytes(material ?? "")))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Both arrays are cloned, so changing the copy's members or teams does not change the
        /// source. A null source or null array throws.
        /// </summary>
        private static CoalitionState CopyCoalition(CoalitionState source)
        {
            return new CoalitionState
            {
                CoalitionId = source.CoalitionId,
                MemberPlayerIds = (int[])source.MemberPlayerIds.Clone(),
                OriginalTeams = (int[])source.OriginalTeams.Clone(),
                SendGoodsMargin = source.SendGoodsMargin,
                Economy = source.Economy,
                Military = source.Military,
                Target = source.Target,
                StartingAlly = source.StartingAlly,
                Allied = source.Allied
            };
        }
    }
}
