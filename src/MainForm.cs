/*
 * Builds the main repair window: a catalog of actions in a list, with a description and run log
 * for the selected one, plus pages for autostart entries, the saved protocol and a system
 * overview. Each action has a ViewState at the same index in states, so list item i, actions[i]
 * and states[i] always describe the same action. Go runs a dry run or a confirmed repair on a
 * background task, streams progress lines into the log, then stores the final redacted lines and
 * sets the phase. The busy flag locks the controls and blocks closing during a run. Description
 * text, log lines and the protocol pass through Redact, which swaps profile paths for
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PriroTix
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Ready is the starting phase of every action. Unconfirmed marks a real run whose outcome
        /// is unclear, so Windows may already have been changed.
        /// </summary>
        private enum Phase { Ready, Running, Preview, Cancelled, Success, Warning, Error, Unconfirmed }
        /// <summary>
        /// Holds the last known outcome of one action. Lines keeps the redacted result lines of its
        /// latest run so ShowSelected can replay them, and Detail is the sentence shown under the
        /// status.
        /// </summary>
        private sealed class ViewState
        {
            public Phase Phase = Phase.Ready;
            public string Detail = "Wählen Sie bei Bedarf zuerst den Trockenlauf.";
            public readonly List<string> Lines = new List<string>();
        }
        // Color-only status is not perceivable. This small control gives the
        // current result one visible wording and a stable assistive-technology
        // name, while its color remains a secondary clue in normal mode.
        private sealed class StatusLabel : Label
        {
            /// <summary>
            /// Visible text and accessible name are always set to the same wording. The NameChange
            /// event is raised only once a window handle exists, so calls made before the form is
            /// shown just store the values.
            /// </summary>
            public void SetStatus(string text, Color color, string description)
            {
                Text = text;
                ForeColor = color;
                AccessibleName = text;
                AccessibleDescription = description;
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            }
        }
        /// <summary>
        /// TabControl that, when clipChrome is set, cuts its window region down to DisplayRectangle
        /// so the native tab strip and border are hidden and only the page area shows. The radio
        /// button bar takes over as the visible navigation.
        /// </summary>
        private sealed class PageHost : TabControl
        {
            private readonly bool clipChrome;

            public PageHost(bool clipChrome) { this.clipChrome = clipChrome; }

            /// <summary>
            /// Layout, handle creation, resizing and font changes can each move DisplayRectangle,
            /// so every one of them re-clips.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs args)
            {
                base.OnLayout(args);
                ClipChrome();
            }

            protected override void OnHandleCreated(EventArgs args)
            {
                base.OnHandleCreated(args);
                ClipChrome();
            }

            protected override void OnSizeChanged(EventArgs args)
            {
                base.OnSizeChanged(args);
                ClipChrome();
            }

            protected override void OnFontChanged(EventArgs args)
            {
                base.OnFontChanged(args);
                ClipChrome();
            }

            public void ClipChrome()
            {
                // A Region can only be applied to a created window. Rectangles of one pixel or
                // less appear during early layout and would hide almost the whole control, so they
                // are skipped until a real size is known.
                if (!clipChrome || !IsHandleCreated) return;
                Rectangle clientArea = DisplayRectangle;
                if (clientArea.Width <= 1 || clientArea.Height <= 1) return;
                // The previous region is disposed only after the new one is assigned, so repeated
                // re-clipping does not pile up unreleased region objects.
                Region old = Region;
                Region = new Region(clientArea);
                if (old != null) old.Dispose();
            }
        }

        /// <summary>
        /// Read once at startup; its LocalAppData, DataDir and SystemRoot values drive redaction,
        /// the protocol file and opening the log folder.
        /// </summary>
        private readonly Env env = Env.Current();
        private readonly List<FixAction> actions;
        /// <summary>
        /// Parallel to actions: states[i] always belongs to actions[i].
        /// </summary>
        private readonly ViewState[] states;
        private readonly ListBox list = new ListBox();
        private readonly RichTextBox info = new RichTextBox();
        private readonly RichTextBox log = new RichTextBox();
        private readonly Button btnDry = new ReadableButton();
        private readonly Button btnRun = new ReadableButton();
        private readonly Label lblDanger = new Label();
        private readonly Label statusDetail = new Label();
        private readonly StatusLabel status = new StatusLabel();
        private readonly TextBox protocol = new TextBox();
        private readonly ListView autostart = new ListView();
        private readonly TextBox autostartDetail = new TextBox();
        private readonly ToolTip tips = new ToolTip();
        private readonly List<RadioButton> navigation = new List<RadioButton>();
        /// <summary>
        /// Kept so ProcessCmdKey can switch pages with Ctrl+Tab when the native tab strip is
        /// hidden.
        /// </summary>
        private PageHost pageHost;
        private bool flatNavigation;
        /// <summary>
        /// True for the whole of Go. While set, a second run is refused, closing the window is
        /// cancelled and late progress lines are dropped.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Guards LoadAutostart against re-entry and stops the autostart selection handler from
        /// indexing into the entry list while it is being replaced.
        /// </summary>
        private bool loadingAutostart;
        private bool autostartLoaded;
        /// <summary>
        /// Set by SetState while it rewrites a list item, so the SelectedIndexChanged raised by
        /// that rewrite does not rebuild the whole detail view.
        /// </summary>
        private bool updatingList;
        /// <summary>
        /// Bumped at the start and end of each run. Example: a run starts with generation 1, and
        /// after the await it becomes 2, so progress posts from that run still queued on the UI
        /// thread are ignored and do not land under the final log.
        /// </summary>
        private int runGeneration;
        private List<AutostartEntry> autostartEntries = new List<AutostartEntry>();

        public MainForm()
        {
            actions = Catalog.Build(env, DateTime.Now);
            // Built from actions so both collections always have the same length.
            states = actions.Select(_ => new ViewState()).ToArray();
            Text = "DW FixIt-Kasten " + App.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(740, 620);
            ClientSize = new Size(1000, 710);
            StartPosition = FormStartPosition.CenterScreen;
            // Only an ArgumentException from icon extraction is caught; the window then keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            // Rows reserve space for headings and hints so the layout does
            // not clip at high text scaling.
            var root = Table(1, 3);
            root.Padding = new Padding(20, 12, 20, 8);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var headerRow = Table(1, 2);
            headerRow.AutoSize = true;
            headerRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            headerRow.Margin = new Padding(0, 0, 0, 8);
            var title = LabelOf("DW FixIt-Kasten", Theme.Heading);
            headerRow.Controls.Add(title, 0, 0);
            headerRow.Controls.Add(LabelOf("Reparaturen, Autostart und Systemdiagnose. Alles lokal.", Theme.Subhead), 0, 1);
            root.Controls.Add(headerRow, 0, 0);

            // The flat radio-button navigation is used only outside high contrast mode. In high
            // contrast the native tabs stay visible and take keyboard focus themselves.
            flatNavigation = !Theme.HighContrast;
            // With flat navigation the tab control is not a tab stop, so Tab moves between the
            // radio buttons and page content instead of to the invisible tab strip.
            var tabs = new PageHost(flatNavigation)
            {
                Dock = DockStyle.Fill,
                AccessibleName = "Bereiche des FixIt-Kastens",
                TabStop = !flatNavigation,
                TabIndex = flatNavigation ? 1 : 0,
            };
            pageHost = tabs;
            var tabFix = new TabPage("Reparaturen");
            var tabAuto = new TabPage("Autostart");
            var tabLog = new TabPage("Protokoll");
            tabs.TabPages.AddRange(new[] { tabFix, tabAuto, tabLog, SystemOverview.CreatePage(env) });

            if (flatNavigation)
            {
                // TabPage.Text drives the button labels. Width 1 keeps
                // native TabControl selection/focus/keyboard behavior without
                // showing the pressed tab face.
                tabs.Appearance = TabAppearance.FlatButtons;
                tabs.SizeMode = TabSizeMode.Fixed;
                tabs.ItemSize = new Size(1, 1);
                tabs.Padding = Point.Empty;

                var topNavigation = Table(1, 2);
                topNavigation.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                topNavigation.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                var bar = Flow(0);
                bar.Margin = new Padding(0, 0, 0, 7);
                bar.AccessibleRole = AccessibleRole.Grouping;
                bar.AccessibleName = "Bereich auswählen";

                // One radio button per page, including the system overview page. section is a
                // per-iteration copy, so each handler keeps its own page index instead of the
                // loop's final value.
                for (int i = 0; i < tabs.TabPages.Count; i++)
                {
                    int section = i;
                    var item = new RadioButton
                    {
                        Appearance = Appearance.Button,
                        AutoSize = true,
                        Text = tabs.TabPages[i].Text,
                        FlatStyle = FlatStyle.Flat,
                        MinimumSize = new Size(104, 35),
                        TabIndex = i,
                        Margin = new Padding(0, 0, 7, 0),
                        Padding = new Padding(12, 3, 12, 3),
                        TextAlign = ContentAlignment.MiddleCenter,
                        UseVisualStyleBackColor = false,
                    };
                    item.AccessibleName = item.Text;
                    item.CheckedChanged += (sender, args) =>
                    {
                        // Radio to tab direction of a two-way sync. The index check, together with
                        // the Checked check in the SelectedIndexChanged handler below, stops the
                        // two from retriggering each other.
                        if (item.Checked && tabs.SelectedIndex != section) tabs.SelectedIndex = section;
                        DrawNavigation(item);
                    };
                    item.GotFocus += (sender, args) => DrawNavigation(item);
                    item.LostFocus += (sender, args) => DrawNavigation(item);
                    navigation.Add(item);
                    bar.Controls.Add(item);
                }
                // Matches the initially selected first page. Its CheckedChanged finds the tab
                // index already 0 and only repaints.
                navigation[0].Checked = true;
                tabs.SelectedIndexChanged += (sender, args) =>
                {
                    // SelectedIndex is -1 when no page is selected; otherwise it is a valid index
                    // into navigation, which has exactly one button per page.
                    if (tabs.SelectedIndex >= 0 && !navigation[tabs.SelectedIndex].Checked)
                        navigation[tabs.SelectedIndex].Checked = true;
                };
                topNavigation.Controls.Add(bar, 0, 0);
                topNavigation.Controls.Add(tabs, 0, 1);
                root.Controls.Add(topNavigation, 0, 1);
            }
            else
            {
                root.Controls.Add(tabs, 0, 1);
            }
            var footer = LabelOf("Version " + App.Version + " · RaldaZo-Ware · Erika Mustermann", Theme.KpiLabel);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            // Refuses to close while a run is active, because the run's result and state updates
            // would otherwise target a closing form.
            FormClosing += (s, e) =>
            {
                if (!busy) return;
                e.Cancel = true;
                MessageBox.Show(this,
                    "Ein Vorgang läuft noch. Bitte schließen Sie das Fenster erst nach dem Abschluss.",
                    "DW FixIt-Kasten", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Enter starts the harmless dry run, never the repair. The tab handler further down
            // clears this on other pages.
            AcceptButton = btnDry;

            // ---- Repairs -------------------------------------------------
            var fixLayout = Table(2, 1);
            fixLayout.Padding = new Padding(12, 8, 12, 10);
            // Keep both columns visible at 1366 px. The narrower catalog lets
            // descriptions, protocol and action buttons fit without clipping.
            fixLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39));
            fixLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 61));
            tabFix.Controls.Add(fixLayout);

            var left = Table(1, 3);
            left.Margin = new Padding(0, 0, 16, 0);
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Controls.Add(LabelOf("Aktionen", Theme.Section), 0, 0);

            list.Dock = DockStyle.Fill;
            list.IntegralHeight = false;
            list.Font = Theme.Body;
            list.AccessibleName = "Verfügbare Reparaturen";
            list.AccessibleDescription = "Jeder Eintrag nennt den letzten Status und markiert riskante Aktionen separat.";
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.BorderStyle = BorderStyle.None;
            list.DrawItem += DrawAction;
            // Ignores selection events raised by SetState's own item rewrite.
            list.SelectedIndexChanged += (s, e) => { if (!updatingList) ShowSelected(); };
            // Each item stores the combined label string; the visible row is painted separately by
            // DrawAction.
            for (int i = 0; i < actions.Count; i++) list.Items.Add(ActionLabel(i));
            left.Controls.Add(list, 0, 1);

            var help = new ReadableButton { Text = "&Hilfe und Sicherheit", TabIndex = 1 };
            help.Click += (s, e) => MessageBox.Show(this, Texts.Usage,
                "Hilfe und Sicherheit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            left.Controls.Add(help, 0, 2);
            fixLayout.Controls.Add(left, 0, 0);

            var right = Table(1, 6);
            right.TabIndex = 1;
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The two percent rows split the remaining height 54 to 46 between the description and
            // the run log.
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 54));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 46));

            status.AutoSize = true;
            status.Font = Theme.KpiValue;
            status.Margin = new Padding(3, 0, 3, 2);
            status.AccessibleRole = AccessibleRole.StaticText;
            right.Controls.Add(status, 0, 0);
            statusDetail.AutoSize = true;
            statusDetail.Font = Theme.Subhead;
            statusDetail.Margin = new Padding(3, 0, 3, 8);
            right.Controls.Add(statusDetail, 0, 1);
            AttachText(info, "Beschreibung und geplante Reparaturschritte", 0);

            var infoPanel = Table(1, 2);
            infoPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            infoPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            infoPanel.Controls.Add(LabelOf("Beschreibung und geplante Schritte", Theme.Section), 0, 0);
            infoPanel.Controls.Add(TextSurface(info), 0, 1);
            right.Controls.Add(infoPanel, 0, 4);

            var buttons = Flow(1);
            btnDry.TabIndex = 0;
            btnDry.Text = "&Trockenlauf";
            btnDry.AccessibleDescription = "Zeigt die Schritte an, ohne Windows zu ändern.";
            btnRun.TabIndex = 1;
            btnRun.Text = "&Reparatur starten …";
            btnRun.AccessibleDescription = "Öffnet eine Bestätigung, bevor Windows geändert wird.";
            btnDry.Click += (s, e) => Go(true);
            btnRun.Click += (s, e) => Go(false);
            buttons.Controls.Add(btnDry);
            buttons.Controls.Add(btnRun);
            right.Controls.Add(buttons, 0, 2);

            lblDanger.AutoSize = true;
            lblDanger.Margin = new Padding(3, 0, 3, 8);
            right.Controls.Add(lblDanger, 0, 3);
            var logPanel = Table(1, 2);
            logPanel.TabIndex = 2;
            logPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            logPanel.Controls.Add(LabelOf("Ablauf der gewählten Aktion", Theme.Section), 0, 0);
            AttachText(log, "Ablaufprotokoll der gewählten Aktion", 1);
            logPanel.Controls.Add(TextSurface(log), 0, 1);
            right.Controls.Add(logPanel, 0, 5);
            // Auto-sized labels only wrap when MaximumSize limits their width; height 0 leaves
            // height unlimited. Example: a client width of 500 gives a wrap width of 488. Math.Max
            // keeps it positive when the panel collapses, and the sizes are assigned only when
            // they differ, to avoid needless relayouts.
            right.SizeChanged += (s, e) =>
            {
                int wrapWidth = Math.Max(1, right.ClientSize.Width - 12);
                Size wrapBox = new Size(wrapWidth, 0);
                if (statusDetail.MaximumSize != wrapBox) statusDetail.MaximumSize = wrapBox;
                if (lblDanger.MaximumSize != wrapBox) lblDanger.MaximumSize = wrapBox;
            };
            fixLayout.Controls.Add(right, 1, 0);
            var autostartLayout = Table(1, 3);
            autostartLayout.Padding = new Padding(8);
            autostartLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            autostartLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 66));
            autostartLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            var reload = new ReadableButton { Text = "&Autostart neu einlesen", TabIndex = 0 };
            autostartLayout.Controls.Add(reload, 0, 0);
            autostart.Dock = DockStyle.Fill;
            autostart.TabIndex = 1;
            autostart.AccessibleName = "Autostart-Einträge, nur Anzeige";
            autostart.View = View.Details;
            autostart.FullRowSelect = true;
            autostart.HideSelection = false;
            autostart.Columns.Add("Name", 205);
            autostart.Columns.Add("Einfluss auf den Start", 180);
            autostart.Columns.Add("Quelle", 200);
            autostart.Columns.Add("Programm", 300);
            autostart.SelectedIndexChanged += (s, e) =>
            {
                // During a reload the ListView items and autostartEntries are replaced, so
                // selection events in that window are ignored.
                if (loadingAutostart) return;
                if (autostart.SelectedIndices.Count == 0) { autostartDetail.Clear(); return; }
                // ListView rows and autostartEntries are filled from the same list in the same
                // order, so the selected row index is also the entry index.
                var entry = autostartEntries[autostart.SelectedIndices[0]];
                autostartDetail.Text =
                    entry.Name + "\r\n" +
                    "Quelle: " + entry.Location + "\r\n" +
                    "Befehl: " + entry.Command + "\r\n" +
                    "Einfluss: " + entry.Rating + "\r\n\r\n" +
                    entry.Explanation +
                    "\r\n\r\nNur Anzeige. Zum Deaktivieren: Task-Manager > Autostart.";
            };
            autostartLayout.Controls.Add(autostart, 0, 1);
            autostartDetail.Dock = DockStyle.Fill;
            autostartDetail.Multiline = true;
            autostartDetail.ScrollBars = ScrollBars.Vertical;
            autostartDetail.AccessibleName = "Details zum gewählten Autostart-Eintrag";
            autostartDetail.TabIndex = 2;
            autostartLayout.Controls.Add(TextSurface(autostartDetail), 0, 2);
            tabAuto.Controls.Add(autostartLayout);
            // The button is passed in so LoadAutostart can disable it while reading.
            reload.Click += (s, e) => LoadAutostart(reload);

            var logLayout = Table(1, 2);
            logLayout.Padding = new Padding(8);
            logLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var logButtons = Flow(0);
            var open = new ReadableButton { Text = "Protokoll&ordner öffnen" };
            var refresh = new ReadableButton { Text = "Protokoll &aktualisieren" };
            open.Click += (s, e) => OpenLogFolder();
            refresh.Click += (s, e) => LoadProtocol();
            logButtons.Controls.Add(refresh);
            logButtons.Controls.Add(open);
            logLayout.Controls.Add(logButtons, 0, 0);
            protocol.Dock = DockStyle.Fill;
            protocol.Multiline = true;
            protocol.ScrollBars = ScrollBars.Vertical;
            protocol.WordWrap = true;
            protocol.AccessibleName = "Gespeichertes Protokoll";
            protocol.TabIndex = 1;
            logLayout.Controls.Add(TextSurface(protocol), 0, 1);
            tabLog.Controls.Add(logLayout);
            // Runs in addition to the navigation sync handler. Autostart is read automatically
            // only on the first visit, while the protocol file is re-read on every visit to its
            // page.
            tabs.SelectedIndexChanged += (s, e) =>
            {
                AcceptButton = ReferenceEquals(tabs.SelectedTab, tabFix) ? btnDry : null;
                if (ReferenceEquals(tabs.SelectedTab, tabAuto) && !autostartLoaded) LoadAutostart(reload);
                if (ReferenceEquals(tabs.SelectedTab, tabLog)) LoadProtocol();
            };

            // Individual colors and fonts below are assigned after Theme.Apply(this), so where
            // both touch the same property these values are the ones left in place.
            Theme.Apply(this);
            if (!Theme.HighContrast)
            {
                root.BackColor = headerRow.BackColor = Theme.Bg;
                foreach (RadioButton item in navigation) DrawNavigation(item);
                list.BorderStyle = BorderStyle.None;
                list.BackColor = Theme.Surface;
            }
            BrandHeading.Apply(title);
            Theme.Primary(btnDry);
            ActionIcons.Attach(btnDry, ActionGlyph.Preview);
            ActionIcons.Attach(btnRun, ActionGlyph.Repair);
            ActionIcons.Attach(help, ActionGlyph.Help);
            Theme.Outline(btnRun);
            Theme.Outline(reload); Theme.Outline(open); Theme.Outline(refresh); Theme.Outline(help);
            Theme.DarkReadonly(protocol);
            Theme.DarkReadonly(autostartDetail);
            lblDanger.ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Warning;
            footer.ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Muted;
            // Controls[1] is the subtitle label, the second control added to the header row.
            headerRow.Controls[1].ForeColor = Theme.HighContrast ? SystemColors.WindowText : Theme.Muted;
            info.Font = Theme.Body;
            log.Font = Theme.Mono;
            // Room for two title lines plus a status line. Example: a font height of 17 gives 3 ×
            // 17 + 10 = 61, above the minimum of 50. The FontChanged handler recomputes it so text
            // scaling keeps fitting.
            list.ItemHeight = Math.Max(50, list.Font.Height * 3 + 10);
            list.FontChanged += (s, e) => list.ItemHeight = Math.Max(50, list.Font.Height * 3 + 10);
            tips.SetToolTip(btnDry, btnDry.AccessibleDescription);
            tips.SetToolTip(btnRun, btnRun.AccessibleDescription);
            // On first display the final size is known, so the tabs are clipped again. Selecting
            // the first action fires ShowSelected to fill the right-hand side.
            Shown += (s, e) =>
            {
                tabs.ClipChrome();
                if (actions.Count > 0) list.SelectedIndex = 0;
                list.Focus();
            };
        }

        /// <summary>
        /// Shows checked state through background and text color and keyboard focus through a
        /// thicker ring-colored border. Checked, hover and pressed backgrounds are all set to one
        /// surface color so clicking does not flash a different face.
        /// </summary>
        private static void DrawNavigation(RadioButton button)
        {
            button.BackColor = button.Checked ? Theme.Surface3 : Theme.Surface;
            button.ForeColor = button.Checked ? Theme.Text : Theme.Muted;
            button.FlatAppearance.BorderSize = button.Focused ? 2 : 1;
            button.FlatAppearance.BorderColor = button.Focused ? Theme.FocusRing : button.Checked ? Theme.Accent : Theme.BorderStrong;
            button.FlatAppearance.CheckedBackColor = Theme.Surface3;
            button.FlatAppearance.MouseOverBackColor = Theme.Surface3;
            button.FlatAppearance.MouseDownBackColor = Theme.Surface3;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the window from anywhere in it. FormClosing still refuses while busy.
            if (keyData == Keys.Escape) { Close(); return true; }
            if (flatNavigation && pageHost != null && pageHost.TabPages.Count > 0)
            {
                // Ctrl+Tab and Ctrl+Shift+Tab are handled here so they work from any focused
                // control and move focus to the matching radio button. Example with four pages on
                // index 0 and Shift held: (0 + 4 − 1) % 4 = 3, the last page.
                if (keyData == (Keys.Tab | Keys.Control) || keyData == (Keys.Tab | Keys.Shift | Keys.Control))
                {
                    int count = pageHost.TabPages.Count;
                    int step = (keyData & Keys.Shift) == Keys.Shift ? -1 : 1;
                    pageHost.SelectedIndex = (pageHost.SelectedIndex + count + step) % count;
                    if (pageHost.SelectedIndex >= 0)
                        navigation[pageHost.SelectedIndex].Focus();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Wraps a text control in a padded panel that carries the same accessible name. Outside
        /// high contrast it paints a focus ring in the padding whenever the inner control has
        /// focus, and the inner focus events invalidate the panel so the ring appears and
        /// disappears.
        /// </summary>
        private static Panel TextSurface(Control text)
        {
            var surface = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5),
                Margin = new Padding(3, 0, 3, 6),
                TabStop = false,
                AccessibleRole = AccessibleRole.Grouping,
                AccessibleName = text.AccessibleName,
            };
            surface.Controls.Add(text);
            if (!Theme.HighContrast)
            {
                // The wrapper draws a visible focus ring without overlapping
                // text glyphs.
                surface.Paint += (sender, args) =>
                {
                    // ContainsFocus covers focus on the inner control. Very small panels are
                    // skipped so the rectangle never gets a negative size.
                    if (!surface.ContainsFocus || surface.Width < 4 || surface.Height < 4) return;
                    using (var pen = new Pen(Theme.FocusRing, 2f))
                        args.Graphics.DrawRectangle(pen, 1, 1, surface.Width - 2, surface.Height - 2);
                };
                text.GotFocus += (sender, args) => surface.Invalidate();
                text.LostFocus += (sender, args) => surface.Invalidate();
            }
            return surface;
        }

        private static TableLayoutPanel Table(int columns, int rows) =>
            new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty };

        /// <summary>
        /// Auto-sizing panel that wraps its buttons onto another row when the area gets narrow.
        /// </summary>
        private static FlowLayoutPanel Flow(int tabIndex) =>
            new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 3, 0, 3),
                TabIndex = tabIndex,
            };

        private static Label LabelOf(string text, Font font) =>
            new Label { Text = text, AutoSize = true, Font = font, Margin = new Padding(3, 3, 3, 6) };

        /// <summary>
        /// Prepares a read-only, wrapping, vertically scrolling text box with URL detection off, so
        /// paths and commands in the text are not turned into links.
        /// </summary>
        private static void AttachText(RichTextBox text, string name, int tabIndex)
        {
            text.Dock = DockStyle.Fill;
            text.ReadOnly = true;
            text.DetectUrls = false;
            text.WordWrap = true;
            text.ScrollBars = RichTextBoxScrollBars.Vertical;
            text.BorderStyle = BorderStyle.FixedSingle;
            text.AccessibleName = name;
            text.TabIndex = tabIndex;
        }

        /// <summary>
        /// Any phase without its own case, here Ready, maps to the default wording.
        /// </summary>
        private static string PhaseLabel(Phase phase)
        {
            switch (phase)
            {
                case Phase.Running: return "Läuft";
                case Phase.Preview: return "Trockenlauf fertig";
                case Phase.Cancelled: return "Abgebrochen";
                case Phase.Success: return "Erfolgreich";
                case Phase.Warning: return "Mit Hinweisen";
                case Phase.Error: return "Fehlgeschlagen";
                case Phase.Unconfirmed: return "Ausgang unbestätigt";
                default: return "Bereit";
            }
        }

        /// <summary>
        /// In high contrast every phase uses the system text color, so the wording alone carries
        /// the state. Ready and Cancelled fall through to the muted color.
        /// </summary>
        private static Color PhaseColor(Phase phase)
        {
            if (Theme.HighContrast) return SystemColors.WindowText;
            if (phase == Phase.Error) return Theme.Danger;
            if (phase == Phase.Warning || phase == Phase.Unconfirmed) return Theme.Warning;
            if (phase == Phase.Success) return Theme.Success;
            if (phase == Phase.Running || phase == Phase.Preview) return Theme.Info;
            return Theme.Muted;
        }

        /// <summary>
        /// Combines title, phase wording and risk marker into the string stored for each list item.
        /// </summary>
        private string ActionLabel(int i) =>
            actions[i].Title + " – " + PhaseLabel(states[i].Phase) + (actions[i].Risky ? " – Riskante Aktion" : "");

        // Clear-state label + color, never color alone. Two lines avoid the
        // status wording being clipped when German titles/text scaling wrap.
        private void DrawAction(object sender, DrawItemEventArgs e)
        {
            // The index is -1 when the list is empty or being redrawn without items.
            if (e.Index < 0 || e.Index >= actions.Count) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool highContrast = Theme.HighContrast;
            Color background = highContrast
                ? selected ? SystemColors.Highlight : SystemColors.Window
                : selected ? Theme.Surface3 : Theme.Surface;
            Color primaryText = highContrast
                ? selected ? SystemColors.HighlightText : SystemColors.WindowText
                : Theme.Text;
            Color status = highContrast ? primaryText : PhaseColor(states[e.Index].Phase);
            using (var fill = new SolidBrush(background))
                e.Graphics.FillRectangle(fill, e.Bounds);
            // The title gets two lines and the status gets the rest. Example: a font height of 17
            // and an item height of 61 give a title area of 37 and a status area of 61 − 37 − 2 =
            // 22.
            int titleHeight = list.Font.Height * 2 + 3;
            var titleBounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 1, Math.Max(1, e.Bounds.Width - 16), titleHeight);
            var statusBounds = new Rectangle(titleBounds.X, e.Bounds.Y + titleHeight + 1, titleBounds.Width, Math.Max(1, e.Bounds.Height - titleHeight - 2));
            TextRenderer.DrawText(e.Graphics, actions[e.Index].Title, list.Font, titleBounds,
                primaryText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            TextRenderer.DrawText(e.Graphics, PhaseLabel(states[e.Index].Phase) + (actions[e.Index].Risky ? " · Riskant" : ""),
                list.Font, statusBounds, status, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // High contrast uses the system focus rectangle. Normal mode draws its own ring, only
            // on the selected row and only while the list has focus.
            if (highContrast) e.DrawFocusRectangle();
            else if (selected && list.Focused)
            {
                var focus = Rectangle.Inflate(e.Bounds, -1, -1);
                using (var pen = new Pen(Theme.FocusRing)) e.Graphics.DrawRectangle(pen, focus);
            }
        }

        /// <summary>
        /// Rebuilds the whole right-hand side from actions[i] and states[i]: description blocks,
        /// planned steps, status, risk note, tooltip and the stored run log. It runs on selection
        /// change, including the first selection made in Shown.
        /// </summary>
        private void ShowSelected()
        {
            int i = list.SelectedIndex;
            if (i < 0 || i >= actions.Count) return;
            var action = actions[i];
            var view = states[i];
            info.Clear();
            WriteInfo(action.Title + "\n", Theme.Section, Theme.HighContrast ? SystemColors.WindowText : Theme.Text);
            WriteBlock("Wofür", action.Summary);
            WriteBlock("Was passiert", action.Effect);
            WriteBlock("Achtung", action.Warning);
            WriteBlock("Administratorrechte", action.NeedsAdmin ? "Windows fragt nur für diese Aktion nach." : "Nicht erforderlich.");
            if (action.NeedsRestart) WriteBlock("Neustart", "Nach erfolgreicher Ausführung erforderlich.");
            WriteInfo("\nGeplante Schritte\n", Theme.Section, Theme.HighContrast ? SystemColors.WindowText : Theme.Text);
            for (int n = 0; n < action.Steps.Count; n++)
                WriteInfo((n + 1) + ". " + action.Steps[n].Display + (action.Steps[n].Optional ? " (nicht kritisch)" : "") + "\n",
                    Theme.Mono, Theme.HighContrast ? SystemColors.WindowText : Theme.Text);
            // Moves the caret back to the start so the description is shown from its top rather
            // than scrolled to the last appended step.
            info.Select(0, 0);
            info.ScrollToCaret();
            status.SetStatus("Status: " + PhaseLabel(view.Phase), PhaseColor(view.Phase), view.Detail);
            statusDetail.Text = view.Detail;
            lblDanger.Visible = action.Risky;
            lblDanger.Text = "Riskante Aktion: Zwei Bestätigungen sind erforderlich.";
            tips.SetToolTip(list, action.Title + "\r\n" + action.Summary);
            log.Clear();
            // The stored lines were already redacted when the run finished, so they are replayed
            // as they are, and AppendLine colors them again.
            if (view.Lines.Count == 0) AppendLine("Noch kein Ablauf für diese Aktion.");
            else foreach (var line in view.Lines) AppendLine(line);
        }

        private void WriteBlock(string title, string body)
        {
            bool highContrast = Theme.HighContrast;
            // Only the block titled Achtung gets the warning color in normal mode.
            WriteInfo(title + ": ", Theme.Section, highContrast ? SystemColors.WindowText : title == "Achtung" ? Theme.Warning : Theme.Text);
            WriteInfo(body + "\n", Theme.Body, highContrast ? SystemColors.WindowText : Theme.Muted);
        }

        /// <summary>
        /// Moving the selection to the end first makes the color and font apply to the appended
        /// text only. Every appended value is redacted.
        /// </summary>
        private void WriteInfo(string value, Font font, Color color)
        {
            info.SelectionStart = info.TextLength;
            info.SelectionColor = color;
            info.SelectionFont = font;
            info.AppendText(Redact(value));
        }

        /// <summary>
        /// Stores the new phase and detail, then rewrites list item i so its label matches. The
        /// selected index is saved and reapplied under updatingList, so the rewrite neither loses
        /// the selection nor triggers ShowSelected. The status labels change only when i is the
        /// selected action.
        /// </summary>
        private void SetState(int i, Phase phase, string detail)
        {
            states[i].Phase = phase;
            states[i].Detail = detail;
            updatingList = true;
            try
            {
                int selected = list.SelectedIndex;
                list.Items[i] = ActionLabel(i);
                if (selected >= 0) list.SelectedIndex = selected;
            }
            finally { updatingList = false; }
            list.Invalidate();
            if (list.SelectedIndex == i)
            {
                status.SetStatus("Status: " + PhaseLabel(phase), PhaseColor(phase), detail);
                statusDetail.Text = detail;
            }
        }

        private static bool Prefix(string line, string tag) =>
            line.StartsWith(tag, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null counts as empty. Leading whitespace is ignored and the prefixes match
        /// case-insensitively.
        /// </summary>
        private static bool IsWarning(string line)
        {
            string value = (line ?? "").TrimStart();
            return Prefix(value, "WARN:") || Prefix(value, "WARNUNG:") ||
                Prefix(value, "WARNUNG (NICHT KRITISCH):") || Prefix(value, "HINWEIS:") ||
                Prefix(value, "HINWEIS (NICHT KRITISCH):");
        }

        /// <summary>
        /// Picks a color from the trimmed line, checking errors first, then warnings and
        /// unconfirmed markers, then an exact OK line, then dry run markers. Example: "  fehler: x"
        /// trims to a case-insensitive match for FEHLER: and is drawn in the danger color. The
        /// untrimmed line is what gets appended.
        /// </summary>
        private void AppendLine(string line)
        {
            string value = line.Trim();
            Color color = Theme.HighContrast ? SystemColors.WindowText :
                (Prefix(value, "FEHLER:") || Prefix(value, "ERGEBNIS: FEHLER")) ? Theme.Danger :
                (IsWarning(value) || Prefix(value, "UNBESTÄTIGT:")) ? Theme.Warning :
                (value.Equals("OK", StringComparison.OrdinalIgnoreCase) || value.Equals("ERGEBNIS: OK", StringComparison.OrdinalIgnoreCase)) ? Theme.Success :
                (Prefix(value, "TROCKENLAUF:") || Prefix(value, "TROCKENLAUF BEENDET")) ? Theme.Info : Theme.Text;
            log.SelectionStart = log.TextLength;
            log.SelectionLength = 0;
            // The console protocol uses aligned columns, so the log keeps
            // the monospace font for every appended row.
            log.SelectionFont = Theme.Mono;
            log.SelectionColor = color;
            log.AppendText(line + Environment.NewLine);
            // Scrolls only when the log has a window and is visible. A COMException from scrolling
            // is swallowed so logging continues.
            if (log.IsHandleCreated && log.Visible)
            {
                try { log.ScrollToCaret(); } catch (COMException) { }
            }
        }

        /// <summary>
        /// LocalAppData is replaced before the profile path. Where it lies inside the profile,
        /// replacing the profile first would turn it into %USERPROFILE% followed by the rest of the
        /// path, and the LocalAppData placeholder would never match.
        /// </summary>
        private string Redact(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            value = RedactPath(value, env.LocalAppData, "%LOCALAPPDATA%");
            return RedactPath(value, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%");
        }

        /// <summary>
        /// Case-insensitive search and replace of one path. An empty path would match at every
        /// position, so it returns the value unchanged. Example with path C:\Users\ab: in
        /// C:\Users\abc\x the match is followed by c and is skipped, while C:\Users\ab\x becomes
        /// %USERPROFILE%\x.
        /// </summary>
        private static string RedactPath(string value, string path, string replacement)
        {
            if (string.IsNullOrEmpty(path)) return value;
            int start = 0;
            int match;
            while ((match = value.IndexOf(path, start, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int after = match + path.Length;
                // Do not rewrite a longer username that merely starts with
                // this profile/AppData path to a different local account.
                if (after < value.Length && (char.IsLetterOrDigit(value[after]) || value[after] == '_' || value[after] == '-'))
                {
                    start = after;
                    continue;
                }
                value = value.Substring(0, match) + replacement + value.Substring(after);
                // Searching resumes after the inserted placeholder, so the replacement text itself
                // is never searched again.
                start = match + replacement.Length;
            }
            return value;
        }

        /// <summary>
        /// Handles both buttons. Real runs must pass Confirm before any state changes, while dry
        /// runs never ask. The action then runs on a worker thread while the UI is locked, and the
        /// outcome is mapped to a phase. The finally block always unlocks the UI, including on the
        /// early returns inside try.
        /// </summary>
        private async void Go(bool dry)
        {
            int i = list.SelectedIndex;
            if (i < 0 || i >= actions.Count || busy) return;
            var action = actions[i];
            // Preview never asks and never changes Windows. Real repairs keep
            // the explicit confirmation.
            if (!dry && !Confirm(action))
            {
                SetState(i, Phase.Cancelled, "Die Reparatur wurde nicht bestätigt. Windows blieb unverändert.");
                return;
            }

            var view = states[i];
            busy = true;
            btnRun.Enabled = btnDry.Enabled = list.Enabled = false;
            view.Lines.Clear();
            log.Clear();
            SetState(i, Phase.Running, dry ? "Schritte werden angezeigt. Windows wird nicht geändert." : "Bitte warten: Die gewählte Reparatur läuft.");
            int generation = ++runGeneration;
            // Progress is created on the UI thread, so its callback runs there and may touch the
            // log even though Report is called from the worker.
            IProgress<string> progress = new Progress<string>(line =>
            {
                // Drops lines once the run has ended, when they belong to an older generation,
                // after the form is disposed, or when another action is selected.
                if (!busy || generation != runGeneration || IsDisposed || list.SelectedIndex != i) return;
                AppendLine(Redact(line));
            });

            try
            {
                // Returns result, cancellation flag and a protocol-save-failed flag. Only the dry
                // run branch records the protocol here and can set the third flag, and only
                // App.Run can report cancellation.
                var outcome = await Task.Run(() =>
                {
                    if (dry)
                    {
                        ExecResult preview = Executor.Execute(action, new RealSystem(), true, progress.Report);
                        bool previewRecorded = Protocol.TryRecord(env, action.Id, true, preview.Success,
                            "Vorschau; keine Systemänderung.", null);
                        return Tuple.Create(preview, false, !previewRecorded);
                    }
                    bool cancelled;
                    ExecResult result = App.Run(action, env, progress.Report, out cancelled);
                    return Tuple.Create(result, cancelled, false);
                });
                var result = outcome.Item1;
                // Retires this run's generation so queued progress lines are ignored. The live log
                // is then replaced by the full result lines, which also become the stored lines
                // for this action.
                runGeneration++;
                log.Clear();
                foreach (var line in result.Lines)
                {
                    string safe = Redact(line);
                    view.Lines.Add(safe);
                    AppendLine(safe);
                }
                if (outcome.Item3)
                {
                    view.Lines.Add("Hinweis: Das Protokoll konnte nicht gespeichert werden.");
                    AppendLine("Hinweis: Das Protokoll konnte nicht gespeichert werden.");
                }
                // Cancellation takes precedence over success or failure. The return still passes
                // through finally.
                if (outcome.Item2)
                {
                    SetState(i, Phase.Cancelled, "Die Windows-Abfrage wurde abgebrochen. Es wurde nichts geändert.");
                    return;
                }

                if (dry)
                {
                    SetState(i, Phase.Preview, outcome.Item3
                        ? "Windows blieb unverändert. Das Protokoll konnte nicht gespeichert werden."
                        : "Windows blieb unverändert. Die geplanten Schritte stehen unten.");
                }
                else
                {
                    // Checked in order: a failure with any line starting UNBESTÄTIGT: becomes
                    // Unconfirmed, any other failure becomes Error, a success with a warning line
                    // becomes Warning, and the rest is Success, worded by whether a restart is
                    // needed.
                    if (!result.Success &&
                        result.Lines.Any(line => Prefix((line ?? "").TrimStart(), "UNBESTÄTIGT:")))
                    {
                        SetState(i, Phase.Unconfirmed, "Änderungen können bereits erfolgt sein. Prüfen Sie den Systemzustand, bevor Sie erneut starten.");
                    }
                    else if (!result.Success)
                        SetState(i, Phase.Error, "Mindestens ein Schritt ist fehlgeschlagen. Prüfen Sie den Ablauf unten, bevor Sie erneut starten.");
                    else if (result.Lines.Any(IsWarning))
                        SetState(i, Phase.Warning, "Die Reparatur ist beendet. Prüfen Sie die Hinweise im Ablauf.");
                    else
                        SetState(i, Phase.Success, action.NeedsRestart
                            ? "Die Schritte sind abgeschlossen. Starten Sie Windows neu."
                            : "Die Reparaturschritte wurden abgeschlossen.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is shown. A failed dry run is an Error because
                // nothing was changed, while a failed real run is Unconfirmed because some steps
                // may already have run.
                string safe = "Fehler: Der Vorgang konnte nicht abgeschlossen werden (" + ex.GetType().Name + ").";
                view.Lines.Add(safe);
                AppendLine(safe);
                SetState(i, dry ? Phase.Error : Phase.Unconfirmed,
                    dry ? "Der Trockenlauf konnte nicht angezeigt werden. Windows blieb unverändert."
                        : "Der Ausgang ist unklar. Prüfen Sie den Systemzustand, bevor Sie erneut starten.");
            }
            finally
            {
                busy = false;
                btnRun.Enabled = btnDry.Enabled = list.Enabled = true;
                // Focus returns to the list when the focused control was disabled during the run
                // and nothing else holds focus.
                if (ActiveControl == null || !ActiveControl.ContainsFocus) list.Focus();
            }
        }

        /// <summary>
        /// Every real run needs the first confirmation. Risky actions also need a second one, which
        /// is only shown after the first is accepted because of the short-circuit.
        /// </summary>
        private bool Confirm(FixAction action)
        {
            string text = action.Title + "\n\n" + action.Effect + "\n\nZu beachten: " + action.Warning +
                (action.NeedsAdmin ? "\n\nWindows fragt nach Administratorrechten." : "");
            if (!ConfirmDialog("Reparatur bestätigen", Redact(text), "Reparatur ausführen")) return false;
            return !action.Risky || ConfirmDialog("Riskante Aktion bestätigen", action.Title + "\n\n" +
                action.Warning + "\n\nHaben Sie einen Wiederherstellungspunkt angelegt und offene Arbeit gespeichert?",
                "Risiko bestätigen");
        }

        /// <summary>
        /// Modal confirmation where only the confirm button returns Yes. The cancel button is both
        /// accept and cancel button and gets initial focus, so Enter, Escape and closing the dialog
        /// all count as a refusal. The right-to-left flow puts cancel at the right edge.
        /// </summary>
        private bool ConfirmDialog(string title, string message, string action)
        {
            using (var dialog = new Form
            {
                Text = title,
                Font = Theme.Body,
                AutoScaleMode = AutoScaleMode.Dpi,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ClientSize = new Size(540, 335),
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
            })
            {
                var layout = Table(1, 3);
                layout.Padding = new Padding(16);
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(LabelOf(title, Theme.KpiValue), 0, 0);
                var body = new RichTextBox { Text = message };
                AttachText(body, "Hinweise vor der Bestätigung", 0);
                layout.Controls.Add(TextSurface(body), 0, 1);
                var buttons = Flow(1);
                buttons.FlowDirection = FlowDirection.RightToLeft;
                var cancel = new ReadableButton { Text = "Abbrechen", DialogResult = DialogResult.Cancel, TabIndex = 0 };
                var confirm = new ReadableButton { Text = action, DialogResult = DialogResult.Yes, TabIndex = 1 };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(confirm);
                layout.Controls.Add(buttons, 0, 2);
                dialog.AcceptButton = cancel;
                dialog.CancelButton = cancel;
                dialog.Controls.Add(layout);
                Theme.Apply(dialog);
                body.Font = Theme.Body;
                Theme.Primary(cancel);
                Theme.Outline(confirm);
                dialog.Shown += delegate { cancel.Focus(); };
                return dialog.ShowDialog(this) == DialogResult.Yes;
            }
        }

        /// <summary>
        /// Reads autostart entries on a worker thread, then replaces the rows and autostartEntries
        /// together inside Begin/EndUpdate so indices stay aligned. autostartLoaded is set only on
        /// success, so a failed read is retried on the next visit to the page.
        /// </summary>
        private async void LoadAutostart(Button reload)
        {
            if (loadingAutostart) return;
            loadingAutostart = true;
            reload.Enabled = false;
            autostartDetail.Text = "Autostart wird gelesen. Es werden keine Einstellungen verändert.";
            try
            {
                List<AutostartEntry> loaded = await Task.Run(() => Autostart.ReadAll());
                // The window may have closed during the await. Returning here still runs finally,
                // which checks IsDisposed again.
                if (IsDisposed) return;
                autostart.BeginUpdate();
                try
                {
                    autostart.Items.Clear();
                    autostartEntries = loaded;
                    foreach (var entry in loaded) autostart.Items.Add(new ListViewItem(new[] { entry.Name, entry.Rating, entry.Location, entry.ExePath ?? "" }));
                }
                finally { autostart.EndUpdate(); }
                autostartLoaded = true;
                autostartDetail.Text = loaded.Count == 0 ? "Keine Einträge gefunden." : loaded.Count + " Einträge. Wählen Sie einen Eintrag, um die Erklärung zu lesen.";
            }
            catch (Exception ex)
            {
                if (!IsDisposed) autostartDetail.Text = "Autostart konnte nicht vollständig gelesen werden (" + ex.GetType().Name + "). Versuchen Sie es erneut.";
            }
            finally
            {
                loadingAutostart = false;
                if (!IsDisposed) reload.Enabled = true;
            }
        }

        /// <summary>
        /// Creates the data folder if needed, then starts explorer from the system root with the
        /// quoted folder path and without shell execution. The process handle is released at once,
        /// and any failure is shown as a message with the exception type.
        /// </summary>
        private void OpenLogFolder()
        {
            try
            {
                Directory.CreateDirectory(env.DataDir);
                var startInfo = new ProcessStartInfo(Path.Combine(env.SystemRoot, "explorer.exe"), "\"" + env.DataDir + "\"")
                {
                    UseShellExecute = false,
                };
                using (Process.Start(startInfo)) { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Der Protokollordner konnte nicht geöffnet werden (" + ex.GetType().Name + ").",
                    "Protokollordner nicht verfügbar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LoadProtocol()
        {
            try
            {
                string text = Protocol.Read(Protocol.FilePath(env));
                // CRLF is first turned into LF and then every LF into CRLF, so mixed line endings
                // all become CRLF without being doubled and the multiline TextBox shows each line
                // break.
                protocol.Text = text.Length == 0 ? "Noch kein lesbares Protokoll vorhanden." : Redact(text).Replace("\r\n", "\n").Replace("\n", "\r\n");
                // Scrolls to the end so the newest entries are visible.
                protocol.SelectionStart = protocol.TextLength;
                protocol.ScrollToCaret();
            }
            catch (Exception ex) { protocol.Text = "Das Protokoll konnte nicht gelesen werden (" + ex.GetType().Name + ")."; }
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip was created without a container, so the form disposes it itself.
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
