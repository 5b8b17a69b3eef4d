using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PriroTix
{
    /// <summary>
    /// A disabled flat button drawn here in fixed colours, so its text stays readable on the dark
    /// background.
    /// </summary>
    internal sealed class ReadableButton : Button
    {
        internal static readonly Color InactiveText = Color.FromArgb(168, 182, 199);
        internal static readonly Color InactiveFill = Color.FromArgb(37, 45, 55);

        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled, high-contrast and non-flat buttons keep the standard rendering.
            if (Enabled || SystemInformation.HighContrast || FlatStyle != FlatStyle.Flat) { base.OnPaint(e); return; }
            Rectangle bounds = ClientRectangle;
            // Too small for a border and text, so nothing is drawn.
            if (bounds.Width < 2 || bounds.Height < 2) { return; }
            // The outline ends at Width - 1 and Height - 1 because the right and bottom edges are
            // drawn one pixel beyond the given size.
            using (SolidBrush fill = new SolidBrush(InactiveFill)) using (Pen border = new Pen(Theme.BorderStrong)) { e.Graphics.FillRectangle(fill, bounds); e.Graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1); }
            Rectangle content = Rectangle.FromLTRB(bounds.Left + Padding.Left, bounds.Top + Padding.Top, bounds.Right - Padding.Right, bounds.Bottom - Padding.Bottom);
            // If the padding uses up the whole area, the text falls back to the full button area.
            if (content.Width <= 0 || content.Height <= 0) { content = bounds; }
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Without mnemonics "&" is shown as text. With mnemonics but hidden keyboard cues, the
            // underline is hidden.
            if (!UseMnemonic) { flags |= TextFormatFlags.NoPrefix; } else if (!ShowKeyboardCues) { flags |= TextFormatFlags.HidePrefix; }
            if (Image != null && TextImageRelation == TextImageRelation.ImageBeforeText)
            {
                Size measured = TextRenderer.MeasureText(e.Graphics, Text, Font, new Size(4096, 4096), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Image, a 5 pixel gap and the text are centred as one group. Example: content 200
                // wide, image 16, text 80 gives 101, so the image starts 49 pixels in.
                int contentWidth = Image.Width + 5 + measured.Width;
                int imageX = content.Left + Math.Max(0, (content.Width - contentWidth) / 2);
                // If the image does not fit, it is left out and the text stays centred over the
                // whole area.
                if (imageX + Image.Width + 5 < content.Right)
                {
                    e.Graphics.DrawImageUnscaled(Image, imageX, content.Top + (content.Height - Image.Height) / 2);
                    content = Rectangle.FromLTRB(imageX + Image.Width + 5, content.Top, content.Right, content.Bottom);
                    // The text starts right after the image instead of being centred again;
                    // vertical centring stays.
                    flags = (flags & ~TextFormatFlags.HorizontalCenter) | TextFormatFlags.Default;
                }
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, content, InactiveText, flags);
        }
    }

    internal static class SystemOverview
    {
        // Short, read-only diagnosis. No automated conclusions beyond the measured values.
        public static TabPage CreatePage(Env env)
        {
            TabPage page = new TabPage("Diagnose") { AccessibleDescription = "Nur lesende Windows-Diagnose, keine Systemänderung." };
            // Row 2 with 100 percent takes all space the auto-sized rows leave for the results.
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label intro = new Label
            {
                Text = "Lokale Momentaufnahme: freier Platz und Status ausgewählter Windows-Dienste. Es wird nichts verändert.",
                Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(3, 5, 3, 7)
            };

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            Button refreshButton = new Button { AutoSize = true, Text = "Diagnose &aktualisieren", AccessibleName = "Diagnose aktualisieren", TabIndex = 0 };
            Button copyButton = new Button { AutoSize = true, Text = "Ergebnis &kopieren", AccessibleName = "Diagnoseergebnis kopieren", TabIndex = 1, Enabled = false };
            actions.Controls.Add(refreshButton);
            actions.Controls.Add(copyButton);

            RichTextBox results = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, AccessibleName = "Ergebnisse der lokalen Diagnose", TabIndex = 1 };
            Label status = new Label { Dock = DockStyle.Fill, AutoSize = true, AccessibleRole = AccessibleRole.StatusBar, Margin = new Padding(3, 8, 3, 3) };
            status.Text = "Bereit. Die Anzeige benötigt weder Internet noch Administratorrechte.";

            table.Controls.Add(intro, 0, 0);
            table.Controls.Add(actions, 0, 1);
            table.Controls.Add(results, 0, 2);
            table.Controls.Add(status, 0, 3);
            page.Controls.Add(table);
            table.Resize += delegate
            {
                // Labels wrap at the table width minus 36, never below 100 pixels. Height 0 leaves
                // the height unlimited.
                Size wrapTo = new Size(Math.Max(100, table.ClientSize.Width - 36), 0);
                status.MaximumSize = wrapTo;
                intro.MaximumSize = wrapTo;
            };

            bool loaded = false;
            bool working = false;
            Func<System.Threading.Tasks.Task> load = async delegate
            {
                // Clicking refresh and entering the page can both start a load; the flag lets only
                // one run at a time.
                if (working) { return; }
                working = true;
                refreshButton.Enabled = copyButton.Enabled = false;
                status.Text = "Diagnose läuft …";
                try
                {
                    // The reading runs on the thread pool. The code after the await runs on the UI
                    // thread again.
                    List<HealthRow> rows = await System.Threading.Tasks.Task.Run(() => HealthSnapshot.Read(env));
                    // The page may have been closed while waiting, so its controls are no longer
                    // touched.
                    if (page.IsDisposed) { return; }
                    loaded = true;
                    results.Clear();
                    foreach (HealthRow row in rows)
                    {
                        results.SelectionStart = results.TextLength;
                        // Unknown values get the same colour as warnings. High contrast always
                        // uses the system text colour.
                        results.SelectionColor = Theme.HighContrast ? SystemColors.WindowText : row.State == HealthState.Ready ? Theme.Success : (row.State == HealthState.Warning || row.State == HealthState.Unknown ? Theme.Warning : Theme.Text);
                        results.AppendText(row.ToDisplay() + Environment.NewLine);
                    }
                    results.Select(0, 0);
                    // An unreadable value counts before a warning when the status line is chosen.
                    status.Text = rows.Any(x => x.State == HealthState.Unknown) ? "Teilweise verfügbar. Nicht lesbare Werte sind gekennzeichnet." : rows.Any(x => x.State == HealthState.Warning) ? "Abgeschlossen mit Hinweisen. Es wurde nichts verändert." : "Abgeschlossen. Es wurde nichts verändert.";
                }
                catch (Exception)
                {
                    if (page.IsDisposed) { return; }
                    // After a failure the next visit to the page tries again, and copying stays
                    // disabled.
                    loaded = false;
                    results.Clear();
                    status.Text = "Fehler: Diagnose konnte nicht abgeschlossen werden. Bitte erneut versuchen.";
                }
                finally
                {
                    // This also runs after the early return for a closed page, so the flag is
                    // always reset.
                    working = false; if (!page.IsDisposed) { refreshButton.Enabled = true; copyButton.Enabled = loaded; }
                }
            };
            refreshButton.Click += async delegate
            {
                await load();
            };
            page.Enter += async delegate
            {
                if (!loaded) { await load(); }
            };
            copyButton.Click += delegate
            {
                // Clipboard.SetText throws on empty text, hence the length check.
                // ExternalException means another process holds the clipboard.
                try { if (results.TextLength > 0) { Clipboard.SetText(results.Text); } status.Text = "Ergebnis in die Zwischenablage kopiert."; }
                catch (System.Runtime.InteropServices.ExternalException) { status.Text = "Fehler: Die Zwischenablage ist belegt. Bitte erneut versuchen."; }
            };
            return page;
        }
    }

    public static class Texts
    {
        public const string CliHelp = "DW FixIt-Kasten 1.2.0 - Windows-Alltagsprobleme einzeln reparieren\n\nAufruf:\n  PriroTix.exe                          Oberfläche starten\n  PriroTix.exe --list                   Reparaturen auflisten\n  PriroTix.exe --explain <Kennung>      Erklärung, Auswirkung und Schritte anzeigen\n  PriroTix.exe --dry-run <Kennung>      Trockenlauf (nichts wird verändert)\n  PriroTix.exe --run <Kennung> --yes    Reparatur ausführen (ausdrückliche Bestätigung)\n  PriroTix.exe --diagnose               Speicher- und Dienststatus lesen\n  PriroTix.exe --autostart              Autostart-Einträge mit Erklärung anzeigen\n  PriroTix.exe --help | --version\n\nBei riskanten Aktionen benötigt --run zusätzlich --confirm-risk.\nAktionen mit Administratorrechten fragen per Windows-Abfrage nur für diese eine Aktion.\nProtokoll: %LOCALAPPDATA%\\PriroTix\\protokoll.txt\nKeine Netzwerkverbindung, keine Telemetrie.";

        public const string Usage = "DW FixIt-Kasten - Nutzung\n\nREPARATUREN\n- Links eine Reparatur wählen. Rechts stehen Erklärung, Auswirkung, Warnhinweis und die genauen Schritte.\n- 'Trockenlauf' zeigt die Schritte nur an und verändert nichts.\n- 'Ausführen' fragt ausdrücklich nach. Riskante Aktionen (Netzwerk zurücksetzen) fragen ein zweites Mal.\n- Aktionen mit Administratorrechten lösen die Windows-Abfrage aus. Das Programm selbst läuft ohne Administratorrechte.\n- Jede Ausführung wird im Reiter 'Protokoll' festgehalten.\n\nDIAGNOSE\n- Freier Platz auf dem Systemlaufwerk und Zustände ausgewählter Windows-Dienste. Keine Änderung, keine automatische Ursachendiagnose.\n- Bei Bedarf kann die Momentaufnahme ausdrücklich in die Zwischenablage kopiert werden.\n\nAUTOSTART\n- Zeigt Programme, die mit Windows starten (Registry, Startordner, Aufgabenplanung mit Anmelde- oder Startauslöser), mit einer allgemeinen Erklärung. Nur Anzeige: Es wird nichts geändert.\n  Zum Deaktivieren: Task-Manager > Autostart.\n\nGRENZEN\n- Kein Registry-Optimierer, keine automatische Ursachenanalyse. Eine Reparatur hilft nur, wenn die Ursache zutrifft.\n- Netzwerk zurücksetzen: tiefer Eingriff, Neustart nötig, vorher Wiederherstellungspunkt anlegen.\n- Druckerwarteschlange leeren: wartende Druckaufträge werden endgültig gelöscht.\n\nDATENSCHUTZ\n- Keine Netzwerkverbindung, keine Telemetrie. Das Protokoll bleibt lokal und speichert neue Läufe ohne Roh-Befehlsausgabe; eine vorherige Datei kann ältere Einträge enthalten.\n\nLizenz: MIT. Keine Gewährleistung.\nKontakt: https://hilfeseite.example/";

        public static string Describe(FixAction a)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(a.Title);
            sb.AppendLine();
            sb.AppendLine("Wofür: " + a.Summary);
            sb.AppendLine("Was passiert: " + a.Effect);
            sb.AppendLine("Achtung: " + a.Warning);
            sb.AppendLine("Administratorrechte: " + (a.NeedsAdmin ? "ja (Windows-Abfrage nur für diese Aktion)" : "nein"));
            if (a.NeedsRestart) { sb.AppendLine("Neustart danach: ja"); }
            sb.AppendLine("Schritte:");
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
