/*
 * Drives the Diplomacy V2 state of one coalition relation. That state holds trust, gratitude,
 * respect, grudge and reliability scores kept within 0–100, plus a negotiation stage and an
 * agreement kind, and most changes end with SyncGoodwill folding the scores back into
 * relation.Goodwill. Event methods record gifts, requests, delivered or declined demands, treaty
 * and alliance breaks, hostile acts and observed abandonments. ProcessDay replays elapsed days: it
 * ages momentum and gift memory, expires agreements and, for allies, escalates support demands to
 * an ultimatum. Most methods require an existing V2 state through RequireAdvanced, so Initialize
 * or InitializeFromLegacy must run first, and many finish with AdvanceStage to recompute the
 * stored stage.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace StrongholdEuropeDE.Runtime
{
    // Owns only the separate Diplomacy V2 branch.
    internal static class DiplomacyV2StateMachine
    {
        /// <summary>
        /// At most 21 goods are remembered per relation.
        /// </summary>
        const int MaximumGiftMemories = 21;
        /// <summary>
        /// Gift streaks and remaining gift value fade over 14 days.
        /// </summary>
        const int GiftMemoryDecayDays = 14;
        /// <summary>
        /// Upper bound for the persisted integer counters. ValidateAdvanced rejects a saved state
        /// in which any of the counters it lists exceeds this value.
        /// </summary>
        const int MaximumHistoricalCount = 1000000;
        /// <summary>
        /// Cap for accumulated decimal totals. AddHistoricalValue saturates at this value, and
        /// ValidateAdvanced rejects stored totals, restitution and gift memory values that lie
        /// above it.
        /// </summary>
        static readonly decimal MaximumHistoricalValue = 1000000000m;

        /// <summary>
        /// Builds a fresh V2 state and replaces any existing one. A starting alliance gets fixed
        /// high scores (trust 82, gratitude 62, respect 64, reliability 78), the Allied stage, an
        /// Alliance agreement and a maintenance due day one personality interval ahead. Any other
        /// relation starts from the personality's initial trust, respect and grudge at the Contact
        /// stage. LastStrategicDay is set one day back (never below -1) so that an
        /// UpdateStrategicContext call on the same day is still accepted.
        /// </summary>
        internal static void Initialize(
            RelationState relation,
            int gameDay,
            int target,
            DiplomacyV2PersonalityKind personality,
            int primaryLordId,
            bool startingAlliance)
        {
            // Rejects a null relation, an empty coalition id, an invalid day or a target below 1
            // before any field is written.
            RequireBase(relation, gameDay, target);
            // The stored personality is taken from the catalog profile's Kind rather than copied
            // from the argument.
            DiplomacyV2Personality profile = DiplomacyV2PersonalityCatalog.Get(personality);
            relation.V2 = new DiplomacyV2RelationState
            {
                Personality = profile.Kind,
                PrimaryLordId = primaryLordId,
                Trust = startingAlliance ? 82m : profile.InitialTrust,
                Gratitude = startingAlliance ? 62m : 0m,
                Respect = startingAlliance ? 64m : profile.InitialRespect,
                Grudge = startingAlliance ? 0m : profile.InitialGrudge,
                Stage = startingAlliance ? DiplomacyV2NegotiationStage.Allied : DiplomacyV2NegotiationStage.Contact,
                Agreement = startingAlliance ? DiplomacyV2AgreementKind.Alliance : DiplomacyV2AgreementKind.None,
                LastStrategicDay = Math.Max(-1, gameDay - 1),
                LastInteractionDay = gameDay,
                MaintenanceDueDay = startingAlliance ? checked(gameDay + profile.MaintenanceIntervalDays) : 0,
                LastEvent = startingAlliance ? DiplomacyV2EventKind.AllianceInherited : DiplomacyV2EventKind.None,
                LastEventDay = startingAlliance ? gameDay : -1,
                Reliability = startingAlliance ? 78m : 50m,
                TrustCeiling = 100m,
                AllianceTermsFulfilled = startingAlliance,
                LastPositiveEventDay = startingAlliance ? gameDay : -1
            };
            // Goodwill is recomputed from the new scores; RequireBase has already ensured the
            // target is at least 1, which SyncGoodwill demands.
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// Converts a V1 relation into V2 state. The first coalition member becomes the primary
        /// lord, or 0 when the member list is null or empty. A personality is chosen from that lord
        /// and the coalition's send-goods margin. V1 goodwill is then re-expressed as a percentage
        /// of the coalition target and used to rescale the starting scores and pick an agreement.
        /// </summary>
        internal static void InitializeFromLegacy(
            RelationState relation,
            CoalitionState coalition,
            int gameDay)
        {
            if (coalition == null) throw new ArgumentNullException("coalition");
            int primary = coalition.MemberPlayerIds == null || coalition.MemberPlayerIds.Length == 0
                ? 0
                : coalition.MemberPlayerIds[0];
            DiplomacyV2Personality profile = DiplomacyV2PersonalityCatalog.SelectForLord(primary, coalition.SendGoodsMargin);
            // Goodwill must be read before Initialize, because Initialize ends with SyncGoodwill,
            // which overwrites relation.Goodwill with a value derived from the fresh scores.
            decimal convertedGoodwill = relation.Goodwill;
            Initialize(relation, gameDay, coalition.Target, profile.Kind, primary, relation.Allied);
            DiplomacyV2RelationState state = relation.V2;
            state.ImportedFromV1 = true;
            state.MigrationSourceVersion = 1;
            // The legacy ratio is goodwill as a percentage of target, clamped to 0–100. For
            // example, goodwill 300 against target 500 gives 60, and goodwill above the target
            // counts as 100.
            decimal legacyRatio = coalition.Target <= 0
                ? 0m
                : Clamp100(convertedGoodwill * 100m / coalition.Target);
            // Allied relations keep the fixed alliance values Initialize set; only non-allied
            // relations are rescaled from the legacy ratio.
            if (!relation.Allied)
            {
                // With ratio 60, trust gains 25.2, gratitude becomes 52.8, respect gains 10.8,
                // grudge drops by 4.8 and reliability becomes 66. Each result is clamped to 0–100.
                state.Trust = Clamp100(profile.InitialTrust + legacyRatio * 0.42m);
                state.Gratitude = Clamp100(legacyRatio * 0.88m);
                state.Respect = Clamp100(profile.InitialRespect + legacyRatio * 0.18m);
                state.Grudge = Clamp100(profile.InitialGrudge - legacyRatio * 0.08m);
                state.Reliability = Clamp100(45m + legacyRatio * 0.35m);
                // A pending V1 offer or full goodwill maps to a trade pact with terms met and at
                // least three fulfilled demands. These are the agreement, terms and demand-count
                // conditions of CanFormAlliance. PrepareAllianceReadiness then lifts the scores
                // toward the personality's alliance limits.
                if (relation.PendingOffer || legacyRatio >= 100m)
                {
                    state.Agreement = DiplomacyV2AgreementKind.TradePact;
                    state.AgreementUntilDay = checked(gameDay + profile.TradePactDays);
                    state.FulfilledDemands = Math.Max(state.FulfilledDemands, 3);
                    state.AllianceTermsFulfilled = true;
                    PrepareAllianceReadiness(state);
                }
                else if (relation.Demand != null)
                {
                    // An open V1 demand becomes a trade pact that lasts at least until the demand
                    // expires, and always at least one day. A completed demand also has its terms
                    // marked met and its scores prepared for an alliance.
                    state.Agreement = DiplomacyV2AgreementKind.TradePact;
                    state.AgreementUntilDay = Math.Max(checked(gameDay + 1), relation.Demand.ExpiresDay);
                    state.FulfilledDemands = Math.Max(state.FulfilledDemands, 2);
                    if (relation.Demand.Complete)
                    {
                        state.AllianceTermsFulfilled = true;
                        PrepareAllianceReadiness(state);
                    }
                    // This stage is provisional: AdvanceStage below recomputes it from the
                    // agreement, scores and block days and may replace it.
                    state.Stage = relation.Demand.Complete
                        ? DiplomacyV2NegotiationStage.AllianceReady
                        : DiplomacyV2NegotiationStage.Trusted;
                }
                else if (legacyRatio >= 60m)
                {
                    // A ratio between 60 and 99 with no offer and no demand yields only a truce,
                    // counted as one fulfilled demand.
                    state.Agreement = DiplomacyV2AgreementKind.Truce;
                    state.AgreementUntilDay = checked(gameDay + profile.TruceDays);
                    state.FulfilledDemands = Math.Max(state.FulfilledDemands, 1);
                }
                // Recomputes the stage from the converted values. A relationship block day carried
                // over from V1 can make the stage Blocked.
                AdvanceStage(relation, coalition.Target, gameDay);
            }
            SyncGoodwill(relation, coalition.Target);
        }

        /// <summary>
        /// Switches the personality and primary lord on an existing V2 state without changing any
        /// score. Later weights, thresholds and decay rates then come from the new profile.
        /// Goodwill is recomputed because the relationship weights and the alliance readiness
        /// limits change with the profile.
        /// </summary>
        internal static void RebindPersonality(
            RelationState relation,
            DiplomacyV2PersonalityKind personality,
            int primaryLordId,
            int target)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2PersonalityCatalog.Get(personality); // validates
            state.Personality = personality;
            state.PrimaryLordId = primaryLordId;
            SyncGoodwill(relation, target);
        }


        /// <summary>
        /// Shorter overload for callers without coalition-wide figures. The hostile coalition count
        /// defaults to the shared-enemy count (at least 1), the player alliance count to 0, and the
        /// local economy and military are passed again as the hostile side's figures.
        /// </summary>
        internal static void UpdateStrategicContext(
            RelationState relation,
            int gameDay,
            int target,
            long localEconomy,
            long localMilitary,
            long foreignEconomy,
            long foreignMilitary,
            int commonEnemyCoalitions,
            bool foreignUnderPressure)
        {
            // Because the local and hostile figures are equal, the full overload's mutualStrength
            // evaluates to 100, so dependency always gets its full 30-point strength term. Breadth
            // becomes 1 whenever there is at least one shared enemy.
            UpdateStrategicContext(
                relation,
                gameDay,
                target,
                localEconomy,
                localMilitary,
                foreignEconomy,
                foreignMilitary,
                commonEnemyCoalitions,
                Math.Max(1, commonEnemyCoalitions),
                0,
                localEconomy,
                localMilitary,
                foreignUnderPressure);
        }

        /// <summary>
        /// Blends one strategic reading into the relation and moves respect toward a target derived
        /// from relative power. Capacities weight military at 1.4 and economy at 0.8 and are
        /// floored at 1, so every division is safe. Threat, dependency and coalition value are
        /// smoothed, keeping 65% of the stored value and taking 35% of the new reading.
        /// </summary>
        internal static void UpdateStrategicContext(
            RelationState relation,
            int gameDay,
            int target,
            long localEconomy,
            long localMilitary,
            long foreignEconomy,
            long foreignMilitary,
            int commonEnemyCoalitions,
            int hostileCoalitions,
            int playerAllianceCount,
            long hostileEconomy,
            long hostileMilitary,
            bool foreignUnderPressure)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            // A reading for the same day or an earlier one is ignored, so a second call on one day
            // has no effect.
            if (gameDay <= state.LastStrategicDay) return;

            // Negative inputs count as 0. For example, economy 100 and military 50 give a capacity
            // of 80 + 70 = 150.
            decimal localCapacity = Math.Max(1m, Math.Max(0L, localEconomy) * 0.8m
                + Math.Max(0L, localMilitary) * 1.4m);
            decimal foreignCapacity = Math.Max(1m, Math.Max(0L, foreignEconomy) * 0.8m
                + Math.Max(0L, foreignMilitary) * 1.4m);
            decimal hostileCapacity = Math.Max(1m, Math.Max(0L, hostileEconomy) * 0.8m
                + Math.Max(0L, hostileMilitary) * 1.4m);
            // Local 300 against foreign 200 gives power 1.5, which falls in the 1.4 band and
            // starts the respect target at 74.
            decimal power = localCapacity / foreignCapacity;
            decimal foreignCenter;
            if (power >= 2m) foreignCenter = 86m;
            else if (power >= 1.4m) foreignCenter = 74m;
            else if (power >= 0.85m) foreignCenter = 58m;
            else if (power >= 0.55m) foreignCenter = 43m;
            else foreignCenter = 27m;
            DiplomacyV2Personality profile = Profile(state);
            // Negative counts are treated as 0 both in the calculation and in the stored values
            // below.
            int boundedSharedEnemies = Math.Max(0, commonEnemyCoalitions);
            int boundedHostileCoalitions = Math.Max(0, hostileCoalitions);
            int boundedAlliances = Math.Max(0, playerAllianceCount);
            // Each shared enemy coalition adds 2 to the respect target, counting at most five
            // coalitions.
            foreignCenter += Math.Min(5, boundedSharedEnemies) * 2m;
            // Leverage is the capacity difference as a percentage of the capacity sum, from -100
            // to 100. With capacities 300 and 200 it is 100 × 100 / 500 = 20.
            decimal leverage = Clamp((localCapacity - foreignCapacity) * 100m
                / (localCapacity + foreignCapacity), -100m, 100m);
            // Threat starts at 45, moves 0.42 per leverage point, adds 0.3 per breach point and
            // adds 12 if a hostile act happened within the last 14 days. With leverage 20 and no
            // breaches or recent hostility it is 53.4.
            decimal threat = Clamp100(45m + leverage * 0.42m
                + state.BreachPoints * 0.30m
                + (state.LastHostileActDay >= 0 && gameDay - state.LastHostileActDay <= 14 ? 12m : 0m));
            // Breadth is the share of hostile coalitions that are shared enemies. It is capped at
            // 1 and is 0 when there are no hostile coalitions.
            decimal breadth = boundedHostileCoalitions <= 0
                ? 0m
                : Math.Min(1m, (decimal)boundedSharedEnemies / boundedHostileCoalitions);
            decimal mutualStrength = Clamp100(localCapacity * 100m / Math.Max(1m, hostileCapacity));
            // Dependency combines breadth (up to 45 points), local strength against the hostile
            // side (up to 30 points) and 25 points when the foreign side is under pressure.
            decimal dependency = Clamp100(breadth * 45m + mutualStrength * 0.30m
                + (foreignUnderPressure ? 25m : 0m));
            // Partner value is the foreign side's strength against the hostile side plus up to 20
            // points for breadth.
            decimal partnerValue = Clamp100(foreignCapacity * 100m / Math.Max(1m, hostileCapacity)
                + breadth * 20m);
            // Exponential smoothing: starting from 0, a single reading of 60 moves the stored
            // value only to 21, so several days of similar readings are needed for it to settle.
            state.StrategicThreat = Clamp100(state.StrategicThreat * 0.65m + threat * 0.35m);
            state.StrategicDependency = Clamp100(state.StrategicDependency * 0.65m + dependency * 0.35m);
            state.CoalitionValue = Clamp100(state.CoalitionValue * 0.65m + partnerValue * 0.35m);
            // These counts are stored as bounded raw values, not smoothed. ValidateAdvanced
            // requires them to stay non-negative.
            state.CommonEnemyCoalitions = boundedSharedEnemies;
            state.HostileCoalitions = boundedHostileCoalitions;
            state.PlayerAllianceCount = boundedAlliances;

            // Dependency 50 with a personality weight of 100 adds 5 to the respect target.
            foreignCenter += state.StrategicDependency * profile.DependencyWeightPercent / 1000m;
            // Only positive leverage adds to the target. Leverage 20 with weight 70 adds exactly
            // 1.
            foreignCenter += Math.Max(0m, leverage) * profile.ThreatWeightPercent / 1400m;
            // Wary lords lower the target by 2 for each player alliance beyond the first.
            // Opportunistic lords raise it by a twelfth of dependency. Other personalities get
            // neither adjustment.
            if (profile.Kind == DiplomacyV2PersonalityKind.Wary)
                foreignCenter -= Math.Max(0, boundedAlliances - 1) * 2m;
            else if (profile.Kind == DiplomacyV2PersonalityKind.Opportunistic)
                foreignCenter += state.StrategicDependency / 12m;

            decimal oldRespect = state.Respect;
            // Respect moves 30% of the way toward the clamped target. From 50 with target 74 it
            // becomes 57.2.
            state.Respect = Clamp100(state.Respect * 0.7m + Clamp100(foreignCenter) * 0.30m);
            state.StrategicLeverage = leverage;
            state.LastStrategicDay = gameDay;
            // A move of 8 or more records a reassessment event, but only if no event has been
            // recorded yet on this day, so it never replaces a same-day event.
            if (Math.Abs(state.Respect - oldRespect) >= 8m && state.LastEventDay < gameDay)
            {
                state.LastEvent = DiplomacyV2EventKind.StrategicReassessment;
                state.LastEventDay = gameDay;
            }
            AdvanceStage(relation, target, gameDay);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// Credits one gift of a sendable good and returns the credited value, whether an alliance
        /// offer was rolled, and whether the stage or agreement changed. The raw value passes a
        /// soft cap and then multipliers for personality, repetition, need, category, open demand,
        /// trade pact, saturation and variety. The result is bounded to between 0.01 and 1.5
        /// targets and drives the score changes, gift memory and, for allies, maintenance credit.
        /// The offer roll runs only after the stage and goodwill are refreshed, so CanFormAlliance
        /// sees the post-gift state.
        /// </summary>
        internal static DiplomacyV2GiftResult RecordGiftDetailed(
            RelationState relation,
            int gameDay,
            int goodId,
            decimal giftValue,
            int target,
            int margin,
            string mapFingerprint,
            IEnumerable<GoodNeed> needs,
            bool allianceAvailable,
            DiplomacyRules rules)
        {
            RequireRules(rules);
            RequireBase(relation, gameDay, target);
            // Goods outside the sendable set and non-positive values are both rejected with an
            // exception that names giftValue.
            if (!IsSendableGiftGood(goodId) || giftValue <= 0m) throw new ArgumentOutOfRangeException("giftValue");
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2Personality profile = Profile(state);
            // Null needs count as none. Entries with a non-positive good id or need are dropped so
            // they cannot set the hottest need.
            GoodNeed[] observedNeeds = (needs ?? Enumerable.Empty<GoodNeed>())
                .Where(need => need != null && need.GoodId > 0 && need.RelativeNeed > 0m).ToArray();

            // Fetches or creates this good's memory. When 21 memories are already held, the memory
            // with the oldest last gift day is evicted first.
            DiplomacyV2GiftMemory memory = GiftMemory(state, goodId);
            // A memory with no recorded gift day (a negative day) gets a gap of 15, just past the
            // 14-day decay window. It therefore starts with no retained streak and no remaining
            // value.
            int memoryGap = memory.LastGiftDay < 0 ? 15 : Math.Max(0, gameDay - memory.LastGiftDay);
            // Each full three days of gap removes one step from the streak, and a gap over 14 days
            // resets it. A streak of 4 after a 7-day gap keeps 2, and this gift makes it 3.
            int retainedStreak = memoryGap > GiftMemoryDecayDays
                ? 0 : Math.Max(0, memory.ConsecutiveCount - memoryGap / 3);
            memory.ConsecutiveCount = checked(retainedStreak + 1);
            state.RepeatedGiftCount = memory.ConsecutiveCount;
            // Same good as the previous gift within 14 days. This only feeds the variety streak
            // reset below.
            bool immediateRepeat = state.LastGiftGoodId == goodId
                && relation.LastGiftDay >= 0 && gameDay - relation.LastGiftDay <= GiftMemoryDecayDays;
            // Each repeat beyond the first removes 13 percent, down to the personality floor. A
            // third consecutive gift gets 74 unless the floor is higher.
            int repeatedMultiplier = Math.Max(profile.RepeatedGiftFloorPercent,
                100 - Math.Max(0, memory.ConsecutiveCount - 1) * 13);
            DiplomacyV2GoodCategory category = GoodCategory(goodId);
            // Variety needs a previous gift from a different category within 14 days.
            bool wellVaried = state.LastGiftGoodId > 0
                && category != state.LastGiftCategory
                && relation.LastGiftDay >= 0
                && gameDay - relation.LastGiftDay <= GiftMemoryDecayDays;
            // A varied gift raises the streak up to 5, an immediate repeat resets it to 0, and any
            // other gift lowers it by one.
            state.VariedGiftStreak = wellVaried
                ? Math.Min(5, state.VariedGiftStreak + 1)
                : immediateRepeat ? 0 : Math.Max(0, state.VariedGiftStreak - 1);
            // The updated streak is used. The bonus is 5 plus 2 per streak step, at most 12, so a
            // streak of 2 gives 109.
            int varietyMultiplier = 100 + (wellVaried ? Math.Min(12, 5 + state.VariedGiftStreak * 2) : 0);
            decimal hottest = observedNeeds.Length == 0 ? 0m
                : observedNeeds.Max(need => need.RelativeNeed);
            GoodNeed observedNeed = observedNeeds.FirstOrDefault(need => need.GoodId == goodId);
            decimal categoryNeed = observedNeeds.Where(need => GoodCategory(need.GoodId) == category)
                .Sum(need => need.RelativeNeed);
            // A directly needed good scores 105 plus up to 55, scaled against the hottest need and
            // rounded half away from zero. Need 3 with a hottest need of 6 gives 105 + 28 = 133,
            // because 27.5 rounds up. A good that only shares a category with some need gets 88,
            // and an unneeded good gets 70.
            int needMultiplier = observedNeed != null && hottest > 0m
                ? 105 + decimal.ToInt32(decimal.Round(Math.Min(55m,
                    observedNeed.RelativeNeed * 55m / hottest), 0, MidpointRounding.AwayFromZero))
                : categoryNeed > 0m ? 88 : 70;
            // Only the good id of each demand item is compared. Any open demand listing this good
            // raises the gift by 25 percent and doubles the reliability gain below.
            bool demanded = relation.Demand != null && relation.Demand.Items != null
                && relation.Demand.Items.Any(item => item != null && item.GoodId == goodId);
            int demandFulfillmentMultiplier = demanded ? 125 : 100;
            // A trade pact still running after today adds 12 percent.
            int agreementMultiplier = state.Agreement == DiplomacyV2AgreementKind.TradePact
                && state.AgreementUntilDay > gameDay ? 112 : 100;

            // Remaining value fades linearly over 14 days: 140 sent 7 days ago leaves 70.
            decimal remaining = memoryGap > GiftMemoryDecayDays ? 0m
                : memory.RecentRawValue * (GiftMemoryDecayDays - memoryGap)
                / GiftMemoryDecayDays;
            // Saturation loses 30 points per full target of remaining value and stays within
            // 58–100. Remaining 70 with target 500 gives 100 - 4.2 = 95.8, which rounds to 96.
            int saturationPercent = decimal.ToInt32(decimal.Round(Clamp(100m - remaining * 30m / target,
                58m, 100m), 0, MidpointRounding.AwayFromZero));
            // Value above a quarter of the target counts at 55 percent. With target 500 the cap is
            // 125, so a 225 gift counts as 125 + 55 = 180.
            decimal cap = target * 0.25m;
            decimal cappedValue = giftValue <= cap ? giftValue : cap + (giftValue - cap) * 0.55m;
            // The factors are applied in sequence as exact decimal fractions. For example, 180
            // with 10000 basis points and only the unneeded-good factor of 70 credits 126.
            decimal creditedGift = cappedValue
                * profile.GiftBasisPoints / 10000m
                * repeatedMultiplier / 100m
                * needMultiplier / 100m
                * CategoryGiftPercent(profile, category) / 100m
                * demandFulfillmentMultiplier / 100m
                * agreementMultiplier / 100m;
            // Saturation and variety are applied to that product. Continuing the example, 126 ×
            // 0.96 × 1.09 is about 131.85.
            creditedGift = creditedGift * saturationPercent / 100m * varietyMultiplier / 100m;
            // The 0.01 floor keeps every credited gift positive, which AddHistoricalValue
            // requires. The ceiling is one and a half targets.
            creditedGift = Math.Max(0.01m, Math.Min(target * 1.5m, creditedGift));
            // Gift ratio is the credited value as a percentage of target. 131.85 against 500 gives
            // about 26.4.
            decimal giftRatio = creditedGift * 100m / target;

            // Each score change has a per-gift cap: gratitude 36, trust 10 plus up to 1 for
            // variety, respect 5, grudge relief 10 and reliability 4.
            state.Gratitude = Clamp100(state.Gratitude
                + Math.Min(36m, giftRatio * profile.GratitudeResponsePercent / 100m));
            state.Trust = ClampToTrustCeiling(state, state.Trust
                + Math.Min(10m, giftRatio * 0.20m * profile.TrustResponsePercent / 100m)
                + (wellVaried ? Math.Min(1m, giftRatio * 0.05m) : 0m));
            state.Respect = Clamp100(state.Respect
                + Math.Min(5m, giftRatio * 0.10m * profile.RespectResponsePercent / 100m));
            // Grudge relief never takes grudge below the permanent floor set by past breaches.
            state.Grudge = RelieveGrudge(state,
                Math.Min(10m, giftRatio * 0.16m * profile.GrudgeReliefPercent / 100m));
            state.Reliability = Clamp100(state.Reliability
                + Math.Min(4m, giftRatio * (demanded ? 0.12m : 0.06m)));
            state.LastGiftGoodId = goodId;
            state.LastGiftCategory = category;
            state.LastInteractionDay = gameDay;
            state.LastCreditedGiftValue = creditedGift;
            state.LifetimeCreditedGiftValue = AddHistoricalValue(
                state.LifetimeCreditedGiftValue, creditedGift);
            // Positive momentum rises by up to 18 and negative momentum falls by up to 8 per gift.
            // MarkPositive below adds 2 more positive momentum.
            state.PositiveMomentum = Clamp100(state.PositiveMomentum
                + Math.Min(18m, giftRatio * 0.35m));
            state.NegativeMomentum = Clamp100(state.NegativeMomentum
                - Math.Min(8m, giftRatio * 0.18m));
            MarkPositive(state, DiplomacyV2EventKind.GiftReceived, gameDay);

            // LastGiftDay, together with the last good and category stored above, drives the next
            // gift's repeat and variety checks. The gift counter feeds the offer threshold below.
            relation.LastGiftDay = gameDay;
            relation.GiftValueSinceOfferAttempt = AddHistoricalValue(
                relation.GiftValueSinceOfferAttempt, creditedGift);
            // A gift clears the count of pressed requests that RequestAlliance penalises.
            state.NegotiationRequestsWithoutGift = 0;
            memory.LastGiftDay = gameDay;
            // Recent raw value keeps the faded remainder plus the uncapped gift value, so
            // saturation follows what was actually sent rather than what was credited.
            memory.RecentRawValue = AddHistoricalValue(remaining, giftValue);
            memory.LifetimeCreditedValue = AddHistoricalValue(
                memory.LifetimeCreditedValue, creditedGift);
            // For allies the gift counts as support. It builds maintenance credit only while no
            // support or ultimatum demand is open, so a gift made toward such a demand is not also
            // banked.
            if (relation.Allied)
            {
                state.SupportValueSinceMaintenance = AddHistoricalValue(
                    state.SupportValueSinceMaintenance, creditedGift);
                state.LastSupportDay = gameDay;
                bool fulfillsDemand = relation.Demand != null
                    && (relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Support
                        || relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum);
                if (!fulfillsDemand)
                    state.MaintenanceCredit = AddHistoricalValue(state.MaintenanceCredit, creditedGift);
            }

            // The old stage and agreement are captured so the result can report changes made by
            // AdvanceStage.
            DiplomacyV2NegotiationStage oldStage = state.Stage;
            DiplomacyV2AgreementKind oldAgreement = state.Agreement;
            AdvanceStage(relation, target, gameDay);
            SyncGoodwill(relation, target);

            bool offer = false;
            // A spontaneous offer is considered only when offers are available, the relation is
            // not allied, no demand or offer of either kind is pending, CanFormAlliance holds, the
            // offer block has passed and no attempt was made today.
            if (allianceAvailable && relation.Demand == null && !relation.Allied
                && !relation.PendingOffer && !DiplomacyV2Submission.HasOffer(state) && CanFormAlliance(relation, target)
                && gameDay >= relation.SpontaneousOfferBlockedUntilDay
                && relation.LastOfferAttemptDay != gameDay)
            {
                decimal requiredAdditionalGift = target * rules.OfferAdditionalGiftPercent / 100m;
                // The first attempt needs no further gifts. Later attempts need credited gifts
                // worth the rules' percentage of target since the last attempt; for example, 20
                // percent of 500 requires 100.
                if (relation.OfferAttemptCounter == 0
                    || relation.GiftValueSinceOfferAttempt >= requiredAdditionalGift)
                {
                    relation.LastOfferAttemptDay = gameDay;
                    // The attempt number before the increment is passed to the roll together with
                    // the map fingerprint, coalition id and day.
                    int attempt = relation.OfferAttemptCounter++;
                    relation.GiftValueSinceOfferAttempt = 0m;
                    // Base chance, in tenths of a percent, comes from the margin through the
                    // shared balance rules.
                    int chanceTenths = DiplomacyBalance.OfferChanceTenthsPercent(margin, rules);
                    chanceTenths += profile.OfferChanceAdjustmentTenthsPercent;
                    // After the personality adjustment the chance is held between 5 and 95
                    // percent.
                    chanceTenths = Math.Max(50, Math.Min(950, chanceTenths));
                    offer = DiplomacyBalance.OfferRoll(mapFingerprint, relation.CoalitionId, gameDay,
                        attempt, chanceTenths);
                }
            }

            return new DiplomacyV2GiftResult
            {
                CreditedValue = creditedGift,
                OfferAlliance = offer,
                StageChanged = oldStage != state.Stage,
                AgreementChanged = oldAgreement != state.Agreement
            };
        }

        /// <summary>
        /// Gold shortcut: treats the value as a gift of the tribute gold good with no observed
        /// needs and offers allowed, and returns only whether an offer was rolled.
        /// </summary>
        internal static bool RecordGift(
            RelationState relation,
            int gameDay,
            decimal giftValue,
            int target,
            int margin,
            string mapFingerprint,
            DiplomacyRules rules)
        {
            return RecordGiftDetailed(relation, gameDay, DiplomacyV2Tribute.GoldGoodId, giftValue, target, margin,
                mapFingerprint, null, true, rules).OfferAlliance;
        }

        /// <summary>
        /// Minimal gift path: adds the raw value to Goodwill and the offer gift counter and gives
        /// one point of gratitude. It applies no multipliers, writes no gift memory, does not
        /// advance the stage and rolls no offer. The next SyncGoodwill call recomputes Goodwill
        /// from the scores and so replaces this addition.
        /// </summary>
        internal static void RecordGiftWithoutOffer(RelationState relation, int gameDay, decimal giftValue)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (giftValue <= 0m) throw new ArgumentOutOfRangeException("giftValue");
            relation.Goodwill = AddHistoricalValue(relation.Goodwill, giftValue);
            relation.LastGiftDay = gameDay;
            relation.GiftValueSinceOfferAttempt = AddHistoricalValue(
                relation.GiftValueSinceOfferAttempt, giftValue);
            state.Gratitude = Clamp100(state.Gratitude + 1m);
            state.LastInteractionDay = gameDay;
            state.LastEvent = DiplomacyV2EventKind.GiftReceived;
            state.LastEventDay = gameDay;
        }

        /// <summary>
        /// Handles a player's request to negotiate, and the order of checks matters. Locks come
        /// first, then an open demand, which is returned again or punished once expired, and then
        /// the patience window. Next come alliance readiness and a closed-door check. Last, a new
        /// goods demand is issued whose purpose follows the agreement ladder: restitution if owed,
        /// courtship with no agreement, trade proof under a truce, alliance terms under a trade
        /// pact.
        /// </summary>
        internal static DiplomacyRequestResult RequestAlliance(
            RelationState relation, int gameDay, int target, bool hostileCoalitionWouldRemain,
            IEnumerable<GoodNeed> needs, DiplomacyRules rules)
        {
            RequireRules(rules);
            RequireBase(relation, gameDay, target);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (relation.Allied) throw new InvalidOperationException("an allied relation cannot request another alliance");
            // A blocked relation or any pending offer returns Locked without counting as a
            // request.
            if (gameDay < relation.RelationshipBlockedUntilDay || relation.PendingOffer || DiplomacyV2Submission.HasOffer(state))
                return Result(DiplomacyRequestOutcome.Locked);
            DiplomacyV2Personality profile = Profile(state);
            if (relation.Demand != null)
            {
                // An open demand is returned again until it expires, a delivered one until it is
                // resolved. Once expired it counts as missed and blocks further requests.
                if (gameDay < relation.Demand.ExpiresDay || relation.Demand.Complete)
                    return new DiplomacyRequestResult { Outcome = DiplomacyRequestOutcome.DemandIssued, Demand = relation.Demand };
                // The miss is penalised once here. Clearing the demand and blocking negotiation
                // keep the same expired demand from being counted again.
                MissDemand(relation, gameDay, target);
                relation.Demand = null;
                BlockNegotiationAfterMiss(relation, state, gameDay);
                AdvanceStage(relation, target, gameDay);
                SyncGoodwill(relation, target);
                return Result(DiplomacyRequestOutcome.Locked);
            }
            // Asking again within the personality's patience window counts as pressing. The second
            // press without a gift or a fresh request in between costs trust, grudge and
            // reliability, and locks the relation for another patience period.
            if (state.LastNegotiationRequestDay >= 0
                && gameDay - state.LastNegotiationRequestDay < profile.RequestPatienceDays)
            {
                state.NegotiationRequestsWithoutGift = checked(state.NegotiationRequestsWithoutGift + 1);
                if (state.NegotiationRequestsWithoutGift >= 2)
                {
                    state.FailedNegotiations = checked(state.FailedNegotiations + 1);
                    state.Trust = ClampToTrustCeiling(state, state.Trust - 2m);
                    state.Grudge = Clamp100(state.Grudge + 3m);
                    state.Reliability = Clamp100(state.Reliability - 2m);
                    relation.RelationshipBlockedUntilDay = Math.Max(
                        relation.RelationshipBlockedUntilDay, checked(gameDay + profile.RequestPatienceDays));
                    MarkNegative(state, DiplomacyV2EventKind.NegotiationPressed, gameDay, 5m);
                    SyncGoodwill(relation, target);
                }
                return Result(DiplomacyRequestOutcome.Locked);
            }
            // A request outside the window resets the pressing count and starts a new patience
            // window from today.
            state.NegotiationRequestsWithoutGift = 0;
            state.LastNegotiationRequestDay = gameDay;
            state.LastInteractionDay = gameDay;
            // The stage is refreshed here so the Blocked test below sees current block days and
            // agreements.
            AdvanceStage(relation, target, gameDay);
            // When ready, the outcome is AllianceReady only if a hostile coalition would remain
            // after the alliance; otherwise it is AllianceBlocked.
            if (CanFormAlliance(relation, target))
                return Result(hostileCoalitionWouldRemain
                    ? DiplomacyRequestOutcome.AllianceReady
                    : DiplomacyRequestOutcome.AllianceBlocked);
            decimal relationship = RelationshipScore(state);
            // A relationship below 22 or a Blocked stage rejects the request unless restitution is
            // owed. Owed restitution always leads to a restitution demand instead.
            bool closed = state.RestitutionOutstandingValue <= 0m
                && (state.Stage == DiplomacyV2NegotiationStage.Blocked || relationship < 22m);
            if (closed)
            {
                state.Grudge = Clamp100(state.Grudge + 1m);
                state.FailedNegotiations = checked(state.FailedNegotiations + 1);
                state.Reliability = Clamp100(state.Reliability - 1m);
                MarkNegative(state, DiplomacyV2EventKind.NegotiationPressed, gameDay, 2m);
                SyncGoodwill(relation, target);
                return Result(DiplomacyRequestOutcome.Rejected);
            }
            DiplomacyV2DemandPurpose purpose;
            int baseDemand;
            // Restitution sizes its demand from the outstanding value, so baseDemand is not used
            // for it.
            if (state.RestitutionOutstandingValue > 0m)
            {
                purpose = DiplomacyV2DemandPurpose.Restitution;
                baseDemand = 0;
            }
            else if (state.Agreement == DiplomacyV2AgreementKind.None)
            {
                purpose = DiplomacyV2DemandPurpose.Courtship;
                baseDemand = profile.CourtshipDemandPercent;
            }
            else if (state.Agreement == DiplomacyV2AgreementKind.Truce)
            {
                purpose = DiplomacyV2DemandPurpose.TradeProof;
                baseDemand = profile.TradeDemandPercent;
            }
            else
            {
                // With terms already met, the same outcome pair as alliance readiness is returned
                // and no new demand is issued, even though CanFormAlliance failed above.
                if (state.AllianceTermsFulfilled)
                    return Result(hostileCoalitionWouldRemain
                        ? DiplomacyRequestOutcome.AllianceReady
                        : DiplomacyRequestOutcome.AllianceBlocked);
                purpose = DiplomacyV2DemandPurpose.AllianceTerms;
                baseDemand = profile.AllianceDemandPercent;
            }
            // Positive leverage and dependency lower the demand and threat raises it; the factor
            // is clamped to 0.72–1.35. Leverage 30 with no dependency or threat gives 0.95.
            decimal strategic = 1m
                - state.StrategicLeverage / 600m
                - state.StrategicDependency * profile.DependencyWeightPercent / 120000m
                + state.StrategicThreat * profile.ThreatWeightPercent / 160000m;
            strategic = Clamp(strategic, 0.72m, 1.35m);
            // Reliability 55 is neutral, and each point below it adds 1/240. Reliability 31 gives
            // 1.1; the factor stays within 0.84–1.28.
            decimal reliabilityFactor = Clamp(1m + (55m - state.Reliability) / 240m, 0.84m, 1.28m);
            // Restitution asks for the outstanding value, bounded to 12–75 percent of target.
            // Other purposes scale target by the personality percentage and basis points and the
            // strategic, reliability and history factors, with a minimum of 1. Target 500, base
            // 20, 10000 basis points and factors 0.95, 1.1 and 1.0 give 104.5.
            GoodsDemand baseline = DiplomacyDemandPlanner.Create(
                purpose == DiplomacyV2DemandPurpose.Restitution
                    ? Math.Max(target * 0.12m, Math.Min(target * 0.75m, state.RestitutionOutstandingValue))
                    : Math.Max(1m, target * baseDemand / 100m * profile.DemandBasisPoints / 10000m
                        * strategic * reliabilityFactor * HistoryDemandFactor(state)), needs, gameDay, false, rules);
            // The planner's expiry is replaced by the personality deadline. Urgency 2 marks
            // alliance terms and restitution, and urgency 1 the other purposes.
            baseline.ExpiresDay = checked(gameDay + profile.NegotiationDeadlineDays);
            baseline.V2Purpose = purpose;
            baseline.V2Urgency = purpose == DiplomacyV2DemandPurpose.AllianceTerms
                || purpose == DiplomacyV2DemandPurpose.Restitution ? 2 : 1;
            relation.Demand = baseline;
            state.LastEvent = purpose == DiplomacyV2DemandPurpose.Restitution
                ? DiplomacyV2EventKind.RestitutionRequested
                : DiplomacyV2EventKind.DemandIssued;
            state.LastEventDay = gameDay;
            return new DiplomacyRequestResult { Outcome = DiplomacyRequestOutcome.DemandIssued, Demand = baseline };
        }

        /// <summary>
        /// Rewards a fully delivered demand and moves the relation on. Allied demands reset
        /// maintenance. Restitution halves breach points, not below the permanent floor, and
        /// reopens contact. Courtship forms a truce, trade proof forms a trade pact, and alliance
        /// terms keep a trade pact with terms met. A purpose of None is read as Ultimatum for
        /// allies and AllianceTerms for other relations.
        /// </summary>
        internal static DiplomacyV2DemandResolution ResolveCompletedDemand(
            RelationState relation,
            int gameDay,
            int target,
            DiplomacyRules rules)
        {
            RequireRules(rules);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            GoodsDemand completed = relation.Demand;
            if (completed == null || !completed.Complete)
                throw new InvalidOperationException("only a complete diplomacy demand can be resolved");
            DiplomacyV2DemandPurpose purpose = completed.V2Purpose;
            if (purpose == DiplomacyV2DemandPurpose.None) purpose = relation.Allied
                ? DiplomacyV2DemandPurpose.Ultimatum : DiplomacyV2DemandPurpose.AllianceTerms;
            // The demand is cleared before branching, so every outcome leaves the relation without
            // an open demand.
            relation.Demand = null;
            state.FulfilledDemands = checked(state.FulfilledDemands + 1);
            state.ConsecutiveMissedDemands = 0;
            state.LastInteractionDay = gameDay;
            // Shared reward for every purpose: reliability +9, trust +11 up to the ceiling,
            // gratitude +7 and grudge -8 down to its floor.
            state.Reliability = Clamp100(state.Reliability + 9m);
            state.Trust = ClampToTrustCeiling(state, state.Trust + 11m);
            state.Gratitude = Clamp100(state.Gratitude + 7m);
            state.Grudge = RelieveGrudge(state, 8m);
            MarkPositive(state, DiplomacyV2EventKind.DemandFulfilled, gameDay);
            if (relation.Allied)
            {
                bool ultimatum = purpose == DiplomacyV2DemandPurpose.Ultimatum;
                state.MaintenanceWarningLevel = 0;
                // An active vassal keeps no maintenance schedule (due day 0); other allies restart
                // the interval from today.
                state.MaintenanceDueDay = DiplomacyV2Vassalage.IsActive(state)
                    ? 0 : checked(gameDay + MaintenanceInterval(state));
                state.Trust = ClampToTrustCeiling(state, state.Trust + (ultimatum ? 3m : 6m));
                state.Grudge = RelieveGrudge(state, ultimatum ? 8m : 4m);
                // A met ultimatum lowers the support streak by one; regular support raises it, up
                // to 20.
                state.FulfilledSupportStreak = ultimatum ? Math.Max(0, state.FulfilledSupportStreak - 1)
                    : Math.Min(20, state.FulfilledSupportStreak + 1);
                state.SupportValueSinceMaintenance = 0m;
                state.MaintenanceCredit = 0m;
                // Allied outcomes reassert the Allied stage and Alliance agreement, which clears
                // an Ultimatum stage.
                state.Stage = DiplomacyV2NegotiationStage.Allied;
                state.Agreement = DiplomacyV2AgreementKind.Alliance;
                SyncGoodwill(relation, target);
                return ultimatum ? DiplomacyV2DemandResolution.UltimatumFulfilled
                    : DiplomacyV2DemandResolution.SupportFulfilled;
            }
            if (purpose == DiplomacyV2DemandPurpose.Restitution)
            {
                state.RestitutionOutstandingValue = 0m;
                // Restitution clears the terms flag, so the agreement ladder must be climbed
                // again.
                state.AllianceTermsFulfilled = false;
                // 40 breach points with a floor of 10 fall to 20, after which the trust ceiling is
                // recomputed as 100 - 20 × 0.52 = 89.6.
                state.BreachPoints = Math.Max(PermanentBreachFloor(state), state.BreachPoints / 2);
                RefreshTrustCeiling(state);
                state.Trust = ClampToTrustCeiling(state, state.Trust + 8m);
                state.Gratitude = Clamp100(state.Gratitude + 5m);
                // Grudge drops by 18 but not below the permanent floor.
                state.Grudge = Clamp100(Math.Max(PermanentGrudgeFloor(state), state.Grudge - 18m));
                state.Stage = DiplomacyV2NegotiationStage.Contact;
                MarkPositive(state, DiplomacyV2EventKind.RestitutionAccepted, gameDay);
                SyncGoodwill(relation, target);
                return DiplomacyV2DemandResolution.RestitutionAccepted;
            }
            if (purpose == DiplomacyV2DemandPurpose.Courtship)
            {
                state.Agreement = DiplomacyV2AgreementKind.Truce;
                // Truce and trade pact outcomes set the stage directly without AdvanceStage. Their
                // LastEvent replaces the DemandFulfilled event recorded above.
                state.AgreementUntilDay = checked(gameDay + Profile(state).TruceDays);
                state.Stage = DiplomacyV2NegotiationStage.Negotiating;
                state.LastEvent = DiplomacyV2EventKind.TruceFormed;
                SyncGoodwill(relation, target);
                return DiplomacyV2DemandResolution.TruceFormed;
            }
            if (purpose == DiplomacyV2DemandPurpose.TradeProof)
            {
                state.Agreement = DiplomacyV2AgreementKind.TradePact;
                state.AgreementUntilDay = checked(gameDay + Profile(state).TradePactDays);
                state.Stage = DiplomacyV2NegotiationStage.Trusted;
                state.LastEvent = DiplomacyV2EventKind.TradePactFormed;
                SyncGoodwill(relation, target);
                return DiplomacyV2DemandResolution.TradePactFormed;
            }
            // AllianceTerms: the term demand itself lasts one day; exact trade proof remains required.
            state.Agreement = DiplomacyV2AgreementKind.TradePact;
            // An existing pact that ends later keeps its end day; otherwise the pact runs for one
            // day.
            state.AgreementUntilDay = Math.Max(state.AgreementUntilDay, checked(gameDay + 1));
            state.AllianceTermsFulfilled = true;
            PrepareAllianceReadiness(state);
            AdvanceStage(relation, target, gameDay);
            SyncGoodwill(relation, target);
            // AllianceReady is returned when the raised scores already satisfy CanFormAlliance;
            // otherwise only the terms are recorded.
            return CanFormAlliance(relation, target)
                ? DiplomacyV2DemandResolution.AllianceReady
                : DiplomacyV2DemandResolution.AllianceTermsAccepted;
        }

        /// <summary>
        /// Resolves the open demand on the last processed day (0 before any) and reports whether it
        /// was an ultimatum. The purpose is read first because resolution clears relation.Demand.
        /// </summary>
        internal static bool CompleteDemand(RelationState relation, int target, DiplomacyRules rules)
        {
            DiplomacyV2DemandPurpose purpose = relation.Demand == null
                ? DiplomacyV2DemandPurpose.None : relation.Demand.V2Purpose;
            DiplomacyV2DemandResolution resolution = ResolveCompletedDemand(relation,
                Math.Max(0, relation.LastProcessedDay), target, rules);
            return purpose == DiplomacyV2DemandPurpose.Ultimatum
                || resolution == DiplomacyV2DemandResolution.UltimatumFulfilled;
        }

        /// <summary>
        /// Runs the base alliance bookkeeping and then raises the V2 scores to alliance minimums,
        /// which are higher for a starting alliance. Scores are only raised, except grudge, which
        /// is only cut toward 12 and never below its floor. Maintenance starts one interval after
        /// today, replacing any due day set at initialization.
        /// </summary>
        internal static void BeginAlliance(RelationState relation, int gameDay, bool startingAlliance, DiplomacyRules rules)
        {
            DiplomacyStateMachine.BeginAlliance(relation, gameDay, startingAlliance, rules);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            Profile(state);
            state.Trust = ClampToTrustCeiling(state, Math.Max(state.Trust, startingAlliance ? 82m : 68m));
            state.Gratitude = Math.Max(state.Gratitude, startingAlliance ? 62m : 50m);
            state.Respect = Math.Max(state.Respect, 50m);
            state.Grudge = Math.Max(PermanentGrudgeFloor(state), Math.Min(state.Grudge, 12m));
            state.Reliability = Math.Max(state.Reliability, startingAlliance ? 78m : 68m);
            state.AllianceTermsFulfilled = true;
            state.Stage = DiplomacyV2NegotiationStage.Allied;
            state.Agreement = DiplomacyV2AgreementKind.Alliance;
            state.AgreementUntilDay = 0;
            state.MaintenanceWarningLevel = 0;
            state.MaintenanceDueDay = checked(gameDay + MaintenanceInterval(state));
            state.MaintenanceCredit = 0m;
            state.SupportValueSinceMaintenance = 0m;
            state.LastInteractionDay = gameDay;
            MarkPositive(state, DiplomacyV2EventKind.AllianceFormed, gameDay);
        }


        /// <summary>
        /// Ends vassalage without a release and clears tribute. Every alliance or treaty break and
        /// every inactive day go through here.
        /// </summary>
        static void EndBoundObligations(DiplomacyV2RelationState state)
        {
            DiplomacyV2Vassalage.ClearWithoutRelease(state);
            DiplomacyV2Tribute.Clear(state);
        }

        /// <summary>
        /// Ends an alliance with penalties graded by breach kind: the player's own abandonment is
        /// heaviest, vassal rebellion comes next and any other kind is lightest. The grudge gain is
        /// scaled by personality sensitivity; 72% of it lands on grudge and its ceiling is added to
        /// breach points, which in turn lower the trust ceiling. Restitution owed also scales with
        /// sensitivity, and new requests and offers are blocked for 90 days after an abandonment
        /// and 45 otherwise.
        /// </summary>
        internal static void BreakAlliance(RelationState relation, int gameDay, int target, DiplomacyV2BreachKind breachKind, DiplomacyRules rules)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            // V2 state is required before the base break runs, so a missing state throws before
            // anything has changed.
            DiplomacyStateMachine.BreakAlliance(relation, gameDay, rules);
            bool abandonment = breachKind == DiplomacyV2BreachKind.PlayerAllianceAbandonment;
            bool rebellion = breachKind == DiplomacyV2BreachKind.VassalRebellion;
            // Rebellion is noted in the vassal state only when the relation actually holds a
            // vassal role.
            if (rebellion && state.VassalRole != DiplomacyV2VassalRole.None)
                DiplomacyV2Vassalage.NoteRebellion(state);
            int sensitivity = Profile(state).BreachSensitivityPercent;
            // An abandonment at sensitivity 120 gives a grudge gain of 54, so grudge rises by
            // 38.88 and breach points by 54.
            decimal grudgeGain = (abandonment ? 45m : rebellion ? 38m : 24m) * sensitivity / 100m;
            // Trust is clamped only to 0–100 here; RefreshTrustCeiling below brings it under the
            // lowered ceiling.
            state.Trust = Clamp100(state.Trust - (abandonment ? 34m : rebellion ? 30m : 24m));
            state.Gratitude = Clamp100(state.Gratitude * (abandonment ? 0.42m : rebellion ? 0.50m : 0.58m));
            state.Grudge = Clamp100(state.Grudge + grudgeGain * 0.72m);
            state.Reliability = Clamp100(state.Reliability - (abandonment ? 35m : rebellion ? 28m : 22m));
            state.Agreement = DiplomacyV2AgreementKind.None;
            state.AgreementUntilDay = 0;
            state.AllianceTermsFulfilled = false;
            relation.Demand = null;
            relation.PendingOffer = false;
            relation.PendingOfferIssuedDay = -1;
            state.Stage = DiplomacyV2NegotiationStage.Blocked;
            state.MaintenanceDueDay = 0;
            state.MaintenanceWarningLevel = 0;
            state.MaintenanceCredit = 0m;
            state.SupportValueSinceMaintenance = 0m;
            state.FulfilledSupportStreak = 0;
            // Vassalage and tribute end together with the alliance.
            EndBoundObligations(state);
            state.BrokenAgreements = checked(state.BrokenAgreements + 1);
            state.BreachPoints = checked(state.BreachPoints + (int)Math.Ceiling(grudgeGain));
            if (abandonment) state.AllianceAbandonments = checked(state.AllianceAbandonments + 1);
            // Restitution owed never shrinks here. An abandonment owes 55 percent of target times
            // sensitivity and other kinds 32 percent, so target 500 at sensitivity 120 gives 330
            // or 192.
            state.RestitutionOutstandingValue = Math.Max(state.RestitutionOutstandingValue,
                target * (abandonment ? 0.55m : 0.32m) * sensitivity / 100m);
            RefreshTrustCeiling(state);
            state.LastInteractionDay = gameDay;
            relation.RelationshipBlockedUntilDay = Math.Max(relation.RelationshipBlockedUntilDay,
                checked(gameDay + (abandonment ? 90 : 45)));
            // Spontaneous offers are blocked until exactly the same day as the relationship.
            relation.SpontaneousOfferBlockedUntilDay = relation.RelationshipBlockedUntilDay;
            MarkNegative(state, DiplomacyV2EventKind.AllianceBroken, gameDay,
                abandonment ? 45m : 28m);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// A null state counts as neutral sensitivity 100.
        /// </summary>
        internal static int BreachSensitivityOf(DiplomacyV2RelationState state)
        {
            return state == null ? 100 : Profile(state).BreachSensitivityPercent;
        }

        /// <summary>
        /// Rewards a vassal's release with gratitude, trust, momentum and grudge relief. A null
        /// state is ignored.
        /// </summary>
        internal static void RecordVassalReleased(DiplomacyV2RelationState state)
        {
            if (state == null) return;
            state.Gratitude = Clamp100(state.Gratitude + 22m);
            state.Trust = ClampToTrustCeiling(state, state.Trust + 12m);
            state.PositiveMomentum = Clamp100(state.PositiveMomentum + 8m);
            state.Grudge = RelieveGrudge(state, 10m);
        }

        /// <summary>
        /// Each tribute payment adds a little reliability and positive momentum. A null state is
        /// ignored.
        /// </summary>
        internal static void RecordTributePaid(DiplomacyV2RelationState state)
        {
            if (state == null) return;
            state.Reliability = Clamp100(state.Reliability + 1.5m);
            state.PositiveMomentum = Clamp100(state.PositiveMomentum + 1m);
        }

        /// <summary>
        /// Defaults the breach kind to a manual treaty end.
        /// </summary>
        internal static void BreakAgreementByPlayer(RelationState relation, int gameDay, int target, DiplomacyRules rules)
        {
            BreakAgreementByPlayer(relation, gameDay, target,
                DiplomacyV2BreachKind.ManualTreatyEnd, rules);
        }

        /// <summary>
        /// Breaks a truce or trade pact. Nothing happens without such an agreement or when the kind
        /// is not a manual end, treacherous attack or military incursion. Penalties, restitution
        /// and lock length rise from manual end to incursion to treacherous attack, and the grudge
        /// gain and restitution are scaled by sensitivity as in BreakAlliance.
        /// </summary>
        internal static void BreakAgreementByPlayer(
            RelationState relation,
            int gameDay,
            int target,
            DiplomacyV2BreachKind breachKind,
            DiplomacyRules rules)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (state.Agreement == DiplomacyV2AgreementKind.None
                || state.Agreement == DiplomacyV2AgreementKind.Alliance) return;
            if (breachKind != DiplomacyV2BreachKind.ManualTreatyEnd
                && breachKind != DiplomacyV2BreachKind.TreacherousAttack
                && breachKind != DiplomacyV2BreachKind.MilitaryIncursion)
                return;
            state.Agreement = DiplomacyV2AgreementKind.None;
            state.AgreementUntilDay = 0;
            state.AllianceTermsFulfilled = false;
            relation.Demand = null;
            relation.PendingOffer = false;
            relation.PendingOfferIssuedDay = -1;
            // Unlike BreakAlliance, this also clears gift progress toward the next offer attempt.
            relation.GiftValueSinceOfferAttempt = 0m;
            bool treacherous = breachKind == DiplomacyV2BreachKind.TreacherousAttack;
            bool incursion = breachKind == DiplomacyV2BreachKind.MilitaryIncursion;
            int sensitivity = Profile(state).BreachSensitivityPercent;
            // An incursion at sensitivity 100 gives a grudge gain of 28, so grudge rises by 21.84
            // and breach points by 28.
            decimal grudgeGain = (treacherous ? 34m : incursion ? 28m : 18m) * sensitivity / 100m;
            state.Trust = Clamp100(state.Trust - (treacherous ? 28m : incursion ? 22m : 16m));
            state.Gratitude = Clamp100(state.Gratitude * (treacherous ? 0.55m
                : incursion ? 0.64m : 0.75m));
            EndBoundObligations(state);
            state.Grudge = Clamp100(state.Grudge + grudgeGain * 0.78m);
            state.Reliability = Clamp100(state.Reliability - (treacherous ? 27m : incursion ? 22m : 15m));
            state.BrokenAgreements = checked(state.BrokenAgreements + 1);
            state.BreachPoints = checked(state.BreachPoints + (int)Math.Ceiling(grudgeGain));
            // Attacks and incursions each count as a hostile act too, which keeps
            // ValidateAdvanced's rule that their sum never exceeds HostileActs.
            if (treacherous)
            {
                state.TreacherousAttacks = checked(state.TreacherousAttacks + 1);
                state.HostileActs = checked(state.HostileActs + 1);
                state.LastHostileActDay = gameDay;
            }
            else if (incursion)
            {
                state.MilitaryIncursions = checked(state.MilitaryIncursions + 1);
                state.HostileActs = checked(state.HostileActs + 1);
                state.LastHostileActDay = gameDay;
                state.LastMilitaryIncursionDay = gameDay;
            }
            else
            {
                state.ManualTreatyEnds = checked(state.ManualTreatyEnds + 1);
            }
            state.RestitutionOutstandingValue = Math.Max(state.RestitutionOutstandingValue,
                target * (treacherous ? 0.42m : incursion ? 0.34m : 0.24m) * sensitivity / 100m);
            RefreshTrustCeiling(state);
            state.LastInteractionDay = gameDay;
            // Lock length is the larger of a fixed floor and a multiple of the rules' break lock
            // days; with 20 lock days a treacherous attack locks 80 days and a manual end 40. This
            // assignment replaces any earlier block day.
            relation.RelationshipBlockedUntilDay = checked(gameDay + Math.Max(
                treacherous ? 60 : incursion ? 45 : 30, rules.BreakLockDays * (treacherous ? 4 : incursion ? 3 : 2)));
            relation.SpontaneousOfferBlockedUntilDay = relation.RelationshipBlockedUntilDay;
            state.Stage = DiplomacyV2NegotiationStage.Blocked;
            // Incursions record their own event; attacks and manual ends share
            // AgreementBrokenByPlayer.
            MarkNegative(state, incursion ? DiplomacyV2EventKind.MilitaryIncursion
                : DiplomacyV2EventKind.AgreementBrokenByPlayer, gameDay, treacherous ? 38m : incursion ? 31m : 20m);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// An incursion counts as a treaty break only when the combat rules say the current treaty
        /// protects the relation. The return value tells whether it did.
        /// </summary>
        internal static bool RecordMilitaryIncursion(RelationState relation, int gameDay,
            int target, DiplomacyRules rules)
        {
            RequireRules(rules);
            RequireBase(relation, gameDay, target);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (!DiplomacyV2CombatRules.TreatyProtects(relation.Allied, state.Agreement,
                state.AgreementUntilDay, gameDay))
                return false;
            BreakAgreementByPlayer(relation, gameDay, target,
                DiplomacyV2BreachKind.MilitaryIncursion, rules);
            return true;
        }

        /// <summary>
        /// Penalises a non-allied lord for alliances the player abandoned elsewhere, counting at
        /// most seven per call. At sensitivity 100, three abandonments cost 15 trust, 6 gratitude
        /// and 21 reliability, add 10.5 grudge, 15 breach points and three failed negotiations, and
        /// block the relation for 42 days.
        /// </summary>
        internal static void RecordObservedAllianceAbandonment(RelationState relation, int gameDay,
            int target, int abandonedAllianceCount)
        {
            RequireBase(relation, gameDay, target);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            // Allies are unaffected, and a count of zero or less does nothing.
            if (relation.Allied || abandonedAllianceCount <= 0) return;
            int limitedCount = Math.Min(7, abandonedAllianceCount);
            decimal sensitivity = Profile(state).BreachSensitivityPercent / 100m;
            decimal trustLoss = Math.Min(28m, limitedCount * 5m * sensitivity);
            decimal grudgeGain = Math.Min(22m, limitedCount * 3.5m * sensitivity);
            state.ObservedAllianceAbandonments = checked(state.ObservedAllianceAbandonments + limitedCount);
            state.Trust = Clamp100(state.Trust - trustLoss);
            state.Gratitude = Clamp100(state.Gratitude - limitedCount * 2m);
            state.Grudge = Clamp100(state.Grudge + grudgeGain);
            state.Reliability = Clamp100(state.Reliability - Math.Min(30m, limitedCount * 7m * sensitivity));
            state.BreachPoints = checked(state.BreachPoints
                + (int)Math.Ceiling(limitedCount * 5m * sensitivity));
            state.FailedNegotiations = checked(state.FailedNegotiations + limitedCount);
            RefreshTrustCeiling(state);
            state.LastInteractionDay = gameDay;
            relation.RelationshipBlockedUntilDay = Math.Max(relation.RelationshipBlockedUntilDay,
                checked(gameDay + Math.Min(42, limitedCount * 14)));
            relation.SpontaneousOfferBlockedUntilDay = Math.Max(
                relation.SpontaneousOfferBlockedUntilDay, relation.RelationshipBlockedUntilDay);
            MarkNegative(state, DiplomacyV2EventKind.AllianceBetrayalObserved, gameDay,
                trustLoss + grudgeGain);
            AdvanceStage(relation, target, gameDay);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// Counts at most one hostile act per day and none against allies. Warlike lords gain
        /// respect from it and pacifist lords lose respect; other personalities keep theirs.
        /// </summary>
        internal static void RecordHostileAct(RelationState relation, int gameDay, int target)
        {
            RequireBase(relation, gameDay, target);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (relation.Allied || state.LastHostileActDay == gameDay) return;
            DiplomacyV2Personality profile = Profile(state);
            state.HostileActs = checked(state.HostileActs + 1);
            state.LastHostileActDay = gameDay;
            state.LastInteractionDay = gameDay;
            state.Trust = ClampToTrustCeiling(state, state.Trust - 1.5m);
            state.Grudge = Clamp100(state.Grudge + 2m * profile.BreachSensitivityPercent / 100m);
            state.Reliability = Clamp100(state.Reliability - 1m);
            if (profile.Kind == DiplomacyV2PersonalityKind.Warlike)
                state.Respect = Clamp100(state.Respect + 1m);
            else if (profile.Kind == DiplomacyV2PersonalityKind.Pacifist)
                state.Respect = Clamp100(state.Respect - 1m);
            MarkNegative(state, DiplomacyV2EventKind.HostileAct, gameDay, 3m);
            AdvanceStage(relation, target, gameDay);
            SyncGoodwill(relation, target);
        }

        internal static bool HasOutstandingUltimatum(RelationState relation)
        {
            // An ultimatum is outstanding when the warning level reached 2 or the open demand is
            // an ultimatum. A null relation or missing V2 state means none.
            return relation != null && relation.V2 != null
                && (relation.V2.MaintenanceWarningLevel >= 2
                    || (relation.Demand != null
                        && relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum));
        }

        /// <summary>
        /// Clears support and ultimatum demands and every maintenance counter while vassalage is
        /// active; ProcessDay calls it on each vassal day. Null input is ignored.
        /// </summary>
        internal static void SuspendVassalMaintenance(RelationState relation)
        {
            if (relation == null || relation.V2 == null) return;
            // Only the allied demand kinds are cleared; any other demand is left in place.
            if (relation.Demand != null && (relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Support
                || relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum))
                relation.Demand = null;
            if (relation.Allied) relation.V2.Stage = DiplomacyV2NegotiationStage.Allied;
            relation.V2.MaintenanceDueDay = 0;
            relation.V2.MaintenanceWarningLevel = 0;
            relation.V2.MaintenanceCredit = 0m;
            relation.V2.SupportValueSinceMaintenance = 0m;
        }

        /// <summary>
        /// Restarts the maintenance clock of a non-vassal alliance. It does nothing at warning
        /// level 2, so a pending ultimatum is not reset by it.
        /// </summary>
        internal static void ResumeAllianceMaintenance(DiplomacyV2RelationState state, int day)
        {
            if (state == null || state.Agreement != DiplomacyV2AgreementKind.Alliance
                || DiplomacyV2Vassalage.IsActive(state) || state.MaintenanceWarningLevel >= 2)
                return;
            // The day is validated only after the early returns, so a skipped call never throws.
            if (!DiplomacyLogicalClock.IsValidSavedDay(day))
                throw new ArgumentOutOfRangeException("day");
            state.MaintenanceDueDay = checked(day + MaintenanceInterval(state));
            state.MaintenanceWarningLevel = 0;
            state.MaintenanceCredit = 0m;
            state.SupportValueSinceMaintenance = 0m;
        }

        /// <summary>
        /// Replays every day from LastProcessedDay + 1 up to gameDay and returns true when an
        /// ultimatum expired unmet. Each day ages momentum and gift memory, then either runs the
        /// non-allied routine or, for allies, applies decay after the grace period, suspends
        /// maintenance for vassals, escalates an expired support demand to an ultimatum and, on the
        /// due day, spends banked credit or issues a support demand. An unmet ultimatum stops the
        /// loop, and LastProcessedDay is still set to gameDay.
        /// </summary>
        internal static bool ProcessDay(
            RelationState relation,
            int gameDay,
            int target,
            int margin,
            IEnumerable<GoodNeed> ultimatumNeeds,
            DiplomacyRules rules)
        {
            RequireRules(rules);
            RequireBase(relation, gameDay, target);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            // Already-processed days are a no-op that returns false.
            if (gameDay <= relation.LastProcessedDay) return false;
            // Null needs are removed once and reused for every demand created during the replay.
            GoodNeed[] needs = (ultimatumNeeds ?? Enumerable.Empty<GoodNeed>())
                .Where(need => need != null).ToArray();
            // A relation never processed before (LastProcessedDay below 0) starts at day 0.
            int first = Math.Max(0, relation.LastProcessedDay + 1);
            bool allianceBroken = false;
            for (int day = first; day <= gameDay; day++)
            {
                ProcessMemoryDay(state, day);
                if (!relation.Allied)
                {
                    ProcessEnemyDay(relation, day, target);
                    continue;
                }
                // Allied state is reasserted each day: the stage follows the warning level and the
                // agreement is Alliance.
                state.Stage = state.MaintenanceWarningLevel >= 2
                    ? DiplomacyV2NegotiationStage.Ultimatum : DiplomacyV2NegotiationStage.Allied;
                state.Agreement = DiplomacyV2AgreementKind.Alliance;
                if (day > relation.AllianceGraceUntilDay)
                {
                    // After 21 days without support, gratitude decays at the personality rate;
                    // after 45 days without interaction, trust decays.
                    if (day - state.LastSupportDay > 21)
                        state.Gratitude = Clamp100(state.Gratitude
                            - Profile(state).GratitudeDecayBasisPoints / 100m);
                    if (day - state.LastInteractionDay > 45)
                        state.Trust = ClampToTrustCeiling(state, state.Trust
                            - Profile(state).TrustDecayBasisPoints / 100m);
                }

                bool vassal = DiplomacyV2Vassalage.IsActive(state);
                // Vassal days skip all maintenance and demand handling after the decay step.
                if (vassal)
                {
                    SuspendVassalMaintenance(relation);
                    SyncGoodwill(relation, target);
                    continue;
                }

                // A schedule without a due day and without an open demand restarts from today;
                // ResumeAllianceMaintenance skips it while an ultimatum is pending.
                if (!vassal && relation.Demand == null && state.MaintenanceDueDay == 0)
                    ResumeAllianceMaintenance(state, day);

                // The first expiry of a support demand turns it into an ultimatum with a larger
                // demand. Expiry of the ultimatum only records AllianceBroken and returns true;
                // BreakAlliance is not called here.
                if (relation.Demand != null && day >= relation.Demand.ExpiresDay && !relation.Demand.Complete)
                {
                    if (state.MaintenanceWarningLevel < 2)
                    {
                        MissDemand(relation, day, target);
                        state.MaintenanceWarningLevel = 2;
                        // Any pending fealty offer is withdrawn, because ValidateAdvanced forbids
                        // a fealty offer alongside an outstanding ultimatum.
                        DiplomacyV2Vassalage.ClearPendingOffer(state);
                        relation.Demand = CreateMaintenanceDemand(
                            relation, day, target, needs, true, rules);
                        state.Stage = DiplomacyV2NegotiationStage.Ultimatum;
                        state.UltimatumsIssued = checked(state.UltimatumsIssued + 1);
                        state.LastEvent = DiplomacyV2EventKind.AllianceWarned;
                        state.LastEventDay = day;
                    }
                    else
                    {
                        state.LastEvent = DiplomacyV2EventKind.AllianceBroken;
                        state.LastEventDay = day;
                        allianceBroken = true;
                        break;
                    }
                }

                // On the due day, banked credit at least equal to the threshold pays the period
                // automatically and keeps the remainder; a threshold of 50 with credit 80 leaves
                // 30. Otherwise a support demand is issued.
                if (relation.Demand == null && !vassal && day > relation.AllianceGraceUntilDay
                    && day >= state.MaintenanceDueDay)
                {
                    decimal supportThreshold = ProactiveSupportThreshold(state, target);
                    if (state.MaintenanceCredit >= supportThreshold)
                    {
                        state.MaintenanceCredit -= supportThreshold;
                        state.SupportValueSinceMaintenance = 0m;
                        state.MaintenanceWarningLevel = 0;
                        state.MaintenanceDueDay = checked(day + MaintenanceInterval(state));
                        state.FulfilledSupportStreak = Math.Min(20, state.FulfilledSupportStreak + 1);
                        state.Reliability = Clamp100(state.Reliability + 3m);
                        state.Trust = ClampToTrustCeiling(state, state.Trust + 2m);
                        MarkPositive(state, DiplomacyV2EventKind.ProactiveSupportRecognized, day);
                    }
                    else
                    {
                        state.MaintenanceWarningLevel = 1;
                        // CreateMaintenanceDemand subtracts the banked credit from the demand
                        // before the credit is reset to 0.
                        relation.Demand = CreateMaintenanceDemand(relation, day, target, needs, false, rules);
                        state.MaintenanceCredit = 0m;
                        state.LastEvent = DiplomacyV2EventKind.SupportRequested;
                        state.LastEventDay = day;
                    }
                }
                SyncGoodwill(relation, target);
            }
            // Set after the loop, so a break that ends the loop early still marks the whole range
            // processed.
            relation.LastProcessedDay = gameDay;
            return allianceBroken;
        }

        /// <summary>
        /// Single-day reset: clears demands, offers, warnings and bound obligations, expires a
        /// truce or trade pact that has run out, marks the day processed and recomputes the stage.
        /// Skipped days are not replayed.
        /// </summary>
        internal static void ProcessInactiveDay(RelationState relation, int gameDay, int target)
        {
            RequireBase(relation, gameDay, target);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            relation.Demand = null;
            relation.PendingOffer = false;
            relation.PendingOfferIssuedDay = -1;
            state.MaintenanceWarningLevel = 0;
            EndBoundObligations(state);
            if (state.Agreement != DiplomacyV2AgreementKind.Alliance
                && state.Agreement != DiplomacyV2AgreementKind.None
                && gameDay >= state.AgreementUntilDay)
            {
                state.Agreement = DiplomacyV2AgreementKind.None;
                state.AgreementUntilDay = 0;
                state.LastEvent = DiplomacyV2EventKind.AgreementExpired;
                state.LastEventDay = gameDay;
            }
            relation.LastProcessedDay = gameDay;
            AdvanceStage(relation, target, gameDay);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// Tells whether a breach kind is justified on a day for an allied relation. Tribute
        /// default needs active vassalage and tribute with enough missed cycles. Rebellion needs an
        /// elapsed vassal term, enough strength-edge days and a rejection that breaks the relation.
        /// A failed support ultimatum needs an expired, incomplete ultimatum demand. Any other
        /// kind, or invalid input, returns false.
        /// </summary>
        internal static bool CanCommitAllianceBreak(
            RelationState relation, int day, DiplomacyV2BreachKind kind)
        {
            if (relation == null || !relation.Allied || relation.V2 == null
                || !DiplomacyLogicalClock.IsValidSavedDay(day)) return false;
            DiplomacyV2RelationState state = relation.V2;
            if (kind == DiplomacyV2BreachKind.TributeDefault)
                return DiplomacyV2Vassalage.IsActive(state)
                    && DiplomacyV2Tribute.IsActive(state)
                    && state.TributeMissedCycles >= DiplomacyV2Tribute.MissedCyclesUntilBreak;
            if (kind == DiplomacyV2BreachKind.VassalRebellion)
                return DiplomacyV2Vassalage.IsActive(state)
                    && DiplomacyV2Vassalage.TermElapsed(state, day)
                    && state.VassalStrengthEdgeDays >= DiplomacyV2Vassalage.RebellionEdgeDays
                    && DiplomacyV2Vassalage.RejectionBreaksRelation(state,
                        BreachSensitivityOf(state));
            return kind == DiplomacyV2BreachKind.FailedSupportUltimatum
                && relation.Demand != null && relation.Demand.IsUltimatum
                && !relation.Demand.Complete && day >= relation.Demand.ExpiresDay;
        }

        /// <summary>
        /// Delegates to the base state machine; the V2 scores are unchanged.
        /// </summary>
        internal static void BeginPendingOffer(RelationState relation, int gameDay)
        {
            DiplomacyStateMachine.BeginPendingOffer(relation, gameDay);
        }

        /// <summary>
        /// After the base machine records the rejection, the lord loses 4 trust and 2 reliability
        /// and gains 4 grudge.
        /// </summary>
        internal static void RejectPendingOffer(RelationState relation, int gameDay, DiplomacyRules rules)
        {
            DiplomacyStateMachine.RejectPendingOffer(relation, gameDay, rules);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            state.Trust = ClampToTrustCeiling(state, state.Trust - 4m);
            state.Grudge = Clamp100(state.Grudge + 4m);
            state.Reliability = Clamp100(state.Reliability - 2m);
            MarkNegative(state, DiplomacyV2EventKind.OfferRejected, gameDay, 4m);
        }

        /// <summary>
        /// A declined spontaneous offer costs half the trust and grudge of a rejected player offer
        /// and no reliability.
        /// </summary>
        internal static void RejectSpontaneousOffer(RelationState relation, int gameDay, DiplomacyRules rules)
        {
            DiplomacyStateMachine.RejectSpontaneousOffer(relation, gameDay, rules);
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            state.Trust = ClampToTrustCeiling(state, state.Trust - 2m);
            state.Grudge = Clamp100(state.Grudge + 2m);
            MarkNegative(state, DiplomacyV2EventKind.OfferRejected, gameDay, 2m);
        }

        /// <summary>
        /// Alliance readiness: a running trade pact with terms met, at least three fulfilled
        /// demands, no restitution owed, and relationship, trust and grudge all within the
        /// personality's alliance limits.
        /// </summary>
        internal static bool CanFormAlliance(RelationState relation, int target)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2Personality profile = Profile(state);
            return !relation.Allied && state.Agreement == DiplomacyV2AgreementKind.TradePact
                && state.AllianceTermsFulfilled && state.FulfilledDemands >= 3
                && state.RestitutionOutstandingValue == 0m
                && RelationshipScore(state) >= profile.AllianceThreshold
                && state.Trust >= profile.MinimumAllianceTrust
                && state.Grudge <= profile.MaximumAllianceGrudge;
        }

        /// <summary>
        /// Days until a new request is allowed: the later of the relationship block and the end of
        /// the patience window. It is 0 for allied relations, open demands or missing V2 state. A
        /// request on day 10 with patience 7, checked on day 12, waits 5.
        /// </summary>
        internal static int NegotiationWaitDays(RelationState relation, int gameDay)
        {
            if (relation == null || relation.V2 == null || relation.Allied || relation.Demand != null) return 0;
            DiplomacyV2RelationState state = relation.V2;
            int dueDay = relation.RelationshipBlockedUntilDay;
            if (state.LastNegotiationRequestDay >= 0)
                dueDay = Math.Max(dueDay, checked(state.LastNegotiationRequestDay
                    + Profile(state).RequestPatienceDays));
            // A negative game day is treated as day 0.
            return Math.Max(0, dueDay - Math.Max(0, gameDay));
        }

        /// <summary>
        /// True when breach history alone keeps trust or grudge out of alliance range: either the
        /// trust ceiling is below the required trust or the permanent grudge floor is above the
        /// allowed grudge, limits that ordinary score increases cannot cross.
        /// </summary>
        internal static bool PermanentHistoryPreventsAlliance(RelationState relation)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2Personality profile = Profile(state);
            return state.TrustCeiling < profile.MinimumAllianceTrust
                || PermanentGrudgeFloor(state) > profile.MaximumAllianceGrudge;
        }

        /// <summary>
        /// Weighted sum of the four clamped scores with grudge inverted, divided by 100 and
        /// clamped. Weights 40/20/20/20 with trust 60, gratitude 50, respect 40 and grudge 30 give
        /// (2400 + 1000 + 800 + 1400) / 100 = 56.
        /// </summary>
        internal static decimal RelationshipScore(DiplomacyV2RelationState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            DiplomacyV2Personality profile = Profile(state);
            return Clamp100((Clamp100(state.Trust) * profile.TrustWeight
                + Clamp100(state.Gratitude) * profile.GratitudeWeight
                + Clamp100(state.Respect) * profile.RespectWeight
                + (100m - Clamp100(state.Grudge)) * profile.GrudgeWeight) / 100m);
        }

        /// <summary>
        /// Rejects a loaded V2 relation that breaks the rules this class maintains. These include
        /// scores within 0–100 with trust under its ceiling, most days between -1 and
        /// lastProcessedDay, and agreement end days matching the agreement kind. They also include
        /// the allied flag matching both the Alliance agreement and an Allied or Ultimatum stage,
        /// counters within bounds, and gift memories unique per good. Every failure throws
        /// InvalidOperationException.
        /// </summary>
        internal static void ValidateAdvanced(
            RelationState relation, CoalitionState coalition, int lastProcessedDay)
        {
            if (relation == null || coalition == null || relation.V2 == null)
                throw new InvalidOperationException("diplomacy V2 relation state is incomplete");
            DiplomacyV2RelationState state = relation.V2;
            DiplomacyV2PersonalityCatalog.Get(state.Personality); // also validates the explicit enum
            DiplomacyV2Submission.Validate(relation, lastProcessedDay);
            DiplomacyV2Vassalage.ValidateEqualityResponse(state, lastProcessedDay);
            // A pending fealty offer is either entirely empty (0, 0 and -1) or names an overlord
            // 1–8 with in-range tribute and an offer day not after lastProcessedDay. It must also
            // sit on an allied non-vassal relation without an outstanding ultimatum.
            if ((state.PendingVassalOverlordPlayerId != 0 || state.PendingVassalTributeAmount != 0
                || state.PendingVassalOfferDay != -1)
                && (state.PendingVassalOverlordPlayerId < 1 || state.PendingVassalOverlordPlayerId > 8
                || state.PendingVassalTributeAmount < DiplomacyV2Vassalage.MinimumTributeAmount
                || state.PendingVassalTributeAmount > DiplomacyV2Vassalage.MaximumTributeAmount
                || state.PendingVassalOfferDay < 0 || state.PendingVassalOfferDay > lastProcessedDay
                || !relation.Allied || DiplomacyV2Vassalage.IsActive(state) || HasOutstandingUltimatum(relation)))
                throw new InvalidOperationException("diplomacy V2 pending fealty offer is invalid");
            // A truce or trade pact must end after lastProcessedDay, because daily processing
            // expires it on its end day.
            if (state.PrimaryLordId < -1 || !InRange(state.Trust) || !InRange(state.Gratitude)
                || !InRange(state.Respect) || !InRange(state.Grudge)
                || !Enum.IsDefined(typeof(DiplomacyV2NegotiationStage), state.Stage)
                || !Enum.IsDefined(typeof(DiplomacyV2AgreementKind), state.Agreement)
                || state.AgreementUntilDay < 0 || state.AgreementUntilDay > lastProcessedDay + 365L
                || state.LastStrategicDay < -1 || state.LastStrategicDay > lastProcessedDay
                || state.LastInteractionDay < -1 || state.LastInteractionDay > lastProcessedDay
                || state.LastHostileActDay < -1 || state.LastHostileActDay > lastProcessedDay
                || state.LastMilitaryIncursionDay < -1 || state.LastMilitaryIncursionDay > lastProcessedDay
                || (state.LastGiftGoodId != 0 && !IsSendableGiftGood(state.LastGiftGoodId))
                || state.RepeatedGiftCount < 0 || state.FulfilledDemands < 0 || state.MissedDemands < 0
                || state.BrokenAgreements < 0 || state.MaintenanceDueDay < 0
                || state.MaintenanceDueDay > lastProcessedDay + 365L
                || state.MaintenanceWarningLevel < 0 || state.MaintenanceWarningLevel > 2
                || state.StrategicLeverage < -100m || state.StrategicLeverage > 100m
                || state.LastCreditedGiftValue < 0m
                || !Enum.IsDefined(typeof(DiplomacyV2EventKind), state.LastEvent)
                || state.LastEventDay < -1 || state.LastEventDay > lastProcessedDay
                || !InRange(state.Reliability) || state.TrustCeiling < 65m
                || state.TrustCeiling > 100m || state.Trust > state.TrustCeiling
                || !InRange(state.PositiveMomentum) || !InRange(state.NegativeMomentum)
                || state.LastPositiveEventDay < -1 || state.LastPositiveEventDay > lastProcessedDay
                || state.LastNegativeEventDay < -1 || state.LastNegativeEventDay > lastProcessedDay
                || state.LastNegotiationRequestDay < -1 || state.LastNegotiationRequestDay > lastProcessedDay
                || state.NegotiationRequestsWithoutGift < 0 || state.FailedNegotiations < 0
                || state.ConsecutiveMissedDemands < 0 || state.HostileActs < 0
                || state.ManualTreatyEnds < 0
                || state.TreacherousAttacks < 0
                || state.MilitaryIncursions < 0
                || state.AllianceAbandonments < 0
                || state.ObservedAllianceAbandonments < 0 || state.BreachPoints < 0
                || state.RestitutionOutstandingValue < 0m
                || state.RestitutionOutstandingValue > MaximumHistoricalValue
                || !InRange(state.StrategicThreat) || !InRange(state.StrategicDependency)
                || !InRange(state.CoalitionValue) || state.CommonEnemyCoalitions < 0
                || state.HostileCoalitions < 0 || state.PlayerAllianceCount < 0
                || state.MaintenanceCredit < 0m || state.MaintenanceCredit > MaximumHistoricalValue
                || state.SupportValueSinceMaintenance < 0m
                || state.SupportValueSinceMaintenance > MaximumHistoricalValue
                || state.LastSupportDay < -1 || state.LastSupportDay > lastProcessedDay
                || state.FulfilledSupportStreak < 0
                || state.UltimatumsIssued < 0
                || state.VariedGiftStreak < 0
                || !Enum.IsDefined(typeof(DiplomacyV2GoodCategory), state.LastGiftCategory)
                || state.LifetimeCreditedGiftValue < 0m
                || state.LifetimeCreditedGiftValue > MaximumHistoricalValue
                || state.MigrationSourceVersion < 0 || state.MigrationSourceVersion > 3
                || (state.ImportedFromV1 && state.MigrationSourceVersion != 1)
                || (!state.ImportedFromV1 && state.MigrationSourceVersion != 0)
                || (long)state.TreacherousAttacks + state.MilitaryIncursions > state.HostileActs
                || (state.HostileActs == 0 && state.LastHostileActDay != -1)
                || (state.HostileActs > 0 && state.LastHostileActDay < 0)
                || (state.MilitaryIncursions == 0 && state.LastMilitaryIncursionDay != -1)
                || (state.MilitaryIncursions > 0 && state.LastMilitaryIncursionDay < 0)
                || (relation.Allied && !state.AllianceTermsFulfilled)
                || new[] { state.RepeatedGiftCount, state.FulfilledDemands, state.MissedDemands,
                    state.BrokenAgreements, state.NegotiationRequestsWithoutGift,
                    state.FailedNegotiations, state.ConsecutiveMissedDemands, state.HostileActs,
                    state.ManualTreatyEnds, state.TreacherousAttacks, state.MilitaryIncursions,
                    state.AllianceAbandonments, state.ObservedAllianceAbandonments,
                    state.BreachPoints, state.CommonEnemyCoalitions, state.HostileCoalitions,
                    state.PlayerAllianceCount,
                    state.FulfilledSupportStreak, state.UltimatumsIssued, state.VariedGiftStreak
                }.Any(value => value > MaximumHistoricalCount)
                || (state.Agreement == DiplomacyV2AgreementKind.None
                    && state.AgreementUntilDay != 0)
                || (state.Agreement == DiplomacyV2AgreementKind.Alliance
                    && state.AgreementUntilDay != 0)
                || ((state.Agreement == DiplomacyV2AgreementKind.Truce
                        || state.Agreement == DiplomacyV2AgreementKind.TradePact)
                    && state.AgreementUntilDay <= lastProcessedDay)
                || relation.Allied != (state.Agreement == DiplomacyV2AgreementKind.Alliance)
                || relation.Allied != (state.Stage == DiplomacyV2NegotiationStage.Allied
                    || state.Stage == DiplomacyV2NegotiationStage.Ultimatum))
                throw new InvalidOperationException("diplomacy V2 relation state is invalid");
            // Allied relations may hold only support or ultimatum demands and others only
            // negotiation purposes. The demand's IsUltimatum flag must equal the allied flag.
            if (relation.Demand != null
                && (!Enum.IsDefined(typeof(DiplomacyV2DemandPurpose), relation.Demand.V2Purpose)
                    || relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.None
                    || relation.Demand.V2Urgency < 0 || relation.Demand.V2Urgency > 3
                    || relation.Allied != (relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Support
                        || relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum)
                    || relation.Demand.IsUltimatum != relation.Allied))
                throw new InvalidOperationException("diplomacy V2 demand state is invalid");
            // At most 21 memories are allowed, each for a sendable good with valid days and
            // values, and no good may appear twice.
            if (state.GiftMemory == null || state.GiftMemory.Count > MaximumGiftMemories
                || state.GiftMemory.Any(memory => memory == null || !IsSendableGiftGood(memory.GoodId)
                    || memory.LastGiftDay < -1 || memory.LastGiftDay > lastProcessedDay
                    || memory.ConsecutiveCount < 0 || memory.RecentRawValue < 0m
                    || memory.RecentRawValue > MaximumHistoricalValue
                    || memory.LifetimeCreditedValue < 0m
                    || memory.LifetimeCreditedValue > MaximumHistoricalValue)
                || state.GiftMemory.Select(memory => memory.GoodId).Distinct().Count() != state.GiftMemory.Count)
                throw new InvalidOperationException("diplomacy V2 gift memory is invalid");
        }

        /// <summary>
        /// One day for a non-allied relation. It expires a finished truce or pact, decays gratitude
        /// after 21 days without a gift and trust after 45 days without interaction, and recovers
        /// grudge toward its floor after 21 days without hostility. An expired demand is counted as
        /// missed.
        /// </summary>
        static void ProcessEnemyDay(RelationState relation, int day, int target)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (state.Agreement != DiplomacyV2AgreementKind.None
                && state.Agreement != DiplomacyV2AgreementKind.Alliance && day >= state.AgreementUntilDay)
            {
                state.Agreement = DiplomacyV2AgreementKind.None;
                state.AgreementUntilDay = 0;
                state.LastEvent = DiplomacyV2EventKind.AgreementExpired;
                state.LastEventDay = day;
            }
            // A relation that never received a gift counts as an unbounded gap, so its gratitude
            // decays from the start.
            int giftGap = relation.LastGiftDay < 0 ? int.MaxValue : day - relation.LastGiftDay;
            if (giftGap > 21)
            {
                decimal drop = Profile(state).GratitudeDecayBasisPoints / 100m;
                state.Gratitude = Clamp100(state.Gratitude - drop);
            }
            if (day - state.LastInteractionDay > 45)
                state.Trust = ClampToTrustCeiling(state, state.Trust
                    - Profile(state).TrustDecayBasisPoints / 100m);
            // Grudge recovers only after 21 quiet days and only while it is above the permanent
            // floor, which it never drops below.
            if ((state.LastHostileActDay < 0 || day - state.LastHostileActDay > 21)
                && state.Grudge > PermanentGrudgeFloor(state))
                state.Grudge = Clamp100(Math.Max(PermanentGrudgeFloor(state),
                    state.Grudge - Profile(state).GrudgeRecoveryBasisPoints / 100m));
            // An expired demand not yet delivered counts as missed and blocks further requests for
            // the patience period.
            if (relation.Demand != null && day >= relation.Demand.ExpiresDay && !relation.Demand.Complete)
            {
                MissDemand(relation, day, target);
                relation.Demand = null;
                BlockNegotiationAfterMiss(relation, state, day);
            }
            AdvanceStage(relation, target, day);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// Builds an allied support demand or, with finalWarning, the ultimatum. Dependency and
        /// negative momentum raise it, and reliability below 55 raises it within 0.85–1.30. A
        /// regular support demand is reduced by banked credit, to at least 1. Target 500, percent
        /// 10, 10000 basis points, history 1, dependency 40, momentum 0 and reliability 55 give 50
        /// × 1.1 = 55.
        /// </summary>
        static GoodsDemand CreateMaintenanceDemand(
            RelationState relation,
            int gameDay,
            int target,
            IEnumerable<GoodNeed> needs,
            bool finalWarning,
            DiplomacyRules rules)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2Personality profile = Profile(state);
            int percent = finalWarning ? profile.UltimatumDemandPercent : profile.SupportDemandPercent;
            decimal strategic = 1m + state.StrategicDependency / 400m
                + state.NegativeMomentum / 500m;
            decimal reliability = Clamp(1m + (55m - state.Reliability) / 250m, 0.85m, 1.30m);
            decimal baseValue = target * percent / 100m * profile.DemandBasisPoints / 10000m
                * HistoryDemandFactor(state) * strategic * reliability;
            if (!finalWarning) baseValue = Math.Max(1m, baseValue - state.MaintenanceCredit);
            GoodsDemand demand = DiplomacyDemandPlanner.Create(Math.Max(1m, baseValue), needs, gameDay, true, rules);
            demand.ExpiresDay = checked(gameDay + (finalWarning
                ? profile.UltimatumDeadlineDays : profile.SupportDeadlineDays));
            demand.V2Purpose = finalWarning ? DiplomacyV2DemandPurpose.Ultimatum
                : DiplomacyV2DemandPurpose.Support;
            // Urgency 3 marks ultimatums and 2 support demands, inside the 0–3 range
            // ValidateAdvanced allows.
            demand.V2Urgency = finalWarning ? 3 : 2;
            return demand;
        }

        /// <summary>
        /// Declining costs 6 reliability and 3 trust without counting a missed demand, and applies
        /// the same negotiation block as a miss. It returns false when no demand is open, V2 state
        /// is missing or the day is invalid.
        /// </summary>
        internal static bool DeclineDemand(RelationState relation, int gameDay, int target)
        {
            if (relation == null || relation.Demand == null || relation.V2 == null
                || !DiplomacyLogicalClock.IsValidSavedDay(gameDay)) return false;
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            state.Reliability = Clamp100(state.Reliability - 6m);
            state.Trust = ClampToTrustCeiling(state, state.Trust - 3m);
            MarkNegative(state, DiplomacyV2EventKind.DemandMissed, gameDay, 3m);
            SyncGoodwill(relation, target);
            relation.Demand = null;
            BlockNegotiationAfterMiss(relation, state, gameDay);
            return true;
        }

        /// <summary>
        /// Checks only the demand purpose, unlike HasOutstandingUltimatum, which also counts
        /// warning level 2.
        /// </summary>
        internal static bool DemandIsUltimatum(RelationState relation)
        {
            return relation != null && relation.Demand != null
                && relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum;
        }

        /// <summary>
        /// The penalty is 11 for support or ultimatum demands and 7 otherwise, plus 0.75 per
        /// consecutive miss counting up to eight. A second consecutive missed support demand costs
        /// 12.5 trust, 12.5 grudge and 10 reliability. The demand itself stays in place for the
        /// caller to clear.
        /// </summary>
        static void MissDemand(RelationState relation, int gameDay, int target)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2DemandPurpose purpose = relation.Demand == null ? DiplomacyV2DemandPurpose.None
                : relation.Demand.V2Purpose;
            state.MissedDemands = checked(state.MissedDemands + 1);
            state.ConsecutiveMissedDemands = checked(state.ConsecutiveMissedDemands + 1);
            bool support = purpose == DiplomacyV2DemandPurpose.Support
                || purpose == DiplomacyV2DemandPurpose.Ultimatum;
            decimal penalty = support ? 11m : 7m;
            penalty += Math.Min(8, state.ConsecutiveMissedDemands) * 0.75m;
            state.Trust = ClampToTrustCeiling(state, state.Trust - penalty);
            state.Gratitude = Clamp100(state.Gratitude - (support ? 7m : 4m));
            state.Grudge = Clamp100(state.Grudge + penalty);
            state.Reliability = Clamp100(state.Reliability - penalty * 0.8m);
            // Only a missed support or ultimatum demand resets the support streak.
            state.FulfilledSupportStreak = support ? 0 : state.FulfilledSupportStreak;
            MarkNegative(state, DiplomacyV2EventKind.DemandMissed, gameDay, penalty);
            SyncGoodwill(relation, target);
        }

        /// <summary>
        /// Blocks requests and spontaneous offers for one patience period and treats today as the
        /// last request, so NegotiationWaitDays counts from here.
        /// </summary>
        static void BlockNegotiationAfterMiss(RelationState relation, DiplomacyV2RelationState state, int gameDay)
        {
            int dueDay = checked(gameDay + Profile(state).RequestPatienceDays);
            relation.RelationshipBlockedUntilDay = Math.Max(relation.RelationshipBlockedUntilDay, dueDay);
            relation.SpontaneousOfferBlockedUntilDay = Math.Max(
                relation.SpontaneousOfferBlockedUntilDay, dueDay);
            state.LastNegotiationRequestDay = gameDay;
            state.LastInteractionDay = gameDay;
        }

        /// <summary>
        /// Non-allied only. A delivered demand, an unexpired open demand or any pending offer
        /// counts as active negotiation.
        /// </summary>
        internal static bool HasActiveNegotiation(RelationState relation, int gameDay)
        {
            if (relation == null || relation.V2 == null || relation.Allied || gameDay < 0) return false;
            if (relation.Demand != null && (relation.Demand.Complete || gameDay < relation.Demand.ExpiresDay)) return true;
            return relation.PendingOffer || DiplomacyV2Submission.HasOffer(relation.V2);
        }

        /// <summary>
        /// Stage shown to the player, derived at call time. Allies show Allied or Ultimatum, a
        /// block shows Blocked and active talks show Negotiating; a stored Negotiating stage
        /// without active talks shows as Contact.
        /// </summary>
        internal static DiplomacyV2NegotiationStage DisplayStage(RelationState relation, int gameDay)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (relation.Allied) return state.MaintenanceWarningLevel >= 2
                ? DiplomacyV2NegotiationStage.Ultimatum : DiplomacyV2NegotiationStage.Allied;
            if (gameDay < relation.RelationshipBlockedUntilDay) return DiplomacyV2NegotiationStage.Blocked;
            if (HasActiveNegotiation(relation, gameDay)) return DiplomacyV2NegotiationStage.Negotiating;
            return state.Stage == DiplomacyV2NegotiationStage.Negotiating
                ? DiplomacyV2NegotiationStage.Contact : state.Stage;
        }

        /// <summary>
        /// Recomputes the stored stage in priority order: allied, blocked, restitution owed,
        /// alliance-ready, trade pact, truce, then relationship bands split at 22, 45 and 68. With
        /// no agreement and a score of 50 the stage becomes Negotiating.
        /// </summary>
        static void AdvanceStage(RelationState relation, int target, int gameDay)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            if (relation.Allied)
            {
                state.Stage = state.MaintenanceWarningLevel >= 2
                    ? DiplomacyV2NegotiationStage.Ultimatum : DiplomacyV2NegotiationStage.Allied;
                return;
            }
            if (gameDay < relation.RelationshipBlockedUntilDay)
            {
                state.Stage = DiplomacyV2NegotiationStage.Blocked;
                return;
            }
            if (state.RestitutionOutstandingValue > 0m)
            {
                state.Stage = DiplomacyV2NegotiationStage.Contact;
                return;
            }
            if (CanFormAllianceWithoutStage(relation))
            {
                state.Stage = DiplomacyV2NegotiationStage.AllianceReady;
                return;
            }
            if (state.Agreement == DiplomacyV2AgreementKind.TradePact)
            {
                state.Stage = DiplomacyV2NegotiationStage.Trusted;
                return;
            }
            if (state.Agreement == DiplomacyV2AgreementKind.Truce)
            {
                state.Stage = DiplomacyV2NegotiationStage.Negotiating;
                return;
            }
            decimal relationship = RelationshipScore(state);
            state.Stage = relationship < 22m
                ? DiplomacyV2NegotiationStage.Blocked
                : relationship < 45m ? DiplomacyV2NegotiationStage.Contact
                : relationship < 68m ? DiplomacyV2NegotiationStage.Negotiating
                : DiplomacyV2NegotiationStage.Trusted;
        }

        /// <summary>
        /// Applies the same conditions as CanFormAlliance; AdvanceStage and SyncGoodwill use it.
        /// </summary>
        static bool CanFormAllianceWithoutStage(RelationState relation)
        {
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            DiplomacyV2Personality profile = Profile(state);
            return !relation.Allied && state.Agreement == DiplomacyV2AgreementKind.TradePact
                && state.AllianceTermsFulfilled && state.FulfilledDemands >= 3
                && state.RestitutionOutstandingValue == 0m
                && RelationshipScore(state) >= profile.AllianceThreshold
                && state.Trust >= profile.MinimumAllianceTrust
                && state.Grudge <= profile.MaximumAllianceGrudge;
        }

        /// <summary>
        /// Lifts trust to at least the alliance threshold and minimum (under the ceiling), and
        /// gratitude and respect to the threshold plus 10, at most 96. Grudge is cut to the allowed
        /// maximum but not below its floor. The trust ceiling or the grudge floor can still leave
        /// CanFormAlliance false.
        /// </summary>
        static void PrepareAllianceReadiness(DiplomacyV2RelationState state)
        {
            DiplomacyV2Personality profile = Profile(state);
            decimal readinessFloor = Math.Min(96m, profile.AllianceThreshold + 10m);
            state.Trust = ClampToTrustCeiling(state,
                Math.Max(state.Trust, Math.Max(profile.MinimumAllianceTrust, profile.AllianceThreshold)));
            state.Gratitude = Math.Max(state.Gratitude, readinessFloor);
            state.Respect = Math.Max(state.Respect, readinessFloor);
            state.Grudge = Math.Max(PermanentGrudgeFloor(state),
                Math.Min(state.Grudge, profile.MaximumAllianceGrudge));
        }

        /// <summary>
        /// Multiplies demands for bad history, from 1.0 up to 1.9. Two broken agreements and four
        /// missed demands give 1 + 0.2 + 0.12 = 1.32.
        /// </summary>
        static decimal HistoryDemandFactor(DiplomacyV2RelationState state)
        {
            decimal weighted = state.BrokenAgreements * 0.10m
                + state.MissedDemands * 0.03m
                + state.BreachPoints * 0.003m
                + state.FailedNegotiations * 0.015m
                + state.ObservedAllianceAbandonments * 0.05m;
            return 1m + Math.Min(0.90m, Math.Max(0m, weighted));
        }

        static DiplomacyV2GiftMemory GiftMemory(DiplomacyV2RelationState state, int goodId)
        {
            // A missing list is created on first use.
            if (state.GiftMemory == null) state.GiftMemory = new List<DiplomacyV2GiftMemory>();
            DiplomacyV2GiftMemory memory = state.GiftMemory.FirstOrDefault(value => value.GoodId == goodId);
            if (memory != null) return memory;
            if (state.GiftMemory.Count >= MaximumGiftMemories)
            {
                // When all slots are used, the memory with the oldest last gift day is evicted,
                // with the lowest good id breaking ties.
                DiplomacyV2GiftMemory forgotten = state.GiftMemory.OrderBy(value => value.LastGiftDay)
                    .ThenBy(value => value.GoodId).First();
                state.GiftMemory.Remove(forgotten);
            }
            memory = new DiplomacyV2GiftMemory { GoodId = goodId };
            state.GiftMemory.Add(memory);
            return memory;
        }

        /// <summary>
        /// Category map by good id: 15 is Gold, 17–24 Weapons, 3 and 14 Luxury, 9–13 and 16 Food,
        /// and every other id Materials.
        /// </summary>
        internal static DiplomacyV2GoodCategory GoodCategory(int goodId)
        {
            if (goodId == 15) return DiplomacyV2GoodCategory.Gold;
            if (goodId >= 17 && goodId <= 24) return DiplomacyV2GoodCategory.Weapons;
            if (goodId == 3 || goodId == 14) return DiplomacyV2GoodCategory.Luxury;
            if (goodId == 9 || goodId == 10 || goodId == 11
                || goodId == 12 || goodId == 13 || goodId == 16)
                return DiplomacyV2GoodCategory.Food;
            return DiplomacyV2GoodCategory.Materials;
        }

        /// <summary>
        /// Any category not listed falls back to the materials percentage.
        /// </summary>
        static int CategoryGiftPercent(DiplomacyV2Personality profile, DiplomacyV2GoodCategory category)
        {
            switch (category)
            {
                case DiplomacyV2GoodCategory.Food: return profile.FoodGiftPercent;
                case DiplomacyV2GoodCategory.Luxury: return profile.LuxuryGiftPercent;
                case DiplomacyV2GoodCategory.Weapons: return profile.WeaponsGiftPercent;
                case DiplomacyV2GoodCategory.Gold: return profile.GoldGiftPercent;
                default: return profile.MaterialsGiftPercent;
            }
        }

        /// <summary>
        /// Daily decay: positive momentum keeps 94% and negative momentum 96%, and each gift memory
        /// keeps 93% of its recent raw value. This comes on top of the linear fade applied when the
        /// next gift arrives.
        /// </summary>
        static void ProcessMemoryDay(DiplomacyV2RelationState state, int day)
        {
            state.PositiveMomentum = Clamp100(state.PositiveMomentum * 0.94m);
            state.NegativeMomentum = Clamp100(state.NegativeMomentum * 0.96m);
            // A missing list is replaced by an empty one, leaving no memory to age that day.
            if (state.GiftMemory == null) { state.GiftMemory = new List<DiplomacyV2GiftMemory>(); return; }
            foreach (DiplomacyV2GiftMemory memory in state.GiftMemory)
            {
                // A memory gifted on this day or later is skipped, so a gift is not decayed on its
                // own day.
                if (memory.LastGiftDay >= day) continue;
                memory.RecentRawValue *= 0.93m;
                // Values below 0.01 snap to 0.
                if (memory.RecentRawValue < 0.01m) memory.RecentRawValue = 0m;
            }
        }

        /// <summary>
        /// Days between maintenance checks: the personality base, plus 14 at reliability 80 or
        /// more, plus 4 per support streak step up to 30, minus one day per 8 dependency up to 14,
        /// never below 60. Base 70, reliability 85, streak 3 and dependency 40 give 70 + 14 + 12 -
        /// 5 = 91.
        /// </summary>
        static int MaintenanceInterval(DiplomacyV2RelationState state)
        {
            DiplomacyV2Personality profile = Profile(state);
            int reliabilityBonus = state.Reliability >= 80m ? 14 : 0;
            int streakBonus = Math.Min(30, state.FulfilledSupportStreak * 4);
            int dependencyPenalty = Math.Min(14,
                (int)Math.Floor(state.StrategicDependency / 8m));
            return Math.Max(60, profile.MaintenanceIntervalDays + reliabilityBonus
                + streakBonus - dependencyPenalty);
        }

        /// <summary>
        /// Credit needed to cover one period: a personality percentage of target raised by
        /// dependency/500. Five percent of 500 at dependency 50 is 27.5, and the result is at least
        /// 1.
        /// </summary>
        static decimal ProactiveSupportThreshold(DiplomacyV2RelationState state, int target)
        {
            DiplomacyV2Personality profile = Profile(state);
            return Math.Max(1m, target * profile.ProactiveSupportPercent / 100m
                * (1m + state.StrategicDependency / 500m));
        }

        /// <summary>
        /// Breach points restitution cannot remove, derived from lifetime breach counts and capped
        /// at 250.
        /// </summary>
        static int PermanentBreachFloor(DiplomacyV2RelationState state)
        {
            return Math.Min(250, state.ManualTreatyEnds * 5
                + state.TreacherousAttacks * 14
                + state.MilitaryIncursions * 10
                + state.AllianceAbandonments * 20
                + state.ObservedAllianceAbandonments * 4);
        }

        /// <summary>
        /// The grudge floor is 35% of that, at most 60. Two treacherous attacks give 28 × 0.35 =
        /// 9.8.
        /// </summary>
        static decimal PermanentGrudgeFloor(DiplomacyV2RelationState state)
        {
            return Math.Min(60m, PermanentBreachFloor(state) * 0.35m);
        }

        /// <summary>
        /// Each breach point lowers the ceiling by 0.52, never below 65, and trust above the new
        /// ceiling is cut down to it.
        /// </summary>
        static void RefreshTrustCeiling(DiplomacyV2RelationState state)
        {
            state.TrustCeiling = Clamp(100m - state.BreachPoints * 0.52m, 65m, 100m);
            state.Trust = ClampToTrustCeiling(state, state.Trust);
        }

        /// <summary>
        /// Clamps to the range from 0 to the ceiling, with the ceiling itself held within 0–100.
        /// </summary>
        static decimal ClampToTrustCeiling(DiplomacyV2RelationState state, decimal value)
        {
            return Clamp(value, 0m, Clamp(state.TrustCeiling, 0m, 100m));
        }

        /// <summary>
        /// Negative relief is ignored, and grudge never falls below the permanent floor.
        /// </summary>
        static decimal RelieveGrudge(DiplomacyV2RelationState state, decimal relief)
        {
            return Clamp100(Math.Max(PermanentGrudgeFloor(state), state.Grudge - Math.Max(0m, relief)));
        }

        /// <summary>
        /// Saturating addition for historical totals: negative inputs throw, and the comparison
        /// avoids forming a sum beyond the cap, returning the cap instead.
        /// </summary>
        static decimal AddHistoricalValue(decimal current, decimal addition)
        {
            if (current < 0m || addition < 0m) throw new ArgumentOutOfRangeException("addition");
            return Math.Min(MaximumHistoricalValue, current > MaximumHistoricalValue - addition
                ? MaximumHistoricalValue : current + addition);
        }

        /// <summary>
        /// Records the event and its day and adds 2 positive momentum.
        /// </summary>
        static void MarkPositive(DiplomacyV2RelationState state, DiplomacyV2EventKind kind, int day)
        {
            state.LastEvent = kind; state.LastEventDay = day; state.LastPositiveEventDay = day;
            state.PositiveMomentum = Clamp100(state.PositiveMomentum + 2m);
        }

        /// <summary>
        /// Records the event and its day and adds the weight to negative momentum; negative weights
        /// add nothing.
        /// </summary>
        static void MarkNegative(DiplomacyV2RelationState state, DiplomacyV2EventKind kind, int day, decimal weight)
        {
            state.LastEvent = kind; state.LastEventDay = day; state.LastNegativeEventDay = day;
            state.NegativeMomentum = Clamp100(state.NegativeMomentum + Math.Max(0m, weight));
        }

        /// <summary>
        /// Goodwill equals the full target when the relation is alliance-ready, and otherwise the
        /// relationship score's share of target; a score of 56 at target 500 gives 280. A target
        /// below 1 throws before any write.
        /// </summary>
        static void SyncGoodwill(RelationState relation, int target)
        {
            if (target < 1) throw new ArgumentOutOfRangeException("target");
            DiplomacyV2RelationState state = RequireAdvanced(relation);
            relation.Goodwill = CanFormAllianceWithoutStage(relation)
                ? target : target * RelationshipScore(state) / 100m;
        }

        static DiplomacyRequestResult Result(DiplomacyRequestOutcome outcome)
        {
            return new DiplomacyRequestResult { Outcome = outcome };
        }

        /// <summary>
        /// Every V2 operation needs an initialized V2 state, and missing state raises
        /// InvalidOperationException.
        /// </summary>
        static DiplomacyV2RelationState RequireAdvanced(RelationState relation)
        {
            if (relation == null || relation.V2 == null)
                throw new InvalidOperationException("diplomacy V2 relation is not initialized");
            return relation.V2;
        }

        static DiplomacyV2Personality Profile(DiplomacyV2RelationState state)
        {
            // The profile is looked up on every call rather than stored, so a personality change
            // from RebindPersonality takes effect at once.
            return DiplomacyV2PersonalityCatalog.Get(state.Personality);
        }

        /// <summary>
        /// Shared argument check; an invalid day and a target below 1 are both reported under
        /// gameDay.
        /// </summary>
        static void RequireBase(RelationState relation, int gameDay, int target)
        {
            if (relation == null || string.IsNullOrEmpty(relation.CoalitionId)) throw new ArgumentNullException("relation");
            if (!DiplomacyLogicalClock.IsValidSavedDay(gameDay) || target < 1) throw new ArgumentOutOfRangeException("gameDay");
        }

        static void RequireRules(DiplomacyRules rules)
        {
            // Rules count as valid only when Validate returns null.
            if (rules == null || rules.Validate() != null) throw new InvalidOperationException("diplomacy rules are invalid");
        }

        /// <summary>
        /// Score range check used throughout ValidateAdvanced.
        /// </summary>
        static bool InRange(decimal value) { return value >= 0m && value <= 100m; }

        /// <summary>
        /// Sendable goods are ids 2, 3, 4, 6, 7 and 9–24; gift input, gift memories and the stored
        /// last gift good are all checked against this set.
        /// </summary>
        static bool IsSendableGiftGood(int goodId)
        {
            return goodId == 2 || goodId == 3 || goodId == 4 || goodId == 6 || goodId == 7
                || (goodId >= 9 && goodId <= 24);
        }
        static decimal Clamp100(decimal value) { return Clamp(value, 0m, 100m); }
        static decimal Clamp(decimal value, decimal minimum, decimal maximum) { return Math.Max(minimum, Math.Min(maximum, value)); }
    }
}
