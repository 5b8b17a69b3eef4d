/*
 * Calls the program's rules directly in the test process: catalogue lookup, environment paths,
 * task and command-line parsing, autostart explanations, step execution, folder and service
 * operations, worker reports, protocol rotation and health rows. Each test gets a fresh Machine
 * switched to in-process use. The assembly attribute turns off parallel test runs for every test
 * class, so changes to process-wide state, such as the windir variable or the current user's Run
 * key, never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTix.Tests
{
    /// <summary>The rules that the jobs rest on, called in-process.</summary>
    public class RuleTests : IDisposable
    {
        private readonly Machine machine = new Machine();

        /// <summary>
        /// xUnit constructs the class once per test, so the machine is switched over before every
        /// test body runs.
        /// </summary>
        public RuleTests() { machine.UseInProcess(); }

        public void Dispose() { machine.Dispose(); }

        [Fact]
        public void CatalogFindIgnoresCaseAndAnswersNullForUnknownIds()
        {
            // Find compares whole ids and ignores case. A prefix such as "symbol" and a null id
            // both give null instead of throwing.
            List<FixAction> all = Catalog.Build(Env.Current(), DateTime.Now);
            Assert.Equal("symbol-cache", Catalog.Find(all, "Symbol-CACHE").Id);
            Assert.Null(Catalog.Find(all, "symbol"));
            Assert.Null(Catalog.Find(all, null));
        }

        [Fact]
        public void EnvTakesTheWindowsFolderFromSystemRoot()
        {
            // SystemRoot comes from the machine's Windows folder, and the data folder is the
            // PriroTix folder under LocalAppData.
            Assert.Equal(machine.Windows, Env.Current().SystemRoot);
            Assert.Equal(Path.Combine(machine.LocalAppData, "PriroTix"), Env.Current().DataDir);
        }

        /// <summary>
        /// Template: {0} takes the trigger elements and {1} the settings. The two Exec actions
        /// check that only the first one, with its arguments, becomes the entry's command.
        /// </summary>
        private const string Task = "<Task xmlns='http://schemas.microsoft.com/windows/2004/02/mit/task'><Triggers>{0}</Triggers><Settings>{1}</Settings>" +
            "<Actions><Exec><Command>%windir%\\tool.exe</Command><Arguments>-x</Arguments></Exec><Exec><Command>second.exe</Command></Exec></Actions></Task>";

        [Fact]
        public void TaskXmlCountsOnlyEnabledLogonOrBootTasksWithACommand()
        {
            // windir is fixed so the expanded path can be predicted. "%windir%\tool.exe" becomes
            // "C:\Windows\tool.exe" in ExePath, while Command keeps the unexpanded text.
            Environment.SetEnvironmentVariable("windir", @"C:\Windows");
            // With both a boot and a logon trigger present, the logon label is chosen. The slash
            // in the given name becomes a backslash.
            AutostartEntry logon = Autostart.ParseTaskXml(string.Format(Task, "<BootTrigger/><LogonTrigger><Enabled>false</Enabled></LogonTrigger>", ""), "Vendor/Task");
            Assert.Equal(@"Vendor\Task", logon.Name);
            Assert.Equal("Aufgabenplanung, bei Anmeldung (nur Anzeige)", logon.Location);
            Assert.Equal(@"%windir%\tool.exe -x", logon.Command);
            Assert.Equal(@"C:\Windows\tool.exe", logon.ExePath);
            Assert.Equal("Aufgabenplanung, bei Systemstart (nur Anzeige)", Autostart.ParseTaskXml(string.Format(Task, "<BootTrigger/>", ""), "t").Location);
            // Enabled set to FALSE in the task settings, in any letter case, gives null. So does a
            // task with only a time trigger. A DOCTYPE makes the parse throw an XmlException
            // instead of returning null.
            Assert.Null(Autostart.ParseTaskXml(string.Format(Task, "<LogonTrigger/>", "<Enabled>FALSE</Enabled>"), "t"));
            Assert.Null(Autostart.ParseTaskXml(string.Format(Task, "<TimeTrigger/>", ""), "t"));
            Assert.Throws<XmlException>(() => Autostart.ParseTaskXml("<!DOCTYPE Task []>" + string.Format(Task, "<LogonTrigger/>", ""), "t"));
        }

        [Fact]
        public void TaskReaderSkipsBrokenFilesAndWindowsOwnTasks()
        {
            // ReadTasks walks the whole Tasks tree. It skips the Microsoft\Windows subtree and
            // files that are not valid XML, so only Vendor\Ok is added.
            string root = machine.File32("Tasks");
            Directory.CreateDirectory(Path.Combine(root, "Vendor"));
            Directory.CreateDirectory(Path.Combine(root, "Microsoft", "Windows", "Defrag"));
            File.WriteAllText(Path.Combine(root, "Vendor", "Ok"), string.Format(Task, "<LogonTrigger/>", ""));
            File.WriteAllText(Path.Combine(root, "Microsoft", "Windows", "Defrag", "Scheduled"), string.Format(Task, "<LogonTrigger/>", ""));
            File.WriteAllText(Path.Combine(root, "Vendor", "Broken"), "<Task>");
            var list = new List<AutostartEntry>();
            Autostart.ReadTasks(list, root);
            Assert.Equal(@"Vendor\Ok", list.Single().Name);
            // The path is normalized to '/' before taking the file name, so the check works on the
            // test platform's separators.
            Assert.Equal("tool.exe", Path.GetFileName(list.Single().ExePath.Replace('\\', '/')));
        }

        [Fact]
        public void CommandLineGivesTheProgramPath()
        {
            // Examples: a quoted path gives the text inside the quotes, and an unquoted path with
            // spaces ends at the first ".exe". An unclosed quote gives the rest of the text.
            // Without ".exe" the first token is returned, and blank input gives "".
            Assert.Equal(@"C:\Program Files\App\app.exe", Autostart.ExtractExePath("  \"C:\\Program Files\\App\\app.exe\" /min"));
            Assert.Equal(@"C:\Program Files\App\app.exe", Autostart.ExtractExePath(@"C:\Program Files\App\app.exe -min"));
            Assert.Equal(@"C:\x\run.exe", Autostart.ExtractExePath(@"C:\x\run.exe /c go.bat"));
            Assert.Equal(@"C:\x\unquoted", Autostart.ExtractExePath("\"C:\\x\\unquoted"));
            Assert.Equal("tool", Autostart.ExtractExePath("tool --flag"));
            Assert.Equal("", Autostart.ExtractExePath("   "));
        }

        [Fact]
        public void ExplanationTakesTheFirstMatchingKeyAndFlagsUnknownDownloads()
        {
            // The entry's name matches a known key, so the explanation and the slow-start rating
            // come from that key.
            var chrome = new AutostartEntry { Name = "GoogleChromeAutoLaunch", ExePath = @"C:\x\chrome.exe" };
            Autostart.Explain(chrome);
            Assert.Equal("Google Chrome: Vorstart des Browsers.", chrome.Explanation);
            Assert.Equal("verlängert den Start spürbar", chrome.Rating);

            // A known entry keeps its own rating and gets no warning, even though its path lies in
            // Downloads.
            var known = new AutostartEntry { Name = "Logitech Options", ExePath = @"C:\Users\a\Downloads\setup.exe" };
            Autostart.Explain(known);
            Assert.Equal("geringer Einfluss auf den Start", known.Rating);
            Assert.DoesNotContain("Auffällig", known.Explanation);

            // An entry with no name still gets an explanation. Its rating is "unbekannt", and the
            // warning about the temporary folder comes last.
            var unknown = new AutostartEntry { Name = null, ExePath = @"C:\Users\a\AppData\Local\Temp\x.exe" };
            Autostart.Explain(unknown);
            Assert.Equal("unbekannt", unknown.Rating);
            Assert.EndsWith("Auffällig: Der Pfad liegt in einem temporären oder Downloads-Ordner.", unknown.Explanation);
        }

        [Fact]
        public void FailedServiceStopSkipsLaterFolderStepsButNotFileMoves()
        {
            // Worked count: the stop fails (1), then the clear and rename steps are skipped and
            // counted (2, 3). The file move still runs. The missing optional tool only adds a
            // warning, so FailedSteps is 3.
            machine.SetService("Spooler", "Paused");
            string clear = Folder("clear", "a.spl"), rename = Folder("rename", "b"), move = Folder("move", "c.db");
            var action = new FixAction { Title = "t" };
            action.Steps.Add(new Step { Kind = StepKind.ServiceStop, Name = "spooler" });
            action.Steps.Add(new Step { Kind = StepKind.ClearFolder, Path = clear });
            action.Steps.Add(new Step { Kind = StepKind.RenameFolder, Path = rename, Target = "renamed" });
            action.Steps.Add(new Step { Kind = StepKind.MoveFiles, Path = move, Pattern = "*.db", Target = Path.Combine(machine.Root, "backup") });
            action.Steps.Add(new Step { Kind = StepKind.Run, Exe = Path.Combine(machine.Root, "missing.exe"), Optional = true });

            // Arguments are the action, the system, the dry-run flag and a delegate. null is
            // passed here.
            ExecResult result = Executor.Execute(action, new RealSystem(), false, null);
            Assert.False(result.Success);
            Assert.Equal(3, result.FailedSteps);
            Assert.True(File.Exists(Path.Combine(clear, "a.spl")));
            Assert.True(Directory.Exists(rename));
            Assert.True(File.Exists(Path.Combine(machine.Root, "backup", "c.db")));
            Assert.Contains(result.Lines, l => l.StartsWith("  WARNUNG (nicht kritisch): "));
            // No start was tried, because this run never stopped the spooler.
            Assert.Equal("Paused", machine.Service("Spooler"));
        }

        [Fact]
        public void OptionalFailureKeepsSuccessAndDryRunTouchesNothing()
        {
            string clear = Folder("clear", "a.spl");
            // NeedsRestart adds the restart request as the last line of a real run only.
            var action = new FixAction { Title = "t", NeedsRestart = true };
            action.Steps.Add(new Step { Kind = StepKind.Run, Exe = Path.Combine(machine.Root, "missing.exe"), Optional = true });
            action.Steps.Add(new Step { Kind = StepKind.ClearFolder, Path = clear });

            // The throwing delegate would fail the test if the dry run called it. The file still
            // being there shows the dry run removed nothing.
            ExecResult dry = Executor.Execute(action, new RealSystem(), true, delegate { throw new InvalidOperationException(); });
            Assert.True(File.Exists(Path.Combine(clear, "a.spl")));
            Assert.DoesNotContain(dry.Lines, l => l.StartsWith("Bitte starten"));

            // The optional step fails, but success stays true and FailedSteps stays 0.
            ExecResult run = Executor.Execute(action, new RealSystem(), false, null);
            Assert.True(run.Success);
            Assert.Equal(0, run.FailedSteps);
            Assert.False(File.Exists(Path.Combine(clear, "a.spl")));
            Assert.Equal("Bitte starten Sie Windows neu, damit die Änderung wirksam wird.", run.Lines.Last());
        }

        [Fact]
        public void FolderOperationsReportWhatTheyCouldNotDo()
        {
            // ClearFolder returns null on success and counts top-level entries. a.spl plus the sub
            // folder, which holds deeper, gives 2.
            var system = new RealSystem();
            int count;
            string clear = Folder("clear", "a.spl");
            Directory.CreateDirectory(Path.Combine(clear, "sub", "deeper"));
            Assert.Null(system.ClearFolder(clear, out count));
            Assert.Equal(2, count);
            Assert.Empty(Directory.GetFileSystemEntries(clear));
            Assert.StartsWith("Ordner nicht gefunden: ", system.ClearFolder(Path.Combine(machine.Root, "none"), out count));

            string rename = Folder("rename", "x");
            Folder("taken", "y");
            // The rename target is a name beside the folder. An existing name gives a message and
            // leaves the folder alone. On success the contents move to Root\done.
            Assert.StartsWith("Zielname existiert bereits: ", system.RenameFolder(rename, "taken"));
            Assert.Null(system.RenameFolder(rename, "done"));
            Assert.True(File.Exists(Path.Combine(machine.Root, "done", "x")));

            string backup = Folder("backup", "c.db");
            string move = Folder("move", "c.db");
            File.WriteAllText(Path.Combine(move, "d.txt"), "");
            // Only *.db files move, so d.txt stays. The clashing c.db is stored under a
            // six-hex-digit prefix, so the backup ends with two files and the count is 1. With no
            // match the count is 0, and the target folder is never created.
            Assert.Null(system.MoveFiles(move, "*.db", backup, out count));
            Assert.Equal(1, count);
            Assert.Equal(2, Directory.GetFiles(backup).Length);
            Assert.Matches("^[0-9a-f]{6}-c\\.db$", Directory.GetFiles(backup).Select(Path.GetFileName).Single(n => n != "c.db"));
            Assert.Null(system.MoveFiles(move, "*.db", Path.Combine(machine.Root, "unused"), out count));
            Assert.Equal(0, count);
            Assert.False(Directory.Exists(Path.Combine(machine.Root, "unused")));
        }

        [Fact]
        public void ServiceIsStartedAgainOnlyWhenThisInstanceStoppedIt()
        {
            var system = new RealSystem();
            // A start is refused until this instance has stopped the service itself. After its own
            // stop, a start restores Running.
            Assert.Equal("Kein sicher bekannter Ausgangszustand. Kein Dienststart versucht.", system.ServiceStart("Spooler"));
            Assert.Null(system.ServiceStop("Spooler"));
            Assert.Equal("Stopped", machine.Service("Spooler"));
            Assert.Null(system.ServiceStart("Spooler"));
            Assert.Equal("Running", machine.Service("Spooler"));

            // BITS was already stopped. Stop and start both report success, but the service stays
            // stopped.
            machine.SetService("BITS", "Stopped");
            Assert.Null(system.ServiceStop("BITS"));
            Assert.Null(system.ServiceStart("BITS"));
            Assert.Equal("Stopped", machine.Service("BITS"));

            // A running dependent service blocks the stop, and the service keeps running. An
            // unknown service name gives a message instead of null.
            Assert.Equal("Ein abhängiger Dienst ist aktiv. Aus Sicherheitsgründen wurde der Dienst nicht beendet.", system.ServiceStop("AudioEndpointBuilder"));
            Assert.Equal("Running", machine.Service("AudioEndpointBuilder"));
            Assert.NotNull(system.ServiceStop("NoSuchService"));
        }

        [Fact]
        public void WorkerReportNeedsOneFinalMarkerThatAgreesWithTheExitCode()
        {
            // Success needs exit code 0 and an OK marker as the last line. Failure needs exit code
            // 1 and FEHLER. A mismatch, two markers or no lines at all give Unconfirmed.
            Assert.Equal(WorkerOutcome.Success, WorkerReport.Parse(0, new[] { "a", "##ERGEBNIS OK" }));
            Assert.Equal(WorkerOutcome.Failure, WorkerReport.Parse(1, new[] { "##ERGEBNIS FEHLER" }));
            Assert.Equal(WorkerOutcome.Unconfirmed, WorkerReport.Parse(1, new[] { "##ERGEBNIS OK" }));
            Assert.Equal(WorkerOutcome.Unconfirmed, WorkerReport.Parse(0, new[] { "##ERGEBNIS FEHLER", "##ERGEBNIS OK" }));
            Assert.Equal(WorkerOutcome.Unconfirmed, WorkerReport.Parse(0, new string[0]));

            string file = Path.Combine(machine.Root, "lauf.txt");
            // A file one byte over MaximumBytes is refused. Bytes that cannot be decoded throw
            // instead of being replaced. CRLF and LF both split lines, and a trailing break adds
            // no empty line.
            File.WriteAllBytes(file, new byte[WorkerReport.MaximumBytes + 1]);
            Assert.Throws<InvalidDataException>(() => WorkerReport.Read(file));
            File.WriteAllBytes(file, new byte[] { 0x61, 0xff, 0x0a });
            Assert.Throws<DecoderFallbackException>(() => WorkerReport.Read(file));
            File.WriteAllText(file, "eins\r\nzwei\n##ERGEBNIS OK\n");
            Assert.Equal(new[] { "eins", "zwei", "##ERGEBNIS OK" }, WorkerReport.Read(file));
        }

        [Fact]
        public void WorkerArgsAcceptOnlyALaufFileDirectlyInTheDataFolder()
        {
            // The id must exist, and the file must sit directly in the data folder: no subfolder
            // and no ".." leading out. The name must start with "lauf-", in any letter case.
            // reason holds the refusal message.
            Env env = Env.Current();
            List<FixAction> all = Catalog.Build(env, DateTime.Now);
            string reason;
            Assert.True(WorkerArgs.Validate(env, all, "audiodienst", Path.Combine(env.DataDir, "LAUF-1.TXT"), out reason));
            Assert.False(WorkerArgs.Validate(env, all, "nix", Path.Combine(env.DataDir, "lauf-1.txt"), out reason));
            Assert.Equal("Unbekannte Aktion", reason);
            Assert.False(WorkerArgs.Validate(env, all, "audiodienst", Path.Combine(env.DataDir, "sub", "lauf-1.txt"), out reason));
            Assert.Equal("Ergebnisdatei nicht im Datenordner", reason);
            Assert.False(WorkerArgs.Validate(env, all, "audiodienst", Path.Combine(env.DataDir, "..", "lauf-1.txt"), out reason));
            Assert.Equal("Ergebnisdatei nicht im Datenordner", reason);
            Assert.False(WorkerArgs.Validate(env, all, "audiodienst", Path.Combine(env.DataDir, "run-1.txt"), out reason));
            Assert.Equal("Ungültiger Dateiname", reason);
        }

        [Fact]
        public void ProtocolRotatesAtItsLimitAndShowsOnlyTheNewestPart()
        {
            // A missing file reads as "".
            string file = Path.Combine(machine.DataDir, "protokoll.txt");
            Assert.Equal("", Protocol.Read(file));
            // The file is 100 bytes under the limit, and appending one entry rotates it: the old
            // content moves unchanged to ".1", and the new file holds the OK entry.
            File.WriteAllText(file, new string('x', Protocol.MaximumBytes - 100));
            Protocol.Append(file, "dns-cache", false, true, new[] { "Abgeschlossen." });
            Assert.Equal(Protocol.MaximumBytes - 100, new FileInfo(file + ".1").Length);
            Assert.Contains("  dns-cache  OK", Protocol.Read(file));

            // For an oversized file, Read drops whole lines from the front. The long y-line is
            // gone, and the shown text starts with the note, a CRLF and then "neu".
            File.WriteAllText(file, "alt\n" + new string('y', Protocol.MaximumBytes) + "\nneu\n");
            string shown = Protocol.Read(file);
            Assert.StartsWith("Hinweis: Es wird nur der neueste Teil des Protokolls angezeigt.\r\nneu", shown);
        }

        [Fact]
        public void HealthRowsFollowTheThresholdsAndReadFailures()
        {
            // Build takes a drive function returning free and total bytes and a per-service status
            // function. Row 0 is the drive. Pairs: 40 of 500 GiB and 4 of 30 GiB give a warning,
            // 60 of 500 GiB gives Ready, and a total of 0 gives Unknown.
            const long GiB = 1073741824L;
            Func<long, long, HealthState> drive = (free, total) =>
                HealthSnapshot.Build(() => Tuple.Create(free, total), s => ServiceControllerStatus.Running)[0].State;
            Assert.Equal(HealthState.Warning, drive(40 * GiB, 500 * GiB));
            Assert.Equal(HealthState.Warning, drive(4 * GiB, 30 * GiB));
            Assert.Equal(HealthState.Ready, drive(60 * GiB, 500 * GiB));
            Assert.Equal(HealthState.Unknown, drive(1, 0));

            // The drive read throws IOException, so it is Unknown. Stopped, StartPending and
            // Paused all give a note. The last two services throw InvalidOperationException and
            // become unknown. A NullReferenceException is not caught and leaves Build.
            List<HealthRow> rows = HealthSnapshot.Build(() => { throw new IOException(); },
                s => s == "BITS" ? ServiceControllerStatus.Paused : s == "Spooler" ? ServiceControllerStatus.Stopped : s == "wuauserv" ? ServiceControllerStatus.StartPending : (ServiceControllerStatus)Fail(s));
            Assert.Equal(new[] { "Unbekannt", "Hinweis", "Hinweis", "Hinweis", "Unbekannt", "Unbekannt" }, rows.Select(r => r.Label));
            Assert.Equal("Hintergrundübertragung · Hinweis: Pausiert.", rows[3].ToDisplay());
            Assert.Throws<NullReferenceException>(() => HealthSnapshot.Build(() => Tuple.Create(1L, 2L), s => { throw new NullReferenceException(); }));
        }

        /// <summary>
        /// Always throws. The int return type only lets the call sit inside the ternary's cast.
        /// </summary>
        private static int Fail(string service) { throw new InvalidOperationException(service); }

        /// <summary>
        /// Creates Root\name holding one empty file and returns the folder path.
        /// </summary>
        private string Folder(string name, string file)
        {
            string dir = Path.Combine(machine.Root, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), "");
            return dir;
        }
    }
}
