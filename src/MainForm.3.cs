/*
 * Builds the main window for the repair catalog and wires up its three tabs. The repairs tab shows
 * the actions from Catalog.Build in an owner-drawn list whose indices match the actions list.
 * Selecting an action fills the rich-text pane and restyles the run button. The two buttons call
 * Go, which asks for confirmation, runs the action on a thread-pool task and sends log lines back
 * through BeginInvoke. The startup tab reads Autostart entries on demand and only displays them,
 * and the log tab re-reads the protocol file each time it is opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PriroTix
{
    /// <summary>
    /// Main window. Every handler runs on the UI thread except the body of the task started in Go,
    /// which reaches controls only through BeginInvoke.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Action catalog in list order. The list box index and the index into this list must stay
        /// equal, because Selected and Go map between them by position.
        /// </summary>
        private readonly List<FixAction> actions;
        private readonly Env env = Env.Current();
        private readonly ListBox list = new ListBox();
        private readonly RichTextBox info = new RichTextBox();
        private readonly RichTextBox log = new RichTextBox();
        private readonly Button btnDry = new Button();
        private readonly Button btnRun = new Button();
        private readonly Label lblDanger = new Label();
        private readonly TextBox protocol = new TextBox();
        private readonly ListView autostart = new ListView();
        private readonly TextBox autostartDetail = new TextBox();
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Entries behind the startup ListView, in the same order as its rows. The whole list is
        /// replaced on each reload, and an empty list makes the tab read the entries again on its
        /// next visit.
        /// </summary>
        private List<AutostartEntry> autostartEntries = new List<AutostartEntry>();

        /// <summary>
        /// Set while a run is in progress. Go refuses to start another run until the completion
        /// callback clears it.
        /// </summary>
        private bool busy;

        public MainForm()
        {
            // Built once with the current time; the list items and tooltips below are all derived
            // from this list.
            actions = Catalog.Build(env, DateTime.Now);
            Text = "DW FixIt-Kasten 1.1.1";
            Width = 1000;
            Height = 700;
            MinimumSize = new Size(820, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Theme.Body;
            KeyPreview = true;

            // The window icon is taken from the executable's associated icon; any failure leaves
            // the default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
            catch { }

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            // Owner-draws each tab header. The selected tab gets the raised surface, an accent
            // border and accent text; the others get the plain surface and border. Text is centred
            // and cut with an ellipsis.
            tabs.DrawItem += (s, e) =>
            {
                Rectangle r = e.Bounds;
                bool sel = e.Index == tabs.SelectedIndex;
                using (SolidBrush b = new SolidBrush(sel ? Theme.Surface2 : Theme.Surface)) e.Graphics.FillRectangle(b, r);
                using (Pen p = new Pen(sel ? Theme.Accent : Theme.Border)) e.Graphics.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Theme.Body, r,
                    sel ? Theme.Accent : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            TabPage tabFixes = new TabPage("Reparaturen");
            TabPage tabAuto = new TabPage("Autostart (nur Anzeige)");
            TabPage tabLog = new TabPage("Protokoll");
            tabs.TabPages.AddRange(new TabPage[] { tabFixes, tabAuto, tabLog });
            Controls.Add(tabs);

            // A hidden button registered as CancelButton, so pressing Esc anywhere closes the
            // window.
            Button esc = new Button { Visible = false };
            esc.Click += delegate { Close(); };
            CancelButton = esc;
            Controls.Add(esc);

            // The left panel keeps its width when the window is resized. The distance is applied
            // again in Shown, once the container has its final size.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 270 };
            tabFixes.Controls.Add(split);

            list.Dock = DockStyle.Fill;
            list.IntegralHeight = false;
            list.Font = new Font("Segoe UI", 10f);
            list.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            list.ItemHeight = 25;
            // Draws status marks. An item starting with "✓ " or "✗ " gets that glyph in the
            // success or danger colour in a 20-pixel column, and the rest is drawn 25 pixels in. A
            // remaining "⚠ " prefix colours the title as a warning, so for "✗ ⚠ Netzwerk" the
            // cross is red and "⚠ Netzwerk" uses the warning colour.
            list.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // An index of -1 means there is no item to draw.
                if (e.Index < 0) return;
                using (SolidBrush b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Surface2 : Theme.Surface))
                    e.Graphics.FillRectangle(b, e.Bounds);
                string text = list.Items[e.Index].ToString();
                bool ok = text.StartsWith("✓ "), failed = text.StartsWith("✗ ");
                if (ok || failed)
                {
                    TextRenderer.DrawText(e.Graphics, text.Substring(0, 1), list.Font,
                        new Rectangle(e.Bounds.Left + 4, e.Bounds.Top, 20, e.Bounds.Height), ok ? Theme.Success : Theme.Danger, TextFormatFlags.VerticalCenter);
                    text = text.Substring(2);
                }
                TextRenderer.DrawText(e.Graphics, text, list.Font,
                    new Rectangle(e.Bounds.Left + (ok || failed ? 25 : 4), e.Bounds.Top, e.Bounds.Width - 28, e.Bounds.Height),
                    text.StartsWith("⚠ ") ? Theme.Warning : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            // Adds one item per action in catalog order, prefixing risky actions with the warning
            // marker that DrawItem colours.
            foreach (FixAction a in actions) list.Items.Add((a.Risky ? "⚠ " : "") + a.Title);
            list.SelectedIndexChanged += delegate { ShowSelected(); };
            split.Panel1.Controls.Add(list);

            // Right side: description on top (55 %), a fixed 64-pixel button bar, and the run log
            // below (45 %).
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            split.Panel2.Controls.Add(right);

            info.Dock = DockStyle.Fill;
            info.ReadOnly = true;
            info.BackColor = Theme.Surface;
            info.BorderStyle = BorderStyle.FixedSingle;
            info.ForeColor = Theme.Text;
            right.Controls.Add(info, 0, 0);

            Panel actionBar = new Panel { Dock = DockStyle.Fill };
            FlowLayoutPanel buttonRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 6, 0, 0) };
            btnDry.Text = "Trockenlauf (nur anzeigen)";
            btnDry.AutoSize = true;
            btnDry.Padding = new Padding(8, 2, 8, 2);
            btnRun.Text = "Ausführen ...";
            btnRun.AutoSize = true;
            btnRun.Padding = new Padding(8, 2, 8, 2);
            btnRun.Font = new Font(Theme.Body, FontStyle.Bold);
            btnDry.Click += delegate { Go(true); };
            btnRun.Click += delegate { Go(false); };
            // Enter triggers the dry run, so the keyboard alone never starts a real execution.
            AcceptButton = btnDry;
            buttonRow.Controls.Add(btnDry);
            buttonRow.Controls.Add(btnRun);
            // Sits below the button row. StyleActionButtons shows it and rewrites its text for
            // risky actions.
            lblDanger.Dock = DockStyle.Bottom;
            lblDanger.Height = 22;
            lblDanger.Visible = false;
            lblDanger.ForeColor = Theme.Danger;
            lblDanger.Text = "⚠ Irreversibel: bitte die Meldung unter dem Button bestätigen.";
            actionBar.Controls.Add(buttonRow);
            actionBar.Controls.Add(lblDanger);
            right.Controls.Add(actionBar, 0, 1);

            log.Dock = DockStyle.Fill;
            log.ReadOnly = true;
            log.DetectUrls = false;
            log.WordWrap = true;
            log.ScrollBars = RichTextBoxScrollBars.Vertical;
            log.Font = Theme.Mono;
            log.BackColor = Theme.Surface2;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.ForeColor = Theme.Text;
            right.Controls.Add(log, 0, 2);

            SplitContainer autoSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            tabAuto.Controls.Add(autoSplit);
            autostart.Dock = DockStyle.Fill;
            autostart.View = View.Details;
            autostart.FullRowSelect = true;
            autostart.HideSelection = false;
            autostart.Columns.Add("Name", 200);
            autostart.Columns.Add("Einfluss auf den Start", 200);
            autostart.Columns.Add("Quelle", 260);
            autostart.Columns.Add("Programm", 400);
            // Shows details for the first selected row. The row index is used directly into
            // autostartEntries, which LoadAutostart fills in the same order as the rows.
            autostart.SelectedIndexChanged += delegate
            {
                if (autostart.SelectedIndices.Count == 0) { autostartDetail.Text = ""; return; }
                AutostartEntry e = autostartEntries[autostart.SelectedIndices[0]];
                autostartDetail.Text = e.Name + "\r\nQuelle: " + e.Location + "\r\nBefehl: " + e.Command + "\r\nEinfluss: " + e.Rating + "\r\n\r\n" + e.Explanation +
                    "\r\n\r\nNur Anzeige. Zum Deaktivieren: Task-Manager > Autostart (Rechtsklick > Deaktivieren).";
            };
            autoSplit.Panel1.Controls.Add(autostart);
            autostartDetail.Dock = DockStyle.Fill;
            autostartDetail.Multiline = true;
            autostartDetail.ReadOnly = true;
            autostartDetail.ScrollBars = ScrollBars.Vertical;
            autoSplit.Panel2.Controls.Add(autostartDetail);
            // Reloads the list on demand; otherwise the tab loads only when it is opened with no
            // entries.
            Button bref = new Button { Text = "Neu einlesen", Dock = DockStyle.Bottom, Height = 30 };
            bref.Click += delegate { LoadAutostart(); };
            tabAuto.Controls.Add(bref);

            protocol.Dock = DockStyle.Fill;
            protocol.Multiline = true;
            protocol.ReadOnly = true;
            protocol.ScrollBars = ScrollBars.Both;
            protocol.WordWrap = false;
            protocol.Font = Theme.Mono;
            tabLog.Controls.Add(protocol);
            Button bopen = new Button { Text = "Ordner des Protokolls öffnen", Dock = DockStyle.Bottom, Height = 30 };
            bopen.Click += delegate
            {
                // The folder is created first so Explorer can open it even before any run has
                // written the protocol. The path is quoted for spaces, and any failure is ignored.
                try { Directory.CreateDirectory(env.DataDir); System.Diagnostics.Process.Start("explorer.exe", "\"" + env.DataDir + "\""); }
                catch { }
            };
            tabLog.Controls.Add(bopen);
            // Startup entries load on the first visit. The protocol is re-read on every visit so
            // it includes runs made since.
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedTab == tabAuto && autostartEntries.Count == 0) LoadAutostart();
                if (tabs.SelectedTab == tabLog) LoadProtocol();
            };

            // Opens a fixed usage and safety summary in a message box.
            Button bhelp = new Button { Text = "Anleitung & Sicherheit", Dock = DockStyle.Bottom, Height = 28 };
            bhelp.Click += delegate
            {
                MessageBox.Show(
                    "DW FixIt-Kasten - Nutzung\n\n" +
                    "REPARATUREN\n" +
                    "- Links eine Reparatur wählen. Rechts stehen Erklärung, Auswirkung, Warnhinweis und die genauen Schritte.\n" +
                    "- 'Trockenlauf' zeigt die Schritte nur an und verändert nichts.\n" +
                    "- 'Ausführen' fragt ausdrücklich nach. Riskante Aktionen (Netzwerk zurücksetzen) fragen ein zweites Mal.\n" +
                    "- Aktionen mit Administratorrechten lösen die Windows-Abfrage aus. Das Programm selbst läuft ohne Administratorrechte.\n" +
                    "- Jede Ausführung wird im Reiter 'Protokoll' festgehalten.\n\n" +
                    "AUTOSTART\n" +
                    "- Zeigt Programme, die mit Windows starten (Registry, Startordner, Aufgabenplanung mit Anmelde- oder Startauslöser), mit einer allgemeinen Erklärung. Nur Anzeige: Es wird nichts geändert.\n" +
                    "  Zum Deaktivieren: Task-Manager > Autostart.\n\n" +
                    "GRENZEN\n" +
                    "- Kein Registry-Optimierer, keine Diagnose. Eine Reparatur hilft nur, wenn die Ursache zutrifft.\n" +
                    "- Netzwerk zurücksetzen: tiefer Eingriff, Neustart nötig, vorher Wiederherstellungspunkt anlegen.\n" +
                    "- Druckerwarteschlange leeren: wartende Druckaufträge werden endgültig gelöscht.\n\n" +
                    "DATENSCHUTZ\n" +
                    "- Keine Netzwerkverbindung, keine Telemetrie. Das Protokoll bleibt lokal.\n\n" +
                    "Lizenz: MIT. Keine Gewährleistung.\n" +
                    "Kontakt: https://anbieter.example/",
                    "Anleitung & Sicherheit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            tabFixes.Controls.Add(bhelp);

            tips.SetToolTip(btnDry, "Trockenlauf: zeigt die geplanten Schritte, ohne etwas zu ändern. Eingabetaste.");
            tips.SetToolTip(btnRun, "Führt die gewählte Reparatur nach Bestätigung aus. Nicht per Eingabetaste auslösbar.");
            tips.SetToolTip(bhelp, "Nutzung, Bestätigungen und was die einzelnen Reparaturen tun.");

            // Selecting the first action raises SelectedIndexChanged, which fills the description.
            // This assumes the catalog holds at least one action.
            list.SelectedIndex = 0;
            // The theme is applied to the whole control tree first; specific buttons are then
            // restyled so their own styles are the ones that remain.
            Theme.Apply(this);
            Theme.Outline(bref);
            Theme.Outline(bopen);
            Theme.Outline(bhelp);
            StyleActionButtons();
            // Log and description fonts and backgrounds are set again after Theme.Apply, so the
            // monospace log and the two surface colours end up as chosen here.
            log.Font = Theme.Mono;
            log.BackColor = Theme.Surface2;
            info.BackColor = Theme.Surface;
            // Once the form is shown, the splitter is set to 270 pixels again and the description
            // is rebuilt.
            Shown += delegate { split.SplitterDistance = 270; ShowSelected(); };
        }

        /// <summary>
        /// Maps the list selection to its action by position; returns null when nothing is
        /// selected.
        /// </summary>
        private FixAction Selected()
        {
            int i = list.SelectedIndex;
            if (i < 0) return null;
            return actions[i];
        }

        /// <summary>
        /// Rebuilds the description pane by appending formatted sections in order: title, purpose,
        /// effect, warning, admin need, an optional restart note, then the numbered steps. It also
        /// refreshes the list and run-button tooltips and the button styling, so the danger cues
        /// follow the selection.
        /// </summary>
        private void ShowSelected()
        {
            FixAction a = Selected();
            info.Clear();
            if (a == null) return;
            info.ForeColor = Theme.Text;
            Head(a.Title, 13f);
            Block("Wofür", a.Summary);
            Block("Was passiert", a.Effect);
            Block("Achtung", a.Warning);
            Block("Administratorrechte", a.NeedsAdmin ? "Ja, Windows fragt nur für diese Aktion nach." : "Nein.");
            if (a.NeedsRestart) Block("Neustart", "Danach ist ein Neustart nötig.");
            Head("Schritte (genau diese Befehle werden ausgeführt)", 10f);
            int i = 1;
            // Steps are numbered from 1, and optional steps get a "not critical" note; two steps
            // give the lines "  1. ..." and "  2. ...".
            foreach (Step s in a.Steps) Plain("  " + (i++) + ". " + s.Display + (s.Optional ? "  (nicht kritisch)" : "") + "\n");
            // Moves the caret to the start so the pane shows the top rather than the last appended
            // line.
            info.Select(0, 0);
            string hint = a.Summary + "\r\n\r\nAchtung: " + a.Warning;
            // Known action ids get a short one-line lead in the list tooltip before the summary
            // and warning; any other id gets only the summary and warning.
            if (a.Id == "dns-cache") hint = "DNS-Cache leeren (ipconfig /flushdns).\r\n\r\n" + hint;
            else if (a.Id == "netzwerk-zuruecksetzen") hint = "Winsock- und IP-Reset. Riskant, Neustart nötig.\r\n\r\n" + hint;
            else if (a.Id == "update-cache") hint = "Windows-Update-Cache erneuern (SoftwareDistribution umbenennen).\r\n\r\n" + hint;
            else if (a.Id == "druckerwarteschlange") hint = "Druckaufträge in der Warteschlange werden gelöscht.\r\n\r\n" + hint;
            else if (a.Id == "symbol-cache") hint = "Explorer-Symbole neu aufbauen; Taskleiste verschwindet kurz.\r\n\r\n" + hint;
            else if (a.Id == "audiodienst") hint = "Windows-Audio-Dienste neu starten; Ton setzt kurz aus.\r\n\r\n" + hint;
            tips.SetToolTip(list, hint);
            tips.SetToolTip(btnRun, "Ausführen: " + a.Title + "\r\nAchtung: " + a.Warning);
            StyleActionButtons();
        }

        /// <summary>
        /// Switches the run button between primary and danger styling by the selected action's
        /// Risky flag, and shows or hides the irreversibility label to match. The dry-run button is
        /// outlined in both cases.
        /// </summary>
        private void StyleActionButtons()
        {
            Theme.Outline(btnDry);
            FixAction a = Selected();
            if (a != null && a.Risky)
            {
                Theme.Dangerous(btnRun);
                btnRun.Text = "⚠ Ausführen ...";
                lblDanger.Visible = true;
                lblDanger.Text = "⚠ " + a.Title + " ist nicht rückgängig zu machen. Bestätigung folgt nach dem Klick.";
            }
            else
            {
                Theme.Primary(btnRun);
                btnRun.Text = "Ausführen ...";
                lblDanger.Visible = false;
            }
        }

        /// <summary>
        /// Head, Block and Plain set the selection colour and font before calling AppendText, so
        /// each appended piece carries its own formatting. This relies on the caret sitting at the
        /// end of the text after each append.
        /// </summary>
        private void Head(string t, float size)
        {
            info.SelectionColor = Theme.Accent;
            info.SelectionFont = new Font("Segoe UI", size, FontStyle.Bold);
            info.AppendText(t + "\n");
        }

        private void Block(string head, string text)
        {
            // Only the "Achtung" heading uses the warning colour; the value after the colon is
            // always muted regular text.
            info.SelectionColor = head == "Achtung" ? Theme.Warning : Theme.Text;
            info.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            info.AppendText(head + ": ");
            info.SelectionColor = Theme.Muted;
            info.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            info.AppendText(text + "\n");
        }

        private void Plain(string t)
        {
            info.SelectionColor = Theme.Text;
            info.SelectionFont = Theme.Mono;
            info.AppendText(t);
        }

        /// <summary>
        /// Appends one coloured line to the run log. If the first eight characters look like
        /// hh:mm:ss, they are drawn muted. The colour comes from the first rule that matches: error
        /// words, then OK or dry run, then warning words. For "12:05:09 Trockenlauf beendet" the
        /// time is muted and the rest is green.
        /// </summary>
        private void AddLog(string s)
        {
            Color c = Theme.Text;
            int ts = 0;
            // Only the length and the colons at positions 2 and 5 are checked to detect the
            // timestamp.
            if (s.Length >= 8 && s[2] == ':' && s[5] == ':') ts = 8;
            if (s.IndexOf("Fehler", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("FEHLER", StringComparison.Ordinal) >= 0) c = Theme.Danger;
            else if (s.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Trockenlauf", StringComparison.OrdinalIgnoreCase) >= 0) c = Theme.Success;
            else if (s.IndexOf("WARN", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Warnung", StringComparison.OrdinalIgnoreCase) >= 0) c = Theme.Warning;
            // Collapses the selection to the end so the colour and font apply only to the appended
            // text.
            log.SelectionStart = log.TextLength;
            log.SelectionLength = 0;
            log.SelectionFont = Theme.Mono;
            if (ts > 0)
            {
                log.SelectionColor = Theme.Muted;
                log.AppendText(s.Substring(0, ts));
                log.SelectionColor = c;
                log.AppendText(s.Substring(ts) + "\r\n");
            }
            else
            {
                log.SelectionColor = c;
                log.AppendText(s + "\r\n");
            }
            // Keeps the newest line in view.
            log.ScrollToCaret();
        }

        /// <summary>
        /// Runs or previews the selected action. A real run needs a Yes in the confirmation dialog,
        /// and a risky action needs a second Yes; both dialogs default to No. The work runs on a
        /// thread-pool task, and the log lines and the final UI reset return to the UI thread
        /// through BeginInvoke.
        /// </summary>
        private void Go(bool dry)
        {
            FixAction a = Selected();
            // Ignored while another run is in progress or when nothing is selected.
            if (a == null || busy) return;
            if (!dry)
            {
                DialogResult c1 = MessageBox.Show(
                    "Reparatur ausführen: " + a.Title + "\n\n" + a.Effect + "\n\nAchtung: " + a.Warning +
                    (a.NeedsAdmin ? "\n\nWindows fragt gleich nach Administratorrechten (nur für diese Aktion)." : "") +
                    "\n\nJetzt ausführen?", "Bestätigung", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (c1 != DialogResult.Yes) return;
                if (a.Risky)
                {
                    DialogResult c2 = MessageBox.Show(
                        "Zweite Bestätigung für eine riskante Aktion:\n\n" + a.Title + "\n\n" + a.Warning + "\n\n" +
                        "Haben Sie einen Wiederherstellungspunkt angelegt und offene Arbeit gespeichert?",
                        "Riskante Aktion", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (c2 != DialogResult.Yes) return;
                }
            }
            busy = true;
            btnDry.Enabled = btnRun.Enabled = list.Enabled = false;
            // The log shows only the current run.
            log.Clear();

            // Progress callback for code running off the UI thread; each line is queued to AddLog
            // on the UI thread.
            Action<string> add = delegate(string s) { BeginInvoke(new Action(delegate { AddLog(s); })); };
            System.Threading.Tasks.Task.Run(delegate
            {
                // Result used for the list mark: null leaves the item unchanged, true adds a check
                // and false a cross. Dry runs leave it null.
                bool? ok = null;
                try
                {
                    if (dry)
                    {
                        ExecResult r = Executor.Execute(a, new RealSystem(), true, add);
                        // Dry runs are written to the protocol file together with the lines the
                        // executor returned.
                        Protocol.Append(Protocol.FilePath(env), a.Id, true, true, r.Lines);
                    }
                    else
                    {
                        bool gestartet;
                        ExecResult r = App.Run(a, env, add, out gestartet);
                        // The item is marked only when gestartet is false; otherwise ok stays null
                        // and the list entry is left as it was.
                        if (!gestartet) ok = r.Success;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception marks the action as failed and writes the message to the log.
                    ok = false;
                    add("Fehler: " + ex.Message);
                }
                // Completion is sent back to the UI thread to clear busy and re-enable the
                // controls.
                BeginInvoke(new Action(delegate
                {
                    busy = false;
                    btnDry.Enabled = btnRun.Enabled = list.Enabled = true;
                    if (ok != null)
                    {
                        // Looks up the action's position and rewrites the item with the status
                        // mark in front of the risk marker, for example "✓ ⚠ Title". Invalidate
                        // makes the owner drawing repaint the new prefix.
                        int idx = actions.IndexOf(a);
                        if (idx >= 0)
                        {
                            list.Items[idx] = (ok.Value ? "✓ " : "✗ ") + (a.Risky ? "⚠ " : "") + a.Title;
                            list.Invalidate();
                        }
                    }
                }));
            });
        }

        /// <summary>
        /// Re-reads all startup entries and rebuilds the rows in the same order as
        /// autostartEntries; a null executable path shows as empty. The detail box is reset to a
        /// hint, or to a no-entries message when the list is empty.
        /// </summary>
        private void LoadAutostart()
        {
            autostart.Items.Clear();
            autostartEntries = Autostart.ReadAll();
            foreach (AutostartEntry e in autostartEntries)
                autostart.Items.Add(new ListViewItem(new string[] { e.Name, e.Rating, e.Location, e.ExePath ?? "" }));
            autostartDetail.Text = autostartEntries.Count == 0 ? "Keine Einträge in den Run-Schlüsseln und Startordnern gefunden." : "Eintrag wählen, um die Erklärung zu sehen.";
        }

        /// <summary>
        /// Loads the whole protocol file into the log tab. Line endings are first collapsed to LF
        /// and then expanded to CRLF, so bare or mixed endings still break lines in the multiline
        /// TextBox. An empty file shows its path instead, and the caret moves to the end so the
        /// newest entries are visible.
        /// </summary>
        private void LoadProtocol()
        {
            string raw = Protocol.ReadAll(Protocol.FilePath(env));
            protocol.Text = raw.Length == 0 ? "Noch keine Einträge. Datei: " + Protocol.FilePath(env) : raw.Replace("\r\n", "\n").Replace("\n", "\r\n");
            protocol.SelectionStart = protocol.TextLength;
            protocol.ScrollToCaret();
        }
    }
}
