/*
 * Entry point that either starts the window or handles one command-line option. With no arguments
 * it runs MainForm on this STA thread. Otherwise the lowercased first argument selects help,
 * version, worker mode, listing, startup entries, or explain, dry-run and run for an action id
 * looked up in the catalog. Output goes through Out, which first attaches to the parent console.
 * The exit code reports the outcome: 0 for success, 2 for usage errors, 3 for a missing
 * confirmation, and 1 or 4 for failed runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTix
{
    internal static class Program
    {
        // Ausgaben erst nach AttachConsole zeigen (die EXE ist WinExe ohne Konsolenfenster).
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        /// <summary>
        /// Attaches to the parent process's console (-1) before writing, so output appears when the
        /// program is started from a command prompt. The return value is ignored, so repeated calls
        /// keep the first attachment.
        /// </summary>
        private static void Out(string text)
        {
            AttachConsole(-1);
            Console.WriteLine(text);
        }

        /// <summary>
        /// The WinForms window requires a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                System.Windows.Forms.Application.Run(new MainForm());
                return 0;
            }

            // Options are matched regardless of case. The catalog is built before dispatch, for
            // every option.
            string a = args[0].ToLowerInvariant();
            Env env = Env.Current();
            List<FixAction> actions = Catalog.Build(env, DateTime.Now);

            if (a == "--help" || a == "-h" || a == "-?" || a == "/?")
            {
                Out(
                    "DW FixIt-Kasten 1.1.1 - Windows-Alltagsprobleme einzeln reparieren\n" +
                    "\n" +
                    "Aufruf:\n" +
                    "  PriroTix.exe                          Oberfläche starten\n" +
                    "  PriroTix.exe --list                   Reparaturen auflisten\n" +
                    "  PriroTix.exe --explain <Kennung>      Erklärung, Auswirkung und Schritte anzeigen\n" +
                    "  PriroTix.exe --dry-run <Kennung>      Trockenlauf (nichts wird verändert)\n" +
                    "  PriroTix.exe --run <Kennung> --yes    Reparatur ausführen (ausdrückliche Bestätigung)\n" +
                    "  PriroTix.exe --autostart              Autostart-Einträge mit Erklärung anzeigen\n" +
                    "  PriroTix.exe --help | --version\n" +
                    "\n" +
                    "Aktionen mit Administratorrechten fragen per Windows-Abfrage nur für diese eine Aktion.\n" +
                    "Protokoll: %LOCALAPPDATA%\\PriroTix\\protokoll.txt\n" +
                    "Keine Netzwerkverbindung, keine Telemetrie.");
                return 0;
            }

            if (a == "--version")
            {
                Out("DW FixIt-Kasten 1.1.1");
                return 0;
            }

            if (a == "--worker")
            {
                // Worker mode needs two more arguments, passed unchanged to App.Worker, whose
                // return value becomes the exit code; with fewer arguments it returns 2.
                if (args.Length < 3) return 2;
                return App.Worker(args[1], args[2]);
            }

            if (a == "--list")
            {
                foreach (FixAction x in actions)
                {
                    // The id is padded to 24 characters so the titles line up; admin and risky
                    // actions get bracketed tags.
                    Out(x.Id.PadRight(24) + x.Title + (x.NeedsAdmin ? "  [Administratorrechte]" : "") + (x.Risky ? "  [riskant]" : ""));
                }
                return 0;
            }

            if (a == "--autostart")
            {
                Out(Autostart.Format(Autostart.ReadAll()));
                return 0;
            }

            if (a == "--explain" || a == "--dry-run" || a == "--run")
            {
                if (args.Length < 2)
                {
                    Out("Fehler: Kennung fehlt. Siehe --list.");
                    return 2;
                }
                // An unknown id is a usage error with exit code 2.
                FixAction act = Catalog.Find(actions, args[1]);
                if (act == null)
                {
                    Out("Fehler: Unbekannte Kennung '" + args[1] + "'. Siehe --list.");
                    return 2;
                }

                if (a == "--explain")
                {
                    Out(Texts.Describe(act));
                    return 0;
                }

                if (a == "--dry-run")
                {
                    // The console dry run prints each line directly and, unlike the window, writes
                    // nothing to the protocol here.
                    Executor.Execute(act, new RealSystem(), true, Out);
                    return 0;
                }

                // --run: ohne ausdrückliche Bestätigung passiert nichts.
                if (!args.Skip(2).Any(x => x.ToLowerInvariant() == "--yes"))
                {
                    // Without --yes somewhere after the id, in any case, nothing runs: a hint and
                    // the full description are printed and 3 is returned.
                    Out("Ohne ausdrückliche Bestätigung wird nichts geändert. Zuerst --dry-run, dann --run " + act.Id + " --yes.");
                    Out(Texts.Describe(act));
                    return 3;
                }

                bool gestartet;
                ExecResult r = App.Run(act, env, Out, out gestartet);
                // A failed run returns 4 when gestartet is true and 1 otherwise.
                if (!r.Success) return gestartet ? 4 : 1;
                return 0;
            }

            // An unknown option prints the offending argument followed by the usage text, and
            // returns 2.
            Out("Unbekannte Option: " + args[0] + "\n\n" + "DW FixIt-Kasten 1.1.1 - Windows-Alltagsprobleme einzeln reparieren\n" +
                    "\n" +
                    "Aufruf:\n" +
                    "  PriroTix.exe                          Oberfläche starten\n" +
                    "  PriroTix.exe --list                   Reparaturen auflisten\n" +
                    "  PriroTix.exe --explain <Kennung>      Erklärung, Auswirkung und Schritte anzeigen\n" +
                    "  PriroTix.exe --dry-run <Kennung>      Trockenlauf (nichts wird verändert)\n" +
                    "  PriroTix.exe --run <Kennung> --yes    Reparatur ausführen (ausdrückliche Bestätigung)\n" +
                    "  PriroTix.exe --autostart              Autostart-Einträge mit Erklärung anzeigen\n" +
                    "  PriroTix.exe --help | --version\n" +
                    "\n" +
                    "Aktionen mit Administratorrechten fragen per Windows-Abfrage nur für diese eine Aktion.\n" +
                    "Protokoll: %LOCALAPPDATA%\\PriroTix\\protokoll.txt\n" +
                    "Keine Netzwerkverbindung, keine Telemetrie.");
            return 2;
        }
    }
}
