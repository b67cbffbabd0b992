/*
 * Holds the diplomacy model's tunable numbers as mutable internal fields with defaults, and
 * Validate checks them group by group, returning the message of the first failing group or null
 * when all pass. Percents are bounded to 0 to 100 and basis points to 0 to 10000, while day spans
 * go through Span with a 365-day cap. Validate reads the fields as they are at call time, so a
 * field changed after a check is not covered by that check.
 */
namespace StrongholdEuropeDE.Runtime {
    /// <summary>
    /// The numbers of the diplomacy model. The defaults are the generated contract's values, so a
    /// plain new DiplomacyRules() is what the save codecs validate against.
    /// </summary>
    internal sealed class DiplomacyRules {
        internal int EconomyBuildingMaterialPercent = 25;
        internal int LordMilitaryValue = 250;
        internal int UnknownUnitHealthDivisor = 4;
        internal int UnknownUnitValueMinimum = 25;
        internal int UnknownUnitValueMaximum = 250;
        internal int TargetBaseValue = 350;
        internal int EconomyWeightBasisPoints = 800;
        internal int MilitaryWeightBasisPoints = 1400;
        internal int PersonalityBaseBasisPoints = 8000;
        internal int PersonalityMarginBasisPoints = 80;
        internal int TargetMinimum = 500;
        internal int TargetMaximum = 7500;
        internal int TargetRoundStep = 50;
        internal int GoodwillGraceDays = 5;
        internal int GoodwillDecayPercent = 2;
        /// <summary>
        /// OfferBasePercent only has to lie within 0 to 100; Validate does not hold it between
        /// OfferMinimumPercent and OfferMaximumPercent, and its default 85 equals the default
        /// maximum.
        /// </summary>
        internal int OfferBasePercent = 85;
        /// <summary>
        /// No upper bound is checked for this field, only that it is not negative.
        /// </summary>
        internal int OfferMarginTenthsPercent = 6;
        internal int OfferMinimumPercent = 25;
        internal int OfferMaximumPercent = 85;
        internal int OfferAdditionalGiftPercent = 5;
        internal int OfferRejectionLockDays = 5;
        internal int DemandLifetimeDays = 10;
        /// <summary>
        /// Validate allows only 1 to 3.
        /// </summary>
        internal int MaximumDemandGoods = 3;
        internal int NewAllianceGraceDays = 10;
        /// <summary>
        /// Validate requires NewAllianceGraceDays to be no more than this; the defaults 10 and 20
        /// pass, while 21 and 20 fail.
        /// </summary>
        internal int StartingAllianceGraceDays = 20;
        internal int LoyaltyBaseDecayBasisPoints = 50;
        internal int LoyaltyMarginDecayBasisPoints = 1;
        internal int UltimatumThresholdPercent = 35;
        internal int UltimatumRestorePercent = 60;
        internal int UltimatumLifetimeDays = 10;
        internal int BreakLockDays = 10;

        /// <summary>
        /// Null when the rules are usable, otherwise the first reason they are not. Day spans stay
        /// within the 365 days a saved relation may look ahead.
        /// </summary>
        internal string Validate() {
            // The checks run in a fixed order, so with several bad fields only the first group's
            // message comes back: a negative LordMilitaryValue together with TargetMinimum 0
            // reports "economy or lord value is out of range".
            if (LordMilitaryValue < 0 || EconomyBuildingMaterialPercent < 0 || EconomyBuildingMaterialPercent > 100)
                return "economy or lord value is out of range";
            // The divisor and the minimum must each be at least 1, and the minimum may not exceed
            // the maximum; the maximum has no cap of its own. The defaults 4, 25 and 250 pass.
            if (UnknownUnitHealthDivisor < 1 || UnknownUnitValueMinimum < 1 || UnknownUnitValueMinimum > UnknownUnitValueMaximum)
                return "unknown unit valuation is out of range";
            // Weights and personality terms must lie within 0 to 10000 basis points;
            // TargetBaseValue only has to be non-negative.
            if (TargetBaseValue < 0 || EconomyWeightBasisPoints < 0 || MilitaryWeightBasisPoints < 0 ||
                PersonalityBaseBasisPoints < 0 || PersonalityMarginBasisPoints < 0 ||
                EconomyWeightBasisPoints > 10000 || MilitaryWeightBasisPoints > 10000 ||
                PersonalityBaseBasisPoints > 10000 || PersonalityMarginBasisPoints > 10000)
                return "target weights are out of range";
            // Needs 1 ≤ TargetMinimum ≤ TargetMaximum and a round step of at least 1; the defaults
            // 500, 7500 and 50 pass.
            if (TargetMinimum < 1 || TargetMinimum > TargetMaximum || TargetRoundStep < 1)
                return "target bounds are out of range";
            // GoodwillGraceDays is only held non-negative here; unlike the spans below, it is not
            // capped at 365.
            if (GoodwillGraceDays < 0 || GoodwillDecayPercent < 0 || GoodwillDecayPercent > 100 ||
                LoyaltyBaseDecayBasisPoints < 0 || LoyaltyBaseDecayBasisPoints > 10000 ||
                LoyaltyMarginDecayBasisPoints < 0 || LoyaltyMarginDecayBasisPoints > 10000)
                return "decay is out of range";
            if (OfferMinimumPercent < 0 || OfferMinimumPercent > OfferMaximumPercent || OfferMaximumPercent > 100 ||
                OfferBasePercent < 0 || OfferBasePercent > 100 || OfferMarginTenthsPercent < 0 ||
                OfferAdditionalGiftPercent < 0 || OfferAdditionalGiftPercent > 100)
                return "offer chances are out of range";
            if (MaximumDemandGoods < 1 || MaximumDemandGoods > 3)
                return "demand goods are out of range";
            if (UltimatumThresholdPercent < 0 || UltimatumThresholdPercent > 100 ||
                UltimatumRestorePercent < 0 || UltimatumRestorePercent > 100)
                return "ultimatum percentages are out of range";
            // Lifetimes need at least one day, while locks and grace periods may be zero; all must
            // be at most 365. For example, DemandLifetimeDays 0 fails, BreakLockDays 0 passes, and
            // 366 fails either one.
            if (!Span(DemandLifetimeDays, 1) || !Span(UltimatumLifetimeDays, 1) || !Span(OfferRejectionLockDays, 0) ||
                !Span(NewAllianceGraceDays, 0) || !Span(StartingAllianceGraceDays, 0) || !Span(BreakLockDays, 0) ||
                NewAllianceGraceDays > StartingAllianceGraceDays)
                return "day spans are out of range";
            return null;
        }

        /// <summary>
        /// Inclusive at both ends: with minimum 1, the values 1 and 365 pass, and 0 and 366 fail.
        /// </summary>
        private static bool Span(int days, int minimum) {
            return days >= minimum && days <= 365;
        }
    }
}
