/*
 * Entry point that sends each start down one of three paths: the self-replacement handoff, the
 * window, or a command-line run. Main attaches to the parent's console, lets Swap claim the
 * arguments first, and then parses options. Cli.Run fetches the release and, depending on mode,
 * either reports or applies an updater swap, or finds a launcher instance and checks, installs or
 * reverts it. Exit codes are 0 for success, 1 for a failed step and 2 for bad arguments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HomesteadUpdater
{
    internal static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        [STAThread]
        static int Main(string[] args)
        {
            // -1 asks Windows to attach to the parent process's console, so output from a command
            // prompt run appears there. It is skipped when output or error is redirected, since
            // those handles already work.
            if (!Console.IsOutputRedirected && !Console.IsErrorRedirected) AttachConsole(-1);

            // The updater hands itself off to a copy of itself running from the temp
            // folder, so that Windows does not hold the old exe open while it is replaced.
            // That handoff must run before anything else.
            if (Swap.IsSwapInvocation(args)) return Swap.Run(args);

            Options options;
            // Bad arguments print the exception message, which for an unknown option already
            // includes the usage text, and exit with 2.
            try { options = Options.Parse(args); }
            catch (ArgumentException e)
            {
                Out.Line(e.Message);
                return 2;
            }

            if (options.HelpRequested) { Out.Line(Options.Help); return 0; }

            if (options.Mode == Mode.Gui)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(options));
                return 0;
            }
            return Cli.Run(options);
        }
    }

    internal static class Cli
    {
        public static int Run(Options options)
        {
            // Version and self-test return before any network access or swap-log handling.
            if (options.Mode == Mode.Version) { Out.Line(Release.Current); return 0; }
            if (options.Mode == Mode.SelfTest) return SelfTest.Run();

            // A failure recorded by an earlier swap is reported once and then cleared, so the next
            // run does not repeat it.
            string failure = Swap.ReadLastFailure();
            if (failure.Length > 0)
            {
                Out.Line("warning   the last updater swap failed: " + failure);
                Swap.ClearLog();
            }

            Installer installer = new Installer(options.Base, options.ManifestPath, Out.Line);
            string why;
            Release release = installer.Fetch(out why);
            if (release == null) { Out.Line("[fail] " + why); return 1; }

            Out.Line("release   " + release.Version + "  (Minecraft " + release.Minecraft + ", schema " + release.Schema + ")");
            if (release.Notes.Length > 0) Out.Line("notes     " + release.Notes);

            // Both updater modes finish before any launcher lookup, so they work on a machine with
            // no supported launcher.
            if (options.Mode == Mode.ApplyUpdater)
            {
                if (release.Updater.IsEmpty) { Out.Line("updater   this release carries no updater version"); return 1; }
                if (!SelfUpdate.IsNewer(release)) { Out.Line("updater   this copy is current (" + Release.Current + ")"); return 0; }
                // The fourth argument is true unless --no-restart was passed.
                if (!SelfUpdate.Apply(release, options.Base, Out.Line, !options.NoRestart, out why))
                { Out.Line("[fail] " + why); return 1; }
                Out.Line("updater   " + release.Updater.Version + " is ready to take over");
                return 0;
            }

            if (options.Mode == Mode.CheckUpdater)
            {
                // Unlike --apply-updater, a release without updater information is not an error
                // here, and the run exits 0.
                if (release.Updater.IsEmpty) { Out.Line("updater   this release carries no updater version"); return 0; }
                if (SelfUpdate.IsNewer(release)) Out.Line("updater   " + release.Updater.Version + " is available (this copy is " + Release.Current + ")");
                else Out.Line("updater   this copy is current (" + Release.Current + ")");
                return 0;
            }

            List<Instance> instances = Launchers.Find(release, options.Instances, options.Launcher);
            if (instances.Count == 0) { Out.Line("[fail] no supported launcher found (looked for CurseForge, ATLauncher, Prism, MultiMC)"); return 1; }

            Instance chosen = Launchers.Choose(instances, options.Profile);
            // When Choose returns null, every candidate is listed with its jar count, plus a
            // marker on those already holding the pack, and the run exits with 1.
            if (chosen == null)
            {
                Out.Line("[fail] which profile? pass --profile <name> (or --launcher):");
                foreach (Instance i in instances) Out.Line("        " + i.Launcher + "  " + i.Name + "  " + i.TotalJars + " jars" + (i.MatchingJars > 0 ? "  [has the pack]" : ""));
                return 1;
            }

            Out.Line("profile   " + chosen.Launcher + " / " + chosen.Name);
            Out.Line("mods      " + chosen.ModsDir);

            string game;
            if (Launchers.MinecraftRunning(out game))
            {
                Out.Line("warning   Minecraft looks like it is running (" + game + "); close it first");
                // Check mode and a --dry-run install only get the warning. Every other mode stops
                // here unless --force is set, as Revert changes files even with --dry-run.
                if (options.Mode != Mode.Check && (!options.DryRun || options.Mode == Mode.Revert) && !options.Force)
                {
                    Out.Line("[fail] refusing to change files while the game is open (pass --force to override)");
                    return 1;
                }
                if (options.Force) Out.Line("warning   --force: changing files anyway");
            }
            else if (game.Length > 0) Out.Line("note      " + game);

            if (options.Mode == Mode.Revert)
            {
                if (!installer.Revert(release, chosen, out why)) { Out.Line("[fail] " + why); return 1; }
                return 0;
            }

            if (options.Mode == Mode.Check)
            {
                foreach (PlanItem item in installer.Plan(release, chosen)) Out.Line("  " + item);
                return 0;
            }

            if (!installer.Install(release, chosen, options.DryRun, out why)) { Out.Line("[fail] " + why); return 1; }
            return 0;
        }
    }
}
