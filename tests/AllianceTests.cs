/*
 * Drives a HostSession through scripted commands and checks three things: the text it prints, the
 * panel's element lines and the World teams. Every Run call continues the same session, so the
 * order of the commands is the order of play. The asserts on World read the state those commands
 * left. Map builds the starting session, and Ladder walks the selected lord from truce through
 * trade to alliance terms. AlliedWithTwoAndThreeReady chains them into a three-player state that
 * EndAllianceWithTwo and Gift change further. In the panel, "click 0" and "click 1" pick the lords
 * printed as Lord 1 and Lord 2, who are players 2 and 3.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Alliances from the Host: asking walks the demand ladder up to the alliance, AI offers are answered, alliances
    /// and agreements are ended; the game's teams follow.
    /// </summary>
    public class AllianceTests
    {
        /// <summary>
        /// Each name becomes one give line in Map, so player 1 holds 500 of every listed good
        /// before any demand is asked.
        /// </summary>
        static readonly string[] Goods =
        {
            "Wood", "Hops", "Stone", "Iron", "Pitch", "Wheat", "Bread", "Cheese", "Meat", "Apple", "Ale", "Flour",
            "Bow", "Crossbow", "Spear", "Pike", "Mace", "Sword", "LeatherArmour", "Armour",
        };

        /// <summary>A map of N players where player 1 has plenty of every good.</summary>
        static HostSession Map(int players)
        {
            // The session starts with five frames and ends with a panel, because Ladder's first
            // step clicks Request without opening the panel itself.
            var lines = new List<string> { "start " + players, "frames 5" };
            lines.AddRange(Goods.Select(good => "give 1 " + good + " 500"));
            lines.Add("panel");
            return new HostSession(lines.ToArray());
        }

        /// <summary>The selected lord's ladder: ask, pay the demand, wait out the talks; three times.</summary>
        static string Ladder(HostSession host)
        {
            // In each pass, the first Request shows the rung's terms and ok closes them. The
            // second Request pays, three frames let the answer arrive, ok closes the result, and
            // day 40 passes before the next rung. Three passes print the Truce, Trade and Alliance
            // terms in turn, and all printed text is returned so callers can search it.
            string printed = "";
            for (int step = 0; step < 3; step++)
                printed += host.Run("click Request", "ok", "click Request", "frames 3", "ok", "day 40");
            return printed;
        }

        /// <summary>Three players: allied with player 2; player 3 has met the alliance terms but must stay hostile.</summary>
        static HostSession AlliedWithTwoAndThreeReady()
        {
            HostSession host = Map(3);
            // The first ladder runs against the lord the opening panel shows, player 2, and ends
            // allied with it, as the teams check below confirms with 2=1.
            Ladder(host);
            // click 1 turns the second ladder to player 3. With player 2 allied, player 3 is the
            // last hostile AI, so its alliance is refused at the final rung although its terms are
            // met.
            host.Run("click 1");
            Assert.Contains("alliance terms are fulfilled, but one hostile AI coalition must remain", Ladder(host));
            // ok closes the refusal, so the session is returned with no popup open.
            host.Run("ok");
            Assert.Equal("teams: 1=1 2=1 3=3", Teams(host));
            return host;
        }

        /// <summary>
        /// Runs any setup commands first, such as an ok that closes a popup. It then returns the
        /// trimmed teams line for exact comparison; each pair in "teams: 1=1 2=1 3=3" is
        /// player=team.
        /// </summary>
        static string Teams(HostSession host, params string[] before)
        {
            host.Run(before);
            return host.Run("teams").Trim();
        }

        static string EndAllianceWithTwo(HostSession host)
        {
            // click 0 selects player 2 and Diplomacy:Break opens the confirmation. yes stages the
            // end, and the following three frames carry it out. The answer's output and the
            // frames' output are returned joined.
            host.Run("click 0", "panel", "click Diplomacy:Break");
            return host.Run("yes") + host.Run("frames 3", "ok");
        }

        static string Gift(HostSession host)
        {
            // Sends 20 iron from player 1 to the selected lord through the goods dialog, then runs
            // three frames in which an AI answer such as an alliance offer can appear.
            return host.Run("panel", "click Send", "pick Iron 20", "click ConfirmGoods", "frames 3");
        }

        [Fact]
        public void AskingWalksTheDemandLadderAndTheAllianceJoinsTheTeams()
        {
            using (HostSession host = Map(4))
            {
                // With four players, players 3 and 4 stay hostile after allying with player 2, so
                // the alliance is not refused.
                string ladder = Ladder(host);
                Assert.Contains("popup: Diplomacy: Truce terms:", ladder);
                Assert.Contains("popup: Diplomacy: Trade terms:", ladder);
                Assert.Contains("popup: Diplomacy: Alliance terms:", ladder);
                Assert.Contains("event=alliance|coalition=team:2|status=formed", ladder);
                // Player 2 moves onto the player's team 1, while players 3 and 4 keep their own
                // teams.
                Assert.Equal("teams: 1=1 2=1 3=3 4=4", Teams(host));
                Assert.Equal(World.Players[1].Team, World.Players[2].Team);
                // After the alliance, the panel shows it as the agreement, counts one alliance and
                // relabels the break button to end it.
                string panel = host.Run("panel");
                Assert.Contains("CrusaderDiplomacyV2Agreement Visible \"Alliance", panel);
                Assert.Contains("CrusaderDiplomacyV2AllianceCount Visible \"Your alliances 1\"", panel);
                Assert.Contains("CrusaderDiplomacyV2BreakLabel Visible \"End alliance\"", panel);
            }
        }

        [Fact]
        public void AnAllianceThatLeavesNoHostileCoalitionIsRefused()
        {
            // With two players, allying with player 2 would leave no hostile coalition, so the
            // last rung is refused and a further Request only shows the unavailable popup.
            using (HostSession host = Map(2))
            {
                Assert.Contains("alliance terms are fulfilled, but one hostile AI coalition must remain", Ladder(host));
                Assert.Contains("popup: Diplomacy: Alliance unavailable: one hostile AI coalition must remain.",
                    host.Run("ok", "click Request"));
                // The teams stay apart after the popup is closed and three frames pass.
                Assert.Equal("teams: 1=1 2=2", Teams(host, "ok", "frames 3"));
            }
        }

        [Fact]
        public void EndingAnAllianceAsksFirstAndPutsTheTeamsBack()
        {
            using (HostSession host = AlliedWithTwoAndThreeReady())
            {
                // click 0 selects player 2, the ally, and the panel is printed before Break is
                // clicked.
                host.Run("click 0", "panel");
                Assert.Contains("popup: Lord 1 · End alliance:", host.Run("click Diplomacy:Break"));
                // Answering no leaves the alliance in place, so the teams are unchanged after
                // three frames.
                host.Run("no", "frames 3");
                Assert.Equal("teams: 1=1 2=1 3=3", Teams(host));
                host.Run("click Diplomacy:Break");
                // The answer stages the decision; a later frame carries it out.
                Assert.DoesNotContain("team_transaction", host.Run("yes"));
                string frames = host.Run("frames 3");
                Assert.Contains("event=break|coalition=team:2|actor=player|status=complete", frames);
                Assert.Contains("The selected alliance has ended.", frames);
                // ok closes the result popup before the teams check, which shows player 2 back on
                // team 2.
                Assert.Equal("teams: 1=1 2=2 3=3", Teams(host, "ok"));
            }
        }

        [Fact]
        public void AReadyLordWhoIsAskedFormsTheAlliance()
        {
            using (HostSession host = AlliedWithTwoAndThreeReady())
            {
                // Once the alliance with player 2 has ended, player 2 is hostile again, so allying
                // with player 3 no longer breaks the one-hostile-coalition rule.
                EndAllianceWithTwo(host);
                host.Run("click 1", "day 20");
                // Player 3 met the alliance terms earlier, so a single Request and three frames
                // form the alliance, with reason direct_request.
                string asked = host.Run("click Request", "frames 3");
                Assert.Contains("event=alliance|coalition=team:3|status=formed|reason=direct_request", asked);
                Assert.Equal("teams: 1=1 2=2 3=1", Teams(host, "ok"));
            }
        }

        [Fact]
        public void AnAiOfferIsRejectedThenAcceptedLater()
        {
            using (HostSession host = AlliedWithTwoAndThreeReady())
            {
                EndAllianceWithTwo(host);
                host.Run("click 1", "day 20");
                // The gift to player 3 prompts that lord's own alliance offer.
                Assert.Contains("popup: Lord 2 · Alliance offer:", Gift(host));
                host.Run("no");
                // Answering no is logged as a rejection in the next frames and leaves the teams
                // apart.
                Assert.Contains("event=offer|coalition=team:3|status=rejected", host.Run("frames 2"));
                Assert.Equal("teams: 1=1 2=2 3=3", Teams(host));
                // Offers are locked for the rule's days after a rejection.
                host.Run("day 1");
                // One day after the rejection a gift brings no offer; five days later one comes
                // again. The lock therefore lasts more than one day and ends within six.
                Assert.DoesNotContain("Alliance offer", Gift(host));
                host.Run("day 5");
                Assert.Contains("popup: Lord 2 · Alliance offer:", Gift(host));
                // Accepting forms the alliance with reason spontaneous_offer and moves player 3
                // onto team 1.
                host.Run("yes");
                Assert.Contains("event=alliance|coalition=team:3|status=formed|reason=spontaneous_offer",
                    host.Run("frames 3"));
                Assert.Equal("teams: 1=1 2=2 3=1", Teams(host, "ok"));
            }
        }

        [Fact]
        public void EndingATruceBreaksItWithConsequencesAndAStaleAnswerDoesNothing()
        {
            using (HostSession host = Map(3))
            {
                // Only the first rung is played: the terms popup, the paid Request and three
                // frames form a truce with player 2, without Ladder's day 40 wait.
                host.Run("click Request", "ok", "click Request", "frames 3", "ok");
                Assert.Contains("CrusaderDiplomacyV2Agreement Visible \"Truce", host.Run("panel"));
                // Ending a truce asks for an End agreement confirmation, whereas ending an
                // alliance asks End alliance.
                Assert.Contains("popup: Lord 1 · End agreement:", host.Run("click Diplomacy:Break"));
                host.Run("no", "frames 3");
                Assert.Contains("CrusaderDiplomacyV2Agreement Visible \"Truce", host.Run("panel"));
                host.Run("click Diplomacy:Break", "yes");
                // After yes, the player breaks the truce within three frames. The panel then shows
                // the talks suspended, and no teams are joined or split, since a truce never
                // merged them.
                Assert.Contains("event=agreement|coalition=team:2|status=broken|actor=player", host.Run("frames 3"));
                string panel = host.Run("ok", "panel");
                Assert.Contains("CrusaderDiplomacyV2Agreement Visible \"Talks suspended", panel);
                Assert.Equal("teams: 1=1 2=2 3=3", Teams(host));
            }
            // This is a fresh session, because the first one has already broken its truce.
            using (HostSession host = Map(3))
            {
                // The truce runs out while the confirmation is open: the answer no longer matches and nothing is ended.
                host.Run("click Request", "ok", "click Request", "frames 3", "ok", "panel", "click Diplomacy:Break");
                Assert.Contains("event=agreement|coalition=team:2|status=expired", host.Run("day 80"));
                string answered = host.Run("yes", "frames 3");
                Assert.DoesNotContain("status=broken", answered);
            }
        }
    }
}
