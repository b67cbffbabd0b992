/*
 * Handles four jobs for the diplomacy feature: fealty actions between allied vassal and overlord
 * players, reopening undecided decisions after a reload, pricing a player's working production
 * buildings, and moving all-or-nothing goods packages with crash recovery. A fealty click opens a
 * confirmation that stages an action. A recheck lambda then compares the live contract against
 * values captured when the dialog opened. A goods package reads its before-amounts under a native
 * inventory section and is recorded in `_pendingPackage` before any line is applied. It is then
 * either committed or rolled back, and `RestoreV2PendingPackage` and `RetryV2PackageRecovery`
 * resume that same pending record after a load. A staged probe runs Territory, StanceHold,
 * NoAutoTarget, ClearTarget and RedirectMove in turn: it writes one AI tribe field, samples it at
 * fixed offsets, then restores what it wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SHCDESE.API;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Ends an active fealty contract on the relation's V2 state but keeps the alliance. It
        /// clears tribute, releases the vassalage, records the release, restarts alliance
        /// maintenance from `day`, republishes combat protection, and then logs and notifies the
        /// local player.
        /// </summary>
        private void ExecuteV2VassalRelease(
            string coalitionId,
            RelationState current,
            bool localVassal,
            int selectedPlayer,
            int day)
        {
            DiplomacyV2Tribute.Clear(current.V2);
            DiplomacyV2Vassalage.Release(current.V2);
            DiplomacyV2StateMachine.RecordVassalReleased(current.V2);
            // A surviving alliance resumes maintenance immediately instead of
            // inheriting the tribute interval that was started while fealty
            // suppressed it.
            DiplomacyV2StateMachine.ResumeAllianceMaintenance(current.V2, day);
            // A coalition that held the self-defence exemption only because it
            // was tribute-current has just lost that protection. The same
            // session tick whose helper scheduling consumes the change gates
            // combat selection, so this cannot fight back one tick early.
            PublishCombatProtectionSnapshot();
            // The actor field reads local_vassal when the local player was the vassal, and
            // local_overlord in every other case.
            Log(
                "vassalage",
                "coalition=" + coalitionId +
                "|status=equality_granted|actor=" +
                (localVassal ? "local_vassal" : "local_overlord"));
            ShowMessage(Text(
                "Ihr seid nun gleichberechtigte Verbündete. Lehnspflicht und Tribut enden; das Bündnis bleibt bestehen.",
                "You are now equal allies. Fealty and tribute end; the alliance remains intact."));
        }

        /// <summary>
        /// Walks coalitions in ordinal order of their ids, so the dialogs reopened after a load
        /// appear in the same sequence each time. Each of the three checks does its own
        /// `_relations` lookup, so a later check sees whatever entry is stored at that point rather
        /// than the first lookup's result.
        /// </summary>
        private void RestoreV2PendingDecisions()
        {
            foreach (CoalitionState coalition in _coalitions.Values
                .OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
            {
                RelationState restored;
                if (_relations.TryGetValue(coalition.CoalitionId, out restored))
                {
                    // Normalizing comes before the offer check, so the submission prompt is
                    // decided on the normalized state.
                    NormalizeV2ProudLegacyVassal(coalition, restored);
                    // Only an offer that exists and has not already been accepted is put back in
                    // front of the player.
                    if (DiplomacyV2Submission.HasOffer(restored.V2) &&
                        !restored.V2.SubmissionOfferAccepted)
                        AskV2SubmissionOffer(coalition, restored);
                }
                // A pending subjugation offer, marked by a positive overlord id, is withdrawn on
                // restore rather than asked again. The withdrawal passes along the stored offer
                // day.
                if (_relations.TryGetValue(coalition.CoalitionId, out restored) &&
                    restored.V2 != null &&
                    restored.V2.PendingVassalOverlordPlayerId > 0)
                    WithdrawV2RestoredSubjugation(
                        coalition,
                        restored,
                        restored.V2.PendingVassalOverlordPlayerId,
                        restored.V2.PendingVassalOfferDay);
                // Reopen an undecided vassal request after reload rather than
                // leaving its setting hidden forever.
                if (_relations.TryGetValue(
                        coalition.CoalitionId,
                        out restored) &&
                    restored.Allied &&
                    DiplomacyV2Vassalage.CoalitionIsVassal(restored.V2) &&
                    DiplomacyV2Vassalage.EqualityRequestOpen(restored.V2))
                    V2AskEqualityRequest(coalition, restored);
            }
        }

        /// <summary>
        /// True only when `player` is a real slot in 1..8, is not the local player, and the active
        /// contract pairs that player with the local player in either direction. Example: local 2
        /// is overlord of 5, so player 5 gives true, while 3 or 2 give false.
        /// </summary>
        private bool V2IsFealtyCounterpart(
            DiplomacyV2RelationState state,
            int player)
        {
            return player >= 1 && player <= 8 && player != _localPlayer &&
                DiplomacyV2Vassalage.IsActive(state) &&
                ((DiplomacyV2Vassalage.OverlordOf(state) == _localPlayer &&
                  DiplomacyV2Vassalage.VassalOf(state) == player) ||
                 (DiplomacyV2Vassalage.VassalOf(state) == _localPlayer &&
                  DiplomacyV2Vassalage.OverlordOf(state) == player));
        }

        /// <summary>
        /// Handles a primary click on an allied fealty counterpart. It returns false when the click
        /// does not concern fealty, so the caller can treat it some other way. It returns true
        /// whenever it has dealt with the click, whether by doing nothing, showing a hint,
        /// answering an open request, or opening a confirmation.
        /// </summary>
        private bool TryHandleV2VassalPrimary(int selectedPlayer)
        {
            string coalitionId;
            RelationState current;
            if (!_playerCoalition
                    .TryGetValue(selectedPlayer, out coalitionId) ||
                !_relations.TryGetValue(coalitionId, out current) ||
                !current.Allied ||
                !V2IsFealtyCounterpart(current.V2, selectedPlayer))
                return false;
            // While an action is already staged, the click is swallowed so a second dialog cannot
            // stage a duplicate.
            if (DiplomacyV2VassalActions.HasPending(current.V2)) return true;

            bool localVassal = DiplomacyV2Vassalage.VassalOf(current.V2)
                == _localPlayer;
            bool localOverlord = DiplomacyV2Vassalage.OverlordOf(current.V2)
                == _localPlayer;
            // `V2IsFealtyCounterpart` already requires one of these roles, so from here on exactly
            // one of `localVassal` and `localOverlord` is true.
            if (!localVassal && !localOverlord) return false;
            // A negative last processed day is clamped to 0 before the equality gate is checked.
            int day = Math.Max(0, _lastProcessedDay);
            // A vassal who does not yet meet the term and strength conditions gets the requirement
            // text instead of a dialog.
            if (localVassal &&
                !DiplomacyV2Vassalage.CanRequestEquality(
                    current.V2,
                    day))
            {
                ShowMessage(
                    V2VassalPrimaryHint(current.V2));
                return true;
            }
            // An open equality request from the vassal takes precedence, so the overlord answers
            // it instead of being offered a voluntary release.
            if (localOverlord &&
                DiplomacyV2Vassalage.EqualityRequestOpen(
                    current.V2))
            {
                V2AskEqualityRequest(
                    _coalitions[coalitionId],
                    current);
                return true;
            }

            // Session generation, map fingerprint and contract fields are captured now. The staged
            // action and the recheck lambda both refer to the contract as it stood when the dialog
            // opened, not as it stands when the player confirms.
            long generation = _sessionGeneration;
            string fingerprint = _mapFingerprint;
            int vassal = current.V2.VassalPlayerId;
            int overlord = current.V2.VassalOverlordPlayerId;
            int sinceDay = current.V2.VassalSinceDay;
            int releases = current.V2.VassalReleases;
            string title = V2PlayerName(selectedPlayer) + " · " +
                (localVassal ? Text("Gleichstellung fordern",
                    "Request equal standing") :
                    Text("Vasallen freilassen", "Release vassal"));
            Action confirmed = () =>
            {
                StageV2VassalAction(
                    coalitionId,
                    generation,
                    fingerprint,
                    localVassal
                        ? DiplomacyV2VassalActionKind.ClaimEquality
                        : DiplomacyV2VassalActionKind.Release,
                    vassal,
                    overlord,
                    sinceDay,
                    -1,
                    0,
                    releases);
            };
            // Declining changes nothing, so the click can simply be repeated later.
            Action declined = () => { };
            ShowConfirmation(
                title,
                confirmed,
                declined,
                localVassal
                    ? Text("Ihr habt Euch lange genug bewährt und seid dauerhaft stärker als Euer Lehnsherr. Fordert Ihr Gleichstellung, enden Lehnspflicht und Tribut bei fortbestehendem Bündnis.",
                        "You have served long enough and maintained a stronger army than your overlord. Claiming equal standing ends fealty and tribute while preserving the alliance.")
                    : Text("Wollt Ihr Euren Vasallen freiwillig freilassen? Die Tributzahlungen enden; Ihr bleibt Verbündete.",
                        "Will you voluntarily release your vassal? Tribute payments end; you remain allies."),
                null,
                "vassal-release:" + coalitionId,
                () =>
                {
                    // The recheck requires all of these at confirm time: the same session and map,
                    // no staged action, the same contract terms and release count, the selected
                    // player still a counterpart, and the local player still in the same role. If
                    // any has changed since the dialog opened, this evaluates to false.
                    RelationState rechecked;
                    return V2VassalDecisionCurrent(
                               coalitionId,
                               generation,
                               fingerprint,
                               out rechecked) &&
                           !DiplomacyV2VassalActions.HasPending(rechecked.V2) &&
                           V2VassalContractMatches(
                               rechecked.V2,
                               vassal,
                               overlord,
                               sinceDay,
                               releases) &&
                           V2IsFealtyCounterpart(
                               rechecked.V2,
                               selectedPlayer) &&
                           (localVassal
                               ? DiplomacyV2Vassalage.VassalOf(
                                     rechecked.V2) == _localPlayer
                               : DiplomacyV2Vassalage.OverlordOf(
                                     rechecked.V2) == _localPlayer);
                });
            return true;
        }

        /// <summary>
        /// Tooltip and message text for the fealty button. A local vassal sees the equality
        /// requirements, with `MinimumTermDays` and `RebellionEdgeDays` formatted invariantly. Any
        /// other caller gets the release wording.
        /// </summary>
        private string V2VassalPrimaryHint(DiplomacyV2RelationState state)
        {
            if (DiplomacyV2Vassalage.VassalOf(state) == _localPlayer)
            {
                return Text(
                    "Gleichstellung: mindestens ",
                    "Equal standing: at least ") +
                    DiplomacyV2Vassalage.MinimumTermDays.ToString(
                        CultureInfo.InvariantCulture) +
                    Text(" Tage Lehnstreue und ",
                    " days of fealty and ") +
                    DiplomacyV2Vassalage.RebellionEdgeDays.ToString(
                        CultureInfo.InvariantCulture) +
                    Text(" Tage in Folge militärisch überlegen.",
                    " consecutive days of military superiority.");
            }
            return Text(
                "Vasallen freilassen und das Bündnis bewahren.",
                "Release your vassal while preserving the alliance.");
        }

        /// <summary>
        /// Drives one shared button that serves fealty actions and submission demands or offers. It
        /// is shown for a fealty counterpart, or for a non-allied player while no vassalage is
        /// active. The label follows a priority order: local vassal, then local overlord, then
        /// accepted submission, then a pending offer, and finally a demand.
        /// </summary>
        private void RefreshV2ExtraFealtyAction(
            object panel,
            RelationState relation)
        {
            object action = FindElement(panel,
                "CrusaderDiplomacyV2Fealty");
            object label = FindElement(panel,
                "CrusaderDiplomacyV2FealtyLabel");
            DiplomacyV2RelationState state = relation.V2;
            bool vassalCounterpart =
                V2IsFealtyCounterpart(state, SelectedPlayer(panel));
            bool localVassal = vassalCounterpart &&
                DiplomacyV2Vassalage.VassalOf(state) == _localPlayer;
            bool localOverlord = vassalCounterpart &&
                DiplomacyV2Vassalage.OverlordOf(state) == _localPlayer;
            // A null V2 state always hides the button and its label.
            bool visible = state != null && (vassalCounterpart ||
                (!relation.Allied && !DiplomacyV2Vassalage.IsActive(state)));
            SetVisibilityIfPresent(action, visible);
            SetVisibilityIfPresent(label, visible);
            // The agreement element is made visible on every refresh, whatever the fealty button's
            // state.
            SetVisibilityIfPresent(
                FindElement(panel, "CrusaderDiplomacyV2Agreement"),
                true);
            // Visibility is applied before this return, so missing elements only skip the property
            // writes below.
            if (!visible || action == null || label == null) return;

            // Both a pending acceptance and an accepted offer count as accepting, and either one
            // disables the button.
            bool accepting = state.SubmissionAcceptancePending ||
                state.SubmissionOfferAccepted;
            bool requestPending = DiplomacyV2VassalActions.HasPending(state);
            // Only a local vassal faces the equality gate. Overlords and submission actions pass
            // through as allowed.
            bool allowed = !localVassal ||
                DiplomacyV2Vassalage.CanRequestEquality(
                    state,
                    Math.Max(0, _lastProcessedDay));
            bool enabled = !accepting && !requestPending && allowed;
            SetProperty(action, "IsEnabled", enabled);
            // A counterpart always gets the fealty hint as its tooltip, even when the label
            // describes release. The submission tooltips apply only outside a contract.
            SetProperty(action, "ToolTip",
                vassalCounterpart ? V2VassalPrimaryHint(state) :
                accepting ? Text("Unterwerfung bestätigt", "Submission accepted") :
                DiplomacyV2Submission.HasOffer(state) ?
                    Text("Unterwerfungsangebot prüfen", "Review submission offer") :
                    Text("Unterwerfung fordern", "Demand submission"));
            SetProperty(label, "Text",
                localVassal
                    ? Text("Gleichstellung fordern", "Request equal standing")
                    : localOverlord
                        ? Text("Vasallen freilassen", "Release vassal")
                        : accepting
                            ? Text("Unterwerfung bestätigt", "Submission accepted")
                            : DiplomacyV2Submission.HasOffer(state)
                                ? Text("Angebot prüfen", "Review offer")
                                : Text("Unterwerfung fordern", "Demand submission"));
            // A disabled button's label is dimmed to 0.48 opacity rather than hidden.
            SetNumericProperty(label, "Opacity", enabled ? 1d : 0.48);
        }

        /// <summary>
        /// Names the selected counterpart's role from the local player's view, so a local vassal
        /// sees Your overlord. It returns an empty string when no contract is active, and a neutral
        /// label when the local player is neither party.
        /// </summary>
        private string V2VassalRoleText(DiplomacyV2RelationState state)
        {
            if (!DiplomacyV2Vassalage.IsActive(state))
                return string.Empty;
            if (DiplomacyV2Vassalage.VassalOf(state) == _localPlayer)
                return Text("Euer Lehnsherr", "Your overlord");
            if (DiplomacyV2Vassalage.OverlordOf(state) == _localPlayer)
                return Text("Euer Vasall", "Your vassal");
            return Text("Lehnsverhältnis", "Fealty");
        }

        /// <summary>
        /// Values the production base of the players in `owners`. It counts only living buildings
        /// that are awake, need workers and are currently producing a good. Each such building's
        /// default cost is priced at frozen market prices and scaled by
        /// `EconomyBuildingMaterialPercent`. Saturating arithmetic clamps a large total instead of
        /// letting it wrap negative.
        /// </summary>
        private long V2ProductionEconomy(HashSet<int> owners)
        {
            GameBuildingManagerAPI buildings = GameBuildingManagerAPI.Instance;
            long total = 0L;
            foreach (int building in buildings.GetAllAliveBuildings())
            {
                if (!owners.Contains(buildings.GetOwner(building)) ||
                    buildings.IsSleeping(building) ||
                    buildings.GetRequiredWorkers(building) <= 0 ||
                    buildings.GetCurrentlyProducedGood(building) == eGoods.kNone)
                    continue;
                BuildingCost definition =
                    buildings.GetDefaultCost(buildings.GetType(building));
                // Example: a cost of 10 wood and 5 stone at frozen prices of 4 and 6, plus 20
                // gold, gives 40 + 30 + 20 = 90 before scaling. Any negative cost component is
                // treated as 0.
                long cost = 0L;
                cost = SaturatingAdd(
                    cost,
                    SaturatingMultiply(
                        Math.Max(0, definition.Wood),
                        _frozenPrices[(int)eGoods.Wood]));
                cost = SaturatingAdd(
                    cost,
                    SaturatingMultiply(
                        Math.Max(0, definition.Stone),
                        _frozenPrices[(int)eGoods.Stone]));
                cost = SaturatingAdd(
                    cost,
                    SaturatingMultiply(
                        Math.Max(0, definition.Iron),
                        _frozenPrices[(int)eGoods.Iron]));
                cost = SaturatingAdd(
                    cost,
                    SaturatingMultiply(
                        Math.Max(0, definition.Pitch),
                        _frozenPrices[(int)eGoods.Pitch]));
                cost = SaturatingAdd(cost, Math.Max(0, definition.Gold));
                total = SaturatingAdd(
                    total,
                    ScalePercentSaturating(
                        cost,
                        _rules.EconomyBuildingMaterialPercent));
            }
            return total;
        }

        /// <summary>
        /// Reads each line's sender and recipient amounts inside one native inventory section and
        /// stores them on the lines themselves. It returns false only when no section can be
        /// entered. It returns true with `boundsValid` false if any read fails or a recipient would
        /// overflow, and in that case `missing` stays empty. Otherwise `missing` lists the sender's
        /// shortfalls.
        /// </summary>
        private bool TryReadV2PackageAmounts(
            int targetPlayer,
            V2DemandPackageLine[] lines,
            out List<string> missing,
            out bool boundsValid)
        {
            missing = new List<string>();
            boundsValid = true;
            IDisposable nativeSection;
            if (!TryEnterNativeInventorySection(out nativeSection))
                return false;
            using (nativeSection)
            {
                foreach (V2DemandPackageLine line in lines)
                {
                    if (!TryReadTransferAmount(
                            _localPlayer,
                            line.GoodId,
                            out line.SenderBefore) ||
                        !TryReadTransferAmount(
                            targetPlayer,
                            line.GoodId,
                            out line.RecipientBefore) ||
                        line.RecipientBefore > int.MaxValue - line.Amount)
                    {
                        boundsValid = false;
                        return true;
                    }
                }
            }
            // Shortfalls are computed after the section closes, from the amounts just stored.
            // Example: Amount 50 with SenderBefore 30 adds 20 followed by the good's name.
            foreach (V2DemandPackageLine line in lines)
            {
                if (line.SenderBefore < line.Amount)
                {
                    int shortfall = line.Amount - line.SenderBefore;
                    missing.Add(
                        shortfall.ToString(CultureInfo.InvariantCulture) +
                        " " + GoodName(line.GoodId, shortfall));
                }
            }
            return true;
        }

        /// <summary>
        /// Sends every line of a goods package or none of them. Inside the native section it
        /// captures the recovery base state and records the whole package with its before-amounts
        /// in `_pendingPackage`, and only then applies each line. The record is what commit,
        /// rollback and post-load recovery all work from.
        /// </summary>
        private void ExecuteV2DemandPackage(
            int targetPlayer,
            RelationState relation,
            V2DemandPackageLine[] lines)
        {
            IDisposable nativeSection;
            if (!TryEnterNativeInventorySection(out nativeSection))
                return;
            Exception packageWriteFailure = null;
            using (nativeSection)
            {
                try
                {
                    // Both the base state and the pending record are stored before the first
                    // inventory change, so an interruption at any later point leaves enough
                    // information to finish or undo the package.
                    _inventoryRecoveryBaseState = CaptureInventoryRecoveryBaseState();
                    _pendingPackage = new DiplomacyPendingPackage
                    {
                        SenderPlayer = _localPlayer,
                        TargetPlayer = targetPlayer,
                        GameDay = _lastProcessedDay,
                        Lines = lines.Select(line => new DiplomacyPendingTransfer
                        {
                            SenderPlayer = _localPlayer,
                            TargetPlayer = targetPlayer,
                            GoodId = line.GoodId,
                            Amount = line.Amount,
                            SenderBefore = line.SenderBefore,
                            RecipientBefore = line.RecipientBefore,
                            AlliedNativeTransfer = relation.Allied,
                            Purpose = DiplomacyTransferPurpose.Gift,
                            DirectAtomicTransfer = true,
                            GameDay = _lastProcessedDay,
                            Progress = new DiplomacyTransferProgress()
                        }).ToList()
                    };
                    foreach (DiplomacyPendingTransfer saved in _pendingPackage.Lines)
                        DiplomacyTransferRecovery.ApplyLine(
                            saved,
                            GoodAmount,
                            ChangeTransferAmount);
                }
                catch (Exception exception)
                {
                    // The first rollback attempt is made while this section is still held. If it
                    // succeeds, `_pendingPackage` becomes null, the second abort below returns
                    // null, and the log reads rolled_back.
                    packageWriteFailure = exception;
                    AbortV2PendingPackage();
                }
            }
            try
            {
                // Rethrowing here sends write failures down the same logging and rollback path as
                // commit failures.
                if (packageWriteFailure != null)
                    throw packageWriteFailure;
                CommitV2PendingPackage();
                Log(
                    "demand_package",
                    "coalition=" + relation.CoalitionId +
                    "|status=complete|items=" +
                    lines.Length.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                string outcome = AbortV2PendingPackage();
                Log(
                    "demand_package",
                    "coalition=" + relation.CoalitionId +
                    "|status=" + (outcome == null ? "rolled_back" : "rollback_pending") +
                    "|reason=" + Safe(exception.Message));
                // A busy section leaves the package pending with `RollbackPending` set, so the
                // deferred retry can attempt the rollback again. Any other non-null outcome
                // disables goods transfers outright.
                if (outcome == "native_inventory_busy")
                    _goodsTransfersUnavailable = true;
                else if (outcome != null)
                    DisableGoodsTransfers("v2_package_rollback_pending");
                else
                    ShowMessage(Text(
                        "Das Güterpaket wurde vollständig zurückgenommen.",
                        "The goods package was rolled back in full."));
            }
        }

        /// <summary>
        /// Finalizes `_pendingPackage` and refuses a package that is absent or already marked for
        /// rollback. The bookkeeping runs inside a stable save section. `CommitPackage` receives a
        /// per-line completion callback and a callback that restores the captured managed-state
        /// memento. On success the pending state is cleared and transfers are re-enabled.
        /// </summary>
        private void CommitV2PendingPackage()
        {
            DiplomacyPendingPackage package = _pendingPackage;
            if (package == null || package.RollbackPending)
                throw new InvalidOperationException(
                    "package has no commit intent");
            // The memento is captured before any bookkeeping, so the restore callback returns
            // managed state to its condition before the commit.
            DiplomacyManagedStateMemento previous =
                CaptureManagedStateMemento();
            bool sectionStarted = false;
            try
            {
                BeginStableSaveSection("package_bookkeeping", null);
                // This flag is set only after `BeginStableSaveSection` returns, so a throw from
                // Begin does not lead to an unmatched `EndStableSaveSection`.
                sectionStarted = true;
                DiplomacyTransferRecovery.CommitPackage(
                    package,
                    line => CompleteTransfer(
                        package.TargetPlayer,
                        line.GoodId,
                        line.Amount,
                        "demand_package"),
                    () => RestoreManagedStateMemento(previous));
                _pendingPackage = null;
                _inventoryRecoveryBaseState = null;
                _goodsTransfersUnavailable = false;
            }
            catch
            {
                package.RollbackPending = true;
                // Marking the package for rollback before rethrowing means a later restore or
                // commit attempt will refuse it, and callers will abort it instead.
                throw;
            }
            finally
            {
                if (sectionStarted)
                    EndStableSaveSection();
                // Combat protection is republished whether the commit succeeded or failed.
                PublishCombatProtectionSnapshot();
            }
            // This is reached only after a successful commit, because the catch block rethrows.
            ClearV2GoodsOutcome(package.TargetPlayer);
        }

        /// <summary>
        /// Undoes `_pendingPackage` and reports how it went. It returns null when nothing is
        /// pending or the rollback completed, native_inventory_busy when no section is available,
        /// and package_rollback_pending when `Rollback` reports that not all lines could be
        /// restored. `RollbackPending` is set before any attempt, so even a failed attempt keeps
        /// the package from being committed later.
        /// </summary>
        private string AbortV2PendingPackage()
        {
            DiplomacyPendingPackage package = _pendingPackage;
            if (package == null)
                return null;
            package.RollbackPending = true;
            IDisposable nativeSection;
            if (!TryEnterNativeInventorySection(out nativeSection))
                return "native_inventory_busy";
            bool applied;
            using (nativeSection)
            {
                applied = DiplomacyTransferRecovery.Rollback(
                    package,
                    GoodAmount,
                    RestoreGoodAmount);
            }
            if (!applied)
                return "package_rollback_pending";
            _pendingPackage = null;
            // While a native transfer probe is outstanding, the base state and the unavailable
            // flag are left as they are.
            if (_nativeTransferProbe == null)
            {
                _inventoryRecoveryBaseState = null;
                _goodsTransfersUnavailable = false;
            }
            return null;
        }

        /// <summary>
        /// Brings a saved package to a final state. A package that is not marked for rollback and
        /// has native-write proof on every line is committed directly. Otherwise current amounts
        /// are checked inside a native section. Anything not proven fully applied, or failing to
        /// commit, is rolled back.
        /// </summary>
        private void RestoreV2PendingPackage(DiplomacyPendingPackage saved)
        {
            if (saved == null)
                return;
            _pendingPackage = DiplomacyTransferRecovery.Copy(saved);
            // A package already marked for rollback starts as not applied. Even if the amount
            // check then proves it applied, `CommitV2PendingPackage` throws on the rollback mark,
            // the failure is logged, and the code falls through to the abort below.
            bool fullyApplied = !_pendingPackage.RollbackPending &&
                _pendingPackage.Lines.All(
                    DiplomacyTransferRecovery.HasCompletedNativeWrites);
            if (!fullyApplied)
            {
                IDisposable nativeSection;
                if (!TryEnterNativeInventorySection(out nativeSection))
                {
                    // The snapshot remains the crash barrier. Refuse further
                    // native writes until another write section can prove
                    // whether every already-applied package line survived.
                    _goodsTransfersUnavailable = true;
                    _inventoryRestorePending = true;
                    return;
                }
                try
                {
                    using (nativeSection)
                    {
                        // If this check throws, `fullyApplied` stays false and the package is
                        // rolled back.
                        fullyApplied = DiplomacyTransferRecovery.IsFullyApplied(
                            _pendingPackage,
                            GoodAmount);
                    }
                }
                catch
                {
                    // Older saves have no native-completion proof. Their
                    // restore-order contract remains snapshot ownership.
                }
            }
            // Reached only once a section was available, so the wait for a section recorded above
            // is cleared.
            _inventoryRestorePending = false;
            if (fullyApplied)
            {
                try
                {
                    CommitV2PendingPackage();
                    return;
                }
                catch (Exception exception)
                {
                    Log("demand_package",
                        "status=restore_commit_failed|reason=" +
                        Safe(exception.Message));
                }
            }
            // Unlike the live send path, a non-busy failure here passes the abort outcome itself
            // as the reason for disabling transfers.
            string outcome = AbortV2PendingPackage();
            if (outcome == "native_inventory_busy")
                _goodsTransfersUnavailable = true;
            else if (outcome != null)
                DisableGoodsTransfers(outcome);
            Log("demand_package",
                "status=" + (outcome == null
                    ? "save_rollback_complete"
                    : "save_rollback_pending"));
        }

        /// <summary>
        /// Runs at most once every 60 feature ticks while a package is pending. A package not
        /// marked for rollback goes through the full restore path again. A package marked for
        /// rollback retries only the abort, and logs once that succeeds.
        /// </summary>
        private void RetryV2PackageRecovery()
        {
            if (_pendingPackage == null ||
                _featureTicks < _inventoryRecoveryRetryTick)
                return;
            // The next attempt is scheduled before this one runs, so a throw in the restore path
            // still waits out the interval.
            _inventoryRecoveryRetryTick = _featureTicks + 60L;
            if (!_pendingPackage.RollbackPending)
            {
                // Restore's native snapshot stabilization completed at game
                // startup. Add the store-specific proof only after a native
                // section is available in the Update loop.
                RestoreV2PendingPackage(_pendingPackage);
                return;
            }
            if (AbortV2PendingPackage() == null)
                Log("demand_package", "status=deferred_rollback_complete");
        }

        /// <summary>
        /// The redirect stage counts as active only until the probe is degraded.
        /// </summary>
        private bool V2ProbeRedirectActive {
            get {
                return _v2ProbeStage == V2ProbeStage.RedirectMove && !_v2ProbeDegraded;
            }
        }

        private void TickV2Probe()
        {
        }

        /// <summary>
        /// Starts a probe stage. It resets the start tick, sample index and series. Territory needs
        /// no setup. RedirectMove resets its move counters. Every other stage picks a subject tribe
        /// and applies one write. A refused write is restored and retried after a cooldown. Once
        /// the stage reaches `V2ProbeMaxStageAttempts`, it is skipped and the next stage becomes
        /// pending.
        /// </summary>
        private void BeginV2ProbeStage(V2ProbeStage stage)
        {
            _v2ProbeStage = stage;
            _v2ProbeStartedTick = ReadSimulationTick();
            _v2ProbeSampleIndex = 0;
            _v2ProbeSeries = null;
            if (stage == V2ProbeStage.Territory)
                // Monitoring is live from stage_start; nothing to write.
                return;
            if (stage == V2ProbeStage.RedirectMove)
            {
                _v2ProbeMoveOrdersSeen = 0;
                _v2ProbeMoveRedirected = 0;
                _v2ProbeMoveRepeated = 0;
                _v2ProbeMoveLastTick.Clear();
                LogV2Probe("stage=redirect_move|status=started");
                return;
            }
            V2ProbeSubject subject = SelectV2ProbeSubject();
            // With no subject, the attempt counter and pending stage are left untouched, so the
            // same stage is tried again after the cooldown.
            if (subject == null)
            {
                // No living non-player owner yet (early game, defeated enemy,
                // map without AI). Stand by rather than degrade: the covenant
                // simply resolves that stage later or never applies.
                _v2ProbeStage = V2ProbeStage.Idle;
                _v2ProbeNextStageTick = ReadSimulationTick() + V2ProbeCooldownTicks;
                return;
            }
            _v2ProbeSubject = subject;
            _v2ProbeStageAttempts++;
            // about_to_write is logged only on the first attempt, so retries do not repeat it.
            if (_v2ProbeStageAttempts == 1)
                LogV2Probe(
                    "stage=" + V2ProbeStageName(stage) +
                    "|status=about_to_write|tribe=" +
                    subject.TribeId.ToString(CultureInfo.InvariantCulture) +
                    "|owner=" +
                    subject.Owner.ToString(CultureInfo.InvariantCulture));
            if (!ApplyV2ProbeWrite(stage, subject))
            {
                // A refused write corrupted nothing; never fight it. The stage
                // retries a few times with backoff and is then skipped as
                // not_applicable, so a map that pins this AI's profile to
                // plague or invades every night can never stall the rest of
                // the battery again.
                RestoreV2ProbeSubject("write_failed");
                if (_v2ProbeStageAttempts >= V2ProbeMaxStageAttempts)
                {
                    LogV2Probe(
                        "stage=" + V2ProbeStageName(stage) +
                        "|status=skipped|reason=not_applicable|attempts=" +
                        _v2ProbeStageAttempts.ToString(CultureInfo.InvariantCulture));
                    // Only a skip advances the pending stage. On an ordinary retry it keeps naming
                    // the stage that just failed.
                    _v2ProbePendingStage = NextV2ProbeStage(stage);
                    if (_v2ProbePendingStage == V2ProbeStage.Done)
                        LogV2Probe("stage=all|status=complete");
                    _v2ProbeStageAttempts = 0;
                }
                _v2ProbeStage = V2ProbeStage.Idle;
                _v2ProbeNextStageTick = ReadSimulationTick() + V2ProbeCooldownTicks;
                return;
            }
            // A successful write resets the counter, so the next stage starts with its own
            // attempts. The started line logs the subject's original values for later comparison
            // with the samples.
            _v2ProbeStageAttempts = 0;
            LogV2Probe(
                "stage=" + V2ProbeStageName(stage) +
                "|status=started|tribe=" +
                subject.TribeId.ToString(CultureInfo.InvariantCulture) +
                "|owner=" + subject.Owner.ToString(CultureInfo.InvariantCulture) +
                "|stance=" + subject.OriginalStance.ToString() +
                "|attack_nearest=" + BoolText(subject.OriginalAttackNearest) +
                "|target_unit=" +
                subject.OriginalTargetUnitId.ToString(CultureInfo.InvariantCulture) +
                "|target_owner=" +
                subject.OriginalTargetOwner.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Applies the single write for a stage and flags on the subject which field it changed, so
        /// `RestoreV2ProbeSubject` undoes exactly that field. It returns false without writing when
        /// the tribe is invalid, when the original already equals the value to be written, or when
        /// the setter refuses.
        /// </summary>
        private unsafe bool ApplyV2ProbeWrite(V2ProbeStage stage, V2ProbeSubject subject)
        {
            GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
            if (tribes is null || !tribes.IsValidId(subject.TribeId))
                return false;
            switch (stage)
            {
                case V2ProbeStage.StanceHold:
                    if (subject.OriginalStance == default(TribeStance))
                        // Already withdrawn: a write would measure nothing.
                        return false;
                    if (!tribes.SetStance(subject.TribeId, default(TribeStance)))
                        return false;
                    subject.StanceWritten = true;
                    return true;
                case V2ProbeStage.NoAutoTarget:
                    if (!subject.OriginalAttackNearest)
                        return false;
                    if (!tribes.SetAttackNearestUnit(subject.TribeId, false))
                        return false;
                    subject.AttackNearestWritten = true;
                    return true;
                case V2ProbeStage.ClearTarget:
                {
                    if (subject.OriginalTargetUnitId == 0 &&
                        subject.OriginalTargetOwner == 0U)
                        // Nothing marked; an all-zero write is indistinguishable
                        // from no write at all.
                        return false;
                    if (!tribes.TryGetTribeById(subject.TribeId, out GameTribe* tribeRecord) ||
                        tribeRecord == null)
                        return false;
                    // ClearTarget writes through a raw pointer into the tribe record, because the
                    // API offers no setter for these fields.
                    tribeRecord->r_AttackTargetUnitId = 0;
                    tribeRecord->r_AttackTargetOwnerPlayerId = 0U;
                    subject.TargetCleared = true;
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Called while a stage runs. RedirectMove only waits for the end of its window. The other
        /// stages record every sample offset that has passed since the last call, then finish once
        /// `V2ProbeWindowTicks` has elapsed.
        /// </summary>
        private unsafe void SampleV2ProbeStage()
        {
            long elapsed = ReadSimulationTick() - _v2ProbeStartedTick;
            if (_v2ProbeStage == V2ProbeStage.RedirectMove)
            {
                if (elapsed >= V2ProbeWindowTicks)
                    FinishV2ProbeStage();
                return;
            }
            V2ProbeSubject subject = _v2ProbeSubject;
            if (subject == null)
            {
                FinishV2ProbeStage();
                return;
            }
            GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
            if (tribes is null || !tribes.IsValidId(subject.TribeId))
            {
                // The gone sample is labelled with the actual elapsed ticks, unlike the scheduled
                // samples below.
                AppendV2ProbeSample(elapsed, "gone");
                // The runtime is gone: there is nothing left to restore or
                // compare, and the stage must end rather than lag its deadline.
                subject.StanceWritten = false;
                subject.AttackNearestWritten = false;
                subject.TargetCleared = false;
                FinishV2ProbeStage();
                return;
            }
            // This loop catches up on skipped offsets. With offsets of 10 and 20 and a first call
            // at elapsed 25, both samples are taken in this call and labelled 10 and 20.
            while (_v2ProbeSampleIndex < V2ProbeSampleOffsets.Length &&
                elapsed >= V2ProbeSampleOffsets[_v2ProbeSampleIndex])
            {
                long offset = V2ProbeSampleOffsets[_v2ProbeSampleIndex];
                _v2ProbeSampleIndex++;
                string value;
                switch (_v2ProbeStage)
                {
                    case V2ProbeStage.StanceHold:
                        value = tribes.GetStance(subject.TribeId).ToString();
                        break;
                    case V2ProbeStage.NoAutoTarget:
                        value = BoolText(tribes.GetAttackNearestUnit(subject.TribeId));
                        break;
                    case V2ProbeStage.ClearTarget:
                        GameTribe* tribeRecord;
                        // The ClearTarget sample shows the target unit and owner as unit/owner, or
                        // gone when the record cannot be read.
                        value = tribes.TryGetTribeById(subject.TribeId, out tribeRecord) &&
                            tribeRecord != null
                                ? tribeRecord->r_AttackTargetUnitId.ToString(CultureInfo.InvariantCulture) + "/" +
                                  tribeRecord->r_AttackTargetOwnerPlayerId.ToString(CultureInfo.InvariantCulture)
                                : "gone";
                        break;
                    default:
                        value = "?";
                        break;
                }
                AppendV2ProbeSample(offset, value);
            }
            if (elapsed >= V2ProbeWindowTicks)
                FinishV2ProbeStage();
        }

        /// <summary>
        /// Builds the stage's comma-separated series of offset:value pairs. Example: samples at 10
        /// and 20 give 10:a,20:b.
        /// </summary>
        private void AppendV2ProbeSample(long offset, string value)
        {
            string sample = offset.ToString(CultureInfo.InvariantCulture) + ":" + value;
            _v2ProbeSeries = string.IsNullOrEmpty(_v2ProbeSeries)
                ? sample
                : _v2ProbeSeries + "," + sample;
        }

        /// <summary>
        /// Ends the running stage. It logs the redirect counters, or the sampled series for a
        /// subject stage (Territory logs no summary here). It then restores the subject, moves to
        /// the next stage, goes idle for the cooldown, and logs completion once the battery is
        /// done.
        /// </summary>
        private void FinishV2ProbeStage()
        {
            V2ProbeStage stage = _v2ProbeStage;
            if (stage == V2ProbeStage.RedirectMove)
            {
                LogV2Probe("stage=redirect_move|status=done|orders=" +
                    _v2ProbeMoveOrdersSeen.ToString(CultureInfo.InvariantCulture) +
                    "|redirected=" +
                    _v2ProbeMoveRedirected.ToString(CultureInfo.InvariantCulture) +
                    "|repeated=" +
                    _v2ProbeMoveRepeated.ToString(CultureInfo.InvariantCulture));
            }
            else if (stage != V2ProbeStage.Territory && _v2ProbeSubject != null)
            {
                LogV2Probe(
                    "stage=" + V2ProbeStageName(stage) +
                    "|status=done|tribe=" +
                    _v2ProbeSubject.TribeId.ToString(CultureInfo.InvariantCulture) +
                    "|series=" + (_v2ProbeSeries ?? "none"));
            }
            // Restore runs after the summary log, so the series reflects the written state rather
            // than the restored one.
            RestoreV2ProbeSubject("window_end");
            _v2ProbeSeries = null;
            _v2ProbePendingStage = NextV2ProbeStage(stage);
            _v2ProbeStage = V2ProbeStage.Idle;
            _v2ProbeNextStageTick = ReadSimulationTick() + V2ProbeCooldownTicks;
            if (_v2ProbePendingStage == V2ProbeStage.Done)
                LogV2Probe("stage=all|status=complete");
        }

        /// <summary>
        /// Fixed order: Territory, StanceHold, NoAutoTarget, ClearTarget, RedirectMove, then Done.
        /// Idle, Done or any other value maps to Done.
        /// </summary>
        private static V2ProbeStage NextV2ProbeStage(V2ProbeStage stage)
        {
            switch (stage)
            {
                case V2ProbeStage.Territory:
                    return V2ProbeStage.StanceHold;
                case V2ProbeStage.StanceHold:
                    return V2ProbeStage.NoAutoTarget;
                case V2ProbeStage.NoAutoTarget:
                    return V2ProbeStage.ClearTarget;
                case V2ProbeStage.ClearTarget:
                    return V2ProbeStage.RedirectMove;
                default:
                    return V2ProbeStage.Done;
            }
        }

        /// <summary>
        /// Stage names as they appear in probe log lines. Any unlisted value is logged as idle.
        /// </summary>
        private static string V2ProbeStageName(V2ProbeStage stage)
        {
            switch (stage)
            {
                case V2ProbeStage.Territory:
                    return "territory";
                case V2ProbeStage.StanceHold:
                    return "stance_hold";
                case V2ProbeStage.NoAutoTarget:
                    return "no_auto_target";
                case V2ProbeStage.ClearTarget:
                    return "clear_target";
                case V2ProbeStage.RedirectMove:
                    return "redirect_move";
                case V2ProbeStage.Done:
                    return "done";
                default:
                    return "idle";
            }
        }

        /// <summary>
        /// Undoes whatever the current subject's flags say was written. The subject is detached
        /// first, so a repeated call or a throw part-way through cannot restore twice. Each restore
        /// that goes through adds to `restored`. An exception degrades the probe instead of
        /// propagating.
        /// </summary>
        private unsafe void RestoreV2ProbeSubject(string reason)
        {
            V2ProbeSubject subject = _v2ProbeSubject;
            _v2ProbeSubject = null;
            if (subject == null)
                return;
            int restored = 0;
            try
            {
                GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
                // If the tribe is no longer valid, nothing is written, yet the restore line is
                // still logged, with restored=0.
                if (!(tribes is null) && tribes.IsValidId(subject.TribeId))
                {
                    if (subject.StanceWritten &&
                        tribes.SetStance(subject.TribeId, subject.OriginalStance))
                        restored++;
                    if (subject.AttackNearestWritten &&
                        tribes.SetAttackNearestUnit(subject.TribeId, subject.OriginalAttackNearest))
                        restored++;
                    if (subject.TargetCleared &&
                        tribes.TryGetTribeById(subject.TribeId, out GameTribe* tribeRecord) &&
                        tribeRecord != null)
                    {
                        // Never clobber a target freshly chosen after the
                        // write window; only refill the cleared original.
                        if (tribeRecord->r_AttackTargetUnitId == 0 &&
                            tribeRecord->r_AttackTargetOwnerPlayerId == 0U)
                        {
                            tribeRecord->r_AttackTargetUnitId = subject.OriginalTargetUnitId;
                            tribeRecord->r_AttackTargetOwnerPlayerId = subject.OriginalTargetOwner;
                        }
                        // The cleared target counts as restored even when a newer target was kept
                        // in place of the original.
                        restored++;
                    }
                }
                if (subject.StanceWritten || subject.AttackNearestWritten || subject.TargetCleared)
                    LogV2Probe("stage=restore|tribe=" +
                        subject.TribeId.ToString(CultureInfo.InvariantCulture) +
                        "|restored=" + restored.ToString(CultureInfo.InvariantCulture) +
                        "|reason=" + Safe(reason));
            }
            catch (Exception exception)
            {
                DegradeV2Probe("restore", exception);
            }
        }
    }
}
