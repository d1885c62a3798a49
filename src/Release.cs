/*
 * Models the release manifest and the version and filename rules the updater applies to it. Parse
 * reads the JSON into a Release through the Json helper. It accepts either a jars array or a
 * single jar described at the top level, and gives each jar a glob naming the files it replaces.
 * Matches tests mod-folder filenames against such a glob. CompareVersions orders version strings
 * by their numeric parts first and their dash suffix second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace HomesteadUpdater
{
    /// <summary>One jar inside a release. A release can ship more than one.</summary>
    internal class JarEntry
    {
        public string ModId = "";
        public string Version = "";
        public string File = "";
        public string Sha256 = "";
        public long Size;

        /// <summary>The jars this entry replaces, as a filename glob.</summary>
        public string Glob = "";

        public override string ToString() { return ModId + " " + Version + " (" + File + ")"; }
    }

    /// <summary>The updater executable published with a release.</summary>
    internal class UpdaterInfo
    {
        public string Version = "";
        public string File = "";
        public string Sha256 = "";
        public long Size;
        /// <summary>
        /// An updater entry counts only when it has both a version and a file name. A missing
        /// updater object leaves both empty, so IsEmpty is true.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(File); } }
    }

    /// <summary>latest.json - what to install and where it comes from.</summary>
    internal class Release
    {
        public const string Current = Config.AppVersion;

        public int Schema = 1;
        public string Version = "";
        public string Minecraft = "";
        public string Notes = "";
        public string Published = "";
        public List<JarEntry> Jars = new List<JarEntry>();
        public UpdaterInfo Updater = new UpdaterInfo();

        public static Release Parse(string json)
        {
            Dictionary<string, object> root = Json.Obj(Json.Parse(json));
            Release r = new Release();
            // Defaults to 1 when absent. A jars array below forces it to 2, whatever the manifest
            // says.
            r.Schema = (int)Json.Num(root, "schema", 1);
            r.Version = Json.Str(root, "version");
            r.Minecraft = Json.Str(root, "minecraft");
            r.Notes = Json.Str(root, "notes");
            r.Published = Json.Str(root, "published");

            List<object> jars = Json.AsList(Json.Get(root, "jars"));
            if (jars != null)
            {
                foreach (object o in jars)
                {
                    Dictionary<string, object> f = Json.Obj(o);
                    JarEntry j = new JarEntry();
                    j.ModId = Json.Str(f, "mod_id");
                    j.Version = Json.Str(f, "version");
                    j.File = Json.Str(f, "file");
                    // Lowercased on read, so every stored hash has a single case.
                    j.Sha256 = Json.Str(f, "sha256").ToLowerInvariant();
                    j.Size = Json.Num(f, "size", 0);
                    j.Glob = Json.Str(f, "glob");
                    // A jar without its own glob gets one derived from its file name by GlobFor.
                    if (j.Glob.Length == 0) j.Glob = GlobFor(j.File);
                    // Entries without a file name are dropped, but their version can still fill an
                    // empty release version on the next line.
                    if (j.File.Length > 0) r.Jars.Add(j);
                    // The release version falls back to the first jar entry whose version is
                    // non-empty.
                    if (r.Version.Length == 0) r.Version = j.Version;
                }
                r.Schema = 2;
            }
            else if (Json.Str(root, "file").Length > 0)
            {
                // Single-jar form: mod_id, version, file and hash sit at the top level, and the
                // glob is always derived from the file name.
                JarEntry one = new JarEntry();
                one.ModId = Json.Str(root, "mod_id");
                one.Version = Json.Str(root, "version");
                one.File = Json.Str(root, "file");
                one.Sha256 = Json.Str(root, "sha256").ToLowerInvariant();
                one.Size = Json.Num(root, "size", 0);
                one.Glob = GlobFor(one.File);
                r.Jars.Add(one);
            }

            object updater = Json.Get(root, "updater");
            if (updater is Dictionary<string, object>)
            {
                Dictionary<string, object> u = Json.Obj(updater);
                r.Updater.Version = Json.Str(u, "version");
                r.Updater.File = Json.Str(u, "file");
                r.Updater.Sha256 = Json.Str(u, "sha256").ToLowerInvariant();
                r.Updater.Size = Json.Num(u, "size", 0);
            }
            return r;
        }

        /// <summary>The glob for the jars a file replaces: the part of the name before the
        /// first '-'; anything without one falls back to cutting at the first digit.</summary>
        public static string GlobFor(string file)
        {
            // Example: 'homestead-1.2.3.jar' drops '.jar', finds the dash at 9 and gives
            // 'homestead-*.jar'. 'mod123.jar' has no dash and gives 'mod*.jar'. A dash at position
            // 0 does not count, so '-x.jar' falls through to the digit cut.
            string name = file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ? file.Substring(0, file.Length - 4) : file;
            int dash = name.IndexOf('-');
            if (dash > 0) return name.Substring(0, dash) + "-*.jar";
            Match m = Regex.Match(name, @"^[^0-9]*");
            return m.Value + "*.jar";
        }

        /// <summary>Filename match where * means anything. Glob characters other than * are
        /// not special - this is the matcher a launcher's mods folder needs, not a general
        /// regex engine.</summary>
        public static bool Matches(string name, string glob)
        {
            // Regex.Escape turns * into backslash-star, which is then replaced by .*, and every
            // other character stays literal. The match ignores case, so 'Homestead-2.0.JAR'
            // matches 'homestead-*.jar'.
            string pattern = "^" + Regex.Escape(glob).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>Orders "2.16.0" before "2.16.0-api" before "2.19.8". Anything beyond
        /// numbers and the suffix that follows them is compared as plain text after the rest.</summary>
        public static int CompareVersions(string left, string right)
        {
            int[] a = Numbers(left);
            int[] b = Numbers(right);
            // Missing parts count as zero, so '1.0' equals '1.0.0'. The first differing number
            // decides the order.
            for (int count = Math.Max(a.Length, b.Length), n = 0; n < count; n++)
            {
                int x = n < a.Length ? a[n] : 0;
                int y = n < b.Length ? b[n] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            string sa = Suffix(left);
            string sb = Suffix(right);
            // Equal numbers fall through to the suffix, and no suffix sorts first, so '2.16.0'
            // comes before '2.16.0-api'. Two suffixes compare ordinally, so case matters.
            if (sa.Length == 0 && sb.Length == 0) return 0;
            if (sa.Length == 0) return -1;
            if (sb.Length == 0) return 1;
            return string.CompareOrdinal(sa, sb);
        }

        static int[] Numbers(string version)
        {
            List<int> n = new List<int>();
            if (string.IsNullOrEmpty(version)) return n.ToArray();
            // Parts are split on dots, dashes and plus signs. Reading stops at the first part that
            // is not an integer, so '2.16.0-api' gives 2, 16, 0 and '1.x.3' gives only 1.
            foreach (string part in version.Split(new char[] { '.', '-', '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int v;
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) break;
                n.Add(v);
            }
            return n.ToArray();
        }

        static string Suffix(string version)
        {
            if (string.IsNullOrEmpty(version)) return "";
            // A suffix exists only when the version is digits and dots followed by a dash part. It
            // runs from the first dash to the end, so '1.0-a-b' gives '-a-b', while '1.0+build'
            // and 'v1.2-rc' give none.
            Match m = Regex.Match(version, @"^[0-9.]*(-.*)?$");
            if (m.Success) { Match s = Regex.Match(version, @"-.*$"); return s.Success ? s.Value : ""; }
            return "";
        }
    }
}
