/*
 * Downloads a published updater executable, checks its SHA-256, and starts a second copy of it
 * with --swap arguments naming the staged file, this executable as the target, this process id and
 * the hash. Apply only stages files and launches that process, returning true once it has started;
 * the replacement itself happens in the launched copy. IsNewer decides whether the published
 * updater is worth applying at all.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace HomesteadUpdater
{
    // The updater replaces itself when its version in latest.json is newer
    // than the one running.
    internal static class SelfUpdate
    {
        public static bool IsNewer(Release release)
        {
            if (release == null || release.Updater.IsEmpty) return false;
            // Compares the published version with this build's, which Net's User-Agent reports too;
            // with 1.0.0 here, a published 1.0.1 gives true and 1.0.0 gives false.
            return Release.CompareVersions(release.Updater.Version, Release.Current) > 0;
        }

        // The running copy cannot replace itself, so a copy is started from
        // the temporary directory and does the swap after this process has
        // exited.
        public static bool Apply(Release release, string baseUrl, Action<string> log, out string error)
        {
            // Asks the new copy to restart the updater by passing --restart.
            return Apply(release, baseUrl, log, true, out error);
        }

        public static bool Apply(Release release, string baseUrl, Action<string> log, bool restart, out string error)
        {
            error = "";
            try
            {
                // The updater file sits directly under the base, not under files/; a base that
                // does not start with http is treated as a local folder.
                string location = baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(release.Updater.File);
                string id = Guid.NewGuid().ToString("N");
                string staged = Path.Combine(Path.GetTempPath(), "homestead-updater-" + id + ".exe");
                log("downloading updater " + release.Updater.Version);
                if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    Net.Download(location, staged, 300, null);
                else
                    File.Copy(location, staged, true);

                string hash = Hashing.Sha256(staged);
                if (!string.Equals(hash, release.Updater.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "the new updater does not match its published hash - not replacing this copy";
                    return false;
                }

                // The running executable's path, which is the file the swap overwrites. The entry
                // assembly names the exe under both .NET Framework and Mono, where the process's
                // main module is the runtime.
                string self = System.Reflection.Assembly.GetEntryAssembly().Location;
                string swapper = Path.Combine(Path.GetTempPath(), "homestead-updater-swap-" + id + ".exe");
                // Two copies are made: one runs as the swapper and the other is the source it
                // copies from, so the source is never the file locked by the running swapper.
                File.Copy(staged, swapper, true);
                // The exe's config goes beside the swapper too: under Mono it maps AttachConsole.
                if (File.Exists(self + ".config")) File.Copy(self + ".config", swapper + ".config", true);
                Swap.ClearLog();
                // Paths are quoted so spaces survive, and the verified hash is passed along with
                // them.
                string args = "--swap --from \"" + staged + "\" --to \"" + self
                    + "\" --wait-pid " + Process.GetCurrentProcess().Id + " --sha " + hash
                    + (restart ? " --restart" : "");

                ProcessStartInfo psi = new ProcessStartInfo(swapper, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
                log("a new updater is waiting to take over once this window closes");
                log("(it records what it did in " + Swap.LogPath + ")");
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }
    }
}
