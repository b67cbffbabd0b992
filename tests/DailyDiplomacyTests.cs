/*
 * Scripts a HostSession through day jumps to check the daily diplomacy pass. Each day is processed
 * for every relation, an ally's gratitude decays only after its grace, and a truce ends on its
 * last day. An unpaid support demand becomes an ultimatum that either ends or keeps the alliance,
 * and allies trade goods on request. The helpers read the feature's private relations by coalition
 * key and turn a rule's absolute day into a relative day command. Relations fetched early are
 * asserted after later runs, which holds only because the feature updates them in place.
 */
using System.Collections.Generic;
using System.Globalization;
using SHCDESE.Interop;
using StandIn;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each game day moves diplomacy on (decay, expiry, support demands, ultimatums), and goods requests
    /// between allies. Player 2 is a starting ally (team 1), players 3 and 4 stay hostile.
    /// </summary>
    public class DailyDiplomacyTests
    {
        /// <summary>
        /// The team command runs before start, so player 2 begins the map allied; the frames run
        /// before any relation is read.
        /// </summary>
        private static readonly string[] StartWithAlly = { "team 2 1", "start 4", "frames 5" };

        private static RelationState Relation(string coalition)
        {
            // The Dictionary indexer throws KeyNotFoundException if no relation has the given key,
            // such as team:1 or team:3.
            return HostSession.FeatureField<Dictionary<string, RelationState>>("_relations")[coalition];
        }

        private static string Days(int until)
        {
            // With World.Day 12 and until 40 this yields "day 28"; World.Day moves on every jump,
            // so the command is built right before each run.
            return "day " + (until - World.Day).ToString(CultureInfo.InvariantCulture);
        }

        [Fact]
        public void EachDayIsProcessedOnceGoodwillDecaysAfterItsGraceAndATruceExpires()
        {
            using (HostSession host = new HostSession(StartWithAlly))
            {
                // A truce with player 3: its terms are asked for, then paid.
                host.Run("give 1 Hops 10", "give 1 Wheat 10", "panel", "click 1", "click Request", "ok", "click Request", "frames 3", "ok");
                // Player 2 shares team 1 with the player, so its key is team:1, while player 3
                // keeps team 3.
                RelationState ally = Relation("team:1"), enemy = Relation("team:3");
                Assert.Equal(DiplomacyV2AgreementKind.Truce, enemy.V2.Agreement);
                decimal gratitude = ally.V2.Gratitude;

                // Landing exactly on the grace's last day must process that day yet leave
                // gratitude unchanged, so decay starts only after the grace.
                host.Run(Days(ally.AllianceGraceUntilDay));
                Assert.Equal(World.Day, HostSession.FeatureField<int>("_lastProcessedDay"));
                Assert.Equal(World.Day, ally.LastProcessedDay);
                Assert.Equal(gratitude, ally.V2.Gratitude);
                host.Run("day 5");
                Assert.True(ally.V2.Gratitude < gratitude);
                // The hostile relation advances too, so the daily pass covers every relation and
                // not only allies.
                Assert.Equal(World.Day, enemy.LastProcessedDay);

                // One day short of AgreementUntilDay nothing expires; the single step below lands
                // on that day and ends the truce.
                string before = host.Run(Days(enemy.V2.AgreementUntilDay - 1));
                Assert.DoesNotContain("status=expired", before);
                string expiry = host.Run("day 1");
                Assert.Contains("popup: Diplomacy: The agreement has expired.", expiry);
                Assert.Contains("event=agreement|coalition=team:3|status=expired", expiry);
                Assert.Equal(DiplomacyV2AgreementKind.None, enemy.V2.Agreement);
            }
        }

        /// <summary>Runs days until the ally's support demand went unmet and became an ultimatum.</summary>
        private static RelationState RunToUltimatum(HostSession host)
        {
            RelationState ally = Relation("team:1");
            // The support request creates ally.Demand, so its ExpiresDay can only be read after
            // this run.
            string support = host.Run(Days(ally.V2.MaintenanceDueDay));
            Assert.Contains("event=support|coalition=team:1|status=requested", support);
            Assert.Contains("popup: Diplomacy: Requested support:", support);
            host.Run("ok");
            // Left unpaid until its expiry, the same demand is turned into an ultimatum.
            string ultimatum = host.Run(Days(ally.Demand.ExpiresDay));
            Assert.Contains("event=ultimatum|coalition=team:1|status=issued", ultimatum);
            Assert.Contains("popup: Diplomacy: Your ally has issued a final demand.", ultimatum);
            host.Run("ok");
            Assert.True(ally.Demand.IsUltimatum);
            return ally;
        }

        [Fact]
        public void AnUnmetSupportDemandBecomesAnUltimatumThatEndsTheAlliance()
        {
            using (HostSession host = new HostSession(StartWithAlly))
            {
                RelationState ally = RunToUltimatum(host);
                Assert.Equal(1, World.Players[2].Team);

                // ExpiresDay now holds the ultimatum's own deadline; once it passes, the ally
                // breaks off and player 2 returns to its own team 2.
                string end = host.Run(Days(ally.Demand.ExpiresDay), "frames 3");
                Assert.Contains("event=break|coalition=team:1|actor=ai|reason=v2_ultimatum_expired", end);
                Assert.Contains("popup: Diplomacy: The opponent has ended the alliance.", end);
                Assert.Equal(2, World.Players[2].Team);
                Assert.False(ally.Allied);
            }
        }

        [Fact]
        public void AFulfilledUltimatumKeepsTheAllianceInGoodStanding()
        {
            using (HostSession host = new HostSession(StartWithAlly))
            {
                RelationState ally = RunToUltimatum(host);
                // Kept because fulfilling the ultimatum sets Demand to null.
                int expires = ally.Demand.ExpiresDay;
                foreach (DemandItem item in ally.Demand.Items)
                    host.Run("give 1 " + item.GoodId.ToString(CultureInfo.InvariantCulture) + " " + item.RequiredAmount.ToString(CultureInfo.InvariantCulture));

                string paid = host.Run("panel", "click Request", "frames 3");
                Assert.Contains("event=ultimatum|coalition=team:1|status=fulfilled", paid);
                Assert.Contains("popup: Diplomacy: The final demand was fulfilled. The alliance remains in force.", paid);
                Assert.Null(ally.Demand);
                Assert.Equal(0, ally.V2.MaintenanceWarningLevel);

                // Five days past the old deadline there is still no break, and the maintenance due
                // day has moved into the future.
                string later = host.Run(Days(expires + 5));
                Assert.DoesNotContain("event=break", later);
                Assert.Equal(1, World.Players[2].Team);
                Assert.True(ally.V2.MaintenanceDueDay > World.Day);
            }
        }

        [Fact]
        public void AnAllyAnswersTheRequestDialogAndAnAisRequestReachesThePlayer()
        {
            using (HostSession host = new HostSession(StartWithAlly))
            {
                // Both players start with 100 wood, so the 10 given shows as 110 and 90.
                string given = host.Run("panel", "click Request", "pick Wood 10", "click ConfirmGoods");
                Assert.Contains("goods: Player 2 gives 10 Wood", given);
                Assert.Equal(110, World.GoodAmount(1, (int)eGoods.Wood));
                Assert.Equal(90, World.GoodAmount(2, (int)eGoods.Wood));

                string refused = host.Run("panel", "click Request", "pick Iron 50", "click ConfirmGoods");
                Assert.Contains("goods: Player 2 cannot spare 50 Iron", refused);
                Assert.Equal(20, World.GoodAmount(1, (int)eGoods.Iron));

                // The AI's request is let through and then appears in request slot 0 with a stone
                // icon.
                Assert.Contains("airequest 2 Stone 5 -> went on", host.Run("airequest 2 Stone 5", "frames 2"));
                Assert.Contains("EuropeDiplomacyRequested0 Visible [icon:Stone]", host.Run("panel"));
            }
        }

        [Fact]
        public void AVassalMayNotBegGoodsFromItsOverlord()
        {
            // Lord 1 asks for stone, then submits under the player's siege: his request ends and he may ask no more.
            using (HostSession host = VassalageTests.Vassal("airequest 2 Stone 5"))
            {
                // Output holds everything printed since the session began, including the request
                // that ended during the setup run by Vassal.
                Assert.Contains("request: player 2 no longer asks for goods", host.Output);
                Assert.Contains("airequest 2 Stone 5 -> stopped by the plug-in", host.Run("airequest 2 Stone 5"));
                Assert.Equal(0, World.Players[2].RequestGood);
            }
            // A contract with the player as vassal only comes from a save, so it is set up through the plug-in's internals.
            using (HostSession host = new HostSession(StartWithAlly))
            {
                Assert.True(DiplomacyV2Vassalage.Establish(Relation("team:1"), 1, 2, 1, World.Day));
                host.Run("frames 2", "panel", "click Request", "pick Wood 10", "click ConfirmGoods");
                // With the player bound as vassal, the request dialog stays shut and both wood
                // stocks stay at 100.
                Assert.False(CrusaderDE.MainViewModel.Instance.Allies_RequestGoodsViewVis);
                Assert.Equal(100, World.GoodAmount(1, (int)eGoods.Wood));
                Assert.Equal(100, World.GoodAmount(2, (int)eGoods.Wood));
            }
        }
    }
}
