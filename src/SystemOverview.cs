/*
 * Builds the read-only diagnosis tab: an intro, refresh and copy buttons, a coloured results box
 * and a status line. A load runs HealthSnapshot.Read on a worker thread, then writes one coloured
 * line per row and a summary status. Two captured flags are shared by the handlers: working blocks
 * overlapping loads, and loaded decides whether entering the tab loads again and whether copying
 * is allowed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PriroTix
{
    internal static class SystemOverview
    {
        // Short, read-only diagnosis. No automated conclusions beyond the measured values.
        public static TabPage CreatePage(Env env)
        {
            TabPage page = new TabPage("Diagnose") { AccessibleDescription = "Nur lesende Windows-Diagnose, keine Systemänderung." };
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the results row stretches; the other rows size to their content.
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
                // A width cap with zero height lets the auto-sized labels wrap instead of
                // widening; for example, a client width of 500 gives 464, and the width never
                // drops below 100.
                Size wrapTo = new Size(Math.Max(100, table.ClientSize.Width - 36), 0);
                status.MaximumSize = wrapTo;
                intro.MaximumSize = wrapTo;
            };

            // The flags are read and written only in UI event handlers and after awaits that
            // resume on the UI thread.
            bool loaded = false;
            bool working = false;
            Func<System.Threading.Tasks.Task> load = async delegate
            {
                // A second trigger while a load runs, such as entering the tab again, returns at
                // once.
                if (working) { return; }
                working = true;
                refreshButton.Enabled = copyButton.Enabled = false;
                status.Text = "Diagnose läuft …";
                try
                {
                    List<HealthRow> rows = await System.Threading.Tasks.Task.Run(() => HealthSnapshot.Read(env));
                    // The tab may be disposed during the await; returning here leaves its controls
                    // untouched, while finally still clears working.
                    if (page.IsDisposed) { return; }
                    loaded = true;
                    results.Clear();
                    foreach (HealthRow row in rows)
                    {
                        // Moving the caret to the end makes SelectionColor apply to the text
                        // appended next.
                        results.SelectionStart = results.TextLength;
                        // Ready rows are green, Warning and Unknown rows amber, and other rows
                        // plain text; high contrast uses the system window text colour.
                        results.SelectionColor = Theme.HighContrast ? SystemColors.WindowText : row.State == HealthState.Ready ? Theme.Success : (row.State == HealthState.Warning || row.State == HealthState.Unknown ? Theme.Warning : Theme.Text);
                        results.AppendText(row.ToDisplay() + Environment.NewLine);
                    }
                    results.Select(0, 0);
                    // Unknown takes precedence over Warning, so a result with one of each reports
                    // partial availability.
                    status.Text = rows.Any(x => x.State == HealthState.Unknown) ? "Teilweise verfügbar. Nicht lesbare Werte sind gekennzeichnet." : rows.Any(x => x.State == HealthState.Warning) ? "Abgeschlossen mit Hinweisen. Es wurde nichts verändert." : "Abgeschlossen. Es wurde nichts verändert.";
                }
                catch (Exception)
                {
                    if (page.IsDisposed) { return; }
                    // Resetting loaded makes the next tab entry retry and keeps copy disabled.
                    loaded = false;
                    results.Clear();
                    status.Text = "Fehler: Diagnose konnte nicht abgeschlossen werden. Bitte erneut versuchen.";
                }
                finally
                {
                    // Copy is re-enabled only after a successful load.
                    working = false; if (!page.IsDisposed) { refreshButton.Enabled = true; copyButton.Enabled = loaded; }
                }
            };
            refreshButton.Click += async delegate
            {
                await load();
            };
            page.Enter += async delegate
            {
                // Entering the tab loads only until the first load succeeds; after that, only the
                // refresh button reloads.
                if (!loaded) { await load(); }
            };
            copyButton.Click += delegate
            {
                // Clipboard.SetText throws ExternalException when another process holds the
                // clipboard; that case is reported in the status line.
                try { if (results.TextLength > 0) { Clipboard.SetText(results.Text); } status.Text = "Ergebnis in die Zwischenablage kopiert."; }
                catch (System.Runtime.InteropServices.ExternalException) { status.Text = "Fehler: Die Zwischenablage ist belegt. Bitte erneut versuchen."; }
            };
            return page;
        }
    }
}
