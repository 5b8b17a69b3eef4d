/*
 * Runs repair plans against Windows and records what happened. Executor walks a FixAction's steps
 * in order and hands each one to an ISystem, whose RealSystem implementation starts processes,
 * stops and starts services, and clears, renames or moves folders and files. RealSystem keeps
 * per-instance state on which services it stopped, so a ServiceStart step only works after a
 * ServiceStop for the same name on the same instance. WorkerReport reads a size-capped result file
 * and trusts it only if a final marker matches the exit code. Protocol appends capped, timestamped
 * blocks to a log file that rotates to a single ".1" copy, and WorkerArgs accepts only a
 * "lauf-*.txt" result file directly inside the data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Globalization;
using System.Threading.Tasks;

namespace PriroTix {
    /// <summary>Everything Executor does to Windows goes through these calls.</summary>
    public interface ISystem {
        int Run(string exe, string args, out string output);
        void Start(string exe);
        /// <summary>
        /// In RealSystem, each string-returning member returns null on success and a message
        /// otherwise, and Executor treats null as OK.
        /// </summary>
        string ServiceStop(string name);
        string ServiceStart(string name);
        string ClearFolder(string path, out int count);
        string RenameFolder(string path, string newName);
        string MoveFiles(string dir, string pattern, string backupDir, out int count);
    }

    /// <summary>
    /// Unconfirmed is what WorkerReport.Parse returns whenever the marker line is missing, repeated
    /// or does not agree with the exit code.
    /// </summary>
    public enum WorkerOutcome { Success, Failure, Unconfirmed }

    public class RealSystem : ISystem {
        public virtual int Run(string exe, string args, out string output) {
            // Null args become an empty argument string.
            var psi = new ProcessStartInfo(exe, args ?? "") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            try {
                // Console tools write in the OEM code page. If that encoding cannot be obtained,
                // the catch leaves the default decoding in place.
                int oem = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                psi.StandardOutputEncoding = Encoding.GetEncoding(oem);
                psi.StandardErrorEncoding = psi.StandardOutputEncoding;
            } catch { }
            using (var p = Process.Start(psi)) {
                // Both pipes are drained asynchronously before waiting, so a child that fills one
                // pipe buffer cannot block while this process waits for it to exit.
                var so = p.StandardOutput.ReadToEndAsync();
                var se = p.StandardError.ReadToEndAsync();
                // 120000 ms is two minutes. On timeout the process is killed and -1 is returned,
                // which Executor reports as a failed return code.
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } output = "Zeitüberschreitung"; return -1; }
                try { Task.WaitAll(new Task[] { so, se }, 5000); } catch { }
                // A reader that has not finished within the extra 5 s contributes an empty string.
                // Stdout comes before stderr, and the joined text is trimmed.
                output = ((so.IsCompleted ? so.Result : "") + (se.IsCompleted ? se.Result : "")).Trim();
                return p.ExitCode;
            }
        }
        public virtual void Start(string exe) {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        }
        /// <summary>
        /// Paused and all pending states count as unstable, so ServiceStop leaves those services
        /// untouched.
        /// </summary>
        internal static bool IsStableForRepair(ServiceControllerStatus state) {
            return state == ServiceControllerStatus.Running ||
                   state == ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// Maps a service name to whether ServiceStart should start it again. Names compare
        /// case-insensitively. A missing entry means ServiceStop never got as far as recording a
        /// state.
        /// </summary>
        private readonly Dictionary<string, bool> restoreServices =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public virtual string ServiceStop(string name) {
            try {
                using (var sc = new ServiceController(name)) {
                    var initial = sc.Status;
                    if (!IsStableForRepair(initial))
                        return "Dienst in Pause oder Übergang. Keine Änderung gestartet.";
                    // False is recorded before any further check. An already stopped service, or
                    // one refused because of active dependents, therefore makes the later
                    // ServiceStart succeed without starting anything.
                    restoreServices[name] = false;
                    if (initial == ServiceControllerStatus.Stopped) return null;
                    var dependents = sc.DependentServices;
                    try {
                        if (dependents.Any(d => d.Status != ServiceControllerStatus.Stopped))
                            return "Ein abhängiger Dienst ist aktiv. Aus Sicherheitsgründen wurde der Dienst nicht beendet.";
                    } finally {
                        // The dependent controllers are disposed whether the check refuses the
                        // stop or lets it proceed.
                        foreach (var d in dependents) d.Dispose();
                    }
                    // This is set to true before Stop, so that ServiceStart still brings the
                    // service back if Stop throws or the 30 s wait times out. The exception
                    // message is then returned as the error.
                    restoreServices[name] = true;
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    return null;
                }
            } catch (Exception ex) { return ex.Message; }
        }
        public virtual string ServiceStart(string name) {
            bool shouldRestore;
            // Refusing without a recorded entry covers services that were paused or in transition,
            // or that ServiceStop never handled.
            if (!restoreServices.TryGetValue(name, out shouldRestore))
                return "Kein sicher bekannter Ausgangszustand. Kein Dienststart versucht.";
            if (!shouldRestore) return null;
            try {
                using (var sc = new ServiceController(name)) {
                    // A stop still in progress is allowed up to 30 s to finish before Start is
                    // called. If the service is already starting or running, Start is skipped and
                    // only the wait for Running applies.
                    if (sc.Status == ServiceControllerStatus.StopPending)
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                    if (sc.Status != ServiceControllerStatus.Running)
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    // The entry is removed only after a successful restart, so a failed
                    // ServiceStart can be repeated.
                    restoreServices.Remove(name);
                    return null;
                }
            } catch (Exception ex) { return ex.Message; }
        }
        public virtual string ClearFolder(string path, out int count) {
            count = 0;
            // These checks sit outside any try block, so an exception from them reaches Executor's
            // catch instead of becoming a returned message.
            if (!Directory.Exists(path)) return "Ordner nicht gefunden: " + path;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return "Der Ordner ist eine Verknüpfung (Junction oder Symlink) und wird aus Sicherheitsgründen nicht geleert: " + path;
            string firstError = null;
            // Attributes are reset first so that read-only files can be deleted. Failures do not
            // stop the loop, and only the first error is reported.
            foreach (var f in Directory.GetFiles(path)) {
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); count++; }
                catch (Exception ex) { if (firstError == null) firstError = f + ": " + ex.Message; }
            }
            foreach (var d in Directory.GetDirectories(path)) {
                try {
                    // A linked subfolder is removed without recursion, so the contents behind a
                    // junction or symlink are not walked. Real subfolders are deleted recursively.
                    bool isLink = (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0;
                    // count counts top-level entries only. For example, three files with one
                    // locked, plus two subfolders, gives count 4 and returns the locked file's
                    // error.
                    Directory.Delete(d, !isLink); count++;
                } catch (Exception ex) { if (firstError == null) firstError = d + ": " + ex.Message; }
            }
            return firstError;
        }
        public virtual string RenameFolder(string path, string newName) {
            try {
                if (!Directory.Exists(path)) return "Ordner nicht gefunden: " + path;
                // Trimming a trailing backslash makes "C:\A\B\" yield parent "C:\A", so the target
                // becomes "C:\A\" + newName rather than a path inside B.
                var parent = Path.GetDirectoryName(path.TrimEnd('\\'));
                string target = Path.Combine(parent, newName);
                if (Directory.Exists(target) || File.Exists(target))
                    return "Zielname existiert bereits: " + target;
                Directory.Move(path, target);
                return null;
            } catch (Exception ex) { return ex.Message; }
        }
        public virtual string MoveFiles(string dir, string pattern, string backupDir, out int count) {
            count = 0;
            try {
                // A missing folder or no matching files counts as success with count 0, and the
                // backup folder is then not created.
                if (!Directory.Exists(dir)) return null;
                var files = Directory.GetFiles(dir, pattern);
                if (files.Length == 0) return null;
                Directory.CreateDirectory(backupDir);
                string firstError = null;
                foreach (var f in files) {
                    try {
                        string target = Path.Combine(backupDir, Path.GetFileName(f));
                        // On a name clash, the first 6 hex characters of a new GUID are prefixed,
                        // for example "3f9a1c-name.log", so earlier backups are not overwritten.
                        if (File.Exists(target))
                            target = Path.Combine(backupDir,
                                Guid.NewGuid().ToString("N").Substring(0, 6) + "-" + Path.GetFileName(f));
                        File.Move(f, target); count++;
                    } catch (Exception ex) { if (firstError == null) firstError = f + ": " + ex.Message; }
                }
                return firstError;
            } catch (Exception ex) { return ex.Message; }
        }
    }

    public sealed class ExecResult {
        public List<string> Lines = new List<string>();
        public int FailedSteps;
        /// <summary>
        /// Success starts true and is cleared only by a failing non-optional step.
        /// </summary>
        public bool Success = true;
    }

    /// <summary>Führt ein Vorhaben flach von oben nach unten aus und meldet jeden Schritt.</summary>
    public static class Executor {
        public static ExecResult Execute(FixAction a, ISystem sys, bool dry, Action<string> log) {
            var r = new ExecResult();
            Action<string> say = (s) => {
                // Exceptions from the log callback are swallowed, so a failing display cannot
                // abort the steps. The line is still kept in r.Lines.
                r.Lines.Add(s); if (log != null) { try { log(s); } catch { } }
            };
            // Once any ServiceStop fails, either by message or by exception, later ClearFolder and
            // RenameFolder steps are skipped as errors. MoveFiles and the other kinds still run.
            bool serviceNotStopped = false;
            say((dry ? "TROCKENLAUF: " : "AUSFÜHRUNG: ") + a.Title);
            int n = 0;
            foreach (var s in a.Steps) {
                n++;
                string at = "Schritt " + n + "/" + a.Steps.Count + ": " + s.Display;
                // A dry run lists each step with its number and calls nothing on sys.
                if (dry) { say(at + "  [nicht ausgeführt]"); continue; }
                say(at);
                string err = null;
                try {
                    int c = 0;
                    switch (s.Kind) {
                        case StepKind.Run:
                            string so;
                            int code = sys.Run(s.Exe, s.Args, out so);
                            if (!string.IsNullOrEmpty(so)) say("  Ausgabe: " + so.Replace("\r", "").Replace("\n", " | "));
                            // Any non-zero exit code fails the step, including the -1 that
                            // RealSystem returns on timeout.
                            if (code != 0) err = "Rückgabecode " + code;
                            break;
                        case StepKind.Start:
                            sys.Start(s.Exe); break;
                        case StepKind.ServiceStop:
                            err = sys.ServiceStop(s.Name);
                            // Example: ServiceStop is refused because a dependent is active, so
                            // ClearFolder is then skipped as an error. ServiceStart finds the
                            // recorded false and reports OK, giving FailedSteps 2 if both steps
                            // are non-optional.
                            if (err != null) serviceNotStopped = true;
                            break;
                        case StepKind.ServiceStart:
                            err = sys.ServiceStart(s.Name); break;
                        case StepKind.ClearFolder:
                            if (serviceNotStopped) err = "übersprungen: der Dienst konnte vorher nicht beendet werden (Dateien wären in Benutzung)";
                            else { err = sys.ClearFolder(s.Path, out c); say("  Gelöschte Einträge: " + c); }
                            break;
                        case StepKind.RenameFolder:
                            if (serviceNotStopped) err = "übersprungen: der Dienst konnte vorher nicht beendet werden";
                            else err = sys.RenameFolder(s.Path, s.Target);
                            break;
                        case StepKind.MoveFiles:
                            err = sys.MoveFiles(s.Path, s.Pattern, s.Target, out c);
                            say("  Verschobene Dateien: " + c);
                            break;
                    }
                } catch (Exception ex) {
                    // Exceptions from any step are caught, so the remaining steps still run.
                    if (s.Kind == StepKind.ServiceStop) serviceNotStopped = true;
                    err = ex.Message;
                }
                // Optional steps only produce a warning and do not change FailedSteps or Success.
                if (err == null) say("  OK");
                else if (s.Optional) say("  WARNUNG (nicht kritisch): " + err);
                else { say("  FEHLER: " + err); r.FailedSteps++; r.Success = false; }
            }
            say(dry ? "Trockenlauf beendet, am System wurde nichts verändert."
                    : (r.Success ? "Ergebnis: OK" : "Ergebnis: FEHLER (" + r.FailedSteps + " Schritt(e) fehlgeschlagen)"));
            // The restart notice appears only for real runs. After a failure, it warns that
            // partial changes may already be in effect.
            if (!dry && a.NeedsRestart)
                say(r.Success ? "Bitte starten Sie Windows neu, damit die Änderung wirksam wird."
                              : "WARNUNG: Einzelne Änderungen können bereits wirksam sein. Ein Neustart kann erforderlich sein.");
            return r;
        }
    }

    public static class WorkerReport {
        public const int MaximumBytes = 256 * 1024;
        public static WorkerOutcome Parse(int exitCode,
            IReadOnlyList<string> lines) {
            // A valid report needs exactly one "##ERGEBNIS" line, and it must be the last line. An
            // earlier marker makes the whole report unconfirmed.
            if (lines == null || lines.Count == 0) return WorkerOutcome.Unconfirmed;
            for (int i = 0; i < lines.Count - 1; i++)
                if (lines[i].StartsWith("##ERGEBNIS", StringComparison.Ordinal))
                    return WorkerOutcome.Unconfirmed;
            string marker = lines[lines.Count - 1];
            // Marker and exit code must agree. For example, exit code 1 with "##ERGEBNIS OK" gives
            // Unconfirmed, and so does any exit code other than 0 or 1.
            if (exitCode == 0 && marker == "##ERGEBNIS OK") return WorkerOutcome.Success;
            if (exitCode == 1 && marker == "##ERGEBNIS FEHLER") return WorkerOutcome.Failure;
            return WorkerOutcome.Unconfirmed;
        }
        public static List<string> Read(string path) {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The length check rejects large files early. The buffer is one byte larger than
                // the cap, so a file that grows while being read is still caught at the second
                // check.
                if (fs.Length > MaximumBytes)
                    throw new InvalidDataException("Rückmeldung zu groß.");
                var buffer = new byte[MaximumBytes + 1];
                int read = 0, n;
                while (read < buffer.Length && (n = fs.Read(buffer, read, buffer.Length - read)) > 0)
                    read += n;
                if (read > MaximumBytes)
                    throw new InvalidDataException("Rückmeldung zu groß.");
                using (var sr = new StringReader(
                    new UTF8Encoding(false, true).GetString(buffer, 0, read))) {
                    var list = new List<string>();
                    string line;
                    while ((line = sr.ReadLine()) != null) list.Add(line);
                    return list;
                }
            }
        }
    }

    public static class Protocol {
        public const int MaximumBytes = 512 * 1024;
        public static string FilePath(Env e) { return Path.Combine(e.DataDir, "protokoll.txt"); }
        /// <summary>
        /// Serializes Append and Read within this process.
        /// </summary>
        static readonly object Gate = new object();
        public static void Append(string file, string actionId, bool dry, bool success,
            IEnumerable<string> lines) {
            var result = dry ? "TROCKENLAUF" : success ? "OK" : "FEHLER";
            var block = new StringBuilder();
            block.AppendLine(new string('=', 60));
            // The timestamp uses local time and invariant formatting, so the header looks the same
            // whatever the culture.
            block.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + "  " + actionId + "  " + result);
            var count = 0;
            foreach (var line in lines ?? Array.Empty<string>()) {
                // At most 80 lines are written per block, each cut to 800 characters with " …".
                // Embedded line breaks become spaces, so each entry stays on one line.
                if (++count > 80) break;
                var clean = (line ?? "").Replace("\r", " ").Replace("\n", " ");
                block.AppendLine("  " + (clean.Length > 800 ? clean.Substring(0, 800) + " …" : clean));
            }
            var encoding = new UTF8Encoding(true);
            var text = block.ToString();
            lock (Gate) {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var info = new FileInfo(file);
                // The +3 leaves room for the UTF-8 byte order mark the encoding may write. When
                // the limit would be passed, the current file replaces any older ".1", so at most
                // two log files exist.
                if (info.Exists && info.Length + encoding.GetByteCount(text) + 3 > MaximumBytes) {
                    var previous = file + ".1";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(file, previous);
                }
                File.AppendAllText(file, text, encoding);
            }
        }

        /// <summary>
        /// Protokollierung ist wichtig, darf aber nicht wirksame Arbeit oder eine erfolgreiche
        /// Sicherung rückabwickeln.
        /// </summary>
        public static bool TryRecord(Env env, string actionId, bool dry, bool success,
            string summary, Action<string> display) {
            try {
                // Only the single summary line is recorded here.
                Append(FilePath(env), actionId, dry, success, new[] { summary });
                return true;
            } catch (Exception ex) when (ex is IOException ||
                    ex is UnauthorizedAccessException || ex is System.Security.SecurityException) {
                if (display != null)
                    display("WARNUNG: Das lokale Protokoll konnte nicht gespeichert werden.");
                return false;
            }
        }

        public static string ReadAll(string file) {
            try {
                // Unlike Read, every exception becomes an empty string here.
                return Read(file);
            } catch {
                return "";
            }
        }

        public static string Read(string file) {
            try {
                lock (Gate) {
                    using (var fs = new FileStream(file, FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite)) {
                        bool truncated = fs.Length > MaximumBytes;
                        // For a log over 512 KiB, only its last 512 KiB are read.
                        if (truncated) fs.Seek(-MaximumBytes, SeekOrigin.End);
                        var buffer = new byte[MaximumBytes];
                        int read = 0, n;
                        while (read < buffer.Length &&
                            (n = fs.Read(buffer, read, buffer.Length - read)) > 0)
                            read += n;
                        var text = Encoding.UTF8.GetString(buffer, 0, read)
                            .TrimStart('\uFEFF');
                        if (!truncated) return text;
                        // The seek can land mid-line or inside a multi-byte character, so
                        // everything up to the first newline is dropped. With no newline at all,
                        // only the notice is returned.
                        var cut = text.IndexOf('\n');
                        return "Hinweis: Es wird nur der neueste Teil des Protokolls angezeigt.\r\n"
                            + (cut < 0 ? "" : text.Substring(cut + 1));
                    }
                }
            } catch (FileNotFoundException) {
                // A missing log file or folder counts as an empty log.
                return "";
            } catch (DirectoryNotFoundException) {
                return "";
            }
        }
    }

    public static class WorkerArgs {
        public static bool Validate(Env e, IEnumerable<FixAction> all, string id,
            string resultFile, out string reason) {
            reason = null;
            // Rejects an id for which Catalog.Find returns null.
            if (Catalog.Find(all, id) == null) { reason = "Unbekannte Aktion"; return false; }
            if (string.IsNullOrEmpty(resultFile)) { reason = "Ergebnisdatei fehlt"; return false; }
            string full;
            // GetFullPath resolves relative parts and "..", so the folder comparison below runs on
            // the real location.
            try { full = Path.GetFullPath(resultFile); }
            catch { reason = "Ungültiger Pfad"; return false; }
            var parent = Path.GetDirectoryName(full) ?? "";
            var data = Path.GetFullPath(e.DataDir).TrimEnd('\\');
            var name = Path.GetFileName(full);
            // The file must sit directly in the data folder. For example, with DataDir "C:\D\",
            // "C:\D\sub\lauf-1.txt" has parent "C:\D\sub" and is rejected.
            if (!string.Equals(parent.TrimEnd('\\'), data, StringComparison.OrdinalIgnoreCase)) {
                reason = "Ergebnisdatei nicht im Datenordner";
                return false;
            }
            // The name check ignores case, so "LAUF-x.TXT" also passes.
            if (!name.StartsWith("lauf-", StringComparison.OrdinalIgnoreCase)
                    || !name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) {
                reason = "Ungültiger Dateiname";
                return false;
            }
            return true;
        }
    }

    public sealed class AutostartEntry {
        public string Name, Command, Location, ExePath, Explanation, Rating;
    }
}
