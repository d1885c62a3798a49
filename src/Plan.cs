/*
 * Works out, for one launcher instance, which release jars are missing or stale, and then makes
 * the change. Fetch reads the manifest and its detached signature, from a server or a local
 * folder, and keeps the verified bytes in RawManifest. Plan matches each manifest entry's glob
 * against the top-level jars in the mods folder. Install downloads every needed jar into a private
 * temp folder and checks its hash before touching mods, then backs up, swaps and re-verifies.
 * Revert reads the same mods-backup layout that Install writes, and Fetch should run first so each
 * backup records the signed manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;

namespace HomesteadUpdater
{
    // One step in what the updater would do. NeedsWork is false when the right
    // jar is already there and its hash matches.
    internal class PlanItem
    {
        /// <summary>
        /// The manifest entry this item describes; ToString dereferences it without a check, so it
        /// must be set.
        /// </summary>
        public JarEntry Entry;
        public bool NeedsWork;
        /// <summary>
        /// File names, not paths, of the jars in mods whose names match Entry's glob; Install backs
        /// these up and deletes those not named like the new jar.
        /// </summary>
        public List<string> Present = new List<string>();

        public override string ToString()
        {
            if (!NeedsWork) return Entry.ModId + " " + Entry.Version + " - already installed";
            if (Present.Count == 0) return Entry.ModId + " " + Entry.Version + " - to install";
            return Entry.ModId + " " + Entry.Version + " - to install (replacing "
                + string.Join(", ", Present.ToArray()) + ")";
        }
    }

    // Fetches the release, decides what is needed, and installs it safely.
    internal class Installer
    {
        private readonly string baseUrl;
        /// <summary>
        /// When set, names a local manifest file that replaces the server: the manifest is read
        /// from it and every jar is copied from its folder.
        /// </summary>
        private readonly string manifestPath;
        private readonly Action<string> log;

        // Exact bytes that were signed; written into each backup as release.json.
        public byte[] RawManifest;

        public Installer(string baseUrl, string manifestPath, Action<string> log)
        {
            this.baseUrl = baseUrl;
            this.manifestPath = manifestPath;
            // A null sink becomes a no-op delegate, so every log call below can skip a null check.
            this.log = log ?? delegate { };
        }

        private string ManifestLocation()
        {
            if (!string.IsNullOrEmpty(manifestPath)) return manifestPath;
            // Trailing slashes are trimmed, so a base given with or without one yields a single
            // slash before latest.json.
            return baseUrl.TrimEnd('/') + "/latest.json";
        }

        private string Location(string file)
        {
            // Local jars are taken from the manifest's own folder; GetFullPath comes first so a
            // bare relative file name still yields a directory.
            if (!string.IsNullOrEmpty(manifestPath))
                return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), file);
            // Remote jars sit under files/ below the base, and the name is percent-escaped so
            // spaces or # in a jar name survive in the URL.
            return baseUrl.TrimEnd('/') + "/files/" + Uri.EscapeDataString(file);
        }

        // Reads the release manifest and verifies it against the pinned key.
        // Refuses on bad signature, never half-installs.
        public Release Fetch(out string error)
        {
            // error stays empty unless the method returns null.
            error = "";
            try
            {
                byte[] manifestBytes = Read(ManifestLocation());
                byte[] sigBytes;
                // The signature sits beside the manifest with .sig appended; its absence gets its
                // own message instead of the generic fetch error below.
                try { sigBytes = Read(ManifestLocation() + ".sig"); }
                catch (IOException) { error = "the release has no signature published - refusing to trust it"; return null; }
                catch (WebException) { error = "the release has no signature published - refusing to trust it"; return null; }
                // Read as ASCII base64 and trimmed, so a trailing newline in the .sig file does
                // not break decoding.
                string sigText = System.Text.Encoding.ASCII.GetString(sigBytes).Trim();
                byte[] sig;
                try { sig = Convert.FromBase64String(sigText); }
                catch (FormatException) { error = "the signature file is not readable"; return null; }

                string why;
                // Verification runs on the raw bytes as fetched, before any decoding or parsing,
                // so the text that gets parsed is exactly what was signed.
                if (!Signer.Verify(manifestBytes, sig, out why))
                {
                    error = "the manifest does not match its signature (" + why + ") - nothing was installed";
                    return null;
                }

                // Stored only after the signature check passes, so Install never writes an
                // unverified manifest into a backup.
                RawManifest = manifestBytes;
                Release release = Release.Parse(System.Text.Encoding.UTF8.GetString(manifestBytes));
                // An empty jar list is refused here, so Plan and Install can count on at least one
                // entry.
                if (release.Jars.Count == 0) { error = "the manifest names no jars"; return null; }
                return release;
            }
            catch (WebException e) { error = "could not fetch the release: " + e.Message; return null; }
            catch (IOException e) { error = "could not read the release: " + e.Message; return null; }
            catch (FormatException e) { error = "the release manifest is not readable: " + e.Message; return null; }
        }

        private byte[] Read(string location)
        {
            // Any location beginning with http, ignoring case and so also https, goes over the
            // network with a 60-second timeout; anything else is read as a file path.
            if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return Net.GetBytes(location, 60);
            return File.ReadAllBytes(location);
        }

        /// <summary>
        /// Builds one PlanItem per manifest entry, in manifest order, and only reads the disk,
        /// computing a hash where a name already fits.
        /// </summary>
        public List<PlanItem> Plan(Release release, Instance instance)
        {
            List<PlanItem> plan = new List<PlanItem>();
            // Only the top level of mods is listed, so jars in subfolders are neither counted nor
            // replaced.
            string[] existing = Directory.GetFiles(instance.ModsDir, "*.jar");
            foreach (JarEntry entry in release.Jars)
            {
                PlanItem item = new PlanItem();
                item.Entry = entry;
                foreach (string jar in existing)
                {
                    string name = Path.GetFileName(jar);
                    if (Release.Matches(name, entry.Glob)) item.Present.Add(name);
                }
                // Work is needed unless exactly one jar matches the glob and it already has the
                // published name. Example: mods holds foo-1.2.jar and the entry's File is
                // foo-1.3.jar, so Present is [foo-1.2.jar], the names differ and NeedsWork is
                // true; two matching jars also need work, even when one of them is the right file.
                item.NeedsWork = item.Present.Count != 1
                    || !string.Equals(item.Present[0], entry.File, StringComparison.OrdinalIgnoreCase);
                if (!item.NeedsWork)
                {
                    // Only the single, correctly named case reaches hashing, so a matching name
                    // alone is never trusted and a changed file is reinstalled.
                    string hash = Hashing.Sha256(Path.Combine(instance.ModsDir, entry.File));
                    item.NeedsWork = !string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (item.NeedsWork) log(entry.File + " is present but its hash differs - reinstalling");
                }
                plan.Add(item);
            }
            return plan;
        }

        // Installs with a backup of the replaced jars. Returns false and
        // explains why when something could not be done.
        public bool Install(Release release, Instance instance, bool dryRun, out string error)
        {
            error = "";
            List<PlanItem> plan = Plan(release, instance);
            // Items already in place are dropped; only these are downloaded, backed up and
            // replaced.
            List<PlanItem> work = plan.FindAll(delegate(PlanItem p) { return p.NeedsWork; });
            if (work.Count == 0)
            {
                log("nothing to do: " + instance.Name + " already has this release");
                return true;
            }

            // Each run gets a new GUID-named folder, so runs never share staged files; the finally
            // block removes it.
            string staging = Path.Combine(Path.GetTempPath(), "homestead-updater-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // Every jar is fetched and hash-checked before mods is touched, so one bad
                // download ends the run with mods unchanged.
                foreach (PlanItem item in work)
                {
                    string dest = Path.Combine(staging, item.Entry.File);
                    log("downloading " + item.Entry.File + "  (" + Mb(item.Entry.Size) + ")");
                    // A dry run downloads nothing and only logs the intended downloads.
                    if (!dryRun)
                    {
                        Download(item.Entry.File, dest);
                        string hash = Hashing.Sha256(dest);
                        if (!string.Equals(hash, item.Entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            error = item.Entry.File + " does not match the published hash - nothing was installed";
                            return false;
                        }
                        log("[ok] hash verified");
                    }
                }

                if (dryRun)
                {
                    foreach (PlanItem item in work)
                    {
                        foreach (string old in item.Present) log("would remove " + old);
                        log("would install " + item.Entry.File);
                    }
                    log("dry run - nothing changed");
                    return true;
                }

                // Back up the jars about to be replaced before touching them.
                string backup = BackupDir(instance.GameDir);
                Directory.CreateDirectory(backup);
                foreach (PlanItem item in work)
                    foreach (string old in item.Present)
                    {
                        string src = Path.Combine(instance.ModsDir, old);
                        // Copies rather than moves: the originals stay in mods until the install
                        // loop removes them.
                        if (File.Exists(src)) File.Copy(src, Path.Combine(backup, old), true);
                    }
                // RawManifest is set only by Fetch; the release.json written here is what Revert
                // looks for when choosing a backup.
                if (RawManifest != null)
                    File.WriteAllBytes(Path.Combine(backup, "release.json"), RawManifest);
                log("backup: " + backup);

                // Install. Write the new jar under a temporary name first so a
                // copy failure does not delete the old one with nothing to show.
                foreach (PlanItem item in work)
                {
                    foreach (string old in item.Present)
                    {
                        // A present jar that already has the new name is not deleted; the Replace
                        // below overwrites it in place.
                        if (string.Equals(old, item.Entry.File, StringComparison.OrdinalIgnoreCase)) continue;
                        string oldPath = Path.Combine(instance.ModsDir, old);
                        if (File.Exists(oldPath))
                        {
                            File.Delete(oldPath);
                            log("removed " + old);
                        }
                    }

                    string target = Path.Combine(instance.ModsDir, item.Entry.File);
                    // The temporary name starts with a dot and ends in .part, so the *.jar scans
                    // in Plan, the check below and Revert do not pick it up.
                    string part = Path.Combine(instance.ModsDir, "." + item.Entry.File + ".part");
                    try
                    {
                        File.Copy(Path.Combine(staging, item.Entry.File), part, true);
                        // File.Replace needs an existing destination, so Move handles a fresh
                        // install; the null backup argument keeps no extra copy because the backup
                        // folder already holds one.
                        if (File.Exists(target)) File.Replace(part, target, null);
                        else File.Move(part, target);
                    }
                    catch (Exception e)
                    {
                        // A failed cleanup is ignored so the write error is what gets reported;
                        // items installed earlier in this loop stay in place.
                        try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { }
                        error = "could not write " + item.Entry.File + " into mods (" + e.Message
                            + "); the jars it replaced are in " + backup;
                        return false;
                    }
                    log("[ok] installed " + item.Entry.File);
                }

                // Verify the result by reading the mods folder back.
                foreach (JarEntry entry in release.Jars)
                {
                    // Every release jar is checked, not only the reworked ones, so the whole
                    // release is confirmed, including items Plan found already in place.
                    List<string> matches = new List<string>();
                    foreach (string jar in Directory.GetFiles(instance.ModsDir, "*.jar"))
                    {
                        string name = Path.GetFileName(jar);
                        if (Release.Matches(name, entry.Glob)) matches.Add(name);
                    }
                    // Same rule as Plan: exactly one glob match, with the published name and hash.
                    if (matches.Count != 1)
                    {
                        error = "expected exactly one " + entry.Glob + " in mods, found " + matches.Count;
                        return false;
                    }
                    if (!string.Equals(matches[0], entry.File, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "mods holds " + matches[0] + ", expected " + entry.File;
                        return false;
                    }
                    string hash = Hashing.Sha256(Path.Combine(instance.ModsDir, entry.File));
                    if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "installed " + entry.File + " does not match the published hash";
                        return false;
                    }
                }
                log("verified: " + release.Version + " is in place");
                return true;
            }
            catch (IOException e) { error = e.Message; return false; }
            catch (UnauthorizedAccessException e) { error = e.Message; return false; }
            catch (WebException e) { error = e.Message; return false; }
            finally
            {
                // Runs on every exit, including the early returns for a hash mismatch or a failed
                // write; a failed delete is ignored so it cannot hide the result.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch (Exception) { }
            }
        }

        private void Download(string file, string target)
        {
            string where = Location(file);
            // Anything not starting with http is a local file and is copied in place of a
            // download.
            if (!where.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(where, target, true);
                return;
            }
            // Captured by the delegate and updated inside it, so each report is measured from the
            // previous one.
            long lastReport = 0;
            Net.Download(where, target, 600, delegate(long done, long total)
            {
                // Reports about every tenth of the file. With a total of 50,000,000 bytes, a line
                // is logged each time done passes the last report by more than 5,000,000, giving
                // roughly 10%, 20% and so on. When no positive length is known, nothing is logged.
                if (total > 0 && done - lastReport > total / 10)
                {
                    lastReport = done;
                    log("  " + (done * 100 / total) + "%");
                }
            });
        }

        /// <summary>
        /// Divides by 1024*1024 and keeps one decimal with the invariant culture, so 3145728 bytes
        /// prints as 3.0 MB on every locale.
        /// </summary>
        private static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"; }

        private static string BackupDir(string gameDir)
        {
            string root = Path.Combine(gameDir, "mods-backup");
            // Local time to the second; the invariant culture keeps the digits and separators
            // fixed.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string dir = Path.Combine(root, stamp);
            int n = 2;
            // Two runs in the same second get -2, -3 and so on instead of sharing one folder.
            while (Directory.Exists(dir)) { dir = Path.Combine(root, stamp + "-" + n.ToString(CultureInfo.InvariantCulture)); n++; }
            return dir;
        }

        // Puts the most recent backup back into mods, and removes release jars
        // that the backup does not hold. Takes the release to know the jar globs.
        public bool Revert(Release release, Instance instance, out string error)
        {
            error = "";
            string root = Path.Combine(instance.GameDir, "mods-backup");
            if (!Directory.Exists(root))
            {
                error = "no backup found in " + root;
                return false;
            }
            string[] runs = Directory.GetDirectories(root);
            // Stamp names sort in time order, and a -2 style suffix sorts after its base name, so
            // after reversing, the newest run comes first.
            Array.Sort(runs);
            Array.Reverse(runs);
            // Prefer the newest backup that recorded a release.
            string newest = null;
            foreach (string run in runs)
                if (File.Exists(Path.Combine(run, "release.json"))) { newest = run; break; }
            // When no run holds release.json, the newest folder of any kind is used.
            if (newest == null && runs.Length > 0) newest = runs[0];
            if (newest == null)
            {
                error = "no backup found in " + root;
                return false;
            }

            List<string> restored = new List<string>();
            // Top-level files of the chosen run are copied over mods, overwriting same-named
            // files.
            foreach (string file in Directory.GetFiles(newest))
            {
                string name = Path.GetFileName(file);
                if (string.Equals(name, "release.json", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(file, Path.Combine(instance.ModsDir, name), true);
                log("restored " + name);
                // Lower-cased so the check below ignores case.
                restored.Add(name.ToLowerInvariant());
            }
            // Release jars that were not just restored are deleted. Example: the backup holds
            // foo-1.2.jar and mods holds foo-1.3.jar, so foo-1.2.jar is copied back and
            // foo-1.3.jar removed; a backup from a first install that replaced nothing holds only
            // release.json, so every release jar is removed.
            foreach (JarEntry entry in release.Jars)
            {
                // Listed again for each entry, so jars deleted for an earlier entry are not
                // visited again.
                foreach (string jar in Directory.GetFiles(instance.ModsDir, "*.jar"))
                {
                    string name = Path.GetFileName(jar);
                    if (Release.Matches(name, entry.Glob) && !restored.Contains(name.ToLowerInvariant()))
                    {
                        File.Delete(jar);
                        log("removed " + name);
                    }
                }
            }
            log("reverted from " + newest);
            return true;
        }
    }
}
