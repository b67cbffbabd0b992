/*
 * Plays the vassalage rules through scripted HostSession commands and checks the status lines,
 * popups, panel elements and World.Players state they produce. The scenarios are submission,
 * refusal texts, tribute, equality requests, rebellion and release. Each "day N" command moves N
 * days forward rather than to day N. The Vassal helper builds the common start: player 2 becomes
 * player 1's vassal on day 8, which most tests then extend.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Submission under military pressure, fealty, tribute, equality and release, played from the Host.
    /// </summary>
    public class VassalageTests
    {
        /// <summary>Twenty knights of the player camp in front of the keep of the player at tile X,Y.</summary>
        static string[] Siege(int keepX, int keepY)
        {
            // The four rows of five are placed from five tiles up and left of the keep, so
            // Siege(300, 200) fills tiles 295..299 by 195..198.
            return Knights(1, 20, keepX - 5, keepY - 5);
        }

        /// <summary>COUNT knights of PLAYER in rows of five from tile X,Y.</summary>
        static string[] Knights(int player, int count, int x, int y)
        {
            // i % 5 picks the column and i / 5 the row, so knight 7 stands at x+2, y+1.
            return Enumerable.Range(0, count)
                .Select(i => "unit " + player + " Knight " + (x + i % 5) + " " + (y + i / 5)).ToArray();
        }

        /// <summary>Lord 1 (player 2) offers fealty on day 8 under the siege; yes makes him the player's vassal
        /// (the lines given run once the siege stands).</summary>
        internal static HostSession Vassal(params string[] before)
        {
            // A new session is built on every call, so each test gets its own world.
            var host = new HostSession("start 4", "frames 5");
            // The siege must stand before day 8, because the fealty offer is made under that
            // pressure.
            host.Run(Siege(300, 200));
            host.Run(before);
            host.Run("day 8", "yes", "frames 5", "ok", "ok");
            return host;
        }

        /// <summary>
        /// The name must be followed by a space, so a name never matches a longer element that
        /// begins with it. First throws when no line matches, which fails the calling test.
        /// </summary>
        static string Element(string panel, string name)
        {
            return panel.Split('\n').First(line => line.Trim().StartsWith(name + " "));
        }

        [Fact]
        public void APlayerDemandUnderSustainedPressureIsAcceptedAndMakesTheLordAVassal()
        {
            // The three days, 5 then 7, put the demand on day 12, which the status line reports.
            using (var host = new HostSession("start 4", "frames 5", "day 5"))
            {
                host.Run(Siege(700, 200));
                host.Run("day 7", "panel", "click 2");
                // Lord 3 is selected by "click 2", and the status reports him as player 4.
                string demand = host.Run("click Diplomacy:Fealty", "frames 2");
                Assert.Contains("status=submission_offered|player=4|lord=3|day=12|origin=PlayerDemand", demand);
                Assert.Contains("popup: Lord 3 · Offer of submission: Demand accepted.", demand);
                Assert.Contains("Tribute: ", demand);

                string accepted = host.Run("yes", "frames 5");
                Assert.Contains("status=submission_accepted|vassal=4", accepted);
                Assert.Equal(1, World.Players[4].Team);
                host.Run("ok", "ok", "click 2");
                string panel = host.Run("panel");
                Assert.Contains("\"Your vassal\"", Element(panel, "CrusaderDiplomacyV2Agreement"));
                Assert.Contains("\"Release vassal\"", Element(panel, "CrusaderDiplomacyV2FealtyLabel"));
            }
        }

        [Fact]
        public void FealtyTextsSayWhySubmissionIsNotAvailable()
        {
            // With five players and teams 3 and 4 shared, each lord gives a different refusal
            // text.
            using (var host = new HostSession("team 3 3", "team 4 3", "start 5", "frames 5"))
            {
                host.Run(Siege(300, 200));
                string offer = host.Run("day 8");
                Assert.Contains("Lord 1 · Offer of submission: Submission offered.", offer);
                // Refusing leaves player 2 on his own team 2.
                Assert.Contains("status=submission_rejected", host.Run("no", "frames 1"));
                Assert.Equal(2, World.Players[2].Team);

                host.Run("panel");
                // The refusal starts a 20-day wait before submission can be demanded again.
                Assert.Contains("Lord 1: You may demand submission again — 20 days remaining",
                    host.Run("click Diplomacy:Fealty", "frames 2"));
                Assert.Contains("Lord 2: This ruler belongs to a shared AI team. Individual team members cannot submit.",
                    host.Run("ok", "click 1", "click Diplomacy:Fealty", "frames 2"));
                Assert.Contains("Lord 4: Will never submit.",
                    host.Run("ok", "click 3", "click Diplomacy:Fealty", "frames 2"));
            }
        }

        /// <summary>
        /// Tribute here is 62 gold each time, with the next payment due on day 48. A second missed
        /// payment breaks the alliance.
        /// </summary>
        [Fact]
        public void TheVassalPaysTributeEachPeriodAndTwoMissedPaymentsEndTheAlliance()
        {
            using (var host = Vassal())
            {
                // The 20 days move from day 8 to day 28, which is the first payment.
                string paid = host.Run("day 20");
                Assert.Contains("status=paid|payer=2|payee=1|good=15|amount=62|cycles=1|next_due=48", paid);
                // The 62 gold moves from player 2 to player 1, so 2062 + 1938 still sums to the
                // 4000 both held before.
                Assert.Equal(2062, World.Players[1].Gold);
                Assert.Equal(1938, World.Players[2].Gold);

                // The 1938 gold drops to 8, too little for the next payment on day 53.
                host.Run("give 2 Gold -1930");
                string first = host.Run("day 25");
                Assert.Contains("status=missed|good=15|amount=", first);
                Assert.Contains("|missed=1|reason=insufficient_stock|breaks=false", first);
                Assert.Equal(1, World.Players[2].Team);

                string second = host.Run("day 20");
                Assert.Contains("|missed=2|reason=insufficient_stock|breaks=true", second);
                Assert.Contains("event=break|coalition=team:2|actor=ai|reason=tribute_default", second);
                Assert.Contains("The tribute went unpaid twice. The alliance has ended.", second);
                Assert.Equal(2, World.Players[2].Team);
                // Player 1 keeps only the first payment, because both later payments were missed.
                Assert.Equal(2062, World.Players[1].Gold);
            }
        }

        [Fact]
        public void AStrongerVassalAsksForEqualityWhichYesGrantsAndNoRefusesWithoutAskingAgain()
        {
            // Both answers run on a fresh vassal session, so the grant cannot affect the refusal
            // case.
            foreach (bool grant in new[] { true, false })
            {
                using (var host = Vassal())
                {
                    // Days 8 + 35 bring the game to day 43, five days before the term ends.
                    host.Run("day 35");
                    // The vassal's army outgrows the player's for the five days before the term ends (day 48).
                    host.Run(Knights(2, 30, 500, 600));
                    string asked = host.Run("day 5");
                    // 30 vassal knights against 20 siege knights give a 3 to 2 ratio, and 5 days
                    // of that edge reach day 48.
                    Assert.Contains("status=equality_queued|vassal_military=2940|overlord_military=1960|edge_days=5", asked);
                    Assert.Contains("Lord 1 · Request for equal standing: Your vassal has grown stronger than you", asked);

                    string answer = host.Run(grant ? "yes" : "no", "frames 3");
                    // Two more days pass with no popup expected after a refusal.
                    string later = host.Run("ok", "day 2", "popup", "panel");
                    Assert.Equal(1, World.Players[2].Team);
                    if (grant)
                    {
                        Assert.Contains("status=equality_granted", answer);
                        Assert.Contains("You have freed your vassal.", answer);
                        Assert.Contains("Visible \"Alliance", Element(later, "CrusaderDiplomacyV2Agreement"));
                    }
                    else
                    {
                        // After 5 days of superiority the resolve is 25, below the threshold of
                        // 40, so the alliance holds.
                        Assert.Contains("status=equality_refused|resolve=25|threshold=40|breaks=false", answer);
                        Assert.Contains("another request for equal standing is possible in 20 days", answer);
                        Assert.Contains("popup: none", later);
                        Assert.DoesNotContain("equality_queued", later);
                        Assert.Contains("\"Your vassal\"", Element(later, "CrusaderDiplomacyV2Agreement"));
                    }
                }
            }
        }

        /// <summary>
        /// Here the 30 knights appear on day 8 itself, so superiority is counted for all 40 days to
        /// day 48.
        /// </summary>
        [Fact]
        public void AVassalLongStrongerThanHisOverlordRebelsWhenRefused()
        {
            using (var host = Vassal())
            {
                host.Run(Knights(2, 30, 500, 600));
                Assert.Contains("|edge_days=40", host.Run("day 40"));
                string refused = host.Run("no", "frames 3");
                // A resolve of 95 exceeds the threshold of 40, so this refusal breaks the
                // alliance.
                Assert.Contains("status=equality_refused|resolve=95|threshold=40|breaks=true", refused);
                Assert.Contains("event=break|coalition=team:2|actor=ai|reason=vassal_rebellion", refused);
                Assert.Contains("Your vassal has broken away. He is your enemy now.", refused);
                Assert.Equal(2, World.Players[2].Team);
            }
        }

        [Fact]
        public void TheOverlordReleasesHisVassalAndTheAllianceRemainsWithoutTribute()
        {
            // The release is made on day 8, before any tribute is due.
            using (var host = Vassal())
            {
                host.Run("panel");
                string ask = host.Run("click Diplomacy:Fealty", "frames 2");
                Assert.Contains("popup: Lord 1 · Release vassal: Will you voluntarily release your vassal?", ask);
                string released = host.Run("yes", "frames 3");
                Assert.Contains("status=equality_granted|actor=local_overlord", released);
                Assert.Contains("You are now equal allies.", released);

                // Days 8 + 25 reach day 33, past day 28 when the first tribute would otherwise be
                // paid.
                string later = host.Run("ok", "day 25", "panel");
                Assert.DoesNotContain("event=tribute", later);
                // Player 1's gold stays at 2000 because a released vassal pays nothing.
                Assert.Equal(2000, World.Players[1].Gold);
                Assert.Equal(1, World.Players[2].Team);
                Assert.Contains("Collapsed", Element(later, "CrusaderDiplomacyV2FealtyLabel"));
            }
        }

        [Fact]
        public void AVassalPlayerClaimsEqualityOnceTheTermIsServedAndHeIsStronger()
        {
            using (var host = Vassal())
            {
                // A contract with the player as vassal only comes from a save: turn this one round.
                var relations = HostSession.FeatureField<Dictionary<string, RelationState>>("_relations");
                RelationState relation = relations["team:2"];
                // The existing contract is released before a new one is established on the same
                // relation.
                DiplomacyV2Vassalage.Release(relation.V2);
                Assert.True(DiplomacyV2Vassalage.Establish(relation, 1, 2, 1, 8));

                // On day 18 the term is unmet, so the fealty click only explains the conditions.
                host.Run("day 10", "panel");
                Assert.Contains("Equal standing: at least 40 days of fealty and 5 consecutive days of military superiority.",
                    host.Run("click Diplomacy:Fealty", "frames 2"));

                // Day 48 completes 40 days of fealty counted from day 8.
                string panel = host.Run("ok", "day 30", "panel");
                Assert.Contains("\"Request equal standing\"", Element(panel, "CrusaderDiplomacyV2FealtyLabel"));
                Assert.Contains("popup: Lord 1 · Request equal standing:", host.Run("click Diplomacy:Fealty", "frames 2"));
                string claimed = host.Run("yes", "frames 3");
                Assert.Contains("status=equality_granted|actor=local_vassal", claimed);
                Assert.False(DiplomacyV2Vassalage.IsActive(relation.V2));
                Assert.Equal(1, World.Players[2].Team);
            }
        }
    }
}
