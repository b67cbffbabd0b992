/*
 * Keeps diplomacy state copyable, drives the game's HUD and popups by reflection, and publishes
 * which player pairs must not fight. Relations, demands, transfers, partitions and the
 * managed-state memento are rebuilt through copy helpers so that saved and live state share no
 * mutable containers. Confirmations and OK messages go through ShowConfirmation or ShowOkMessage
 * into a queue guarded by _gate. PumpDiplomacyDialogs admits one dialog at a time into the single
 * native confirmation popup, and CompleteDiplomacyDialog runs its callback and pumps again. Each
 * dialog is stamped with the session generation and map fingerprint so that a callback from an
 * earlier map does nothing. After each callback, PublishCombatProtectionSnapshot rebuilds the
 * per-player protection masks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature
    {
        /// <summary>
        /// Builds a new RelationState field by field. Demand and V2 go through their own copy
        /// helpers so the copy shares neither object with the source; every other field is assigned
        /// directly.
        /// </summary>
        private static RelationState CopyRelation(RelationState source)
        {
            return new RelationState
            {
                CoalitionId = source.CoalitionId,
                Goodwill = source.Goodwill,
                LastGiftDay = source.LastGiftDay,
                LastProcessedDay = source.LastProcessedDay,
                LastOfferAttemptDay = source.LastOfferAttemptDay,
                OfferAttemptCounter = source.OfferAttemptCounter,
                GiftValueSinceOfferAttempt = source.GiftValueSinceOfferAttempt,
                SpontaneousOfferBlockedUntilDay = source.SpontaneousOfferBlockedUntilDay,
                RelationshipBlockedUntilDay = source.RelationshipBlockedUntilDay,
                AllianceGraceUntilDay = source.AllianceGraceUntilDay,
                Demand = CopyDemand(source.Demand),
                PendingOffer = source.PendingOffer,
                PendingOfferIssuedDay = source.PendingOfferIssuedDay,
                Allied = source.Allied,
                StartingAlliance = source.StartingAlliance,
                V2 = source.V2 == null ? null : source.V2.Clone()
            };
        }
        /// <summary>
        /// Returns null for a null demand. Otherwise it rebuilds every DemandItem into a new array,
        /// so changing delivered amounts on the copy leaves the source demand unchanged.
        /// </summary>
        private static GoodsDemand CopyDemand(GoodsDemand source)
        {
            if (source == null) { return null; }
            return new GoodsDemand
            {
                IssuedDay = source.IssuedDay, ExpiresDay = source.ExpiresDay, IsUltimatum = source.IsUltimatum, V2Purpose = source.V2Purpose, V2Urgency = source.V2Urgency,
                Items = source.Items.Select(item => new DemandItem { GoodId = item.GoodId, UnitValue = item.UnitValue, RequiredAmount = item.RequiredAmount, DeliveredAmount = item.DeliveredAmount }).ToArray()
            };
        }
        /// <summary>
        /// Returns a new DiplomacyRules with fixed constants on every call, so a caller that
        /// changes a field affects only its own instance.
        /// </summary>
        private static DiplomacyRules RulesFromGeneratedContract()
        {
            return new DiplomacyRules
            {
                EconomyBuildingMaterialPercent = 25, LordMilitaryValue = 250,
                UnknownUnitHealthDivisor = 4, UnknownUnitValueMinimum = 25,
                UnknownUnitValueMaximum = 250, TargetBaseValue = 350,
                EconomyWeightBasisPoints = 800, MilitaryWeightBasisPoints = 1400,
                PersonalityBaseBasisPoints = 8000, PersonalityMarginBasisPoints = 80,
                TargetMinimum = 500, TargetMaximum = 7500, TargetRoundStep = 50,
                GoodwillGraceDays = 5, GoodwillDecayPercent = 2,
                OfferBasePercent = 85, OfferMarginTenthsPercent = 6,
                OfferMinimumPercent = 25, OfferMaximumPercent = 85,
                OfferAdditionalGiftPercent = 5, OfferRejectionLockDays = 5,
                DemandLifetimeDays = 10, MaximumDemandGoods = 3,
                NewAllianceGraceDays = 10, StartingAllianceGraceDays = 20,
                LoyaltyBaseDecayBasisPoints = 50, LoyaltyMarginDecayBasisPoints = 1,
                UltimatumThresholdPercent = 35, UltimatumRestorePercent = 60,
                UltimatumLifetimeDays = 10, BreakLockDays = 10
            };
        }

        /// <summary>
        /// Calls the panel's public FindName(string) by reflection. A null panel yields null, and a
        /// panel type without that method throws MissingMethodException rather than failing
        /// silently.
        /// </summary>
        private static object FindElement(object panel, string name)
        {
            if (panel == null) { return null; }
            var find = panel.GetType().GetMethod("FindName", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            if (find == null) { throw new MissingMethodException("HUD_AlliesPanel.FindName(string)"); }
            return find.Invoke(panel, new object[] { name });
        }

        /// <summary>
        /// Reads the public HUDAlliesPanel field from the live main view model. It returns null
        /// while no view model exists and throws if the field is absent.
        /// </summary>
        private static object CurrentAlliesPanel()
        {
            object view = CrusaderDE.MainViewModel.Instance;
            if (view == null) { return null; }
            var field = view.GetType().GetField("HUDAlliesPanel", BindingFlags.Public | BindingFlags.Instance);
            if (field == null) { throw new MissingFieldException(view.GetType().FullName, "HUDAlliesPanel"); }
            return field.GetValue(view);
        }

        /// <summary>
        /// Uses the same reflection pattern to call getAlliesGoodsIcon(int) on the current view
        /// model. It returns null when no view model exists.
        /// </summary>
        private static object GetAlliesGoodsIcon(int goodId)
        {
            object view = CrusaderDE.MainViewModel.Instance;
            if (view == null) { return null; }
            var method = view.GetType().GetMethod("getAlliesGoodsIcon", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null);
            if (method == null) { throw new MissingMethodException(view.GetType().FullName, "getAlliesGoodsIcon(int)"); }
            return method.Invoke(view, new object[] { goodId });
        }

        /// <summary>
        /// Turns a live transfer probe into the persisted form. StartedTick is not carried over,
        /// and Progress is copied through DiplomacyTransferRecovery.Copy.
        /// </summary>
        private static DiplomacyPendingTransfer CopyPendingTransfer(NativeTransferProbe source)
        {
            if (source == null) { return null; }
            return new DiplomacyPendingTransfer
            {
                SenderPlayer = source.SenderPlayer,
                TargetPlayer = source.TargetPlayer,
                GoodId = source.GoodId,
                Amount = source.Amount,
                SenderBefore = source.SenderBefore,
                RecipientBefore = source.RecipientBefore,
                AlliedNativeTransfer = source.AlliedNativeTransfer,
                Purpose = source.Purpose,
                DirectAtomicTransfer = source.DirectAtomicTransfer,
                GameDay = source.GameDay,
                RollbackPending = source.RollbackPending,
                Progress = DiplomacyTransferRecovery.Copy(source.Progress)
            };
        }

        /// <summary>
        /// The reverse of CopyPendingTransfer, used when a saved transfer is resumed. StartedTick
        /// is set to the current simulation tick, so any timing measured from it restarts at rearm
        /// and not at the original start.
        /// </summary>
        private NativeTransferProbe RearmSavedTransferProbe(DiplomacyPendingTransfer source)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            return new NativeTransferProbe
            {
                SenderPlayer = source.SenderPlayer,
                TargetPlayer = source.TargetPlayer,
                GoodId = source.GoodId,
                Amount = source.Amount,
                SenderBefore = source.SenderBefore,
                RecipientBefore = source.RecipientBefore,
                StartedTick = ReadSimulationTick(),
                AlliedNativeTransfer = source.AlliedNativeTransfer,
                Purpose = source.Purpose,
                DirectAtomicTransfer = source.DirectAtomicTransfer,
                GameDay = source.GameDay,
                RollbackPending = source.RollbackPending,
                Progress = DiplomacyTransferRecovery.Copy(source.Progress)
            };
        }

        /// <summary>
        /// Snapshots every coalition and relation through the copy helpers, together with the
        /// pending team transition and its guard and verification partitions. Later edits to live
        /// state therefore do not reach the memento.
        /// </summary>
        private DiplomacyManagedStateMemento CaptureManagedStateMemento()
        {
            var memento = new DiplomacyManagedStateMemento
            {
                PendingTeamTransition = CopyPendingTeamTransition(_pendingTeamTransition),
                PendingTransitionGeneration = _pendingTransitionGeneration,
                PendingTransitionFingerprint = _pendingTransitionFingerprint,
                TransitionGuardPartition = CopyPartition(_transitionGuardPartition),
                TransitionVerificationPartition = CopyPartition(_transitionVerificationPartition),
                TransitionVerificationStartedTick = _transitionVerificationStartedTick
            };
            memento.Coalitions.AddRange(_coalitions.Values.Select(CopyCoalition));
            memento.Relations.AddRange(_relations.Values.Select(CopyRelation));
            return memento;
        }

        /// <summary>
        /// Replaces live state wholesale with copies from the memento. _playerCoalition is not
        /// stored and is rebuilt from each coalition's member list.
        /// </summary>
        private void RestoreManagedStateMemento(DiplomacyManagedStateMemento memento)
        {
            if (memento == null) { throw new ArgumentNullException("memento"); }
            // Both maps are cleared before rebuilding. Dictionary.Add then throws on a repeated
            // coalition id, or on a player who is listed in two coalitions.
            _coalitions.Clear(); _playerCoalition.Clear();
            foreach (var coalition in memento.Coalitions)
            {
                var copy = CopyCoalition(coalition);
                _coalitions.Add(copy.CoalitionId, copy);
                foreach (var player in copy.MemberPlayerIds) { _playerCoalition.Add(player, copy.CoalitionId); }
            }
            _relations.Clear();
            foreach (var relation in memento.Relations) { var copy = CopyRelation(relation); _relations.Add(copy.CoalitionId, copy); }
            _pendingTeamTransition = CopyPendingTeamTransition(memento.PendingTeamTransition);
            _pendingTransitionGeneration = memento.PendingTransitionGeneration;
            _pendingTransitionFingerprint = memento.PendingTransitionFingerprint;
            _transitionGuardPartition = CopyPartition(memento.TransitionGuardPartition);
            _transitionVerificationPartition = CopyPartition(memento.TransitionVerificationPartition);
            _transitionVerificationStartedTick = memento.TransitionVerificationStartedTick;
        }

        /// <summary>
        /// Null stays null, so "no partition" survives a round trip through the memento. Otherwise
        /// the entries go into a new dictionary.
        /// </summary>
        private static Dictionary<int, int> CopyPartition(IReadOnlyDictionary<int, int> source)
        {
            if (source == null) { return null; }
            var copy = new Dictionary<int, int>();
            foreach (var item in source) { copy.Add(item.Key, item.Value); }
            return copy;
        }

        /// <summary>
        /// Finds the one public setAlliesFace overload with seven parameters. SingleOrDefault
        /// throws if more than one matches. It passes the slot, five nulls and 1F to blank that
        /// face.
        /// </summary>
        private static void ClearAlliesFace(int slot)
        {
            object view = CrusaderDE.MainViewModel.Instance;
            if (view == null) { return; }
            var method = view.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .SingleOrDefault(candidate => candidate.Name == "setAlliesFace" && candidate.GetParameters().Length == 7);
            if (method == null) { throw new MissingMethodException(view.GetType().FullName, "setAlliesFace"); }
            method.Invoke(view, new object[] { slot, null, null, null, null, null, 1F });
        }
        /// <summary>
        /// With no active owner, the popup is shown natively at once, onPresented runs and true is
        /// returned. With an owner, the dialog is queued and the queue's acceptance is returned.
        /// </summary>
        private static bool ShowConfirmation(string title, Action yes, Action no, string message, Action onPresented = null, string decisionKey = null, Func<bool> stillValid = null)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) { owner = _activeOwner; }
            if (owner == null) { ShowConfirmationNative(title, yes, no, message); if (onPresented != null) { onPresented(); } return true; }
            return owner.EnqueueDiplomacyDialog(title, yes, no, message, false, onPresented, decisionKey, stillValid);
        }

        /// <summary>
        /// Returns false when the map is disabled. Otherwise it stamps the dialog with the current
        /// session generation and map fingerprint, queues it, and tries to show it at once if the
        /// UI can present.
        /// </summary>
        private bool EnqueueDiplomacyDialog(string title, Action yes, Action no, string message, bool isOk, Action onPresented, string decisionKey, Func<bool> stillValid)
        {
            lock (_gate)
            {
                if (_mapDisabled) { return false; }
                // Only OK messages without a caller-supplied key count as routine. They get a
                // content-derived key, so identical messages collapse in the routine queue.
                bool routineOk = isOk && decisionKey == null;
                if (routineOk)
                {
                    // The title length keeps keys unambiguous. Title "a:b" with message "c" gives
                    // "routine:3:a:b:c", while title "a" with message "b:c" gives
                    // "routine:1:a:b:c".
                    decisionKey = "routine:" + (title ?? "").Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + title + ":" + message;
                }
                var dialog = new DiplomacyDialog
                {
                    Title = title,
                    Message = message,
                    Yes = yes,
                    No = no,
                    IsOk = isOk,
                    OnPresented = onPresented,
                    StillValid = stillValid,
                    Generation = _sessionGeneration,
                    Fingerprint = _mapFingerprint,
                    DecisionKey = decisionKey
                };
                // A routine acknowledgement is informative, not a consequential
                // decision. A burst must retain the queued state rather than
                // opening unboundedly many native modals.
                bool accepted = routineOk ? _dialogQueue.EnqueueRoutine(decisionKey, dialog) : _dialogQueue.Enqueue(decisionKey, dialog);
                // Presenting here, still under _gate, means a dialog queued while the UI is idle
                // appears without waiting for the next pump.
                if (CanPresentDiplomacyUi) { PumpDiplomacyDialogs(); }
                return accepted;
            }
        }
        /// <summary>
        /// A dialog is current only if it is not cancelled, the map is active and enabled, and its
        /// generation and fingerprint match the live ones. StillValid runs last, only when the
        /// cheaper checks pass, and it may throw; PumpDiplomacyDialogs catches that.
        /// </summary>
        private bool IsCurrentDialog(DiplomacyDialog dialog)
        {
            return !dialog.Cancelled && _mapActive && !_mapDisabled &&
                dialog.Generation == _sessionGeneration && string.Equals(dialog.Fingerprint, _mapFingerprint, StringComparison.Ordinal) &&
                (dialog.StillValid == null || dialog.StillValid());
        }
        /// <summary>
        /// A null key is ignored. Queued copies are dropped, but the active dialog is only flagged
        /// Cancelled because its popup may be on screen; the pump then finds it no longer current
        /// and dismisses it.
        /// </summary>
        private void CancelDiplomacyDialog(string decisionKey)
        {
            if (decisionKey == null) { return; }
            lock (_gate)
            {
                _dialogQueue.CancelPending(decisionKey);
                DiplomacyDialog active = _dialogQueue.Active;
                if (active != null && string.Equals(active.DecisionKey, decisionKey, StringComparison.Ordinal)) { active.Cancelled = true; }
                if (CanPresentDiplomacyUi) { PumpDiplomacyDialogs(); }
            }
        }
        /// <summary>
        /// OK messages are never treated as owned. Ownership requires the standard confirmation to
        /// be showing with all three other variants hidden, and the popup object and both callbacks
        /// must match those recorded when this dialog was presented. Any exception counts as not
        /// owned.
        /// </summary>
        private bool TryGetOwnedNativeConfirmation(DiplomacyDialog dialog, out CrusaderDE.MainViewModel view)
        {
            view = null;
            if (!CanPresentDiplomacyUi || dialog == null || dialog.IsOk) { return false; }
            try
            {
                view = CrusaderDE.MainViewModel.Instance;
                return view != null && view.Show_HUD_Confirmation &&
                    !view.Show_HUD_ConfirmationMP && !view.Show_HUD_ConfirmationSands && !view.Show_HUD_ConfirmationSM &&
                    DiplomacyPopupOwnership.Matches(dialog.PresentedPopup, view.HUDConfirmationPopup, dialog.PresentedYes, dialog.PresentedNo);
            }
            catch { view = null; return false; }
        }
        /// <summary>
        /// True only when the active dialog has this key, belongs to the current session and map,
        /// is not cancelled, and its native popup is verifiably on screen.
        /// </summary>
        private bool IsDiplomacyDialogPresented(string decisionKey)
        {
            lock (_gate)
            {
                DiplomacyDialog active = _dialogQueue.Active;
                CrusaderDE.MainViewModel ignored;
                return decisionKey != null && active != null && !active.Cancelled &&
                    active.Generation == _sessionGeneration && string.Equals(active.Fingerprint, _mapFingerprint, StringComparison.Ordinal) &&
                    string.Equals(active.DecisionKey, decisionKey, StringComparison.Ordinal) && TryGetOwnedNativeConfirmation(active, out ignored);
            }
        }
        /// <summary>
        /// Hides the popup only after ownership is confirmed, so a confirmation opened by the game
        /// itself is never closed here.
        /// </summary>
        private bool TryDismissOwnedNativeConfirmation(DiplomacyDialog dialog)
        {
            CrusaderDE.MainViewModel view;
            if (!TryGetOwnedNativeConfirmation(dialog, out view)) { return false; }
            try { view.Show_HUD_Confirmation = false; return true; }
            catch { return false; }
        }
        /// <summary>
        /// Admits at most one queued dialog into the native confirmation popup per call. Deferred
        /// UI work is flushed first.
        /// </summary>
        private void PumpDiplomacyDialogs()
        {
            lock (_gate)
            {
                if (!CanPresentDiplomacyUi) { return; }
                FlushDeferredDiplomacyUi();
                // Returns while a dialog callback is running, so that a callback queuing a
                // follow-up cannot re-enter presentation. It also returns until the retry tick set
                // after a failed presentation.
                if (!_mapActive || _mapDisabled || _dialogCallbackInProgress || _featureTicks < _dialogRetryNotBeforeTick || CrusaderDE.MainViewModel.Instance == null) { return; }
                // Never conceal an older blocking confirmation merely because
                // its close callback did not run. Re-check only the dialog this
                // controller owns before deciding that it is stale.
                DiplomacyDialog active = _dialogQueue.Active;
                if (active != null)
                {
                    bool stillCurrent;
                    // If the validity check throws, the pump leaves the active dialog in place and
                    // tries again on a later call.
                    try { stillCurrent = IsCurrentDialog(active); } catch { return; }
                    if (!stillCurrent)
                    {
                        // A stale dialog whose popup is still showing must be dismissed first. If
                        // that popup cannot be proven to be ours, the pump waits instead of
                        // completing the dialog.
                        if (CrusaderDE.MainViewModel.Instance.Show_HUD_Confirmation && !TryDismissOwnedNativeConfirmation(active)) { return; }
                        _dialogQueue.Complete(active);
                    }
                }
                // The native confirmation state must be globally idle before a
                // queued dialog may occupy it.
                if (CrusaderDE.MainViewModel.Instance.Show_HUD_Confirmation ||
                    CrusaderDE.MainViewModel.Instance.Show_HUD_ConfirmationMP ||
                    CrusaderDE.MainViewModel.Instance.Show_HUD_ConfirmationSands ||
                    CrusaderDE.MainViewModel.Instance.Show_HUD_ConfirmationSM) { return; }
                // An active dialog that reaches this point is still current while no native popup
                // shows, so it is handed back to the queue through DeferActive before BeginNext
                // picks again.
                if (_dialogQueue.Active != null) { _dialogQueue.DeferActive(); }
                DiplomacyDialog dialog;
                // Stale dialogs are completed and skipped. The first current one is shown, and
                // break stops the loop so only one popup is opened.
                while ((dialog = _dialogQueue.BeginNext()) != null)
                {
                    try
                    {
                        if (!IsCurrentDialog(dialog)) { _dialogQueue.Complete(dialog); continue; }
                        // These wrappers are kept on the dialog so that
                        // TryGetOwnedNativeConfirmation can later match the popup's callbacks by
                        // reference.
                        Action completeYes = () => CompleteDiplomacyDialog(dialog, true);
                        Action completeNo = () => CompleteDiplomacyDialog(dialog, false);
                        if (dialog.IsOk) { ShowOkMessageNative(dialog.Title, completeYes, dialog.Message); }
                        else { ShowConfirmationNative(dialog.Title, completeYes, completeNo, dialog.Message); }
                        dialog.PresentedPopup = CrusaderDE.MainViewModel.Instance.HUDConfirmationPopup;
                        dialog.PresentedYes = completeYes;
                        dialog.PresentedNo = completeNo;
                        if (dialog.OnPresented != null) { dialog.OnPresented(); }
                        break;
                    }
                    catch (Exception exception)
                    {
                        // A failed presentation puts the dialog back and blocks retries for 60
                        // feature ticks, so a persistent failure does not retry on every tick.
                        _dialogQueue.DeferActive();
                        _dialogRetryNotBeforeTick = _featureTicks + 60L;
                        Log("dialog", "status=deferred|reason=" + Safe(exception.GetType().Name)); break;
                    }
                }
            }
        }
        /// <summary>
        /// Runs when a native popup closes. It invokes the chosen callback at most once, and only
        /// for the exact active dialog.
        /// </summary>
        private void CompleteDiplomacyDialog(DiplomacyDialog dialog, bool accepted)
        {
            NoteLane(LaneUiDialog);
            lock (_gate)
            {
                // A native close can arrive after map teardown. Only the exact
                // active dialog may invoke its callback; never drain an unrelated
                // dialog from this stale continuation.
                if (!ReferenceEquals(_dialogQueue.Active, dialog)) { return; }
                // The dialog is completed before its callback runs, so a follow-up dialog queued
                // by the callback is not taken for the one being closed.
                _dialogQueue.Complete(dialog);
                _dialogCallbackInProgress = true;
                try
                {
                    // The callback is skipped if the map or session changed while the popup was
                    // open. An exception from the callback disables the map, and the finally block
                    // still clears the flag and republishes protection state.
                    if (IsCurrentDialog(dialog)) { Action callback = accepted ? dialog.Yes : dialog.No; if (callback != null) { callback(); } }
                }
                catch (Exception exception) { DisableMap("ui_dialog", exception, false); }
                finally { _dialogCallbackInProgress = false; PublishCombatProtectionSnapshot(); }
                // Admit any queued follow-up after the old native popup has
                // closed, in the same lane turn.
                PumpDiplomacyDialogs();
            }
        }

        /// <summary>
        /// Loads HUD_ConfirmationPopup from the game assembly, which throws if the type is absent,
        /// and calls ShowConfirmationMessage. Null callbacks become no-op actions so that the
        /// native popup always receives delegates.
        /// </summary>
        private static void ShowConfirmationNative(string title, Action yes, Action no, string message)
        {
            Type popupType = typeof(CrusaderDE.MainViewModel).Assembly.GetType("CrusaderDE.HUD_ConfirmationPopup", true);
            MethodInfo show = popupType.GetMethod("ShowConfirmationMessage", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(Action), typeof(Action), typeof(string), typeof(bool), typeof(bool) }, null);
            if (show == null) { throw new MissingMethodException(popupType.FullName, "ShowConfirmationMessage"); }
            show.Invoke(null, new object[] { title, yes ?? new Action(() => { }), no ?? new Action(() => { }), message, false, false });
        }

        /// <summary>
        /// Same routing as ShowConfirmation, but the caller gets no result. A message refused by a
        /// disabled map is dropped without notice.
        /// </summary>
        private static void ShowOkMessage(string title, Action ok, string message)
        {
            DiplomacyFeature owner;
            lock (OwnerGate) { owner = _activeOwner; }
            if (owner == null) { ShowOkMessageNative(title, ok, message); return; }
            owner.EnqueueDiplomacyDialog(title, ok, null, message, true, null, null, null);
        }

        /// <summary>
        /// Calls ShowConfirmationOKMessage with a no-op for a null callback. The RareStepStatic
        /// markers bracket the native call so it can be traced.
        /// </summary>
        private static void ShowOkMessageNative(string title, Action ok, string message)
        {
            Type popupType = typeof(CrusaderDE.MainViewModel).Assembly.GetType("CrusaderDE.HUD_ConfirmationPopup", true);
            MethodInfo show = popupType.GetMethod("ShowConfirmationOKMessage", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(Action), typeof(string), typeof(bool) }, null);
            if (show == null) { throw new MissingMethodException(popupType.FullName, "ShowConfirmationOKMessage"); }
            RareStepStatic("popup_open");
            show.Invoke(null, new object[] { title, ok ?? new Action(() => { }), message, false });
            RareStepStatic("popup_done");
        }

        /// <summary>
        /// Writes a public instance property by reflection. It throws on a null target, or when the
        /// property is missing or read-only.
        /// </summary>
        private static void SetProperty(object target, string propertyName, object value)
        {
            if (target == null) { throw new ArgumentNullException("target"); }
            var property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) { throw new MissingMemberException(target.GetType().FullName, propertyName); }
            property.SetValue(target, value, null);
        }
        /// <summary>
        /// Parses the enum member named "Visible" or "Collapsed" on whatever enum type the
        /// Visibility property has, so this does not depend on one UI framework's enum type.
        /// </summary>
        private static void SetVisibility(object target, bool visible)
        {
            var visibility = target.GetType().GetProperty("Visibility", BindingFlags.Public | BindingFlags.Instance);
            if (visibility == null || !visibility.CanWrite || !visibility.PropertyType.IsEnum) { throw new MissingMemberException(target.GetType().FullName, "Visibility"); }
            object value = Enum.Parse(visibility.PropertyType, visible ? "Visible" : "Collapsed", false);
            visibility.SetValue(target, value, null);
        }
        /// <summary>
        /// Skips null targets, for optional elements that FindElement may not return.
        /// </summary>
        private static void SetVisibilityIfPresent(object target, bool visible)
        {
            if (target != null) { SetVisibility(target, visible); }
        }
        /// <summary>
        /// A null target is ignored. The double is converted to the property's numeric type, with
        /// Nullable unwrapped, using Convert.ChangeType; an int property given 12.6 receives 13.
        /// </summary>
        private static void SetNumericProperty(object target, string propertyName, double value)
        {
            if (target == null) { return; }
            var property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) { throw new MissingMemberException(target.GetType().FullName, propertyName); }
            Type numeric = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(target, Convert.ChangeType(value, numeric, System.Globalization.CultureInfo.InvariantCulture), null);
        }

        /// <summary>
        /// Sets only the left and top margin; right and bottom are zero.
        /// </summary>
        private static void SetThicknessPropertyIfPresent(object target, float left, float top)
        {
            if (target != null) { SetThicknessProperty(target, "Margin", left, top, 0F, 0F); }
        }

        /// <summary>
        /// Builds the value through a constructor on the property type that takes four floats, in
        /// left, top, right, bottom order. It throws if that constructor or a writable property is
        /// missing.
        /// </summary>
        private static void SetThicknessProperty(object target, string propertyName, float left, float top, float right, float bottom)
        {
            if (target == null) { throw new ArgumentNullException("target"); }
            var property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) { throw new MissingMemberException(target.GetType().FullName, propertyName); }
            var constructor = property.PropertyType.GetConstructor(new[] { typeof(float), typeof(float), typeof(float), typeof(float) });
            if (constructor == null) { throw new MissingMethodException(property.PropertyType.FullName, ".ctor(float,float,float,float)"); }
            property.SetValue(target, constructor.Invoke(new object[] { left, top, right, bottom }), null);
        }

        /// <summary>
        /// Compares the Visibility value's text with "Visible". A target without a Visibility
        /// property counts as not visible.
        /// </summary>
        private static bool IsVisible(object target)
        {
            var visibility = target.GetType().GetProperty("Visibility", BindingFlags.Public | BindingFlags.Instance);
            object value = visibility == null ? null : visibility.GetValue(target, null);
            return value != null && string.Equals(value.ToString(), "Visible", StringComparison.Ordinal);
        }

        /// <summary>
        /// Appends the event name and an increasing sequence number taken with Interlocked. Every
        /// exception is swallowed so logging never breaks the caller.
        /// </summary>
        private void Log(string eventName, string fields)
        {
            try { _info(RuntimeLogPrefix + "|event=" + eventName + "|" + fields + "|seq=" + System.Threading.Interlocked.Increment(ref _logSequence).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch { }
        }
        /// <summary>
        /// Sorts by player key so that equal partitions always log the same text; {3:1, 1:2}
        /// becomes "1:2,3:1".
        /// </summary>
        private static string PartitionText(IReadOnlyDictionary<int, int> partition)
        {
            return string.Join(",", partition.OrderBy(value => value.Key).Select(
                value => value.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Null or blank text becomes "unspecified". Pipes and line breaks are replaced because log
        /// fields are pipe-delimited, one per line, and the result is capped at 256 characters.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { return "unspecified"; }
            var clean = value.Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return clean.Length <= 256 ? clean : clean.Substring(0, 256);
        }
        private static string BoolText(bool value) { return value ? "true" : "false"; }
        private static string NullableBoolText(bool? value) { return value.HasValue ? BoolText(value.Value) : "none"; }
        /// <summary>
        /// Only a positive right-hand value is clamped. long.MaxValue - 5 plus 10 gives
        /// long.MaxValue.
        /// </summary>
        private static long SaturatingAdd(long left, long right) { return right > 0L && left > long.MaxValue - right ? long.MaxValue : left + right; }
        /// <summary>
        /// Non-positive factors give 0. Any product of two positive ints fits in a long, so it
        /// cannot overflow.
        /// </summary>
        private static long SaturatingMultiply(int left, int right)
        {
            if (left <= 0 || right <= 0) { return 0L; }
            return (long)left * right;
        }
        /// <summary>
        /// Scales by percent without forming value * percent. The hundreds and the remainder are
        /// scaled separately and the result is truncated; 1234 at 35 percent gives 12 * 35 = 420
        /// plus 34 * 35 / 100 = 11, so 431. Non-positive inputs give 0.
        /// </summary>
        private static long ScalePercentSaturating(long value, int percent)
        {
            if (value <= 0L || percent <= 0) { return 0L; }
            long wholePercent = (value / 100L) * percent;
            long fraction = ((value % 100L) * percent) / 100L;
            return SaturatingAdd(wholePercent, fraction);
        }
        /// <summary>
        /// Nulls the field before disposing, so the field is already cleared if Dispose throws or
        /// is reached again.
        /// </summary>
        private static void Dispose(ref IDisposable subscription)
        {
            IDisposable old = subscription;
            subscription = null;
            if (old != null) { old.Dispose(); }
        }
        /// <summary>
        /// Rebuilds the per-player protection masks and publishes them with a volatile write for
        /// readers on other threads. It returns the empty snapshot when the combat guard is not
        /// operational.
        /// </summary>
        private void PublishCombatProtectionSnapshot()
        {
            PublishV2TreatyIntentSnapshot();
            PublishV2VassalRequestSnapshot();
            if (!CombatGuardOperational()) { System.Threading.Volatile.Write(ref _combatProtectionSnapshot, CombatProtectionSnapshot.Empty); return; }
            int rosterMask = 0;
            // Indexed by player number 1 to 8; index 0 is unused.
            int[] masks = new int[8 + 1];
            // One bit per roster player in the valid range. A roster of players 1 and 3 gives mask
            // 0b1010, which is 10.
            foreach (int player in _roster) { if (player >= 1 && player <= 8) { rosterMask |= 1 << player; } }
            try
            {
                IDisposable section;
                // Without a native read, each pair falls back to CombatProtectionWithoutNativeRead
                // using the previous published snapshot.
                bool nativeAvailable = TryEnterNativeInventorySection(out section);
                using (section)
                {
                    var previous = System.Threading.Volatile.Read(ref _combatProtectionSnapshot);
                    for (int first = 1; first <= 8; first++)
                    {
                        for (int second = first + 1; second <= 8; second++)
                        {
                            if ((rosterMask & (1 << first)) == 0 || (rosterMask & (1 << second)) == 0) { continue; }
                            bool nativeAllied = nativeAvailable
                                ? NativePlayersAreAllied(first, second)
                                : CombatProtectionWithoutNativeRead(previous, first, second);
                            // Pending transition targets are treated as protected.
                            if (_pendingTeamTransition != null)
                            {
                                // A pending transition protects a pair if PartitionAllies reports
                                // it for either the expected or the target partition, whatever the
                                // native state says.
                                nativeAllied |= PartitionAllies(_pendingTeamTransition.ExpectedPartition, first, second) ||
                                    PartitionAllies(_pendingTeamTransition.TargetPartition, first, second);
                            }
                            if (nativeAllied)
                            {
                                masks[first] |= 1 << second;
                                masks[second] |= 1 << first;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Failing safe never guesses hostility from an unavailable read.
                for (int player = 1; player <= 8; player++) { masks[player] = rosterMask & ~(1 << player); }
                // Counts snapshots built on the fallback that protects every roster pair.
                System.Threading.Interlocked.Increment(ref _combatSnapshotFaults);
            }
            // The snapshot carries the session generation, which the fallback check compares
            // before reusing it.
            System.Threading.Volatile.Write(ref _combatProtectionSnapshot, new CombatProtectionSnapshot(_sessionGeneration, rosterMask, masks));
        }
        /// <summary>
        /// Decides protection without a native read and leans toward protecting. Each check in turn
        /// can answer true, and the pair counts as unprotected only when none does.
        /// </summary>
        private bool CombatProtectionWithoutNativeRead(CombatProtectionSnapshot previous, int first, int second)
        {
            // True when the previous snapshot is missing, belongs to another session, lacks either
            // player, or already protects the pair.
            if (previous == null || previous.Session != _sessionGeneration || !previous.Contains(first) || !previous.Contains(second) || previous.Protects(first, second)) { return true; }

            // While a rollback guard is active, the pair is protected if either guard partition is
            // missing or PartitionAllies reports the pair for it.
            if (_rollbackGuardActive)
            {
                if (_rollbackGuardBeforePartition == null || _rollbackGuardAfterPartition == null ||
                    PartitionAllies(_rollbackGuardBeforePartition, first, second) || PartitionAllies(_rollbackGuardAfterPartition, first, second)) { return true; }
            }
            if (PartitionAllies(_transitionGuardPartition, first, second) ||
                PartitionAllies(_transitionVerificationPartition, first, second)) { return true; }

            if (V2TreatyProtectsPlayers(first, second)) { return true; }

            string firstCoalition; _playerCoalition.TryGetValue(first, out firstCoalition);
            string secondCoalition; _playerCoalition.TryGetValue(second, out secondCoalition);
            // Players in the same coalition are protected.
            if (firstCoalition != null && firstCoalition == secondCoalition) { return true; }
            RelationState firstRelation; RelationState secondRelation;
            // Each player is friendly if it is the local player or its coalition's relation is
            // Allied. With local player 2 and player 5 in an Allied coalition, both are friendly
            // and the pair is protected.
            bool firstFriendly = first == _localPlayer || (firstCoalition != null && _relations.TryGetValue(firstCoalition, out firstRelation) && firstRelation.Allied);
            bool secondFriendly = second == _localPlayer || (secondCoalition != null && _relations.TryGetValue(secondCoalition, out secondRelation) && secondRelation.Allied);
            return firstFriendly && secondFriendly;
        }
    }
}
