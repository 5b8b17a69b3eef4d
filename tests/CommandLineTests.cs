/*
 * Starts the built program with one command-line job at a time and checks its exit code, its
 * printed text, and the files, services and protocol it leaves behind. The exit codes pinned down
 * here are 0 for success, 2 for arguments it cannot use, 3 for a missing confirmation, 1 for a
 * failed run, and 4 for a failed run of an action that needs a restart. Each test works on its own
 * Machine and checks that machine's state after the call.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace PriroTix.Tests
{
    /// <summary>
    /// Each command-line job through the built program, started with the README's start command on
    /// a fresh stand-in Windows folder. The tests run as root, the administrator here.
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins with a fresh machine.
        /// Dispose removes that machine again after the test.
        /// </summary>
        private readonly Machine machine = new Machine();
        /// <summary>
        /// Holds the captured output of the latest Run call and is overwritten on each call. Each
        /// assertion therefore refers to the call directly before it.
        /// </summary>
        private string output;

        public void Dispose() { machine.Dispose(); }

        [Fact]
        public void HelpAndUnknownOption()
        {
            // "-?" counts as a help request and exits with 0. An unknown option exits with 2 and
            // prints the error first, followed by the same usage lines.
            Assert.Equal(0, machine.Run(out output, "-?"));
            Assert.Contains("PriroTix.exe --dry-run <Kennung>", output);
            Assert.Equal(2, machine.Run(out output, "--gibtsnicht"));
            Assert.StartsWith("Unbekannte Option: --gibtsnicht", output);
            Assert.Contains("PriroTix.exe --run <Kennung> --yes", output);
        }

        [Fact]
        public void Version()
        {
            Assert.Equal(0, machine.Run(out output, "--version"));
            // Trim removes the line break, so the version must be the only text printed.
            Assert.Equal("DW FixIt-Kasten 1.2.3", output.Trim());
        }

        [Fact]
        public void ListShowsSixRepairsWithTheirMarks()
        {
            Assert.Equal(0, machine.Run(out output, "--list"));
            // Trimming first keeps a trailing line break from adding an empty entry. Six lines
            // therefore means one line per repair, with no heading and no blank lines.
            string[] lines = output.Trim().Split('\n');
            Assert.Equal(6, lines.Length);
            // Marks follow the id in this order, administrator mark first and then the risk mark,
            // separated by two spaces. The dns-cache line carries no bracket at all.
            Assert.Contains("[Administratorrechte]  [riskant]", lines.Single(l => l.StartsWith("netzwerk-zuruecksetzen ")));
            Assert.DoesNotContain("[", lines.Single(l => l.StartsWith("dns-cache ")));
        }

        [Fact]
        public void ExplainNeedsAKnownId()
        {
            // Id lookup ignores case, so "DNS-Cache" finds dns-cache. The step line shows the
            // tool's full path from the machine, followed by its argument.
            Assert.Equal(0, machine.Run(out output, "--explain", "DNS-Cache"));
            Assert.Contains("Administratorrechte: nein", output);
            Assert.Contains("1. " + machine.File32("ipconfig.exe") + " /flushdns", output);
            // A missing id and an unknown id both exit with 2, each with its own message.
            Assert.Equal(2, machine.Run(out output, "--explain"));
            Assert.Contains("Kennung fehlt", output);
            Assert.Equal(2, machine.Run(out output, "--explain", "nix"));
            Assert.Contains("Unbekannte Kennung 'nix'", output);
        }

        [Fact]
        public void DryRunShowsStepsAndChangesNothing()
        {
            Assert.Equal(0, machine.Run(out output, "--dry-run", "update-cache"));
            // update-cache has five steps, and each is listed with the not-executed marker.
            // Afterwards the update folder still exists and wuauserv is still running.
            Assert.Equal(5, output.Split('\n').Count(l => l.EndsWith("[nicht ausgeführt]")));
            Assert.True(Directory.Exists(Path.Combine(machine.Windows, "SoftwareDistribution")));
            Assert.Equal("Running", machine.Service("wuauserv"));
        }

        [Fact]
        public void RunEmptiesTheSpoolFolderAndRestartsTheSpooler()
        {
            // A queued job file sits in the spool folder before the run. After it, the folder is
            // empty, the spooler is running again, and the protocol holds the id and OK separated
            // by two spaces.
            File.WriteAllText(machine.File32("spool", "PRINTERS", "00001.SPL"), "Auftrag");
            Assert.Equal(0, machine.Run(out output, "--run", "druckerwarteschlange", "--yes"));
            Assert.Empty(Directory.GetFileSystemEntries(machine.File32("spool", "PRINTERS")));
            Assert.Equal("Running", machine.Service("Spooler"));
            Assert.Contains("druckerwarteschlange  OK", machine.Protocol);
        }

        [Fact]
        public void RunWithoutConfirmationChangesNothing()
        {
            // Without --yes the run stops with 3. A risky action stops with 3 even with --yes
            // until --confirm-risk is also given, and the output names that missing flag.
            // tools.log never appears, so no tool was called, and the update folder is left alone.
            Assert.Equal(3, machine.Run(out output, "--run", "update-cache"));
            Assert.Equal(3, machine.Run(out output, "--run", "netzwerk-zuruecksetzen", "--yes"));
            Assert.Contains("--confirm-risk", output);
            Assert.False(File.Exists(Path.Combine(machine.Windows, "tools.log")));
            Assert.True(Directory.Exists(Path.Combine(machine.Windows, "SoftwareDistribution")));
        }

        [Fact]
        public void FailedRunExitsOneOrFourWhenTheActionNeedsARestart()
        {
            // A paused spooler makes its stop step fail. The run exits with 1, keeps the job file
            // and writes FEHLER to the protocol.
            machine.SetService("Spooler", "Paused");
            File.WriteAllText(machine.File32("spool", "PRINTERS", "00001.SPL"), "Auftrag");
            Assert.Equal(1, machine.Run(out output, "--run", "druckerwarteschlange", "--yes"));
            Assert.True(File.Exists(machine.File32("spool", "PRINTERS", "00001.SPL")));
            Assert.Contains("druckerwarteschlange  FEHLER", machine.Protocol);

            // Without netsh.exe the network reset fails. That action needs a restart, so the
            // failure exits with 4 instead of 1.
            File.Delete(machine.File32("netsh.exe"));
            Assert.Equal(4, machine.Run(out output, "--run", "netzwerk-zuruecksetzen", "--yes", "--confirm-risk"));
        }

        [Fact]
        public void StoppedServiceStaysStoppedAfterItsRepair()
        {
            // The endpoint builder was already stopped before the repair, so the run leaves it
            // stopped. Audiosrv was running, so it is started again after the repair.
            machine.SetService("AudioEndpointBuilder", "Stopped");
            Assert.Equal(0, machine.Run(out output, "--run", "audiodienst", "--yes"));
            Assert.Equal("Stopped", machine.Service("AudioEndpointBuilder"));
            Assert.Equal("Running", machine.Service("Audiosrv"));
        }

        [Fact]
        public void DiagnoseShowsDriveAndServices()
        {
            machine.SetService("BITS", "Stopped");
            File.Delete(Path.Combine(machine.Windows, "services", "Audiosrv"));
            Assert.Equal(0, machine.Run(out output, "--diagnose"));
            string[] lines = output.Trim().Split('\n');
            Assert.Equal(6, lines.Length);
            Assert.StartsWith("Systemlaufwerk · ", lines[0]);
            Assert.Equal("Druckwarteschlange · OK: Läuft.", lines[1]);
            Assert.StartsWith("Hintergrundübertragung · Hinweis: Gestoppt.", lines[3]);
            Assert.Equal("Windows-Audio · Unbekannt: Dienststatus konnte nicht gelesen werden.", lines[4]);
        }

        [Fact]
        public void AutostartExplainsRunKeyAndLogonTask()
        {
            // The GUID suffix keeps the value name apart from any real Run entry. The finally
            // block removes it again from the current user's key, even if the run throws.
            string name = "Spotify-" + Guid.NewGuid().ToString("N");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) { key.SetValue(name, "\"C:\\Program Files\\Spotify\\Spotify.exe\" /minimized"); }
            try
            {
                // A task file with a logon trigger under a vendor folder in Tasks. Its path
                // relative to Tasks, with a backslash, becomes the entry name.
                Directory.CreateDirectory(machine.File32("Tasks", "Contoso"));
                File.WriteAllText(machine.File32("Tasks", "Contoso", "Helfer"),
                    "<Task xmlns='http://schemas.microsoft.com/windows/2004/02/mit/task'><Triggers><LogonTrigger/></Triggers>" +
                    "<Actions><Exec><Command>C:\\Users\\erika\\Downloads\\helfer.exe</Command><Arguments>/still</Arguments></Exec></Actions></Task>");
                Assert.Equal(0, machine.Run(out output, "--autostart"));
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) { key.DeleteValue(name); }
            }
            // Each entry is a block of lines joined with \n: the name and the location in
            // brackets, then the indented command, the impact and the explanation lines.
            Assert.Contains(name + "  [Registry, aktueller Benutzer (Run)]\n  Befehl: \"C:\\Program Files\\Spotify\\Spotify.exe\" /minimized\n" +
                "  Einfluss: verlängert den Start spürbar\n  Spotify: Musikdienst", output);
            Assert.Contains("Contoso\\Helfer  [Aufgabenplanung, bei Anmeldung (nur Anzeige)]\n  Befehl: C:\\Users\\erika\\Downloads\\helfer.exe /still\n" +
                "  Einfluss: unbekannt\n  Unbekannter Eintrag.", output);
            // The program path lies in a Downloads folder, so the explanation gets this extra
            // note.
            Assert.Contains("Auffällig: Der Pfad liegt in einem temporären oder Downloads-Ordner.", output);

            // Without administrator rights: the folder that the scan meets first cannot be read, and
            // the tasks in the folders after it still count.
            foreach (string vendor in new[] { "Fabrikam", "Northwind" })
            {
                Directory.CreateDirectory(machine.File32("Tasks", vendor));
                File.Copy(machine.File32("Tasks", "Contoso", "Helfer"), machine.File32("Tasks", vendor, "Helfer"));
            }
            // chmod 000 makes the first listed vendor folder unreadable. With three folders each
            // holding the same Helfer task, exactly two logon entries must still be printed.
            using (var chmod = System.Diagnostics.Process.Start("chmod", "000 \"" + Directory.GetDirectories(machine.File32("Tasks"))[0] + "\"")) { chmod.WaitForExit(); }
            machine.WithoutFileRights = true;
            Assert.Equal(0, machine.Run(out output, "--autostart"));
            Assert.Equal(2, output.Split('\n').Count(l => l.EndsWith("\\Helfer  [Aufgabenplanung, bei Anmeldung (nur Anzeige)]")));
        }

        [Fact]
        public void WorkerWritesItsResultFileOnlyInTheDataFolder()
        {
            // The worker writes its result to a file whose last line is the OK marker. A result
            // path outside the data folder exits with 2 and creates no file. A worker call for
            // dns-cache exits with 3.
            string result = Path.Combine(machine.DataDir, "lauf-test.txt");
            Assert.Equal(0, machine.Run(out output, "--worker", "druckerwarteschlange", result));
            Assert.Equal("##ERGEBNIS OK", File.ReadLines(result).Last());
            Assert.Equal(2, machine.Run(out output, "--worker", "druckerwarteschlange", Path.Combine(machine.Root, "lauf-test.txt")));
            Assert.False(File.Exists(Path.Combine(machine.Root, "lauf-test.txt")));
            Assert.Equal(3, machine.Run(out output, "--worker", "dns-cache", Path.Combine(machine.DataDir, "lauf-dns.txt")));
        }
    }
}
