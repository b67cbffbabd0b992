/*
 * Runs the vassalage side of diplomacy: the queued fealty command, tribute reassessment, AI offers
 * of submission and the pressure behind them, and staged vassal actions. Each Pump method waits
 * while an inventory restore, transfer probe, package or team transition is pending. Native work
 * runs inside a lease from TryEnterNativeInventorySection, and a refused lease simply retries on a
 * later pump. An offer is created in ProcessV2SubmissionOffer, verified in
 * _v2SubmissionVerifiedQuotes and asked by AskV2SubmissionOffer. The answer goes to
 * AnswerV2SubmissionOffer, which queues a fealty command that forms the alliance. Dialog callbacks
 * carry a snapshot of the offer as asked, and the decision checks compare it against live state
 * before anything changes.
 */
using SHCDESE.API;
using SHCDESE.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StrongholdEuropeDE.Runtime;

internal sealed partial class DiplomacyFeature : IExtensionFeature
{
    /// <summary>
    /// Runs at most one queued fealty command per call. Stale commands are dropped, and a command
    /// that must wait stays queued for a later pump.
    /// </summary>
    private void PumpV2FealtyCommand()
    {
        // The answer queue takes priority over the single pending command. Peek leaves the entry
        // in place, so it is removed only through RemoveV2FealtyCommand.
        var command = _v2FealtyAnswerOrder.Count > 0
            ? _v2FealtyAnswers[_v2FealtyAnswerOrder.Peek()]
            : _pendingV2FealtyCommand;
        if (command is null)
        {
            return;
        }

        // A command is stale after a map or session change, a fingerprint mismatch, or a false
        // StillCurrent; a null StillCurrent passes. A panel-bound command is also stale when its
        // lifetime is cancelled, the allies panel, overview mode or selection has changed, or, in
        // overview, the selected alliance player differs from the command's player.
        if (!_mapActive || _mapDisabled || _mapBootstrapPending || command.Generation != _sessionGeneration ||
            !string.Equals(command.Fingerprint, _mapFingerprint, StringComparison.Ordinal) ||
            command.StillCurrent?.Invoke() == false ||
            (command.Panel is not null &&
                (command.Lifetime.Cancelled || command.Panel != CurrentAlliesPanel() || command.Overview != _v2OverviewVisible ||
                 SelectedPlayer(command.Panel) != command.Selection ||
                 (command.Overview && _v2AllianceSelectedPlayer != command.Player))))
        {
            RemoveV2FealtyCommand(command);
            return;
        }
        // Only panel-bound commands expire. Commands queued with a null panel, such as submission
        // acceptances, are dropped only by the staleness checks above.
        if (command.Panel is not null && _featureTicks - command.QueuedTick > V2FealtyCommandExpiryTicks)
        {
            Log("vassalage", $"status=command_expired|player={command.Player.ToString(CultureInfo.InvariantCulture)}");
            RemoveV2FealtyCommand(command);
            return;
        }
        // Waiting here keeps the command queued, unlike the checks above, which discard it.
        if (_inventoryRestorePending || _nativeTransferProbe is not null || _pendingPackage is not null ||
            _pendingTeamTransition is not null)
        {
            return;
        }

        // Without the lease the command is left in the queue and retried next pump.
        if (!TryEnterNativeInventorySection(out var lease))
        {
            return;
        }
        using (lease)
        {
            // If another holder has already claimed the lifetime, the command is discarded instead
            // of running twice.
            if (command.Lifetime is not null && !command.Lifetime.TryClaim())
            {
                RemoveV2FealtyCommand(command);
                return;
            }
            // The command is removed before Execute, so a command that throws is not retried on
            // the next pump.
            RemoveV2FealtyCommand(command);
            command.Execute();
        }
    }

    /// <summary>
    /// The tribute quote is derived only from the vassal's current economic strength, as computed
    /// below.
    /// </summary>
    private int V2TributeQuoteForPlayer(int vassalPlayer) =>
        DiplomacyV2Vassalage.TributeAmountForEconomy(V2EconomicStrengthForPlayer(vassalPlayer));

    /// <summary>
    /// Sums gold, stock value at frozen prices and production value for one player. It must run
    /// inside the native diplomacy section.
    /// </summary>
    private long V2EconomicStrengthForPlayer(int vassalPlayer)
    {
        RequireNativeDiplomacySection();
        var manager = GamePlayerManagerAPI.Instance;
        // Negative gold or stock counts as zero.
        long value = Math.Max(0, manager.GetPlayerGold(vassalPlayer));
        foreach (var good in SendableGoods)
        {
            if (good == GoldGoodId)
            {
                continue;
            }
            // Gold is skipped because it was already counted above. For example, 300 gold plus 50
            // units of a good priced 4 gives 300 + 200 = 500 before production. The saturating
            // helpers cap the sum instead of letting it overflow.
            value = SaturatingAdd(value, SaturatingMultiply(Math.Max(0, manager.GetGoodAmount(vassalPlayer, (eGoods)good)), _frozenPrices[good]));
        }
        // Production is measured for a set holding only this player.
        value = SaturatingAdd(value, V2ProductionEconomy(new HashSet<int>{ vassalPlayer }));
        return value;
    }

    /// <summary>
    /// Recomputes the next tribute amount for contracts flagged for reassessment, but only before
    /// their next due day.
    /// </summary>
    private void PumpV2TributeReassessments()
    {
        if (!_mapActive || _mapDisabled || _inventoryRestorePending || _nativeTransferProbe is not null ||
            _pendingPackage is not null || _pendingTeamTransition is not null)
        {
            return;
        }

        // A negative last processed day is treated as day 0.
        var processedDay = Math.Max(0, _lastProcessedDay);
        foreach (var relation in _relations.Values)
        {
            var state = relation.V2;
            // A relation whose due day has already arrived or passed is skipped. Its flag stays
            // set.
            if (state is null || !state.TributeReassessmentPending || !DiplomacyV2Tribute.IsActive(state) ||
                processedDay >= state.TributeNextDueDay)
            {
                continue;
            }

            // The lease is taken per relation. A refused lease ends this pass, and the remaining
            // flagged relations are picked up on a later pump.
            if (!TryEnterNativeInventorySection(out var lease))
            {
                return;
            }
            using (lease)
            {
                var vassalPlayer = DiplomacyV2Vassalage.VassalOf(state);
                var overlordPlayer = DiplomacyV2Vassalage.OverlordOf(state);
                // A contract with a dead party is skipped but keeps its pending flag.
                if (!IsAlivePlayer(vassalPlayer) || !IsAlivePlayer(overlordPlayer))
                {
                    continue;
                }
                var previous = state.TributeAmount;
                var economy = V2EconomicStrengthForPlayer(vassalPlayer);
                // When reassessment declines, nothing is logged and the amount is unchanged.
                if (!DiplomacyV2Tribute.TryReassessNextPeriod(state, processedDay, economy))
                {
                    continue;
                }

                Log("tribute", $"coalition={relation.CoalitionId}|status=reassessed|payer={vassalPlayer.ToString(CultureInfo.InvariantCulture)}|economy={economy.ToString(CultureInfo.InvariantCulture)}|previous_amount={previous.ToString(CultureInfo.InvariantCulture)}|amount={state.TributeAmount.ToString(CultureInfo.InvariantCulture)}|due={state.TributeNextDueDay.ToString(CultureInfo.InvariantCulture)}");
            }
        }
    }

    /// <summary>
    /// After this, no offer counts as presented. Later withdrawals then show no message, and no
    /// pending fealty command or queued answer survives.
    /// </summary>
    private void ResetV2SubmissionPresentation()
    {
        _v2SubmissionPresentedDays.Clear();
        CancelV2FealtyCommand();
        _v2FealtyAnswerOrder.Clear();
        _v2FealtyAnswers.Clear();
    }

    /// <summary>
    /// Reads the AI lord id for a living player slot from 1 to 8. A native exception, a dead player
    /// or a lord id of zero or less yields false.
    /// </summary>
    private bool TryV2LordIdentity(int player, out int lord)
    {
        lord = 0;
        if (player is < 1 or > 8 || !IsAlivePlayer(player))
        {
            return false;
        }
        try
        {
            // If the native call throws, lord keeps the 0 set above. A non-positive result is
            // returned in lord even though the method returns false.
            lord = (int)GamePlayerManagerAPI.Instance.GetAILord(player);
            return lord > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An offer of submission is possible only from a hostile coalition whose single member is not
    /// the local player, has a lord id, and has no blocker from DiplomacyV2Submission.
    /// </summary>
    private bool V2SubmissionStructurallyEligible(
        CoalitionState? coalition,
        RelationState? relation,
        int day,
        out int player,
        out int lord)
    {
        player = 0;
        lord = 0;
        // An allied coalition, a coalition with more or fewer than one member, or a dead local
        // player rules the coalition out before any native lord lookup.
        if (coalition is null || relation?.V2 is null || coalition.Allied ||
            coalition.MemberPlayerIds is not { Length: 1 } || !IsAlivePlayer(_localPlayer))
        {
            return false;
        }
        // From here on, player is set even when the method returns false.
        player = coalition.MemberPlayerIds[0];
        return player != _localPlayer &&
            TryV2LordIdentity(player, out lord) &&
            DiplomacyV2Submission.EligibilityBlocker(
                relation,
                day,
                lord,
                coalition.MemberPlayerIds.Length,
                CanJoinAlliance(coalition.CoalitionId)) is null;
    }

    /// <summary>
    /// Returns true when an existing offer may still be asked or committed. An offer already
    /// accepted passes without any checks.
    /// </summary>
    private bool ReviewV2SubmissionOffer(
        CoalitionState coalition,
        RelationState relation,
        int day)
    {
        if (!DiplomacyV2Submission.HasOffer(relation.V2))
        {
            return false;
        }
        if (relation.V2!.SubmissionOfferAccepted)
        {
            return true;
        }
        // An offer is tied to the player and lord it was made for. A change in either, or loss of
        // eligibility, withdraws it.
        if (!V2SubmissionStructurallyEligible(coalition, relation, day, out var player, out var lord) ||
            relation.V2.SubmissionOfferPlayerId != player ||
            relation.V2.SubmissionOfferLordId != lord)
        {
            WithdrawV2SubmissionOffer(coalition, relation, day, "structure_changed");
            return false;
        }
        // A failed pressure reading keeps the offer and any earlier verification, but does not
        // refresh the verification.
        if (!TryV2SubmissionPressureBand(player, lord, day, out var pressureBand))
        {
            return false;
        }
        // Verification is keyed by the offer's created day. AskV2SubmissionOffer shows the dialog
        // only while this entry matches the offer's created day.
        _v2SubmissionVerifiedQuotes[coalition.CoalitionId] = relation.V2.SubmissionOfferCreatedDay;
        return true;
    }

    /// <summary>
    /// Closes an offer that became invalid, drops its accumulated pressure and removes its dialog
    /// and bookkeeping.
    /// </summary>
    private void WithdrawV2SubmissionOffer(
        CoalitionState coalition,
        RelationState relation,
        int day,
        string reason)
    {
        // This is read before the entry is removed, so the player is told only when the dialog had
        // actually been presented.
        var wasPresented = _v2SubmissionPresentedDays.ContainsKey(coalition.CoalitionId);
        // Withdrawal passes false here, while a player's refusal in AnswerV2SubmissionOffer passes
        // true.
        DiplomacyV2Submission.CloseOffer(relation.V2, day, false);
        DiplomacyV2Submission.LosePressure(relation.V2, day);
        CancelDiplomacyDialog("submission:" + coalition.CoalitionId);
        _v2SubmissionPresentedDays.Remove(coalition.CoalitionId);
        _v2SubmissionVerifiedQuotes.Remove(coalition.CoalitionId);
        Log("vassalage", $"coalition={coalition.CoalitionId}|status=submission_withdrawn|reason={Safe(reason)}|pressure_days={relation.V2!.SubmissionPressureDays.ToString(CultureInfo.InvariantCulture)}");
        if (wasPresented)
        {
            ShowMessage(Text("Das Unterwerfungsangebot ist durch die veränderte Lage gegenstandslos geworden. Es entstand keine Lehnspflicht.",
                "The submission offer is no longer valid because the situation has changed. No fealty was established."));
        }
    }

    /// <summary>
    /// Combines the commit check with the same eligibility and player and lord match that
    /// ReviewV2SubmissionOffer applies.
    /// </summary>
    private bool V2SubmissionTransitionCurrent(CoalitionState coalition, RelationState relation, int day) =>
        DiplomacyV2Submission.CanCommitOffer(relation) &&
        V2SubmissionStructurallyEligible(coalition, relation, day, out var player, out var lord) &&
        relation.V2!.SubmissionOfferPlayerId == player &&
        relation.V2.SubmissionOfferLordId == lord;

    /// <summary>
    /// Drives each coalition's submission offer at most once per processed day. Existing offers are
    /// also rechecked on the 32-tick quote review.
    /// </summary>
    private void PumpV2SubmissionAssessments()
    {
        if (!_mapActive || _mapDisabled || _inventoryRestorePending || _nativeTransferProbe is not null ||
            _pendingPackage is not null || _pendingTeamTransition is not null)
        {
            return;
        }
        NormalizeV2VassalDemands();
        var day = Math.Max(0, _lastProcessedDay);
        // The first call after the review tick has its long.MinValue starting value always
        // triggers a review. After that, the unchecked difference must reach 32 ticks.
        var tick = ReadSimulationTick();
        // Gold, a producing holding and a building can change the quote without
        // any structural lord event, so existing offers are reviewed every 32 ticks.
        bool reviewQuote = _v2SubmissionQuoteReviewTick == long.MinValue ||
                           unchecked(tick - _v2SubmissionQuoteReviewTick) >= 32;
        if (reviewQuote)
        {
            _v2SubmissionQuoteReviewTick = tick;
        }

        // Coalitions are handled in ordinal id order over a copied array, so each run of the pass
        // takes the same order, and the loop reads from a copy rather than the live dictionary.
        foreach (var coalition in _coalitions.Values.OrderBy(value => value.CoalitionId, StringComparer.Ordinal).ToArray())
        {
            if (!_relations.TryGetValue(coalition.CoalitionId, out var relation) || relation.V2 is null)
            {
                continue;
            }
            var state = relation.V2;
            // An acceptance still pending re-enters the accept path with the stored offer fields
            // as the snapshot. The decision check then compares the offer against itself, so only
            // session, map, alliance and membership changes can reject it.
            if (state.SubmissionAcceptancePending)
            {
                AnswerV2SubmissionOffer(coalition.CoalitionId, _sessionGeneration,
                    _mapFingerprint, state.SubmissionOfferPlayerId,
                    state.SubmissionOfferLordId, state.SubmissionOfferTributeAmount,
                    state.SubmissionOfferCreatedDay, state.SubmissionOfferOrigin, true);
                // If that acceptance started a team transition or native transfer, the rest of the
                // pass waits for it to settle.
                if (_pendingTeamTransition is not null || _nativeTransferProbe is not null ||
                    _pendingPackage is not null || _inventoryRestorePending)
                {
                    return;
                }
                continue;
            }
            // For example, with last compared day 12 and day 12, a coalition with an offer is
            // processed again only when a quote review is due, and a coalition without an offer is
            // skipped.
            if (state.SubmissionLastComparedDay >= day && !(reviewQuote && DiplomacyV2Submission.HasOffer(state)))
            {
                continue;
            }
            ProcessV2SubmissionOffer(coalition, relation, day);
        }
    }
    /// <summary>
    /// The presented flag is worked out before the lease. A refused lease skips this coalition
    /// until the next pass.
    /// </summary>
    private void ProcessV2SubmissionOffer(CoalitionState coalition, RelationState relation, int day)
    {
        // An offer counts as presented only from the day after its dialog was first shown, and
        // only while that dialog is still up. Example: shown on day 5, it counts on day 6 onward.
        var presented = _v2SubmissionPresentedDays.TryGetValue(coalition.CoalitionId, out var presentedDay) &&
                        day > presentedDay &&
                        IsDiplomacyDialogPresented("submission:" + coalition.CoalitionId);
        if (!TryEnterNativeInventorySection(out var lease))
        {
            return;
        }
        using (lease)
        {
            ProcessV2SubmissionOfferUnderLease(coalition, relation, day, presented);
        }
    }

    /// <summary>
    /// Reviews and re-asks an existing offer, records the day's pressure, then either ages the
    /// existing offer or tries to make a new one.
    /// </summary>
    private void ProcessV2SubmissionOfferUnderLease(
        CoalitionState coalition,
        RelationState relation,
        int day,
        bool presented)
    {
        // A legacy vassal whose lord never submits is turned back into an equal ally before the
        // submission checks run.
        NormalizeV2ProudLegacyVassal(coalition, relation);
        var state = relation.V2;
        if (state is null || state.SubmissionOfferAccepted)
        {
            return;
        }

        bool structurallyEligible = V2SubmissionStructurallyEligible(coalition, relation, day,
            out var lordPlayer, out var lordId);
        // This is captured before ObservePressure, so an offer created in this same pass is not
        // aged by a response day.
        bool hadOffer = DiplomacyV2Submission.HasOffer(state);
        if (hadOffer && !ReviewV2SubmissionOffer(coalition, relation, day))
        {
            return;
        }
        if (hadOffer)
        {
            // Re-asking is a no-op unless the offer is verified, unaccepted, not pending
            // acceptance and on the current pressure rule version.
            AskV2SubmissionOffer(coalition, relation);
        }
        if (day <= state.SubmissionLastComparedDay)
        {
            // A reloaded supervisor pass may have an already-current offer to answer.
            return;
        }

        int pressureBand = 0;
        // An ineligible coalition still reaches ObservePressure with pressure band 0. A failed
        // reading for an eligible one leaves the day uncompared, so it is retried.
        if (structurallyEligible && !TryV2SubmissionPressureBand(lordPlayer, lordId, day,
            out pressureBand))
        {
            return;
        }

        // This records the comparison for the day. An ineligible coalition reports no pressure
        // with band 0.
        bool pressureAccrued = DiplomacyV2Submission.ObservePressure(
            state, day, lordId, pressureBand, structurallyEligible);
        // An existing offer only ages here. A second attempt is never made for it in the same
        // pass.
        if (hadOffer)
        {
            var result = DiplomacyV2Submission.ElapseResponseDay(state, day, presented, _mapFingerprint,
                coalition.CoalitionId);
            if (result == DiplomacyV2Submission.DiplomacyV2OfferDayResult.Improved)
            {
                // The old dialog is cancelled before the improved offer is asked again.
                _v2SubmissionPresentedDays.Remove(coalition.CoalitionId);
                CancelDiplomacyDialog("submission:" + coalition.CoalitionId);
                _v2SubmissionVerifiedQuotes[coalition.CoalitionId] =
                    state.SubmissionOfferCreatedDay;
                Log("vassalage", $"coalition={coalition.CoalitionId}|status=submission_improved|tribute_gold={state.SubmissionOfferTributeAmount.ToString(CultureInfo.InvariantCulture)}|pressure_days={state.SubmissionPressureDays.ToString(CultureInfo.InvariantCulture)}");
                ShowMessage(Text("Der anhaltende Druck wirkt: das Unterwerfungsangebot wurde nachgebessert.",
                    "The sustained pressure is working: the submission offer has been improved."));
                AskV2SubmissionOffer(coalition, relation);
            }
            else if (result == DiplomacyV2Submission.DiplomacyV2OfferDayResult.Withdrawn)
            {
                // Timing out clears both presentation and verification, so the offer can no longer
                // be asked.
                _v2SubmissionPresentedDays.Remove(coalition.CoalitionId);
                _v2SubmissionVerifiedQuotes.Remove(coalition.CoalitionId);
                CancelDiplomacyDialog("submission:" + coalition.CoalitionId);
                Log("vassalage", $"coalition={coalition.CoalitionId}|status=submission_timed_out");
                ShowMessage(Text("Das Unterwerfungsangebot ist vom Tisch. Der Krieg geht weiter.",
                    "The submission offer is off the table. The war continues."));
            }
            // Days that neither improve nor withdraw the offer change nothing outside the relation
            // state.
            return;
        }
        if (!pressureAccrued)
        {
            return;
        }

        // The tribute quoted is computed from the prospective vassal's economy at this moment,
        // using the pressure band just read.
        var attempt = DiplomacyV2Submission.TryAttempt(relation, lordPlayer, lordId,
            V2TributeQuoteForPlayer(lordPlayer), day, _mapFingerprint,
            DiplomacyV2SubmissionOfferOrigin.AiOffer, pressureBand);
        if (attempt != DiplomacyV2SubmissionAttemptResult.Offered)
        {
            return;
        }
        PresentV2NewSubmissionOffer(coalition, relation);
    }

    /// <summary>
    /// A new offer is verified against its own created day first, because AskV2SubmissionOffer
    /// shows nothing without that entry.
    /// </summary>
    private void PresentV2NewSubmissionOffer(CoalitionState coalition, RelationState relation)
    {
        var state = relation.V2!;
        _v2SubmissionVerifiedQuotes[coalition.CoalitionId] =
            state.SubmissionOfferCreatedDay;
        Log("vassalage", $"coalition={coalition.CoalitionId}|status=submission_offered|player={state.SubmissionOfferPlayerId.ToString(CultureInfo.InvariantCulture)}|lord={state.SubmissionOfferLordId.ToString(CultureInfo.InvariantCulture)}|day={state.SubmissionOfferCreatedDay.ToString(CultureInfo.InvariantCulture)}|origin={state.SubmissionOfferOrigin.ToString()}");
        AskV2SubmissionOffer(coalition, relation);
    }

    /// <summary>
    /// Confirms that a dialog answer still refers to the exact live offer. The session, map,
    /// player, lord, amount, created day and origin must all match, response time must remain, and
    /// the coalition must still be a hostile one-member coalition of that player.
    /// </summary>
    private bool V2SubmissionDecisionCurrent(
        string coalitionId,
        long generation,
        string? fingerprint,
        int player,
        int lord,
        int amount,
        int createdDay,
        DiplomacyV2SubmissionOfferOrigin origin,
        out RelationState? relation)
    {
        relation = null;
        // relation may be set even when the method returns false, because TryGetValue fills it
        // before later checks fail.
        if (!_mapActive || _mapDisabled || generation != _sessionGeneration ||
            !string.Equals(fingerprint, _mapFingerprint, StringComparison.Ordinal) ||
            !_relations.TryGetValue(coalitionId, out relation) ||
            !_coalitions.TryGetValue(coalitionId, out var coalition) ||
            !DiplomacyV2Submission.HasOffer(relation.V2) ||
            relation.V2.SubmissionOfferAccepted ||
            relation.V2.SubmissionOfferPlayerId != player ||
            relation.V2.SubmissionOfferLordId != lord ||
            relation.V2.SubmissionOfferTributeAmount != amount ||
            relation.V2.SubmissionOfferCreatedDay != createdDay ||
            relation.V2.SubmissionOfferOrigin != origin ||
            relation.V2.SubmissionResponseDaysRemaining <= 0 ||
            relation.Allied ||
            coalition.Allied ||
            coalition.MemberPlayerIds is not { Length: 1 } ||
            coalition.MemberPlayerIds[0] != player)
        {
            return false;
        }
        return true;
    }

    private void AskV2SubmissionOffer(CoalitionState coalition, RelationState relation)
    {
        var state = relation.V2!;
        // An unverified offer, or one verified for an older created day, is not shown. This keeps
        // an offer that failed review off screen.
        if (!DiplomacyV2Submission.HasOffer(state) || state.SubmissionOfferAccepted ||
            state.SubmissionAcceptancePending || state.SubmissionPressureRuleVersion != DiplomacyV2Submission.CurrentPressureRuleVersion ||
            !_v2SubmissionVerifiedQuotes.TryGetValue(coalition.CoalitionId, out var verifiedDay) ||
            verifiedDay != state.SubmissionOfferCreatedDay)
        {
            return;
        }
        // The offer is copied into locals so the callbacks test the offer as asked. An improved
        // offer with a new amount or created day turns the old dialog's callbacks into no-ops.
        var id = coalition.CoalitionId;
        var generation = _sessionGeneration;
        var fingerprint = _mapFingerprint;
        var player = state.SubmissionOfferPlayerId;
        var lord = state.SubmissionOfferLordId;
        var amount = state.SubmissionOfferTributeAmount;
        var createdDay = state.SubmissionOfferCreatedDay;
        var origin = state.SubmissionOfferOrigin;
        ShowConfirmation(V2PlayerName(player) + " · " + Text("Unterwerfungsangebot", "Offer of submission"),
            () => AnswerV2SubmissionOffer(id, generation, fingerprint, player, lord, amount,
                createdDay, origin, true),
            () => AnswerV2SubmissionOffer(id, generation, fingerprint, player, lord, amount,
                createdDay, origin, false),
            (origin == DiplomacyV2SubmissionOfferOrigin.PlayerDemand
                ? Text("Forderung angenommen.", "Demand accepted.")
                : Text("Unterwerfung angeboten.", "Submission offered.")) + "\n" +
            Text("Bei Annahme: Vasall und Bündnis. Bei Ablehnung: weiterhin Krieg.",
                "Accept: vassal and alliance. Refuse: war continues.") + "\n" +
            V2FealtyTerms(amount) + "\n" +
            string.Format(CultureInfo.InvariantCulture,
                Text("Antwortfrist: {0} Spieltage.", "Response time: {0} game days."),
                state.SubmissionResponseDaysRemaining),
            () => { if (!_v2SubmissionPresentedDays.ContainsKey(id)) { _v2SubmissionPresentedDays[id] = Math.Max(0, _lastProcessedDay); } },
            "submission:" + id,
            () => V2SubmissionDecisionCurrent(id, generation, fingerprint, player, lord, amount,
                createdDay, origin, out _));
    }

    /// <summary>
    /// Handles both dialog answers under _gate. A refusal closes the offer at once. An acceptance
    /// is queued as a fealty command and rechecked when that command runs.
    /// </summary>
    private void AnswerV2SubmissionOffer(
        string id,
        long generation,
        string fingerprint,
        int player,
        int lord,
        int amount,
        int createdDay,
        DiplomacyV2SubmissionOfferOrigin origin,
        bool accepted)
    {
        lock (_gate)
        {
            // Answers to a changed or outdated offer are silently ignored.
            if (!V2SubmissionDecisionCurrent(id, generation, fingerprint, player, lord, amount,
                createdDay, origin, out var relation))
            {
                return;
            }
            if (!accepted)
            {
                // Refusal clears the presented day but leaves the verification entry in place.
                DiplomacyV2Submission.CloseOffer(relation!.V2, Math.Max(0, _lastProcessedDay), true);
                _v2SubmissionPresentedDays.Remove(id);
                Log("vassalage", $"coalition={id}|status=submission_rejected");
                return;
            }

            // If the relation cannot be marked for acceptance, nothing is queued.
            if (!DiplomacyV2Submission.TryQueueAcceptance(relation!))
            {
                return;
            }
            // A null panel exempts this command from panel checks and expiry. It is still dropped
            // by the decision check if the offer changes before it runs.
            QueueV2FealtyCommand(null, player, () =>
            {
                if (!V2SubmissionDecisionCurrent(id, generation, fingerprint, player, lord, amount, createdDay, origin, out var currentRelation))
                {
                    return;
                }
                // Structure is checked again when the command runs. If eligibility was lost while
                // the command waited, this can withdraw the offer.
                if (!ReviewV2SubmissionOffer(_coalitions[id], currentRelation!, Math.Max(0, _lastProcessedDay)))
                {
                    return;
                }
                // The alliance is formed only after the offer is marked accepted in the relation
                // state.
                if (!DiplomacyV2Submission.TryAcceptOffer(currentRelation!))
                {
                    return;
                }
                try
                {
                    // The finally block runs whether FormAlliance returns or throws, and it
                    // receives the team transition FormAlliance may have left pending.
                    FormAlliance(_coalitions[id], "submission_offer");
                }
                finally
                {
                    // Only an unfinished commit is restored.
                    DiplomacyV2Submission.RestoreUncommittedOffer(currentRelation!, _pendingTeamTransition);
                }
            }, "submission:" + id,
                () => V2SubmissionDecisionCurrent(id, generation, fingerprint, player, lord, amount, createdDay, origin, out _));
        }
    }

    /// <summary>
    /// Turns an accepted offer into a contract with the local player as overlord. It returns false
    /// when there is no accepted offer and throws when the contract cannot be set up.
    /// </summary>
    private bool CommitV2PendingSubmission(CoalitionState coalition, RelationState relation, int day)
    {
        var state = relation.V2!;
        if (!DiplomacyV2Submission.HasOffer(state) || !state.SubmissionOfferAccepted)
        {
            return false;
        }
        // The vassal and the tribute come from the offer as accepted, not from a new quote.
        var vassal = state.SubmissionOfferPlayerId;
        var amount = state.SubmissionOfferTributeAmount;
        // The good and interval here must match V2FealtyTerms, which tells the player the tribute good and
        // the 20 days before the first payment. If either step fails, an exception is thrown and
        // nothing below runs.
        if (!DiplomacyV2Vassalage.Establish(relation, vassal, _localPlayer, _localPlayer, day) ||
            !DiplomacyV2Tribute.Arrange(state, GoldGoodId, amount, DiplomacyV2Tribute.DefaultIntervalDays, day))
        {
            throw new InvalidOperationException("accepted submission could not establish its quoted contract");
        }
        // Only the presented-day entry is cleared here, and the combat protection snapshot is
        // republished for the new vassal.
        _v2SubmissionPresentedDays.Remove(coalition.CoalitionId);
        PublishCombatProtectionSnapshot();
        Log("vassalage", $"coalition={coalition.CoalitionId}|status=submission_accepted|vassal={vassal.ToString(CultureInfo.InvariantCulture)}|tribute_gold={amount.ToString(CultureInfo.InvariantCulture)}");
        ShowMessage(Text("Euer neuer Verbündeter hat Euch Lehnstreue geschworen und entrichtet Euch fortan Tribut.",
            "Your new ally has sworn fealty to you and will pay you tribute from now on."));
        return true;
    }

    /// <summary>
    /// Applies only to an allied, active vassalage whose vassal is not the local player and whose
    /// lord never submits.
    /// </summary>
    private void NormalizeV2ProudLegacyVassal(CoalitionState coalition, RelationState relation)
    {
        // This is deferred while native inventory or team changes are in flight and retried on a
        // later call.
        if (_inventoryRestorePending || _nativeTransferProbe is not null || _pendingTeamTransition is not null)
        {
            return;
        }
        if (!relation.Allied || !DiplomacyV2Vassalage.IsActive(relation.V2))
        {
            return;
        }
        var vassal = DiplomacyV2Vassalage.VassalOf(relation.V2);
        // A lord id that cannot be read leaves the contract unchanged.
        if (vassal == _localPlayer || !TryV2LordIdentity(vassal, out var lord) || !DiplomacyV2Submission.NeverSubmits(lord))
        {
            return;
        }

        // Remove the legacy relationship role while retaining the ordinary alliance.
        DiplomacyV2Vassalage.ClearWithoutRelease(relation.V2);
        // Alliance maintenance resumes from the current day, with a negative day treated as 0.
        DiplomacyV2StateMachine.ResumeAllianceMaintenance(relation.V2, Math.Max(0, _lastProcessedDay));
        Log("vassalage", $"coalition={coalition.CoalitionId}|status=legacy_role_normalized|reason=lord_never_submits|lord={lord.ToString(CultureInfo.InvariantCulture)}");
        ShowMessage(Text("Eine frühere Lehnspflicht widersprach dem Wesen dieses Herrschers. Ihr seid nun gleichrangige Verbündete; Tribut und Lehnspflichten enden ohne Vertragsbruch.",
            "An earlier fealty contract contradicted this ruler's character. You are now equal allies; tribute and fealty end without a treaty breach."));
    }

    /// <summary>
    /// Always quotes gold and the default interval, matching what CommitV2PendingSubmission
    /// arranges.
    /// </summary>
    private string V2FealtyTerms(int amount)
    {
        return string.Format(CultureInfo.InvariantCulture,
            Text("Tribut: {0} {1} in {2} Tagen; danach je Zeitraum an die Wirtschaft angepasst.",
                "Tribute: {0} {1} in {2} days; adjusted to the economy each following period."),
            amount, GoodName(GoldGoodId, amount), DiplomacyV2Tribute.DefaultIntervalDays);
    }

    /// <summary>
    /// The day count shown is the fixed warning lead, not a count computed from the due day.
    /// localPays only switches the wording.
    /// </summary>
    private string V2TributeReminder(DiplomacyV2RelationState state, bool localPays) =>
        string.Format(CultureInfo.InvariantCulture,
            Text("Tribut bald fällig: {0} {1} in {2} Tagen ({3}).",
                "Tribute due soon: {0} {1} in {2} days ({3})."),
            state.TributeAmount, GoodName(state.TributeGoodId, state.TributeAmount),
            DiplomacyV2Tribute.WarningLeadDays,
            localPays ? Text("Ihr zahlt", "You pay") : Text("Ihr erhaltet", "You receive"));

    /// <summary>
    /// The remaining grace days come from DiplomacyV2Tribute for the given day.
    /// </summary>
    private string V2TributeGraceText(DiplomacyV2RelationState state, int day) =>
        string.Format(CultureInfo.InvariantCulture,
            Text("Tribut noch offen: {0} {1}. Die Zahlung wird täglich erneut versucht; noch {2} Tage Schonfrist.",
                "Tribute remains unpaid: {0} {1}. Payment is retried daily; {2} days of grace remain."),
            state.TributeAmount, GoodName(state.TributeGoodId, state.TributeAmount),
            DiplomacyV2Tribute.DaysUntilGraceDeadline(state, day));

    /// <summary>
    /// Confirms that a proposal to make the local side a vassal still matches live state. The
    /// coalition must be allied with no active vassalage and no ultimatum demand, the overlord must
    /// be a member, and the pending overlord, amount and offer day must match.
    /// </summary>
    private bool V2SubjugationCurrent(
        string coalitionId,
        long generation,
        string fingerprint,
        int overlord,
        int amount,
        int offerDay)
    {
        if (!_mapActive || _mapDisabled || generation != _sessionGeneration ||
            !string.Equals(fingerprint, _mapFingerprint, StringComparison.Ordinal) ||
            !_coalitions.TryGetValue(coalitionId, out var coalition) ||
            !_relations.TryGetValue(coalitionId, out var relation) || !relation.Allied || !coalition.Allied ||
            relation.V2 is null || DiplomacyV2Vassalage.IsActive(relation.V2))
        {
            return false;
        }
        return relation.Demand?.V2Purpose != DiplomacyV2DemandPurpose.Ultimatum &&
            coalition.MemberPlayerIds.Contains(overlord) &&
            relation.V2.PendingVassalOverlordPlayerId == overlord &&
            relation.V2.PendingVassalTributeAmount == amount &&
            relation.V2.PendingVassalOfferDay == offerDay;
    }

    private static void ClearV2PendingSubjugation(DiplomacyV2RelationState state) =>
        DiplomacyV2Vassalage.ClearPendingOffer(state);

    /// <summary>
    /// Marks treaty standoffs degraded and schedules a retry 64 simulation ticks from now. The
    /// pending fault count stops at 1000.
    /// </summary>
    private void DeferV2TreatyStandoffRetry()
    {
        _v2TreatyStandoffDegraded = true;
        _v2StandoffRetryTick = ReadSimulationTick() + 64L;
        _v2StandoffFaultsPending = Math.Min(1000, _v2StandoffFaultsPending + 1);
    }

    /// <summary>
    /// Counts technical tribute failures per coalition, capped at 4. Only the first three are
    /// logged: a third fault logs faults=3, and a fourth stays at 4 without a log line.
    /// </summary>
    private void NoteV2TributeTechnicalFailure(string coalitionId, string reason)
    {
        _v2TributeTechnicalFaults.TryGetValue(coalitionId, out var faults);
        faults = Math.Min(4, faults + 1);
        _v2TributeTechnicalFaults[coalitionId] = faults;
        if (faults <= 3)
        {
            Log("tribute", $"coalition={Safe(coalitionId)}|status=deferred|reason={Safe(reason)}|faults={faults.ToString(CultureInfo.InvariantCulture)}");
        }
    }


    /// <summary>
    /// An answer about an existing contract is current only in the same session and map, while both
    /// sides are allied and the vassalage is active.
    /// </summary>
    private bool V2VassalDecisionCurrent(string coalitionId, long generation, string fingerprint, out RelationState? relation)
    {
        relation = null;
        return _mapActive && !_mapDisabled && generation == _sessionGeneration &&
               string.Equals(fingerprint, _mapFingerprint, StringComparison.Ordinal) &&
               _coalitions.TryGetValue(coalitionId, out var coalition) &&
               _relations.TryGetValue(coalitionId, out relation) && relation.Allied && coalition.Allied &&
               DiplomacyV2Vassalage.IsActive(relation.V2);
    }

    /// <summary>
    /// The release count separates a newer contract from an older one with the same parties and
    /// start day.
    /// </summary>
    private static bool V2VassalContractMatches(DiplomacyV2RelationState? state, int vassal, int overlord,
        int sinceDay, int releaseCount) =>
        state is not null && state.VassalPlayerId == vassal && state.VassalOverlordPlayerId == overlord &&
        state.VassalSinceDay == sinceDay && state.VassalReleases == releaseCount;

    /// <summary>
    /// Validates a vassal decision under _gate and stages it for PumpV2VassalActions instead of
    /// running it directly.
    /// </summary>
    private bool StageV2VassalAction(string id, long generation, string fingerprint,
        DiplomacyV2VassalActionKind kind, int vassal, int overlord, int sinceDay, int requestDay, int amount,
        int releaseCount)
    {
        lock (_gate)
        {
            RelationState relation;
            // Subjugation kinds need the local player as the proposed vassal, a current pending
            // proposal and an unchanged release count.
            if (DiplomacyV2VassalActions.IsSubjugation(kind))
            {
                if (vassal != _localPlayer || !V2SubjugationCurrent(id, generation, fingerprint, overlord, amount, requestDay))
                {
                    return false;
                }
                relation = _relations[id];
                if (relation.V2!.VassalReleases != releaseCount)
                {
                    return false;
                }
            }
            else if (!V2VassalDecisionCurrent(id, generation, fingerprint, out relation!) ||
                     !V2VassalContractMatches(relation.V2, vassal, overlord, sinceDay, releaseCount))
            {
                return false;
            }
            else if (DiplomacyV2VassalActions.IsEquality(kind) && relation.V2!.VassalEqualityRequestedDay != requestDay)
            {
                return false;
            }
            else if (kind == DiplomacyV2VassalActionKind.ClaimEquality && !DiplomacyV2Vassalage.CanRequestEquality(relation.V2!, Math.Max(0, _lastProcessedDay)))
            {
                return false;
            }

            // Staging records the action for the local player. Its result is what the caller
            // receives.
            return DiplomacyV2VassalActions.Stage(relation, _localPlayer, kind);
        }
    }

    /// <summary>
    /// Runs at most the staged vassal actions whose parties match the local player. It stops after
    /// an action starts a team transition.
    /// </summary>
    private void PumpV2VassalActions()
    {
        // A reloaded request is reconstructed here, after command queues and
        // native inventory ownership settle.
        if (!_mapActive || _mapDisabled || _mapBootstrapPending || _inventoryRestorePending || _nativeTransferProbe is not null || _pendingPackage is not null || _pendingTeamTransition is not null) return;
        NormalizeV2VassalDemands();
        // Relations are handled in ordinal id order over a copied key array.
        foreach (var id in _relations.Keys.OrderBy(value => value, StringComparer.Ordinal).ToArray())
        {
            var relation = _relations[id]; var state = relation.V2; if (!DiplomacyV2VassalActions.HasPending(state)) continue;
            // A staged action that no longer matches the local player is discarded.
            if (!DiplomacyV2VassalActions.Matches(relation, _localPlayer)) { DiplomacyV2VassalActions.Clear(state); continue; }
            // A refused lease ends the pass. Actions still staged run on a later pump.
            if (!TryEnterNativeInventorySection(out var lease)) return;
            using (lease)
            {
                // Dead parties or a failed ClaimEquality check discard the action. Otherwise the
                // state is captured, the staged fields are read, and the action is cleared before
                // it executes, so a throwing action is not repeated. The finally block also runs
                // on the continue paths.
                DiplomacyManagedStateMemento? memento = null; try { if (!IsAlivePlayer(state.PendingVassalActionVassalPlayerId) || !IsAlivePlayer(state.PendingVassalActionOverlordPlayerId)) { DiplomacyV2VassalActions.Clear(state); continue; } var kind = state.PendingVassalAction; var day = Math.Max(0, _lastProcessedDay); if (kind == DiplomacyV2VassalActionKind.ClaimEquality && !DiplomacyV2Vassalage.CanRequestEquality(state, day)) { DiplomacyV2VassalActions.Clear(state); continue; } memento = CaptureManagedStateMemento(); var vassal = state.PendingVassalActionVassalPlayerId; var overlord = state.PendingVassalActionOverlordPlayerId; var amount = state.PendingVassalActionQuoteAmount; DiplomacyV2VassalActions.Clear(state);
                // Acceptance establishes vassalage with the amount quoted when staged, and refusal
                // clears the pending proposal. Equality kinds go to the equality decision, and any
                // other kind goes to release, with the party other than the local player as the
                // counterpart.
                if (kind == DiplomacyV2VassalActionKind.AcceptSubjugation) EstablishV2Vassalage(_coalitions[id], relation, vassal, overlord, day, "alliance_local_vassal", amount);
                else if (kind == DiplomacyV2VassalActionKind.RefuseSubjugation) { ClearV2PendingSubjugation(state); Log("vassalage", $"coalition={id}|status=subjugation_declined"); ShowMessage(Text("Ihr habt die Lehnstreue verweigert. Es bleibt ein gewöhnliches Bündnis.", "You refused fealty. It stays an ordinary alliance.")); }
                else if (DiplomacyV2VassalActions.IsEquality(kind)) ExecuteV2EqualityDecision(_coalitions[id], relation, day, kind == DiplomacyV2VassalActionKind.GrantEquality);
                else ExecuteV2VassalRelease(id, relation, kind == DiplomacyV2VassalActionKind.ClaimEquality, vassal == _localPlayer ? overlord : vassal, day);
                } catch (Exception exception) { if (memento is not null) RestoreManagedStateMemento(memento); NoteV2TributeTechnicalFailure(id, "vassal_action_" + exception.GetType().Name); } finally { PublishCombatProtectionSnapshot(); }
            }
            // A team transition started by the action ends the pass so it can settle first.
            if (_pendingTeamTransition is not null) return;
        }
    }
}
