/*
 * Exercises the example plugin through the Run helper in three ways: a full client session checked
 * against its log lines, a settings round trip through the cfg file under a throwaway root, and a
 * dedicated server run as a separate dotnet process whose output is inspected.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using PriteVel.Example;
using Xunit;

// The engine stand-in is one process-wide world: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriteVel.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_client_loads_plays_a_session_and_unloads_cleanly()
        {
            var log = Run.Client();
            Assert.Contains(log, l => l.Contains("PriteVel 0.5.1 loaded"));
            // Any line holding both "patch " and " failed" counts as a failed patch.
            Assert.DoesNotContain(log, l => l.Contains("patch ") && l.Contains(" failed"));
            Assert.DoesNotContain(log, l => l.Contains("failed (reported once)"));
            Assert.Contains(log, l => l.Contains("PriteVel unloaded"));
        }

        [Fact]
        public void Settings_are_saved_to_the_cfg_and_read_back_on_the_next_start()
        {
            // A fresh folder with a random name keeps earlier cfg files out of this test.
            Run.Root = Path.Combine(Path.GetTempPath(), "pritevel-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                Run.Load(false);
                // On a fresh root the tracker starts on, so writing false is a real change.
                Assert.True(Cfg.Tracker.Value);
                Cfg.Tracker.Value = false;
                Run.Quit();
                Assert.Contains("AchievementTracker = false", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "elrivia.ui.cfg")));

                // Loading again over the same root must read the saved false back from the file.
                Run.Load(false);
                Assert.False(Cfg.Tracker.Value);
                Run.Quit();
            }
            finally { Run.Root = null; }
        }

        [Fact]
        public void The_dedicated_server_takes_the_headless_path()
        {
            // Plugin.Headless is read once per process, so the server starts in its own.
            string dll = Path.Combine(Path.GetDirectoryName(typeof(Run).Assembly.Location), "PriteVel.Example.dll");
            var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --server") { RedirectStandardOutput = true, UseShellExecute = false });
            // Reading output to the end before waiting keeps a full pipe from stalling the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("PriteVel 0.5.1 on a dedicated server", output);
            Assert.DoesNotContain("failed", output);
        }
    }
}
