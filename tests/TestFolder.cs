/*
 * What the tests share: a temp folder that removes itself, jars whose content is their own name,
 * a latest.json naming them, and a run of the built exe as a user runs it. Tests run one at a
 * time, since the exe and Swap share one swap log in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomesteadUpdater.Tests
{
    internal sealed class TestFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "homestead-test-" + Guid.NewGuid().ToString("N"));

        public TestFolder() { Directory.CreateDirectory(Root); }

        public string Dir(string relative)
        {
            string dir = Path.Combine(Root, relative);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        public static void Jar(string dir, string file) { File.WriteAllText(Path.Combine(dir, file), file); }

        public static string Sha(string file) { return Hashing.Sha256(Encoding.UTF8.GetBytes(file)); }

        /// <summary>A manifest whose jars are named files; each mod id is the name before its dash.</summary>
        public static string Manifest(params string[] files)
        {
            List<string> jars = new List<string>();
            foreach (string f in files)
                jars.Add("{\"mod_id\":\"" + f.Split('-')[0] + "\",\"version\":\"2.0\",\"file\":\"" + f + "\",\"sha256\":\"" + Sha(f) + "\"}");
            return "{\"version\":\"2.0\",\"minecraft\":\"1.20.1\",\"jars\":[" + string.Join(",", jars.ToArray()) + "]}";
        }

        public static string[] Names(string dir)
        {
            string[] names = Directory.GetFiles(dir, "*.jar");
            for (int i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        /// <summary>Runs HomesteadUpdater.exe with these arguments; returns its exit code and output.</summary>
        public static int RunExe(out string output, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(typeof(Release).Assembly.Location, "\"" + string.Join("\" \"", args) + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
