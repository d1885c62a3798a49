/*
 * Finds launcher instances on this machine, counts how many of each instance's jars belong to the
 * release, picks one when the choice is unambiguous, and checks whether the game is running. Find
 * walks fixed per-user folders, or one override folder, and builds an Instance for each subfolder
 * (or the override folder itself) that has a mods directory. Filter then narrows by launcher name,
 * and Choose by profile name and pack presence. MatchingJars, filled by CountMatching, is what
 * both ToString and Choose read to tell which instances already hold the pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace HomesteadUpdater
{
    // One launcher instance that holds a game directory.
    internal class Instance
    {
        public string Launcher = "";
        public string Name = "";
        public string GameDir = "";
        public string ModsDir = "";
        /// <summary>
        /// Number of top-level jars matching any release glob; it stays 0 when mods could not be
        /// listed.
        /// </summary>
        public int MatchingJars;
        public int TotalJars;

        public override string ToString()
        {
            return Launcher + ": " + Name + (MatchingJars > 0 ? "  (has the pack)" : "");
        }
    }

    internal static class Launchers
    {
        // Finds instances in the known launcher folders, or under an override.
        public static List<Instance> Find(Release release, string instancesOverride, string launcherFilter)
        {
            List<Instance> found = new List<Instance>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (!string.IsNullOrEmpty(instancesOverride))
            {
                // An override replaces every fixed location.
                ScanCustom(found, instancesOverride, release);
            }
            else
            {
                // CurseForge: each instance holds a minecraft folder.
                Scan(found, "CurseForge", Path.Combine(home, "curseforge", "minecraft", "Instances"), "minecraft", release);

                // ATLauncher: instance dir is the game dir, mods at .../mods.
                Scan(found, "ATLauncher", Path.Combine(appData, "ATLauncher", "instances"), "", release);

                // Prism / MultiMC: each instance has a minecraft or .minecraft subfolder.
                Scan(found, "Prism", Path.Combine(appData, "PrismLauncher", "instances"), "minecraft", release);
                Scan(found, "Prism", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "PrismLauncher", "instances"), "minecraft", release);
                Scan(found, "MultiMC", Path.Combine(appData, "MultiMC", "instances"), "minecraft", release);
                // The same root is scanned once per subfolder name, so an instance with mods under
                // both gets two entries.
                Scan(found, "MultiMC", Path.Combine(appData, "MultiMC", "instances"), ".minecraft", release);
            }

            // Also applied to override results, whose launcher is "custom".
            Filter(found, launcherFilter);
            return found;
        }

        private static void Filter(List<Instance> found, string launcherFilter)
        {
            if (string.IsNullOrEmpty(launcherFilter)) return;
            // Walks backwards so RemoveAt does not shift items not yet visited.
            for (int i = found.Count - 1; i >= 0; i--)
                if (!string.Equals(found[i].Launcher, launcherFilter, StringComparison.OrdinalIgnoreCase))
                    found.RemoveAt(i);
        }

        // An instances folder that holds instance folders directly, or one
        // instance folder that is itself a game directory.
        private static void ScanCustom(List<Instance> found, string root, Release release)
        {
            if (!Directory.Exists(root)) return;
            string[] dirs;
            // An unreadable root yields no instances instead of an error. A root that is itself a
            // game directory is the one instance.
            try { dirs = GameDirFor(root) != null ? new[] { root } : Directory.GetDirectories(root); }
            catch (Exception) { return; }
            foreach (string dir in dirs)
            {
                // Subfolders without a mods directory at any of the three places are skipped.
                string gameDir = GameDirFor(dir);
                if (gameDir == null) continue;
                Instance instance = new Instance();
                instance.Launcher = "custom";
                instance.Name = Path.GetFileName(dir);
                instance.GameDir = gameDir;
                instance.ModsDir = Path.Combine(gameDir, "mods");
                // If mods cannot be listed, both counts stay 0 and the instance is still added.
                try
                {
                    string[] jars = Directory.GetFiles(instance.ModsDir, "*.jar");
                    instance.TotalJars = jars.Length;
                    instance.MatchingJars = CountMatching(jars, release);
                }
                catch (Exception) { }
                found.Add(instance);
            }
        }

        // A folder that directly holds mods, or one holding .minecraft/mods.
        private static string GameDirFor(string instanceDir)
        {
            // A mods folder directly inside takes precedence over the minecraft and .minecraft
            // subfolders.
            if (Directory.Exists(Path.Combine(instanceDir, "mods"))) return instanceDir;
            foreach (string root in new[] { "minecraft", ".minecraft" })
            {
                string dir = Path.Combine(instanceDir, root);
                if (Directory.Exists(Path.Combine(dir, "mods"))) return dir;
            }
            return null;
        }

        private static void Scan(List<Instance> found, string launcher, string root, string gameSubdir, Release release)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch (Exception) { return; }

            foreach (string dir in dirs)
            {
                // An empty gameSubdir means the instance folder itself is the game directory.
                string gameDir = gameSubdir.Length == 0 ? dir : Path.Combine(dir, gameSubdir);
                string mods = Path.Combine(gameDir, "mods");
                if (!Directory.Exists(mods)) continue;
                if (gameSubdir.Length > 0 && !Directory.Exists(gameDir)) continue;

                Instance instance = new Instance();
                instance.Launcher = launcher;
                instance.Name = Path.GetFileName(dir);
                instance.GameDir = gameDir;
                instance.ModsDir = mods;
                try
                {
                    string[] jars = Directory.GetFiles(mods, "*.jar");
                    instance.TotalJars = jars.Length;
                    instance.MatchingJars = CountMatching(jars, release);
                }
                catch (Exception) { }
                found.Add(instance);
            }
        }

        public static int CountMatching(string[] jars, Release release)
        {
            int n = 0;
            foreach (string jar in jars)
            {
                string name = Path.GetFileName(jar);
                foreach (JarEntry entry in release.Jars)
                    if (Release.Matches(name, entry.Glob)) { n++; break; }
            }
            return n;
        }

        // Picks one instance automatically when exactly one has the pack.
        public static Instance Choose(List<Instance> found, string profileFilter)
        {
            List<Instance> filtered = new List<Instance>();
            foreach (Instance i in found)
                if (string.IsNullOrEmpty(profileFilter) || string.Equals(i.Name, profileFilter, StringComparison.OrdinalIgnoreCase))
                    filtered.Add(i);
            if (filtered.Count == 0) return null;

            var withPack = filtered.Where(i => i.MatchingJars > 0).ToList();
            // Example: of three instances, one holding the pack is chosen; with two holding it,
            // null is returned.
            if (withPack.Count == 1) return withPack[0];
            // A lone instance is returned even without the pack.
            if (filtered.Count == 1) return filtered[0];
            return null;
        }

        // The game runs as java.exe or javaw.exe, so it is recognised by its
        // command line.
        public static bool MinecraftRunning(out string detail)
        {
            detail = "";
            try
            {
                // Queries WMI for java.exe and javaw.exe; processes whose command line is empty or
                // unreadable are skipped.
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(
                    "SELECT Name, CommandLine FROM Win32_Process WHERE Name='javaw.exe' OR Name='java.exe'"))
                {
                    foreach (ManagementObject p in search.Get())
                    {
                        string commandLine = p["CommandLine"] as string;
                        if (commandLine == null || commandLine.Length == 0) continue;
                        // Any such process whose command line mentions minecraft or --gameDir,
                        // ignoring case, counts as the game.
                        if (commandLine.IndexOf("minecraft", StringComparison.OrdinalIgnoreCase) >= 0
                            || commandLine.IndexOf("--gameDir", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            detail = Convert.ToString(p["Name"]) + " running the game";
                            return true;
                        }
                    }
                }
            }
            catch (Exception) { detail = "could not read process command lines, so the game may be running"; }
            // A false result with a non-empty detail means the check itself failed, not that the
            // game is stopped.
            return false;
        }
    }
}
