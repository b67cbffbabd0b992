/*
 * Drives the game's diplomacy panel and saves and restores the diplomacy state. The panel refresh
 * reads the native ally array, count and selection from the panel by reflection. It widens the
 * portrait row to seven slots, then writes status, goods and help text onto MainViewModel. The
 * rollover handler reuses the visible-player list that the refresh keeps, to label hovered
 * commands. On the save side, snapshots copy live dictionaries into DiplomacySaveV1, and a
 * stable-save section holds one serialized payload between a Begin and an End call. RestoreSave
 * checks identity, partition and coalition consistency before it changes any live field. Only then
 * does it rebuild ownership and reconcile pending team and goods-transfer journals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using HarmonyLib;
using System.IO;
using CrusaderDE;
using BepInEx.Configuration;

namespace StrongholdEuropeDE.Runtime;

internal sealed partial class DiplomacyFeature : IExtensionFeature
{
    /// <summary>
    /// Fills the panel for the current selection. It records which panel instance was laid out,
    /// reads the native ally fields and mirrors them into _visiblePlayers. It sets per-slot
    /// tooltips and icons, then branches on whether the selected player's relation is allied or
    /// enemy. Each exit path either hides the detail panel or ends in RefreshV2DetailPanel.
    /// </summary>
    private void RefreshVanillaDiplomacyUiCore(object panel)
    {
        UiStep("portraits");
        // A new panel instance resets the applied flag, so EnsureActivePortraitLayout checks and
        // moves that panel's elements again instead of trusting the old instance's margins.
        if (!ReferenceEquals(_portraitLayoutPanel, panel))
        {
            _portraitLayoutPanel = panel;
            _portraitLayoutApplied = false;
        }
        bool layoutActive = EnsureActivePortraitLayout(panel);
        UiStep("title");
        object title = FindElement(panel, "EuropeDiplomacyTitle");
        if (title != null) SetProperty(title, "Text", Text("Diplomatie", "Diplomacy"));
        UiStep("native_fields");
        int[] allies = (int[])_allyField.GetValue(panel);
        int numAllies = (int)_numAlliesField.GetValue(panel);
        int current = (int)_currentAllyField.GetValue(panel);
        // The native values must describe a valid selection: the count must fit the array and the
        // current index must fall within the count. For example, numAllies 3 with current 3 fails,
        // and the slot-6 portrait and detail panel are hidden instead of showing stale data.
        if (allies == null || numAllies <= 0 || current < 0 || current >= numAllies ||
            numAllies > allies.Length)
        {
            SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacySlot6"), false);
            HideV2DetailPanel(panel);
            return;
        }
        // This copy of the first numAllies entries lets HandleRollover map a hovered slot index to
        // a player id without reading the panel again.
        _visiblePlayers.Clear();
        for (int i = 0; i < numAllies; i++) _visiblePlayers.Add(allies[i]);
        _selectedVisibleIndex = current;
        UiStep("slot_lookup");
        object slot6 = FindElement(panel, "EuropeDiplomacySlot6");
        object orders = FindElement(panel, "EuropeDiplomacyOrders");
        object send = FindElement(panel, "EuropeDiplomacySend");
        object request = FindElement(panel, "EuropeDiplomacyRequest");
        object breakButton = FindElement(panel, "EuropeDiplomacyBreak");
        // A missing element or an inactive layout is logged only once per instance. The refresh
        // still goes on with whichever elements were found.
        if ((slot6 == null || title == null || orders == null || send == null || request == null ||
             breakButton == null || !layoutActive) &&
            !_uiExtensionWarningLogged)
        {
            _uiExtensionWarningLogged = true;
            Log("ui_integration", "status=degraded|reason=xaml_extension_missing");
        }
        UiStep("slot6");
        // The seventh portrait needs both more than six allies and the widened layout. With 7
        // allies and current 6, slot 6 is shown at full opacity; with current 2 it is shown at
        // 0.5.
        bool slot6Available = numAllies > 6 && layoutActive;
        SetVisibilityIfPresent(slot6, slot6Available);
        if (slot6Available) SetNumericProperty(slot6, "Opacity", current == 6 ? 1d : 0.5d);
        else
        {
            // When slot 6 is unavailable, its face, human-face flag and help/pip images are
            // cleared so nothing from an earlier refresh stays in the hidden slot.
            ClearAlliesFace(6);
            CrusaderDE.MainViewModel.Instance.AlliesHumanFaceVis[6] = false;
            SetProperty(FindElement(panel, "EuropeDiplomacyHelp6"), "Source", null);
            SetProperty(FindElement(panel, "EuropeDiplomacyOrdersPip6"), "Source", null);
        }
        UiStep("slots");
        var vm = CrusaderDE.MainViewModel.Instance;
        for (int slot = 0; slot < numAllies; slot++)
        {
            int player = allies[slot];
            SetProperty(FindElement(panel, "EuropeDiplomacyFace" + slot.ToString(CultureInfo.InvariantCulture)),
                "ToolTip", V2PlayerName(player));
            // Players that have no coalition mapping keep only their tooltip; their icons are left
            // unchanged.
            if (!_playerCoalition.TryGetValue(player, out string slotCoalition)) continue;
            RelationState slotRelation = _relations[slotCoalition];
            // The first demand item with an amount still outstanding decides the requested-goods
            // icon. With no such item, the icon is cleared only for non-allied relations; for
            // allied ones the existing value is left as is.
            DemandItem pendingDemand = slotRelation.Demand?.Items.FirstOrDefault(item => item.RemainingAmount > 0);
            if (pendingDemand != null) {
                SetProperty(vm, "AlliesRequestedGoods" + slot.ToString(CultureInfo.InvariantCulture),
                    GetAlliesGoodsIcon(pendingDemand.GoodId));
            } else if (!slotRelation.Allied) {
                SetProperty(vm, "AlliesRequestedGoods" + slot.ToString(CultureInfo.InvariantCulture), null);
            }
            // Slot 6 help and pip images are written straight onto panel elements from native
            // skirmish state. A nonzero needs-help value picks icon -2, order 1 picks -3 and order
            // 2 picks -4. A non-allied relation clears both images.
            if (slot == 6) {
                object slot6Help = null;
                object slot6Pip = null;
                if (slotRelation.Allied) {
                    EngineInterface.PlayState gameState = GameData.Instance.lastGameState;
                    if (gameState.skirmish_needs_help[player] != 0) slot6Help = GetAlliesGoodsIcon(-2);
                    if (gameState.skirmish_order[player] == 1) slot6Pip = GetAlliesGoodsIcon(-3);
                    else if (gameState.skirmish_order[player] == 2) slot6Pip = GetAlliesGoodsIcon(-4);
                }
                SetProperty(FindElement(panel, "EuropeDiplomacyHelp6"), "Source", slot6Help);
                SetProperty(FindElement(panel, "EuropeDiplomacyOrdersPip6"), "Source", slot6Pip);
            }
        }
        int selectedPlayer = allies[current];
        // The detail view follows the selected player; without a coalition for that player the
        // detail panel is hidden and nothing below runs.
        if (!_playerCoalition.TryGetValue(selectedPlayer, out string coalitionId))
        {
            HideV2DetailPanel(panel);
            return;
        }
        CoalitionState coalition = _coalitions[coalitionId];
        RelationState relation = _relations[coalitionId];
        bool relationAllied = relation.Allied;
        bool canBreakAgreement = V2HasBreakableAgreement(relation);
        // Orders are offered only to allies, send and request always appear, and break appears for
        // an alliance or for any agreement that V2HasBreakableAgreement reports as breakable.
        SetVisibilityIfPresent(orders, relationAllied);
        SetVisibilityIfPresent(send, true);
        SetVisibilityIfPresent(request, true);
        SetVisibilityIfPresent(breakButton, relationAllied || canBreakAgreement);
        // Enemy branch: the status text gets the goods-icon spacing only when a demand icon is
        // actually shown beside it. Help shows the relationship summary unless a demand exists.
        // Order and help images are cleared and order confirmation is hidden before the detail
        // panel refresh.
        if (!relationAllied)
        {
            DemandItem pendingDemand = relation.Demand?.Items.FirstOrDefault(item => item.RemainingAmount > 0);
            string enemyStatus = Text("Feind — ", "Enemy — ") + StatusText(relation, coalition);
            vm.AlliesSelectedGoods = pendingDemand == null
                ? enemyStatus
                : WithVanillaGoodsIconSpacing(enemyStatus);
            SetProperty(vm, "AlliesRequestedGoodsCurrent", pendingDemand == null
                ? null : GetAlliesGoodsIcon(pendingDemand.GoodId));
            vm.AlliesSelectedOrder = V2ActionHint(relation, coalition);
            vm.AlliesSelectedHelp = relation.Demand == null
                ? V2RelationshipSummary(relation) : V2DemandPackageHint();
            SetProperty(vm, "AlliesOrderCurrentBackground", null);
            SetProperty(vm, "AlliesOrderCurrentFace", null);
            SetProperty(vm, "AlliesHelpCurrentBackground", null);
            SetProperty(vm, "AlliesHelpCurrentFace", null);
            vm.Allies_OrdersConfirmVis = false;
            RefreshV2DetailPanel(panel, relation, coalition, selectedPlayer);
            return;
        }
        // Allied branch; unlike the enemy branch it also skips null items. When there is no demand
        // and the native state reports a positive requesting type, the goods text and icon are
        // left as the native code set them.
        DemandItem demand = relation.Demand?.Items.FirstOrDefault(item => item != null && item.RemainingAmount > 0);
        if (demand != null)
        {
            vm.AlliesSelectedGoods = WithVanillaGoodsIconSpacing(Text("Verbündet — ", "Allied — ") +
                V2StatusText(relation, coalition, selectedPlayer));
            SetProperty(vm, "AlliesRequestedGoodsCurrent", GetAlliesGoodsIcon(demand.GoodId));
        }
        else if (GameData.Instance.lastGameState.skirmish_player_requesting_type[selectedPlayer] <= 0)
        {
            vm.AlliesSelectedGoods = Text("Verbündet — ", "Allied — ") + V2StatusText(relation, coalition, selectedPlayer);
            SetProperty(vm, "AlliesRequestedGoodsCurrent", null);
        }
        // An ultimatum demand replaces the help text with the package hint and clears the help
        // images; any other state shows the relationship summary.
        if (relation.Demand != null && relation.Demand.IsUltimatum)
        {
            vm.AlliesSelectedHelp = V2DemandPackageHint();
            SetProperty(vm, "AlliesHelpCurrentBackground", null);
            SetProperty(vm, "AlliesHelpCurrentFace", null);
        }
        else vm.AlliesSelectedHelp = V2RelationshipSummary(relation);
        vm.AlliesSelectedOrder = V2ActionHint(relation, coalition);
        RefreshV2DetailPanel(panel, relation, coalition, selectedPlayer);
    }
    /// <summary>
    /// Returns true only after it has written AlliesCommandsRolloverText; false leaves the rollover
    /// text to the caller. All reads of the shared diplomacy state happen under _gate, and nothing
    /// is handled while the map is inactive or disabled.
    /// </summary>
    private bool HandleRollover(object sender)
    {
        NoteLane(LaneUiPanel);
        lock (_gate)
        {
            if (!_mapActive || _mapDisabled || sender == null) return false;
            PropertyInfo commandParameterProperty = sender.GetType().GetProperty(
                "CommandParameter", BindingFlags.Instance | BindingFlags.Public);
            string parameter = commandParameterProperty?.GetValue(sender, null) as string;
            // "Diplomacy:Select:6" maps to slot 6. Otherwise only plain digits parse, because
            // NumberStyles.None rejects signs and spaces: "3" gives 3, while "-1", " 3" or
            // "Request" give -1.
            int visibleIndex = parameter == "Diplomacy:Select:6"
                ? 6
                : int.TryParse(parameter, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                    ? parsed : -1;
            // The index must name a visible player and never exceed 6, the highest portrait slot.
            if (visibleIndex >= 0 && visibleIndex < _visiblePlayers.Count && visibleIndex <= 6)
            {
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText =
                    V2PlayerName(_visiblePlayers[visibleIndex]);
                return true;
            }
            if (parameter?.StartsWith("Diplomacy:Alliance", StringComparison.Ordinal) == true)
            {
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText =
                    Text("Den ausgewählten Verbündeten verwalten", "Manage the selected ally");
                return true;
            }
            if (parameter == "Diplomacy:Overview")
            {
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText = _v2OverviewVisible
                    ? Text("Zurück zur Einzelansicht", "Back to the single view")
                    : Text("Bündnismitglieder und Lehnsverhältnisse verwalten", "Manage alliance members and fealty");
                return true;
            }
            // The break label depends on whether the selected player's relation holds a breakable
            // agreement. A selected id of zero or less, or a missing coalition or relation, falls
            // back to "End alliance".
            if (parameter == "Diplomacy:Break")
            {
                int selected = SelectedPlayer(CurrentAlliesPanel());
                bool hasAgreement = selected > 0 && _playerCoalition.TryGetValue(selected, out string coalitionId) &&
                                   _relations.TryGetValue(coalitionId, out RelationState relation) &&
                                   V2HasBreakableAgreement(relation);
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText = hasAgreement
                    ? Text("Abkommen aufkündigen", "End agreement")
                    : Text("Bündnis aufkündigen", "End alliance");
                return true;
            }
            object panel = CurrentAlliesPanel();
            int player = SelectedPlayer(panel);
            // The remaining parameters need a selected player; without one the rollover is left
            // unhandled.
            if (player <= 0) return false;
            // Any player with a known relation gets relation-specific request text here, allied or
            // not. The later plain "Request" branch therefore only covers players with no
            // coalition or relation mapping.
            if (parameter == "Request" && _playerCoalition.TryGetValue(player, out string rolloverCoalitionId) &&
                _relations.TryGetValue(rolloverCoalitionId, out RelationState rolloverRelation))
            {
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText = V2RequestRolloverText(rolloverRelation, player);
                return true;
            }
            // For allied players only the request text above is produced; every other parameter
            // stays with the caller.
            if (IsCoalitionAllied(player)) return false;
            if (parameter == "Request")
            {
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText = Text(
                    "Bündnis anfragen", "Request alliance");
                return true;
            }
            if (parameter == "Orders")
            {
                CrusaderDE.MainViewModel.Instance.AlliesCommandsRolloverText = Text(
                    "Befehle sind nur für Verbündete verfügbar.", "Orders are available to allies only.");
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Returns true at once if the layout was already applied to the tracked panel. Otherwise it
    /// confirms that all six element kinds exist for slots 0 through 6 and returns false on the
    /// first missing one, moving nothing. The widening is therefore all or nothing.
    /// </summary>
    private bool EnsureActivePortraitLayout(object panel)
    {
        if (_portraitLayoutApplied) return true;
        for (int slot = 0; slot < 6; slot++)
        {
            string suffix = slot.ToString(CultureInfo.InvariantCulture);
            if (FindElement(panel, "EuropeDiplomacyFaceBackground" + suffix) == null ||
                FindElement(panel, "EuropeDiplomacyFace" + suffix) == null ||
                FindElement(panel, "EuropeDiplomacyHumanBorder" + suffix) == null ||
                FindElement(panel, "EuropeDiplomacyRequested" + suffix) == null ||
                FindElement(panel, "EuropeDiplomacyHelp" + suffix) == null ||
                FindElement(panel, "EuropeDiplomacyOrdersPip" + suffix) == null)
            {
                return false;
            }
        }
        // Slot 6 elements are only checked for presence; their positions are not changed here.
        if (FindElement(panel, "EuropeDiplomacyFaceBackground6") == null ||
            FindElement(panel, "EuropeDiplomacyFace6") == null ||
            FindElement(panel, "EuropeDiplomacyHumanBorder6") == null ||
            FindElement(panel, "EuropeDiplomacyRequested6") == null ||
            FindElement(panel, "EuropeDiplomacyHelp6") == null ||
            FindElement(panel, "EuropeDiplomacyOrdersPip6") == null)
        {
            return false;
        }
        for (int slot = 0; slot < 6; slot++)
        {
            string suffix = slot.ToString(CultureInfo.InvariantCulture);
            // Slots move to x = 10 + 100·slot. For slot 2 that is 210, with the requested icon at
            // (270, 48), the help icon at (270, 120) and the orders pip at (202, 120).
            float x = 10f + 100f * slot;
            SetThicknessProperty(FindElement(panel, "EuropeDiplomacyFaceBackground" + suffix), "Margin",
                x, 60f, 0f, 0f);
            SetThicknessProperty(FindElement(panel, "EuropeDiplomacyFace" + suffix), "Margin", x, 60f, 0f, 0f);
            SetThicknessProperty(FindElement(panel, "EuropeDiplomacyHumanBorder" + suffix), "Margin",
                x, 60f, 0f, 0f);
            SetThicknessProperty(FindElement(panel, "EuropeDiplomacyRequested" + suffix), "Margin",
                x + 60f, 48f, 0f, 0f);
            SetThicknessProperty(FindElement(panel, "EuropeDiplomacyHelp" + suffix), "Margin",
                x + 60f, 120f, 0f, 0f);
            SetThicknessProperty(FindElement(panel, "EuropeDiplomacyOrdersPip" + suffix), "Margin",
                x - 8f, 120f, 0f, 0f);
        }
        _portraitLayoutApplied = true;
        Log("ui_integration", "status=vanilla_portraits_extended");
        return true;
    }
    /// <summary>
    /// Undoes EnsureActivePortraitLayout. A null panel only clears the tracking fields.
    /// </summary>
    private void RestoreVanillaPortraitLayout(object panel)
    {
        if (panel == null)
        {
            _portraitLayoutApplied = false;
            _portraitLayoutPanel = null;
            return;
        }
        object title = FindElement(panel, "EuropeDiplomacyTitle");
        if (title != null) SetProperty(title, "Text", VanillaAlliesTitle());
        HideV2DetailPanel(panel);
        // Margins are moved back only on the panel that was extended. The title and the native
        // detail view are restored either way.
        if (!_portraitLayoutApplied || !ReferenceEquals(_portraitLayoutPanel, panel))
        {
            _portraitLayoutApplied = false;
            _portraitLayoutPanel = null;
            return;
        }
        for (int slot = 0; slot < 6; slot++)
        {
            string suffix = slot.ToString(CultureInfo.InvariantCulture);
            // Restored slots use x = 60 + 100·slot, exactly 50 to the right of the widened
            // positions; slot 0 goes back from 10 to 60. The icon offsets match those used in
            // EnsureActivePortraitLayout.
            float x = 60f + 100f * slot;
            SetThicknessPropertyIfPresent(FindElement(panel, "EuropeDiplomacyFaceBackground" + suffix),
                x, 60f);
            SetThicknessPropertyIfPresent(FindElement(panel, "EuropeDiplomacyFace" + suffix), x, 60f);
            SetThicknessPropertyIfPresent(FindElement(panel, "EuropeDiplomacyHumanBorder" + suffix),
                x, 60f);
            SetThicknessPropertyIfPresent(FindElement(panel, "EuropeDiplomacyRequested" + suffix),
                x + 60f, 48f);
            SetThicknessPropertyIfPresent(FindElement(panel, "EuropeDiplomacyHelp" + suffix),
                x + 60f, 120f);
            SetThicknessPropertyIfPresent(FindElement(panel, "EuropeDiplomacyOrdersPip" + suffix),
                x - 8f, 120f);
        }
        // Button visibility goes back to the native set: the extra slot and break are hidden, and
        // orders, send and request are shown.
        SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacySlot6"), false);
        SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacyBreak"), false);
        SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacyOrders"), true);
        SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacySend"), true);
        SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacyRequest"), true);
        _portraitLayoutApplied = false;
        _portraitLayoutPanel = null;
    }
    /// <summary>
    /// Passing player 0 asks V2StatusText for the status without a specific selected player.
    /// </summary>
    private string StatusText(RelationState relation, CoalitionState coalition)
        => V2StatusText(relation, coalition, 0);
    private string DemandText(GoodsDemand demand) => V2DemandText(demand);
    /// <summary>
    /// The dictionaries are copied into new instances, so later changes to live prices or
    /// partitions do not change a snapshot that is still being serialized. Coalitions and relations
    /// go through CopyCoalition and CopyRelation, and the pending journals through their own copy
    /// helpers.
    /// </summary>
    private DiplomacySaveV1 SnapshotSave()
    {
        var save = new DiplomacySaveV1
        {
            MapFingerprint = _mapFingerprint,
            RosterFingerprint = _rosterFingerprint,
            LocalPlayerId = _localPlayer,
            LastProcessedDay = _lastProcessedDay,
            NativeDayAnchor = _lastObservedNativeDay,
            FrozenPrices = new Dictionary<int, int>(_frozenPrices),
            TeamPartition = CurrentSavedPartition(),
            OriginalTeamPartition = new Dictionary<int, int>(_originalTeamPartition),
            PendingTransfer = CopyPendingTransfer(_nativeTransferProbe),
            PendingPackage = DiplomacyTransferRecovery.Copy(_pendingPackage),
            PendingTeamTransition = CopyPendingTeamTransition(_pendingTeamTransition)
        };
        save.Coalitions.AddRange(_coalitions.Values.Select(CopyCoalition));
        save.Relations.AddRange(_relations.Values.Select(CopyRelation));
        return save;
    }
    /// <summary>
    /// Serializes one snapshot and keeps its bytes in _stableSavePayload until
    /// EndStableSaveSection. Calling it again before End throws, so sections must be paired and
    /// never nested.
    /// </summary>
    private void BeginStableSaveSection(string reason,
        IDictionary<int, int> logicalTeamPartition)
    {
        if (_stableSavePayload != null)
        {
            throw new InvalidOperationException("nested diplomacy stable-save section is not allowed");
        }
        DiplomacySaveV1 snapshot = SnapshotSave();
        if (logicalTeamPartition != null)
        {
            // A continuation of an already accepted command can run after native
            // teams have already been restored to the old relationships.  Keep the
            // live roster coordinates, but make the stable snapshot the accepted
            // destination so an interior save cannot roll back its continuation.
            snapshot.TeamPartition = new Dictionary<int, int>(logicalTeamPartition);
        }
        _stableSavePayload = DiplomacySaveV2Codec.Serialize(snapshot, _rules);
        // A null or empty reason is stored as "native_operation".
        _stableSaveReason = string.IsNullOrEmpty(reason) ? "native_operation" : reason;
    }
    /// <summary>
    /// Clears both fields, which allows the next BeginStableSaveSection.
    /// </summary>
    private void EndStableSaveSection()
    {
        _stableSavePayload = null;
        _stableSaveReason = null;
    }
    private DiplomacySaveV1 SnapshotRecoverySave()
    {
        // Team numbers never identify diplomatic relations.  Before native goods
        // are restored to their committed owners, preserve the current committed
        // legal journal and give members unique native numbers.  Restoring the
        // stale save numbers here can rejoin a just-ended coalition and make
        // recovery writes immediately disappear at the native transfer boundary.
        DiplomacySaveV1 save = SnapshotSave();
        // The partition comes from BuildTeamPartition rather than from the saved snapshot's team
        // numbers.
        save.TeamPartition = BuildTeamPartition(null, null, false);
        foreach (RelationState relation in save.Relations)
        {
            DiplomacyV2Submission.CancelAcceptedTeamTransition(
                relation.V2, save.LastProcessedDay);
        }
        // Recovery happens after native inventories may have been restored to
        // their begin-side owners.  Leaving the saved journal here can rearm
        // while the process is offline and make native allied numbers look like
        // a committed treaty.  Cancel the relationship and remove the journal.
        save.PendingTeamTransition = null;
        return save;
    }
    /// <summary>
    /// Serializing and then deserializing yields a base state built from fresh objects, in exactly
    /// the shape a save would restore. Any codec failure surfaces here as an exception.
    /// </summary>
    private DiplomacySaveV1 CaptureInventoryRecoveryBaseState()
    {
        return DiplomacySaveV2Codec.Deserialize(
            DiplomacySaveV2Codec.Serialize(SnapshotSave(), _rules), _rules);
    }
    /// <summary>
    /// Builds a recovery save only when a base state exists and a goods transfer probe or a pending
    /// package is open; otherwise it returns false with payload null.
    /// </summary>
    private bool TrySerializeInventoryRecovery(out byte[] payload)
    {
        payload = null;
        if (_inventoryRecoveryBaseState == null ||
            (_nativeTransferProbe == null && _pendingPackage == null))
        {
            return false;
        }
        NativeTransferProbe probe = _nativeTransferProbe;
        try
        {
            // Both live records are marked RollbackPending before the snapshot is built, so the
            // serialized recovery state describes a rollback. These flags stay set on the live
            // objects whether or not serialization succeeds.
            if (probe != null) probe.RollbackPending = true;
            if (_pendingPackage != null) _pendingPackage.RollbackPending = true;
            DiplomacySaveV1 snapshot = DiplomacyTransferRecovery.RecoverySnapshot(
                _inventoryRecoveryBaseState, CopyPendingTransfer(probe), _pendingPackage, _rules);
            payload = DiplomacySaveV2Codec.Serialize(snapshot, _rules);
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Restores in a fixed order: decode, check identity, validate the partition and coalitions,
    /// resolve the team journal, apply and recheck the partition, then replace live state and
    /// reconcile transfers. Every check that can reject the save runs before the first live
    /// dictionary is cleared.
    /// </summary>
    private void RestoreSave(byte[] payload)
    {
        DiplomacySaveV1 saved;
        try
        {
            saved = DiplomacySaveV2Codec.Deserialize(payload, _rules);
        }
        catch (Exception exception)
        {
            // Codec errors are wrapped so callers see one exception type for an unreadable
            // payload.
            throw new InvalidDataException("diplomacy save is corrupt or incompatible", exception);
        }
        bool compatibleMapIdentity = string.Equals(
            saved.MapFingerprint, _mapFingerprint, StringComparison.Ordinal);
        // The legacy map fingerprint is tried only when the current one does not match. A save
        // accepted that way must also match the native partition.
        bool legacyMapIdentity = !compatibleMapIdentity && string.Equals(
            saved.MapFingerprint, _legacyMapFingerprint, StringComparison.Ordinal);
        if (!compatibleMapIdentity && !legacyMapIdentity ||
            !string.Equals(saved.RosterFingerprint, _rosterFingerprint, StringComparison.Ordinal) ||
            saved.LocalPlayerId != _localPlayer)
        {
            throw new InvalidDataException("diplomacy save belongs to another map or roster");
        }
        HashSet<int> rosterSet = new HashSet<int>(_roster);
        HashSet<int> competingRosterPlayers = new HashSet<int>(_roster.Where(player => player != _localPlayer));
        int[] coalitionMembers = saved.Coalitions.SelectMany(coalition => coalition.MemberPlayerIds).ToArray();
        // Every rostered player has exactly one native team. Team zero on a loaded
        // save is therefore not a bootstrap marker; it is a corrupt partition.
        if (!new HashSet<int>(saved.TeamPartition.Keys).SetEquals(rosterSet) ||
            coalitionMembers.Length != coalitionMembers.Distinct().Count() ||
            !new HashSet<int>(coalitionMembers).SetEquals(competingRosterPlayers))
        {
            throw new InvalidDataException("diplomacy save player partition does not match the roster");
        }
        if (legacyMapIdentity && !LegacySaveMatchesNativePartition(saved))
            throw new InvalidDataException("legacy diplomacy save does not match the native team state");
        if (legacyMapIdentity) Log("saving", "status=legacy_map_fingerprint_migrated");
        Dictionary<string, RelationState> savedRelations = saved.Relations.ToDictionary(
            relation => relation.CoalitionId, StringComparer.Ordinal);
        int localTeamId = saved.TeamPartition[_localPlayer];

        // Validate both saved layers before touching live state.  A Boolean or a
        // team-number shortcut cannot masquerade as a committed coalition.
        foreach (var coalition in saved.Coalitions)
        {
            RelationState savedRelation = savedRelations[coalition.CoalitionId];
            int[] memberTeams = coalition.MemberPlayerIds
                .Select(player => saved.TeamPartition[player]).ToArray();
            bool teamsConsistent = memberTeams.Distinct().Count() == 1;
            bool legalTeamState = localTeamId > 0 && teamsConsistent && memberTeams[0] == localTeamId;
            if (!teamsConsistent || coalition.Allied != savedRelation.Allied ||
                savedRelation.Allied != legalTeamState)
            {
                throw new InvalidDataException("diplomacy save coalition/team state is inconsistent");
            }
        }

        // A journal classed TargetApplied means the live partition already equals the journal's
        // target; Conflict rejects the save. Without a journal, a zero team is accepted only when
        // the live partition already equals the saved one.
        bool rawTeamZero = saved.TeamPartition.Values.Any(team => team == 0);
        Dictionary<int, int> livePartition = CurrentSavedPartition();
        bool teamsAlreadySaved =
            saved.TeamPartition.All(entry => livePartition[entry.Key] == entry.Value);
        bool teamTargetApplied = false;
        if (saved.PendingTeamTransition != null)
        {
            DiplomacyTeamJournalDisposition teamDisposition =
                DiplomacyJournalRecovery.ClassifyTeamTransition(
                    livePartition, saved.PendingTeamTransition);
            teamTargetApplied = teamDisposition == DiplomacyTeamJournalDisposition.TargetApplied;
            if (teamDisposition == DiplomacyTeamJournalDisposition.Conflict)
                throw new InvalidDataException("saved team transition journal does not match the native save");
        }
        else if (rawTeamZero && !teamsAlreadySaved)
            throw new InvalidDataException("raw team-zero save state does not match the native save");
        // The saved partition is written to native teams only when it is not already live, the
        // journal target was not applied, and no zero team is present.
        if (!teamTargetApplied && !rawTeamZero && !teamsAlreadySaved &&
            !ApplyTeamPartition(saved.TeamPartition, "save_restore"))
        {
            throw new InvalidOperationException("saved diplomacy team partition was rejected");
        }
        // The live partition is read again and compared by sorted key, so dictionary order cannot
        // affect the result. The expected layer is the journal target when that was applied,
        // otherwise the saved partition.
        Dictionary<int, int> revalidatedBase = teamTargetApplied
            ? livePartition : CurrentSavedPartition();
        IReadOnlyDictionary<int, int> expectedBase = teamTargetApplied
            ? saved.PendingTeamTransition.TargetPartition : saved.TeamPartition;
        if (!revalidatedBase.OrderBy(entry => entry.Key).SequenceEqual(
                expectedBase.OrderBy(entry => entry.Key)))
        {
            throw new InvalidOperationException("attested save partition changed before ownership adoption");
        }
        // Live state changes start here, after every validation has passed.
        _originalTeamPartition.Clear();
        foreach (var original in saved.OriginalTeamPartition)
        {
            _originalTeamPartition.Add(original.Key, original.Value);
        }
        _frozenPrices.Clear();
        foreach (var price in saved.FrozenPrices)
        {
            _frozenPrices.Add(price.Key, price.Value);
        }
        // Always rebuild from the exact revalidated layer.  The initial native
        // game-start partition is transient and must never become a persistent
        // default-team inventory owner.
        RebuildTeamOwnership(revalidatedBase);
        if (!teamTargetApplied)
        {
            // Quarantine runs only when the saved partition is the live base. The partition is
            // checked again afterwards because these calls act on native state.
            int tribesStopped = QuarantineAlliedTribes(saved.TeamPartition);
            int projectilesDeleted = QuarantineAlliedProjectiles(saved.TeamPartition);
            int buildingFiresCleared = QuarantineAlliedBuildingFires(saved.TeamPartition);
            int aiTargetsCleared = QuarantineAlliedAiTargets(saved.TeamPartition);
            if (!LivePartitionMatches(saved.TeamPartition))
                throw new InvalidOperationException("saved diplomacy team partition changed during quarantine");
            Log("team_transaction", "status=save_partition_quarantined" +
                "|tribes_stopped=" + tribesStopped.ToString(CultureInfo.InvariantCulture) +
                "|projectiles_deleted=" + projectilesDeleted.ToString(CultureInfo.InvariantCulture) +
                "|building_fires_cleared=" + buildingFiresCleared.ToString(CultureInfo.InvariantCulture) +
                "|ai_targets_cleared=" + aiTargetsCleared.ToString(CultureInfo.InvariantCulture));
        }

        // Add would throw on a duplicate member, but the roster check above already rejected
        // duplicates.
        _coalitions.Clear();
        _playerCoalition.Clear();
        foreach (var coalition in saved.Coalitions)
        {
            _coalitions.Add(coalition.CoalitionId, coalition);
            foreach (int member in coalition.MemberPlayerIds) _playerCoalition.Add(member, coalition.CoalitionId);
        }
        _relations.Clear();
        foreach (var relation in saved.Relations)
        {
            _relations.Add(relation.CoalitionId, relation);
            // Relations that are not allied but whose V2 agreement still protects on the saved day
            // are queued in _v2PendingAgreementSafety.
            if (relation.V2 != null && !relation.Allied &&
                DiplomacyV2CombatRules.TreatyProtects(relation.Allied, relation.V2.Agreement,
                    relation.V2.AgreementUntilDay, saved.LastProcessedDay))
            {
                _v2PendingAgreementSafety.Add(relation.CoalitionId);
            }
        }
        if (!teamTargetApplied)
        {
            _transitionVerificationPartition = new Dictionary<int, int>(saved.TeamPartition);
            // Native starts sometimes disable the simulation. Keep the old armed
            // tick as marker-only evidence; the trusted real clock finishes it
            // before the first normal dispatcher pass is accepted.
            _transitionVerificationStartedTick = ReadSimulationTick();
        }
        _lastProcessedDay = saved.LastProcessedDay;
        // A negative anchor means none was saved, so the native bridge's current day is used
        // instead.
        _lastObservedNativeDay = saved.NativeDayAnchor >= 0
            ? saved.NativeDayAnchor
            : ScriptExtenderNativeBridge.CurrentDay();

        // Reconciliation: inventory WAL decisions and the save's
        // native snapshot plus pending transfer come from one atomic file.
        // Do not let a stale native deque run before reconciliation decides.
        _pendingTeamTransition = CopyPendingTeamTransition(saved.PendingTeamTransition);
        // A restored journal is tagged with this session's generation and map fingerprint; without
        // a journal these are reset to 0 and null.
        _pendingTransitionGeneration = _pendingTeamTransition == null
            ? 0 : _sessionGeneration;
        _pendingTransitionFingerprint = _pendingTeamTransition == null
            ? null : _mapFingerprint;
        // Keep only the attested legal layer as recovery state.  Do not retain
        // saved native teams/inventories or pending transfer journals; WAL/RAM
        // is the sole authority for reconstructing runtime transferable state.
        _inventoryRecoveryBaseState = DiplomacySaveV2Codec.Deserialize(payload, _rules);
        if (saved.PendingTransfer != null)
        {
            _nativeTransferProbe = RearmSavedTransferProbe(saved.PendingTransfer);
            _inventoryRestorePending = true;
            ReconcileSavedTransferProbe();
        }
        RestoreV2PendingPackage(saved.PendingPackage);
        // The recovery base is kept only while a transfer probe or a package is still open.
        if (_nativeTransferProbe == null && _pendingPackage == null)
            _inventoryRecoveryBaseState = null;
        // A journal whose target is already live is processed only after ownership and transfers
        // have been restored.
        if (teamTargetApplied) ProcessPendingTeamTransition("save_journal");
        // Recompute native-grid letter colours and friendly-fire policy
        // from actual saved team membership, not live relation fields.
        RebuildSavedTeamOwnership();
        Log("saving", "status=restored|day=" + _lastProcessedDay.ToString(CultureInfo.InvariantCulture) +
            "|clock=logical");
    }
    /// <summary>
    /// Settles a saved goods transfer. Completed native writes close it at once. A busy inventory
    /// section leaves it pending with transfers unavailable. Otherwise sender and recipient amounts
    /// are classified, and the transfer is completed, aborted, resumed, or left as it is.
    /// </summary>
    private void ReconcileSavedTransferProbe()
    {
        NativeTransferProbe probe = _nativeTransferProbe;
        if (probe == null)
        {
            _inventoryRestorePending = false;
            return;
        }
        // A save captured after the last native write but before completion must
        // close itself.  Do not rely on a later inventory increment that matches
        // and therefore cannot distinguish old from new inventory state.
        if (DiplomacyTransferRecovery.HasCompletedNativeWrites(CopyPendingTransfer(probe)))
        {
            _inventoryRestorePending = false;
            CompleteVerifiedNativeTransfer(probe, "save_journal");
            return;
        }
        if (!TryEnterNativeInventorySection(out IDisposable operation))
        {
            _inventoryRestorePending = true;
            _goodsTransfersUnavailable = true;
            return;
        }
        DiplomacyTransferJournalDisposition disposition;
        using (operation)
        {
            disposition = DiplomacyJournalRecovery.ClassifyTransfer(
                CopyPendingTransfer(probe),
                GoodAmount(ProbeSender(probe), probe.GoodId),
                GoodAmount(probe.TargetPlayer, probe.GoodId));
        }
        _inventoryRestorePending = false;
        // Completion needs no rollback request, a fully applied classification, and either no
        // progress record or both sides touched. Fully applied with only one side touched falls to
        // the abort branch and, since that is not a conflict, is then resumed.
        if (!probe.RollbackPending &&
            disposition == DiplomacyTransferJournalDisposition.FullyApplied &&
            (probe.Progress == null || probe.Progress.SenderTouched && probe.Progress.RecipientTouched))
        {
            CompleteVerifiedNativeTransfer(probe, "save_journal");
            _goodsTransfersUnavailable = false;
        }
        else if (probe.RollbackPending || probe.DirectAtomicTransfer ||
            disposition != DiplomacyTransferJournalDisposition.Unchanged)
        {
            // Resuming is allowed only for a non-direct transfer that was not asked to roll back
            // and whose classification was not a conflict.
            bool resumeProbe = !probe.RollbackPending && !probe.DirectAtomicTransfer &&
                disposition != DiplomacyTransferJournalDisposition.Conflict;
            // Abort returns null on success. "native_inventory_busy" only pauses transfers, and
            // any other text disables them with that reason.
            string abortFailure = AbortNativeTransferProbe();
            if (abortFailure == "native_inventory_busy")
            {
                // Another writer (or new gameplay) is temporarily using the
                // inventory section.  Never release or overlap that owner.
                _goodsTransfersUnavailable = true;
            }
            else if (abortFailure != null)
                DisableGoodsTransfers(abortFailure);
            else if (resumeProbe)
            {
                probe.RollbackPending = false;
                // A resumed probe gets a fresh start tick, so its timing is measured from this
                // session.
                probe.StartedTick = ReadSimulationTick();
                _nativeTransferProbe = probe;
            }
            else if (probe.DirectAtomicTransfer && probe.Purpose == DiplomacyTransferPurpose.Gift)
            {
                ShowMessage(Text(
                    "Eine beim Speichern noch unvollständige Gütersendung wurde zurückgenommen. Ihr könnt sie erneut senden.",
                    "A goods transfer that was incomplete when saving has been rolled back. You can send it again."));
            }
        }
        // The logged rollback flag reflects whichever probe remains after reconciliation, or false
        // when none does.
        Log("transfer", "status=save_journal_reconciled|disposition=" +
            disposition + "|rollback_pending=" +
            BoolText(_nativeTransferProbe != null && _nativeTransferProbe.RollbackPending));
    }
}
