/*
 * Describes the offered repair actions as data. Each FixAction holds its texts, flags and an
 * ordered list of Steps, and each Step names one kind of operation together with the fields that
 * kind uses. Env gathers the Windows folder, the local application data folder and the program's
 * data folder below it. Catalog.Build turns these and a timestamp into a fixed list of six
 * actions, with every executable and folder path built from Env. Catalog.Find looks an action up
 * by id for App, which runs it through Executor.Execute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PriroTix
{
    /// <summary>
    /// Each kind reads only some Step fields, as the field comments list. Build leaves the fields a
    /// kind does not use unset.
    /// </summary>
    public enum StepKind { Run, Start, ServiceStop, ServiceStart, ClearFolder, RenameFolder, MoveFiles }

    public sealed class Step
    {
        public StepKind Kind;
        public string Exe;          // voller Pfad (Run/Start)
        public string Args;         // Run
        public string Name;         // Dienstname (Service*)
        public string Path;         // ClearFolder/RenameFolder/MoveFiles (Quelle)
        public string Pattern;      // MoveFiles (Dateimuster)
        public string Target;       // RenameFolder/MoveFiles (Ziel)
        public bool Optional;       // Fehlschlag dieses Schritts stoppt die Aktion nicht

        /// <summary>
        /// One-line text for a step, built from the fields its kind uses. For Run the argument part
        /// is left out when Args is null or empty. For MoveFiles the source is shown as a combined
        /// path, e.g. Path C:\Users\&lt;nutzer&gt;\AppData\Local with Pattern IconCache.db gives
        /// C:\Users\&lt;nutzer&gt;\AppData\Local\IconCache.db. A kind without a case gives an empty
        /// string.
        /// </summary>
        public string Display
        {
            get
            {
                switch (Kind)
                {
                    case StepKind.Run: return Exe + (string.IsNullOrEmpty(Args) ? "" : " " + Args);
                    case StepKind.Start: return "Programm starten: " + Exe;
                    case StepKind.ServiceStop: return "Dienst beenden: " + Name;
                    case StepKind.ServiceStart: return "Zuvor aktiven Dienst wieder starten: " + Name;
                    case StepKind.ClearFolder: return "Inhalt des Ordners löschen: " + Path;
                    case StepKind.RenameFolder: return "Ordner umbenennen: " + Path + "  ->  " + Target;
                    case StepKind.MoveFiles: return "Dateien verschieben: " + System.IO.Path.Combine(Path, Pattern) + "  ->  " + Target;
                    default: return "";
                }
            }
        }
    }

    public sealed class FixAction
    {
        /// <summary>
        /// Find matches Id case-insensitively, and App passes it on the --worker command line.
        /// </summary>
        public string Id;
        public string Title;
        public string Summary;
        public string Effect;
        public string Warning;
        public List<Step> Steps = new List<Step>();
        /// <summary>
        /// When this is true and the process is not elevated, App.Run starts the elevated worker.
        /// The worker exits with code 3 for actions where this is false.
        /// </summary>
        public bool NeedsAdmin;
        public bool Risky;          // zusätzliche Vor-Bestätigung
        public bool NeedsRestart;
    }

    // Erkennung der Windows-Umgebung (einmal pro Lauf).
    public sealed class Env
    {
        public string SystemRoot;       // z. B. C:\WINDOWS
        public string LocalAppData;     // z. B. C:\Users\<nutzer>\AppData\Local
        public string DataDir;          // C:\Users\<nutzer>\AppData\Local\PriroTix

        public static Env Current()
        {
            // Every per-user path in the catalog is derived from this one LocalAppData lookup.
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // DataDir is always the PriroTix subfolder of LocalAppData. Result files and backups go
            // there.
            return new Env { SystemRoot = WindowsDir(), LocalAppData = lad, DataDir = Path.Combine(lad, "PriroTix") };
        }

        // Windows-Verzeichnis: offizieller Pfad, sonst SystemRoot, notfalls C:\Windows.
        public static string WindowsDir()
        {
            // If the known-folder lookup returns null or empty, the SystemRoot environment
            // variable is used, and without it the path falls back to C:\Windows.
            string w = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(w)) return w;
            // Because of the ?? fallback, WindowsDir never returns null.
            return Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        }

        /// <summary>
        /// Joins SystemRoot, System32 and the file name, e.g. C:\Windows and ipconfig.exe give
        /// C:\Windows\System32\ipconfig.exe. Run steps therefore carry a full path instead of
        /// depending on a PATH search.
        /// </summary>
        public string Sys32(string exe) { return Path.Combine(SystemRoot, "System32", exe); }
    }

    public static class Catalog
    {
        /// <summary>
        /// Each call builds new objects from e and now, so changing one returned list does not
        /// affect another. The time appears only in the backup names of the update-cache and
        /// symbol-cache actions.
        /// </summary>
        public static List<FixAction> Build(Env e, DateTime now)
        {
            // Lokaler Zeitstempel für Sicherungen
            string st = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // The timestamp st uses the invariant culture and a 24-hour clock. It has fifteen
            // characters, eight date digits, a hyphen and six time digits, so two builds within
            // the same second produce identical backup names.
            List<FixAction> list = new List<FixAction>();

            // 1) Druckerwarteschlange
            FixAction a1 = new FixAction
            {
                Id = "druckerwarteschlange",
                Title = "Druckerwarteschlange leeren",
                Summary = "Behebt hängende Druckaufträge, die sich nicht abbrechen lassen und alle weiteren Aufträge blockieren.",
                Effect = "Der Druckerdienst (Spooler) wird beendet, die zwischengespeicherten Druckaufträge im Ordner PRINTERS werden gelöscht und der Dienst wird wieder gestartet.",
                Warning = "Alle wartenden Druckaufträge gehen verloren und müssen neu gedruckt werden. Drucker und Treiber bleiben unverändert.",
                NeedsAdmin = true
            };
            // The PRINTERS folder is cleared only between stopping and restarting the Spooler
            // service. The folder path is built under SystemRoot\System32.
            a1.Steps.Add(new Step { Kind = StepKind.ServiceStop, Name = "Spooler" });
            a1.Steps.Add(new Step { Kind = StepKind.ClearFolder, Path = Path.Combine(e.SystemRoot, @"System32\spool\PRINTERS") });
            a1.Steps.Add(new Step { Kind = StepKind.ServiceStart, Name = "Spooler" });
            list.Add(a1);

            // 2) DNS-Cache
            FixAction a2 = new FixAction
            {
                Id = "dns-cache",
                Title = "DNS-Cache leeren",
                Summary = "Hilft, wenn eine Webseite nach einer Adressänderung nicht erreichbar ist, obwohl das Internet sonst funktioniert.",
                Effect = "Der lokale Zwischenspeicher für Internetadressen wird geleert (ipconfig /flushdns). Adressen werden danach neu abgefragt.",
                Warning = "Harmlos. Die erste Verbindung zu einer Seite kann danach minimal länger dauern.",
                NeedsAdmin = false
            };
            // NeedsAdmin is false, so this action runs in the current process without any prompt.
            a2.Steps.Add(new Step { Kind = StepKind.Run, Exe = e.Sys32("ipconfig.exe"), Args = "/flushdns" });
            list.Add(a2);

            // 3) Winsock + TCP/IP (riskant, Neustart nötig)
            FixAction a3 = new FixAction
            {
                Id = "netzwerk-zuruecksetzen",
                Title = "Netzwerk zurücksetzen (Winsock und IP)",
                Summary = "Für hartnäckige Verbindungsprobleme, wenn andere Maßnahmen (Router neu starten, DNS-Cache leeren) nicht geholfen haben.",
                Effect = "DNS-Cache leeren, Winsock-Katalog zurücksetzen (netsh winsock reset) und TCP/IP-Stapel zurücksetzen (netsh int ip reset). Ein Neustart ist danach nötig.",
                Warning = "Tiefer Eingriff: Eigene Netzwerkeinstellungen wie feste IP-Adressen können verloren gehen, VPN- und Sicherheitssoftware kann beeinträchtigt werden. " +
                          "Legen Sie vorher einen Wiederherstellungspunkt an (Windows-Suche: 'Wiederherstellungspunkt erstellen'). Speichern Sie offene Arbeit, da ein Neustart folgt.",
                NeedsAdmin = true,
                Risky = true,
                NeedsRestart = true
            };
            // The DNS flush is Optional, so a failure there does not stop the two netsh resets
            // that follow. Risky requests an extra confirmation beforehand, and NeedsRestart marks
            // that a restart follows.
            a3.Steps.Add(new Step { Kind = StepKind.Run, Exe = e.Sys32("ipconfig.exe"), Args = "/flushdns", Optional = true });
            a3.Steps.Add(new Step { Kind = StepKind.Run, Exe = e.Sys32("netsh.exe"), Args = "winsock reset" });
            a3.Steps.Add(new Step { Kind = StepKind.Run, Exe = e.Sys32("netsh.exe"), Args = "int ip reset" });
            list.Add(a3);

            // 4) Windows-Update-Cache: umbenennen statt löschen,
            //    Dienste beenden und danach wieder starten.
            FixAction a4 = new FixAction
            {
                Id = "update-cache",
                Title = "Windows-Update-Cache erneuern",
                Summary = "Kann helfen, wenn Windows Update bei Downloads oder Installationen hängt oder wiederholt Fehler meldet.",
                Effect = "Die Dienste Windows Update und Intelligenter Hintergrundübertragungsdienst werden beendet, der Ordner SoftwareDistribution wird nicht gelöscht, sondern umbenannt (Sicherung mit Zeitstempel), danach starten die Dienste wieder. Windows legt den Ordner neu an.",
                Warning = "Der Updateverlauf in den Einstellungen kann danach leer erscheinen, und Updates werden erneut gesucht. Der umbenannte Ordner belegt Platz und kann später von Ihnen gelöscht werden.",
                NeedsAdmin = true
            };
            // The services are started again in reverse order of stopping: wuauserv and bits are
            // stopped, then bits and wuauserv are started.
            a4.Steps.Add(new Step { Kind = StepKind.ServiceStop, Name = "wuauserv" });
            a4.Steps.Add(new Step { Kind = StepKind.ServiceStop, Name = "bits" });
            // Target is only a folder name, "SoftwareDistribution.evtavik-" followed by the
            // fifteen-character stamp, while Path is the full source folder under SystemRoot.
            a4.Steps.Add(new Step { Kind = StepKind.RenameFolder,
                Path = Path.Combine(e.SystemRoot, "SoftwareDistribution"),
                Target = "SoftwareDistribution.evtavik-" + st });
            a4.Steps.Add(new Step { Kind = StepKind.ServiceStart, Name = "bits" });
            a4.Steps.Add(new Step { Kind = StepKind.ServiceStart, Name = "wuauserv" });
            list.Add(a4);

            // 5) Symbol-Cache: Explorer beenden -> Icon-Dateien in einen
            //    Sicherungsordner verschieben -> Explorer neu starten.
            string iconBackup = Path.Combine(e.DataDir, @"Sicherung\symbol-cache-" + st);
            // iconBackup is one folder under DataDir\Sicherung that both move steps share, so
            // IconCache.db and every iconcache_*.db file from one run end up together.
            FixAction a5 = new FixAction
            {
                Id = "symbol-cache",
                Title = "Symbol-Cache (Icon-Cache) erneuern",
                Summary = "Behebt falsche, fehlende oder schwarze Symbole in Explorer und auf dem Desktop.",
                Effect = "Der Explorer wird beendet, die Symbol-Cache-Dateien (IconCache.db und iconcache_*.db) werden in einen Sicherungsordner verschoben und der Explorer wird neu gestartet. Windows baut den Cache selbst neu auf.",
                Warning = "Taskleiste und Desktop verschwinden für einige Sekunden, geöffnete Explorer-Fenster schließen sich. Speichern Sie vorher offene Arbeit in Explorer-Fenstern (Kopiervorgänge zuerst abschließen).",
                NeedsAdmin = false
            };
            // Ending explorer.exe is Optional, so the moves still run when taskkill fails, for
            // example when no Explorer process exists.
            a5.Steps.Add(new Step { Kind = StepKind.Run, Exe = e.Sys32("taskkill.exe"), Args = "/f /im explorer.exe", Optional = true });
            // The first move takes IconCache.db directly under LocalAppData, and the second takes
            // the iconcache_*.db files in its Explorer subfolder. Both sources and the backup lie
            // in the user's profile, matching NeedsAdmin false.
            a5.Steps.Add(new Step { Kind = StepKind.MoveFiles,
                Path = e.LocalAppData, Pattern = "IconCache.db",
                Target = iconBackup });
            a5.Steps.Add(new Step { Kind = StepKind.MoveFiles,
                Path = Path.Combine(e.LocalAppData, @"Microsoft\Windows\Explorer"), Pattern = "iconcache_*.db",
                Target = iconBackup });
            // Explorer is restarted from the Windows folder itself, not from System32.
            a5.Steps.Add(new Step { Kind = StepKind.Start, Exe = Path.Combine(e.SystemRoot, "explorer.exe") });
            list.Add(a5);

            // 6) Audio-Dienste neu starten
            FixAction a6 = new FixAction
            {
                Id = "audiodienst",
                Title = "Audiodienst neu starten",
                Summary = "Hilft, wenn der Ton ausfällt, Geräte fehlen oder das rote Kreuz am Lautsprechersymbol erscheint.",
                Effect = "Die Dienste Windows-Audio und Windows-Audio-Endpunkterstellung werden beendet und in der richtigen Reihenfolge wieder gestartet.",
                Warning = "Der Ton setzt kurz aus. Laufende Wiedergabe in Programmen kann stoppen oder muss neu gestartet werden.",
                NeedsAdmin = true
            };
            // Audiosrv is stopped before AudioEndpointBuilder and started after it, so the
            // services come back up in reverse order of stopping.
            a6.Steps.Add(new Step { Kind = StepKind.ServiceStop, Name = "Audiosrv" });
            a6.Steps.Add(new Step { Kind = StepKind.ServiceStop, Name = "AudioEndpointBuilder" });
            a6.Steps.Add(new Step { Kind = StepKind.ServiceStart, Name = "AudioEndpointBuilder" });
            a6.Steps.Add(new Step { Kind = StepKind.ServiceStart, Name = "Audiosrv" });
            list.Add(a6);

            // Six actions, in the order they were added.
            return list;
        }

        /// <summary>
        /// Returns the first action whose Id equals id under ordinal case-insensitive comparison,
        /// e.g. "DNS-Cache" finds dns-cache. A null id or no match gives null.
        /// </summary>
        public static FixAction Find(IEnumerable<FixAction> all, string id)
        {
            if (id == null) { return null; }
            return all.FirstOrDefault(delegate (FixAction a) { return string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase); });
        }
    }
}
