/*
 * Dispatches the program: with no arguments it opens the main window, otherwise it reads the first
 * argument case-insensitively as an option and writes its answers to the calling console. The
 * environment and the fix-action catalog are built before any option is checked, so every
 * command-line branch, even help, builds them first. Exit codes are 0 for success, 2 for bad
 * usage, 3 when a run lacks its confirmation flags, and 1 or 4 when a run fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace PriroTix
{
    internal static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        /// <summary>
        /// Attaches to the parent process's console (-1) before each write so the text can reach
        /// the calling console; the result of the attach is ignored.
        /// </summary>
        private static void Out(string text)
        {
            AttachConsole(-1);
            Console.WriteLine(text);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            string first = args[0].ToLowerInvariant();
            Env env = Env.Current();
            List<FixAction> all = Catalog.Build(env, DateTime.Now);

            if (first == "--help" || first == "-h" || first == "-?" || first == "/?")
            {
                Out(Texts.CliHelp);
                return 0;
            }
            if (first == "--version") { Out("DW FixIt-Kasten " + App.Version); return 0; }
            if (first == "--worker")
            {
                // Worker mode needs exactly two more arguments; any other count exits with 2 and
                // prints nothing.
                if (args.Length != 3) { return 2; }
                return App.Worker(args[1], args[2]);
            }

            if (first == "--list")
            {
                foreach (FixAction a in all)
                {
                    Out(a.Id.PadRight(24) + a.Title + (a.NeedsAdmin ? "  [Administratorrechte]" : "") + (a.Risky ? "  [riskant]" : ""));
                }
                return 0;
            }

            if (first == "--diagnose")
            {
                foreach (HealthRow row in HealthSnapshot.Read(env)) { Out(row.ToDisplay()); }
                return 0;
            }

            if (first == "--autostart")
            {
                Out(Autostart.Format(Autostart.ReadAll()));
                return 0;
            }

            if (first == "--explain" || first == "--dry-run" || first == "--run")
            {
                // The three modes share the identifier lookup, and a missing or unknown identifier
                // exits with 2.
                if (args.Length < 2) { Out("Fehler: Kennung fehlt. Siehe --list."); return 2; }
                string id = args[1];
                FixAction action = Catalog.Find(all, id);
                if (action == null) { Out("Fehler: Unbekannte Kennung '" + id + "'. Siehe --list."); return 2; }

                if (first == "--explain")
                {
                    Out(Texts.Describe(action));
                    return 0;
                }

                if (first == "--dry-run")
                {
                    // Dry runs skip the --yes and --confirm-risk checks below.
                    Executor.Execute(action, new RealSystem(), true, Out);
                    return 0;
                }

                // Only arguments after the identifier count as flags: "--run X --yes" confirms,
                // while "--yes" given first is read as an unknown option.
                bool confirmed = args.Skip(2).Any(x => x.ToLowerInvariant() == "--yes");
                if (!confirmed)
                {
                    Out("Ohne ausdrückliche Bestätigung wird nichts geändert. Zuerst --dry-run, dann --run " + action.Id + " --yes.");
                    Out(Texts.Describe(action));
                    return 3;
                }
                // Risky actions need --confirm-risk in addition to --yes, and without it they
                // return 3 before anything runs.
                if (action.Risky && !args.Skip(2).Any(x => string.Equals(x, "--confirm-risk", StringComparison.OrdinalIgnoreCase)))
                {
                    Out("Riskante Aktion nicht ausgeführt. Nur nach Prüfung und Wiederherstellungspunkt zusätzlich --confirm-risk angeben.");
                    return 3;
                }
                bool cancelled;
                // A failed run reports 4 instead of 1 when the action says a restart is needed.
                // The out value only tells that the Windows prompt was cancelled.
                if (!App.Run(action, env, Out, out cancelled).Success) { return action.NeedsRestart ? 4 : 1; }
                return 0;
            }

            // The original spelling of args[0] is echoed, not the lowered copy.
            Out("Unbekannte Option: " + args[0] + "\n\n" + Texts.CliHelp);
            return 2;
        }
    }
}
