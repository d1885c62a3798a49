/*
 * The second half of a self-update. SelfUpdate.Apply starts a copy of the new updater with
 * --swap --from <staged exe> --to <this exe> --wait-pid <pid> --sha <hash> [--restart]. Run waits
 * for the old process to end, checks the staged file against the hash, copies it over the old exe
 * and, when asked, starts it again. Every step is written to one log in the temp folder; a failure
 * is written there too, and the next run reads it with ReadLastFailure and reports it once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace HomesteadUpdater
{
    internal static class Swap
    {
        const string FailurePrefix = "FAILED: ";

        /// <summary>One log for every swap; each Run starts it afresh.</summary>
        public static string LogPath
        {
            get { return Path.Combine(Path.GetTempPath(), "homestead-updater-swap.log"); }
        }

        public static bool IsSwapInvocation(string[] args)
        {
            return args.Length > 0 && string.Equals(args[0], "--swap", StringComparison.OrdinalIgnoreCase);
        }

        public static int Run(string[] args)
        {
            string from = "", to = "", sha = "", pid = "";
            bool restart = false;
            // The option values are taken as SelfUpdate.Apply writes them, one argument each.
            for (int i = 1; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i].ToLowerInvariant())
                {
                    case "--from": from = value; i++; break;
                    case "--to": to = value; i++; break;
                    case "--sha": sha = value; i++; break;
                    case "--wait-pid": pid = value; i++; break;
                    case "--restart": restart = true; break;
                }
            }

            try
            {
                ClearLog();
                Write("swap " + from + " -> " + to);
                WaitForExit(int.Parse(pid));

                string hash = Hashing.Sha256(from);
                if (!string.Equals(hash, sha, StringComparison.OrdinalIgnoreCase))
                    return Fail(from + " does not match the hash it was given - " + to + " was left as it was");

                // The old exe can stay locked for a moment after its process ends, so the copy is
                // tried for about ten seconds.
                for (int attempt = 1; ; attempt++)
                {
                    try { File.Copy(from, to, true); break; }
                    catch (IOException) { if (attempt >= 20) throw; }
                    catch (UnauthorizedAccessException) { if (attempt >= 20) throw; }
                    Thread.Sleep(500);
                }
                Write("replaced " + to);

                if (restart)
                {
                    // No arguments, so the restarted updater opens its window.
                    ProcessStartInfo psi = new ProcessStartInfo(to);
                    psi.UseShellExecute = false;
                    Process.Start(psi);
                    Write("restarted " + to);
                }
                return 0;
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        // A pid that no longer runs counts as ended; a process that outlives the wait is left to
        // the copy's retries. The pid is polled: Mono's WaitForExit does not wait for a process
        // that it did not start.
        static void WaitForExit(int pid)
        {
            for (int waited = 0; waited < 60000; waited += 250)
            {
                try { using (Process.GetProcessById(pid)) { } }
                catch (ArgumentException) { return; }
                Thread.Sleep(250);
            }
            Write("process " + pid + " is still running after 60 seconds");
        }

        static int Fail(string why)
        {
            Write(FailurePrefix + why);
            return 1;
        }

        static void Write(string line)
        {
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + line + "\r\n"); }
            catch (Exception) { }
        }

        /// <summary>"" when there is no log or the last swap did not fail.</summary>
        public static string ReadLastFailure()
        {
            try
            {
                if (!File.Exists(LogPath)) return "";
                foreach (string line in File.ReadAllLines(LogPath))
                {
                    int at = line.IndexOf(FailurePrefix, StringComparison.Ordinal);
                    if (at >= 0) return line.Substring(at + FailurePrefix.Length);
                }
            }
            catch (Exception) { }
            return "";
        }

        public static void ClearLog()
        {
            try { File.Delete(LogPath); }
            catch (Exception) { }
        }
    }
}
