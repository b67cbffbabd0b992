/*
 * Tests the V1 and V2 diplomacy save codecs against states built in memory by State, without a
 * running game. Each test builds a save, serializes and deserializes it, and checks the fields it
 * cares about. Most also check that writing the read state again gives the same bytes. Damaged
 * input is made by flipping one bit in a copy, and must fail with InvalidDataException. The last
 * two tests cover turning a V1 payload into V2 and the inactive marker, which neither codec will
 * load and which never falls back to V1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The V1 and V2 save formats: round trips, integrity, migration and the inactive marker.
    /// Local player 1; "team:2" is players 2 and 3, "player:4" a lone lord.
    /// </summary>
    public class SaveCodecTests
    {
        /// <summary>
        /// The same rule set RuleTests uses, so targets and grace periods computed here agree with
        /// the ones the state machines compute.
        /// </summary>
        static readonly DiplomacyRules Rules = RuleTests.Rules;

        /// <summary>
        /// Local player 1 is allied with team:2 only when allied is true. withV2 chooses between
        /// relations built by RuleTests.Relation and bare V1 relations, with BeginAlliance applied
        /// only where allied.
        /// </summary>
        static DiplomacySaveV1 State(bool allied, bool withV2)
        {
            var state = new DiplomacySaveV1 { MapFingerprint = "map", RosterFingerprint = "roster", LocalPlayerId = 1 };
            // Enumerable.Range(9, 16) yields goods 9 to 24, so 21 goods get a frozen price in
            // total.
            foreach (int good in new[] { 2, 3, 4, 6, 7 }.Concat(Enumerable.Range(9, 16)))
                state.FrozenPrices.Add(good, good == 15 ? 1 : 10);
            // When allied, player 1 is put on team 2 beside players 2 and 3. Otherwise it gets 0,
            // the same value as lone player 4.
            int localTeam = allied ? 2 : 0;
            foreach (var team in new Dictionary<int, int> { { 1, localTeam }, { 2, 2 }, { 3, 2 }, { 4, 0 } })
            {
                state.TeamPartition.Add(team.Key, team.Value);
                // The current and original partitions start identical, so the saved state records
                // no team change yet.
                state.OriginalTeamPartition.Add(team.Key, team.Value);
            }
            // team:2 has members 2 and 3, both originally on team 2. It counts as allied and as a
            // starting ally only when allied is true.
            state.Coalitions.Add(Coalition("team:2", new[] { 2, 3 }, new[] { 2, 2 }, allied));
            state.Coalitions.Add(Coalition("player:4", new[] { 4 }, new[] { 0 }, false));
            foreach (CoalitionState coalition in state.Coalitions)
            {
                // A V1 relation carries only its id and day 0 unless the alliance branch below
                // fills it in.
                var relation = new RelationState { CoalitionId = coalition.CoalitionId, LastProcessedDay = 0 };
                if (withV2)
                {
                    // The V2 path takes the whole relation, including its V2 block, from
                    // RuleTests.Relation, using the coalition's target and allied flag.
                    relation = RuleTests.Relation(coalition.CoalitionId, 0, coalition.Target, coalition.Allied);
                }
                else if (coalition.Allied)
                {
                    // For a V1 alliance, goodwill is raised to the target before BeginAlliance
                    // runs on day 0. The first test expects a grace period that lasts until day
                    // 20.
                    relation.Goodwill = coalition.Target;
                    DiplomacyStateMachine.BeginAlliance(relation, 0, true, Rules);
                }
                state.Relations.Add(relation);
            }
            return state;
        }

        /// <summary>
        /// Every coalition has the same Economy 3000, Military 2000 and margin 50, so all of them
        /// share one target from CalculateTarget.
        /// </summary>
        static CoalitionState Coalition(string id, int[] members, int[] teams, bool allied)
        {
            return new CoalitionState
            {
                CoalitionId = id, MemberPlayerIds = members, OriginalTeams = teams, SendGoodsMargin = 50,
                Economy = 3000, Military = 2000, Target = DiplomacyBalance.CalculateTarget(3000, 2000, 50, Rules),
                StartingAlly = allied, Allied = allied
            };
        }

        /// <summary>
        /// Works on a clone, so the caller's payload stays valid for later asserts. XOR with 0x01
        /// flips only the lowest bit of the chosen byte.
        /// </summary>
        static byte[] Corrupt(byte[] payload, int index)
        {
            byte[] copy = (byte[])payload.Clone();
            copy[index] ^= 0x01;
            return copy;
        }

        [Fact]
        public void V1SavesRoundTripAndRefuseABrokenChecksum()
        {
            DiplomacySaveV1 state = State(true, false);
            byte[] payload = DiplomacySaveCodec.Serialize(state);
            DiplomacySaveV1 read = DiplomacySaveCodec.Deserialize(payload);
            Assert.True(read.Relations.Single(r => r.CoalitionId == "team:2").Allied);
            Assert.Equal(20, read.Relations.Single(r => r.CoalitionId == "team:2").AllianceGraceUntilDay);
            // Serializing the read state must give byte-for-byte the original payload, which shows
            // the round trip lost and reordered nothing.
            Assert.Equal(payload, DiplomacySaveCodec.Serialize(read));
            // One flipped bit at index 40 must be caught by the codec's integrity check.
            Assert.Throws<InvalidDataException>(() => DiplomacySaveCodec.Deserialize(Corrupt(payload, 40)));
            // Rules that do not hold are refused before anything is written.
            Assert.Throws<InvalidDataException>(() => DiplomacySaveCodec.Serialize(state, new DiplomacyRules { TargetMinimum = 0 }));
        }

        [Fact]
        public void V2SavesRoundTripAndRefuseABrokenChecksum()
        {
            DiplomacySaveV1 state = State(true, true);
            // Records a gift on Relations[1], the lone player:4 relation, so that its V2 block has
            // a last gift category to carry through the save.
            DiplomacyV2StateMachine.RecordGiftDetailed(state.Relations[1], 0, 2, 100m, state.Coalitions[1].Target, 50, "map", null, true, Rules);
            byte[] payload = DiplomacySaveV2Codec.Serialize(state);
            DiplomacySaveV1 read = DiplomacySaveV2Codec.Deserialize(payload);
            RelationState lone = read.Relations.Single(r => r.CoalitionId == "player:4");
            Assert.Equal(DiplomacyV2GoodCategory.Materials, lone.V2.LastGiftCategory);
            Assert.Equal(DiplomacyV2NegotiationStage.Allied, read.Relations.Single(r => r.CoalitionId == "team:2").V2.Stage);
            Assert.Equal(payload, DiplomacySaveV2Codec.Serialize(read));
            // The damaged byte lies 100 bytes before the end, well inside the V2 payload.
            Assert.Throws<InvalidDataException>(() => DiplomacySaveV2Codec.Deserialize(Corrupt(payload, payload.Length - 100)));
        }

        [Fact]
        public void APendingAiBreakAfterAnExpiredUltimatumIsSaved()
        {
            DiplomacySaveV1 state = State(true, true);
            RelationState allied = state.Relations[0];
            // Processing the allied relation on its maintenance due day is what leaves it holding
            // a demand.
            int day = allied.V2.MaintenanceDueDay;
            DiplomacyV2StateMachine.ProcessDay(allied, day, state.Coalitions[0].Target, 50, RuleTests.Needs, Rules);
            // Running to that demand's expiry replaces it with a new demand, which is saved below
            // as an Ultimatum.
            day = allied.Demand.ExpiresDay;
            DiplomacyV2StateMachine.ProcessDay(allied, day, state.Coalitions[0].Target, 50, RuleTests.Needs, Rules);
            // The ultimatum's own expiry is the day the break falls due.
            day = allied.Demand.ExpiresDay;
            foreach (RelationState relation in state.Relations)
                Assert.Equal(relation == allied, DiplomacyV2StateMachine.ProcessDay(relation, day, 1050, 50, RuleTests.Needs, Rules));
            state.LastProcessedDay = day;
            // The pending AI break moves player 1 to team 1 and player 4 to team 3. Its expected
            // partition is a copy of the current one, not a reference to it.
            state.PendingTeamTransition = new DiplomacyPendingTeamTransition
            {
                Kind = DiplomacyTeamTransitionKind.AiBreak, CoalitionId = "team:2", GameDay = day, Reason = "v2_ultimatum_expired",
                ExpectedPartition = new Dictionary<int, int>(state.TeamPartition),
                TargetPartition = new Dictionary<int, int> { { 1, 1 }, { 2, 2 }, { 3, 2 }, { 4, 3 } }
            };
            // Only the V2 codec is used here, so both the pending transition and the ultimatum
            // purpose must survive its round trip.
            DiplomacySaveV1 read = DiplomacySaveV2Codec.Deserialize(DiplomacySaveV2Codec.Serialize(state));
            Assert.Equal(DiplomacyTeamTransitionKind.AiBreak, read.PendingTeamTransition.Kind);
            Assert.Equal(DiplomacyV2DemandPurpose.Ultimatum, read.Relations.Single(r => r.CoalitionId == "team:2").Demand.V2Purpose);
        }

        [Fact]
        public void AV1SaveMigratesToV2AndKeepsItsAllianceTerms()
        {
            DiplomacySaveV1 state = State(false, false);
            RelationState lone = state.Relations.Single(r => r.CoalitionId == "player:4");
            lone.Goodwill = 300m;
            // Open V1 terms of 200 on the lone lord, whose goodwill is 300. Migration must turn
            // these into V2 alliance terms under a trade pact.
            lone.Demand = DiplomacyDemandPlanner.Create(200m, RuleTests.Needs, 0, false, Rules);
            byte[] legacy = DiplomacySaveCodec.Serialize(state);

            // MigrateLegacyPayload turns the V1 bytes into a V2 payload, which the ordinary V2
            // Deserialize then reads.
            DiplomacySaveV1 migrated = DiplomacySaveV2Codec.Deserialize(DiplomacySaveV2Codec.MigrateLegacyPayload(legacy));
            RelationState relation = migrated.Relations.Single(r => r.CoalitionId == "player:4");
            Assert.True(relation.V2.ImportedFromV1);
            Assert.Equal(DiplomacyV2AgreementKind.TradePact, relation.V2.Agreement);
            Assert.Equal(DiplomacyV2DemandPurpose.AllianceTerms, relation.Demand.V2Purpose);
        }

        [Fact]
        public void AnInactiveMarkerIsRecognisedAndNeverFallsBack()
        {
            // The marker is written by the V2 codec, yet the V1 codec's IsInactive recognises it
            // too.
            byte[] marker = DiplomacySaveV2Codec.SerializeInactive("map_inactive");
            Assert.True(DiplomacySaveCodec.IsInactive(marker));
            // With one bit flipped at index 20, the bytes are no longer taken as a marker.
            Assert.False(DiplomacySaveCodec.IsInactive(Corrupt(marker, 20)));
            // Both deserializers refuse the marker, and their messages name it as inactive.
            Assert.Contains("inactive", Assert.Throws<InvalidDataException>(() => DiplomacySaveV2Codec.Deserialize(marker)).Message);
            Assert.Contains("inactive", Assert.Throws<InvalidDataException>(() => DiplomacySaveCodec.Deserialize(marker)).Message);
            bool usedLegacy;
            string failure;
            byte[] legacy = DiplomacySaveCodec.Serialize(State(false, false));
            // Even with a valid legacy payload at hand, an inactive primary throws rather than
            // falling back to V1.
            Assert.ThrowsAny<Exception>(() => DiplomacySaveV2Codec.SelectPrimaryOrLegacyLoadPayload(
                marker, legacy, Rules, out usedLegacy, out failure));
        }
    }
}
