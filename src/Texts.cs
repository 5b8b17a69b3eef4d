/*
 * Holds the program's fixed German help texts and builds the readable description of one repair
 * from its catalogue fields. Describe reads only the action's properties and steps and changes
 * nothing, so it gives the same text for every call on an unchanged action.
 */
using System.Text;

namespace PriroTix
{
    public static class Texts
    {
        /// <summary>
        /// Command-line usage text. Lines are separated by \n only, so output split on '\n' gives
        /// one usage line per entry. Options named here, such as --confirm-risk next to --run …
        /// --yes, are the ones the command-line tests look for in printed output.
        /// </summary>
        public const string CliHelp = "DW FixIt-Kasten 1.2.0 - Windows-Alltagsprobleme einzeln reparieren\n\nAufruf:\n  PriroTix.exe                          Oberfläche starten\n  PriroTix.exe --list                   Reparaturen auflisten\n  PriroTix.exe --explain <Kennung>      Erklärung, Auswirkung und Schritte anzeigen\n  PriroTix.exe --dry-run <Kennung>      Trockenlauf (nichts wird verändert)\n  PriroTix.exe --run <Kennung> --yes    Reparatur ausführen (ausdrückliche Bestätigung)\n  PriroTix.exe --diagnose               Speicher- und Dienststatus lesen\n  PriroTix.exe --autostart              Autostart-Einträge mit Erklärung anzeigen\n  PriroTix.exe --help | --version\n\nBei riskanten Aktionen benötigt --run zusätzlich --confirm-risk.\nAktionen mit Administratorrechten fragen per Windows-Abfrage nur für diese eine Aktion.\nProtokoll: %LOCALAPPDATA%\\PriroTix\\protokoll.txt\nKeine Netzwerkverbindung, keine Telemetrie.";

        /// <summary>
        /// Longer help text, grouped under uppercase headings: repairs, diagnosis, autostart,
        /// limits and data protection. Each paragraph is plain text with \n breaks and '- '
        /// bullets. No markup is used, so it can be shown as it stands in a text box or dialog.
        /// </summary>
        public const string Usage = "DW FixIt-Kasten - Nutzung\n\nREPARATUREN\n- Links eine Reparatur wählen. Rechts stehen Erklärung, Auswirkung, Warnhinweis und die genauen Schritte.\n- 'Trockenlauf' zeigt die Schritte nur an und verändert nichts.\n- 'Ausführen' fragt ausdrücklich nach. Riskante Aktionen (Netzwerk zurücksetzen) fragen ein zweites Mal.\n- Aktionen mit Administratorrechten lösen die Windows-Abfrage aus. Das Programm selbst läuft ohne Administratorrechte.\n- Jede Ausführung wird im Reiter 'Protokoll' festgehalten.\n\nDIAGNOSE\n- Freier Platz auf dem Systemlaufwerk und Zustände ausgewählter Windows-Dienste. Keine Änderung, keine automatische Ursachendiagnose.\n- Bei Bedarf kann die Momentaufnahme ausdrücklich in die Zwischenablage kopiert werden.\n\nAUTOSTART\n- Zeigt Programme, die mit Windows starten (Registry, Startordner, Aufgabenplanung mit Anmelde- oder Startauslöser), mit einer allgemeinen Erklärung. Nur Anzeige: Es wird nichts geändert.\n  Zum Deaktivieren: Task-Manager > Autostart.\n\nGRENZEN\n- Kein Registry-Optimierer, keine automatische Ursachenanalyse. Eine Reparatur hilft nur, wenn die Ursache zutrifft.\n- Netzwerk zurücksetzen: tiefer Eingriff, Neustart nötig, vorher Wiederherstellungspunkt anlegen.\n- Druckerwarteschlange leeren: wartende Druckaufträge werden endgültig gelöscht.\n\nDATENSCHUTZ\n- Keine Netzwerkverbindung, keine Telemetrie. Das Protokoll bleibt lokal und speichert neue Läufe ohne Roh-Befehlsausgabe; eine vorherige Datei kann ältere Einträge enthalten.\n\nLizenz: MIT. Keine Gewährleistung.\nKontakt: https://hilfeseite.example/";

        /// <summary>
        /// Builds the text in a fixed order: the title, a blank line, the purpose, effect and
        /// warning lines, the administrator line, an optional restart line, and then the numbered
        /// steps.
        /// </summary>
        public static string Describe(FixAction a)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(a.Title);
            sb.AppendLine();
            sb.AppendLine("Wofür: " + a.Summary);
            sb.AppendLine("Was passiert: " + a.Effect);
            sb.AppendLine("Achtung: " + a.Warning);
            // The administrator line always appears with either answer. The restart line below
            // appears only when NeedsRestart is true, so the text gets one line shorter for
            // actions that need no restart.
            sb.AppendLine("Administratorrechte: " + (a.NeedsAdmin ? "ja (Windows-Abfrage nur für diese Aktion)" : "nein"));
            if (a.NeedsRestart) { sb.AppendLine("Neustart danach: ja"); }
            sb.AppendLine("Schritte:");
            // Example: an action with two steps, where the second is optional, ends with "  1.
            // <display>" and "  2. <display>  (nicht kritisch)". The optional marker is only
            // appended; the step's own display text is never changed.
            int number = 1;
            foreach (Step step in a.Steps)
            {
                // Steps are numbered from 1 in catalogue order.
                sb.AppendLine("  " + (number++) + ". " + step.Display + (step.Optional ? "  (nicht kritisch)" : ""));
            }
            // TrimEnd removes the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
