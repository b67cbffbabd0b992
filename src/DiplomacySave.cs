/*
 * Holds the serializable diplomacy state for one save and classifies journaled, possibly
 * half-finished operations against live values. DiplomacySaveV1 is the root record, carrying at
 * most one pending transfer, package and team transition alongside coalitions, relations and team
 * partitions. DiplomacyJournalRecovery decides which side of an operation has already taken
 * effect. For a pending transfer it compares the recorded before amounts with the current sender
 * and recipient amounts. For a pending team transition it compares the expected and target
 * partitions with the live partition, reading the records without changing them.
 */
using System.Collections.Generic;

namespace StrongholdEuropeDE.Runtime {
    internal sealed class DiplomacySaveV1 {
        internal int SchemaVersion = 1;
        internal string MapFingerprint, RosterFingerprint;
        internal int LocalPlayerId;
        internal long NativeDayAnchor = -1;
        internal int LastProcessedDay;
        internal Dictionary<int,int> FrozenPrices = new Dictionary<int,int>();
        internal List<CoalitionState> Coalitions = new List<CoalitionState>();
        internal List<RelationState> Relations = new List<RelationState>();
        internal DiplomacyPendingTransfer PendingTransfer;
        internal DiplomacyPendingPackage PendingPackage;
        internal DiplomacyPendingTeamTransition PendingTeamTransition;
        internal Dictionary<int,int> TeamPartition = new Dictionary<int,int>();
        internal Dictionary<int,int> OriginalTeamPartition = new Dictionary<int,int>();
    }
    internal sealed class DiplomacyPendingTransfer {
        /// <summary>
        /// Only GameDay is initialized to -1; the other integers in this declaration start at 0.
        /// SenderBefore and RecipientBefore are the pre-transfer amounts from which
        /// ClassifyTransfer derives the expected post-transfer amounts.
        /// </summary>
        internal int SenderPlayer, TargetPlayer, GoodId, Amount, SenderBefore, RecipientBefore, GameDay = -1;
        internal bool AlliedNativeTransfer, RollbackPending, DirectAtomicTransfer;
        internal DiplomacyTransferPurpose Purpose;
        internal DiplomacyTransferProgress Progress;
    }
    internal sealed class DiplomacyTransferProgress {
        internal bool SenderTouched, RecipientTouched, SenderObserved, RecipientObserved;
        internal int SenderAfter, RecipientAfter;
    }
    internal sealed class DiplomacyPendingPackage {
        internal int SenderPlayer, TargetPlayer, GameDay;
        internal bool RollbackPending;
        internal List<DiplomacyPendingTransfer> Lines = new List<DiplomacyPendingTransfer>();
    }
    internal static class DiplomacyJournalRecovery {
        internal static DiplomacyTransferJournalDisposition ClassifyTransfer(
            DiplomacyPendingTransfer transfer,
            int senderAmount,
            int recipientAmount) {
            // Rejects records that cannot describe a valid transfer: an amount below 1, a sender
            // who could not afford it, a negative recipient balance, or a recipient balance that
            // would overflow int when credited. Because Amount is at least 1 past this point, each
            // live amount can match its before value or its after value, never both.
            if (transfer == null || transfer.Amount < 1 ||
                transfer.SenderBefore < transfer.Amount ||
                transfer.RecipientBefore < 0 ||
                transfer.RecipientBefore > int.MaxValue - transfer.Amount) {
                return DiplomacyTransferJournalDisposition.Conflict;
            }
            int senderAfter = transfer.SenderBefore - transfer.Amount;
            int recipientAfter = transfer.RecipientBefore + transfer.Amount;
            bool senderBefore = senderAmount == transfer.SenderBefore;
            bool senderApplied = senderAmount == senderAfter;
            bool recipientBefore = recipientAmount == transfer.RecipientBefore;
            bool recipientApplied = recipientAmount == recipientAfter;
            // Example: SenderBefore 10, RecipientBefore 5 and Amount 3 give after values 7 and 8.
            // Live (10,5) is Unchanged, (7,8) is FullyApplied, (7,5) is SenderDebitedOnly and
            // (10,8) is RecipientCreditedOnly. Anything else, such as (9,5), is Conflict.
            if (senderBefore && recipientBefore) return DiplomacyTransferJournalDisposition.Unchanged;
            if (senderApplied && recipientApplied) return DiplomacyTransferJournalDisposition.FullyApplied;
            if (senderApplied && recipientBefore) return DiplomacyTransferJournalDisposition.SenderDebitedOnly;
            if (senderBefore && recipientApplied) return DiplomacyTransferJournalDisposition.RecipientCreditedOnly;
            return DiplomacyTransferJournalDisposition.Conflict;
        }
        internal static DiplomacyTeamJournalDisposition ClassifyTeamTransition(
            IReadOnlyDictionary<int, int> livePartition,
            DiplomacyPendingTeamTransition transition) {
            if (transition == null || livePartition == null ||
                transition.ExpectedPartition == null ||
                transition.TargetPartition == null) {
                return DiplomacyTeamJournalDisposition.Conflict;
            }
            // Expected is tested first, so a transition whose expected and target partitions are
            // equal is reported as Expected rather than TargetApplied.
            if (PartitionEquals(livePartition, transition.ExpectedPartition)) return DiplomacyTeamJournalDisposition.Expected;
            if (PartitionEquals(livePartition, transition.TargetPartition)) return DiplomacyTeamJournalDisposition.TargetApplied;
            return DiplomacyTeamJournalDisposition.Conflict;
        }
        private static bool PartitionEquals(IReadOnlyDictionary<int, int> left, IReadOnlyDictionary<int, int> right) {
            // Requires exact map equality: the same count, and every key present in right with the
            // same value. A null on either side compares unequal, even to another null.
            if (left == null || right == null || left.Count != right.Count) return false;
            foreach (var item in left) {
                int team;
                if (!right.TryGetValue(item.Key, out team) || team != item.Value) return false;
            }
            return true;
        }
    }
    internal sealed class DiplomacyPendingTeamTransition {
        internal DiplomacyTeamTransitionKind Kind;
        internal string CoalitionId, Reason;
        internal int GameDay;
        internal Dictionary<int,int> ExpectedPartition = new Dictionary<int,int>();
        internal Dictionary<int,int> TargetPartition = new Dictionary<int,int>();
    }
}
