/*
 * Starts the plug-in through the host to check its capability report, map activation and rollback
 * at quit. It also runs a copied game folder with one altered pinned file as a separate process,
 * and calls the guard helpers for hashing and assembly paths directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using StrongholdEuropeDE.Runtime;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginWhichReportsItsCapabilities()
        {
            using (HostSession host = new HostSession("frames 3"))
            {
                // On an unaltered game, every lane reports ok in a single capabilities line.
                Assert.Contains("SEDE_RUNTIME_V1|event=capabilities|core=ok|r3=ok|farm_placement=ok|worker_militia=ok",
                    host.Output);
            }
        }

        [Fact]
        public void FeatureIsAppliedBootstrapsTheMapAndRollsBackAtQuit()
        {
            using (HostSession host = new HostSession("start 4", "frames 5"))
            {
                Assert.Contains("event=activation|status=active|", host.Output);
                Assert.Contains("status=map_active|coalitions=3|", host.Output);
                string quit = host.Run("quit");
                Assert.Contains("status=map_unloaded", quit);
                // Quitting unloads the map and rolls the diplomacy feature back.
                Assert.Contains("gameplay.diplomacy.v2 rolled back", quit);
            }
        }

        [Fact]
        public void AnAlteredPinnedFileFailsTheCoreLane()
        {
            // A unique folder under the temp path, removed in finally even when an assert fails.
            string copy = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(copy);
                // Only the top-level files of the game root are copied.
                foreach (string file in Directory.GetFiles(Paths.GameRootPath))
                    File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                // Appending one zero byte changes only NLua.dll's size, which the core lane must
                // report as an unexpected file size.
                using (FileStream nlua = new FileStream(Path.Combine(copy, "NLua.dll"), FileMode.Append))
                    nlua.WriteByte(0);
                File.WriteAllText(Path.Combine(copy, "script.txt"), "frames 1\nquit\n");

                // Under Mono, the host is started through mono. Otherwise Host.exe runs directly.
                ProcessStartInfo start = new ProcessStartInfo(
                    Type.GetType("Mono.Runtime") != null ? "mono" : Path.Combine(copy, "Host.exe"))
                {
                    Arguments = Type.GetType("Mono.Runtime") != null ? "Host.exe script.txt" : "script.txt",
                    WorkingDirectory = copy,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                string output;
                using (Process process = Process.Start(start))
                {
                    // All output is read before WaitForExit, so a full output pipe cannot stall
                    // the child process.
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                Assert.Contains("|core=failed|", output);
                // A failed core lane also disables the farm placement and worker militia lanes.
                Assert.Contains("farm_placement=disabled|worker_militia=disabled", output);
                Assert.Contains("core lane failed: Unexpected file size", output);
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }

        [Fact]
        public void GuardRejectsAMissingFileAndForeignAssemblyPaths()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A file that does not exist is reported as InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Hashing.Sha256FileStable(missing, 3));

            string expected = Path.Combine(Paths.GameRootPath, "R3.dll");
            Assert.True(RuntimeDecision.LoadedAssemblyPathsMatch(expected, false, expected, expected));
            // A path in another folder does not match, even though the file name is the same.
            Assert.False(RuntimeDecision.LoadedAssemblyPathsMatch(expected, false, "/elsewhere/R3.dll", expected));
            Assert.False(RuntimeDecision.LoadedAssemblyPathsMatch(expected, false, "", "R3.dll"));
            // With the flag set, an empty path and a bare file name are accepted where they were
            // refused just above.
            Assert.True(RuntimeDecision.LoadedAssemblyPathsMatch(expected, true, "", "R3.dll"));
        }
    }
}
