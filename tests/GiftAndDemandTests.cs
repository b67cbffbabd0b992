/*
 * Drives goods through the diplomacy panel and checks both how they move and how they are
 * credited. A gift to a non-ally moves atomically and is credited once, at its amount times a
 * frozen unit value. A gift to an ally goes through the game's own send and is verified; when the
 * game never confirms it, the transfer is redone atomically exactly once. Demands are asked for,
 * paid only when stock covers every item, or declined. The helpers parse the panel printout by
 * element name, recompute the frozen price and count log occurrences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CrusaderDE;
using HarmonyLib;
using R3;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.Player;
using SHCDESE.Interop;
using StandIn;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>Giving goods to a lord (ally and not), paying or declining a demand, from the Host's panel.</summary>
    public class GiftAndDemandTests
    {
        const int Wood = (int)eGoods.Wood, Bread = (int)eGoods.Bread;

        /// <summary>The text of a named element in what the panel printed.</summary>
        static string Element(string output, string name)
        {
            // Matches the name, one state word such as Visible, then quoted text, and returns that
            // text; the space after the name stops a longer name with the same prefix from
            // matching, and an element printed without quotes fails the assert.
            Match match = Regex.Match(output, "\\b" + name + " \\w+ \"([^\"]*)\"");
            Assert.True(match.Success, name + " not shown");
            return match.Groups[1].Value;
        }

        static int Gratitude(string panel)
        {
            // Takes the first run of digits in the gratitude element's text; int.Parse throws if
            // that text holds no digits.
            return int.Parse(Regex.Match(Element(panel, "CrusaderDiplomacyV2Gratitude"), "\\d+").Value);
        }

        static int FrozenPrice(int good)
        {
            // Recomputes the per-unit value the confirmation logs from the good's default trade
            // sell price, so an expected value is the amount times this.
            return DiplomacyBalance.UnitValueFromBaseSellPrice(
                GamePlayerManagerAPI.Instance.GetDefaultTradeBasePrice((eGoods)good).SellPrice);
        }

        static int Count(string text, string part)
        {
            // Regex.Escape keeps the pipes in log text literal, and counted matches do not
            // overlap.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void GiftToANonAllyMovesTheGoodsOnceAttestedAndIsCredited()
        {
            using (HostSession host = new HostSession("start 4", "frames 5"))
            {
                // There are no team commands, so every lord is hostile; roster entry 2 is player
                // 4, coalition team:4.
                string before = host.Run("panel", "click 2", "panel");
                int wood1 = World.GoodAmount(1, Wood), wood4 = World.GoodAmount(4, Wood);
                var taken = new List<string>();
                var added = new List<string>();
                // The subscriptions are disposed right after the confirm, so the lists hold only
                // this gift's resource events: one subtraction from player 1 and one addition to
                // player 4, both in the Before phase.
                using (PlayerR3EventHooks.OnPlayerSubtractResource.Observable.Subscribe(e =>
                    taken.Add(e.Phase + ":" + e.PlayerId + ":" + (int)e.Good + ":" + e.Amount)))
                using (PlayerR3EventHooks.OnPlayerAddResource.Observable.Subscribe(e =>
                    added.Add(e.Phase + ":" + e.PlayerId + ":" + (int)e.Good + ":" + e.Amount)))
                    host.Run("click Send", "pick Wood 10", "click ConfirmGoods");
                Assert.Equal(new[] { "Before:1:" + Wood + ":10" }, taken);
                Assert.Equal(new[] { "Before:4:" + Wood + ":10" }, added);

                // The confirmation arrives in later frames, with value 10 × FrozenPrice(Wood) and
                // a thank-you tag.
                string first = host.Run("frames 5");
                Assert.Contains("status=confirmed|transport=atomic|coalition=team:4|good=" + Wood + "|amount=10|value=" +
                    (10 * FrozenPrice(Wood)) + "|", first);
                Assert.Contains("tag=SK_THANK_GOODS", first);
                Assert.Equal(wood1 - 10, World.GoodAmount(1, Wood));
                Assert.Equal(wood4 + 10, World.GoodAmount(4, Wood));

                // The goods order closed the panel; a second gift of another good, credited at its own frozen value.
                string second = host.Run("panel", "click Send", "pick Bread 20", "click ConfirmGoods", "frames 5");
                Assert.Contains("good=" + Bread + "|amount=20|value=" + (20 * FrozenPrice(Bread)) + "|", second);
                string after = host.Run("panel");
                Assert.Equal(wood1 - 10, World.GoodAmount(1, Wood));
                // The wood confirmation appears only once in the whole output, so the first gift
                // is not credited again when the bread gift goes through.
                Assert.Equal(1, Count(host.Output, "status=confirmed|transport=atomic|coalition=team:4|good=" + Wood));
                Assert.True(Gratitude(after) > Gratitude(before), "gratitude did not rise: " + Gratitude(after));
            }
        }

        [Fact]
        public void GiftToAnAllyGoesThroughTheGamesSendAndIsVerified()
        {
            // Roster entry 0 is the ally, player 2, whose Send opens the game's own send view
            // rather than taking the atomic path.
            using (HostSession host = new HostSession("team 2 1", "start 4", "frames 5", "panel", "click 0"))
            {
                int wood1 = World.GoodAmount(1, Wood), wood2 = World.GoodAmount(2, Wood);
                host.Run("click Send");
                Assert.True(MainViewModel.Instance.Allies_SendGoodsViewVis, "the game's send view did not open");
                string sent = host.Run("pick Wood 10", "click ConfirmGoods", "frames 3");
                // Counted to show that the game's send ran exactly once.
                Assert.Equal(1, Count(sent, "goods: player 1 sends 10 Wood to player 2"));
                Assert.Contains("status=native_allied_confirmed", sent);
                Assert.Contains("status=confirmed|transport=native_allied|coalition=team:1|good=" + Wood + "|amount=10|", sent);
                Assert.Equal(wood1 - 10, World.GoodAmount(1, Wood));
                Assert.Equal(wood2 + 10, World.GoodAmount(2, Wood));
            }
        }

        static bool DropSendGoods(Enums.GameActionCommand command, ref int __result)
        {
            // As a Harmony prefix, returning false skips GameAction and hands back __result 0, but
            // only for SendGoods; every other command runs as usual.
            if (command != Enums.GameActionCommand.SendGoods) return true;
            __result = 0;
            return false;
        }

        [Fact]
        public void AnAllyTransferTheGameNeverConfirmsIsRolledBackAndRetriedOnceAtomically()
        {
            // The unique id lets UnpatchAll remove only this test's patch; the finally block
            // removes it even when an assert fails, since the patch would otherwise stay on
            // GameAction for the rest of the process.
            var harmony = new Harmony("Tests.GiftAndDemand.DropSendGoods");
            using (HostSession host = new HostSession("team 2 1", "start 4", "frames 5", "panel", "click 0"))
            {
                int wood1 = World.GoodAmount(1, Wood), wood2 = World.GoodAmount(2, Wood);
                harmony.Patch(AccessTools.Method(typeof(EngineInterface), "GameAction"),
                    prefix: new HarmonyMethod(typeof(GiftAndDemandTests), nameof(DropSendGoods)));
                try
                {
                    // The first 20 frames only show the native send starting; the next 20 judge it
                    // failed, stage the atomic fallback once and confirm it.
                    string started = host.Run("click Send", "pick Wood 10", "click ConfirmGoods", "frames 20");
                    Assert.Contains("status=native_allied_started", started);
                    Assert.DoesNotContain("status=confirmed", started);
                    string judged = host.Run("frames 20");
                    Assert.Contains("status=native_allied_failed", judged);
                    Assert.Equal(1, Count(judged, "status=atomic_allied_fallback_staged"));
                    Assert.Contains("status=confirmed|transport=atomic_allied_fallback|coalition=team:1|good=" + Wood, judged);
                }
                finally
                {
                    harmony.UnpatchAll(harmony.Id);
                }
                // Each stock moved by exactly 10 in net, so the failed native send and the
                // fallback did not both take effect.
                Assert.Equal(wood1 - 10, World.GoodAmount(1, Wood));
                Assert.Equal(wood2 + 10, World.GoodAmount(2, Wood));
            }
        }

        [Fact]
        public void MoreGoodsThanHeldMovesNothing()
        {
            using (HostSession host = new HostSession("team 2 1", "start 4", "frames 5", "panel", "click 0"))
            {
                int wood1 = World.GoodAmount(1, Wood), wood2 = World.GoodAmount(2, Wood), wood3 = World.GoodAmount(3, Wood);
                // Asking for one more wood than player 1 holds stops the ally path at a popup, and
                // no send is printed.
                string ally = host.Run("click Send", "pick Wood " + (wood1 + 1), "click ConfirmGoods", "frames 3", "popup");
                Assert.Contains("popup: Diplomacy: Not enough goods.", ally);
                Assert.DoesNotContain("sends", ally);
                host.Run("ok");
                // A lord who is not an ally: the atomic transfer refuses before any goods move.
                string other = host.Run("panel", "click 1", "click Send", "pick Wood " + (wood1 + 1), "click ConfirmGoods", "frames 3");
                Assert.Contains("status=failed_closed|reason=insufficient_sender_stock|target=3", other);
                Assert.Equal(wood1, World.GoodAmount(1, Wood));
                Assert.Equal(wood2, World.GoodAmount(2, Wood));
                Assert.Equal(wood3, World.GoodAmount(3, Wood));
            }
        }

        /// <summary>Asks lord 4 for terms; returns the demanded goods and amounts from the lord's answer.</summary>
        static Dictionary<int, int> AskForTerms(HostSession host)
        {
            string answer = host.Run("panel", "click 2", "click Request", "frames 3");
            Assert.Contains("tag=SK_REQUEST_GOODS", answer);
            Assert.Contains("|status=issued|", answer);
            // Takes the text between the speaker's colon and the first em dash, then reads
            // amount-name pairs keyed by the good id from Translate.GoodByName. For example, "30
            // Wood, 20 Stone —" would give Wood 30 and Stone 20. ToDictionary throws
            // ArgumentException if a good is named twice.
            string terms = Regex.Match(answer, "popup: Diplomacy: [^:]*: ([^—]*) —").Groups[1].Value;
            Dictionary<int, int> demand = Regex.Matches(terms, "(\\d+) (\\w+)").Cast<Match>().ToDictionary(
                match => Translate.GoodByName(match.Groups[2].Value), match => int.Parse(match.Groups[1].Value));
            Assert.NotEmpty(demand);
            host.Run("ok");
            return demand;
        }

        [Fact]
        public void ADemandIsPaidWholeOnceTheStockSufficesAndItsConsequenceFollows()
        {
            using (HostSession host = new HostSession("start 4", "frames 5"))
            {
                Dictionary<int, int> demand = AskForTerms(host);
                // Asking before the stock suffices only brings up the list of what is missing.
                string missing = host.Run("panel", "click Request", "frames 3");
                Assert.Contains("popup: Diplomacy: Missing:", missing);
                host.Run("ok");
                // Each good is topped up to its due plus 5; after paying, exactly 5 must be left
                // with player 1 and lord 4 must gain exactly the due, so the demand is taken
                // whole.
                foreach (KeyValuePair<int, int> line in demand)
                    host.Run("give 1 " + line.Key + " " + (line.Value + 5));
                // Snapshotted in Keys order; the Zip below pairs it with Values, which an
                // unchanged Dictionary enumerates in the same order.
                int[] before4 = demand.Keys.Select(good => World.GoodAmount(4, good)).ToArray();

                string paid = host.Run("panel", "click Request", "frames 5");
                Assert.Contains("demand_package|coalition=team:4|status=complete|items=" + demand.Count, paid);
                Assert.Contains("event=agreement|coalition=team:4|kind=truce|status=formed", paid);
                Assert.Contains("popup: Diplomacy: Truce agreed.", paid);
                // Select(good => 5) builds one expected 5 for each demanded good.
                Assert.Equal(demand.Keys.Select(good => 5), demand.Keys.Select(good => World.GoodAmount(1, good)));
                Assert.Equal(before4.Zip(demand.Values, (had, due) => had + due),
                    demand.Keys.Select(good => World.GoodAmount(4, good)));
                host.Run("ok");
                Assert.StartsWith("Truce", Element(host.Run("panel"), "CrusaderDiplomacyV2Agreement"));
            }
        }

        [Fact]
        public void ADeclinedDemandCostsTrustAndSuspendsTalks()
        {
            using (HostSession host = new HostSession("start 4", "frames 5"))
            {
                AskForTerms(host);
                string asked = host.Run("panel");
                Assert.Equal("Decline demand", Element(asked, "CrusaderDiplomacyV2DeclineDemandLabel"));
                // Captured so the decline can be shown to take no goods.
                string stock = host.Run("stock 1");

                string declined = host.Run("click Diplomacy:DeclineDemand", "frames 3");
                // Player 4 is shown as Lord 3; declining suspends talks and changes the trust
                // line.
                Assert.Contains("event=demand|coalition=team:4|status=declined|player=4", declined);
                Assert.Contains("popup: Diplomacy: Lord 3: The demand has been rejected.", declined);
                host.Run("ok");
                string after = host.Run("panel");
                Assert.StartsWith("Talks suspended", Element(after, "CrusaderDiplomacyV2Agreement"));
                Assert.NotEqual(Element(asked, "CrusaderDiplomacyV2AttitudeLine1"), Element(after, "CrusaderDiplomacyV2AttitudeLine1"));
                Assert.Equal(stock, host.Run("stock 1"));
            }
        }
    }
}
