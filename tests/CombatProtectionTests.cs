/*
 * Checks that the plug-in's combat guard stops every kind of attack between allies or truce
 * partners, while the same attacks on an enemy go on. Each host command prints what it did and
 * says when the plug-in stopped it; the tests search that output and read the World's units,
 * buildings, tribes, projectiles and players. StartWithTruceTerms and FormTruce together bring
 * player 2 into a truce with player 1. The tests then check that open fights are cleared when the
 * truce forms, that the player's own attack or incursion breaks it, and that AI marches into the
 * protected area are refused.
 */
using System.Linq;
using StandIn;
using Xunit;

namespace Tests
{
    public class CombatProtectionTests
    {
        // After `start 3` the players' keeps, lords and tribes take ids 1..9; the lines below place the next ones:
        // units 10 (player 1), 12 (player 2), 14 (player 3) with tribes 11, 13, 15; buildings 16 (player 2), 17 (player 3).
        private static readonly string[] Troops =
        {
            "unit 1 Archer 110 210", "unit 2 Archer 300 210", "unit 3 Archer 500 210",
            "building 2 20 305 205", "building 3 20 505 205",
        };

        /// <summary>Player 2 offers truce terms, the player gets the goods and pays them (the demand ladder's first step).</summary>
        private static HostSession StartWithTruceTerms()
        {
            // The Request asks player 2 for truce terms and ok closes them; the give lines then
            // hand player 1 the goods that the next Request pays.
            HostSession host = new HostSession("start 3", "frames 5", "panel", "click Request", "ok",
                "give 1 Hops 4", "give 1 Wheat 4", "give 1 Cheese 6");
            host.Run(Troops);
            return host;
        }

        private static string FormTruce(HostSession host)
        {
            // The second Request pays the demand and three frames let the truce form. The assert
            // makes each test fail here if it did not.
            string formed = host.Run("panel", "click Request", "frames 3", "ok");
            Assert.Contains("event=agreement|coalition=team:2|kind=truce|status=formed", formed);
            return formed;
        }

        private static string Line(string output, string element)
        {
            // Takes the last output line with the element name followed by a space, so the latest
            // print of that element wins and a longer name starting with the same text does not
            // match. Last throws if no line matches.
            return output.Split('\n').Last(line => line.Contains(element + " "));
        }

        [Fact]
        public void AlliesCannotHurtEachOtherWhileEnemiesFightOnAndThePlayersHostileActCounts()
        {
            // team 2 1 allies player 2 with player 1 and leaves player 3 hostile.
            using (HostSession host = new HostSession("team 2 1", "start 3", "frames 5"))
            {
                host.Run(Troops);
                // Each command aims player 1's unit 10 at player 2's unit 12 or building 16 at
                // 305,205, and aiattack 2 1 has player 2 weigh an attack on player 1.
                string allied = host.Run("attack 10 12", "shoot 10 12", "melee 10 12", "hit 10 12",
                    "fire 10 305 205", "burn 10 16", "aiattack 2 1");
                foreach (string stopped in new[] { "attack 10 -> 12", "shoot 10 -> 12", "melee 10 -> 12", "hit 10 -> 12",
                    "fire 10 at 305,205 (burning: none)", "burn 10 -> building 16 (damage 0)", "aiattack 2 1: no attack" })
                    Assert.Contains(stopped + " -> stopped by the plug-in", allied);
                foreach (string path in new[] { "tribe_order", "projectile_spawn", "melee_damage", "projectile_damage",
                    "spawn_fire", "building_damage", "ai_attack_evaluation" })
                    Assert.Contains("event=combat_guard|status=blocked|path=" + path + "|", allied);
                // Nothing that was stopped got through: unit 12 keeps full health, building 16
                // keeps its 1000, and player 2 has no siege target.
                Assert.Equal(World.Units[12].MaxHealth, World.Units[12].Health);
                Assert.Equal(1000, World.Buildings[16].Health);
                Assert.Equal(0, World.Player(2).SiegeTarget);

                // click 1 selects player 3, whose attitude line is printed here for comparison
                // after the attacks.
                string before = host.Run("panel", "click 1", "panel");
                string enemy = host.Run("attack 10 14", "shoot 10 14", "melee 10 14", "hit 10 14",
                    "fire 10 505 205", "burn 10 17", "aiattack 3 1");
                // Against player 3 the same commands go on. The archer's 100 health drops to 90
                // after melee and to 82 after hit, the fire at 505,205 sets building 17 burning,
                // and player 3 takes player 1 as its siege target.
                foreach (string wentOn in new[] { "attack 10 -> 14 -> ", "shoot 10 -> 14 (projectile", "melee 10 -> 14 (health 90) -> ",
                    "hit 10 -> 14 (health 82) -> ", "fire 10 at 505,205 (burning: 17) -> ", "burn 10 -> building 17 (damage 50) -> ",
                    "aiattack 3 1: attacks -> " })
                    Assert.Contains(wentOn, enemy);
                Assert.DoesNotContain("stopped by the plug-in", enemy);
                Assert.Equal(1, World.Player(3).SiegeTarget);
                // The player's attacks on the enemy lord are hostile acts: its grudge grows.
                string after = host.Run("panel");
                // The Ruler line confirms the panel still shows Lord 2 before the two attitude
                // lines are compared.
                Assert.Contains("Lord 2", Line(after, "CrusaderDiplomacyV2Ruler"));
                Assert.NotEqual(Line(before, "CrusaderDiplomacyV2AttitudeLine2"), Line(after, "CrusaderDiplomacyV2AttitudeLine2"));
            }
        }

        [Fact]
        public void ATruceStopsTheFightsBetweenTheNewFriends()
        {
            using (HostSession host = StartWithTruceTerms())
            {
                // The player's troop attacks the lord's, the lord's archer shoots back, sets the keep on fire and lays siege.
                host.Run("attack 10 12", "shoot 12 10", "fire 12 100 200", "aiattack 2 1");
                // The siege target set by aiattack is one of the four open fights the truce must
                // clear.
                Assert.Equal(1, World.Player(2).SiegeTarget);

                // Forming the truce clears each open fight once: tribe 11's attack target, the
                // projectile in flight, the fire on building 1, and player 2's siege target.
                string formed = FormTruce(host);
                Assert.Contains("event=agreement_safety|coalition=team:2|tribes_stopped=1|projectiles_deleted=1|building_fires_cleared=1|ai_targets_cleared=1", formed);
                Assert.Equal(0, World.Tribes[11].AttackTargetUnit);
                Assert.Empty(World.Projectiles);
                Assert.Equal(0, World.Buildings[1].OnFireTicks);
                Assert.Equal(0, World.Player(2).SiegeTarget);

                // Under the truce, attacks in both directions between players 1 and 2 are stopped,
                // while unit 10's attack on player 3's unit 14 goes on.
                string truce = host.Run("attack 12 10", "melee 10 12", "attack 10 14");
                Assert.Contains("attack 12 -> 10 -> stopped by the plug-in", truce);
                Assert.Contains("melee 10 -> 12 -> stopped by the plug-in", truce);
                Assert.Contains("attack 10 -> 14 -> went on", truce);
            }
        }

        [Fact]
        public void ThePlayersAttackOnATrucePartnerBreaksTheTruce()
        {
            using (HostSession host = StartWithTruceTerms())
            {
                FormTruce(host);
                // The player selects his archer and right-clicks the lord's archer.
                Assert.Contains("order 10 -> 12 -> went on", host.Run("order 10 12"));
                // Unlike the attack command, the player's own order is let through. Within three
                // frames it breaks the truce and releases player 2 with a human_release command.
                string broken = host.Run("frames 3");
                Assert.Contains("event=agreement|coalition=team:2|status=broken|actor=player_attack", broken);
                Assert.Contains("command=human_release|target_player=2", broken);
                Assert.Contains("Your attack broke the agreement with Lord 1", broken);

                // The panel counts one treaty-breaking attack and shows the talks suspended. With
                // the truce gone, melee between units 10 and 12 deals damage again.
                string panel = host.Run("ok", "panel");
                Assert.Contains("Talks suspended", Line(panel, "CrusaderDiplomacyV2Agreement"));
                Assert.Contains("treaty-breaking attacks 1", panel);
                Assert.Contains("melee 10 -> 12 (health 90) -> went on", host.Run("melee 10 12"));
            }
        }

        [Fact]
        public void AnAiMarchIntoTheTreatyZoneIsRefusedAndThePlayersIncursionBreaksTheTruce()
        {
            using (HostSession host = StartWithTruceTerms())
            {
                FormTruce(host);
                // Outside the keep's zone and beyond the player's castle the march goes on; walls widen the castle.
                Assert.Contains("march tribe 13 of 2 to 152,200 -> went on", host.Run("march 2 152 200"));
                // Tribe 13 is sent back to 300,210, where unit 12 stands, before the walls go up.
                host.Run("march 2 300 210");
                // Ten buildings of type 60 for player 1 fill x 141 to 150 on row 200, reaching
                // toward 152,200.
                host.Run(Enumerable.Range(141, 10).Select(x => "building 1 60 " + x + " 200").ToArray());
                host.Run("frames 400");
                // After the walls, the march to 152,200 that went on before is refused, and so is
                // the march to 105,205 beside player 1's units. The march to 300,300 is still
                // allowed.
                string march = host.Run("march 2 152 200", "march 2 105 205", "march 2 300 300");
                Assert.Contains("march tribe 13 of 2 to 152,200 -> stopped by the plug-in", march);
                Assert.Contains("march tribe 13 of 2 to 105,205 -> stopped by the plug-in", march);
                Assert.Contains("march tribe 13 of 2 to 300,300 -> went on", march);

                // Ten of the player's archers stand at the lord's keep.
                host.Run(Enumerable.Range(301, 10).Select(x => "unit 1 Archer " + x + " 205").ToArray());
                // Seventy frames with ten of player 1's units at x 301 to 310 are enough for the
                // incursion to be counted and to break the truce.
                string incursion = host.Run("frames 70");
                Assert.Contains("event=incursion|coalition=team:2|status=counted|units=10|", incursion);
                Assert.Contains("event=agreement|coalition=team:2|status=broken|actor=player_incursion", incursion);
                Assert.Contains("Your troops entered the enemy's inner territory", incursion);
            }
        }
    }
}
