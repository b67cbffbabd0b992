/*
 * Sets a complete player-to-team partition through an IDiplomacyTeamPort, aiming for either every
 * listed player on the target team or the prior teams restored. ApplyExact first validates and
 * snapshots each listed player's current team. It then sets teams in ascending player order and
 * reads every player back only after all sets are done. An exception in the set or readback phase
 * triggers RollbackOwned, which restores snapshot teams in descending order, and then
 * CaptureResidualAssignments, which reports players still left on the new team.
 * TeamTransactionResult carries the outcome, the snapshot and those residual assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StrongholdEuropeDE.Runtime {
    internal sealed class TeamTransactionResult {
        internal bool Applied;
        internal string Failure;
        internal IReadOnlyDictionary<int,int> OriginalTeams;
        internal IReadOnlyDictionary<int,int> ResidualAssignments;
    }
    internal static class DiplomacyTeamTransaction {
        internal static TeamTransactionResult Apply(IDiplomacyTeamPort port, IReadOnlyDictionary<int,int> targetPartition) {
            return ApplyExact(port, targetPartition, false);
        }
        /// <summary>
        /// Identical to Apply except that team 0 is accepted as a target value, which Apply
        /// rejects.
        /// </summary>
        internal static TeamTransactionResult RestoreExpected(
            IDiplomacyTeamPort port,
            IReadOnlyDictionary<int,int> expectedPartition) {
            return ApplyExact(port, expectedPartition, true);
        }
        private static TeamTransactionResult ApplyExact(
            IDiplomacyTeamPort port,
            IReadOnlyDictionary<int,int> targetPartition,
            bool allowTeamZero) {
            if (port == null) throw new ArgumentNullException("port");
            // An empty or null partition fails with a null OriginalTeams, whereas the later
            // failures pass whatever snapshot exists.
            if (targetPartition == null || targetPartition.Count == 0) {
                return Failed("target team partition is empty", null);
            }
            SortedDictionary<int,int> original = new SortedDictionary<int,int>();
            SortedDictionary<int,int> assigned = new SortedDictionary<int,int>();
            try {
                // Validation and snapshot are interleaved per player. A bad entry or a failing
                // GetTeam therefore returns with only the players read so far in OriginalTeams,
                // and no SetTeam has been called yet. Players must be 1 to 8; teams must be 1 to
                // 8, or 0 to 8 when restoring.
                foreach (var item in targetPartition.OrderBy(value => value.Key)) {
                    if (item.Key < 1 || item.Key > 8 || item.Value < (allowTeamZero ? 0 : 1) || item.Value > 8) {
                        return Failed("team partition contains an out-of-range player or team", original);
                    }
                    original.Add(item.Key, port.GetTeam(item.Key));
                }
            } catch (Exception exception) {
                return Failed(
                    "team snapshot failed: " + exception.GetType().Name + ": " + Safe(exception.Message),
                    original);
            }
            try {
                foreach (var item in targetPartition.OrderBy(value => value.Key)) {
                    // The player is recorded before SetTeam is called, so if SetTeam throws
                    // part-way the rollback still considers that player.
                    assigned.Add(item.Key, item.Value);
                    port.SetTeam(item.Key, item.Value);
                }
                // Readback runs only after every set. A player whose team no longer reads as
                // assigned at that point fails the whole transaction, even if it matched right
                // after its own set.
                foreach (var item in assigned) {
                    if (port.GetTeam(item.Key) != item.Value) {
                        throw new InvalidOperationException("team readback mismatch for player " + item.Key);
                    }
                }
                return new TeamTransactionResult {
                    Applied = true,
                    OriginalTeams = original,
                    ResidualAssignments = new SortedDictionary<int,int>()
                };
            } catch (Exception exception) {
                // Rollback runs before residual capture, so the residual reflects what remains
                // after the restore attempt.
                string rollbackFailure = RollbackOwned(port, assigned, original);
                string readFailure;
                var residual = CaptureResidualAssignments(port, assigned, original, out readFailure);
                string failure = exception.GetType().Name + ": " + Safe(exception.Message);
                if (rollbackFailure != null) failure += "; rollback: " + rollbackFailure;
                if (readFailure != null) failure += "; residual: " + readFailure;
                return Failed(failure, original, residual);
            }
        }
        private static IReadOnlyDictionary<int,int> CaptureResidualAssignments(
            IDiplomacyTeamPort port,
            IReadOnlyDictionary<int,int> assigned,
            IReadOnlyDictionary<int,int> original,
            out string failure) {
            var residual = new SortedDictionary<int,int>();
            var errors = new List<string>();
            // A player counts as residual if its team cannot be read, or if it still reads as the
            // assigned team and that differs from the snapshot. Example: original 2, target 4, a
            // failed rollback and GetTeam returning 4 give residual {player: 4}. Had the target
            // been 2, the player would not count.
            foreach (var item in assigned) {
                int actual;
                try { actual = port.GetTeam(item.Key); }
                catch (Exception exception) {
                    residual[item.Key] = item.Value;
                    errors.Add("read player " + item.Key + " " + exception.GetType().Name);
                    continue;
                }
                int originalTeam;
                if (actual == item.Value &&
                    (!original.TryGetValue(item.Key, out originalTeam) || actual != originalTeam)) {
                    residual[item.Key] = item.Value;
                }
            }
            failure = errors.Count == 0 ? null : string.Join(",", errors);
            return residual;
        }
        internal static string RollbackOwned(
            IDiplomacyTeamPort port,
            IReadOnlyDictionary<int,int> assigned,
            IReadOnlyDictionary<int,int> original) {
            if (port == null || assigned == null || original == null) return "rollback input is incomplete";
            var failures = new List<string>();
            // Works in descending player order, reversing the apply order. It restores only
            // players whose team still equals what this transaction assigned; a player whose team
            // now reads as some other value is skipped without being reported. Returns null when
            // nothing failed, otherwise the failures joined by commas.
            foreach (var item in assigned.OrderByDescending(value => value.Key)) {
                int originalTeam;
                if (!original.TryGetValue(item.Key, out originalTeam)) {
                    failures.Add("missing original team for player " + item.Key);
                    continue;
                }
                int actual;
                try {
                    actual = port.GetTeam(item.Key);
                } catch (Exception exception) {
                    failures.Add("ownership read player " + item.Key + " " + exception.GetType().Name);
                    continue;
                }
                if (actual != item.Value) continue;
                try {
                    port.SetTeam(item.Key, originalTeam);
                    if (port.GetTeam(item.Key) != originalTeam) failures.Add("readback mismatch for player " + item.Key);
                } catch (Exception exception) {
                    failures.Add("player " + item.Key + " " + exception.GetType().Name);
                }
            }
            return failures.Count == 0 ? null : string.Join(",", failures);
        }
        private static TeamTransactionResult Failed(
            string failure,
            IReadOnlyDictionary<int,int> original,
            IReadOnlyDictionary<int,int> residual = null) {
            // Residual defaults to an empty map, so ResidualAssignments is non-null in every
            // result ApplyExact returns.
            return new TeamTransactionResult {
                Applied = false,
                Failure = Safe(failure),
                OriginalTeams = original,
                ResidualAssignments = residual ?? new SortedDictionary<int,int>()
            };
        }
        private static string Safe(string value) {
            // Blank text becomes "unspecified". Otherwise '|' and line-break characters become
            // spaces, keeping each message on one line without pipe characters.
            if (string.IsNullOrWhiteSpace(value)) return "unspecified";
            return value.Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
