using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace StrongholdEuropeDE.Runtime {
    /// <summary>
    /// Valuation and chance arithmetic of the diplomacy model. Everything here is deterministic:
    /// the same inputs give the same result on every machine and every load.
    /// </summary>
    internal static class DiplomacyBalance {
        /// <summary>
        /// The goodwill target of a coalition: base value plus weighted economy and military,
        /// scaled by the margin (a greedier lord asks more), rounded to the step and held within
        /// the bounds. With economy 3000, military 2000 and margin 50 the target is 1050.
        /// </summary>
        internal static int CalculateTarget(long economy, long military, int sendGoodsMargin, DiplomacyRules rules) {
            if (rules == null) throw new ArgumentNullException("rules");
            decimal weighted = rules.TargetBaseValue
                + Math.Max(0L, economy) * (decimal)rules.EconomyWeightBasisPoints / 10000m
                + Math.Max(0L, military) * (decimal)rules.MilitaryWeightBasisPoints / 10000m;
            decimal personality = (rules.PersonalityBaseBasisPoints
                + ClampMargin(sendGoodsMargin) * (decimal)rules.PersonalityMarginBasisPoints) / 10000m;
            decimal rounded = Math.Round(weighted * personality / rules.TargetRoundStep, MidpointRounding.AwayFromZero)
                * rules.TargetRoundStep;
            return (int)Math.Max(rules.TargetMinimum, Math.Min(rules.TargetMaximum, rounded));
        }

        internal static int ClampMargin(int sendGoodsMargin) {
            return Math.Max(0, Math.Min(100, sendGoodsMargin));
        }

        /// <summary>
        /// A gift is worth its amount at the frozen price of the good.
        /// </summary>
        internal static decimal GiftValue(int goodId, int amount, IReadOnlyDictionary<int, int> frozenPrices) {
            int price;
            if (frozenPrices == null || !frozenPrices.TryGetValue(goodId, out price))
                throw new ArgumentOutOfRangeException("goodId");
            return Math.Max(0, amount) * (decimal)price;
        }

        /// <summary>
        /// Chance of a spontaneous alliance offer in tenths of a percent. It falls with the margin
        /// and stays within the minimum and maximum: margin 0 gives 850, margin 100 gives 250.
        /// </summary>
        internal static int OfferChanceTenthsPercent(int margin, DiplomacyRules rules) {
            if (rules == null) throw new ArgumentNullException("rules");
            int chance = rules.OfferBasePercent * 10 - ClampMargin(margin) * rules.OfferMarginTenthsPercent;
            return Math.Max(rules.OfferMinimumPercent * 10, Math.Min(rules.OfferMaximumPercent * 10, chance));
        }

        /// <summary>
        /// A seeded roll: map, key, day and attempt give a fixed value in 0..999, and the roll
        /// succeeds when that value is below the chance in tenths of a percent.
        /// </summary>
        internal static bool OfferRoll(string mapFingerprint, string key, int gameDay, int attempt, int chanceTenths) {
            string material = (mapFingerprint ?? "") + "|" + (key ?? "") + "|"
                + gameDay.ToString(CultureInfo.InvariantCulture) + "|" + attempt.ToString(CultureInfo.InvariantCulture);
            byte[] digest;
            using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
            uint value = BitConverter.ToUInt32(digest, 0);
            return value % 1000u < (uint)Math.Max(0, chanceTenths);
        }

        /// <summary>
        /// The frozen unit price of a good from the game's base sell price, within the range saves
        /// accept (up to 100000). Zero or less means the good has no usable price.
        /// </summary>
        internal static int UnitValueFromBaseSellPrice(int sellPrice) {
            return Math.Min(100000, sellPrice);
        }

        /// <summary>
        /// Value of a unit with neither gold nor equipment cost: its default health over the
        /// divisor, held within the minimum and maximum.
        /// </summary>
        internal static int UnknownUnitValue(int defaultHealth, DiplomacyRules rules) {
            if (rules == null) throw new ArgumentNullException("rules");
            int value = Math.Max(0, defaultHealth) / rules.UnknownUnitHealthDivisor;
            return Math.Max(rules.UnknownUnitValueMinimum, Math.Min(rules.UnknownUnitValueMaximum, value));
        }
    }
}
