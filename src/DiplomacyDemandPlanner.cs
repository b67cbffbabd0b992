using System;
using System.Collections.Generic;
using System.Linq;

namespace StrongholdEuropeDE.Runtime {
    /// <summary>
    /// Turns a demand value into goods: the most needed goods (at most MaximumDemandGoods), each
    /// asked for in proportion to its need at its frozen unit price.
    /// </summary>
    internal static class DiplomacyDemandPlanner {
        /// <summary>
        /// Gold, whose frozen price is always 1, stands in when no good is needed.
        /// </summary>
        private const int GoldGoodId = 15;

        /// <summary>
        /// The demand runs for the demand or ultimatum lifetime from gameDay; callers may set
        /// another deadline and the V2 purpose. With value 300 and needs wood 0.5 at 2 and bread
        /// 0.25 at 5, it asks 100 wood and 20 bread.
        /// </summary>
        internal static GoodsDemand Create(decimal baseValue, IEnumerable<GoodNeed> needs, int gameDay, bool isUltimatum, DiplomacyRules rules) {
            if (rules == null || rules.Validate() != null) throw new InvalidOperationException("diplomacy rules are invalid");
            if (!DiplomacyLogicalClock.IsValidSavedDay(gameDay) || baseValue <= 0m) throw new ArgumentOutOfRangeException("baseValue");
            GoodNeed[] chosen = (needs ?? Enumerable.Empty<GoodNeed>())
                .Where(need => need != null && need.GoodId > 0 && need.UnitValue > 0 && need.RelativeNeed > 0m)
                .GroupBy(need => need.GoodId).Select(group => group.First())
                .OrderByDescending(need => need.RelativeNeed).ThenBy(need => need.GoodId)
                .Take(rules.MaximumDemandGoods).ToArray();
            if (chosen.Length == 0)
                chosen = new[] { new GoodNeed { GoodId = GoldGoodId, RelativeNeed = 1m, UnitValue = 1 } };
            decimal totalNeed = chosen.Sum(need => need.RelativeNeed);
            return new GoodsDemand {
                IssuedDay = gameDay,
                ExpiresDay = checked(gameDay + (isUltimatum ? rules.UltimatumLifetimeDays : rules.DemandLifetimeDays)),
                IsUltimatum = isUltimatum,
                Items = chosen.Select(need => new DemandItem {
                    GoodId = need.GoodId,
                    UnitValue = need.UnitValue,
                    RequiredAmount = (int)Math.Max(1m, Math.Min(rules.TargetMaximum,
                        Math.Ceiling(baseValue * need.RelativeNeed / totalNeed / need.UnitValue)))
                }).ToArray()
            };
        }
    }
}
