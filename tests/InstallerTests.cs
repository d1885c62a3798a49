/*
 * Check, install and revert: the work after the signature check, called with a Release from
 * Release.Parse on an instance that Launchers.Find finds under an --instances folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace HomesteadUpdater.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly TestFolder t = new TestFolder();
        readonly string manifestText = TestFolder.Manifest("alpha-2.0.jar", "beta-2.0.jar", "gamma-1.0.jar");
        readonly string manifestPath;
        readonly string mods;
        readonly Release release;

        // The release folder holds latest.json and its jars; the instance holds a stale beta and
        // gamma in place, and lacks alpha.
        public InstallerTests()
        {
            string pack = t.Dir("release");
            manifestPath = Path.Combine(pack, "latest.json");
            File.WriteAllText(manifestPath, manifestText);
            foreach (string jar in new[] { "alpha-2.0.jar", "beta-2.0.jar", "gamma-1.0.jar" }) TestFolder.Jar(pack, jar);
            mods = t.Dir("instances/pack/mods");
            TestFolder.Jar(mods, "beta-1.0.jar");
            TestFolder.Jar(mods, "gamma-1.0.jar");
            TestFolder.Jar(mods, "other-1.0.jar");
            release = Release.Parse(manifestText);
        }

        public void Dispose() { t.Dispose(); }

        Instance FindInstance()
        {
            List<Instance> found = Launchers.Find(release, Path.Combine(t.Root, "instances"), "");
            return Assert.Single(found);
        }

        Installer FromManifestFolder()
        {
            Installer installer = new Installer("", manifestPath, null);
            // As Fetch sets it once the signature has passed.
            installer.RawManifest = File.ReadAllBytes(manifestPath);
            return installer;
        }

        [Fact]
        public void CheckPlansTheMissingAndStaleJarsAndTrustsNoNameAlone()
        {
            File.WriteAllText(Path.Combine(t.Root, "instances/pack/mods/gamma-1.0.jar"), "changed");
            Instance instance = FindInstance();
            Assert.Equal(2, instance.MatchingJars);

            List<PlanItem> plan = new Installer("", manifestPath, null).Plan(release, instance);
            Assert.Equal("alpha 2.0 - to install", plan[0].ToString());
            Assert.Equal("beta 2.0 - to install (replacing beta-1.0.jar)", plan[1].ToString());
            // gamma has the published name but not the published hash.
            Assert.True(plan[2].NeedsWork);

            TestFolder.Jar(mods, "gamma-1.0.jar");
            Assert.False(new Installer("", manifestPath, null).Plan(release, instance)[2].NeedsWork);

            // --instances may also name the one instance folder itself.
            Assert.Equal(mods, Assert.Single(Launchers.Find(release, Path.Combine(t.Root, "instances/pack"), "")).ModsDir);
        }

        [Fact]
        public void InstallReplacesStaleJarsBacksThemUpAndVerifies()
        {
            string why;
            Assert.True(FromManifestFolder().Install(release, FindInstance(), false, out why), why);

            Assert.Equal(new[] { "alpha-2.0.jar", "beta-2.0.jar", "gamma-1.0.jar", "other-1.0.jar" }, TestFolder.Names(mods));
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(t.Root, "instances/pack/mods-backup")));
            Assert.Equal(new[] { "beta-1.0.jar" }, TestFolder.Names(backup));
            Assert.Equal(manifestText, File.ReadAllText(Path.Combine(backup, "release.json")));
        }

        [Fact]
        public void InstallLeavesModsUntouchedWhenADownloadDoesNotMatchItsHash()
        {
            File.WriteAllText(Path.Combine(t.Root, "release/beta-2.0.jar"), "tampered");
            string why;
            Assert.False(FromManifestFolder().Install(release, FindInstance(), false, out why));
            Assert.Equal("beta-2.0.jar does not match the published hash - nothing was installed", why);
            Assert.Equal(new[] { "beta-1.0.jar", "gamma-1.0.jar", "other-1.0.jar" }, TestFolder.Names(mods));
            Assert.False(Directory.Exists(Path.Combine(t.Root, "instances/pack/mods-backup")));
        }

        [Fact]
        public void DryRunChangesNothing()
        {
            string why;
            Assert.True(FromManifestFolder().Install(release, FindInstance(), true, out why), why);
            Assert.Equal(new[] { "beta-1.0.jar", "gamma-1.0.jar", "other-1.0.jar" }, TestFolder.Names(mods));
            Assert.False(Directory.Exists(Path.Combine(t.Root, "instances/pack/mods-backup")));
        }

        [Fact]
        public void InstallFromABaseUrlDownloadsTheJarsFromFiles()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string baseUrl = "http://127.0.0.1:" + port + "/pack/";
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(baseUrl);
                server.Start();
                Thread serving = new Thread(delegate()
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = server.GetContext();
                            string file = context.Request.Url.AbsolutePath.StartsWith("/pack/files/")
                                ? Path.Combine(t.Root, "release", Path.GetFileName(context.Request.Url.AbsolutePath)) : "";
                            if (File.Exists(file))
                            {
                                byte[] body = File.ReadAllBytes(file);
                                context.Response.OutputStream.Write(body, 0, body.Length);
                            }
                            else context.Response.StatusCode = 404;
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                });
                serving.IsBackground = true;
                serving.Start();

                string why;
                Assert.True(new Installer(baseUrl, "", null).Install(release, FindInstance(), false, out why), why);
                Assert.Equal(new[] { "alpha-2.0.jar", "beta-2.0.jar", "gamma-1.0.jar", "other-1.0.jar" }, TestFolder.Names(mods));
            }
        }

        [Fact]
        public void RevertRestoresTheNewestBackupAndRemovesReleaseJarsItDoesNotHold()
        {
            string older = t.Dir("instances/pack/mods-backup/20000101-000000");
            File.WriteAllText(Path.Combine(older, "release.json"), "{}");
            TestFolder.Jar(older, "beta-0.5.jar");
            Installer installer = FromManifestFolder();
            string why;
            Assert.True(installer.Install(release, FindInstance(), false, out why), why);

            Assert.True(installer.Revert(release, FindInstance(), out why), why);
            Assert.Equal(new[] { "beta-1.0.jar", "other-1.0.jar" }, TestFolder.Names(mods));
        }

        [Fact]
        public void RevertWithoutABackupSaysSo()
        {
            string why;
            Assert.False(FromManifestFolder().Revert(release, FindInstance(), out why));
            Assert.StartsWith("no backup found in ", why);
        }
    }
}
