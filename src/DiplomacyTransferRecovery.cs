using System;
using System.Linq;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// The write-ahead journal of a goods transfer. A line records both stocks before it changes
    /// anything and each step it takes (Progress), so a failed or saved half-done transfer can be
    /// put back exactly to those recorded stocks, or proven complete.
    /// The callbacks are (player, good) => amount to read a stock, (player, good, delta) to change
    /// one, and (player, good, desired) => restored to set one back.
    /// </summary>
    internal static class DiplomacyTransferRecovery
    {
        /// <summary>
        /// Debits the sender, then credits the recipient, reading each stock back. Throws before
        /// any change when the stocks are not the recorded ones, and after a change whose read-back
        /// is not exact (for example a recipient store that took less); Progress then says how far
        /// it got.
        /// </summary>
        internal static void ApplyLine(
            DiplomacyPendingTransfer line,
            Func<int, int, int> goodAmount,
            Action<int, int, int> changeAmount)
        {
            DiplomacyTransferProgress progress = line.Progress ?? (line.Progress = new DiplomacyTransferProgress());
            if (goodAmount(line.SenderPlayer, line.GoodId) != line.SenderBefore ||
                goodAmount(line.TargetPlayer, line.GoodId) != line.RecipientBefore)
                throw new InvalidOperationException("stocks changed before the transfer");
            progress.SenderTouched = true;
            changeAmount(line.SenderPlayer, line.GoodId, -line.Amount);
            progress.SenderAfter = goodAmount(line.SenderPlayer, line.GoodId);
            progress.SenderObserved = true;
            if (progress.SenderAfter != line.SenderBefore - line.Amount)
                throw new InvalidOperationException("sender debit is not exact");
            progress.RecipientTouched = true;
            changeAmount(line.TargetPlayer, line.GoodId, line.Amount);
            progress.RecipientAfter = goodAmount(line.TargetPlayer, line.GoodId);
            progress.RecipientObserved = true;
            if (progress.RecipientAfter != line.RecipientBefore + line.Amount)
                throw new InvalidOperationException("recipient credit is not exact");
        }

        /// <summary>
        /// Books every line of an applied package. When booking a line throws, the managed state is
        /// restored and the error goes on to the caller.
        /// </summary>
        internal static void CommitPackage(
            DiplomacyPendingPackage package,
            Action<DiplomacyPendingTransfer> completeLine,
            Action restore)
        {
            try
            {
                foreach (DiplomacyPendingTransfer line in package.Lines)
                    completeLine(line);
            }
            catch
            {
                restore();
                throw;
            }
        }

        /// <summary>
        /// Puts the lines back in reverse order. True when every stock reads as recorded again.
        /// </summary>
        internal static bool Rollback(
            DiplomacyPendingPackage package,
            Func<int, int, int> goodAmount,
            Func<int, int, int, bool> restoreGoodAmount)
        {
            bool restored = true;
            for (int i = package.Lines.Count - 1; i >= 0; i--)
                restored &= Rollback(package.Lines[i], goodAmount, restoreGoodAmount);
            return restored;
        }

        /// <summary>
        /// Sets the recipient, then the sender, back to the stock recorded before the transfer.
        /// A side the recorded progress shows untouched was never written and is left alone;
        /// without progress (the game's own send) both sides are set back. True when every side
        /// set back reads as recorded.
        /// </summary>
        internal static bool Rollback(
            DiplomacyPendingTransfer transfer,
            Func<int, int, int> goodAmount,
            Func<int, int, int, bool> restoreGoodAmount)
        {
            DiplomacyTransferProgress progress = transfer.DirectAtomicTransfer ? transfer.Progress : null;
            bool recipient = (progress != null && !progress.RecipientTouched) ||
                restoreGoodAmount(transfer.TargetPlayer, transfer.GoodId, transfer.RecipientBefore);
            bool sender = (progress != null && !progress.SenderTouched) ||
                restoreGoodAmount(transfer.SenderPlayer, transfer.GoodId, transfer.SenderBefore);
            return recipient && sender;
        }

        internal static DiplomacyPendingPackage Copy(DiplomacyPendingPackage package)
        {
            if (package == null) return null;
            return new DiplomacyPendingPackage
            {
                SenderPlayer = package.SenderPlayer,
                TargetPlayer = package.TargetPlayer,
                GameDay = package.GameDay,
                RollbackPending = package.RollbackPending,
                Lines = package.Lines.Select(Copy).ToList()
            };
        }

        internal static DiplomacyTransferProgress Copy(DiplomacyTransferProgress progress)
        {
            if (progress == null) return null;
            return new DiplomacyTransferProgress
            {
                SenderTouched = progress.SenderTouched,
                RecipientTouched = progress.RecipientTouched,
                SenderObserved = progress.SenderObserved,
                RecipientObserved = progress.RecipientObserved,
                SenderAfter = progress.SenderAfter,
                RecipientAfter = progress.RecipientAfter
            };
        }

        /// <summary>
        /// The recorded progress proves that both writes happened exactly. A transfer marked for
        /// rollback is never complete: it may only be put back.
        /// </summary>
        internal static bool HasCompletedNativeWrites(DiplomacyPendingTransfer transfer)
        {
            DiplomacyTransferProgress progress = transfer == null ? null : transfer.Progress;
            return progress != null && !transfer.RollbackPending &&
                progress.SenderTouched && progress.SenderObserved &&
                progress.SenderAfter == transfer.SenderBefore - transfer.Amount &&
                progress.RecipientTouched && progress.RecipientObserved &&
                progress.RecipientAfter == transfer.RecipientBefore + transfer.Amount;
        }

        /// <summary>
        /// The live stocks show every line applied in full.
        /// </summary>
        internal static bool IsFullyApplied(DiplomacyPendingPackage package, Func<int, int, int> goodAmount)
        {
            return package.Lines.All(line =>
                goodAmount(line.SenderPlayer, line.GoodId) == line.SenderBefore - line.Amount &&
                goodAmount(line.TargetPlayer, line.GoodId) == line.RecipientBefore + line.Amount);
        }

        /// <summary>
        /// The state to save while a transfer or package is under way: the state from before it
        /// began (copied, through the codec), carrying the journal marked for rollback, so loading
        /// it puts the goods back.
        /// </summary>
        internal static DiplomacySaveV1 RecoverySnapshot(
            DiplomacySaveV1 baseState,
            DiplomacyPendingTransfer transfer,
            DiplomacyPendingPackage package,
            DiplomacyRules rules)
        {
            DiplomacySaveV1 snapshot = DiplomacySaveV2Codec.Deserialize(
                DiplomacySaveV2Codec.Serialize(baseState, rules), rules);
            snapshot.PendingTransfer = Copy(transfer);
            snapshot.PendingPackage = Copy(package);
            if (snapshot.PendingTransfer != null) snapshot.PendingTransfer.RollbackPending = true;
            if (snapshot.PendingPackage != null) snapshot.PendingPackage.RollbackPending = true;
            return snapshot;
        }

        private static DiplomacyPendingTransfer Copy(DiplomacyPendingTransfer line)
        {
            if (line == null) return null;
            return new DiplomacyPendingTransfer
            {
                SenderPlayer = line.SenderPlayer,
                TargetPlayer = line.TargetPlayer,
                GoodId = line.GoodId,
                Amount = line.Amount,
                SenderBefore = line.SenderBefore,
                RecipientBefore = line.RecipientBefore,
                GameDay = line.GameDay,
                AlliedNativeTransfer = line.AlliedNativeTransfer,
                RollbackPending = line.RollbackPending,
                DirectAtomicTransfer = line.DirectAtomicTransfer,
                Purpose = line.Purpose,
                Progress = Copy(line.Progress)
            };
        }
    }
}
