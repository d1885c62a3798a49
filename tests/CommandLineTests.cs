/*
 * The command-line jobs, run as a user runs them: the built exe with arguments, its exit code and
 * its output.
 */
using System;
using System.IO;
using Xunit;

namespace HomesteadUpdater.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsTheUsageStampedWithTheVersion()
        {
            string output;
            Assert.Equal(0, TestFolder.RunExe(out output, "--help"));
            Assert.StartsWith("Homestead Updater " + Release.Current, output);
            Assert.Contains("--install --dry-run", output);
        }

        [Theory]
        [InlineData("--bogus", "unknown option: --bogus")]
        [InlineData("--profile", "--profile needs a value")]
        public void BadArgumentsPrintTheirMessageAndExit2(string argument, string message)
        {
            string output;
            Assert.Equal(2, TestFolder.RunExe(out output, argument));
            Assert.StartsWith(message, output);
            // Only an unknown option carries the usage text.
            Assert.Equal(argument == "--bogus", output.Contains("Homestead Updater " + Release.Current));
        }

        [Fact]
        public void VersionPrintsTheUpdaterVersion()
        {
            string output;
            Assert.Equal(0, TestFolder.RunExe(out output, "--version"));
            Assert.Equal(Release.Current, output.Trim());
        }

        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            string output;
            Assert.Equal(0, TestFolder.RunExe(out output, "--self-test"));
            Assert.Contains("[ok] ", output);
            Assert.DoesNotContain("[fail]", output);
        }

        [Theory]
        [InlineData(null, "the release has no signature published - refusing to trust it")]
        [InlineData("not base64!", "the signature file is not readable")]
        [InlineData("AAAA", "the manifest does not match its signature")]
        public void FetchRefusesAManifestWithoutAGoodSignature(string signature, string message)
        {
            using (TestFolder t = new TestFolder())
            {
                string manifest = Path.Combine(t.Root, "latest.json");
                File.WriteAllText(manifest, TestFolder.Manifest("alpha-2.0.jar"));
                if (signature != null) File.WriteAllText(manifest + ".sig", signature + "\n");
                string output;
                Assert.Equal(1, TestFolder.RunExe(out output, "--check", "--manifest", manifest));
                Assert.StartsWith("[fail] " + message, output);
                Assert.DoesNotContain("release   ", output);
            }
        }
    }
}
