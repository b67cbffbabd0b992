/*
 * Sends orders to AI lords with the host's allyorder command and checks how the plug-in handles
 * them. An order addressed to an ally is taken, answered a few frames later and recorded in the
 * World player's Order and OrderTarget and in the panel's action hint. The allyorder arguments
 * match the logged fields: the consulted player, the order kind (1 is logged as attack) and the
 * target, with player 1 as requester. An order to a lord outside the player's team is logged as
 * declined, with no spoken answer. A vassal's accepted order is answered with a wav voice line
 * instead of the ally speech key.
 */
using StandIn;
using Xunit;

namespace Tests
{
    public class AllyOrderTests
    {
        /// <summary>
        /// team 2 1 puts player 2 on player 1's team before the map starts, so of the four players
        /// only player 2 is an ally.
        /// </summary>
        private static readonly string[] AlliedMap = { "team 2 1", "start 4", "frames 5" };

        [Fact]
        public void AnOrderToAnAllyIsTakenOverCarriedOutAndAnswered()
        {
            using (HostSession host = new HostSession(AlliedMap))
            {
                Assert.Contains("allyorder: taken by the plug-in", host.Run("allyorder 2 1 3"));
                string answered = host.Run("frames 2");
                Assert.Contains("order: player 2 accepts to attack player 3", answered);
                Assert.Contains("speech: *2*SK_WILL_ATTACK_ENEMY", answered);
                Assert.Contains("event=ally_order|consulted=2|target=3|requester=1|kind=attack", answered);
                Assert.Equal(1, World.Players[2].Order);
                Assert.Equal(3, World.Players[2].OrderTarget);
                // The hint names the consulted player 2 as Lord 1 and the target, player 3, as
                // Lord 2.
                Assert.Contains("ActionHint Visible \"Lord 1: Attack on Lord 2 · accepted · Day 0", host.Run("panel"));
            }
        }

        [Fact]
        public void AnOrderToALordWhoIsNotAnAllyIsNotTaken()
        {
            using (HostSession host = new HostSession(AlliedMap))
            {
                host.Run("allyorder 3 1 4");
                string answered = host.Run("frames 2");
                Assert.DoesNotContain("order: player 3", answered);
                Assert.DoesNotContain("speech:", answered);
                Assert.Contains("consulted=3|target=4|requester=1|kind=attack|origin=managed_dispatch|day=0|status=declined", answered);
                Assert.Equal(0, World.Players[3].Order);
                // click 1 selects player 3, printed as Lord 2, whose hint shows the declined order
                // against player 4 (Lord 3).
                Assert.Contains("ActionHint Visible \"Lord 2: Attack on Lord 3 · declined", host.Run("panel", "click 1", "panel"));
            }
        }

        [Fact]
        public void AWithdrawnOrderShowsAsWithdrawn()
        {
            using (HostSession host = new HostSession(AlliedMap))
            {
                // The first order is answered before the second, kind 10, which player 2 answers
                // by withdrawing, clearing its stored Order to 0.
                host.Run("allyorder 2 11 0", "frames 2", "allyorder 2 10 0");
                Assert.Contains("order: player 2 withdraws", host.Run("frames 2"));
                Assert.Equal(0, World.Players[2].Order);
                Assert.Contains("ActionHint Visible \"Lord 1: Withdrawal · withdrawn · Day 0", host.Run("panel"));
            }
        }

        [Fact]
        public void AVassalObeysItsOverlordAndThePluginAnswersForIt()
        {
            using (HostSession host = VassalageTests.Vassal())
            {
                // The same attack order sent to the vassal session is answered on the vassal path,
                // with a voice file rather than the ally speech key.
                host.Run("allyorder 2 1 3");
                string answered = host.Run("frames 2");
                Assert.Contains("event=vassal_order|hook=attack|status=obeyed", answered);
                Assert.Contains("order: player 2 accepts to attack player 3", answered);
                Assert.Contains("_willattack_01.wav", answered);
                Assert.DoesNotContain("SK_WILL_ATTACK_ENEMY", answered);
            }
        }
    }
}
