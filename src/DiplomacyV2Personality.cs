/*
 * Holds a fixed catalogue of seven diplomatic personality profiles and picks one for a lord. Each
 * profile bundles weights, starting values, gift valuations, deadlines and decay rates. Get looks
 * a kind up by its numeric value in the shared Profiles array. One selector reads only a lord id
 * and a send-goods margin; the other reads five clamped scores and tests them in a fixed order.
 * Both fall back to the lord id modulo the catalogue size when no rule fires, and both return the
 * shared instances themselves rather than copies.
 */
using System;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Raw inputs for the signal-based SelectForLord. The five scores are clamped to 0..100 before
    /// use, so an out-of-range value acts as the nearest bound. LordId is used unclamped, and only
    /// for the fallback pick.
    /// </summary>
    internal sealed class DiplomacyV2PersonalitySignal
    {
        internal int LordId;
        /// <summary>
        /// After clamping, this is compared against 76 for Demanding and against 35 or 36 for
        /// Honorable and Loyal. For example, 120 clamps to 100 and selects Demanding unless the
        /// Warlike rule fires first.
        /// </summary>
        internal int SendGoodsMargin;
        internal int CommerceOrientation;
        internal int MilitaryOrientation;
        internal int Aggression;
        internal int Caution;
    }

    /// <summary>
    /// One profile of tuning numbers. Instances are built only in the catalogue below and are
    /// handed out by reference, so writing a field changes it for every lord holding that profile.
    /// </summary>
    internal sealed class DiplomacyV2Personality
    {
        /// <summary>
        /// Get looks profiles up by array position, not by this field. This value should therefore
        /// name the kind whose numeric value equals the profile's position, or Get(kind).Kind will
        /// differ from kind.
        /// </summary>
        internal DiplomacyV2PersonalityKind Kind;
        // Score weights; together they sum to 100.
        internal int TrustWeight;
        internal int GratitudeWeight;
        internal int RespectWeight;
        internal int GrudgeWeight;
        // Initial relationship state and gift/demand scaling.
        internal int InitialTrust;
        internal int InitialRespect;
        internal int InitialGrudge;
        /// <summary>
        /// In basis points, where 10000 means 100 percent; the catalogue spans 8500 (Wary) to 12400
        /// (Mercantile).
        /// </summary>
        internal int GiftBasisPoints;
        /// <summary>
        /// Also in basis points; Loyal's 8600 is the lowest and Demanding's 13000 the highest in
        /// the catalogue.
        /// </summary>
        internal int DemandBasisPoints;
        internal int RepeatedGiftFloorPercent;
        // Per-resource-class gift valuation.
        internal int MaterialsGiftPercent;
        internal int FoodGiftPercent;
        internal int LuxuryGiftPercent;
        internal int WeaponsGiftPercent;
        internal int GoldGiftPercent;
        // Request psychology.
        internal int TrustResponsePercent;
        internal int GratitudeResponsePercent;
        internal int RespectResponsePercent;
        internal int GrudgeReliefPercent;
        // Alliance thresholds and demand sizes.
        internal int AllianceThreshold;
        internal int MinimumAllianceTrust;
        internal int MaximumAllianceGrudge;
        internal int CourtshipDemandPercent;
        internal int TradeDemandPercent;
        internal int AllianceDemandPercent;
        // Declared contract horizons and patience.
        internal int TruceDays;
        internal int TradePactDays;
        internal int NegotiationDeadlineDays;
        internal int MaintenanceIntervalDays;
        internal int SupportDeadlineDays;
        internal int UltimatumDeadlineDays;
        internal int SupportDemandPercent;
        internal int UltimatumDemandPercent;
        internal int ProactiveSupportPercent;
        internal int RequestPatienceDays;
        internal int BreachSensitivityPercent;
        // Per-day decay and recovery (basis points) and situational weights.
        internal int GratitudeDecayBasisPoints;
        /// <summary>
        /// As an example of the per-day scale, 9 basis points is 0.09 percent.
        /// </summary>
        internal int TrustDecayBasisPoints;
        internal int GrudgeRecoveryBasisPoints;
        internal int ThreatWeightPercent;
        internal int DependencyWeightPercent;
        // Signed offer-chance adjustment, in tenths of a percentage point.
        internal int OfferChanceAdjustmentTenthsPercent;
    }

    internal static class DiplomacyV2PersonalityCatalog
    {
        /// <summary>
        /// The order of these seven profiles is load-bearing. Get indexes this array by the kind's
        /// numeric value, and both selector fallbacks index it by lord id modulo its length, so
        /// reordering or adding a profile changes which profile lords receive.
        /// </summary>
        private static readonly DiplomacyV2Personality[] Profiles = new[]
        {
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Honorable,
                TrustWeight=39, GratitudeWeight=15, RespectWeight=24, GrudgeWeight=22,
                InitialTrust=15, InitialRespect=25, InitialGrudge=8,
                GiftBasisPoints=9600, DemandBasisPoints=9000,
                RepeatedGiftFloorPercent=55,
                MaterialsGiftPercent=105, FoodGiftPercent=100,
                LuxuryGiftPercent=85, WeaponsGiftPercent=105,
                GoldGiftPercent=90, TrustResponsePercent=125,
                GratitudeResponsePercent=90, RespectResponsePercent=105,
                GrudgeReliefPercent=85, AllianceThreshold=76,
                MinimumAllianceTrust=58, MaximumAllianceGrudge=30,
                CourtshipDemandPercent=12, TradeDemandPercent=16,
                AllianceDemandPercent=20, TruceDays=75,
                TradePactDays=180, NegotiationDeadlineDays=42,
                MaintenanceIntervalDays=150, SupportDeadlineDays=42,
                UltimatumDeadlineDays=35, SupportDemandPercent=9,
                UltimatumDemandPercent=14, ProactiveSupportPercent=8,
                RequestPatienceDays=28, BreachSensitivityPercent=125,
                GratitudeDecayBasisPoints=28, TrustDecayBasisPoints=9,
                GrudgeRecoveryBasisPoints=10, ThreatWeightPercent=90,
                DependencyWeightPercent=100, OfferChanceAdjustmentTenthsPercent=80 },
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Mercantile,
                TrustWeight=22, GratitudeWeight=40, RespectWeight=17, GrudgeWeight=21,
                InitialTrust=10, InitialRespect=20, InitialGrudge=10,
                GiftBasisPoints=12400, DemandBasisPoints=9200,
                RepeatedGiftFloorPercent=42,
                MaterialsGiftPercent=115, FoodGiftPercent=105,
                LuxuryGiftPercent=125, WeaponsGiftPercent=90,
                GoldGiftPercent=120, TrustResponsePercent=90,
                GratitudeResponsePercent=135, RespectResponsePercent=80,
                GrudgeReliefPercent=105, AllianceThreshold=77,
                MinimumAllianceTrust=50, MaximumAllianceGrudge=35,
                CourtshipDemandPercent=14, TradeDemandPercent=15,
                AllianceDemandPercent=20, TruceDays=60,
                TradePactDays=210, NegotiationDeadlineDays=35,
                MaintenanceIntervalDays=120, SupportDeadlineDays=35,
                UltimatumDeadlineDays=30, SupportDemandPercent=10,
                UltimatumDemandPercent=16, ProactiveSupportPercent=7,
                RequestPatienceDays=21, BreachSensitivityPercent=100,
                GratitudeDecayBasisPoints=38, TrustDecayBasisPoints=10,
                GrudgeRecoveryBasisPoints=13, ThreatWeightPercent=85,
                DependencyWeightPercent=115, OfferChanceAdjustmentTenthsPercent=110 },
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Wary,
                TrustWeight=42, GratitudeWeight=13, RespectWeight=20, GrudgeWeight=25,
                InitialTrust=6, InitialRespect=22, InitialGrudge=20,
                GiftBasisPoints=8500, DemandBasisPoints=11200,
                RepeatedGiftFloorPercent=62,
                MaterialsGiftPercent=110, FoodGiftPercent=110,
                LuxuryGiftPercent=75, WeaponsGiftPercent=100,
                GoldGiftPercent=90, TrustResponsePercent=70,
                GratitudeResponsePercent=85, RespectResponsePercent=95,
                GrudgeReliefPercent=65, AllianceThreshold=85,
                MinimumAllianceTrust=68, MaximumAllianceGrudge=20,
                CourtshipDemandPercent=16, TradeDemandPercent=20,
                AllianceDemandPercent=25, TruceDays=45,
                TradePactDays=150, NegotiationDeadlineDays=45,
                MaintenanceIntervalDays=135, SupportDeadlineDays=42,
                UltimatumDeadlineDays=35, SupportDemandPercent=10,
                UltimatumDemandPercent=17, ProactiveSupportPercent=8,
                RequestPatienceDays=35, BreachSensitivityPercent=145,
                GratitudeDecayBasisPoints=25, TrustDecayBasisPoints=8,
                GrudgeRecoveryBasisPoints=6, ThreatWeightPercent=135,
                DependencyWeightPercent=85, OfferChanceAdjustmentTenthsPercent=-90 },
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Warlike,
                TrustWeight=15, GratitudeWeight=10, RespectWeight=53, GrudgeWeight=22,
                InitialTrust=8, InitialRespect=30, InitialGrudge=13,
                GiftBasisPoints=8800, DemandBasisPoints=11400,
                RepeatedGiftFloorPercent=48,
                MaterialsGiftPercent=95, FoodGiftPercent=90,
                LuxuryGiftPercent=70, WeaponsGiftPercent=135,
                GoldGiftPercent=95, TrustResponsePercent=75,
                GratitudeResponsePercent=75, RespectResponsePercent=145,
                GrudgeReliefPercent=75, AllianceThreshold=82,
                MinimumAllianceTrust=45, MaximumAllianceGrudge=30,
                CourtshipDemandPercent=15, TradeDemandPercent=19,
                AllianceDemandPercent=24, TruceDays=40,
                TradePactDays=120, NegotiationDeadlineDays=30,
                MaintenanceIntervalDays=90, SupportDeadlineDays=30,
                UltimatumDeadlineDays=24, SupportDemandPercent=13,
                UltimatumDemandPercent=21, ProactiveSupportPercent=10,
                RequestPatienceDays=21, BreachSensitivityPercent=110,
                GratitudeDecayBasisPoints=36, TrustDecayBasisPoints=13,
                GrudgeRecoveryBasisPoints=10, ThreatWeightPercent=75,
                DependencyWeightPercent=125, OfferChanceAdjustmentTenthsPercent=-40 },
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Opportunistic,
                TrustWeight=17, GratitudeWeight=23, RespectWeight=43, GrudgeWeight=17,
                InitialTrust=8, InitialRespect=24, InitialGrudge=12,
                GiftBasisPoints=10500, DemandBasisPoints=10600,
                RepeatedGiftFloorPercent=42,
                MaterialsGiftPercent=100, FoodGiftPercent=95,
                LuxuryGiftPercent=105, WeaponsGiftPercent=115,
                GoldGiftPercent=115, TrustResponsePercent=80,
                GratitudeResponsePercent=105, RespectResponsePercent=125,
                GrudgeReliefPercent=100, AllianceThreshold=79,
                MinimumAllianceTrust=44, MaximumAllianceGrudge=40,
                CourtshipDemandPercent=14, TradeDemandPercent=18,
                AllianceDemandPercent=22, TruceDays=45,
                TradePactDays=135, NegotiationDeadlineDays=30,
                MaintenanceIntervalDays=80, SupportDeadlineDays=28,
                UltimatumDeadlineDays=21, SupportDemandPercent=12,
                UltimatumDemandPercent=20, ProactiveSupportPercent=9,
                RequestPatienceDays=21, BreachSensitivityPercent=85,
                GratitudeDecayBasisPoints=42, TrustDecayBasisPoints=15,
                GrudgeRecoveryBasisPoints=16, ThreatWeightPercent=80,
                DependencyWeightPercent=145, OfferChanceAdjustmentTenthsPercent=35 },
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Loyal,
                TrustWeight=46, GratitudeWeight=20, RespectWeight=16, GrudgeWeight=18,
                InitialTrust=13, InitialRespect=20, InitialGrudge=8,
                GiftBasisPoints=10000, DemandBasisPoints=8600,
                RepeatedGiftFloorPercent=58,
                MaterialsGiftPercent=100, FoodGiftPercent=115,
                LuxuryGiftPercent=95, WeaponsGiftPercent=100,
                GoldGiftPercent=90, TrustResponsePercent=135,
                GratitudeResponsePercent=105, RespectResponsePercent=85,
                GrudgeReliefPercent=115, AllianceThreshold=75,
                MinimumAllianceTrust=60, MaximumAllianceGrudge=33,
                CourtshipDemandPercent=11, TradeDemandPercent=15,
                AllianceDemandPercent=19, TruceDays=90,
                TradePactDays=240, NegotiationDeadlineDays=45,
                MaintenanceIntervalDays=180, SupportDeadlineDays=49,
                UltimatumDeadlineDays=42, SupportDemandPercent=8,
                UltimatumDemandPercent=12, ProactiveSupportPercent=7,
                RequestPatienceDays=35, BreachSensitivityPercent=135,
                GratitudeDecayBasisPoints=20, TrustDecayBasisPoints=6,
                GrudgeRecoveryBasisPoints=8, ThreatWeightPercent=95,
                DependencyWeightPercent=90, OfferChanceAdjustmentTenthsPercent=90 },
            new DiplomacyV2Personality { Kind=DiplomacyV2PersonalityKind.Demanding,
                TrustWeight=23, GratitudeWeight=36, RespectWeight=18, GrudgeWeight=23,
                InitialTrust=7, InitialRespect=22, InitialGrudge=14,
                GiftBasisPoints=11400, DemandBasisPoints=13000,
                RepeatedGiftFloorPercent=38,
                MaterialsGiftPercent=105, FoodGiftPercent=95,
                LuxuryGiftPercent=115, WeaponsGiftPercent=110,
                GoldGiftPercent=125, TrustResponsePercent=80,
                GratitudeResponsePercent=120, RespectResponsePercent=85,
                GrudgeReliefPercent=75, AllianceThreshold=82,
                MinimumAllianceTrust=54, MaximumAllianceGrudge=27,
                CourtshipDemandPercent=17, TradeDemandPercent=22,
                AllianceDemandPercent=28, TruceDays=40,
                TradePactDays=120, NegotiationDeadlineDays=28,
                MaintenanceIntervalDays=75, SupportDeadlineDays=28,
                UltimatumDeadlineDays=21, SupportDemandPercent=15,
                UltimatumDemandPercent=24, ProactiveSupportPercent=11,
                RequestPatienceDays=21, BreachSensitivityPercent=115,
                GratitudeDecayBasisPoints=48, TrustDecayBasisPoints=16,
                GrudgeRecoveryBasisPoints=9, ThreatWeightPercent=110,
                DependencyWeightPercent=115, OfferChanceAdjustmentTenthsPercent=-25 }
        };

        /// <summary>
        /// Converts the kind to its integer value and returns the profile at that position. It
        /// throws ArgumentOutOfRangeException for values outside the array, such as a cast integer
        /// that names no defined kind.
        /// </summary>
        internal static DiplomacyV2Personality Get(DiplomacyV2PersonalityKind kind)
        {
            int index = (int)kind;
            if (index < 0 || index >= Profiles.Length)
                throw new ArgumentOutOfRangeException("kind");
            // Returns the shared instance itself, so repeated calls for one kind yield the same
            // object.
            return Profiles[index];
        }

        /// <summary>
        /// Picks by margin band first and otherwise by id. After ClampMargin, a margin of at least
        /// 80 gives Demanding for even ids and Wary for odd ids, and a margin of at most 20 gives
        /// Honorable or Mercantile the same way. Anything in between uses the id fallback.
        /// </summary>
        internal static DiplomacyV2Personality SelectForLord(int lordId, int sendGoodsMargin)
        {
            int margin = DiplomacyBalance.ClampMargin(sendGoodsMargin);
            // Parity is read with a bitwise AND, so negative ids work too: -3 & 1 is 1 and counts
            // as odd.
            if (margin >= 80)
                return Get((lordId & 1) == 0 ? DiplomacyV2PersonalityKind.Demanding :
                    DiplomacyV2PersonalityKind.Wary);
            if (margin <= 20)
                return Get((lordId & 1) == 0 ? DiplomacyV2PersonalityKind.Honorable :
                    DiplomacyV2PersonalityKind.Mercantile);
            // For example, lord 10 gives 10 % 7 = 3, the fourth profile. C# remainders keep the
            // sign of the dividend, so -3 % 7 is -3, and the next line shifts it to 4.
            int index = lordId % Profiles.Length;
            if (index < 0) index += Profiles.Length;
            return Profiles[index];
        }

        /// <summary>
        /// Tests the rules in a fixed order and returns on the first match, so earlier rules win
        /// over later ones. For example, aggression 75, military 60, caution 60 and margin 90
        /// yields Warlike, not Demanding, because the Warlike check runs first. A null signal
        /// throws ArgumentNullException.
        /// </summary>
        internal static DiplomacyV2Personality SelectForLord(
            DiplomacyV2PersonalitySignal signal)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            // Each score is clamped to 0..100, so 150 behaves like 100 and -5 like 0.
            int margin = ClampSignal(signal.SendGoodsMargin);
            int commerce = ClampSignal(signal.CommerceOrientation);
            int military = ClampSignal(signal.MilitaryOrientation);
            int aggression = ClampSignal(signal.Aggression);
            int caution = ClampSignal(signal.Caution);

            // Warlike needs aggression at least ten points above caution; aggression 80 with
            // caution 75 fails this and falls through to the later rules.
            if (aggression >= 70 && military >= 55 && aggression >= caution + 10)
                return Get(DiplomacyV2PersonalityKind.Warlike);
            if (margin >= 76)
                return Get(DiplomacyV2PersonalityKind.Demanding);
            // Wary mirrors the Warlike test with a twelve-point lead of caution over aggression,
            // for example caution 80 and aggression 60.
            if (caution >= 72 && caution >= aggression + 12)
                return Get(DiplomacyV2PersonalityKind.Wary);
            // A military score of 68 or more blocks Mercantile even with strong commerce.
            if (commerce >= 72 && military < 68)
                return Get(DiplomacyV2PersonalityKind.Mercantile);
            // Loyal and Honorable both need a low margin, but Loyal runs first and also needs
            // caution of at least 60 and aggression under 58. With low aggression, margin 30 and
            // caution 50 skip Loyal and land on Honorable.
            if (caution >= 60 && margin <= 36 && aggression < 58)
                return Get(DiplomacyV2PersonalityKind.Loyal);
            if (aggression >= 55 && commerce >= 52)
                return Get(DiplomacyV2PersonalityKind.Opportunistic);
            if (margin <= 35)
                return Get(DiplomacyV2PersonalityKind.Honorable);

            // Reached when no rule fires, for example when all five scores are 50. It uses the raw
            // LordId with the same sign correction as the other overload.
            int index = signal.LordId % Profiles.Length;
            if (index < 0) index += Profiles.Length;
            return Profiles[index];
        }

        /// <summary>
        /// Clamps to the closed range 0..100 with Min and then Max.
        /// </summary>
        private static int ClampSignal(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }
    }

    /// <summary>
    /// Record of recent gifts of one good received by a lord.
    /// </summary>
    internal sealed class DiplomacyV2GiftMemory
    {
        internal int GoodId;
        internal decimal RecentRawValue;
        internal decimal LifetimeCreditedValue;
        internal int ConsecutiveCount;
        /// <summary>
        /// Starts at -1 rather than the default 0.
        /// </summary>
        internal int LastGiftDay = -1;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, and because every field is an int or decimal
        /// value, the copy shares no state with the original.
        /// </summary>
        internal DiplomacyV2GiftMemory Clone()
        {
            return (DiplomacyV2GiftMemory)MemberwiseClone();
        }
    }
}
