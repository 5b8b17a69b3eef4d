/*
 * Collects what starts automatically at sign-in or boot from the registry Run keys, the startup
 * folders and the task scheduler's task files into one list of AutostartEntry objects. It then
 * labels each entry with a plain explanation and a start-time rating. ReadAll is the entry point:
 * each reader appends to the shared list in a fixed order, ExtractExePath turns each command into
 * a program path, and Explain runs over the finished list by matching name and file name against
 * KnownList. Format renders that list as text. Read errors are swallowed, so a source that cannot
 * be read adds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

using System.Xml;

namespace PriroTix
{
    /// <summary>
    /// Liest alle Programme aus, die bei der Anmeldung automatisch starten, und erklaert
    /// sie in einfacher Sprache. Dinge, die von selbst starten, koennen Startzeit und Arbeit
    /// kosten, oft ohne dass man es bemerkt.
    /// </summary>
    public static class Autostart
    {
        /// <summary>
        /// Bekannte Programme: (Stichwort im Name/Pfad, Erklaerung, bremst der Start spuerbar?).
        /// Reihenfolge: die erste Trefferstelle gewinnt.
        /// </summary>
        private class Known
        {
            /// <summary>
            /// Key is searched for as a substring of a lowercased string in Explain, so a key with
            /// capital letters could never match.
            /// </summary>
            public string Key; public string Text; public bool Slows;   // Slows: bremst den Start spuerbar
            public Known(string k, string t, bool s) { Key = k; Text = t; Slows = s; }
        }

        /// <summary>
        /// Explain scans this table from top to bottom, and the first key found anywhere in the
        /// name or file name wins. When one key contains another, or two keys occur in the same
        /// name, the earlier row decides. A short key also matches inside longer words.
        /// </summary>
        private static readonly Known[] KnownList = new Known[]
        {
            new Known("onedrive", "Microsoft OneDrive: synchronisiert Ordner mit dem Online-Speicher. Nur nötig, wenn Sie OneDrive nutzen.", true),
            new Known("teams", "Microsoft Teams: Chat- und Besprechungsprogramm. Startet auf Wunsch mit Windows, verlängert den Start spürbar.", true),
            new Known("securityhealth", "Windows-Sicherheit (Defender-Symbol im Infobereich). Gehört zu Windows, nicht ändern.", false),
            new Known("windows defender", "Windows Defender: Virenschutz von Windows. Gehört zu Windows, nicht ändern.", false),
            new Known("msedge", "Microsoft Edge: Vorstart des Browsers, damit er schneller öffnet.", true),
            new Known("microsoftedge", "Microsoft Edge: Vorstart oder Update-Dienst des Browsers.", true),
            new Known("googleupdate", "Google Update: hält Chrome und andere Google-Software aktuell.", false),
            new Known("googlechrome", "Google Chrome: Vorstart des Browsers.", true),
            new Known("chrome", "Google Chrome oder zugehöriger Hilfsdienst.", true),
            new Known("spotify", "Spotify: Musikdienst, startet im Hintergrund mit Windows.", true),
            new Known("discord", "Discord: Chatprogramm, startet mit Windows.", true),
            new Known("steam", "Steam: Spieleplattform, startet mit Windows.", true),
            new Known("epicgames", "Epic Games Launcher: Spieleplattform.", true),
            new Known("skype", "Skype: Chat- und Telefonprogramm.", true),
            new Known("zoom", "Zoom: Videokonferenz-Programm.", true),
            new Known("dropbox", "Dropbox: Cloud-Synchronisation.", true),
            new Known("adobe", "Adobe-Hilfsprogramm (zum Beispiel Updater oder Creative Cloud). Meist nur für Updates nötig.", true),
            new Known("creative cloud", "Adobe Creative Cloud: Verwaltung der Adobe-Programme.", true),
            new Known("acrobat", "Adobe Acrobat: Updater oder Hilfsdienst für PDF-Dateien.", false),
            new Known("itunes", "Apple iTunes-Hilfsprogramm: erkennt iPhones und iPads.", false),
            new Known("apple", "Apple-Software: Hilfsprogramm für iTunes, iCloud oder Updates.", false),
            new Known("icloud", "Apple iCloud: Synchronisation mit Apple-Diensten.", true),
            new Known("realtek", "Realtek-Audio-Manager: Steuerung der Soundkarte. Nur für erweiterte Klang-Einstellungen nötig.", false),
            new Known("rthdv", "Realtek HD Audio Manager: Steuerung der Soundkarte.", false),
            new Known("nvidia", "NVIDIA-Grafiktreiber-Hilfsprogramm (Systemsteuerung oder GeForce Experience).", false),
            new Known("geforce", "NVIDIA GeForce Experience: Treiberupdates und Spieleoptimierung.", true),
            new Known("radeon", "AMD Radeon-Software: Grafiktreiber-Hilfsprogramm.", false),
            new Known("amd", "AMD-Treiber-Hilfsprogramm.", false),
            new Known("intel", "Intel-Treiber- oder Grafik-Hilfsprogramm.", false),
            new Known("logitech", "Logitech-Software für Maus, Tastatur oder Webcam.", false),
            new Known("razer", "Razer Synapse: Steuerung von Razer-Zubehör.", true),
            new Known("corsair", "Corsair iCUE: Steuerung von Corsair-Zubehör.", true),
            new Known("hpsupport", "HP-Hilfsprogramm (zum Beispiel Support-Assistent oder Druckersoftware).", true),
            new Known("canon", "Canon-Druckersoftware oder Statusmonitor.", false),
            new Known("epson", "Epson-Druckersoftware oder Statusmonitor.", false),
            new Known("brother", "Brother-Druckersoftware oder Statusmonitor.", false),
            new Known("vpn", "VPN-Programm: baut verschlüsselte Verbindungen auf. Nur nötig, wenn Sie es nutzen.", false),
            new Known("java", "Java-Update-Programm (Oracle): prüft auf Java-Updates.", false),
            new Known("ccleaner", "CCleaner: Reinigungsprogramm, oft mit Hintergrunddienst.", true),
            new Known("avast", "Avast: Virenschutz.", false),
            new Known("avg", "AVG: Virenschutz.", false),
            new Known("norton", "Norton: Virenschutz.", false),
            new Known("kaspersky", "Kaspersky: Virenschutz.", false),
            new Known("bitdefender", "Bitdefender: Virenschutz.", false),
            new Known("malwarebytes", "Malwarebytes: Schutzprogramm gegen Schadsoftware.", false),
            new Known("onenote", "Microsoft OneNote: Schnellnotizen im Infobereich.", false),
            new Known("outlook", "Microsoft Outlook: E-Mail-Programm.", true),
            new Known("cortana", "Cortana: Sprachassistent (in neueren Windows-Versionen eingestellt).", false),
            new Known("phonelink", "Handy-Link / Phone Link: Verbindung mit Ihrem Smartphone.", false),
            new Known("yourphone", "Handy-Link / Phone Link: Verbindung mit Ihrem Smartphone.", false),
            new Known("widgets", "Windows-Widgets (Wetter, Nachrichten).", false),
            new Known("copilot", "Windows Copilot oder zugehöriges Hilfsprogramm.", false),
            new Known("msiafterburner", "MSI Afterburner: Grafikkarten-Übertaktung und Überwachung.", false),
            new Known("rtss", "RivaTuner Statistics Server: Anzeige von Bildraten, gehört zu Afterburner.", false),
            new Known("everything", "Everything: Dateisuche, läuft im Hintergrund.", false),
            new Known("sidebar", "Seitenleisten-Programm (zum Beispiel Gadgets oder Widgets).", false),
            new Known("winrar", "WinRAR: Archivprogramm, selten als Autostart nötig.", false),
            new Known("7-zip", "7-Zip: Archivprogramm, selten als Autostart nötig.", false),
            new Known("autohotkey", "AutoHotkey: führt Tastenkürzel-Skripte aus.", false),
            new Known("powertoys", "Microsoft PowerToys: Zusatzwerkzeuge, laufen im Hintergrund.", true),
            new Known("teamviewer", "TeamViewer: Fernwartung. Nur nötig, wenn Sie sie regelmäßig brauchen.", false),
            new Known("anydesk", "AnyDesk: Fernwartung. Nur nötig, wenn Sie sie regelmäßig brauchen.", false),
            new Known("whatsapp", "WhatsApp Desktop: Messenger.", true),
            new Known("telegram", "Telegram Desktop: Messenger.", true),
            new Known("signal", "Signal Desktop: Messenger.", true),
            new Known("nextcloud", "Nextcloud-Client: Synchronisation mit Ihrem Nextcloud-Server.", true),
            new Known("synology", "Synology-Client: Synchronisation oder Sicherung mit Synology-NAS.", false)
        };

        /// <summary>Holt aus einer Kommandozeile nur den Programmpfad heraus.</summary>
        public static string ExtractExePath(string command)
        {
            // Blank or null input yields an empty string rather than null, so callers can store
            // the result directly.
            if (string.IsNullOrWhiteSpace(command)) return "";
            string c = command.Trim();
            // A quoted command ends at the closing quote, so "C:\Prog\app.exe" /min gives
            // C:\Prog\app.exe. Without a closing quote, everything after the opening quote is
            // returned.
            if (c.StartsWith("\""))
            {
                int end = c.IndexOf('"', 1);
                return end > 1 ? c.Substring(1, end - 1) : c.Substring(1);
            }
            // Unquoted paths may contain spaces, so the code looks for a known program or script
            // extension instead of cutting at the first space. It searches a lowercased copy but
            // cuts the original string, so the case of the path is kept.
            string lower = c.ToLowerInvariant();
            string[] exts = { ".exe", ".bat", ".cmd", ".lnk", ".com", ".vbs", ".ps1", ".js" };
            // at holds the earliest match position and endLen the length of that extension; -1
            // means nothing was found.
            int at = -1, endLen = 0;
            foreach (string ext in exts)
            {
                int a = lower.IndexOf(ext, StringComparison.Ordinal);
                if (a < 0) continue;
                // The earliest position wins regardless of list order. In C:\Tools\run.exe
                // C:\a.bat, .exe at index 12 comes before .bat, so the result is C:\Tools\run.exe.
                if (at < 0 || a < at) { at = a; endLen = ext.Length; }
            }
            if (at >= 0) return c.Substring(0, at + endLen);
            // Without a recognised extension the first space ends the path, and a command with no
            // space is returned whole.
            int sp = c.IndexOf(' ');
            return sp > 0 ? c.Substring(0, sp) : c;
        }

        /// <summary>Ordnet einen Autostart-Eintrag einem bekannten Programm zu und erklaert ihn.</summary>
        public static void Explain(AutostartEntry e)
        {
            // If Path.GetFileName throws, for example on invalid path characters, fileName stays
            // empty and matching uses the entry name alone.
            string fileName = "";
            try { fileName = Path.GetFileName(e.ExePath ?? ""); } catch { /* ruhig */ }
            // Name and file name are joined and lowercased once, so the lowercase keys match
            // regardless of case. For example, name Helper with path ...\Tray.EXE gives "helper
            // tray.exe".
            string hay = (e.Name + " " + fileName).ToLowerInvariant();
            foreach (Known k in KnownList)
            {
                if (hay.Contains(k.Key))
                {
                    e.Explanation = k.Text;
                    // The first hit sets both fields and returns, so later rows are never
                    // consulted.
                    e.Rating = k.Slows ? "verlängert den Start spürbar" : "geringer Einfluss auf den Start";
                    return;
                }
            }
            // auch Schreibweisen mit Gross- und Kleinschreibung werden erkannt, weil hay
            // bereits komplett klein geschrieben ist.
            e.Explanation = "Unbekannter Eintrag. Das heißt nicht, dass er schädlich ist. Prüfen Sie den Pfad: Liegt das Programm in einem Programmordner und kennen Sie den Hersteller? Im Zweifel nach dem Dateinamen suchen oder das Programm mit einem Virenscanner prüfen.";
            // Only entries without a match reach this point, so the temp or downloads note is
            // added only to unknown entries.
            e.Rating = "unbekannt";
            string pl = (e.ExePath ?? "").ToLowerInvariant();
            // The tests run on the lowercased ExePath with a backslash on both sides of temp and
            // downloads, so a folder such as \temporary\ does not trigger the note.
            if (pl.Contains("\\temp\\") || pl.Contains("\\appdata\\local\\temp") || pl.Contains("\\downloads\\"))
            {
                e.Explanation += " Auffällig: Der Pfad liegt in einem temporären oder Downloads-Ordner.";
            }
        }

        /// <summary>Sammelt alle Autostart-Eintraege aus Registry, Autostart-Ordnern und Aufgabenplanung.</summary>
        public static List<AutostartEntry> ReadAll()
        {
            // Registry Run fuer den aktuellen Benutzer und fuer alle Benutzer, dort in der
            // 64-Bit- und in der 32-Bit-Ansicht.
            List<AutostartEntry> list = new List<AutostartEntry>();
            // Registry keys are read first, then folders, then tasks. The duplicate test in
            // ReadKey only sees entries already in the list, so when both machine-wide views show
            // the same value, the copy from the 64-bit view, read first, is the one kept.
            ReadKey(list, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Registry, aktueller Benutzer (Run)", RegistryView.Default);
            ReadKey(list, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "Registry, alle Benutzer (Run)", RegistryView.Registry64);
            ReadKey(list, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "Registry, alle Benutzer, 32-Bit (Run)", RegistryView.Registry32);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                       "Startordner, aktueller Benutzer");
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                       "Startordner, alle Benutzer");

            // ReadTasks returns silently if this folder is missing.
            ReadTasks(list, Path.Combine(Env.WindowsDir(), "System32", "Tasks"));
            // Explain runs after all readers, so every entry, whatever its source, has Explanation
            // and Rating set before the list is returned.
            foreach (AutostartEntry e in list) Explain(e);
            return list;
        }

        /// <summary>
        /// Liest die Aufgabenplaner-Aufgaben, die bei der Anmeldung oder beim Systemstart
        /// loslegen. Aufgaben unter Microsoft\Windows\ werden ausgeblendet, das sind Aufgaben
        /// von Windows selbst. Nur Anzeige, nichts aendert sich an einer Aufgabe.
        /// Alle Fehler werden geschluckt, das Lesen ist unkritisch.
        /// </summary>
        // Der Aufgabenplaner legt pro Aufgabe eine XML-Datei unter
        // System32\Tasks\<Pfad> an. Wir lesen die XML und suchen nach <LogonTrigger /> oder
        // <BootTrigger />.
        public static void ReadTasks(List<AutostartEntry> list, string tasksRoot)
        {
            try
            {
                // A null, empty or missing root adds nothing.
                if (string.IsNullOrEmpty(tasksRoot) || !Directory.Exists(tasksRoot)) return;
                // TaskFiles reads the folders one at a time, so a folder that cannot be read (access
                // denied without administrator rights) skips only its own tasks.
                foreach (string f in TaskFiles(tasksRoot, new List<string>()))
                {
                    try
                    {
                        // Slashes become backslashes, and TrimStart removes the separator whether or
                        // not tasksRoot ends in one, so rel looks like `Vendor\Task`, which the prefix
                        // test below relies on.
                        string rel = f.Substring(tasksRoot.Length).Replace('/', '\\').TrimStart('\\');
                        // Tasks under Microsoft\Windows\ are skipped by prefix, ignoring case;
                        // tasks in other Microsoft folders are still read.
                        if (rel.StartsWith(@"Microsoft\Windows\", StringComparison.OrdinalIgnoreCase)) continue;
                        string xml = File.ReadAllText(f);
                        // ParseTaskXml throws on malformed XML and returns null for tasks that are
                        // disabled, lack a logon or boot trigger, or have no Exec command. In
                        // every such case this file is skipped and the loop goes on.
                        AutostartEntry e = ParseTaskXml(xml, rel);
                        if (e != null) list.Add(e);
                    }
                    catch { /* ruhig */ }
                }
            }
            catch { /* ruhig */ }
        }

        /// <summary>
        /// Collects every file below dir, depth first, into the one list passed in, which is also
        /// returned. If GetFiles fails, the folder adds nothing. If only GetDirectories fails, the
        /// folder's own files stay but its subfolders are not visited.
        /// </summary>
        private static List<string> TaskFiles(string dir, List<string> found)
        {
            try
            {
                found.AddRange(Directory.GetFiles(dir));
                foreach (string sub in Directory.GetDirectories(dir)) TaskFiles(sub, found);
            }
            catch { /* ruhig */ }
            return found;
        }

        /// <summary>
        /// Zerlegt eine Task-XML: sucht <LogonTrigger> oder <BootTrigger>, dazu
        /// Settings-Enabled und Exec-Command. Wir melden die Aufgabe nur, wenn sie an ist,
        /// bei Anmeldung oder Systemstart laeuft UND einen Exec-Befehl traegt.
        /// </summary>
        public static AutostartEntry ParseTaskXml(string xml, string relPath)
        {
            // Loading goes through an XmlReader with DTDs prohibited and no resolver, so a DOCTYPE
            // makes Load throw and no external reference is resolved.
            XmlDocument doc = new XmlDocument();
            using (StringReader sr = new StringReader(xml))
            {
                XmlReaderSettings xrs = new XmlReaderSettings();
                xrs.DtdProcessing = DtdProcessing.Prohibit;
                xrs.XmlResolver = null;
                using (XmlReader xr = XmlReader.Create(sr, xrs))
                {
                    doc.Load(xr);
                }
            }
            bool logon = false, boot = false, enabled = true;
            string command = null, arguments = null;
            XmlNode exec = null;
            // Every element is visited in document order and matched by local name only, so the
            // task file's XML namespace plays no role.
            XmlNodeList all = doc.SelectNodes("//*");
            foreach (XmlNode n in all)
            {
                string parent = n.ParentNode != null ? n.ParentNode.LocalName : "";
                string ln = n.LocalName;
                switch (ln)
                {
                    case "LogonTrigger": logon = true; break;
                    case "BootTrigger": boot = true; break;
                    case "Enabled":
                        // Triggers can carry their own Enabled elements. Only the one directly
                        // under Settings turns the whole task off, and only with the text false,
                        // in any case.
                        if (parent == "Settings" && string.Equals(n.InnerText.Trim(), "false",
                            StringComparison.OrdinalIgnoreCase)) enabled = false;
                        break;
                    case "Command":
                        // Only the first Exec action is reported. Its element is remembered so
                        // that the Arguments of that same action can be recognised.
                        if (command == null && parent == "Exec") { command = n.InnerText.Trim(); exec = n.ParentNode; }
                        break;
                    // Arguments that appear before any Command are ignored, because exec is still
                    // null at that point.
                    case "Arguments":
                        // The arguments come from the same Exec action as the command.
                        if (arguments == null && n.ParentNode == exec) arguments = n.InnerText.Trim();
                        break;
                }
            }
            // A disabled task is dropped even if it has triggers and a command. Otherwise a task
            // needs at least one logon or boot trigger and a non-empty command.
            if (!enabled) return null;
            if ((!logon && !boot) || string.IsNullOrEmpty(command)) return null;
            // When a task has both triggers, the label says at sign-in.
            string whenLabel = logon ? "bei Anmeldung" : "bei Systemstart";
            string cmd = command + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
            // Name is the path relative to the tasks root. Command shows the command and arguments
            // joined by a space. ExePath comes from the command alone, after environment variables
            // such as %windir% are expanded.
            return new AutostartEntry
            {
                Name = (relPath ?? "").Replace('/', '\\'),
                Command = cmd,
                Location = "Aufgabenplanung, " + whenLabel + " (nur Anzeige)",
                ExePath = ExtractExePath(Environment.ExpandEnvironmentVariables(command))
            };
        }

        private static void ReadKey(List<AutostartEntry> list, RegistryKey root, string path, string loc, RegistryView view)
        {
            try
            {
                // The hive is chosen by comparing root with Registry.CurrentUser, so any other
                // root opens LocalMachine. The view argument selects the default, 64-bit or 32-bit
                // registry view.
                using (RegistryKey k = RegistryKey.OpenBaseKey(root == Registry.CurrentUser
                                ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, view))
                {
                    // The key is opened read-only, and a missing Run key returns without adding
                    // anything.
                    using (RegistryKey run = k.OpenSubKey(path, false))
                    {
                        if (run == null) return;
                        foreach (string name in run.GetValueNames())
                        {
                            // Only machine-wide duplicates are skipped: a current-user value with
                            // the same name and command still appears. Of two machine-wide copies,
                            // the second is dropped, whichever view it came from.
                            string cmd = Convert.ToString(run.GetValue(name));
                            // Eintraege, die in beiden Ansichten fuer alle Benutzer stehen, nur einmal
                            if (list.Any(x => x.Name == name && x.Command == cmd &&
                                              x.Location.StartsWith("Registry, alle Benutzer")))
                                continue;
                            // Run values can contain environment variables, so they are expanded
                            // before the program path is extracted; a null command is treated as
                            // empty.
                            list.Add(new AutostartEntry
                            {
                                Name = name,
                                Command = cmd,
                                Location = loc,
                                ExePath = ExtractExePath(Environment.ExpandEnvironmentVariables(cmd ?? ""))
                            });
                        }
                    }
                }
            }
            catch { /* unkritisch; einzelne Schluessel koennen gesperrt sein */ }
        }

        private static void ReadFolder(List<AutostartEntry> list, string dir, string loc)
        {
            try
            {
                // An empty or missing folder adds nothing, and only files directly in the folder
                // are listed, not files in subfolders.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir))
                {
                    // desktop.ini holds the folder's display settings and is not an autostart
                    // item, so it is skipped whatever its case.
                    if (string.Equals(Path.GetFileName(f), "desktop.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Every other file becomes an entry whose Command and ExePath are the file
                    // path itself. A shortcut is therefore listed as the .lnk file, not its
                    // target, and Name drops the extension.
                    list.Add(new AutostartEntry
                    {
                        Name = Path.GetFileNameWithoutExtension(f),
                        Command = f,
                        Location = loc,
                        ExePath = f
                    });
                }
            }
            catch { /* ruhig */ }
        }

        /// <summary>Formatiert alle Autostart-Eintraege als verstaendliches Text-Protokoll.</summary>
        public static string Format(IEnumerable<AutostartEntry> entries)
        {
            // Each entry becomes four lines plus a blank separator line. Rating and Explanation
            // are filled by Explain, which ReadAll runs on every entry before returning.
            StringBuilder sb = new StringBuilder();
            foreach (AutostartEntry e in entries)
            {
                sb.AppendLine(e.Name + "  [" + e.Location + "]");
                sb.AppendLine("  Befehl: " + e.Command);
                sb.AppendLine("  Einfluss: " + e.Rating);
                sb.AppendLine("  " + e.Explanation);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
