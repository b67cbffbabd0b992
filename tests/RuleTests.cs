/*
 * Calls the diplomacy rule layer directly, with no host session, and passes every day number
 * explicitly so each deadline can be hit on its exact day. A shared DiplomacyRules instance and a
 * single need are fed to the state machine. Tribute, submission, staged decisions, personalities,
 * combat zones, castle boundaries and presentation events are each checked through their own
 * static entry points. Relations come from a helper that initializes them and, for allies, also
 * begins the alliance on the same day.
 */
using System;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The diplomacy rule layer on its own: relations, demands, alliances, vassalage, decisions.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// One rules instance is shared by every test here; it is internal so other test classes
        /// can reach it too.
        /// </summary>
        internal static readonly DiplomacyRules Rules = new DiplomacyRules();
        /// <summary>
        /// A single need: good 2 at full relative need and a unit value of 10, handed to alliance
        /// requests and to the daily pass.
        /// </summary>
        internal static readonly GoodNeed[] Needs = { new GoodNeed { GoodId = 2, RelativeNeed = 1m, UnitValue = 10 } };

        internal static RelationState Relation(string id, int day, int target, bool allied,
            DiplomacyV2PersonalityKind personality = DiplomacyV2PersonalityKind.Honorable)
        {
            // LastProcessedDay starts at the creation day, and an allied relation also has its
            // alliance begun on that same day.
            var relation = new RelationState { CoalitionId = id, LastProcessedDay = day };
            DiplomacyV2StateMachine.Initialize(relation, day, target, personality, 2, allied);
            if (allied) DiplomacyV2StateMachine.BeginAlliance(relation, day, true, Rules);
            return relation;
        }

        [Fact]
        public void GiftsAreCreditedAtTheirMeritAndRepeatsCountLess()
        {
            RelationState relation = Relation("team:2", 0, 1000, false);
            // Honorable: 96% gift basis, materials 105%, no need 70%: 100 * 0.96 * 1.05 * 0.7.
            DiplomacyV2GiftResult first = DiplomacyV2StateMachine.RecordGiftDetailed(
                relation, 0, 2, 100m, 1000, 50, "map", null, true, Rules);
            // Decimal arithmetic keeps the product exact: 100 × 0.96 = 96, × 1.05 = 100.8, × 0.7 =
            // 70.56.
            Assert.Equal(70.56m, first.CreditedValue);
            Assert.Equal(0, relation.LastGiftDay);
            Assert.True(relation.Goodwill > 0m);
            // The same gift one day later is credited less than the first.
            DiplomacyV2GiftResult repeat = DiplomacyV2StateMachine.RecordGiftDetailed(
                relation, 1, 2, 100m, 1000, 50, "map", null, true, Rules);
            Assert.True(repeat.CreditedValue < first.CreditedValue);
        }

        [Fact]
        public void AbandoningAnAllianceLocksTalksAndOwesRestitution()
        {
            RelationState relation = Relation("team:2", 0, 1000, true);
            DiplomacyV2StateMachine.BreakAlliance(relation, 30, 1000, DiplomacyV2BreachKind.PlayerAllianceAbandonment, Rules);
            Assert.False(relation.Allied);
            Assert.False(relation.StartingAlliance);
            Assert.Null(relation.Demand);
            Assert.Equal(DiplomacyV2AgreementKind.None, relation.V2.Agreement);
            Assert.Equal(DiplomacyV2NegotiationStage.Blocked, relation.V2.Stage);
            // Breaking on day 30 blocks both talks and spontaneous offers until day 120, 90 days
            // later.
            Assert.Equal(120, relation.RelationshipBlockedUntilDay);
            Assert.Equal(120, relation.SpontaneousOfferBlockedUntilDay);
            Assert.True(relation.V2.RestitutionOutstandingValue > 0m);
            // Day 119 is still locked and day 120 is open, so the block's end day is the first
            // allowed day, and the first request on it asks for restitution.
            Assert.Equal(DiplomacyRequestOutcome.Locked,
                DiplomacyV2StateMachine.RequestAlliance(relation, 119, 1000, true, Needs, Rules).Outcome);
            Assert.Equal(DiplomacyV2DemandPurpose.Restitution,
                DiplomacyV2StateMachine.RequestAlliance(relation, 120, 1000, true, Needs, Rules).Demand.V2Purpose);
        }

        [Fact]
        public void ADeliveredDemandIsResolvedNotMissedOnceItsDayPasses()
        {
            RelationState relation = Relation("team:2", 0, 1000, false);
            // A gift is recorded first; then every item of the alliance demand is delivered in
            // full before its expiry day is processed.
            DiplomacyV2StateMachine.RecordGiftDetailed(relation, 0, 2, 300m, 1000, 50, "map", null, true, Rules);
            GoodsDemand demand = DiplomacyV2StateMachine.RequestAlliance(relation, 0, 1000, true, Needs, Rules).Demand;
            foreach (DemandItem item in demand.Items) demand.ApplyDelivery(item.GoodId, item.RequiredAmount);
            // Processing the expiry day keeps the same delivered demand, a new request returns
            // that same object, no miss is counted, and resolving the demand forms a truce.
            DiplomacyV2StateMachine.ProcessDay(relation, demand.ExpiresDay, 1000, 50, Needs, Rules);
            Assert.Same(demand, relation.Demand);
            Assert.Same(demand, DiplomacyV2StateMachine.RequestAlliance(relation, demand.ExpiresDay, 1000, true, Needs, Rules).Demand);
            Assert.Equal(0, relation.V2.MissedDemands);
            Assert.Equal(DiplomacyV2DemandResolution.TruceFormed,
                DiplomacyV2StateMachine.ResolveCompletedDemand(relation, demand.ExpiresDay, 1000, Rules));
        }

        [Fact]
        public void ATributeMissCountsOnlyAfterItsGraceAndAPaymentEndsTheStreak()
        {
            RelationState relation = Relation("player:2", 0, 1000, true);
            Assert.True(DiplomacyV2Vassalage.Establish(relation, 2, 1, 1, 10));
            DiplomacyV2RelationState state = relation.V2;
            // Goods 5 and 8 can't be asked as tribute.
            Assert.False(DiplomacyV2Tribute.Arrange(state, 5, 100, 20, 10));
            // With a 20-day tribute arranged on day 10, the first due day is 30. A miss on day 34
            // is not counted and leaves the due day at 30; one on day 35 is counted and moves it
            // to 50.
            Assert.True(DiplomacyV2Tribute.Arrange(state, 15, 100, 20, 10));
            Assert.False(DiplomacyV2Tribute.RegisterMiss(state, 34));
            Assert.Equal(30, state.TributeNextDueDay);
            Assert.False(DiplomacyV2Tribute.RegisterMiss(state, 35));
            Assert.Equal(50, state.TributeNextDueDay);
            // After a payment the next miss is the first of a new streak.
            DiplomacyV2Tribute.RegisterPayment(state, 52);
            // After the payment on day 52, a miss on day 75 starts a new streak and returns false.
            Assert.False(DiplomacyV2Tribute.RegisterMiss(state, 75));
            // A five-day tribute missed on its grace deadline is due again that day, and a second miss breaks.
            Assert.True(DiplomacyV2Tribute.Arrange(state, 15, 100, 5, 80));
            Assert.False(DiplomacyV2Tribute.RegisterMiss(state, 90));
            Assert.Equal(90, state.TributeNextDueDay);
            Assert.True(DiplomacyV2Tribute.RegisterMiss(state, 95));
        }

        [Fact]
        public void SubmissionIsAssessedFromSustainedPressure()
        {
            RelationState relation = Relation("player:2", 0, 1000, false);
            // Lord 1 is Yielding: band 1 suffices after 5 days, at 50% plus a 10% bonus.
            Assert.Equal(1, DiplomacyV2Submission.PressureBand(1, 6000, 1500, 12, 900, 300));
            // Lowering the second argument from 6000 to 5000 drops the band from 1 to 0.
            Assert.Equal(0, DiplomacyV2Submission.PressureBand(1, 5000, 1500, 12, 900, 300));
            // Before any pressure has been observed, the assessment waits for the daily check.
            Assert.Equal(DiplomacyV2SubmissionAvailability.AwaitingDailyAssessment, DiplomacyV2Submission.Assess(
                relation, 0, 1, 1, true, 1, DiplomacyV2SubmissionOfferOrigin.AiOffer).Availability);
            for (int day = 0; day < 5; day++)
            {
                // ObservePressure returns true only on day 4, the fifth observed day; on days 0 to
                // 3 the assessment reports that pressure is still developing.
                Assert.Equal(day == 4, DiplomacyV2Submission.ObservePressure(relation.V2, day, 1, 1, true));
                if (day < 4)
                    Assert.Equal(DiplomacyV2SubmissionAvailability.PressureDeveloping, DiplomacyV2Submission.Assess(
                        relation, day, 1, 1, true, 1, DiplomacyV2SubmissionOfferOrigin.AiOffer).Availability);
            }
            DiplomacyV2SubmissionAssessment ready = DiplomacyV2Submission.Assess(
                relation, 4, 1, 1, true, 1, DiplomacyV2SubmissionOfferOrigin.AiOffer);
            Assert.Equal(DiplomacyV2SubmissionAvailability.AwaitingOffer, ready.Availability);
            // On day 4 an attempt becomes possible, with a 60 percent chance.
            Assert.True(ready.CanAttempt);
            Assert.Equal(60, ready.ChancePercent);
            // With false as the fifth argument, the same day reports NoRemainingOpponent instead
            // of the ready state.
            Assert.Equal(DiplomacyV2SubmissionAvailability.NoRemainingOpponent,
                DiplomacyV2Submission.Assess(relation, 4, 1, 1, false, 1, DiplomacyV2SubmissionOfferOrigin.AiOffer).Availability);
        }

        [Fact]
        public void AStagedDecisionNoLongerMatchesOnceTheRelationChanged()
        {
            RelationState relation = Relation("team:2", 0, 1000, true);
            var coalition = new CoalitionState
            {
                CoalitionId = "team:2", MemberPlayerIds = new[] { 2, 3 }, OriginalTeams = new[] { 2, 2 },
                StartingAlly = true, Allied = true, Target = 1000
            };
            var kind = DiplomacyV2RelationshipDecisionKind.EndAlliance;
            // The contract is computed for EndAlliance; staging it as EndAgreement is refused, so
            // a contract stages only under its own kind.
            string contract = DiplomacyV2RelationshipDecisions.Contract(relation, coalition, 1, 2, kind);
            Assert.False(DiplomacyV2RelationshipDecisions.Stage(relation, coalition, 1, 2, 3,
                DiplomacyV2RelationshipDecisionKind.EndAgreement, contract));
            Assert.True(DiplomacyV2RelationshipDecisions.Stage(relation, coalition, 1, 2, 3, kind, contract));
            Assert.True(DiplomacyV2RelationshipDecisions.Matches(relation, coalition, 1, 3));
            DiplomacyV2RelationshipDecisions.Validate(relation, coalition, 1, 3);

            // Changing only the alliance grace day makes the staged decision stop matching, and
            // after Clear the old contract can no longer be staged either.
            relation.AllianceGraceUntilDay = 4;
            Assert.False(DiplomacyV2RelationshipDecisions.Matches(relation, coalition, 1, 3));
            DiplomacyV2RelationshipDecisions.Clear(relation.V2);
            Assert.False(DiplomacyV2RelationshipDecisions.Stage(relation, coalition, 1, 2, 3, kind, contract));
        }

        [Fact]
        public void PersonalitiesFollowTheCatalogueAndTheLordsSignals()
        {
            // Pacifist has no catalogue entry, so Get throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => DiplomacyV2PersonalityCatalog.Get(DiplomacyV2PersonalityKind.Pacifist));
            Assert.Equal(DiplomacyV2PersonalityKind.Demanding, DiplomacyV2PersonalityCatalog.SelectForLord(4, 90).Kind);
            Assert.Equal(DiplomacyV2PersonalityKind.Mercantile, DiplomacyV2PersonalityCatalog.SelectForLord(5, 10).Kind);
            Assert.Equal(DiplomacyV2PersonalityKind.Opportunistic, DiplomacyV2PersonalityCatalog.SelectForLord(-3, 50).Kind);
            // SelectForLord is checked both with two numbers and with a full signal, whose
            // aggression, caution and send-goods margin decide the kind.
            Assert.Equal(DiplomacyV2PersonalityKind.Warlike, DiplomacyV2PersonalityCatalog.SelectForLord(
                new DiplomacyV2PersonalitySignal { LordId = 1, Aggression = 80, MilitaryOrientation = 60, Caution = 50, SendGoodsMargin = 90 }).Kind);
            Assert.Equal(DiplomacyV2PersonalityKind.Loyal, DiplomacyV2PersonalityCatalog.SelectForLord(
                new DiplomacyV2PersonalitySignal { LordId = 1, Caution = 60, SendGoodsMargin = 30, Aggression = 40 }).Kind);
        }

        [Fact]
        public void TreatiesAndZonesDecideWhatCombatIsProtected()
        {
            // A truce protects when the first flag is false but not when it is true; a trade pact
            // at 10, 10 and an alliance give no protection here.
            Assert.True(DiplomacyV2CombatRules.TreatyProtects(false, DiplomacyV2AgreementKind.Truce, 10, 9));
            Assert.False(DiplomacyV2CombatRules.TreatyProtects(false, DiplomacyV2AgreementKind.TradePact, 10, 10));
            Assert.False(DiplomacyV2CombatRules.TreatyProtects(true, DiplomacyV2AgreementKind.Truce, 10, 9));
            Assert.False(DiplomacyV2CombatRules.TreatyProtects(false, DiplomacyV2AgreementKind.Alliance, 10, 9));
            // A force of 12 with 0 counts as substantial; 10 with 200 does not.
            Assert.True(DiplomacyV2CombatRules.IsSubstantialForce(12, 0));
            Assert.False(DiplomacyV2CombatRules.IsSubstantialForce(10, 200));
            int x, y;
            // A keep at 0, 0 gives no centre; at 3, 5 the centre's x is 28.
            Assert.False(DiplomacyV2CombatRules.TryKeepCenter(0, 0, 400, out x, out y));
            Assert.True(DiplomacyV2CombatRules.TryKeepCenter(3, 5, 400, out x, out y));
            Assert.Equal(28, x);
            // Along x, the zone includes a point 144 units from the centre and excludes one at
            // 145.
            Assert.True(DiplomacyV2CombatRules.InsideZone(x + 144, y, x, y, DiplomacyV2CombatRules.IntimateZoneSquaredRadiusWorld));
            Assert.False(DiplomacyV2CombatRules.InsideZone(x + 145, y, x, y, DiplomacyV2CombatRules.IntimateZoneSquaredRadiusWorld));
        }

        [Fact]
        public void ACastleBoundaryHoldsTheKeepsGroundAndNotAFarOutpost()
        {
            // Keeps are indexed by player id, and only player 2 has one, at tile 100, 100.
            var keeps = new DiplomacyCastleBoundary.Point?[9];
            keeps[2] = new DiplomacyCastleBoundary.Point(100, 100);
            var builder = new DiplomacyCastleBoundaryBuilder(keeps);
            for (int ty = 0; ty < DiplomacyCastleBoundaryBuilder.Width; ty++)
                for (int tx = 0; tx < DiplomacyCastleBoundaryBuilder.Width; tx++)
                {
                    // Player 2 owns a 16 by 16 tile castle square around the keep and a 6 by 6
                    // outpost far off, at tiles 300 to 305.
                    bool castle = tx >= 95 && tx <= 110 && ty >= 95 && ty <= 110;
                    bool outpost = tx >= 300 && tx <= 305 && ty >= 300 && ty <= 305;
                    if (castle || outpost) builder.Observe(tx, ty, 2);
                }
            // The cursor is set to the full tile count, and then the geometry runs in steps of
            // 8192 until the builder reports Complete.
            builder.NativeCursor = DiplomacyCastleBoundaryBuilder.Width * DiplomacyCastleBoundaryBuilder.Width;
            while (!builder.Complete) builder.StepGeometry(8192);
            DiplomacyCastleBoundary boundary = builder.Result[2];
            Func<int, int> world = DiplomacyV2CombatRules.TileCenterWorld;
            // Tile 113 is inside even though it lies beyond the observed edge at 110, tile 115 is
            // outside, and the outpost is not part of the boundary.
            Assert.True(boundary.ContainsWorld(world(105), world(105)));
            Assert.True(boundary.ContainsWorld(world(113), world(100)));
            Assert.False(boundary.ContainsWorld(world(115), world(100)));
            Assert.False(boundary.ContainsWorld(world(302), world(302)));
        }

        [Fact]
        public void PresentationEventsCarryOnlyValidFacts()
        {
            var reference = new DiplomacyPresentationReference("tribute", goodId: 15, amount: 100, payerPlayerId: 2, recipientPlayerId: 1);
            DiplomacyPresentationEvent paid = DiplomacyPresentationEvent.Create(DiplomacyPresentationEventKind.TributePaid,
                1, 30, 2, 5, 1, "player:2", "tribute_due", reference);
            // With valid facts, Create names the event tribute.paid.
            Assert.Equal("tribute.paid", paid.Name);
            // Create returns null instead of an event when the first number is 0, when the
            // reference names payer 9 in place of 2, or when the kind is unknown.
            Assert.Null(DiplomacyPresentationEvent.Create(DiplomacyPresentationEventKind.TributePaid,
                0, 30, 2, 5, 1, "player:2", "tribute_due", reference));
            Assert.Null(DiplomacyPresentationEvent.Create(DiplomacyPresentationEventKind.TributePaid,
                1, 30, 2, 5, 1, "player:2", "tribute_due", new DiplomacyPresentationReference("tribute", payerPlayerId: 9)));
            Assert.Null(DiplomacyPresentationEvent.Create((DiplomacyPresentationEventKind)99,
                1, 30, 2, null, 1, "player:2", "tribute_due", reference));
        }
    }
}
