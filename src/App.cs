/*
 * Runs one repair action, either in the current process or, when it needs administrator rights the
 * process lacks, in an elevated copy of the same executable started with --worker, the action id
 * and a result-file path. Run and RunElevated are the caller side: they wait for that copy, read
 * the lines it wrote, drop the ##ERGEBNIS marker lines, turn exit code and lines into a success
 * flag and delete the file. Worker is the elevated side: it rebuilds the catalog, checks arguments
 * and rights, executes the action and writes its log plus a closing marker to a new file. Run then
 * records a German summary through Protocol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace PriroTix
{
    public static class App
    {
        // PriroTix 1.2.3
        public const string Version = "1.2.3";

        /// <summary>
        /// Any failure while querying the current Windows identity counts as not elevated, which
        /// sends admin actions down the elevated path.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        // Führt eine Aktion aus; bei NeedsAdmin und fehlenden Rechten
        // über einen erhöhten Selbststart (--worker) mit Ergebnisdatei.
        public static ExecResult Run(FixAction a, Env env, Action<string> log, out bool cancelled)
        {
            cancelled = false; ExecResult res;
            // Actions that need no rights, or a process that already has them, run in-process.
            // Only the remaining case raises a Windows elevation prompt and a second process.
            if (!a.NeedsAdmin || IsAdmin())
                res = Executor.Execute(a, new RealSystem(), false, log);
            else
            {
                res = RunElevated(a, env, log, out cancelled);
            }
            // The summary is chosen in this order: a user cancel comes first; a successful run
            // with any line starting with WARNUNG after leading spaces becomes "with notes"; a
            // failed run with any line starting with "UNBESTÄTIGT:" becomes "outcome not
            // confirmed"; any other failure is "error reported".
            string result = cancelled ? "Durch Benutzer abgebrochen; keine Reparatur gestartet." :
                (res.Success ? (res.Lines.Exists(delegate (string s) { return s.TrimStart().StartsWith("WARNUNG", StringComparison.Ordinal); }) ? "Mit Hinweisen abgeschlossen." : "Abgeschlossen.") :
                 (res.Lines.Exists(delegate (string s) { return s.StartsWith("UNBESTÄTIGT:", StringComparison.Ordinal); }) ? "Ausgang nicht bestätigt. Änderungen können bereits erfolgt sein." : "Fehler gemeldet."));
            // A failed protocol write leaves Success unchanged. It only appends a warning line to
            // the returned result.
            if (!Protocol.TryRecord(env, a.Id, false, res.Success, result, log)) { res.Lines.Add("WARNUNG: Das lokale Protokoll konnte nicht gespeichert werden."); }
            return res;
        }

        private static ExecResult RunElevated(FixAction action, Env env, Action<string> display, out bool cancelled)
        {
            cancelled = false;
            ExecResult result = new ExecResult { Success = false };
            // Every line goes into the returned result and also to the optional live display. The
            // caller therefore sees lines as they arrive and finds them again in Lines.
            Action<string> keep = delegate (string line)
            {
                result.Lines.Add(line);
                if (display != null) { display(line); }
            };
            // One result file per run.
            string resultFile = Path.Combine(env.DataDir, "lauf-" + Guid.NewGuid().ToString("N") + ".txt");
            try { Directory.CreateDirectory(env.DataDir); }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            { keep("FEHLER: Der lokale Datenordner ist nicht verfügbar. Es wurde keine Reparatur gestartet."); return result; }
            // The worker receives only the action id and the quoted result path. It resolves the
            // id against its own catalog instead of receiving steps.
            ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "--worker " + action.Id + " \"" + resultFile + "\"")
            {
                UseShellExecute = true, Verb = "runas"
            };
            if (display != null) { display("Windows fragt jetzt nach Administratorrechten für diese eine Aktion …"); }
            int exitCode;
            try
            {
                using (Process p = Process.Start(psi))
                {
                    if (p == null) { keep("UNBESTÄTIGT: Windows meldete keinen beobachtbaren Hilfsprozess. Prüfen Sie den Systemzustand, bevor Sie die Aktion wiederholen."); return result; }
                    // Blocks the calling thread until the elevated process has ended.
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                // Native error 1223 is treated as the user declining the Windows prompt. Any other
                // start failure is reported with its code. Both paths return with Success false.
                cancelled = ex.NativeErrorCode == 1223;
                keep(cancelled ? "Abgebrochen: Die Windows-Abfrage wurde nicht bestätigt. Es wurde nichts verändert."
                               : "FEHLER: Der Hilfsprozess konnte nicht gestartet werden (Windows-Code " + ex.NativeErrorCode + ").");
                return result;
            }
            try
            {
                // Any of the exceptions caught below ends as an unconfirmed result, because the
                // elevated process has already run by this point.
                List<string> lines = WorkerReport.Read(resultFile);
                WorkerOutcome outcome = WorkerReport.Parse(exitCode, lines);
                foreach (string line in lines)
                {
                    // The ##ERGEBNIS marker lines feed only the outcome parsing and are not passed
                    // on.
                    if (!line.StartsWith("##ERGEBNIS", StringComparison.Ordinal)) { keep(line); }
                }
                result.Success = outcome == WorkerOutcome.Success;
                // Unconfirmed keeps Success false and adds an "UNBESTÄTIGT:" line, which Run turns
                // into the "not confirmed" summary.
                if (outcome == WorkerOutcome.Unconfirmed)
                { keep("UNBESTÄTIGT: Die Rückmeldung ist widersprüchlich. Änderungen können bereits erfolgt sein. Systemzustand prüfen, nicht sofort wiederholen."); }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is DecoderFallbackException || ex is InvalidDataException)
            { keep("UNBESTÄTIGT: Die lokale Rückmeldung fehlt oder ist nicht lesbar. Änderungen können bereits erfolgt sein. Systemzustand prüfen."); }
            finally
            { try { File.Delete(resultFile); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { keep("WARNUNG: Die temporäre Rückmeldung konnte nicht entfernt werden."); } }
            return result;
        }

        // Elevated worker-side entry: execute one approved action and record the result privately.
        public static int Worker(string id, string resultFile)
        {
            Env env = Env.Current();
            // The worker builds its own Env and catalog, so the backup names use the worker's own
            // current time.
            List<FixAction> all = Catalog.Build(env, DateTime.Now);
            string reason;
            // Exit codes: 2 for rejected arguments or a result file that exists or cannot be
            // written, 3 for missing rights or an action that needs none, 0 for success and 1 for
            // a failed action.
            if (!WorkerArgs.Validate(env, all, id, resultFile, out reason)) { return 2; }
            FixAction action = Catalog.Find(all, id);
            if (!IsAdmin()) { return 3; }
            if (!action.NeedsAdmin) { return 3; }
            string path = Path.GetFullPath(resultFile);
            // An existing file is refused here and again by FileMode.CreateNew below, so the
            // worker never overwrites a file at that path.
            if (File.Exists(path)) { return 2; }
            List<string> lines = new List<string>();
            ExecResult res = Executor.Execute(action, new RealSystem(), false, delegate (string l) { lines.Add(l); });
            // The marker is always the last line written.
            lines.Add(res.Success ? "##ERGEBNIS OK" : "##ERGEBNIS FEHLER");
            try
            {
                // The file is written as UTF-8 without a byte-order mark, and FileShare.None
                // blocks other handles while writing.
                using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                { foreach (string l in lines) { sw.WriteLine(l); } }
            }
            catch { return 2; }
            return res.Success ? 0 : 1;
        }
    }
}
