/*
 * Drives a HostSession through the game's save and load commands and checks the plug-in's log
 * lines, teams and panel after each load. The helpers at the bottom find the mod slots at the end
 * of a saved file and rewrite them, so tests can drop or damage the V1 or V2 slot. RichSession
 * builds a game holding an alliance, a truce and open terms, and is shared by most tests. Offer,
 * Call and Field reach private DiplomacyFeature members by reflection. Each test works on its own
 * temporary file and deletes it after the session is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.EventAPI.MapLoader;
using StandIn;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>Save and load from the Host: the plug-in's slots in the game's save, restore, migration, refusal, fail-closed.</summary>
    public class SaveLoadTests
    {
        /// <summary>
        /// Both keys begin with the prefix that EditSlots searches for to find the slot block.
        /// </summary>
        private const string V1 = "StrongholdEuropeDE.Diplomacy.v1", V2 = "StrongholdEuropeDE.Diplomacy.v2";

        [Fact]
        public void RichStateComesBackExactlyWithItsTeams()
        {
            string file = Path.GetTempFileName();
            using (HostSession host = RichSession())
            {
                // The save command's output names every mod slot it wrote, here V1 and then V2.
                Assert.Contains("mod slots: " + V1 + "," + V2 + ")", host.Run("save " + file));
                Dictionary<string, byte[]> saved = Slots(file);
                // An active session writes a real V1 payload, not the inactive marker.
                Assert.False(DiplomacySaveCodec.IsInactive(saved[V1]));
                // The panels are captured before loading so that the restored panels can be
                // compared line by line.
                string[] panels = { Panel(host, "0"), Panel(host, "1"), Panel(host, "2") };

                // The load command is followed by five frames, so the restore and ownership
                // rebuild have run before the output is checked.
                string load = host.Run("load " + file, "frames 5");
                Assert.Contains("status=restored|", load);
                Assert.Contains("status=save_ownership_rebuilt|owned=1|", load);
                // Player 2 sits on team 1 through the vassal alliance, while players 3 and 4 keep
                // their own teams.
                Assert.Contains("teams: 1=1 2=1 3=3 4=4", host.Run("teams"));
                Assert.Equal(panels, new[] { Panel(host, "0"), Panel(host, "1"), Panel(host, "2") });
                host.Run("save " + file);
                // Saving again after the load gives the same V2 bytes, so the state went through
                // the game unchanged.
                Assert.Equal(saved[V2], Slots(file)[V2]);
            }
            File.Delete(file);
        }

        [Fact]
        public void AV1OnlySaveMigratesToV2()
        {
            string file = Path.GetTempFileName();
            using (HostSession host = RichSession())
            {
                host.Run("save " + file);
                // The V1 state is read before the V2 slot is removed, to serve as the reference
                // for the migration.
                DiplomacySaveV1 before = DiplomacySaveCodec.Deserialize(Slots(file)[V1]);
                // The edit returns null for the V2 key, which drops that slot from the file.
                EditSlots(file, (key, bytes) => key == V2 ? null : bytes);
                Assert.Equal(new[] { V1 }, Slots(file).Keys);

                string load = host.Run("load " + file, "frames 5");
                Assert.Contains("status=v1_import_migrated|", load);
                Assert.Contains("status=map_active|", load);
                host.Run("save " + file);
                // After migration the next save writes a V2 slot again, and that slot is compared
                // against the old V1 state.
                DiplomacySaveV1 after = DiplomacySaveV2Codec.Deserialize(Slots(file)[V2]);
                Assert.Equal(before.TeamPartition, after.TeamPartition);
                foreach (RelationState relation in before.Relations)
                {
                    RelationState migrated = after.Relations.Single(r => r.CoalitionId == relation.CoalitionId);
                    Assert.Equal(relation.Allied, migrated.Allied);
                    // Only the presence of a demand is compared, because its purpose changes
                    // during migration.
                    Assert.Equal(relation.Demand == null, migrated.Demand == null);
                }
            }
            File.Delete(file);
        }

        [Fact]
        public void ASaveStagedInTheTickAMapStartOpensItsEpochIsRestored()
        {
            string file = Path.GetTempFileName();
            using (var host = new HostSession("start 4", "frames 5"))
            {
                host.Run("save " + file);
                // The first pass keeps every slot (null drops nothing). The second drops V2, so
                // the same tick must migrate from V1.
                foreach (string dropped in new[] { null, V2 })
                {
                    // The game hands the save's slots over, then starts the map, in one frame.
                    ModSaveDataAPI.Instance.LoadAll(Slots(file).Where(slot => slot.Key != dropped).ToDictionary(slot => slot.Key, slot => slot.Value));
                    // The map start is raised by hand right after LoadAll, so the slots and the
                    // epoch's start arrive in the same frame.
                    MapLoaderR3EventHooks.OnStartMap.Raise(new MapStartEventArgs { Phase = EventHookPhase.After });
                    string load = host.Run("frames 5");
                    Assert.Contains(dropped == null ? "status=restored|" : "status=v1_import_migrated|", load);
                    // Slots handed over in that frame must be used, not discarded as belonging to
                    // an older epoch.
                    Assert.DoesNotContain("discarded", load);
                }
            }
            File.Delete(file);
        }

        [Fact]
        public void ADamagedSlotFallsBackToV1OrIsRefusedAndDiplomacyStaysOff()
        {
            string file = Path.GetTempFileName();
            using (HostSession host = RichSession())
            {
                host.Run("save " + file);
                // The untouched bytes are kept so the second case can start again from a clean
                // save.
                byte[] original = File.ReadAllBytes(file);
                // Only V2 is damaged, so the load recovers from V1 and reports why the primary
                // failed.
                EditSlots(file, (key, bytes) => key == V2 ? Damaged(bytes) : bytes);
                string recovered = host.Run("load " + file, "frames 5");
                Assert.Contains("status=v2_primary_recovered_from_v1|primary_failure=InvalidDataException|", recovered);
                Assert.Contains("status=map_active|", recovered);

                File.WriteAllBytes(file, original);
                // The two-argument Damaged fits the edit delegate and damages every slot, which
                // leaves no usable fallback.
                EditSlots(file, Damaged);
                string refused = host.Run("load " + file, "frames 5");
                Assert.Contains("event=fail_closed|status=aborted|stage=map_bootstrap_map_start|reason=InvalidDataException:both diplomacy V2 save and V1 fallback are corrupt|", refused);
                Assert.DoesNotContain("status=map_active|", refused);
                // Two days later the panel shows no ui_roster line, because diplomacy stayed off
                // after the refusal.
                Assert.DoesNotContain("ui_roster", host.Run("panel", "day 2"));
            }
            File.Delete(file);
        }

        [Fact]
        public void AFaultRollsBackThePluginsTeamsAndItsSaveKeepsDiplomacyOff()
        {
            string file = Path.GetTempFileName();
            using (HostSession host = RichSession())
            {
                // Player 3's team is locked, so the plug-in's team change is not applied and
                // reading it back fails for player 3.
                World.Players[3].TeamLocked = true;
                Offer("team:3");
                // Two frames show the offer, yes accepts it, and five more frames let the
                // transition run and fail.
                string fault = host.Run("frames 2", "yes", "frames 5");
                Assert.Contains("status=failed_closed|reason=InvalidOperationException: team readback mismatch for player 3|", fault);
                Assert.Contains("event=fail_closed|status=aborted|stage=runtime_frame|reason=InvalidOperationException:diplomacy team transition failed|"
                    + "pause=ok|ui_rollback=ok|transfer_rollback=ok|team_rollback=ok|team_stable=true|", fault);
                // Every player is back on their own team, so the rollback also undid the team
                // change made for the vassal alliance.
                Assert.Contains("teams: 1=1 2=2 3=3 4=4", host.Run("teams"));

                host.Run("save " + file);
                // After a fault, both slots are saved as inactive markers, so neither format can
                // bring diplomacy back on load.
                Assert.True(DiplomacySaveV2Codec.IsInactive(Slots(file)[V2]));
                Assert.True(DiplomacySaveCodec.IsInactive(Slots(file)[V1]));
                string load = host.Run("load " + file, "frames 5");
                Assert.Contains("status=inactive_marker_restored", load);
                Assert.Contains("popup: Diplomacy: Diplomacy is explicitly disabled in this save. Its saved teams are preserved. [ok]", load);
                Assert.DoesNotContain("status=map_active|", load);
            }
            File.Delete(file);
        }

        /// <summary>A skirmish with an alliance the plug-in formed when Lord 1 (team 2 joins team 1) became the player's
        /// vassal, a truce bought by paying its terms (player 3) and open truce terms (player 4).</summary>
        private static HostSession RichSession()
        {
            // Starts from VassalageTests.Vassal, which already holds the vassal alliance with
            // team:2.
            HostSession host = VassalageTests.Vassal();
            // If any setup step throws, the session is disposed before the exception is rethrown,
            // so no host is left running.
            try
            {
                RelationState ally = (RelationState)Field("_relations")["team:2"];
                Assert.True(ally.Allied);
                Assert.True(DiplomacyV2Vassalage.IsActive(ally.V2));
                // The goods pay terms later on. The clicks and confirmations request one lord's
                // terms and pay them, then request another lord's terms and leave them open. The
                // asserts below check the outcome.
                host.Run("give 1 Hops 3", "give 1 Wheat 3", "panel", "click 1", "click Request", "ok", "click Request", "frames 3", "ok",
                    "click 2", "click Request", "ok", "frames 2", "ok");
                Assert.Equal(DiplomacyV2AgreementKind.Truce, ((RelationState)Field("_relations")["team:3"]).V2.Agreement);
                Assert.NotNull(((RelationState)Field("_relations")["team:4"]).Demand);
                return host;
            }
            catch
            {
                host.Dispose();
                throw;
            }
        }

        /// <summary>The AI lord's offer of an alliance, as the plug-in's daily offer attempt leaves it; the plug-in shows it.</summary>
        private static void Offer(string coalition)
        {
            RelationState relation = (RelationState)Field("_relations")[coalition];
            // Sets the counters as a first offer attempt on day 0 would leave them, before the
            // offer is made pending.
            relation.OfferAttemptCounter = 1;
            relation.LastOfferAttemptDay = 0;
            DiplomacyV2StateMachine.BeginPendingOffer(relation, 0);
            // The pending offer appears only once the private ShowNextPendingOffer runs on the
            // live feature.
            Call("ShowNextPendingOffer");
        }

        private static void Call(string method, params object[] args)
        {
            // A renamed or removed method makes GetMethod return null, and the call then throws.
            typeof(DiplomacyFeature).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(HostSession.Feature, args);
        }

        /// <summary>The plug-in's coalitions or relations by coalition id.</summary>
        private static System.Collections.IDictionary Field(string name)
        {
            // A non-generic IDictionary is returned, so callers cast each value themselves, for
            // example to RelationState.
            return HostSession.FeatureField<System.Collections.IDictionary>(name);
        }

        /// <summary>The panel as it shows the lord in that slot (the game's lines only).</summary>
        private static string Panel(HostSession host, string slot)
        {
            host.Run("panel", "click " + slot);
            // Lines starting with "[" are left out, so only the game's own lines are compared.
            return string.Join("\n", host.Run("panel").Split('\n').Where(line => !line.StartsWith("[", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Fits EditSlots' delegate, ignores the key and damages every slot it is given.
        /// </summary>
        private static byte[] Damaged(string key, byte[] bytes)
        {
            return Damaged(bytes);
        }

        private static byte[] Damaged(byte[] bytes)
        {
            byte[] copy = (byte[])bytes.Clone();
            // Flips bit 0x40 of the middle byte. For a 200-byte slot, that is byte 100.
            copy[copy.Length / 2] ^= 0x40;
            return copy;
        }

        /// <summary>The mod slots at the end of a saved game: count, then key, length and bytes of each.</summary>
        private static Dictionary<string, byte[]> Slots(string file)
        {
            var slots = new Dictionary<string, byte[]>();
            // The edit records each slot and returns it unchanged, so the file is rewritten with
            // the same slots.
            EditSlots(file, (key, bytes) => { slots.Add(key, bytes); return bytes; });
            return slots;
        }

        /// <summary>Rewrites the saved game's mod slots (null drops a slot).</summary>
        private static void EditSlots(string file, Func<string, byte[], byte[]> edit)
        {
            byte[] save = File.ReadAllBytes(file);
            byte[] prefix = Encoding.UTF8.GetBytes("StrongholdEuropeDE.Diplomacy.v");
            // Finds the first slot key and steps back one byte, onto BinaryWriter's length prefix
            // for that short key string. First throws if no key is found.
            int first = Enumerable.Range(0, save.Length - prefix.Length).First(i => save.Skip(i).Take(prefix.Length).SequenceEqual(prefix)) - 1;
            var slots = new List<KeyValuePair<string, byte[]>>();
            // The four bytes before the key hold the Int32 slot count. Reading runs to the end of
            // the file, so the slots must be the last thing in the save.
            using (var reader = new BinaryReader(new MemoryStream(save, first - 4, save.Length - first + 4)))
            {
                // Each slot is a key string, an Int32 length and that many bytes, matching the
                // writer below.
                for (int n = reader.ReadInt32(); n > 0; n--)
                {
                    string key = reader.ReadString();
                    byte[] bytes = edit(key, reader.ReadBytes(reader.ReadInt32()));
                    if (bytes != null) slots.Add(new KeyValuePair<string, byte[]>(key, bytes));
                }
            }
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Everything before the slot count is copied unchanged.
                writer.Write(save, 0, first - 4);
                // The count is written again after the edit, so it stays right when slots are
                // dropped.
                writer.Write(slots.Count);
                foreach (KeyValuePair<string, byte[]> slot in slots)
                {
                    writer.Write(slot.Key);
                    writer.Write(slot.Value.Length);
                    writer.Write(slot.Value);
                }
                writer.Flush();
                File.WriteAllBytes(file, stream.ToArray());
            }
        }
    }
}
