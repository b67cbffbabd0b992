/*
 * Starts maps with different team layouts and checks when diplomacy switches on and how
 * coalitions, with their economy and military, are formed from teams. It also checks what the
 * Host's panel shows for the roster, the selected lord, rollovers, the overview and other locales.
 * Private state comes through HostSession.FeatureField, and panel elements through FindName on the
 * HUD allies panel. Text checks rely on the printout's form of name, state and quoted text. Lords
 * are numbered one below their player ids throughout, so player 2 is Lord 1.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using CrusaderDE;
using StandIn;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    public class MapAndPanelTests
    {
        [Fact]
        public void MapStartTurnsDiplomacyOnForAnOfflineSkirmishWithCoalitionsFromTeamsAndOffOtherwise()
        {
            // Player 2 on team 0 forms its own coalition, player:2, while players 3 and 4 share
            // team:2; the units go to player 2, and the day command follows them.
            using (HostSession host = new HostSession("team 2 0", "team 3 2", "team 4 2", "start 4", "frames 5",
                "unit 2 Knight 110 210", "unit 2 Archer 110 210", "day"))
            {
                Assert.Contains("status=map_active|coalitions=2|", host.Output);
                Assert.Contains("coalition=player:2|economy=3095|military=250|margin=15|target=600|", host.Output);
                // team:2's logged economy and military are exactly twice player:2's: 6190 = 2 ×
                // 3095 and 500 = 2 × 250.
                Assert.Contains("coalition=team:2|economy=6190|military=500|margin=25|", host.Output);
                // The dictionaries are read untyped and cast; the military field checked below
                // also counts the units placed after the start, unlike the 250 logged at map
                // start.
                IDictionary coalitions = HostSession.FeatureField<IDictionary>("_coalitions");
                IDictionary relations = HostSession.FeatureField<IDictionary>("_relations");
                Assert.Equal(new[] { 3, 4 }, ((CoalitionState)coalitions["team:2"]).MemberPlayerIds);
                // A knight (40 gold, sword, armour) and an archer (12 gold, bow) at their frozen prices.
                Assert.Equal(250 + 40 + 29 + 29 + 12 + 15, ((CoalitionState)coalitions["player:2"]).Military);
                // The member with the highest send-goods margin (player 4, lord 3) gives the personality.
                Assert.Equal(3, ((RelationState)relations["team:2"]).V2.PrimaryLordId);
                Assert.Equal(1, ((RelationState)relations["player:2"]).V2.PrimaryLordId);
                Assert.Contains("Diplomacy", host.Run("panel"));

                // Restarting as a networked game turns the feature off. The panel falls back to
                // the game's Allies title, hides the V2 panel and puts face 0 at margin 60,
                // against 10 while the feature is active.
                string networked = host.Run("start 3 net", "frames 5", "panel");
                Assert.Contains("status=inactive|reason=not_offline_skirmish", networked);
                Assert.Contains("EuropeDiplomacyTitle Visible \"Allies\"", networked);
                Assert.Contains("CrusaderDiplomacyV2Panel Collapsed", networked);
                Assert.Equal(60f, Element("EuropeDiplomacyFace0").Margin.Left);
                // A one-player start leaves no AI coalition to deal with.
                Assert.Contains("status=inactive|reason=no_ai_coalitions", host.Run("start 1", "frames 5"));
            }
        }

        [Fact]
        public void PanelShowsTheRosterTheSelectedLordsDetailsRolloversAndTheOverview()
        {
            using (HostSession host = new HostSession("team 2 1", "start 8", "frames 5"))
            {
                string ally = host.Run("panel");
                // The roster combines every other player, 2 to 8; face slot 6 is player 8, Lord 7.
                Assert.Contains("ui_roster|status=combined|players=2,3,4,5,6,7,8|", ally);
                Assert.Contains("EuropeDiplomacyFace6 Visible [face:lord7]", ally);
                Assert.Equal(10f, Element("EuropeDiplomacyFace0").Margin.Left);
                Assert.Contains("CrusaderDiplomacyV2Ruler Visible \"Lord 1\"", ally);
                Assert.Contains("CrusaderDiplomacyV2Agreement Visible \"Alliance — next review 150 days remaining\"", ally);
                Assert.Contains("CrusaderDiplomacyV2AttitudeLine1 Visible \"Trust 82 (very high)\"", ally);
                Assert.Contains("CrusaderDiplomacyV2PrimaryLabel Visible \"Request goods\"", ally);
                Assert.Contains("CrusaderDiplomacyV2Orders Visible", ally);
                Assert.Contains("CrusaderDiplomacyV2BreakLabel Visible \"End alliance\"", ally);

                // Roster entry 4 is player 6, a hostile lord, whose panel offers truce terms and
                // hides the orders and break buttons.
                string other = host.Run("click 4", "panel");
                Assert.Contains("panel: selected player 6", other);
                Assert.Contains("CrusaderDiplomacyV2Ruler Visible \"Lord 5\"", other);
                Assert.Contains("CrusaderDiplomacyV2Agreement Visible \"willing to talk\"", other);
                Assert.Contains("CrusaderDiplomacyV2AttitudeLine1 Visible \"Trust 8 (very low)\"", other);
                Assert.Contains("CrusaderDiplomacyV2DemandLine1 Visible \"Next step: request terms for a truce.\"", other);
                Assert.Contains("CrusaderDiplomacyV2ActionHint Visible \"Request truce terms · Targeted gifts remain available.\"", other);
                Assert.Contains("CrusaderDiplomacyV2PrimaryLabel Visible \"Request truce\"", other);
                Assert.Contains("CrusaderDiplomacyV2Orders Collapsed", other);
                Assert.Contains("CrusaderDiplomacyV2Break Collapsed", other);
                // Rollovers still answer for the break and orders buttons while they are
                // collapsed; Replace drops carriage returns so the expected text holds on either
                // line ending.
                Assert.Equal(
                    "rollover: Lord 2\nrollover: Request truce terms\nrollover: End alliance\nrollover: Orders are available to allies only.\n",
                    host.Run("hover 1", "hover Request", "hover Diplomacy:Break", "hover Orders").Replace("\r", ""));

                // Select:6 reaches roster entry 6, player 8, whose slot is fully opaque once
                // selected.
                Assert.Contains("panel: selected player 8", host.Run("click Diplomacy:Select:6", "panel"));
                Assert.Equal(1d, Element("EuropeDiplomacySlot6").Opacity);
                Assert.Equal("rollover: Lord 7", host.Run("hover Diplomacy:Select:6").Trim());

                // The overview resets the selection to player 2 and collapses the details; with
                // one ally, only the first alliance row is shown.
                string overview = host.Run("click Diplomacy:Overview", "panel");
                Assert.Contains("panel: selected player 2", overview);
                Assert.Contains("CrusaderDiplomacyV2DetailsPanel Collapsed", overview);
                Assert.Contains("CrusaderDiplomacyV2OverviewTitle Visible \"Allies: 1 · Vassals: 0\"", overview);
                Assert.Contains("CrusaderDiplomacyV2OverviewRow1 Visible \"Lord 1\"", overview);
                Assert.Contains("CrusaderDiplomacyV2AllianceRole1 Visible \"Ally\"", overview);
                Assert.Contains("CrusaderDiplomacyV2AllianceRow2 Collapsed", overview);
                Assert.Contains("CrusaderDiplomacyV2DetailsPanel Visible", host.Run("click Diplomacy:Details", "panel"));
            }
        }

        [Fact]
        public void PanelTextsFollowTheLocale()
        {
            using (HostSession host = new HostSession("start 3", "frames 5"))
            {
                try
                {
                    // German texts come from their own table, while with frfr the checked texts
                    // are the English ones.
                    string german = host.Run("locale dede", "panel", "hover Request");
                    Assert.Contains("EuropeDiplomacyTitle Visible \"Diplomatie\"", german);
                    Assert.Contains("CrusaderDiplomacyV2AttitudeLine1 Visible \"Vertrauen 15 (sehr gering)\"", german);
                    Assert.Contains("CrusaderDiplomacyV2PrimaryLabel Visible \"Waffenruhe erbitten\"", german);
                    Assert.Contains("rollover: Waffenruhe anfragen", german);
                    string table = host.Run("locale frfr", "panel", "hover Request");
                    Assert.Contains("CrusaderDiplomacyV2AttitudeLine1 Visible \"Trust 15 (very low)\"", table);
                    Assert.Contains("rollover: Request truce terms", table);
                }
                finally
                {
                    // The locale is a static setting shared with later tests, so it is put back
                    // even when an assert fails.
                    FatControler.locale = "enen";
                }
            }
        }

        private static ViewElement Element(string name)
        {
            // Looks an element up by name on the game's allies HUD panel, for layout checks such
            // as margin and opacity.
            return (ViewElement)MainViewModel.Instance.HUDAlliesPanel.FindName(name);
        }
    }
}
