/*
 * Runs the goods-transfer commands queued from the allies panel. It also records and shows why a
 * command was cancelled, queues coalition speech to play later, stages and runs relationship
 * decisions, and builds V2 personality and strategic inputs from native AI data. Each pump
 * re-checks its queued work against the session generation, map fingerprint, local player and live
 * relation before acting. It acts only inside a native inventory section and only when no restore,
 * probe, package or team transition is pending. Outcomes sit in a slot array indexed by players 1
 * to 8, ordered by a sequence counter. UI writes happen only on the frame thread, and only when no
 * native diplomacy section is held.
 */
using CrusaderDE;
using Enums;
using SHCDESE.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Runs the single pending goods command once it has passed every validity check. Stale
        /// commands are cancelled, and some of them record an outcome first. When other native work
        /// is in progress, or no inventory section can be entered, the command stays queued and
        /// only its status text is refreshed. A later pump then retries it.
        /// </summary>
        private void PumpPendingGoodsCommand()
        {
            PendingGoodsCommand command = _pendingGoodsCommand;
            if (command == null) return;
            if (command.Lifetime.Cancelled) { CancelPendingGoodsCommand("panel_closed"); return; }
            // A command issued for another session, map or local player is dropped without
            // recording any outcome.
            if (!_mapActive || _mapDisabled || _mapBootstrapPending ||
                command.Generation != _sessionGeneration ||
                !string.Equals(command.Fingerprint, _mapFingerprint, StringComparison.Ordinal) ||
                command.LocalPlayer != _localPlayer)
            {
                CancelPendingGoodsCommand("selection_or_session_changed"); return;
            }
            if (!IsGoodsCommandSelectionCurrent(command))
            {
                // An outcome is recorded only while the same panel is still the current allies
                // panel. If the target is no longer in _visiblePlayers it gets "party_gone";
                // otherwise it gets "reconfirm".
                if (!command.Lifetime.Cancelled && command.Panel == CurrentAlliesPanel())
                    RecordV2GoodsOutcome(command.TargetPlayer,
                        _visiblePlayers.Contains(command.TargetPlayer) ? "reconfirm" : "party_gone", true);
                CancelPendingGoodsCommand("selection_or_session_changed");
                return;
            }
            RelationState live;
            string liveId;
            // The command must still point at the very same RelationState object and keep the same
            // allied flag. For a demand command, the live demand must also be the same object and
            // still match the captured quote. Any mismatch records a specific reason before the
            // command is cancelled and that reason is shown.
            if (!_playerCoalition.TryGetValue(command.TargetPlayer, out liveId) ||
                !_relations.TryGetValue(liveId, out live) ||
                !ReferenceEquals(command.Relation, live) ||
                command.Allied != live.Allied ||
                (command.Demand != null && (!ReferenceEquals(command.Demand, live.Demand) || !SameGoodsDemandQuote(live.Demand, command.DemandQuote)))) {
                RecordV2GoodsCommandCancellation(command);
                CancelPendingGoodsCommand("selection_or_quote_changed");
                PresentV2GoodsCommandOutcome(command);
                return;
            }
            // Busy states leave the command queued; only the pending status line is updated.
            if (_inventoryRestorePending || _nativeTransferProbe != null || _pendingPackage != null ||
                _pendingTeamTransition != null)
            { PresentPendingGoodsCommand(); return; }
            IDisposable section; if (!TryEnterNativeInventorySection(out section)) { PresentPendingGoodsCommand(); return; }
            bool consumed = false, cancelledByParty = false;
            try
            {
                using (section)
                {
                    // The claim happens inside the section. If it fails, the panel was closed
                    // after the earlier lifetime check.
                    if (!command.Lifetime.TryClaim()) { CancelPendingGoodsCommand("panel_closed"); return; }
                    // From here the command counts as consumed. The pending slot is cleared before
                    // any engine call, so a failure below cannot run the same command a second
                    // time.
                    consumed = true; _pendingGoodsCommand = null; _pendingGoodsTarget = 0;
                    // If either player is no longer alive, no goods move and a "party_gone"
                    // cancellation is recorded.
                    if (!IsAlivePlayer(command.LocalPlayer) || !IsAlivePlayer(command.TargetPlayer))
                    {
                        cancelledByParty = true;
                        RecordV2GoodsOutcome(command.TargetPlayer, "party_gone", true);
                        Log("transfer", "status=command_cancelled|reason=party_gone"); return;
                    }
                    // There are three paths: a demand is filled as a package, an allied send goes
                    // through the native SendGoods action only if the probe started, and a
                    // non-allied send uses StartTransfer.
                    if (command.Demand != null) FulfillV2DemandPackage(command.TargetPlayer);
                    else if (command.Allied)
                    {
                        if (StartAlliedNativeTransferProbe(command.TargetPlayer, command.GoodId, command.Amount))
                            EngineInterface.GameAction(GameActionCommand.SendGoods, command.TargetPlayer, command.GoodId, command.Amount);
                    }
                    else StartTransfer(command.TargetPlayer, command.GoodId, command.Amount);
                }
            }
            finally
            {
                // This finally also runs after the early returns inside the using block, but it
                // acts only if the command was consumed and its panel is still current on the
                // frame thread. A completed non-demand send presses the panel's "Exit" button. A
                // demand or a party loss refreshes the panel instead, and a party loss then shows
                // its outcome text. UI exceptions go to DegradeUiRefresh and are not rethrown.
                try { if (consumed && CanPresentDiplomacyUi && command.Panel == CurrentAlliesPanel())
                { if (command.Demand == null && !cancelledByParty) _buttonTarget.Invoke(command.Panel, new object[] { "Exit" });
                    else RefreshVanillaDiplomacyUi(command.Panel);
                    if (cancelledByParty) PresentV2GoodsCommandOutcome(command); } }
                catch (Exception exception) { DegradeUiRefresh("goods_command_refresh", command.Panel, exception); }
            }
        }

        /// <summary>
        /// Shows a still-queued non-demand command as amount, good name and status text, for
        /// example "20 &lt;good&gt;: &lt;status&gt;". It also hides the confirm button so the order
        /// cannot be confirmed twice.
        /// </summary>
        private void PresentPendingGoodsCommand()
        {
            PendingGoodsCommand command = _pendingGoodsCommand;
            if (command == null || command.Lifetime.Cancelled || command.Demand != null || !CanPresentDiplomacyUi) return;
            try { if (MainViewModel.Instance == null || command.Panel != CurrentAlliesPanel()) return;
                MainViewModel.Instance.Allies_GoodConfirmVis = false;
                MainViewModel.Instance.AlliesGoods_Info = command.Amount.ToString(CultureInfo.InvariantCulture) + " " +
                    GoodName(command.GoodId, command.Amount) + ": " + PendingGoodsCommandStatusText(); }
            catch (Exception exception) { DegradeUiRefresh("goods_command_pending", command.Panel, exception); }
        }

        /// <summary>
        /// Empties every outcome slot and restarts the ordering sequence at zero.
        /// </summary>
        private void ResetV2GoodsOutcomes()
        {
            Array.Clear(_v2GoodsOutcomes, 0, _v2GoodsOutcomes.Length);
            _v2GoodsOutcomeSequence = 0;
        }

        private void ClearV2GoodsOutcome(int player)
        {
            // Ids outside 1 to 8 are ignored; slot 0 is never written.
            if (player >= 1 && player <= 8) _v2GoodsOutcomes[player] = null;
        }

        /// <summary>
        /// Stores at most one outcome per player; a new record replaces the old one. If the
        /// previous record has the same generation, fingerprint, day, reason and cancel flag, it is
        /// kept with its sequence number, so repeated pumps do not make it look newer.
        /// </summary>
        private void RecordV2GoodsOutcome(int player, string reason, bool cancelledOrder)
        {
            if (!_mapActive || _mapDisabled || player < 1 || player > 8) return;
            int day = Math.Max(0, _lastProcessedDay);
            V2GoodsOutcome previous = _v2GoodsOutcomes[player];
            if (previous != null && previous.Generation == _sessionGeneration &&
                previous.Fingerprint == _mapFingerprint && previous.Day == day &&
                previous.Reason == reason && previous.CancelledOrder == cancelledOrder) return;
            // The counter stops at long.MaxValue instead of wrapping to a negative value.
            if (_v2GoodsOutcomeSequence < long.MaxValue) _v2GoodsOutcomeSequence++;
            _v2GoodsOutcomes[player] = new V2GoodsOutcome {
                Player = player, Reason = reason, CancelledOrder = cancelledOrder, Day = day,
                Generation = _sessionGeneration, Fingerprint = _mapFingerprint, Sequence = _v2GoodsOutcomeSequence };
        }

        /// <summary>
        /// An outcome is current when it belongs to this session and map, still has visible days
        /// left, and its day is not in the future. Its age must also be below
        /// V2GoodsOutcomeMaximumAgeDays. For example, an outcome recorded on day 10 and checked on
        /// day 12 has age 2. The long cast keeps the subtraction from overflowing.
        /// </summary>
        private bool V2GoodsOutcomeCurrent(V2GoodsOutcome outcome)
        {
            int day = Math.Max(0, _lastProcessedDay);
            bool current = outcome != null && _mapActive && !_mapDisabled &&
                outcome.Generation == _sessionGeneration &&
                string.Equals(outcome.Fingerprint, _mapFingerprint, StringComparison.Ordinal) &&
                outcome.VisibleDaysRemaining > 0 && day >= outcome.Day && (long)day - outcome.Day < V2GoodsOutcomeMaximumAgeDays;
            // A cancelled order needs no further check. A demand-expired notice is hidden while
            // the coalition again has an open demand.
            if (!current || outcome.CancelledOrder) return current;
            string id;
            return !_playerCoalition.TryGetValue(outcome.Player, out id) ||
                !_relations.TryGetValue(id, out var relation) || relation.Demand == null;
        }

        /// <summary>
        /// For ids 1 to 8 this returns that player's current outcome. For 0 it returns the newest
        /// current cancellation, by highest Sequence, that is either "party_gone" or belongs to a
        /// player no longer visible. Any other id gives null.
        /// </summary>
        private V2GoodsOutcome FindV2GoodsOutcome(int player)
        {
            if (player >= 1 && player <= 8) return V2GoodsOutcomeCurrent(_v2GoodsOutcomes[player]) ? _v2GoodsOutcomes[player] : null;
            if (player != 0) return null;
            V2GoodsOutcome best = null;
            for (int p = 1; p <= 8; p++) { V2GoodsOutcome outcome = _v2GoodsOutcomes[p];
                if (!V2GoodsOutcomeCurrent(outcome) || !outcome.CancelledOrder) continue;
                if (outcome.Reason == "party_gone" || !_visiblePlayers.Contains(p))
                    if (best == null || outcome.Sequence > best.Sequence) best = outcome; }
            return best;
        }

        private string V2GoodsOutcomeText(int player)
        {
            V2GoodsOutcome outcome = FindV2GoodsOutcome(player);
            if (outcome == null) return string.Empty;
            // Unknown reasons, including "reconfirm", fall through to the ask-to-confirm-again
            // wording.
            string reason = outcome.Reason == "party_gone" ? Text("eine Vertragspartei ist ausgefallen", "a party is no longer available")
                : outcome.Reason == "relationship_changed" ? Text("das Bündnis hat sich geändert", "the alliance has changed")
                : outcome.Reason == "demand_fulfilled" ? Text("die Forderung ist bereits erfüllt", "the demand is already fulfilled")
                : outcome.Reason == "demand_partial" ? Text("die Forderung wurde inzwischen teilweise erfüllt", "the demand has since been partly fulfilled")
                : outcome.Reason == "demand_expired" ? Text("die Forderung ist abgelaufen", "the demand has expired")
                : outcome.Reason == "demand_withdrawn" ? Text("die Forderung ist nicht mehr offen", "the demand is no longer open")
                : outcome.Reason == "demand_changed" ? Text("die Forderung hat sich geändert", "the demand has changed")
                : Text("der Auftrag muss erneut bestätigt werden", "the order needs to be confirmed again");
            // A cancelled order reads as a transfer that was not executed. Any other outcome reads
            // as an expired demand from that player.
            string text = outcome.CancelledOrder
                ? string.Format(CultureInfo.InvariantCulture, Text("Sendung an {0} abgebrochen: {1}. Dieser Auftrag wurde nicht ausgeführt.",
                    "Transfer to {0} cancelled: {1}. This order was not executed."), V2PlayerName(outcome.Player), reason)
                : string.Format(CultureInfo.InvariantCulture, Text("Forderung von {0} abgelaufen.",
                    "Demand from {0} expired."), V2PlayerName(outcome.Player));
            string id;
            if (!outcome.CancelledOrder && _playerCoalition.TryGetValue(outcome.Player, out id) && _relations.TryGetValue(id, out var relation)) {
                // Remaining pause is the blocked-until day minus today, never below 0. For
                // example, blocked until day 15 on day 12 gives 3 days, so the note is added; on
                // day 15 or later it is left out.
                int remaining = Math.Max(0, relation.RelationshipBlockedUntilDay - Math.Max(0, _lastProcessedDay));
                if (remaining > 0) text += " " + string.Format(CultureInfo.InvariantCulture,
                    Text("Kontaktpause: noch {0} Tage.", "Contact pause: {0} days remaining."), remaining);
            }
            return text;
        }

        /// <summary>
        /// Uses up one visible day for each new game day on which the outcome is shown. On a first
        /// showing, LastVisibleDay is negative, so only the day is recorded. Showing it on day 5
        /// and again on day 5 costs nothing; showing it on day 6 then decrements the count.
        /// </summary>
        private void NoteV2GoodsOutcomeShown(int player)
        {
            V2GoodsOutcome outcome = FindV2GoodsOutcome(player);
            if (outcome == null) return;
            int day = Math.Max(0, _lastProcessedDay);
            if (outcome.LastVisibleDay >= 0 && day > outcome.LastVisibleDay) outcome.VisibleDaysRemaining--;
            outcome.LastVisibleDay = day;
        }

        /// <summary>
        /// Picks the most specific reason, in order: "party_gone", "relationship_changed", then for
        /// demands fulfilled, expired, withdrawn and changed or partial. A non-demand command with
        /// an unchanged relation keeps "reconfirm".
        /// </summary>
        private void RecordV2GoodsCommandCancellation(PendingGoodsCommand command)
        {
            string id;
            string reason = "reconfirm";
            if (!_playerCoalition.TryGetValue(command.TargetPlayer, out id) || !_relations.TryGetValue(id, out var current))
                reason = "party_gone";
            else if (command.Allied != current.Allied) reason = "relationship_changed";
            else if (command.Demand != null) {
                GoodsDemand live = current.Demand, quote = command.DemandQuote;
                if ((live != null && live.Complete) || (command.Demand != null && command.Demand.Complete)) reason = "demand_fulfilled";
                else if (command.DemandQuote != null && _lastProcessedDay >= command.DemandQuote.ExpiresDay) reason = "demand_expired";
                else if (live == null) reason = "demand_withdrawn";
                else if (!SameGoodsDemandQuote(live, quote)) { reason = "demand_changed";
                    // A change counts as partial delivery only if the issue and expiry days and
                    // the item count are unchanged. Some item with the same good and required
                    // amount must also show more delivered now than in the quote. For example, 25
                    // of 50 delivered now against 10 of 50 in the quote gives "demand_partial".
                    if (quote != null && live.IssuedDay == quote.IssuedDay && live.ExpiresDay == quote.ExpiresDay &&
                        live.Items != null && quote.Items != null && live.Items.Length == quote.Items.Length) {
                        for (int i = 0; i < live.Items.Length; i++) { DemandItem now = live.Items[i], then = quote.Items[i];
                            if (now != null && then != null && now.GoodId == then.GoodId && now.RequiredAmount == then.RequiredAmount &&
                                now.DeliveredAmount > then.DeliveredAmount) { reason = "demand_partial"; break; } } } } }
            RecordV2GoodsOutcome(command.TargetPlayer, reason, true);
        }

        /// <summary>
        /// Shows the outcome only for non-demand commands. The allies panel and the send-goods view
        /// must be visible, and the same player must still be selected as when the command was
        /// issued. Showing it also counts a visible day.
        /// </summary>
        private void PresentV2GoodsCommandOutcome(PendingGoodsCommand command)
        {
            if (command.Demand != null || !CanPresentDiplomacyUi || command.Panel != CurrentAlliesPanel()) return;
            try {
                MainViewModel vm = MainViewModel.Instance;
                if (vm == null || !vm.AlliesPanelVisible || !vm.Allies_SendGoodsViewVis ||
                    SelectedPlayer(command.Panel) != command.SelectionPlayer) return;
                NoteV2GoodsOutcomeShown(command.TargetPlayer);
                vm.AlliesGoods_Info = V2GoodsOutcomeText(command.TargetPlayer); vm.Allies_GoodConfirmVis = false;
            } catch (Exception exception) { DegradeUiRefresh("goods_command_outcome", command.Panel, exception); }
        }

        /// <summary>
        /// UI may only be touched on the recorded frame thread. The value 0 means no frame thread
        /// has been recorded, and nothing is shown while a native diplomacy section is held.
        /// </summary>
        private bool CanPresentDiplomacyUi
        {
            get
            {
                return !IsNativeDiplomacySectionHeld &&
                    _frameThreadId != 0 && Thread.CurrentThread.ManagedThreadId == _frameThreadId;
            }
        }

        private void DeferCoalitionSpeech(CoalitionState coalition, string tag, string stem)
        {
            if (coalition == null || _mapDisabled) return;
            string key = coalition.CoalitionId + "\n" + tag + "\n" + stem;
            // The queue holds at most 64 entries, and anything past that is
            // dropped. A key already queued is ignored, so the same coalition, tag and stem is
            // never queued twice. The key is removed when the entry leaves the queue.
            if (_deferredSpeech.Count >= 64 || !_deferredSpeechKeys.Add(key)) return;
            // Each entry is stamped with generation and fingerprint, so a flush after a session or
            // map change discards it instead of playing it.
            _deferredSpeech.Enqueue(new DeferredDiplomacySpeech { Key = key, CoalitionId = coalition.CoalitionId,
                MediaTag = tag, FileStem = stem, Generation = _sessionGeneration, Fingerprint = _mapFingerprint });
        }

        private void ClearDeferredDiplomacyUi()
        {
            _deferredSpeech.Clear(); _deferredSpeechKeys.Clear();
        }

        /// <summary>
        /// Plays at most one current entry per call. Stale entries, from another session or map or
        /// for a coalition that no longer exists, are discarded and the loop goes on to the next
        /// one. If playback fails, the entry stays at the head of the queue and is retried on a
        /// later flush.
        /// </summary>
        private void FlushDeferredDiplomacyUi()
        {
            if (!CanPresentDiplomacyUi) return;
            if (!_mapActive || _mapDisabled) { ClearDeferredDiplomacyUi(); return; }
            while (_deferredSpeech.Count > 0)
            {
                DeferredDiplomacySpeech pending = _deferredSpeech.Peek();
                CoalitionState coalition;
                bool current = pending.Generation == _sessionGeneration &&
                    string.Equals(pending.Fingerprint, _mapFingerprint, StringComparison.Ordinal) &&
                    _coalitions.TryGetValue(pending.CoalitionId, out coalition);
                if (current && !TryPlayCoalitionSpeechNow(_coalitions[pending.CoalitionId], pending.MediaTag, pending.FileStem)) return;
                _deferredSpeech.Dequeue(); _deferredSpeechKeys.Remove(pending.Key);
                // Returning after one playback keeps speech to one line per flush.
                if (current) return;
            }
        }

        private string DiplomacyCoalitionNames(CoalitionState coalition)
        {
            // Member names are joined in ascending player-id order, so the same coalition always
            // gives the same string.
            return string.Join(", ", coalition.MemberPlayerIds.OrderBy(p => p).Select(player => V2PlayerName(player)).ToArray());
        }

        /// <summary>
        /// Takes a snapshot of a decision the player may confirm later. It returns null if the map
        /// is inactive, the coalition or relation is missing, a decision is already pending, the
        /// kind is not eligible today, or no contract string can be built. The contract string lets
        /// a later check notice any change in the underlying relation.
        /// </summary>
        private RelationshipDecisionQuote CaptureRelationshipDecision(string id, int player,
            DiplomacyV2RelationshipDecisionKind kind)
        {
            CoalitionState coalition;
            RelationState relation;
            if (!_mapActive || _mapDisabled || !_coalitions.TryGetValue(id, out coalition) ||
                !_relations.TryGetValue(id, out relation) ||
                DiplomacyV2RelationshipDecisions.HasPending(relation.V2) ||
                !DiplomacyV2RelationshipDecisions.Eligible(relation, kind, Math.Max(0, _lastProcessedDay)))
                return null;
            string contract = DiplomacyV2RelationshipDecisions.Contract(relation, coalition,
                _localPlayer, player, kind);
            if (contract == null) return null;
            return new RelationshipDecisionQuote {
                CoalitionId = id, TargetPlayer = player, LocalPlayer = _localPlayer,
                Generation = _sessionGeneration, Fingerprint = _mapFingerprint,
                Contract = contract, Kind = kind, Names = DiplomacyCoalitionNames(coalition) };
        }

        /// <summary>
        /// Checks everything again at confirm time: session, map, local player, no pending
        /// decision, both players alive and eligibility. For an alliance offer it also checks that
        /// the alliance can be joined. Finally it rebuilds the contract and compares it ordinally
        /// with the quoted one.
        /// </summary>
        private bool IsCurrentRelationshipDecision(RelationshipDecisionQuote quote)
        {
            CoalitionState coalition;
            RelationState relation;
            return quote != null && _mapActive && !_mapDisabled && !_mapBootstrapPending &&
                quote.Generation == _sessionGeneration && quote.LocalPlayer == _localPlayer &&
                string.Equals(quote.Fingerprint, _mapFingerprint, StringComparison.Ordinal) &&
                _coalitions.TryGetValue(quote.CoalitionId, out coalition) &&
                _relations.TryGetValue(quote.CoalitionId, out relation) &&
                !DiplomacyV2RelationshipDecisions.HasPending(relation.V2) &&
                IsAlivePlayer(quote.LocalPlayer) && IsAlivePlayer(quote.TargetPlayer) &&
                (quote.Kind != DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer || CanJoinAlliance(quote.CoalitionId)) &&
                DiplomacyV2RelationshipDecisions.Eligible(relation, quote.Kind, Math.Max(0, _lastProcessedDay)) &&
                string.Equals(quote.Contract, DiplomacyV2RelationshipDecisions.Contract(relation, coalition,
                    _localPlayer, quote.TargetPlayer, quote.Kind), StringComparison.Ordinal);
        }

        /// <summary>
        /// Only stages the decision under _gate; PumpPendingRelationshipDecisions runs it later. A
        /// declined alliance offer is staged as a rejection. Once staged, the decision is copied
        /// into the recovery base, so an inventory restore keeps it.
        /// </summary>
        private void StageRelationshipDecision(RelationshipDecisionQuote quote, bool accepted = true)
        {
            lock (_gate)
            {
                if (!IsCurrentRelationshipDecision(quote)) return;
                DiplomacyV2RelationshipDecisionKind kind = quote.Kind;
                if (kind == DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer && !accepted)
                    kind = DiplomacyV2RelationshipDecisionKind.RejectAllianceOffer;
                RelationState relation = _relations[quote.CoalitionId];
                if (!DiplomacyV2RelationshipDecisions.Stage(relation, _coalitions[quote.CoalitionId],
                    _localPlayer, quote.TargetPlayer, Math.Max(0, _lastProcessedDay), kind, quote.Contract)) return;
                CopyRelationshipDecisionToInventoryBase(relation);
            }
        }

        private void CopyRelationshipDecisionToInventoryBase(RelationState live)
        {
            // Without a recovery base, or without a matching saved relation that has V2 state,
            // nothing is copied.
            if (_inventoryRecoveryBaseState == null) return;
            RelationState saved = _inventoryRecoveryBaseState.Relations
                .FirstOrDefault(r => r.CoalitionId == live.CoalitionId);
            if (saved != null && saved.V2 != null)
                DiplomacyV2RelationshipDecisions.CopyPendingDecision(live.V2, saved.V2);
        }

        /// <summary>
        /// Runs staged decisions in ordinal coalition-id order over a copied key list, and does
        /// nothing while any other native work is pending. A decision that no longer matches the
        /// relation is cleared without running.
        /// </summary>
        private void PumpPendingRelationshipDecisions()
        {
            if (!_mapActive || _mapDisabled || _mapBootstrapPending || _inventoryRestorePending ||
                _nativeTransferProbe != null || _pendingPackage != null || _pendingTeamTransition != null) return;
            foreach (string id in _relations.Keys.OrderBy(value => value, StringComparer.Ordinal).ToArray())
            {
                RelationState relation = _relations[id];
                CoalitionState coalition = _coalitions[id];
                if (!DiplomacyV2RelationshipDecisions.HasPending(relation.V2)) continue;
                if (!DiplomacyV2RelationshipDecisions.Matches(relation, coalition, _localPlayer,
                    Math.Max(0, _lastProcessedDay))) { DiplomacyV2RelationshipDecisions.Clear(relation.V2); continue; }
                IDisposable section;
                // If no section can be entered, the whole pump stops and the decision stays
                // pending for a later pass.
                if (!TryEnterNativeInventorySection(out section)) return;
                using (section)
                {
                    DiplomacyManagedStateMemento memento = null;
                    try {
                        int target = relation.V2.PendingRelationshipDecisionPlayerId;
                        if (!IsAlivePlayer(_localPlayer) || !IsAlivePlayer(target)) { DiplomacyV2RelationshipDecisions.Clear(relation.V2); continue; }
                        DiplomacyV2RelationshipDecisionKind kind = relation.V2.PendingRelationshipDecision;
                        // The memento is taken before the pending marker is cleared. If the action
                        // throws, restoring it brings back both the prior state and the pending
                        // decision, and the failure is logged as deferred.
                        memento = CaptureManagedStateMemento();
                        DiplomacyV2RelationshipDecisions.Clear(relation.V2);
                        if (kind == DiplomacyV2RelationshipDecisionKind.EndAlliance) {
                            PlayerBreakOne(id);
                            // Ending an alliance must leave a PlayerBreakOne team transition
                            // journaled for this coalition; if it does not, the step is rolled
                            // back.
                            if (_pendingTeamTransition == null || _pendingTeamTransition.CoalitionId != id || _pendingTeamTransition.Kind != DiplomacyTeamTransitionKind.PlayerBreakOne)
                                throw new InvalidOperationException("Alliance end was not journaled");
                        }
                        else if (kind == DiplomacyV2RelationshipDecisionKind.EndAgreement)
                            ExecuteBoundAgreementEnd(coalition, relation);
                        else if (kind == DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer ||
                                 kind == DiplomacyV2RelationshipDecisionKind.RejectAllianceOffer) {
                            ResolveSpontaneousOffer(id, _sessionGeneration, _mapFingerprint,
                                kind == DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer);
                            // If the offer is still pending and no team transition was started,
                            // the answer did not take effect, so the step is rolled back.
                            if (relation.PendingOffer && _pendingTeamTransition == null)
                                throw new InvalidOperationException("Alliance answer was not committed");
                        }
                    } catch (Exception exception) {
                        if (memento != null) RestoreManagedStateMemento(memento);
                        try { Log("relationship_decision", "status=deferred|reason=" + Safe(exception.GetType().Name)); } catch { }
                    } finally { PublishCombatProtectionSnapshot(); }
                }
                // Stops after any team transition is pending, so at most one runs at a time; later
                // coalitions wait for the next pump.
                if (_pendingTeamTransition != null) return;
            }
        }

        /// <summary>
        /// Breaks the agreement in the V2 state machine as of today, then tells the player and logs
        /// the break as done by the player.
        /// </summary>
        private void ExecuteBoundAgreementEnd(CoalitionState coalition, RelationState relation)
        {
            DiplomacyV2StateMachine.BreakAgreementByPlayer(relation, Math.Max(0, _lastProcessedDay), coalition.Target, _rules);
            ShowMessage(DiplomacyCoalitionNames(coalition) + " · " + Text("Das Abkommen wurde aufgekündigt. Vertrauen und Ansehen sind beschädigt.", "The agreement was ended. Trust and standing have suffered."));
            Log("agreement", "coalition=" + coalition.CoalitionId + "|status=broken|actor=player");
        }

        private void InitializeV2Relation(RelationState relation, CoalitionState coalition, int gameDay)
        {
            // The personality comes from the strongest member lord's native AI settings, as picked
            // by SelectV2CoalitionPersonalitySignal.
            DiplomacyV2PersonalitySignal signal = SelectV2CoalitionPersonalitySignal(coalition);
            DiplomacyV2Personality personality = DiplomacyV2PersonalityCatalog.SelectForLord(signal);
            DiplomacyV2StateMachine.Initialize(relation, gameDay, coalition.Target, personality.Kind,
                signal.LordId, coalition.StartingAlly);
        }

        /// <summary>
        /// Picks the member whose captured lord id is valid and whose clamped send_goods_margin is
        /// highest. On a tie the lower player id wins, and a coalition with no such member throws.
        /// That lord's native values are then turned into four scores clamped to 0 to 100.
        /// </summary>
        private DiplomacyV2PersonalitySignal SelectV2CoalitionPersonalitySignal(CoalitionState coalition)
        {
            int lordId = -1;
            int bestMargin = -1;
            int bestPlayer = int.MaxValue;
            InternalAIC best = default(InternalAIC);
            int lordCount = ScriptExtenderNativeBridge.AicCount();
            foreach (int player in coalition.MemberPlayerIds.OrderBy(value => value))
            {
                int aic;
                if (!_capturedLordIds.TryGetValue(player, out aic) || aic < 0 || aic >= lordCount) continue;
                InternalAIC candidate = ScriptExtenderNativeBridge.Aic(aic);
                int margin = DiplomacyBalance.ClampMargin(candidate.send_goods_margin);
                if (margin > bestMargin || (margin == bestMargin && player < bestPlayer)) { bestMargin = margin; lordId = aic; bestPlayer = player; best = candidate; }
            }
            if (lordId < 0) throw new InvalidOperationException("diplomacy V2 coalition has no personality signal");
            // Only positive buy and trade thresholds count toward buying, each capped at 100.
            int buying = PositiveAverage(best.buy_apples_at, best.buy_cheese_at, best.buy_bread_at,
                best.buy_wheat_at, best.buy_hops_at, best.trade_wood_at, best.trade_stone_at,
                best.trade_resources_at, best.trade_flour_at, best.trade_ale_at, best.trade_pitch_at);
            int defensive = AverageIncludingZero(best.chance_of_defensive1, best.chance_of_defensive2, best.chance_of_defensive3);
            int harrying = AverageIncludingZero(best.chance_of_harrasment1, best.chance_of_harrasment2, best.chance_of_harrasment3);
            int seiging = AverageIncludingZero(best.chance_of_seiging1, best.chance_of_seiging2, best.chance_of_seiging3);
            // Offensive uses the largest raw harassment or siege chance, without the 0 to 100
            // clamp the averages use.
            int offensive = Math.Max(best.chance_of_harrasment1, Math.Max(best.chance_of_harrasment2, Math.Max(best.chance_of_harrasment3,
                Math.Max(best.chance_of_seiging1, Math.Max(best.chance_of_seiging2, best.chance_of_seiging3)))));
            int trade = PositiveAverage(best.buy_weapons, best.trade_weapons_at);
            // For example, buying 40 with gold reserves gives commerce 28+20+12=60. Trade 30 with
            // a largest average of 40 gives military 25+10+20=55. Offensive 60 with harrying 20
            // gives aggression 15+45+5=65, and defensive 40 with margin 50 gives caution
            // 20+30+10=60.
            return new DiplomacyV2PersonalitySignal {
                LordId = lordId,
                SendGoodsMargin = bestMargin,
                CommerceOrientation = ClampSignal(28 + buying / 2 + (best.base_gold_reserves > 0 ? 12 : 0)),
                MilitaryOrientation = ClampSignal(25 + trade / 3 + Math.Max(defensive, Math.Max(harrying, seiging)) / 2),
                Aggression = ClampSignal(15 + Math.Max(0, offensive) * 3 / 4 + harrying / 4),
                Caution = ClampSignal(20 + defensive * 3 / 4 + bestMargin / 5),
            };
        }

        /// <summary>
        /// Clamps each value to 0 to 100 and keeps zeros in the mean; for example, 0, 50 and 100
        /// give 50. Null or empty input gives 0.
        /// </summary>
        private static int AverageIncludingZero(params int[] values)
        {
            return (values == null || values.Length == 0) ? 0 : values.Select(value => Math.Max(0, Math.Min(100, value))).Sum() / values.Length;
        }

        /// <summary>
        /// Drops values of zero or less and caps the rest at 100; for example, 0, 40 and 200 give
        /// (40+100)/2=70. With no positive values the result is 0.
        /// </summary>
        private static int PositiveAverage(params int[] values)
        {
            int[] positive = (values ?? new int[0]).Where(value => value > 0).Select(value => Math.Min(100, value)).ToArray();
            return positive.Length == 0 ? 0 : positive.Sum() / positive.Length;
        }

        private static int ClampSignal(int value) { return Math.Max(0, Math.Min(100, value)); }

        /// <summary>
        /// Totals the local side as local power plus every living allied coalition. Every other
        /// living coalition counts as one member and one capital and adds to the enemy totals. If
        /// this coalition is not allied, the local side is added to the enemy totals as well.
        /// Additions saturate instead of overflowing.
        /// </summary>
        private void RefreshV2StrategicContext(CoalitionState coalition, int gameDay)
        {
            RelationState relation;
            if (coalition == null || !_relations.TryGetValue(coalition.CoalitionId, out relation) || relation.V2 == null) return;
            CaptureV2LocalPower();
            int members = 0, capitals = 0, allies = relation.Allied ? 1 : 0;
            long economy = Math.Max(0, _v2LocalEconomy), military = Math.Max(0, _v2LocalMilitary), enemyEconomy = 0, enemyMilitary = 0;
            foreach (CoalitionState other in _coalitions.Values)
            {
                if (string.Equals(other.CoalitionId, coalition.CoalitionId, StringComparison.Ordinal) ||
                    !other.MemberPlayerIds.Any(IsAlivePlayer)) continue;
                RelationState otherRelation;
                if (_relations.TryGetValue(other.CoalitionId, out otherRelation) && otherRelation.Allied) {
                    allies++; economy = SaturatingAdd(economy, Math.Max(0, other.Economy));
                    military = SaturatingAdd(military, Math.Max(0, other.Military));
                } else { members++; capitals++;
                    enemyEconomy = SaturatingAdd(enemyEconomy, Math.Max(0, other.Economy));
                    enemyMilitary = SaturatingAdd(enemyMilitary, Math.Max(0, other.Military)); }
            }
            if (!relation.Allied) { enemyEconomy = SaturatingAdd(enemyEconomy, economy); enemyMilitary = SaturatingAdd(enemyMilitary, military); }
            // Urgent when this coalition's military is below two thirds of the enemy military,
            // with the enemy floored at 1. For example, 60 against 100 gives 180 < 200, so it is
            // urgent. Decimal arithmetic keeps the products from overflowing.
            bool militarilyUrgent = Math.Max(0, coalition.Military) * 3m < Math.Max(1L, enemyMilitary) * 2m;
            DiplomacyV2StateMachine.UpdateStrategicContext(relation, gameDay, coalition.Target,
                economy, military, coalition.Economy, coalition.Military, members, capitals, allies,
                enemyEconomy, enemyMilitary, militarilyUrgent);
        }

        /// <summary>
        /// Refreshes every living coalition before any strategic pass, so each strategic context
        /// reads refreshed Economy and Military values of the others. Ordinal id order keeps the
        /// passes in the same sequence every time.
        /// </summary>
        private void RefreshV2InteractionContext()
        {
            int gameDay = AbsoluteGameDay();
            CoalitionState[] active = _coalitions.Values
                .Where(value => value.MemberPlayerIds.Any(IsAlivePlayer))
                .OrderBy(value => value.CoalitionId, StringComparer.Ordinal)
                .ToArray();
            foreach (CoalitionState coalition in active) RefreshCoalition(coalition);
            foreach (CoalitionState coalition in active) RefreshV2StrategicContext(coalition, gameDay);
        }
    }
}
