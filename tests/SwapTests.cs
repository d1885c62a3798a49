/*
 * Applying a new updater and the swap handoff. Apply's success path is not run: it starts a real
 * swap of the running program.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HomesteadUpdater.Tests
{
    public class SwapTests
    {
        // Swaps new.exe over old.exe as SelfUpdate.Apply starts it, with the pid of a process that
        // has ended, and the staged file's own hash or another.
        static int SwapWith(TestFolder t, bool matchingHash, out string from, out string to)
        {
            from = Path.Combine(t.Root, "new.exe");
            to = Path.Combine(t.Root, "old.exe");
            File.WriteAllText(from, "new updater");
            File.WriteAllText(to, "old updater");
            int pid;
            using (Process p = Process.Start(new ProcessStartInfo(typeof(Release).Assembly.Location, "--version") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                pid = p.Id;
            }
            return Swap.Run(new[] { "--swap", "--from", from, "--to", to, "--wait-pid", pid.ToString(), "--sha", matchingHash ? Hashing.Sha256(from) : "00" });
        }

        [Fact]
        public void SwapReplacesTheTargetOnceTheOldProcessHasEnded()
        {
            using (TestFolder t = new TestFolder())
            {
                string from, to;
                Assert.Equal(0, SwapWith(t, true, out from, out to));
                Assert.Equal("new updater", File.ReadAllText(to));
                Assert.Equal("", Swap.ReadLastFailure());
            }
        }

        [Fact]
        public void AFailedSwapLeavesTheTargetAndIsReportedOnceByTheNextRun()
        {
            using (TestFolder t = new TestFolder())
            {
                string from, to;
                Assert.Equal(1, SwapWith(t, false, out from, out to));
                Assert.Equal("old updater", File.ReadAllText(to));

                string manifest = Path.Combine(t.Root, "latest.json");
                File.WriteAllText(manifest, TestFolder.Manifest("alpha-2.0.jar"));
                string first, second;
                TestFolder.RunExe(out first, "--check", "--manifest", manifest);
                TestFolder.RunExe(out second, "--check", "--manifest", manifest);
                Assert.StartsWith("warning   the last updater swap failed: " + from + " does not match", first);
                Assert.DoesNotContain("swap failed", second);
            }
        }

        [Fact]
        public void ApplyRefusesAnUpdaterThatDoesNotMatchItsHash()
        {
            using (TestFolder t = new TestFolder())
            {
                File.WriteAllText(Path.Combine(t.Root, "HomesteadUpdater-9.0.exe"), "not the published updater");
                Release release = Release.Parse("{\"updater\":{\"version\":\"9.0\",\"file\":\"HomesteadUpdater-9.0.exe\",\"sha256\":\"" + TestFolder.Sha("x") + "\"}}");
                string why;
                Assert.False(SelfUpdate.Apply(release, t.Root, delegate { }, false, out why));
                Assert.Equal("the new updater does not match its published hash - not replacing this copy", why);
            }
        }
    }
}
