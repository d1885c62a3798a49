/*
 * Turns the command-line arguments into an Options value that picks the window or one command-line
 * mode. Parse walks the arguments once, left to right. Mode switches overwrite each other, so the
 * last one wins, while flags only ever turn on. Options that take a value consume the following
 * argument through Next. An unknown argument, or a value option with nothing after it, raises
 * ArgumentException, and the caller prints its message. Help builds the usage text, stamped with
 * the current updater version, for both --help and errors.
 */
using System;

namespace HomesteadUpdater
{
    /// <summary>Command-line options. With no arguments the program opens its window.</summary>
    internal class Options
    {
        /// <summary>
        /// Stays Gui unless a mode switch is given, so flags such as --dry-run on their own still
        /// open the window.
        /// </summary>
        public Mode Mode = Mode.Gui;
        public bool DryRun;
        public bool Quiet;
        public bool Force;
        public bool HelpRequested;

        /// <summary>Where the pack comes from.</summary>
        public string Base = "https://updates.example";

        /// <summary>Skip the network and read the manifest from this file.</summary>
        public string ManifestPath = "";

        /// <summary>Look here instead of the launcher default folders.</summary>
        public string Instances = "";

        /// <summary>CurseForge, ATLauncher, Prism, MultiMC or custom.</summary>
        public string Launcher = "";

        /// <summary>Pick the instance by name, as the launcher shows it.</summary>
        public string Profile = "";

        public bool NoRestart;

        /// <summary>
        /// Rebuilt on each read so it always shows Release.Current.
        /// </summary>
        static public string Help
        {
            get
            {
                return
"Homestead Updater " + Release.Current + "\r\n" +
"\r\n" +
"  HomesteadUpdater.exe                     open the window (checks for a new updater)\r\n" +
"  HomesteadUpdater.exe --check             show the release and what would change\r\n" +
"  HomesteadUpdater.exe --install           install or update the profile\r\n" +
"  HomesteadUpdater.exe --install --dry-run download and verify, change nothing\r\n" +
"  HomesteadUpdater.exe --revert            restore the newest backup\r\n" +
"  HomesteadUpdater.exe --check-updater     is there a newer copy of this exe?\r\n" +
"  HomesteadUpdater.exe --apply-updater     download it and queue the swap\r\n" +
"  HomesteadUpdater.exe --apply-updater --no-restart   only write the swap script\r\n" +
"  HomesteadUpdater.exe --self-test         run the built-in checks\r\n" +
"  HomesteadUpdater.exe --version           print the updater version\r\n" +
"\r\n" +
"  --instances <dir>   look here instead of the launcher default folders\r\n" +
"  --launcher <name>   CurseForge, ATLauncher, Prism, MultiMC, custom\r\n" +
"  --profile <name>    pick the instance by name\r\n" +
"  --base <url>        release URL (default: the published one)\r\n" +
"  --manifest <path>   read latest.json from this file instead of the network\r\n" +
"  --force             install even if the game looks like it is running\r\n";
            }
        }

        static public Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Matching ignores case, so --INSTALL works, but the error message echoes the
                // argument as it was typed.
                switch (a.ToLowerInvariant())
                {
                    case "--help":
                    case "-h":
                    case "/?": o.HelpRequested = true; break;
                    case "--version":
                    case "-v": o.Mode = Mode.Version; break;
                    case "--self-test": o.Mode = Mode.SelfTest; break;
                    case "--check": o.Mode = Mode.Check; break;
                    case "--install": o.Mode = Mode.Install; break;
                    case "--revert": o.Mode = Mode.Revert; break;
                    case "--check-updater": o.Mode = Mode.CheckUpdater; break;
                    case "--apply-updater": o.Mode = Mode.ApplyUpdater; break;
                    case "--no-restart": o.NoRestart = true; break;
                    case "--dry-run":
                    case "-n": o.DryRun = true; break;
                    case "--force":
                    case "-f": o.Force = true; break;
                    case "--quiet":
                    case "-q": o.Quiet = true; break;

                    // The value is taken verbatim, even when it looks like an option. For example,
                    // '--base --check' sets Base to '--check', and --check is not seen as a mode.
                    case "--base": o.Base = Next(args, ref i, "--base"); break;
                    case "--manifest": o.ManifestPath = Next(args, ref i, "--manifest"); break;
                    case "--instances": o.Instances = Next(args, ref i, "--instances"); break;
                    case "--launcher": o.Launcher = Next(args, ref i, "--launcher"); break;
                    case "--profile": o.Profile = Next(args, ref i, "--profile"); break;

                    default:
                        // The whole usage text is appended, so one message carries both the bad
                        // option and the list of valid ones.
                        throw new ArgumentException("unknown option: " + a + "\r\n\r\n" + Help);
                }
            }
            return o;
        }

        static string Next(string[] args, ref int i, string what)
        {
            // Example: with args {"--profile"} the length is 1 and i is 0, so 0 + 1 >= 1 and this
            // throws. Otherwise i moves past the value so the loop does not read it again as an
            // option.
            if (i + 1 >= args.Length) throw new ArgumentException(what + " needs a value");
            i++;
            return args[i];
        }
    }
}
