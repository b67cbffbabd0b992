/*
 * Runs queued team transitions (forming alliances, AI breaks and player breaks) at the day
 * boundary and guards native combat events so that players counted as allied cannot hurt each
 * other. A transition is checked with ValidateTransitionPrecondition, its managed state is written
 * by CommitTransitionState, and then VerifyCommittedTransition checks the live native teams
 * against the expected partition once a later simulation tick has run. The combat hooks enter
 * _gate through TryEnterCombatGate and ask NativePlayersAreAllied, which prefers the V2 treaties,
 * then the rollback guard partitions, then the transition partitions, and only then live team
 * reads. Any failure inside a hook blocks the event and stages a single fault instead of letting
 * native combat through.
 */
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
        /// Drops a transition whose reason no longer holds. Any submission offer it carried is
        /// closed first. A FormAlliance ended by coalition defeat or by the last hostile coalition
        /// is handed off whole, so the pending fields are not cleared here in that case. Every
        /// other path clears the pending transition and arms verification with the expected
        /// partition.
        /// </summary>
        private void CancelObsoleteTeamTransition(DiplomacyPendingTeamTransition transition, string reason, bool targetWasApplied)
        {
            RelationState relation;
            if (transition.Reason == "submission_offer" &&
                !string.IsNullOrEmpty(transition.CoalitionId) &&
                _relations.TryGetValue(transition.CoalitionId, out relation) &&
                relation.V2 != null)
                DiplomacyV2Submission.CloseOffer(relation.V2, Math.Max(0, _lastProcessedDay), false);
            if (transition.Kind == DiplomacyTeamTransitionKind.FormAlliance &&
                (reason == "coalition_defeated" || reason == "last_hostile_coalition"))
            {
                // The early return skips the field clearing and verification arming below;
                // CancelObsoleteFormAlliance handles that case alone.
                CancelObsoleteFormAlliance(transition, reason, targetWasApplied);
                return;
            }
            _pendingTeamTransition = null;
            _pendingTransitionGeneration = 0L;
            _pendingTransitionFingerprint = null;
            // The partition is copied, so later changes to the transition's dictionary do not
            // shift what VerifyCommittedTransition checks against.
            _transitionVerificationPartition = new Dictionary<int, int>(transition.ExpectedPartition);
            // Verification records the tick it started on, so the managed-state comparison waits
            // until at least one later tick has run.
            _transitionVerificationStartedTick = ReadSimulationTick();
            Log(
                "team_transaction",
                "status=cancelled|kind=" + transition.Kind +
                "|reason=" + reason +
                "|target_was_applied=" + BoolText(targetWasApplied));
        }

        /// <summary>
        /// Ownership is rebuilt from the expected partition, not from live team reads.
        /// </summary>
        private void RecordExpectedPartitionOwnership(IReadOnlyDictionary<int, int> expectedPartition)
        {
            RebuildTeamOwnership(expectedPartition);
        }

        /// <summary>
        /// Returns false as soon as processing cannot go ahead, leaving the transition queued. Each
        /// successful pass must clear or replace _pendingTeamTransition.
        /// </summary>
        private bool DrainTeamTransitionsAtDayBoundary(string executionLane)
        {
            // The day lane is the only owner of combat and team-write authority.
            // One idempotent transition normally drains immediately; an already
            // completed nested stage can require one extra phase-specific sweep.
            int guard = 0;
            // With 3 coalitions the cap is 4, so a fifth successful pass in one drain throws. With
            // no coalitions the cap is still 1.
            int maxAttempts = Math.Max(1, _coalitions.Count + 1);
            while (_pendingTeamTransition != null)
            {
                DiplomacyPendingTeamTransition attempted = _pendingTeamTransition;
                if (!ProcessPendingTeamTransition(executionLane)) return false;
                guard++;
                // If the same object is still pending after a successful pass, the loop would
                // never end, so it throws instead.
                if (ReferenceEquals(attempted, _pendingTeamTransition) || guard > maxAttempts)
                    throw new InvalidOperationException("diplomacy team transition queue did not drain");
            }
            return true;
        }

        /// <summary>
        /// Queues at most one ultimatum break per call, and only when no other transition is
        /// waiting. An ultimatum counts as expired from its ExpiresDay onward.
        /// </summary>
        private void QueueNextExpiredUltimatum(int gameDay)
        {
            if (_pendingTeamTransition != null) return;
            CoalitionState coalition = _coalitions.Values
                .Where(entry =>
                {
                    // The indexer needs every coalition id to have a relation entry; a missing one
                    // throws.
                    RelationState relation = _relations[entry.CoalitionId];
                    return relation.Allied &&
                           relation.Demand != null &&
                           relation.Demand.IsUltimatum &&
                           !relation.Demand.Complete &&
                           gameDay >= relation.Demand.ExpiresDay;
                })
                .OrderBy(entry => entry.CoalitionId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (coalition != null)
                BreakCoalition(coalition, gameDay, "ultimatum_expired_queued");
        }

        /// <summary>
        /// Runs on every call while a verification partition is armed. A live team mismatch throws
        /// at once. The managed Allied flags are compared only after the simulation tick has moved
        /// past the starting tick, and only a full match clears the armed state.
        /// </summary>
        private void VerifyCommittedTransition()
        {
            if (_transitionVerificationPartition == null) return;
            if (!LivePartitionMatches(_transitionVerificationPartition))
                throw new InvalidOperationException("native team partition did not survive the commit tick");
            // On the commit tick itself the check ends here without clearing, so it repeats on
            // later calls.
            if (ReadSimulationTick() <= _transitionVerificationStartedTick) return;

            foreach (var coalition in _coalitions.Values)
            {
                bool expectedAllied = PartitionAllies(
                    _transitionVerificationPartition,
                    _localPlayer,
                    coalition.MemberPlayerIds[0]);
                // Both the relation flag and the coalition flag must agree with the partition;
                // either one differing throws.
                if (_relations[coalition.CoalitionId].Allied != expectedAllied || coalition.Allied != expectedAllied)
                    throw new InvalidOperationException("managed diplomacy state differs from native teams");
            }
            Log("team_transaction", "status=verified|partition=" + PartitionText(_transitionVerificationPartition));
            _transitionVerificationPartition = null;
            _transitionVerificationStartedTick = 0L;
        }

        /// <summary>
        /// Returns null when the transition may still be committed, otherwise a short reason code.
        /// Kinds not handled below pass with null.
        /// </summary>
        private string ValidateTransitionPrecondition(DiplomacyPendingTeamTransition transition)
        {
            if (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakAll)
            {
                // A break-all must not name a coalition, and at least one relation must still be
                // allied.
                if (transition.CoalitionId != null) return "player_break_names_coalition";
                if (!_relations.Values.Any(relation => relation.Allied)) return "alliance_already_ended";
                return null;
            }

            CoalitionState coalition;
            RelationState relation;
            if (string.IsNullOrEmpty(transition.CoalitionId) ||
                !_coalitions.TryGetValue(transition.CoalitionId, out coalition) ||
                !_relations.TryGetValue(transition.CoalitionId, out relation))
                return "coalition_unavailable";

            if (transition.Kind == DiplomacyTeamTransitionKind.FormAlliance)
            {
                // A submission offer is checked against the V2 submission state for its day. Any
                // other formation reason is valid while an offer is pending or the state machine
                // would still allow an alliance.
                bool offerRemains = transition.Reason == "submission_offer"
                    ? V2SubmissionTransitionCurrent(coalition, relation, transition.GameDay)
                    : relation.PendingOffer || DiplomacyV2StateMachine.CanFormAlliance(relation, coalition.Target);
                if (relation.Allied || coalition.Allied || !CanJoinAlliance(coalition.CoalitionId) || !offerRemains)
                    return "alliance_precondition_changed";
                return null;
            }

            if (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakOne)
            {
                if (!relation.Allied || !coalition.Allied) return "alliance_already_ended";
                return null;
            }

            if (transition.Kind == DiplomacyTeamTransitionKind.AiBreak)
            {
                if (!relation.Allied || !coalition.Allied) return "alliance_already_ended";
                // This reason-to-breach mapping must match the one used when the break is
                // committed. Any other reason counts as a failed support ultimatum.
                DiplomacyV2BreachKind breach =
                    string.Equals(transition.Reason, TributeDefaultReason, StringComparison.Ordinal)
                    ? DiplomacyV2BreachKind.TributeDefault
                    : string.Equals(transition.Reason, VassalRebellionReason, StringComparison.Ordinal)
                        ? DiplomacyV2BreachKind.VassalRebellion
                        : DiplomacyV2BreachKind.FailedSupportUltimatum;
                if (!DiplomacyV2StateMachine.CanCommitAllianceBreak(relation, transition.GameDay, breach))
                    return "alliance_break_no_longer_applicable";
                return null;
            }

            return null;
        }

        /// <summary>
        /// Ends one alliance as player abandonment. Then every other coalition that has a living
        /// member and is not allied records one observed abandonment, in ordinal id order. The
        /// observer count goes only into the log.
        /// </summary>
        private void CommitV2PlayerBreakOne(DiplomacyPendingTeamTransition transition)
        {
            CoalitionState broken = _coalitions[transition.CoalitionId];
            RefreshCoalition(broken);
            DiplomacyV2StateMachine.BreakAlliance(
                _relations[transition.CoalitionId],
                transition.GameDay,
                broken.Target,
                DiplomacyV2BreachKind.PlayerAllianceAbandonment,
                _rules);
            broken.Allied = false;
            int observers = 0;
            // Ordinal ordering keeps the order of the observation updates fixed.
            foreach (CoalitionState other in _coalitions.Values.OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
            {
                if (string.Equals(other.CoalitionId, transition.CoalitionId, StringComparison.Ordinal)) continue;
                if (!other.MemberPlayerIds.Any(IsAlivePlayer) || _relations[other.CoalitionId].Allied) continue;
                DiplomacyV2StateMachine.RecordObservedAllianceAbandonment(
                    _relations[other.CoalitionId],
                    transition.GameDay,
                    other.Target,
                    1);
                observers++;
            }
            ShowMessage(Text(
                "Das gewählte Bündnis wurde aufgehoben. Andere feindliche Fürsten misstrauen Euch nun stärker.",
                "The selected alliance has ended. Other hostile lords now distrust you more."));
            Log("break", "coalition=" + broken.CoalitionId + "|actor=player|status=complete|observers=" + observers.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes the managed side of a validated transition, dispatched on Kind. Any kind not
        /// matched above the last block is treated as break-all.
        /// </summary>
        private void CommitTransitionState(DiplomacyPendingTeamTransition transition)
        {
            if (transition.Kind == DiplomacyTeamTransitionKind.FormAlliance)
            {
                CoalitionState coalition = _coalitions[transition.CoalitionId];
                RefreshCoalition(coalition);
                // The relation is moved into the alliance before the coalition flag is set.
                // Blocked enemy demands are then cancelled against the new alliance.
                DiplomacyV2StateMachine.BeginAlliance(_relations[transition.CoalitionId], transition.GameDay, false, _rules);
                coalition.Allied = true;
                CancelBlockedEnemyDemands();
                // Spontaneous offers skip the add-player speech; every other formation reason
                // plays it.
                if (!string.Equals(transition.Reason, "spontaneous_offer", StringComparison.Ordinal))
                    PlayCoalitionSpeech(coalition, "SK_ADD_PLAYER", "add_player");
                ShowMessage(Text("Das Bündnis wurde geschlossen.", "The alliance has been formed."));
                Log("alliance", "coalition=" + coalition.CoalitionId + "|status=formed|reason=" + Safe(transition.Reason));
                // Vassalage is evaluated only when no pending submission was committed, so one
                // alliance never goes through both paths.
                if (!CommitV2PendingSubmission(coalition, _relations[transition.CoalitionId], transition.GameDay))
                    EvaluateV2VassalageOnAlliance(coalition, _relations[transition.CoalitionId], transition.GameDay);
                return;
            }

            if (transition.Kind == DiplomacyTeamTransitionKind.AiBreak)
            {
                CoalitionState coalition = _coalitions[transition.CoalitionId];
                RefreshCoalition(coalition);
                bool rebellion = string.Equals(transition.Reason, VassalRebellionReason, StringComparison.Ordinal);
                bool tributeDefault = string.Equals(transition.Reason, TributeDefaultReason, StringComparison.Ordinal);
                // The breach chosen here follows the same reason mapping as
                // ValidateTransitionPrecondition, so a break checked as a tribute default is also
                // committed as one.
                DiplomacyV2StateMachine.BreakAlliance(
                    _relations[transition.CoalitionId],
                    transition.GameDay,
                    coalition.Target,
                    rebellion ? DiplomacyV2BreachKind.VassalRebellion : tributeDefault ? DiplomacyV2BreachKind.TributeDefault : DiplomacyV2BreachKind.FailedSupportUltimatum,
                    _rules);
                coalition.Allied = false;
                PlayCoalitionSpeech(coalition, "SK_KICK_PLAYER", "kick_player");
                ShowMessage(rebellion
                    ? Text("Euer Vasall hat sich losgesagt. Er ist Euch nun feind.", "Your vassal has broken away. He is your enemy now.")
                    : tributeDefault
                        ? Text("Der Tribut blieb zweimal aus. Das Bündnis ist beendet.", "The tribute went unpaid twice. The alliance has ended.")
                        : Text("Der Gegner hat das Bündnis aufgehoben.", "The opponent has ended the alliance."));
                Log("break", "coalition=" + coalition.CoalitionId + "|actor=ai|reason=" + Safe(transition.Reason));
                return;
            }

            if (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakOne)
            {
                CommitV2PlayerBreakOne(transition);
                return;
            }

            // Break-all: the allied set is captured before the loop below clears the flags,
            // because afterward no relation would still read as allied.
            HashSet<string> previouslyAllied = new HashSet<string>(_relations.Values.Where(relation => relation.Allied).Select(relation => relation.CoalitionId), StringComparer.Ordinal);
            foreach (CoalitionState coalition in _coalitions.Values)
            {
                RefreshCoalition(coalition);
                if (!_relations[coalition.CoalitionId].Allied) continue;
                DiplomacyV2StateMachine.BreakAlliance(
                    _relations[coalition.CoalitionId],
                    transition.GameDay,
                    coalition.Target,
                    DiplomacyV2BreachKind.PlayerAllianceAbandonment,
                    _rules);
                coalition.Allied = false;
            }
            // Each remaining coalition with a living member records the number of alliances ended.
            // If 2 alliances ended, each of those coalitions records 2.
            int endedAlliances = previouslyAllied.Count;
            foreach (CoalitionState other in _coalitions.Values.OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
            {
                if (previouslyAllied.Contains(other.CoalitionId)) continue;
                if (!other.MemberPlayerIds.Any(IsAlivePlayer)) continue;
                DiplomacyV2StateMachine.RecordObservedAllianceAbandonment(
                    _relations[other.CoalitionId],
                    transition.GameDay,
                    other.Target,
                    endedAlliances);
            }
            ShowMessage(Text(
                "Alle Bündnisse wurden aufgehoben. Die übrigen Fürsten misstrauen Euch nun stärker.",
                "All alliances have been ended. The remaining lords now distrust you more."));
            Log("break", "actor=player|status=complete|alliances=" + previouslyAllied.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The keys must be exactly the roster: none missing and none extra. Every team must lie in
        /// 1..8, or in 0..8 when team zero is allowed. A null partition throws the coverage error.
        /// </summary>
        private void ValidateRuntimePartition(IDictionary<int, int> partition, bool allowTeamZero)
        {
            if (partition == null || !new HashSet<int>(partition.Keys).SetEquals(_roster))
                throw new InvalidOperationException("team partition does not cover the exact roster");
            foreach (int team in partition.Values)
            {
                if (team < (allowTeamZero ? 0 : 1) || team > 8)
                    throw new InvalidOperationException("team partition contains an invalid native team");
            }
        }

        /// <summary>
        /// A null partition never matches. Every entry is compared with the live native team, so an
        /// empty partition matches.
        /// </summary>
        private bool LivePartitionMatches(IDictionary<int, int> partition)
        {
            RequireNativeDiplomacySection();
            return partition != null && partition.All(entry => _teamPort.GetTeam(entry.Key) == entry.Value);
        }

        /// <summary>
        /// Dead players are ignored. One living member outside the local player's team is enough to
        /// count the coalition as hostile.
        /// </summary>
        private bool HostileCoalitionRemains(IDictionary<int, int> partition)
        {
            return _coalitions.Values.Any(coalition => coalition.MemberPlayerIds.Any(playerId =>
                IsAlivePlayer(playerId) && !PartitionAllies(partition, _localPlayer, playerId)));
        }

        /// <summary>
        /// Two players are allied only if they are different, both appear in the partition, and
        /// both share a team above zero. For example, {1:2, 3:2} allies players 1 and 3, while
        /// {1:0, 3:0} does not, because team 0 counts as having no team.
        /// </summary>
        private static bool PartitionAllies(IDictionary<int, int> partition, int first, int second)
        {
            int firstTeam;
            int secondTeam;
            return first != second &&
                partition != null &&
                partition.TryGetValue(first, out firstTeam) &&
                partition.TryGetValue(second, out secondTeam) &&
                firstTeam > 0 &&
                secondTeam > 0 &&
                firstTeam == secondTeam;
        }

        private bool NativePlayersAreAllied(int first, int second)
        {
            // Ids that are zero or below, the same id twice, or ids outside the roster are never
            // protected.
            if (first <= 0 || second <= 0 || first == second ||
                !_roster.Contains(first) || !_roster.Contains(second)) return false;
            // A V2 treaty protects the pair whatever the team layout says.
            if (V2TreatyProtectsPlayers(first, second)) return true;
            // While the rollback guard is armed but its snapshots are not yet set, every roster
            // pair counts as allied.
            if (_rollbackGuardActive)
            {
                // Both partitions are complete roster ownership maps.  Their
                // union is the fail-safe relation while teams 1..8 are being
                // rewritten; it protects transitional assignments without
                // trusting hundreds of enemy tile reads on every combat event.
                if (_rollbackGuardBeforePartition == null || _rollbackGuardAfterPartition == null) return true;
                return PartitionAllies(_rollbackGuardBeforePartition, first, second) ||
                    PartitionAllies(_rollbackGuardAfterPartition, first, second);
            }
            // The guard partition is used before the verification partition. Either one replaces
            // live team reads until it is cleared.
            IDictionary<int, int> guardPartition = _transitionGuardPartition ?? _transitionVerificationPartition;
            if (guardPartition != null) return PartitionAllies(guardPartition, first, second);
            // Fallback: two live native team reads, allied only when they share a team above zero.
            int firstTeam = _teamPort.GetTeam(first);
            int secondTeam = _teamPort.GetTeam(second);
            return firstTeam > 0 && secondTeam > 0 && firstTeam == secondTeam;
        }

        /// <summary>
        /// An armed rollback guard keeps the hooks on even while the map is inactive or disabled. A
        /// roster of one player turns them off.
        /// </summary>
        private bool CombatGuardOperational()
        {
            return (_rollbackGuardActive || (_mapActive && !_mapDisabled)) &&
                _roster.Count > 1;
        }

        /// <summary>
        /// A cheap test that lets the fire hook skip its nearby unit and tile scans. It is true
        /// while any guard or verification partition is set, while any relation is allied or holds
        /// a breakable agreement, or while any coalition has several members.
        /// </summary>
        private bool AnyProtectedPairPossible()
        {
            if (_rollbackGuardActive || _transitionGuardPartition != null || _transitionVerificationPartition != null)
                return true;
            foreach (RelationState relation in _relations.Values)
            {
                if (relation.Allied) return true;
                if (V2HasBreakableAgreement(relation)) return true;
            }
            foreach (CoalitionState coalition in _coalitions.Values)
            {
                if (coalition.MemberPlayerIds != null && coalition.MemberPlayerIds.Length > 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the partition that restores the original teams, or null with a failure text. The
        /// guard is published first with empty snapshots, so every roster pair is protected while
        /// the snapshot is read. After a failure the guard stays armed with those empty snapshots.
        /// </summary>
        private Dictionary<int, int> ArmTeamRollbackGuard(out string snapshotFailure)
        {
            RequireNativeDiplomacySection();
            _rollbackGuardActive = true;
            _rollbackGuardBeforePartition = null;
            _rollbackGuardAfterPartition = null;
            PublishCombatProtectionSnapshot();
            try
            {
                Dictionary<int, int> before = CurrentSavedPartition();
                Dictionary<int, int> after = new Dictionary<int, int>(before);
                // Only players whose live team still equals the assigned team are moved back. For
                // example, player 3 assigned team 2 from an original team 5 goes back to 5 if the
                // live team is 2, but keeps a live team of 4 as it is.
                foreach (KeyValuePair<int, int> assigned in _ownedAssignedTeams)
                {
                    int originalTeam;
                    int liveTeam;
                    if (_ownedOriginalTeams.TryGetValue(assigned.Key, out originalTeam) &&
                        before.TryGetValue(assigned.Key, out liveTeam) &&
                        liveTeam == assigned.Value)
                        after[assigned.Key] = originalTeam;
                }
                _rollbackGuardBeforePartition = before;
                _rollbackGuardAfterPartition = after;
                // A second publish replaces the all-allied state with the union of the before and
                // after snapshots.
                PublishCombatProtectionSnapshot();
                snapshotFailure = null;
                return after;
            }
            catch (Exception exception)
            {
                snapshotFailure = exception.GetType().Name + ":" + Safe(exception.Message);
                return null;
            }
        }

        /// <summary>
        /// The counter saturates instead of overflowing. Only the first 8 blocked events are
        /// logged.
        /// </summary>
        private void RecordBlockedCombat(string path, int source, int target)
        {
            DiplomacyRuntimeSafety.SaturatingIncrement(ref _transitionBlockedCombatEvents);
            if (_transitionBlockedCombatEvents <= 8)
                Log("combat_guard", "status=blocked|path=" + path + "|source=" + source.ToString(CultureInfo.InvariantCulture) + "|target=" + target.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only the first fault is kept and logged; later ones in the same run are dropped.
        /// </summary>
        private void CaptureCombatSafetyFault(string stage, Exception exception)
        {
            if (_combatSafetyFault == null)
            {
                _combatSafetyFault = new InvalidOperationException(stage, exception);
                Log("combat_guard", "status=fault_staged|stage=" + Safe(stage) + "|reason=" + Safe(exception.GetType().Name + ":" + exception.Message));
            }
        }

        /// <summary>
        /// Guards AI attack orders in the Before phase. Orders the V2 capture rule allows pass
        /// through untouched. A contended gate falls back to ApplyContendedCombatProtection.
        /// Non-attack commands and targets that cannot be resolved pass through. A blocked order
        /// returns 0 without running the native function.
        /// </summary>
        private void OnDiplomacyTribeOrder(SHCDESE.EventAPI.Tribes.TribeIssueOrderWithTargetEventArgs e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            try
            {
                // An exception in the capture check is swallowed, so the order goes on to the
                // normal guard.
                if (AllowV2CapturedHumanTribeOrder(e)) return;
            }
            catch { }
            if (!TryEnterCombatGate()) { ApplyContendedCombatProtection(e); return; }
            try
            {
                if (!CombatGuardOperational()) return;
                if (!IsAttackCommand(e.AICommand)) return;
                try
                {
                    int sourcePlayerId = TribeOwner(e.TribeId);
                    int eventTargetPlayerId;
                    bool eventTargetOwned = TryAttackOrderTargetOwner(e, out eventTargetPlayerId);
                    // When the order names no owned target, a protected ground-attack target is
                    // resolved from the raw target values.
                    if (!eventTargetOwned && sourcePlayerId > 0)
                        eventTargetOwned = V2TryResolveProtectedGroundAttackTarget(sourcePlayerId, e.AICommand, e.TargetValue1, e.TargetValue2, out eventTargetPlayerId);
                    if (sourcePlayerId <= 0 || !eventTargetOwned) return;
                    if (NativePlayersAreAllied(sourcePlayerId, eventTargetPlayerId))
                    {
                        e.SkipOriginalFunction = true;
                        e.ReturnValue = 0L;
                        RecordBlockedCombat("tribe_order", sourcePlayerId, eventTargetPlayerId);
                    }
                    else V2RecordUnprotectedHostileAct(sourcePlayerId, eventTargetPlayerId);
                }
                catch (Exception exception)
                {
                    // A possible target-owner read is not an excuse to publish
                    // native combat. Failure selects the conservative barrier.
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0L;
                    CaptureCombatSafetyFault("tribe attack-order guard", exception);
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Checks the directly attacked unit's owner, or the target tile's owner when no unit is
        /// attacked. If that pair is not allied, ground fire is tested again against a treaty
        /// counterpart near the target. A projectile that is not ground fire and hits no owner
        /// records nothing.
        /// </summary>
        private void OnDiplomacyProjectileSpawn(SHCDESE.EventAPI.Projectiles.ProjectileSpawnEventArgs e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            if (!TryEnterCombatGate()) { ApplyContendedCombatProtection(e); return; }
            try
            {
                if (!CombatGuardOperational()) return;
                try
        {
            int sourcePlayerId = ProjectileEventSourceOwner(e);
            int directTargetPlayerId = e.AttackedUnitId > 0
                ? UnitOwner(e.AttackedUnitId)
                : WorldTileOwner(e.TargetWorldTileX, e.TargetWorldTileY);
            if (NativePlayersAreAllied(sourcePlayerId, directTargetPlayerId))
            {
                e.SkipOriginalFunction = true;
                e.ReturnValue = 0L;
                RecordBlockedCombat("projectile_spawn", sourcePlayerId, directTargetPlayerId);
            }
            else
            {
                int eventTargetPlayerId = directTargetPlayerId;
                int protectedPlayerId;
                if (IsGroundFireProjectile(e.ProjectileType) &&
                    V2TryFindDiplomaticCounterpartNearWorldTarget(
                        sourcePlayerId,
                        e.TargetWorldTileX,
                        e.TargetWorldTileY,
                        GroundFireProjectileRiskRadiusWorld,
                        true,
                        out protectedPlayerId))
                {
                    // A neutral tile owner says nothing about which nearby
                    // players a ground fire can actually burn, so a treaty
                    // counterpart near the target is treated as the target.
                    eventTargetPlayerId = protectedPlayerId;
                }
                if (NativePlayersAreAllied(sourcePlayerId, eventTargetPlayerId))
                {
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0L;
                    RecordBlockedCombat("projectile_spawn_near_treaty", sourcePlayerId, eventTargetPlayerId);
                }
                else if (eventTargetPlayerId > 0)
                {
                    V2RecordUnprotectedHostileAct(sourcePlayerId, eventTargetPlayerId);
                }
                else if (IsGroundFireProjectile(e.ProjectileType))
                {
                    V2AttributeHostileActNearWorldTarget(sourcePlayerId, e.TargetWorldTileX, e.TargetWorldTileY, GroundFireProjectileRiskRadiusWorld);
                }
            }
                }
                catch (Exception exception)
                {
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0L;
                    CaptureCombatSafetyFault("projectile spawn guard", exception);
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Blocks a fire when the source is allied with the tile owner or, if any protected pair
        /// exists, with the owner of a unit or tile within the fire's risk radius. Units are
        /// searched before tiles.
        /// </summary>
        private void OnDiplomacySpawnFire(SHCDESE.EventAPI.Projectiles.SpawnFireEventArgs e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            if (!TryEnterCombatGate()) { ApplyContendedCombatProtection(e); return; }
            try
            {
                if (!CombatGuardOperational()) return;
                try
        {
            int tileOwner = WorldTileOwner(e.WorldTileX, e.WorldTileY);
            bool ownerAllied = NativePlayersAreAllied(e.SourcePlayerId, tileOwner);
            int nearbyOwner = 0;
            bool nearbyAllied = false;
            if (!ownerAllied && AnyProtectedPairPossible())
            {
                // The radius comes from the fire's spread radius, and the same radius is used
                // below to attribute an unowned fire.
                int radius = FireRiskRadius(e.SpreadRadius);
                nearbyAllied = TryFindAlliedUnitNearWorldTarget(e.SourcePlayerId, e.WorldTileX, e.WorldTileY, radius, null, out nearbyOwner) ||
                    TryFindAlliedOwnedTileNearWorldTarget(e.SourcePlayerId, e.WorldTileX, e.WorldTileY, radius, null, out nearbyOwner);
            }
            if (ownerAllied || nearbyAllied)
            {
                // An allied unit or building near the fire vetoes it.
                e.SkipOriginalFunction = true;
                e.ReturnValue = 0L;
                // The log names the tile owner when that owner is allied, otherwise the nearby
                // owner that was found.
                RecordBlockedCombat("spawn_fire", e.SourcePlayerId, ownerAllied ? tileOwner : nearbyOwner);
            }
            else if (tileOwner > 0)
            {
                V2RecordUnprotectedHostileAct(e.SourcePlayerId, tileOwner);
            }
            else
            {
                V2AttributeHostileActNearWorldTarget(e.SourcePlayerId, e.WorldTileX, e.WorldTileY, FireRiskRadius(e.SpreadRadius));
            }
                }
                catch (Exception exception)
                {
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0L;
                    CaptureCombatSafetyFault("fire spawn guard", exception);
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// The detour lane is noted before the gate, so it is recorded even when the gate is
        /// contended.
        /// </summary>
        private void OnDiplomacyMeleeDamage(SHCDESE.EventAPI.Units.UnitTakeDamageByMeleeEventArgs e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            NoteDetourLane("melee_damage");
            if (!TryEnterCombatGate()) { ApplyContendedCombatProtection(e); return; }
            try
            {
                if (!CombatGuardOperational()) return;
                try
        {
            // Both sides are resolved through unit ownership; the same allied test decides between
            // blocking and recording a hostile act.
            int attacker = UnitOwner(e.AttackingUnitId);
            int target = UnitOwner(e.DamagedUnitId);
            if (NativePlayersAreAllied(attacker, target))
            {
                e.SkipOriginalFunction = true;
                e.ReturnValue = 0L;
                RecordBlockedCombat("melee_damage", attacker, target);
            }
            else
            {
                V2RecordUnprotectedHostileAct(attacker, target);
            }
                }
                catch (Exception exception)
                {
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0L;
                    CaptureCombatSafetyFault("melee damage guard", exception);
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        private void OnDiplomacyProjectileDamage(SHCDESE.EventAPI.Units.UnitTakeDamageByProjectileEventArgs e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            if (!TryEnterCombatGate()) { ApplyContendedCombatProtection(e); return; }
            try
            {
                if (!CombatGuardOperational()) return;
                try
        {
            // The attacker is the projectile's owner rather than the shooter unit, so damage from
            // a projectile still counts for its owner.
            int sourcePlayerId = ProjectileOwner(e.ProjectileId, null);
            int targetPlayerId = UnitOwner(e.AttackedUnitId);
            if (NativePlayersAreAllied(sourcePlayerId, targetPlayerId))
            {
                e.SkipOriginalFunction = true;
                e.ReturnValue = 0L;
                RecordBlockedCombat("projectile_damage", sourcePlayerId, targetPlayerId);
            }
            else
            {
                V2RecordUnprotectedHostileAct(sourcePlayerId, targetPlayerId);
            }
                }
                catch (Exception exception)
                {
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0L;
                    CaptureCombatSafetyFault("projectile damage guard", exception);
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Building damage is cancelled by setting Damage to 0 rather than skipping the native
        /// function, both when blocking and after a failure.
        /// </summary>
        private void OnDiplomacyBuildingDamage(SHCDESE.EventAPI.Buildings.BuildingTileTakeDamageEventArgs e)
        {
            NoteLane(LaneNative);
            if (e == null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            if (!TryEnterCombatGate()) { ApplyContendedCombatProtection(e); return; }
            try
            {
                if (!CombatGuardOperational()) return;
                try
        {
            int target = TileOwnerById(e.TileId);
            if (NativePlayersAreAllied(e.PlayerIdSource, target))
            {
                e.Damage = 0;
                RecordBlockedCombat("building_damage", e.PlayerIdSource, target);
            }
            else
            {
                V2RecordUnprotectedHostileAct(e.PlayerIdSource, target);
            }
                }
                catch (Exception exception)
                {
                    e.Damage = 0;
                    CaptureCombatSafetyFault("building damage guard", exception);
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// The After phase records the native defend decision without taking the gate. In the
        /// Before phase a contended gate leaves the evaluation to the game, unlike the combat
        /// hooks. A vassal bias forces a defend answer of true and records it as forced. Faults are
        /// noted, and the order is not forced.
        /// </summary>
        private void OnDiplomacyAiDefendEvaluation(SHCDESE.EventAPI.Player.PlayerAIEvaluateDefendOrder e)
        {
            NoteLane(LaneNative);
            if (e == null) return;
            if (e.Phase == SHCDESE.EventAPI.EventHookPhase.After)
            {
                NoteV2AllyOrderDecision(true, e.TargetPlayerId, e.SourcePlayerId, e.SourcePlayerId, e.ReturnValue, false);
                return;
            }
            if (e.Phase != SHCDESE.EventAPI.EventHookPhase.Before || !TryEnterCombatGate()) return;
            try
            {
                if (V2VassalOrderBias("defend", e.TargetPlayerId, e.SourcePlayerId, e.SourcePlayerId, false))
                {
                    e.ReturnValue = true;
                    e.SkipOriginalFunction = true;
                    NoteV2AllyOrderDecision(true, e.TargetPlayerId, e.SourcePlayerId, e.SourcePlayerId, true, true);
                }
            }
            catch (Exception exception) { V2NoteVassalOrderFault("defend", exception); }
            finally { Monitor.Exit(_gate); }
        }
    }
}
