namespace StrongholdEuropeDE.Runtime
{
    internal static class DiplomacyTransferReceipt
    {
        /// <summary>
        /// The stocks read after the game's own goods send prove the send: the sender lost exactly
        /// the amount, and the recipient gained between nothing and the amount (the game may cap
        /// what a store can take).
        /// </summary>
        internal static bool IsSenderDebitConfirmed(
            int senderBefore, int recipientBefore, int amount, int senderAfter, int recipientAfter)
        {
            return amount > 0 &&
                senderAfter == (long)senderBefore - amount &&
                recipientAfter >= recipientBefore &&
                recipientAfter <= (long)recipientBefore + amount;
        }
    }
}
