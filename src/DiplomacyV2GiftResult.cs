/*
 * Mutable holder of a credited decimal amount and three change flags, without behaviour.
 */
namespace StrongholdEuropeDE.Runtime
{
    internal sealed class DiplomacyV2GiftResult
    {
        internal decimal CreditedValue;
        internal bool OfferAlliance;
        internal bool StageChanged;
        internal bool AgreementChanged;
    }
}
