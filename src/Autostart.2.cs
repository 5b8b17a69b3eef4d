/*
 * Collects programs that start with Windows into one list of AutostartEntry objects. ReadAll draws
 * on three sources: the registry Run values (current user, plus the local machine in its 64-bit
 * and 32-bit views), the per-user and all-users startup folders, and scheduled-task XML files
 * under System32\Tasks. Each reader appends to the shared list and swallows its own errors, so a
 * failing source leaves what the others found. Once every reader has run, Explain fills each
 * entry's German explanation and rating from a keyword table. ExtractExePath derives the program
 * path for registry and task entries, and Format renders the finished list as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace PriroTix
{
    public static class Autostart
    {
        /// <summary>
        /// Keyword record for Explain: Key is a lowercase substring looked for in the entry text,
        /// Text becomes the explanation, and Slows picks which of the two ratings is set.
        /// </summary>
        private class Known
        {
            public string Key;
            public string Text;
            public bool Slows;
            public Known(string k, string t, bool s) { Key = k; Text = t; Slows = s; }
        }

        /// <summary>
        /// Order matters, because Explain stops at the first key found anywhere in the text.
        /// "googlechrome" sits before "chrome", so a name like "GoogleChromeAutoLaunch" gets the
        /// more specific text. Any name containing "adobe" never reaches the "acrobat" entry
        /// further down.
        /// </summary>
        private static readonly Known[] KnownList = new Known[] {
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

        /// <summary>
        /// Returns the program part of a command line, or "" for null or blank input. A quoted
        /// command yields the text inside its first pair of quotes, so "C:\Program
        /// Files\App\app.exe" /min gives C:\Program Files\App\app.exe. Otherwise the string is cut
        /// after the earliest known extension, or failing that at the first space.
        /// </summary>
        public static string ExtractExePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return "";
            string c = command.Trim();
            if (c.StartsWith("\""))
            {
                int e2 = c.IndexOf('"', 1);
                // With no closing quote, everything after the opening quote is returned. An empty
                // pair ("" at the start) fails the e2 > 1 test and also takes this branch.
                return e2 > 1 ? c.Substring(1, e2 - 1) : c.Substring(1);
            }
            // The lowercase copy is only for finding positions; the substring is cut from the
            // original so the path keeps its case.
            string low = c.ToLowerInvariant();
            string[] exts = { ".exe", ".bat", ".cmd", ".lnk", ".com", ".vbs", ".ps1", ".js" };
            int best = -1; int blen = 0;
            foreach (var x in exts)
            {
                int i = low.IndexOf(x, StringComparison.Ordinal);
                // The lowest index across all extensions wins, whatever the list order. For
                // C:\Tools\run.bat -x, .bat is found at index 12, so 16 characters are kept:
                // C:\Tools\run.bat.
                if (i >= 0 && (best < 0 || i < best)) { best = i; blen = x.Length; }
            }
            if (best >= 0) return c.Substring(0, best + blen);
            // No extension found: the first word is taken, or the whole string if it has no space.
            // A leading space cannot occur because of the Trim.
            int sp = c.IndexOf(' ');
            return sp > 0 ? c.Substring(0, sp) : c;
        }

        /// <summary>
        /// Sets Explanation and Rating on the entry in place; nothing is returned. The text
        /// searched is the lowercased Name plus the file name of ExePath.
        /// </summary>
        public static void Explain(AutostartEntry e)
        {
            string exeName = "";
            // If the framework rejects the path, the exception is dropped and the search uses the
            // entry name alone.
            try { exeName = Path.GetFileName(e.ExePath ?? ""); } catch { }
            string hay = (e.Name + " " + exeName).ToLowerInvariant();
            Known hit = null;
            // Plain substring test: the first list entry whose key occurs anywhere in the text
            // decides, even inside a longer word.
            foreach (var k in KnownList) { if (hay.Contains(k.Key)) { hit = k; break; } }
            if (hit != null)
            {
                e.Explanation = hit.Text;
                e.Rating = hit.Slows ? "verlängert den Start spürbar" : "geringer Einfluss auf den Start";
                return;
            }
            e.Explanation = "Unbekannter Eintrag. Das heißt nicht, dass er schädlich ist. " +
                "Prüfen Sie den Pfad: Liegt das Programm in einem Programmordner und kennen Sie den Hersteller? " +
                "Im Zweifel nach dem Dateinamen suchen oder das Programm mit einem Virenscanner prüfen.";
            e.Rating = "unbekannt";
            string p = (e.ExePath ?? "").ToLowerInvariant();
            if (p.Contains("\\temp\\") || p.Contains("\\appdata\\local\\temp") || p.Contains("\\downloads\\"))
                e.Explanation += " Auffällig: Der Pfad liegt in einem temporären oder Downloads-Ordner.";
        }

        /// <summary>
        /// Fixed order: both local-machine views must be read before any later entry could collide.
        /// ReadKey's duplicate test then drops a 32-bit value identical to one already listed from
        /// the 64-bit view.
        /// </summary>
        public static List<AutostartEntry> ReadAll()
        {
            var list = new List<AutostartEntry>();
            ReadKey(list, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Registry, aktueller Benutzer (Run)", RegistryView.Default);
            ReadKey(list, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "Registry, alle Benutzer (Run)", RegistryView.Registry64);
            ReadKey(list, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "Registry, alle Benutzer, 32-Bit (Run)", RegistryView.Registry32);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startordner, aktueller Benutzer");
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Startordner, alle Benutzer");
            // Falls back to the default Windows folder when the variable is missing.
            string sysRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            ReadTasks(list, Path.Combine(sysRoot, "System32", "Tasks"));
            // Runs only after all sources are collected, so every returned entry carries a rating
            // and explanation.
            foreach (var e in list) Explain(e);
            return list;
        }

        /// <summary>
        /// Every failure is swallowed. An unreadable folder skips only its own tasks, and an
        /// unreadable or malformed task file is skipped without stopping the others.
        /// </summary>
        public static void ReadTasks(List<AutostartEntry> list, string tasksRoot)
        {
            try
            {
                if (string.IsNullOrEmpty(tasksRoot) || !Directory.Exists(tasksRoot)) return;
                // TaskFiles gathers every file below the root first; files are then parsed one by
                // one inside their own try.
                foreach (var file in TaskFiles(tasksRoot, new List<string>()))
                {
                    try
                    {
                        // The path relative to the root becomes the entry name:
                        // ...\System32\Tasks\Vendor\Updater becomes Vendor\Updater.
                        string rel = file.Substring(tasksRoot.Length).TrimStart('\\');
                        // Tasks in Windows' own task folder are left out of the list.
                        if (rel.StartsWith(@"Microsoft\Windows\", StringComparison.OrdinalIgnoreCase)) continue;
                        string xml = File.ReadAllText(file);
                        // A null result means the task is disabled, lacks a logon or boot trigger,
                        // or has no command.
                        var e = ParseTaskXml(xml, rel);
                        if (e != null) list.Add(e);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Reads the folders one at a time, so one that cannot be read does not end the scan.
        private static List<string> TaskFiles(string dir, List<string> found)
        {
            try
            {
                // This folder's files are added before its subfolders are visited. If GetFiles
                // throws, the subfolders of that folder are not reached either.
                found.AddRange(Directory.GetFiles(dir));
                foreach (var sub in Directory.GetDirectories(dir)) TaskFiles(sub, found);
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Returns null when the task is disabled, has no logon or boot trigger, or has no Exec
        /// command. Malformed XML, or XML with a DOCTYPE, makes Load throw, and ReadTasks catches
        /// that.
        /// </summary>
        public static AutostartEntry ParseTaskXml(string xml, string relPath)
        {
            var doc = new XmlDocument();
            using (var sr = new StringReader(xml))
            using (var xr = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            { doc.Load(xr); }
            bool logon = false, boot = false, disabled = false;
            string cmd = null, args = null;
            XmlNode exec = null;
            // Visits every element in document order and matches by LocalName, so the namespace
            // used by task files does not affect the match.
            foreach (XmlNode n in doc.SelectNodes("//*"))
            {
                string parent = n.ParentNode != null ? n.ParentNode.LocalName : "";
                switch (n.LocalName)
                {
                    case "LogonTrigger": logon = true; break;
                    case "BootTrigger": boot = true; break;
                    case "Enabled":
                        // Only the task-wide Enabled under Settings counts; Enabled elements
                        // inside triggers are ignored.
                        if (parent == "Settings" && string.Equals(n.InnerText.Trim(), "false", StringComparison.OrdinalIgnoreCase)) disabled = true;
                        break;
                    case "Command":
                        // Only the first Exec command is used, and its Exec element is remembered
                        // for pairing with Arguments.
                        if (cmd == null && parent == "Exec") { cmd = n.InnerText.Trim(); exec = n.ParentNode; }
                        break;
                    case "Arguments":
                        // Arguments belong to the Exec action whose command is shown.
                        if (args == null && n.ParentNode == exec) args = n.InnerText.Trim();
                        break;
                }
            }
            if (disabled) return null;
            // Tasks that run only on timers, events or other triggers are not treated as
            // autostarts.
            if (!logon && !boot) return null;
            if (string.IsNullOrEmpty(cmd)) return null;
            return new AutostartEntry
            {
                Name = (relPath ?? "").Replace('/', '\\'),
                Command = cmd + (string.IsNullOrEmpty(args) ? "" : " " + args),
                Location = "Aufgabenplanung, " + (logon ? "bei Anmeldung" : "bei Systemstart") + " (nur Anzeige)",
                ExePath = ExtractExePath(Environment.ExpandEnvironmentVariables(cmd))
            };
        }


        /// <summary>
        /// root only selects the hive: CurrentUser maps to that hive, and any other key maps to
        /// LocalMachine. view picks the 64-bit or 32-bit registry. The key is opened read-only.
        /// </summary>
        private static void ReadKey(List<AutostartEntry> list, RegistryKey root, string path, string loc, RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(object.ReferenceEquals(root, Registry.CurrentUser) ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, view))
                using (var k = baseKey.OpenSubKey(path, false))
                {
                    if (k == null) return;
                    foreach (var name in k.GetValueNames())
                    {
                        // A null value becomes an empty string, since Convert.ToString returns ""
                        // for null.
                        string cmd = Convert.ToString(k.GetValue(name));
                        // Skips a value whose name and command match an entry already taken from a
                        // local-machine Run key. For example, the 32-bit read finds the same
                        // OneDrive value the 64-bit read already added, so it is listed once under
                        // the 64-bit label.
                        bool dup = list.Any(x => x.Name == name && x.Command == cmd && x.Location.StartsWith("Registry, alle Benutzer"));
                        if (dup) continue;
                        // Environment variables are expanded before the path is extracted, so
                        // %LOCALAPPDATA%\x\x.exe yields a full path.
                        list.Add(new AutostartEntry { Name = name, Command = cmd, Location = loc, ExePath = ExtractExePath(Environment.ExpandEnvironmentVariables(cmd ?? "")) });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists only the top level of the folder. Each file, shortcuts included, is used as both
        /// Command and ExePath, and its name without extension is the entry name. If an error
        /// occurs partway through, the files already added stay in the list.
        /// </summary>
        private static void ReadFolder(List<AutostartEntry> list, string dir, string loc)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir))
                {
                    string ln = Path.GetFileNameWithoutExtension(f);
                    // desktop.ini holds the folder's display settings and is not a program, so it
                    // is skipped.
                    if (string.Equals(Path.GetFileName(f), "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(new AutostartEntry { Name = ln, Command = f, Location = loc, ExePath = f });
                }
            }
            catch { }
        }

        /// <summary>
        /// Each entry becomes four lines plus a blank line: name with location, command, rating,
        /// explanation. Rating and explanation are blank unless Explain has run, which ReadAll
        /// always does.
        /// </summary>
        public static string Format(IEnumerable<AutostartEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (var e in entries)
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
