/*
 * Moves goods between players and turns each confirmed transfer into diplomacy bookkeeping, and
 * handles alliance requests, offers, breaks and the team layout that follows from them. A direct
 * transfer enters the native inventory section, checks the parties and stocks, records a recovery
 * base state and publishes a probe as the single in-flight journal entry, then applies one line.
 * On failure the probe is aborted, and a failed rollback switches goods transfers off only after
 * the section has been left. Confirmed tributes update the vassal obligation, while local gifts
 * run gift bookkeeping inside a managed-state memento that is restored if it throws. Alliance
 * changes never set teams directly: they compute a mapping from player to native team 1..8 and
 * queue a team transition, and ApplyTeamPartition later records which teams this code owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using CrusaderDE;
using HarmonyLib;
using R3;
using SHCDESE.API;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Routes a confirmed transfer to its bookkeeping. A tribute needs exactly one allied
        /// relation whose vassal is the sender and whose overlord is the target. Because
        /// SingleOrDefault throws when two relations match, a duplicate obligation fails just like
        /// a missing one. Gifts go to CompleteTransfer only when the local player sent them; every
        /// other combination throws.
        /// </summary>
        private void CommitTransferBookkeeping(NativeTransferProbe probe, string transport)
        {
            if (probe.Purpose == DiplomacyTransferPurpose.Tribute)
            {
                RelationState tributary = _relations.Values.SingleOrDefault(value =>
                    value.Allied && value.V2 != null && value.V2.VassalPlayerId == ProbeSender(probe) &&
                    value.V2.VassalOverlordPlayerId == probe.TargetPlayer);
                // The obligation has to be due on the probe's own game day and match good and
                // amount exactly. For example, an obligation of 50 of one good against a probe
                // carrying 40 throws before any payment is registered.
                if (tributary == null ||
                    !DiplomacyV2Tribute.IsDue(tributary.V2, probe.GameDay) ||
                    tributary.V2.TributeGoodId != probe.GoodId ||
                    tributary.V2.TributeAmount != probe.Amount)
                {
                    throw new InvalidOperationException("tribute journal has no matching obligation");
                }
                // Uses the day stored in the probe, not the current day, so a payment counts for
                // the day its transfer was started on.
                DiplomacyV2Tribute.RegisterPayment(tributary.V2, probe.GameDay);
                DiplomacyV2StateMachine.RecordTributePaid(tributary.V2);
                // Tribute returns here, so it earns no gift merit, no demand credit, no thanks
                // speech and no alliance offer.
                return;
            }
            if (probe.Purpose != DiplomacyTransferPurpose.Gift || ProbeSender(probe) != _localPlayer)
            {
                throw new InvalidOperationException("unsupported transfer bookkeeping purpose");
            }
            CompleteTransfer(probe.TargetPlayer, probe.GoodId, probe.Amount, transport);
        }

        // Direct atomic path used by the captured UI gift quote. The mandatory
        // presentation invocation owns the package and performs the same
        // structural inventory-only recovery as the temporary interception. No
        // temporary native transfer button or root-frame scene search is involved.
        private bool TryAtomicTransfer(int targetPlayer, int goodId, int amount, out string failure)
        {
            // Sends from the local player as a Gift with transferDay -1, which the core turns into
            // the current absolute game day.
            return TryAtomicTransferFrom(_localPlayer, targetPlayer, goodId, amount, out failure);
        }

        /// <summary>
        /// Wraps the core in the native inventory section. If the section cannot be entered,
        /// nothing is read or changed and the caller gets "native_inventory_busy". The disposable
        /// is released before the failure string is inspected, so DisableGoodsTransfers never runs
        /// inside the section.
        /// </summary>
        private bool TryAtomicTransferFrom(
            int senderPlayer,
            int targetPlayer,
            int goodId,
            int amount,
            out string failure,
            DiplomacyTransferPurpose purpose = DiplomacyTransferPurpose.Gift,
            int transferDay = -1)
        {
            IDisposable nativeInventory;
            if (!TryEnterNativeInventorySection(out nativeInventory))
            {
                failure = "native_inventory_busy";
                return false;
            }
            bool success;
            using (nativeInventory)
            {
                success = TryAtomicTransferFromCore(
                    senderPlayer,
                    targetPlayer,
                    goodId,
                    amount,
                    out failure,
                    purpose,
                    transferDay);
            }
            // The core appends ";rollback_failed" only when AbortNativeTransferProbe returned a
            // non-null result, so this substring test is the only signal that a rollback went
            // wrong.
            if (!success && failure != null && failure.Contains("rollback_failed"))
            {
                // Disable only after the native critical section has been left.
                // The latched state remains fail-closed and residual recovery
                // retains priority on any later successfully entered section.
                DisableGoodsTransfers("atomic_rollback_pending");
            }
            return success;
        }

        /// <summary>
        /// Runs its checks in order: parties, purpose, journal, readable amounts, sender stock,
        /// recipient overflow. Each check returns a distinct failure code before any native change.
        /// Only after every check passes is the recovery base captured and the probe published.
        /// </summary>
        private bool TryAtomicTransferFromCore(
            int senderPlayer,
            int targetPlayer,
            int goodId,
            int amount,
            out string failure,
            DiplomacyTransferPurpose purpose = DiplomacyTransferPurpose.Gift,
            int transferDay = -1)
        {
            // Player ids must lie in 1..8 inclusive, the two parties must differ and the amount
            // must be positive. A zero or negative amount is refused here rather than treated as a
            // no-op.
            if (senderPlayer < 1 || senderPlayer > 8 ||
                targetPlayer < 1 || targetPlayer > 8 ||
                senderPlayer == targetPlayer || amount <= 0)
            {
                failure = "invalid_transfer_parties";
                return false;
            }
            // Tribute may come from any valid sender, but a Gift must come from the local player.
            // Any other purpose value is refused.
            if ((purpose != DiplomacyTransferPurpose.Gift && purpose != DiplomacyTransferPurpose.Tribute) ||
                (purpose == DiplomacyTransferPurpose.Gift && senderPlayer != _localPlayer))
            {
                failure = "invalid_transfer_purpose";
                return false;
            }
            // Only one transfer can be in flight. An existing probe, a pending package or the
            // latched unavailability flag all give "transfer_journal_busy".
            if (_nativeTransferProbe != null || _pendingPackage != null || _goodsTransfersUnavailable)
            {
                failure = "transfer_journal_busy";
                return false;
            }
            int senderBefore, recipientBefore;
            // Both balances are read before anything changes. They become SenderBefore and
            // RecipientBefore in the probe and are the reference for the saturation test in the
            // catch block.
            if (!TryReadTransferAmount(senderPlayer, goodId, out senderBefore) ||
                !TryReadTransferAmount(targetPlayer, goodId, out recipientBefore))
            {
                failure = "inventory_amount_out_of_range";
                return false;
            }
            if (senderBefore < amount)
            {
                failure = "insufficient_sender_stock";
                return false;
            }
            // The check is written as a subtraction so it cannot overflow. For example, a
            // recipient at int.MaxValue - 5 receiving 10 fails, because int.MaxValue - 10 is
            // smaller than the recipient's balance.
            if (recipientBefore > int.MaxValue - amount)
            {
                failure = "recipient_amount_overflow";
                return false;
            }
            // Capture the complete script-side transaction boundary before the
            // first native mutation. Rollback is an exact memento, never a
            // second mutation predicted from native capacity or cap behavior.
            _inventoryRecoveryBaseState = CaptureInventoryRecoveryBaseState();
            // AlliedNativeTransfer checks the coalition of whichever party is not the local
            // player. A negative transferDay, including the default -1, takes the current absolute
            // game day.
            NativeTransferProbe probe = new NativeTransferProbe
            {
                SenderPlayer = senderPlayer,
                TargetPlayer = targetPlayer,
                GoodId = goodId,
                Amount = amount,
                SenderBefore = senderBefore,
                RecipientBefore = recipientBefore,
                StartedTick = ReadSimulationTick(),
                AlliedNativeTransfer = targetPlayer == _localPlayer
                    ? IsCoalitionAllied(senderPlayer)
                    : IsCoalitionAllied(targetPlayer),
                DirectAtomicTransfer = true,
                Purpose = purpose,
                GameDay = transferDay >= 0 ? transferDay : AbsoluteGameDay(),
                Progress = new DiplomacyTransferProgress()
            };
            // The probe is published before any mutation, so any other call that reaches the
            // journal check in the meantime gets "transfer_journal_busy".
            _nativeTransferProbe = probe;
            DiplomacyPendingTransfer line = CopyPendingTransfer(probe);
            // The line carries the probe's Progress, and the catch block reads the recipient
            // observations through probe.Progress after a failure.
            line.Progress = probe.Progress;
            try
            {
                // One exact visitor holds one Sender credit and one Recipient
                // carry. ApplyLine commits the already validated Recipient only
                // after Sender and Gold both succeed, leaving the native capacity
                // result as the sole valid non-reciprocal branch.
                DiplomacyTransferRecovery.ApplyLine(
                    line,
                    GoodAmount,
                    ChangeTransferAmount);
                failure = null;
                return true;
            }
            catch (Exception error)
            {
                // A recipient counts as saturated when its observed balance rose by less than the
                // full amount. For example, with before 100 and amount 30, an observed 120
                // qualifies. An observed 130 or 95 does not, and the failure is then named after
                // the exception type.
                bool recipientSaturated = probe.Progress.RecipientObserved &&
                    probe.Progress.RecipientAfter >= recipientBefore &&
                    probe.Progress.RecipientAfter < recipientBefore + amount;
                // A null result means the abort reported no outstanding recovery. Any other value
                // marks the failure as a failed rollback.
                string abortRecovery = AbortNativeTransferProbe();
                // The failure takes the form prefix:message with an optional ";rollback_failed".
                // The prefix is "recipient_capacity_clamped" or the exception type name, and the
                // message passes through Safe.
                failure = (recipientSaturated
                    ? "recipient_capacity_clamped"
                    : error.GetType().Name) + ":" + Safe(error.Message) +
                    (abortRecovery == null ? "" : ";rollback_failed");
                return false;
            }
        }

        /// <summary>
        /// Gold uses AddPlayerGold with the signed delta as given, so a debit is a negative gold
        /// add. Other goods split by sign into a removal of the magnitude or an addition. A zero
        /// delta for a non-gold good changes nothing.
        /// </summary>
        private void ChangeTransferAmount(int player, int goodId, int delta)
        {
            if (goodId == GoldGoodId)
            {
                GamePlayerManagerAPI.Instance.AddPlayerGold(player, delta);
            }
            else if (delta < 0)
            {
                RemoveGoodWithExactHookArguments(player, goodId, -delta);
            }
            else if (delta > 0)
            {
                AddGoodWithExactHookArguments(player, goodId, delta);
            }
        }

        /// <summary>
        /// Holds a single-level guard. The memento is captured before the flag is set, the flag is
        /// cleared in finally on every path, and a bookkeeping exception is rethrown after the
        /// script state is restored. A nested call throws before capturing anything.
        /// </summary>
        private void CompleteTransfer(int targetPlayer, int goodId, int amount, string transport)
        {
            if (_transferBookkeepingInProgress)
            {
                throw new InvalidOperationException("nested diplomacy transfer bookkeeping is not allowed");
            }
            DiplomacyManagedStateMemento state = CaptureManagedStateMemento();
            _transferBookkeepingInProgress = true;
            try
            {
                // Every offer, demand, tolerance, freeze and recognition effect
                // remains unchanged: these exact package exports are bookkeeping.
                CompleteTransferCore(targetPlayer, goodId, amount, transport);
            }
            catch
            {
                // The native inventory result stands; any partially completed
                // script bookkeeping is the only class that is rolled back.
                RestoreManagedStateMemento(state);
                throw;
            }
            finally
            {
                _transferBookkeepingInProgress = false;
            }
        }

        /// <summary>
        /// Looks up the target's coalition and relation. An unmapped target throws with a message,
        /// while a coalition id missing from either dictionary throws KeyNotFoundException. It
        /// applies demand delivery before recording the gift, then resolves a completed demand,
        /// reports a blocked alliance or confirms an offer, choosing at most one of these.
        /// </summary>
        private void CompleteTransferCore(int targetPlayer, int goodId, int amount, string transport)
        {
            string coalitionId;
            if (!_playerCoalition.TryGetValue(targetPlayer, out coalitionId))
            {
                throw new InvalidOperationException("confirmed transfer target has no diplomacy coalition");
            }
            CoalitionState coalition = _coalitions[coalitionId];
            RelationState relation = _relations[coalitionId];
            RefreshV2InteractionContext();
            // The frozen visit-start price basket is the sole source of gift merit.
            decimal value = DiplomacyBalance.GiftValue(goodId, amount, _frozenPrices);
            // Evaluated once, before the gift is recorded. The same value decides whether
            // RecordGiftDetailed may offer an alliance and whether the blocked message is shown
            // afterwards.
            bool joinAllowed = CanJoinAlliance(coalitionId);
            int demandAccepted = 0;
            if (relation.Demand != null)
            {
                // ApplyDelivery returns the quantity the demand accepted, which is only logged.
                // With no active demand the log shows 0.
                demandAccepted = relation.Demand.ApplyDelivery(goodId, amount);
            }
            DiplomacyV2GiftResult recognition = DiplomacyV2StateMachine.RecordGiftDetailed(
                relation,
                AbsoluteGameDay(),
                goodId,
                value,
                coalition.Target,
                coalition.SendGoodsMargin,
                _mapFingerprint,
                CoalitionNeeds(coalition),
                joinAllowed,
                _rules);
            bool offerAlliance = recognition.OfferAlliance;
            Log("transfer", "status=confirmed|transport=" + transport + "|coalition=" +
                coalitionId + "|good=" + goodId.ToString(CultureInfo.InvariantCulture) +
                "|amount=" + amount.ToString(CultureInfo.InvariantCulture) +
                "|value=" + value.ToString(CultureInfo.InvariantCulture) +
                "|credited=" + recognition.CreditedValue.ToString(CultureInfo.InvariantCulture) +
                "|demand_accepted=" + demandAccepted.ToString(CultureInfo.InvariantCulture));
            // Only the "atomic" and "atomic_allied_fallback" transports trigger the thanks speech.
            // Bookkeeping reached with any other transport string stays silent.
            if (string.Equals(transport, "atomic", StringComparison.Ordinal) ||
                string.Equals(transport, "atomic_allied_fallback", StringComparison.Ordinal))
            {
                PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
            }
            // A completed demand wins over everything else: its resolution is handled and the
            // method returns, so a recognition that also set OfferAlliance is not offered on this
            // transfer.
            if (relation.Demand != null && relation.Demand.Complete)
            {
                DiplomacyV2DemandResolution resolution = DiplomacyV2StateMachine.ResolveCompletedDemand(
                    relation,
                    AbsoluteGameDay(),
                    coalition.Target,
                    _rules);
                HandleV2DemandResolution(coalition, relation, resolution);
                return;
            }
            else if (!joinAllowed && !relation.Allied &&
                DiplomacyV2StateMachine.CanFormAlliance(relation, coalition.Target))
            {
                ShowMessage(Text(
                    "Bündnis nicht möglich: Ein feindlicher KI-Verbund muss verbleiben.",
                    "Alliance unavailable: one hostile AI coalition must remain."));
                return;
            }
            if (offerAlliance)
            {
                ConfirmSpontaneousOffer(coalition);
            }
        }

        /// <summary>
        /// Turns the state machine's answer into a speech, a message or a queued alliance. The
        /// dictionary indexers throw when the player has no coalition, and an already allied
        /// coalition returns without speech or message.
        /// </summary>
        private void RequestAlliance(int player)
        {
            string id = _playerCoalition[player];
            CoalitionState coalition = _coalitions[id];
            RelationState relation = _relations[id];
            if (relation.Allied)
            {
                return;
            }

            RefreshV2InteractionContext();
            DiplomacyRequestResult result = DiplomacyV2StateMachine.RequestAlliance(
                relation,
                AbsoluteGameDay(),
                coalition.Target,
                CanJoinAlliance(id),
                CoalitionNeeds(coalition),
                _rules);
            switch (result.Outcome)
            {
                case DiplomacyRequestOutcome.Rejected:
                    PlayCoalitionSpeech(coalition, "SK_WONT_HELP", "nohelp_02");
                    // When the terms are fulfilled, the rejection explains whether permanent
                    // breach history or missing trust and standing blocked it; otherwise the
                    // generic rejection is shown.
                    if (relation.V2 != null && relation.V2.AllianceTermsFulfilled)
                    {
                        ShowMessage(DiplomacyV2StateMachine.PermanentHistoryPreventsAlliance(relation)
                            ? Text("Frühere Vertragsbrüche schließen dieses Bündnis dauerhaft aus.",
                                "Earlier treaty breaches permanently rule out this alliance.")
                            : Text("Die Bedingungen sind erfüllt, doch Vertrauen und Ansehen reichen noch nicht aus.",
                                "The terms are fulfilled, but trust and standing are not yet sufficient."));
                    }
                    else
                    {
                        ShowMessage(Text("Der Gegner weist die Anfrage zurück.",
                            "The opponent rejects the request."));
                    }
                    break;
                case DiplomacyRequestOutcome.DemandIssued:
                    PlayCoalitionSpeech(coalition, "SK_REQUEST_GOODS", "req");
                    ShowMessage(DemandText(result.Demand));
                    Log("demand", "coalition=" + id + "|status=issued|expires=" +
                        result.Demand.ExpiresDay.ToString(CultureInfo.InvariantCulture));
                    break;
                case DiplomacyRequestOutcome.AllianceReady:
                    FormAlliance(coalition, "direct_request");
                    break;
                case DiplomacyRequestOutcome.AllianceBlocked:
                    PlayCoalitionSpeech(coalition, "SK_WONT_HELP", "nohelp_02");
                    ShowMessage(Text("Bündnis nicht möglich: Ein feindlicher KI-Verbund muss verbleiben.",
                        "Alliance unavailable: one hostile AI coalition must remain."));
                    break;
                case DiplomacyRequestOutcome.Locked:
                    PlayCoalitionSpeech(coalition, "SK_WONT_HELP", "nohelp_02");
                    // Message priority is: an open offer first, then a positive wait shown as a
                    // duration, and otherwise the generic locked text. The wait is computed in
                    // every Locked case, even when it goes unused.
                    int wait = DiplomacyV2StateMachine.NegotiationWaitDays(relation, AbsoluteGameDay());
                    ShowMessage(relation.PendingOffer
                        ? Text("Eine Bündnisentscheidung ist bereits offen.",
                            "An alliance decision is already pending.")
                        : wait > 0
                            ? Text("Die Gesandten benötigen Zeit. Neue Gespräche: ",
                                "The envoys need time. New talks: ") + V2DurationText(wait)
                            : Text("Neue Verhandlungen sind derzeit gesperrt.",
                                "New negotiations are currently locked."));
                    break;
            }
        }

        /// <summary>
        /// Rechecks CanJoinAlliance and returns silently when it fails. The alliance is not applied
        /// here: a partition with this coalition joining the local team is queued as a FormAlliance
        /// transition for the current day.
        /// </summary>
        private void FormAlliance(CoalitionState coalition, string reason)
        {
            if (!CanJoinAlliance(coalition.CoalitionId))
            {
                return;
            }
            Dictionary<int, int> partition = BuildTeamPartition(coalition.CoalitionId, null, false);
            QueueTeamTransition(
                DiplomacyTeamTransitionKind.FormAlliance,
                coalition.CoalitionId,
                AbsoluteGameDay(),
                reason,
                partition);
        }

        /// <summary>
        /// Withdraws the pending alliance offer of each hostile coalition that CanJoinAlliance now
        /// rejects. It resets the issued day to -1 and closes the dialog keyed "alliance_offer:"
        /// plus the coalition id. Allied coalitions and coalitions that may still join are skipped.
        /// </summary>
        private void CancelBlockedEnemyDemands()
        {
            foreach (CoalitionState coalition in _coalitions.Values)
            {
                RelationState relation = _relations[coalition.CoalitionId];
                if (relation.Allied || CanJoinAlliance(coalition.CoalitionId))
                {
                    continue;
                }
                if (relation.PendingOffer)
                {
                    relation.PendingOffer = false;
                    relation.PendingOfferIssuedDay = -1;
                    CancelDiplomacyDialog("alliance_offer:" + coalition.CoalitionId);
                    Log("offer", "coalition=" + coalition.CoalitionId + "|status=cancelled|reason=last_hostile_coalition");
                }
            }
        }

        /// <summary>
        /// Queues an AI-initiated break on the caller's game day. The partition moves this
        /// coalition off the local team and keeps every other coalition's current allied state.
        /// </summary>
        private void BreakCoalition(CoalitionState coalition, int gameDay, string reason)
        {
            Dictionary<int, int> partition = BuildTeamPartition(null, coalition.CoalitionId, false);
            QueueTeamTransition(
                DiplomacyTeamTransitionKind.AiBreak,
                coalition.CoalitionId,
                gameDay,
                reason,
                partition);
        }

        /// <summary>
        /// Shows a confirmation for ending one alliance. A player without a coalition, or a null
        /// decision quote, ends the method without any dialog. Cancel does nothing, and the
        /// validity callback rechecks the quote under _gate so a stale dialog can be recognised.
        /// </summary>
        private void ConfirmPlayerBreakOne(int selectedPlayer)
        {
            string id;
            if (!_playerCoalition.TryGetValue(selectedPlayer, out id))
            {
                return;
            }
            RelationshipDecisionQuote quote =
                CaptureRelationshipDecision(id, selectedPlayer, DiplomacyV2RelationshipDecisionKind.EndAlliance);
            if (quote == null)
            {
                return;
            }
            ShowConfirmation(
                quote.Names + " · " + Text("Bündnis aufkündigen", "End alliance"),
                delegate { StageRelationshipDecision(quote, true); },
                delegate { },
                quote.Names + " · " + Text(
                    "Dieses Bündnis wird sofort beendet. Andere feindliche Fürsten werden Euren Vertragsbruch berücksichtigen.",
                    "This alliance ends immediately. Other hostile lords will remember your breach."),
                null,
                quote.Key,
                () => { lock (_gate) { return IsCurrentRelationshipDecision(quote); } });
        }

        /// <summary>
        /// Under _gate, refuses an empty id, an unknown coalition or one that is not allied,
        /// logging the id through Safe. Otherwise it queues a PlayerBreakOne transition with this
        /// coalition leaving.
        /// </summary>
        private void PlayerBreakOne(string coalitionId)
        {
            lock (_gate)
            {
                RelationState relation;
                if (string.IsNullOrEmpty(coalitionId) ||
                    !_relations.TryGetValue(coalitionId, out relation) || !relation.Allied)
                {
                    Log("break", "actor=player|status=rejected|reason=no_selected_alliance|coalition=" +
                        Safe(coalitionId));
                    return;
                }
                int now = AbsoluteGameDay();
                Dictionary<int, int> partition = BuildTeamPartition(null, coalitionId, false);
                QueueTeamTransition(
                    DiplomacyTeamTransitionKind.PlayerBreakOne,
                    coalitionId,
                    now,
                    "player_request",
                    partition);
            }
        }

        /// <summary>
        /// Session generation and map fingerprint are captured when the dialog opens. The accept
        /// callback then ignores clicks after a map change, a disabled map, a new session or the
        /// loss of every alliance. PlayerBreakAll takes _gate again on the same thread, which C#
        /// lock permits.
        /// </summary>
        private void ConfirmPlayerBreakAll(int selectedPlayer)
        {
            string id;
            if (!_playerCoalition.TryGetValue(selectedPlayer, out id) || !_relations.ContainsKey(id) || !_relations[id].Allied)
            {
                return;
            }
            long generation = _sessionGeneration;
            string fingerprint = _mapFingerprint;
            ShowConfirmation(
                Text("Bündnis aufkündigen", "End alliance"),
                delegate
                {
                    lock (_gate)
                    {
                        if (!_mapActive || _mapDisabled || generation != _sessionGeneration ||
                            !string.Equals(fingerprint, _mapFingerprint, StringComparison.Ordinal) ||
                            !_relations.Values.Any(relation => relation.Allied))
                        {
                            Log("break", "actor=player|status=stale_callback_ignored");
                            return;
                        }
                        PlayerBreakAll();
                    }
                },
                delegate { },
                Text("Alle Bündnisse werden sofort beendet. Sämtliche KI-Koalitionen werden feindlich.",
                    "All alliances end immediately. Every AI coalition becomes hostile."));
        }

        /// <summary>
        /// Under _gate, does nothing without at least one alliance. Otherwise it queues a
        /// PlayerBreakAll transition with no coalition id, whose partition gives every coalition
        /// its own team.
        /// </summary>
        private void PlayerBreakAll()
        {
            lock (_gate)
            {
                if (!_relations.Values.Any(relation => relation.Allied))
                {
                    Log("break", "actor=player|status=rejected|reason=no_alliance");
                    return;
                }
                int now = AbsoluteGameDay();
                Dictionary<int, int> partition = BuildTeamPartition(null, null, true);
                QueueTeamTransition(
                    DiplomacyTeamTransitionKind.PlayerBreakAll,
                    null,
                    now,
                    "player_request",
                    partition);
            }
        }

        /// <summary>
        /// Builds player-to-team assignments: the local team is first, then each hostile coalition
        /// in ordinal id order. A leaving coalition or a full break overrides a joining one. The
        /// local team keeps its current native team and each hostile coalition prefers its first
        /// original team, falling back to the lowest free number in 1..8. For example, local on 1
        /// and two hostile coalitions both originally on 2 get 2 and 3.
        /// </summary>
        private Dictionary<int, int> BuildTeamPartition(
            string joiningCoalition,
            string leavingCoalition,
            bool playerBreaksAll)
        {
            List<List<int>> teams = new List<List<int>>();
            List<int> local = new List<int> { _localPlayer };
            foreach (CoalitionState coalition in _coalitions.Values
                .OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
            {
                bool allied = _relations[coalition.CoalitionId].Allied;
                if (coalition.CoalitionId == joiningCoalition)
                {
                    allied = true;
                }
                if (coalition.CoalitionId == leavingCoalition || playerBreaksAll)
                {
                    allied = false;
                }
                if (allied)
                {
                    local.AddRange(coalition.MemberPlayerIds);
                }
                else
                {
                    teams.Add(coalition.MemberPlayerIds.ToList());
                }
            }
            teams.Insert(0, local);
            // More than eight groups cannot each receive a distinct native team. With eight or
            // fewer, the fallback search below always finds a free number.
            if (teams.Count > 8)
            {
                throw new InvalidOperationException("team partition cannot be represented by native teams 1..8");
            }
            Dictionary<int, int> result = new Dictionary<int, int>();
            HashSet<int> used = new HashSet<int>();
            for (int index = 0; index < teams.Count; index++)
            {
                List<int> members = teams[index];
                int preferred = index == 0
                    ? GamePlayerManagerAPI.Instance.GetPlayerTeam(_localPlayer)
                    : _coalitions[_playerCoalition[members[0]]].OriginalTeams[0];
                int native = preferred >= 1 && preferred <= 8 &&
                    !used.Contains(preferred)
                        ? preferred
                        : Enumerable.Range(1, 8).First(value => !used.Contains(value));
                used.Add(native);
                foreach (int player in members)
                {
                    result[player] = native;
                }
            }
            return result;
        }

        /// <summary>
        /// Applies a queued partition inside the native diplomacy section. The first recorded
        /// original team per player is kept and later values are ignored. On failure, residual
        /// assignments are merged into the owned set without clearing it, and the method returns
        /// false. On success, the owned set is replaced by exactly this partition.
        /// </summary>
        private bool ApplyTeamPartition(Dictionary<int, int> partition, string reason)
        {
            RequireNativeDiplomacySection();
            TeamTransactionResult result = DiplomacyTeamTransaction.Apply(_teamPort, partition);
            if (result.OriginalTeams != null)
            {
                foreach (var original in result.OriginalTeams)
                {
                    if (!_ownedOriginalTeams.ContainsKey(original.Key))
                    {
                        _ownedOriginalTeams[original.Key] = original.Value;
                    }
                }
            }
            if (!result.Applied)
            {
                if (result.ResidualAssignments != null)
                {
                    foreach (var residual in result.ResidualAssignments)
                    {
                        _ownedAssignedTeams[residual.Key] = residual.Value;
                    }
                }
                Log("team_transaction", "status=failed_closed|reason=" + Safe(result.Failure) +
                    "|residual=" + PartitionText(result.ResidualAssignments));
                ShowMessage(Text(
                    "Die Teamänderung wurde sicher abgebrochen.",
                    "The team change was safely aborted."));
                return false;
            }
            _ownedAssignedTeams.Clear();
            foreach (var assignment in partition)
            {
                _ownedAssignedTeams[assignment.Key] = assignment.Value;
            }
            Log("team_transaction", "status=committed|reason=" + reason + "|partition=" + PartitionText(partition));
            return true;
        }

        /// <summary>
        /// True only when the coalition exists, has a living member and leaves at least one other
        /// hostile coalition with a living member. For example, with A hostile, B allied and C
        /// wiped out, A cannot join because no hostile coalition with a living member would remain.
        /// </summary>
        private bool CanJoinAlliance(string coalitionId)
        {
            CoalitionState coalition;
            if (string.IsNullOrEmpty(coalitionId) || !_coalitions.TryGetValue(coalitionId, out coalition) ||
                !coalition.MemberPlayerIds.Any(IsAlivePlayer))
            {
                return false;
            }
            return _coalitions.Values.Count(other => other.CoalitionId != coalitionId &&
                !_relations[other.CoalitionId].Allied && other.MemberPlayerIds.Any(IsAlivePlayer)) > 0;
        }

        /// <summary>
        /// An offer that is already pending is treated as restored: it is not begun again and no
        /// speech plays, but the dialog is shown again. The quote uses the coalition's lowest
        /// player id. A null quote leaves the offer pending without a dialog.
        /// </summary>
        private void ConfirmSpontaneousOffer(CoalitionState coalition)
        {
            RelationState relation = _relations[coalition.CoalitionId];
            bool restored = relation.PendingOffer;
            if (!restored)
            {
                DiplomacyV2StateMachine.BeginPendingOffer(relation, AbsoluteGameDay());
            }
            string coalitionId = coalition.CoalitionId;
            Log("offer", "coalition=" + coalition.CoalitionId + "|status=" + (restored ? "restored" : "offered"));
            if (!restored)
            {
                PlayCoalitionSpeech(coalition, "SK_ADD_PLAYER", "add_player");
            }
            RelationshipDecisionQuote quote = CaptureRelationshipDecision(
                coalitionId,
                coalition.MemberPlayerIds.OrderBy(player => player).First(),
                DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer);
            if (quote == null)
            {
                return;
            }
            ShowConfirmation(
                quote.Names + " · " + Text("Bündnisangebot", "Alliance offer"),
                delegate { StageRelationshipDecision(quote, true); },
                delegate { StageRelationshipDecision(quote, false); },
                quote.Names + " · " + Text("Der Gegner bietet ein Bündnis an.", "The opponent offers an alliance."),
                null,
                quote.Key,
                () => { lock (_gate) { return IsCurrentRelationshipDecision(quote); } });
        }

        /// <summary>
        /// Under _gate, discards callbacks from an earlier session, another map or an offer that is
        /// no longer pending. An accepted offer that is now blocked is cleared with a message.
        /// Otherwise acceptance queues the alliance, and a decline goes through RejectPendingOffer
        /// with the current rules.
        /// </summary>
        private void ResolveSpontaneousOffer(string coalitionId, long generation, string fingerprint, bool accepted)
        {
            lock (_gate)
            {
                RelationState relation;
                CoalitionState coalition;
                if (!_mapActive || _mapDisabled || generation != _sessionGeneration ||
                    !string.Equals(fingerprint, _mapFingerprint, StringComparison.Ordinal) ||
                    !_relations.TryGetValue(coalitionId, out relation) ||
                    !_coalitions.TryGetValue(coalitionId, out coalition) || !relation.PendingOffer || relation.Allied)
                {
                    Log("offer", "coalition=" + Safe(coalitionId) + "|status=stale_callback_ignored");
                    return;
                }
                if (accepted)
                {
                    if (!CanJoinAlliance(coalitionId))
                    {
                        relation.PendingOffer = false;
                        relation.PendingOfferIssuedDay = -1;
                        ShowMessage(Text("Bündnis nicht möglich: Ein feindlicher KI-Verbund muss verbleiben.",
                            "Alliance unavailable: one hostile AI coalition must remain."));
                        Log("offer", "coalition=" + coalitionId + "|status=blocked_on_accept");
                    }
                    else
                    {
                        FormAlliance(coalition, "spontaneous_offer");
                    }
                }
                else
                {
                    DiplomacyV2StateMachine.RejectPendingOffer(relation, AbsoluteGameDay(), _rules);
                    Log("offer", "coalition=" + coalitionId + "|status=rejected");
                }
                // The next queued offer is shown only after this relation's offer has been
                // cleared; while it is still pending, no other offer is shown from here.
                if (!relation.PendingOffer)
                {
                    ShowNextPendingOffer();
                }
            }
        }

        /// <summary>
        /// Presents at most one offer per call: the pending offer with the lowest ordinal coalition
        /// id among coalitions that still have a living member.
        /// </summary>
        private void ShowNextPendingOffer()
        {
            if (!_mapActive || _mapDisabled)
            {
                return;
            }
            RelationState next = _relations.Values
                .Where(relation => relation.PendingOffer && _coalitions.ContainsKey(relation.CoalitionId) &&
                    _coalitions[relation.CoalitionId].MemberPlayerIds.Any(IsAlivePlayer))
                .OrderBy(relation => relation.CoalitionId, StringComparer.Ordinal).FirstOrDefault();
            if (next != null)
            {
                ConfirmSpontaneousOffer(_coalitions[next.CoalitionId]);
            }
        }

        /// <summary>
        /// Stores the target player, resets the panel's selected good and amount to -1 through
        /// reflection and switches the view model to the send-goods view. Only after that does it
        /// invoke the panel's non-public UpdateGoods, so the goods list is rebuilt against the
        /// cleared selection. A missing method throws.
        /// </summary>
        private void BeginGoodsSelection(object panel, int player)
        {
            _pendingGoodsTarget = player;
            _selectedGoodsField.SetValue(panel, -1);
            _selectedGoodsAmountField.SetValue(panel, -1);
            MainViewModel.Instance.Allies_MainViewVis = false;
            MainViewModel.Instance.Allies_NoAlliesViewVis = false;
            MainViewModel.Instance.Allies_GoodsViewVis = true;
            MainViewModel.Instance.Allies_SendGoodsViewVis = true;
            MainViewModel.Instance.Allies_RequestGoodsViewVis = false;
            MethodInfo updateGoods = panel.GetType().GetMethod("UpdateGoods", BindingFlags.Instance | BindingFlags.NonPublic);
            if (updateGoods == null)
            {
                throw new MissingMethodException("HUD_AlliesPanel.UpdateGoods");
            }
            updateGoods.Invoke(panel, null);
        }

        /// <summary>
        /// Replaces the panel's ally list with every living coalition player other than the local
        /// one whose merit column is non-negative, sorted by id. Returns false while the map is
        /// inactive and leaves the panel unchanged.
        /// </summary>
        private bool PopulateCombinedRoster(object panel, int[,] lordData)
        {
            lock (_gate)
            {
                if (!_mapActive || _mapDisabled)
                {
                    return false;
                }
                if (lordData == null || lordData.Rank != 2 || lordData.GetLength(1) < 2)
                {
                    throw new InvalidOperationException("HUD ally roster received invalid merit data");
                }
                int[] currentVanilla = (int[])_allyField.GetValue(panel);
                int oldIndex = (int)_currentAllyField.GetValue(panel);
                // An out-of-range old index or a null list yields player 0, which never matches a
                // row, so the clamped index below is used.
                int currentPlayer = currentVanilla != null && oldIndex >= 0 &&
                    oldIndex < currentVanilla.Length ? currentVanilla[oldIndex] : 0;
                HashSet<int> alivePlayers = new HashSet<int>(
                    GamePlayerManagerAPI.Instance.GetAlivePlayerIds());
                // The range test comes before lordData is indexed, so a player id outside the
                // array's first dimension is dropped instead of throwing.
                List<int> rows = _playerCoalition.Keys
                    .Where(player => player != _localPlayer && alivePlayers.Contains(player) &&
                        player >= 0 && player < lordData.GetLength(0) && lordData[player, 1] >= 0)
                    .OrderBy(player => player).ToList();
                if (rows.Count > 7)
                {
                    throw new InvalidOperationException("combined diplomacy roster exceeds seven AI lords");
                }
                int index = rows.IndexOf(currentPlayer);
                if (index < 0)
                {
                    // Keeps the previously selected player when it is still listed; otherwise the
                    // old index is clamped into the list. For example, old index 5 with three rows
                    // gives 2, and an empty list gives 0.
                    index = Math.Min(Math.Max(0, oldIndex), Math.Max(0, rows.Count - 1));
                }
                // The array always has seven slots. Unused slots stay 0, and the panel relies on
                // the count written next to the array.
                int[] allies = new int[7];
                for (int i = 0; i < rows.Count; i++)
                {
                    allies[i] = rows[i];
                }
                _allyField.SetValue(panel, allies);
                _numAlliesField.SetValue(panel, rows.Count);
                _currentAllyField.SetValue(panel, index);
                _visiblePlayers.Clear();
                _visiblePlayers.AddRange(rows);
                _selectedVisibleIndex = index;
                string signature = string.Join(",", rows.Select(player => player.ToString(CultureInfo.InvariantCulture)).ToArray());
                // Logs only when the ordered player list changes, so repeated refreshes with the
                // same roster add no log lines.
                if (!string.Equals(_uiRosterSignature, signature, StringComparison.Ordinal))
                {
                    _uiRosterSignature = signature;
                    Log("ui_roster", "status=combined|players=" + Safe(signature));
                }
                return true;
            }
        }

        /// <summary>
        /// Notes the UI lane before taking _gate. The in-progress flag turns a recursive call into
        /// a logged step instead of a second refresh. Exceptions from the core are passed to
        /// DegradeUiRefresh instead of propagating, and the flag is cleared in finally on every
        /// path.
        /// </summary>
        private void RefreshVanillaDiplomacyUi(object panel)
        {
            NoteLane(LaneUiPanel);
            lock (_gate)
            {
                if (!_mapActive || _mapDisabled || panel == null)
                {
                    return;
                }
                if (_uiRefreshInProgress)
                {
                    // ManageAllies is invoked synchronously by its native setter.
                    // Refuse recursive replay instead of resetting the world map.
                    UiStep("reentered");
                    return;
                }
                _uiRefreshInProgress = true;
                try
                {
                    RefreshVanillaDiplomacyUiCore(panel);
                }
                catch (Exception error)
                {
                    DegradeUiRefresh("ui_refresh", panel, error);
                }
                finally
                {
                    _uiRefreshInProgress = false;
                }
            }
        }
    }
}
