/*
 * The window, under a display: opened on an unsigned manifest it refuses the release; given a
 * Release from Release.Parse it installs into the one instance and reverts.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace HomesteadUpdater.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void TheWindowInstallsTheReleaseAndRevertsIt()
        {
            using (TestFolder t = new TestFolder())
            {
                string pack = t.Dir("release");
                string manifest = Path.Combine(pack, "latest.json");
                File.WriteAllText(manifest, TestFolder.Manifest("alpha-2.0.jar", "beta-2.0.jar"));
                TestFolder.Jar(pack, "alpha-2.0.jar");
                TestFolder.Jar(pack, "beta-2.0.jar");
                string mods = t.Dir("instances/pack/mods");
                TestFolder.Jar(mods, "beta-1.0.jar");

                using (MainForm form = new MainForm(Options.Parse(new[] { "--manifest", manifest, "--instances", Path.Combine(t.Root, "instances") })))
                {
                    form.Show();
                    Application.DoEvents();
                    Assert.Contains("[fail] the release has no signature published", form.logBox.Text);
                    Assert.False(form.installButton.Enabled);

                    form.ShowRelease(Release.Parse(File.ReadAllText(manifest)));
                    Assert.Equal("custom: pack  (has the pack)", form.instanceList.Text);
                    form.installButton.PerformClick();
                    Assert.Equal(new[] { "alpha-2.0.jar", "beta-2.0.jar" }, TestFolder.Names(mods));
                    form.revertButton.PerformClick();
                    Assert.Equal(new[] { "beta-1.0.jar" }, TestFolder.Names(mods));
                }
            }
        }
    }
}
