/*
 * Runs the vassalage and tribute side of coalition diplomacy, plus the daily demand and ultimatum
 * announcements and the checks that decide when a treaty shields players from combat. A vassal
 * contract is set up together with a gold tribute. Each day ProcessV2Vassalage and
 * ProcessV2Tribute check that contract, void it when a party is dead, compare military strength,
 * and either move tribute between inventories or count a missed payment. Answers given in dialogs
 * are not applied on the spot: they are staged as vassal actions, and ExecuteV2EqualityDecision
 * later applies a grant or a refusal to an open equality request. Dialog callbacks take _gate
 * before they read shared relation state, and inventory work runs only inside a native inventory
 * section lease.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using R3;
using SHCDESE.Interop.Enums;
using UnityEngine;
using SHCDESE.Interop;
using UnityEngine.Events;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Turns one side of a coalition relation into a vassal paying gold tribute to the other.
        /// If the tribute cannot be arranged, the vassal contract is undone, so a vassalage never
        /// stays without payments. The relation is changed first and the combat protection snapshot
        /// is published afterwards, so the snapshot reflects the new roles.
        /// </summary>
        private void EstablishV2Vassalage(
            CoalitionState coalition,
            RelationState relation,
            int vassalPlayer,
            int overlordPlayer,
            int day,
            string reason,
            int quotedAmount = 0)
        {
            DiplomacyV2RelationState v2 = relation.V2;
            // A positive quote is kept as given, for example 250 stays 250. A quote of zero or
            // less is replaced with a fresh quote for the vassal, so a caller can pass 0 to get
            // the default price.
            int amount = quotedAmount > 0 ? quotedAmount
                                          : V2TributeQuoteForPlayer(vassalPlayer);
            Log(
                "vassalage",
                "coalition=" + coalition.CoalitionId +
                "|status=about_to_establish" +
                "|vassal=" + vassalPlayer.ToString(CultureInfo.InvariantCulture) +
                "|overlord=" + overlordPlayer.ToString(CultureInfo.InvariantCulture) +
                "|tribute_gold=" + amount.ToString(CultureInfo.InvariantCulture) +
                "|interval=" +
                DiplomacyV2Tribute.DefaultIntervalDays.ToString(
                    CultureInfo.InvariantCulture) +
                "|reason=" + Safe(reason));
            // On refusal nothing else has changed yet: only the log line is written, and no
            // tribute is arranged.
            if (!DiplomacyV2Vassalage.Establish(
                    relation,
                    vassalPlayer,
                    overlordPlayer,
                    _localPlayer,
                    day))
            {
                Log(
                    "vassalage",
                    "coalition=" + coalition.CoalitionId +
                    "|status=refused|reason=preconditions");
                return;
            }
            if (!DiplomacyV2Tribute.Arrange(
                    v2,
                    DiplomacyV2Tribute.GoldGoodId,
                    amount,
                    DiplomacyV2Tribute.DefaultIntervalDays,
                    day))
            {
                // Rolls back the contract that Establish just set, so a rejected tribute leaves
                // the relation as it was before this call.
                DiplomacyV2Vassalage.ClearWithoutRelease(v2);
                Log(
                    "vassalage",
                    "coalition=" + coalition.CoalitionId +
                    "|status=refused|reason=tribute_rejected");
                return;
            }
            Log(
                "vassalage",
                "coalition=" + coalition.CoalitionId +
                "|status=established" + "|role=" + v2.VassalRole.ToString());
            PublishCombatProtectionSnapshot();
            // The first text goes to the local player when they are the vassal. Any other case
            // gets the second text.
            if (vassalPlayer == _localPlayer)
            {
                ShowMessage(
                    Text(
                        "Ihr habt Lehnstreue geschworen. Bis Ihr Euch befreit, entrichtet Ihr regelmäßig Tribut.",
                        "You have sworn fealty. Until you free yourself you will pay regular tribute."));
            }
            else
            {
                ShowMessage(
                    Text(
                        "Euer neuer Verbündeter hat Euch Lehnstreue geschworen und entrichtet Euch fortan Tribut.",
                        "Your new ally has sworn fealty to you and will pay you tribute from now on."));
            }
        }

        /// <summary>
        /// Ignores the coalition, the overlord and the day. It only withdraws the legacy alliance
        /// subjugation recorded on the relation.
        /// </summary>
        private void WithdrawV2RestoredSubjugation(
            CoalitionState coalition, RelationState relation,
            int overlordPlayer, int day)
        {
            WithdrawV2LegacyAllianceSubjugation(relation);
        }

        /// <summary>
        /// Records the local player's answer to a subjugation offer as a staged vassal action, with
        /// the local player as vassal. The generation and map fingerprint are passed along with it.
        /// The slot that V2AnswerEqualityRequest fills with sinceDay gets -1 here; the offer day,
        /// quoted amount and release count go in the later slots.
        /// </summary>
        private void V2AnswerSubjugation(
            string coalitionId,
            long generation,
            string fingerprint,
            int overlordPlayer,
            int quotedAmount,
            int offerDay,
            int releases,
            bool accepted)
        {
            StageV2VassalAction(
                coalitionId,
                generation,
                fingerprint,
                accepted
                    ? DiplomacyV2VassalActionKind.AcceptSubjugation
                    : DiplomacyV2VassalActionKind.RefuseSubjugation,
                _localPlayer,
                overlordPlayer,
                -1,
                offerDay,
                quotedAmount,
                releases);
        }

        /// <summary>
        /// Decides whether the consulted player should follow an order from the requester. A true
        /// original answer is never overridden. A false one becomes true only if the consulted
        /// player is an active vassal of the requester and the contract says the vassal obeys. The
        /// first matching relation decides the result. For example, with player 3 as vassal of
        /// player 1, consulted=3 and requester=1 can return true. With consulted=1 and requester=3
        /// it returns false and logs a role mismatch.
        /// </summary>
        private bool V2VassalOrderBias(
            string hook,
            int consulted,
            int requester,
            int intendedTarget,
            bool original)
        {
            if (original) return true;
            // While the map is inactive or disabled, or when either id is zero or negative, the
            // original false answer is kept.
            if (!_mapActive || _mapDisabled || consulted <= 0 || requester <= 0)
                return false;
            bool relationshipPresent = false;
            foreach (KeyValuePair<string, RelationState> entry in _relations)
            {
                DiplomacyV2RelationState v2 =
                    entry.Value == null ? null : entry.Value.V2;
                if (!DiplomacyV2Vassalage.IsActive(v2)) continue;
                int vassal = DiplomacyV2Vassalage.VassalOf(v2);
                int overlord = DiplomacyV2Vassalage.OverlordOf(v2);
                bool requesterIsOverlord = overlord == requester;
                if (vassal == consulted && requesterIsOverlord)
                {
                    // These counters are cumulative and only feed the vassal_order log line.
                    ++_v2VassalOrdersSeen;
                    if (!DiplomacyV2Vassalage.ObeysOrders(v2))
                    {
                        V2LogVassalOrder(
                            hook, "withheld", entry.Key,
                            consulted, requester, intendedTarget);
                        return false;
                    }
                    ++_v2VassalOrdersForced;
                    V2LogVassalOrder(
                        hook, "obeyed", entry.Key,
                        consulted, requester, intendedTarget);
                    return true;
                }
                // Reversed roles do not end the scan. They are only remembered so that a role
                // mismatch can be logged if no matching relation is found.
                if (vassal == requester && overlord == consulted)
                    relationshipPresent = true;
            }
            if (relationshipPresent)
            {
                ++_v2VassalOrdersMismatched;
                V2LogVassalOrder(
                    hook, "role_mismatch", "-", consulted, requester,
                    intendedTarget);
            }
            return false;
        }

        /// <summary>
        /// Counts faults raised by order hooks. The counter saturates instead of overflowing, and
        /// only the first V2VassalOrderFaultLimit faults are logged. Any exception thrown while
        /// logging is swallowed, so reporting a fault never throws back into the hook.
        /// </summary>
        private void V2NoteVassalOrderFault(string hook,
            Exception exception)
        {
            DiplomacyRuntimeSafety.SaturatingIncrement(
                ref _v2VassalOrderFaults);
            if (_v2VassalOrderFaults > V2VassalOrderFaultLogLimit) return;
            try
            {
                Log(
                    "vassal_order",
                    "hook=" + Safe(hook) + "|status=fault|count=" +
                    _v2VassalOrderFaults.ToString(CultureInfo.InvariantCulture)
                    + "|reason=" + Safe(exception.GetType().Name));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one line per order decision until LogLineBudget lines have been written. Nothing
        /// here resets the counter, so later decisions are only counted, not logged.
        /// </summary>
        private void V2LogVassalOrder(
            string hook,
            string status,
            string coalitionId,
            int consulted,
            int requester,
            int intendedTarget)
        {
            if (_v2VassalOrderLogLines >= LogLineBudget) return;
            ++_v2VassalOrderLogLines;
            Log(
                "vassal_order",
                "hook=" + Safe(hook) +
                "|status=" + Safe(status) +
                "|coalition=" + Safe(coalitionId) +
                "|consulted=" + consulted.ToString(CultureInfo.InvariantCulture) +
                "|source=" +
                requester.ToString(CultureInfo.InvariantCulture) +
                "|context=" +
                intendedTarget.ToString(CultureInfo.InvariantCulture) +
                "|local=" +
                _localPlayer.ToString(CultureInfo.InvariantCulture) +
                "|seen=" +
                _v2VassalOrdersSeen.ToString(CultureInfo.InvariantCulture) +
                "|forced=" +
                _v2VassalOrdersForced.ToString(CultureInfo.InvariantCulture) +
                "|mismatched=" +
                _v2VassalOrdersMismatched.ToString(
                    CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Daily upkeep for an active vassal contract. The steps run in this order and each one can
        /// end the pass: void the contract when the coalition or a party is dead; compare strength;
        /// withdraw a request that is no longer justified; let the response period run out; re-ask
        /// an open request; raise a new request when the vassal has outgrown the overlord. Any
        /// exception is counted per coalition and the pass is simply tried again on a later day.
        /// </summary>
        private void ProcessV2Vassalage(
            CoalitionState coalition, RelationState relation, int day)
        {
            DiplomacyV2RelationState v2 = relation.V2;
            if (!DiplomacyV2Vassalage.IsActive(v2)) return;
            try
            {
                // The contract is voided when every coalition member is dead, or when the vassal
                // or the overlord is dead. Tribute is cleared before the release, and the equality
                // dialog is withdrawn with them.
                if (!coalition.MemberPlayerIds.Any(IsAlivePlayer) ||
                    !IsAlivePlayer(DiplomacyV2Vassalage.VassalOf(v2)) ||
                    !IsAlivePlayer(DiplomacyV2Vassalage.OverlordOf(v2)))
                {
                    DiplomacyV2Tribute.Clear(v2);
                    DiplomacyV2Vassalage.Release(v2);
                    _v2EqualityPresentedDays.Remove(coalition.CoalitionId);
                    CancelDiplomacyDialog(
                        "equality:" + coalition.CoalitionId);
                    Log(
                        "vassalage",
                        "coalition=" + coalition.CoalitionId +
                        "|status=void|reason=coalition_defeated");
                    return;
                }
                long vassalMilitary = V2MilitaryOf(
                    DiplomacyV2Vassalage.VassalOf(v2), day);
                long overlordMilitary = V2MilitaryOf(
                    DiplomacyV2Vassalage.OverlordOf(v2), day);
                // NoteStrengthComparison updates the strength tracking kept on v2 and reports
                // whether the vassal now qualifies to ask for equal standing.
                bool growthRequest =
                    DiplomacyV2Vassalage.NoteStrengthComparison(
                        v2, vassalMilitary, overlordMilitary, day);
                // Reaching this point means the strength reads succeeded, so the coalition's fault
                // streak is reset.
                _v2VassalageFaultsByCoalition.Remove(
                    coalition.CoalitionId);
                if (DiplomacyV2Vassalage.CancelUnjustifiedEqualityRequest(
                        v2, day))
                {
                    _v2EqualityPresentedDays.Remove(coalition.CoalitionId);
                    CancelDiplomacyDialog(
                        "equality:" + coalition.CoalitionId);
                    Log(
                        "vassalage",
                        "coalition=" + coalition.CoalitionId +
                        "|status=equality_withdrawn|reason=strength_changed");
                    return;
                }
                int presentedDay;
                // Counts only when the dialog was first shown on an earlier day and is still
                // visible. For example, if it was shown on day 10, this is false on day 10 and
                // true on day 11 while the dialog stays up. The response period only runs down on
                // days when this is true.
                bool dialogPresented =
                    _v2EqualityPresentedDays.TryGetValue(
                        coalition.CoalitionId, out presentedDay) &&
                    day > presentedDay &&
                    IsDiplomacyDialogPresented(
                        "equality:" + coalition.CoalitionId);
                if (DiplomacyV2Vassalage.ElapseEqualityResponseDay(
                        v2, day, dialogPresented))
                {
                    // When the response period has run out, this is treated as a refusal and
                    // staged through the local player.
                    V2ResolveEqualityRequest(coalition, relation, day, false);
                    return;
                }
                if (DiplomacyV2Vassalage.EqualityRequestOpen(v2))
                {
                    // An open request is shown again on every pass. The result is ignored here
                    // because the dialog reports false while an action is already pending.
                    V2AskEqualityRequest(coalition, relation);
                    return;
                }
                // A new request needs the strength comparison from this pass to qualify, and the
                // coalition must still be on the vassal side.
                if (!growthRequest) return;
                if (!DiplomacyV2Vassalage.CoalitionIsVassal(v2)) return;
                if (!V2AskEqualityRequest(coalition, relation))
                {
                    Log(
                        "vassalage",
                        "coalition=" + coalition.CoalitionId +
                        "|status=request_deferred|reason=dialog_unavailable");
                    return;
                }
                Log(
                    "vassalage",
                    "coalition=" + coalition.CoalitionId +
                    "|status=equality_queued|" +
                    "vassal_military=" +
                    vassalMilitary.ToString(CultureInfo.InvariantCulture) +
                    "|overlord_military=" +
                    overlordMilitary.ToString(CultureInfo.InvariantCulture) +
                    "|edge_days=" +
                    v2.VassalStrengthEdgeDays.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                // The fault count is capped at V2VassalageFaultLimit + 1, so it cannot overflow.
                // With a limit of 3, faults 1 to 3 are logged, and from then on the value stays at
                // 4 with no further log lines.
                int faults;
                _v2VassalageFaultsByCoalition.TryGetValue(
                    coalition.CoalitionId, out faults);
                faults = Math.Min(
                    V2VassalageFaultLimit + 1,
                    faults + 1);
                _v2VassalageFaultsByCoalition[coalition.CoalitionId] =
                    faults;
                if (faults <= V2VassalageFaultLimit)
                {
                    Log(
                        "vassalage",
                        "coalition=" + coalition.CoalitionId +
                        "|status=deferred|faults=" +
                        faults.ToString(CultureInfo.InvariantCulture) +
                        "|reason=" + Safe(exception.GetType().Name));
                }
            }
        }

        /// <summary>
        /// Shows the overlord a confirmation dialog about the vassal's equality request. Returns
        /// false without showing anything while a vassal action is pending. Otherwise it returns
        /// what ShowConfirmation returns. The contract fields and the session identity are captured
        /// now, and each callback checks them again under _gate, so an answer given after the
        /// contract or the session changed is dropped.
        /// </summary>
        private bool V2AskEqualityRequest(
            CoalitionState coalition,
            RelationState relation)
        {
            if (DiplomacyV2VassalActions.HasPending(relation.V2))
                return false;
            int vassal = relation.V2.VassalPlayerId;
            int overlord = relation.V2.VassalOverlordPlayerId;
            int sinceDay = relation.V2.VassalSinceDay;
            int releases = relation.V2.VassalReleases;
            int requestDay =
                relation.V2.VassalEqualityRequestedDay;
            // Generation and fingerprint tie the dialog to the current session and map.
            // V2VassalDecisionCurrent compares them again before anything acts on the answer.
            long generation = _sessionGeneration;
            string fingerprint = _mapFingerprint;
            string coalitionId = coalition.CoalitionId;
            return ShowConfirmation(
                V2PlayerName(vassal) + " · " +
                    Text(
                        "Antrag auf Gleichberechtigung",
                        "Request for equal standing"),
                delegate
                {
                    // Accept and refuse both stage an action from the captured values. Because
                    // requestDay is a captured variable, they see the value that the callback
                    // below stores in it.
                    V2AnswerEqualityRequest(
                        coalitionId, generation, fingerprint, vassal,
                        overlord, sinceDay, releases, requestDay, true);
                },
                delegate
                {
                    V2AnswerEqualityRequest(
                        coalitionId, generation, fingerprint, vassal,
                        overlord, sinceDay, releases, requestDay, false);
                },
                Text(
                    "Euer Vasall ist stärker geworden als Ihr und verlangt, Euch gleichgestellt zu werden. " +
                        "Gewährt Ihr es, enden die Tributzahlungen und das Bündnis bleibt bestehen. Weist Ihr ihn ab, könnte er sich lossagen.",
                    "Your vassal has grown stronger than you and demands equal standing. " +
                        "Granting it ends the tribute payments and keeps the alliance. Refusing may make him break away.") + " " +
                string.Format(
                    CultureInfo.InvariantCulture,
                    Text(
                        "Antwortfrist: {0} Spieltage, während diese Entscheidung sichtbar ist.",
                        "Response period: {0} game days while this decision is visible."),
                    DiplomacyV2Vassalage.EqualityRequestOpen(relation.V2)
                        ? relation.V2.VassalEqualityResponseDaysRemaining
                        : DiplomacyV2Vassalage.EqualityRequestGraceDays),
                delegate
                {
                    // Runs under _gate and does nothing unless the same session, the same contract
                    // and no pending action are still in place.
                    lock (_gate)
                    {
                        RelationState current;
                        if (!V2VassalDecisionCurrent(coalitionId, generation,
                                fingerprint, out current) ||
                            !V2VassalContractMatches(
                                current.V2, vassal, overlord, sinceDay,
                                releases) ||
                            DiplomacyV2VassalActions.HasPending(
                                current.V2))
                            return;
                        if (!DiplomacyV2Vassalage.EqualityRequestOpen(
                                current.V2))
                        {
                            // Opens the request on the last processed day. The day is clamped to
                            // 0, so a negative value from before the first processed day is never
                            // stored.
                            DiplomacyV2Vassalage.RequestEquality(
                                current.V2,
                                Math.Max(0, _lastProcessedDay));
                        }
                        if (DiplomacyV2Vassalage.EqualityRequestOpen(
                                current.V2))
                        {
                            // Writing to the captured requestDay updates the accept, refuse and
                            // validity closures too, so all of them match against the request that
                            // is actually open.
                            requestDay = current.V2
                                .VassalEqualityRequestedDay;
                            // The first day the dialog was presented is kept. Showing it again
                            // does not restart the response period checked in ProcessV2Vassalage.
                            if (!_v2EqualityPresentedDays.ContainsKey(
                                    coalitionId))
                            {
                                _v2EqualityPresentedDays[coalitionId] =
                                    Math.Max(0, _lastProcessedDay);
                            }
                        }
                    }
                },
                "equality:" + coalitionId,
                delegate
                {
                    // Validity check for the dialog under _gate. It needs the same session, no
                    // pending action, the same contract and the same request day, where a negative
                    // captured day skips that comparison. The coalition must still be the vassal,
                    // and the request must be either open or allowed to be made today.
                    lock (_gate)
                    {
                        RelationState current;
                        return V2VassalDecisionCurrent(
                                   coalitionId,
                                   generation,
                                   fingerprint,
                                   out current) &&
                               !DiplomacyV2VassalActions.HasPending(
                                   current.V2) &&
                               V2VassalContractMatches(
                                   current.V2,
                                   vassal,
                                   overlord,
                                   sinceDay,
                                   releases) &&
                               (requestDay < 0 ||
                                current.V2
                                       .VassalEqualityRequestedDay ==
                                requestDay) &&
                               DiplomacyV2Vassalage.CoalitionIsVassal(
                                   current.V2) &&
                               (DiplomacyV2Vassalage
                                        .EqualityRequestOpen(current.V2) ||
                                DiplomacyV2Vassalage
                                    .CanRequestEquality(
                                        current.V2,
                                        Math.Max(
                                            0,
                                            _lastProcessedDay)));
                    }
                });
        }

        /// <summary>
        /// Stages the overlord's grant or refusal, carrying the snapshot values from when the
        /// question was asked and an amount of 0.
        /// </summary>
        private void V2AnswerEqualityRequest(
            string coalitionId,
            long generation,
            string fingerprint,
            int vassal,
            int overlord,
            int sinceDay,
            int releases,
            int requestDay,
            bool granted)
        {
            StageV2VassalAction(
                coalitionId,
                generation,
                fingerprint,
                granted
                    ? DiplomacyV2VassalActionKind.GrantEquality
                    : DiplomacyV2VassalActionKind.RejectEquality,
                vassal,
                overlord,
                sinceDay,
                requestDay,
                0,
                releases);
        }

        /// <summary>
        /// Stages the decision directly on the relation in the local player's name, with no session
        /// or contract snapshot. The coalition and day parameters are not used.
        /// </summary>
        private void V2ResolveEqualityRequest(
            CoalitionState coalition,
            RelationState relation,
            int day,
            bool granted)
        {
            DiplomacyV2VassalActions.Stage(
                relation,
                _localPlayer,
                granted
                    ? DiplomacyV2VassalActionKind.GrantEquality
                    : DiplomacyV2VassalActionKind.RejectEquality);
        }

        /// <summary>
        /// Applies a staged equality decision, but only while a request is open. Both a request
        /// that is no longer justified and a real decision remove the presented day and the dialog.
        /// A grant ends the tribute and the vassal contract and resumes normal alliance
        /// maintenance. A refusal closes the request and may break the coalition.
        /// </summary>
        private void ExecuteV2EqualityDecision(
            CoalitionState coalition,
            RelationState relation,
            int day,
            bool granted)
        {
            DiplomacyV2RelationState v2 = relation.V2;
            if (!DiplomacyV2Vassalage.EqualityRequestOpen(v2)) return;
            // If the strength balance no longer justifies the request, it is dropped without
            // applying the grant or refusal.
            if (DiplomacyV2Vassalage.CancelUnjustifiedEqualityRequest(
                    v2, day))
            {
                _v2EqualityPresentedDays.Remove(coalition.CoalitionId);
                CancelDiplomacyDialog(
                    "equality:" + coalition.CoalitionId);
                return;
            }
            _v2EqualityPresentedDays.Remove(coalition.CoalitionId);
            CancelDiplomacyDialog("equality:" + coalition.CoalitionId);
            if (granted)
            {
                // The tribute is cleared before the release, the same order used when a contract
                // is voided in ProcessV2Vassalage.
                DiplomacyV2Tribute.Clear(v2);
                DiplomacyV2Vassalage.Release(v2);
                DiplomacyV2StateMachine.RecordVassalReleased(v2);
                DiplomacyV2StateMachine.ResumeAllianceMaintenance(v2, day);
                PublishCombatProtectionSnapshot();
                Log(
                    "vassalage",
                    "coalition=" + coalition.CoalitionId +
                    "|status=equality_granted");
                ShowMessage(
                    Text(
                        "Ihr habt Euren Vasallen freigelassen. Die Tributzahlungen enden, das Bündnis bleibt.",
                        "You have freed your vassal. The tribute payments end and the alliance remains."));
                return;
            }
            int breachSensitivity =
                DiplomacyV2StateMachine.BreachSensitivityOf(v2);
            // Whether the coalition breaks is worked out from the breach sensitivity before the
            // request is closed. The resolve and threshold are logged next to the outcome.
            bool breaks =
                DiplomacyV2Vassalage.RejectionBreaksRelation(
                    v2, breachSensitivity);
            DiplomacyV2Vassalage.CloseEqualityRequest(v2, day);
            Log(
                "vassalage",
                "coalition=" + coalition.CoalitionId +
                "|status=equality_refused|resolve=" +
                DiplomacyV2Vassalage.RebellionResolve(
                    v2, breachSensitivity).ToString(
                    CultureInfo.InvariantCulture) +
                "|threshold=" +
                DiplomacyV2Vassalage.RebellionBreakThreshold.ToString(
                    CultureInfo.InvariantCulture) +
                "|breaks=" + BoolText(breaks));
            if (!breaks)
            {
                ShowMessage(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        Text(
                            "Ihr habt den Antrag abgewiesen. Die Lehnspflicht bleibt bestehen; " +
                                "ein neuer Gleichstellungsantrag ist frühestens in {0} Tagen möglich.",
                            "You refused the request. Fealty continues; another request for equal standing is possible in {0} days at the earliest."),
                        DiplomacyV2Vassalage.EqualityRequestCooldownDays));
                return;
            }
            // When a refusal breaks the relation, the coalition is dissolved with the vassal
            // rebellion reason instead of a cooldown message.
            BreakCoalition(
                coalition, day,
                VassalRebellionReason);
        }

        /// <summary>
        /// Skips tribute while another native transfer, team transition, package or inventory
        /// restore is in progress, or while goods transfers are unavailable. A busy inventory
        /// section counts as a technical failure, not as a missed payment. The lease is held for
        /// the whole tribute step and released by the using statement.
        /// </summary>
        private void ProcessV2Tribute(
            CoalitionState coalition, RelationState relation, int day)
        {
            DiplomacyV2RelationState v2 = relation.V2;
            if (v2 == null || !DiplomacyV2Tribute.IsActive(v2) ||
                _nativeTransferProbe != null || _pendingTeamTransition != null ||
                _pendingPackage != null || _inventoryRestorePending ||
                _goodsTransfersUnavailable) return;
            IDisposable section;
            if (!TryEnterNativeInventorySection(out section))
            {
                NoteV2TributeTechnicalFailure(
                    coalition.CoalitionId,
                    "native_inventory_busy");
                return;
            }
            using (section) ProcessV2TributeUnderLease(
                coalition, relation, day);
        }

        /// <summary>
        /// Collects one tribute instalment while the native section lease is held. Read failures,
        /// transfer failures and exceptions only count as technical failures. A missed cycle is
        /// counted only when the vassal's stock is below the amount. For example, with an amount of
        /// 200 and a stock of 150, no transfer is tried and a miss is registered if one may be
        /// registered today.
        /// </summary>
        private void ProcessV2TributeUnderLease(
            CoalitionState coalition, RelationState relation, int day)
        {
            RequireNativeDiplomacySection();
            DiplomacyV2RelationState v2 = relation.V2;
            try
            {
                int vassal = DiplomacyV2Vassalage.VassalOf(v2);
                int overlord = DiplomacyV2Vassalage.OverlordOf(v2);
                // A party that is zero, negative or dead clears both the tribute and the contract,
                // without a release and without a miss.
                if (vassal <= 0 || overlord <= 0 ||
                    !IsAlivePlayer(vassal) || !IsAlivePlayer(overlord))
                {
                    DiplomacyV2Tribute.Clear(v2);
                    DiplomacyV2Vassalage.ClearWithoutRelease(v2);
                    Log(
                        "tribute",
                        "coalition=" + coalition.CoalitionId +
                        "|status=void|reason=party_gone|payer=" +
                        vassal.ToString(CultureInfo.InvariantCulture) +
                        "|payee=" +
                        overlord.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                int good = v2.TributeGoodId;
                int amount = v2.TributeAmount;
                // Nothing happens before the due day. The good and amount are read earlier only so
                // the log line can use them.
                if (!DiplomacyV2Tribute.IsDue(v2, day)) return;
                int stock;
                if (!TryReadTransferAmount(vassal, good, out stock))
                {
                    NoteV2TributeTechnicalFailure(
                        coalition.CoalitionId, "stock_unavailable");
                    return;
                }
                bool paid = stock >= amount;
                // The failure text is only set inside the transfer branch, and that branch returns
                // when the transfer fails. So on the miss path it is always null, and the logged
                // reason is insufficient_stock.
                string failure = null;
                if (paid)
                {
                    paid = TryAtomicTransferFrom(
                        vassal, overlord, good, amount, out failure,
                        DiplomacyTransferPurpose.Tribute, day);
                    if (!paid)
                    {
                        NoteV2TributeTechnicalFailure(
                            coalition.CoalitionId,
                            failure ?? "transfer_unavailable");
                        return;
                    }
                }
                if (paid)
                {
                    // Completes the verified transfer through the shared probe and clears the
                    // coalition's technical fault streak after a successful payment.
                    CompleteVerifiedNativeTransfer(
                        _nativeTransferProbe, "tribute");
                    _v2TributeTechnicalFaults.Remove(coalition.CoalitionId);
                    Log(
                        "tribute",
                        "coalition=" + coalition.CoalitionId +
                        "|status=paid|payer=" +
                        vassal.ToString(CultureInfo.InvariantCulture) +
                        "|payee=" +
                        overlord.ToString(CultureInfo.InvariantCulture) +
                        "|good=" +
                        good.ToString(CultureInfo.InvariantCulture) +
                        "|amount=" +
                        amount.ToString(CultureInfo.InvariantCulture) +
                        "|cycles=" +
                        v2.TributePaidCycles.ToString(CultureInfo.InvariantCulture) +
                        "|next_due=" +
                        v2.TributeNextDueDay.ToString(
                            CultureInfo.InvariantCulture));
                    return;
                }
                // CanRegisterMiss keeps a due cycle from being counted as missed more than once.
                // RegisterMiss reports whether the misses so far break the coalition.
                if (!DiplomacyV2Tribute.CanRegisterMiss(v2, day)) return;
                bool breaks = DiplomacyV2Tribute.RegisterMiss(v2, day);
                Log(
                    "tribute",
                    "coalition=" + coalition.CoalitionId +
                    "|status=missed|good=" +
                    good.ToString(CultureInfo.InvariantCulture) +
                    "|amount=" +
                    amount.ToString(CultureInfo.InvariantCulture) +
                    "|stock=" +
                    stock.ToString(CultureInfo.InvariantCulture) +
                    "|missed=" +
                    v2.TributeMissedCycles.ToString(CultureInfo.InvariantCulture) +
                    "|reason=" +
                    Safe(failure ?? "insufficient_stock") +
                    "|breaks=" + BoolText(breaks));
                if (!breaks) return;
                Log(
                    "agreement",
                    "coalition=" + coalition.CoalitionId +
                    "|status=breaking|actor=tribute_default");
                BreakCoalition(
                    coalition, day, TributeDefaultReason);
            }
            catch (Exception exception)
            {
                NoteV2TributeTechnicalFailure(
                    coalition.CoalitionId,
                    exception.GetType().Name);
            }
        }

        /// <summary>
        /// Pays the outstanding part of the demand held by the target player's coalition as one
        /// package. The target must be a living player other than the local player, with an
        /// incomplete demand. Every item still owing is checked against stock before
        /// ExecuteV2DemandPackage runs. An unverifiable read or any shortage rejects the whole
        /// package.
        /// </summary>
        private void FulfillV2DemandPackage(int targetPlayer)
        {
            if (RejectUnavailableGoodsTransfer()) return;
            string coalitionId; RelationState relation;
            if (!_playerCoalition.TryGetValue(targetPlayer, out coalitionId) ||
                !_relations.TryGetValue(coalitionId, out relation) ||
                relation.Demand == null || relation.Demand.Complete ||
                !IsAlivePlayer(targetPlayer) || targetPlayer == _localPlayer)
            {
                ShowMessage(
                    Text(
                        "Keine erfüllbare Forderung ausgewählt.",
                        "No payable demand is selected."));
                return;
            }
            // Only one transfer or package can be in flight at a time, so the player is told to
            // wait.
            if (_nativeTransferProbe != null || _pendingPackage != null ||
                _pendingTeamTransition != null)
            {
                ShowMessage(
                    Text(
                        "Eine andere Übertragung wird noch abgeschlossen.",
                        "Another transfer is still being completed."));
                return;
            }
            // Makes one package line per item that still has a positive remaining amount. For
            // example, items (good 5, 100 left) and (good 7, 0 left) give one line for good 5 with
            // 100.
            DiplomacyFeature.V2DemandPackageLine[] lines = relation.Demand.Items
                .Where(delegate(DemandItem item)
                {
                    return item != null && item.RemainingAmount > 0;
                })
                .Select(delegate(DemandItem item)
                {
                    return new DiplomacyFeature.V2DemandPackageLine
                    {
                        GoodId = item.GoodId,
                        Amount = item.RemainingAmount
                    };
                })
                .ToArray();
            // With nothing left to pay there is no message; the call just returns.
            if (lines.Length == 0) return;
            List<string> shortages;
            bool verified;
            // A false result ends the call without a message from this method.
            if (!TryReadV2PackageAmounts(targetPlayer, lines, out shortages,
                    out verified))
            {
                return;
            }
            if (!verified)
            {
                ShowMessage(
                    Text(
                        "Das Güterpaket kann nicht sicher geprüft werden.",
                        "The goods package cannot be verified safely."));
                Log(
                    "demand_package",
                    "coalition=" + coalitionId +
                    "|status=rejected|reason=inventory_bounds");
                return;
            }
            if (shortages.Count > 0)
            {
                ShowMessage(
                    Text("Es fehlen: ", "Missing: ") +
                    string.Join(", ", shortages));
                Log(
                    "demand_package",
                    "coalition=" + coalitionId +
                    "|status=rejected|reason=insufficient_stock");
                return;
            }
            ExecuteV2DemandPackage(targetPlayer, relation, lines);
        }

        /// <summary>
        /// Reacts to what the daily relation step produced. An expired ultimatum breaks the
        /// coalition. Events are acted on only when LastEventDay equals gameDay, so each one is
        /// handled on the day it happened. A demand issued today resets the members' goods outcomes
        /// and is announced by its purpose. Other purposes only get that reset.
        /// </summary>
        private void HandleV2DayOutcome(
            CoalitionState coalition,
            RelationState relation,
            int gameDay,
            bool expired)
        {
            if (expired)
            {
                BreakCoalition(coalition, gameDay, "v2_ultimatum_expired");
                return;
            }
            if (relation.V2 != null &&
                relation.V2.LastEvent ==
                    DiplomacyV2EventKind.DemandMissed &&
                relation.V2.LastEventDay == gameDay)
            {
                // A missed demand records a failed goods outcome for every member of the
                // coalition.
                foreach (int playerId in coalition.MemberPlayerIds)
                    RecordV2GoodsOutcome(playerId, "demand_expired", false);
            }
            if (relation.V2 != null &&
                relation.V2.LastEvent ==
                    DiplomacyV2EventKind.AgreementExpired &&
                relation.V2.LastEventDay == gameDay)
            {
                ShowMessage(
                    Text("Das Abkommen ist ausgelaufen.",
                         "The agreement has expired."));
                Log(
                    "agreement",
                    "coalition=" + coalition.CoalitionId + "|status=expired");
            }
            if (relation.V2 != null &&
                relation.V2.LastEvent ==
                    DiplomacyV2EventKind.ProactiveSupportRecognized &&
                relation.V2.LastEventDay == gameDay)
            {
                Log(
                    "support",
                    "coalition=" + coalition.CoalitionId +
                    "|status=proactive_credit_accepted");
            }
            GoodsDemand demand = relation.Demand;
            if (demand == null || demand.IssuedDay != gameDay) return;
            foreach (int playerId in coalition.MemberPlayerIds)
                ClearV2GoodsOutcome(playerId);
            if (demand.V2Purpose == DiplomacyV2DemandPurpose.Support)
            {
                PlayCoalitionSpeech(coalition, "SK_REQUEST_GOODS", "req");
                ShowMessage(V2DemandText(demand));
                Log(
                    "support",
                    "coalition=" + coalition.CoalitionId +
                    "|status=requested|expires=" +
                    demand.ExpiresDay.ToString(CultureInfo.InvariantCulture));
            }
            else if (demand.V2Purpose ==
                     DiplomacyV2DemandPurpose.Ultimatum)
            {
                PlayCoalitionSpeech(coalition, "SK_REQUEST_GOODS", "req");
                ShowMessage(
                    Text(
                        "Euer Verbündeter stellt eine letzte Forderung. ",
                        "Your ally has issued a final demand. ") +
                    V2DemandText(demand));
                Log(
                    "ultimatum",
                    "coalition=" + coalition.CoalitionId +
                    "|status=issued|expires=" +
                    demand.ExpiresDay.ToString(
                        CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Stops ongoing hostilities between the local side and a coalition that just agreed to a
        /// treaty. If the inventory section is busy, the coalition is queued for
        /// RetryV2AgreementSafety and the snapshot is published straight away. The coalition leaves
        /// the queue only after the quarantine steps have run.
        /// </summary>
        private void ActivateV2AgreementSafety(CoalitionState coalition)
        {
            IDisposable lease;
            if (!TryEnterNativeInventorySection(out lease))
            {
                _v2PendingAgreementSafety.Add(coalition.CoalitionId);
                PublishCombatProtectionSnapshot();
                return;
            }
            using (lease)
            {

            // Every roster player first maps to itself, then members of allied coalitions and of
            // this coalition are remapped to the local player. For example, with roster {1,2,3,4},
            // local player 1, ally member 2 and coalition member 3, the map is {1→1, 2→1, 3→1,
            // 4→4}.
            Dictionary<int, int> protectedPlayers =
                _roster.ToDictionary(player => player, player => player);
            foreach (CoalitionState ally in _coalitions.Values)
            {
                if (!_relations[ally.CoalitionId].Allied) continue;
                foreach (int playerId in ally.MemberPlayerIds)
                    protectedPlayers[playerId] = _localPlayer;
            }
            foreach (int playerId in coalition.MemberPlayerIds)
                protectedPlayers[playerId] = _localPlayer;

            int tribes = QuarantineAlliedTribes(protectedPlayers);
            int projectiles =
                QuarantineAlliedProjectiles(protectedPlayers);
            int buildingFires =
                QuarantineAlliedBuildingFires(protectedPlayers);
            int aiTargets =
                QuarantineAlliedAiTargets(protectedPlayers);
            Log(
                "agreement_safety",
                "coalition=" + coalition.CoalitionId +
                    "|tribes_stopped=" +
                    tribes.ToString(CultureInfo.InvariantCulture) +
                    "|projectiles_deleted=" +
                    projectiles.ToString(CultureInfo.InvariantCulture) +
                    "|building_fires_cleared=" +
                    buildingFires.ToString(CultureInfo.InvariantCulture) +
                    "|ai_targets_cleared=" +
                    aiTargets.ToString(CultureInfo.InvariantCulture));
            _v2PendingAgreementSafety.Remove(coalition.CoalitionId);
            }
        }

        /// <summary>
        /// Retries queued treaty safety work. A copy of the set is iterated because both removing
        /// an entry and a successful activation change _v2PendingAgreementSafety. Entries whose
        /// coalition or relation is gone, or whose treaty no longer protects on the current
        /// absolute day, are dropped.
        /// </summary>
        private void RetryV2AgreementSafety()
        {
            foreach (string id in _v2PendingAgreementSafety.ToArray())
            {
                CoalitionState coalition;
                RelationState relation;
                if (!_coalitions.TryGetValue(id, out coalition) ||
                    !_relations.TryGetValue(id, out relation) ||
                    relation.V2 == null ||
                    !DiplomacyV2CombatRules.TreatyProtects(
                        relation.Allied,
                        relation.V2.Agreement,
                        relation.V2.AgreementUntilDay,
                        AbsoluteGameDay()))
                {
                    _v2PendingAgreementSafety.Remove(id);
                }
                else ActivateV2AgreementSafety(coalition);
            }
        }

        /// <summary>
        /// True only for a pair made of one player from the local bloc and one from a non-allied
        /// coalition whose treaty still protects on the last processed day. A player paired with
        /// themselves, or two players on the same side, is never protected. For example, with local
        /// player 1, ally 2 and treaty partner 5, (1,5) and (2,5) are checked, while (1,2) returns
        /// false.
        /// </summary>
        private bool V2TreatyProtectsPlayers(int first, int second)
        {
            if (first == second) return false;
            bool firstIsLocalBloc = V2IsLocalDiplomaticBlocPlayer(first);
            bool secondIsLocalBloc = V2IsLocalDiplomaticBlocPlayer(second);
            if (firstIsLocalBloc == secondIsLocalBloc) return false;
            int foreignPlayer = firstIsLocalBloc ? second : first;
            string coalitionId;
            RelationState relation;
            if (!_playerCoalition.TryGetValue(foreignPlayer, out coalitionId) ||
                !_relations.TryGetValue(coalitionId, out relation) ||
                relation.Allied || relation.V2 == null) return false;
            int day = Math.Max(0, _lastProcessedDay);
            return DiplomacyV2CombatRules.TreatyProtects(
                relation.Allied, relation.V2.Agreement,
                relation.V2.AgreementUntilDay, day);
        }

        /// <summary>
        /// The local bloc is the local player plus members of allied coalitions. Ids of zero or
        /// less are never in it unless they equal the local player.
        /// </summary>
        private bool V2IsLocalDiplomaticBlocPlayer(int player)
        {
            if (player == _localPlayer) return true;
            string coalitionId;
            RelationState relation;
            return player > 0 &&
                   _playerCoalition.TryGetValue(player, out coalitionId) &&
                   _relations.TryGetValue(coalitionId, out relation) &&
                   relation.Allied;
        }

        /// <summary>
        /// Finds the treaty partner that a ground attack by a roster player could hit. Only the two
        /// attack-ground commands are handled. The tile values are converted to world tile centres
        /// and searched within the ground-fire risk radius, counting only active treaties.
        /// </summary>
        private bool V2TryResolveProtectedGroundAttackTarget(
            int source,
            TribeAICommand command,
            int targetValue1,
            int targetValue2,
            out int target)
        {
            target = 0;
            if (!_roster.Contains(source) ||
                (command != TribeAICommand.AttackGroundX &&
                 command != TribeAICommand.AttackGround9K))
                return false;
            int worldX = DiplomacyV2CombatRules.TileCenterWorld(targetValue1);
            int worldY = DiplomacyV2CombatRules.TileCenterWorld(targetValue2);
            return V2TryFindDiplomaticCounterpartNearWorldTarget(
                source, worldX, worldY,
                GroundFireProjectileRiskRadiusWorld, true, out target);
        }

        /// <summary>
        /// Records a hostile act by the local player against a non-allied coalition that has V2
        /// state, unless a treaty protects the pair. The last processed day is clamped to 0, and
        /// the coalition's target is passed along.
        /// </summary>
        private void V2RecordUnprotectedHostileAct(int source, int target)
        {
            if (source != _localPlayer || target <= 0 || source == target ||
                V2TreatyProtectsPlayers(source, target)) return;
            string coalitionId;
            RelationState relation;
            CoalitionState coalition;
            if (!_playerCoalition.TryGetValue(target, out coalitionId) ||
                !_relations.TryGetValue(coalitionId, out relation) ||
                !_coalitions.TryGetValue(coalitionId, out coalition) ||
                relation.Allied || relation.V2 == null) return;
            DiplomacyV2StateMachine.RecordHostileAct(
                relation, Math.Max(0, _lastProcessedDay), coalition.Target);
        }

        /// <summary>
        /// Picks the counterpart most at risk near a world position. When active treaties are
        /// required and none exist, it returns false before scanning. Treaty hits beat non-treaty
        /// hits, then the smaller distance wins, and on a tie the earlier hit is kept. For example,
        /// (A, no treaty, distance 2) and (B, treaty, distance 9) give B.
        /// </summary>
        private bool V2TryFindDiplomaticCounterpartNearWorldTarget(
            int sourcePlayer,
            int worldTileX,
            int worldTileY,
            int riskRadius,
            bool requireActiveTreaty,
            out int counterpartOwner)
        {
            counterpartOwner = 0;
            if (requireActiveTreaty && !V2AnyActiveTreaty()) return false;
            List<V2CounterpartHit> hits = new List<V2CounterpartHit>();
            if (!V2ScanDiplomaticCounterparts(
                    sourcePlayer, worldTileX, worldTileY, riskRadius,
                    requireActiveTreaty, hits))
                return false;
            V2CounterpartHit best = null;
            foreach (V2CounterpartHit hit in hits)
            {
                if (best == null ||
                    (hit.Treaty && !best.Treaty) ||
                    (hit.Treaty == best.Treaty &&
                     hit.Distance < best.Distance))
                    best = hit;
            }
            if (best == null) return false;
            counterpartOwner = best.Owner;
            return true;
        }
    }
}
