/*
 * Opens the real main window on one shared STA thread and runs each test's async body once the
 * window is shown. Checks go through the window's own controls: pages, dialogs, status text and
 * the files, services and protocol changed behind them. Controls are found by type, button text or
 * accessible name with a recursive walk from the form, so changing those texts breaks the tests.
 * Modal dialogs are answered by a timer while the click that opened them blocks. Waiting polls
 * with a 30-second limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PriroTix.Tests
{
    /// <summary>
    /// Each page of the real MainForm, in-process on the X display (Xvfb), driven through its
    /// controls on a fresh stand-in Windows folder.
    /// </summary>
    public class WindowTests : IDisposable
    {
        private readonly Machine machine = new Machine();
        /// <summary>
        /// Set on the UI thread for each test and read by every helper below.
        /// </summary>
        private MainForm form;

        /// <summary>
        /// Switches the machine before every test, since xUnit builds a new instance for each one.
        /// </summary>
        public WindowTests() { machine.UseInProcess(); }

        public void Dispose() { machine.Dispose(); }

        [Fact]
        public void OpensWithBrandHeadingFourPagesAndClosesOnEscape()
        {
            // On opening, the first repair is selected and scrolled to the top. The radio buttons
            // map to the tabs in order. ctrl+Tab moves from the protocol page to the diagnosis
            // page and checks the matching radio button. Escape closes and disposes the form.
            OnUiThread(async () =>
            {
                ListBox list = All<ListBox>().Single();
                Assert.Equal(0, list.SelectedIndex);
                Assert.Equal(0, list.TopIndex);
                Label heading = All<Label>().Single(l => l.Text == "DW FixIt-Kasten");
                Assert.Equal("RaldaZo Ware Blackletter", heading.Font.Name);
                TabControl pages = All<TabControl>().Single();
                Assert.Equal(new[] { "Reparaturen", "Autostart", "Protokoll", "Diagnose" }, Navigation().Select(b => b.Text));
                Navigation()[2].PerformClick();
                Assert.Equal("Protokoll", pages.SelectedTab.Text);
                await Press("ctrl+Tab");
                await Until(() => pages.SelectedTab.Text == "Diagnose");
                Assert.True(Navigation()[3].Checked);
                await Press("Escape");
                await Until(() => form.IsDisposed);
            });
        }

        [Fact]
        public void RepairPageShowsStepsPreviewsAndRunsAfterConfirmation()
        {
            OnUiThread(async () =>
            {
                ListBox list = All<ListBox>().Single();
                // List items read "title – state". Selecting item 1 fills the description box with
                // the flush step.
                Assert.Equal("DNS-Cache leeren – Bereit", list.Items[1]);
                list.SelectedIndex = 1;
                Assert.Contains("1. " + machine.File32("ipconfig.exe") + " /flushdns", Text("Beschreibung und geplante Reparaturschritte"));

                Click("&Trockenlauf");
                await Until(() => Status() == "Status: Trockenlauf fertig");
                Assert.StartsWith("TROCKENLAUF: DNS-Cache leeren", Text("Ablaufprotokoll der gewählten Aktion"));
                Assert.False(File.Exists(Path.Combine(machine.Windows, "tools.log")));

                // Cancelling the single confirmation sets the status to cancelled and runs
                // nothing. Confirming runs the repair and updates the list item, the tool log and
                // the protocol.
                Assert.Equal(new[] { "Reparatur bestätigen" }, Answering("Abbrechen", () => Click("&Reparatur starten …")));
                Assert.Equal("Status: Abgebrochen", Status());

                Assert.Equal(new[] { "Reparatur bestätigen" }, Answering("Reparatur ausführen", () => Click("&Reparatur starten …")));
                await Until(() => Status() == "Status: Erfolgreich");
                Assert.Contains("Ergebnis: OK", Text("Ablaufprotokoll der gewählten Aktion"));
                Assert.Equal("DNS-Cache leeren – Erfolgreich", list.Items[1]);
                Assert.Contains("ipconfig /flushdns", machine.ToolsLog);
                Assert.Contains("dns-cache  OK", machine.Protocol);

                list.SelectedIndex = 2;
                // Item 2 is risky, so a second dialog follows the first. Cancelling the second one
                // still cancels the run.
                Assert.Equal(new[] { "Reparatur bestätigen", "Riskante Aktion bestätigen" }, Answering("Reparatur ausführen|Abbrechen", () => Click("&Reparatur starten …")));
                Assert.Equal("Status: Abgebrochen", Status());

                // An empty answer closes the help dialog.
                Assert.Equal(new[] { "Hilfe und Sicherheit" }, Answering("", () => Click("&Hilfe und Sicherheit")));
                // Each button carries an image and is at least as wide as its text plus the image.
                foreach (Button button in new[] { "&Trockenlauf", "&Reparatur starten …", "&Hilfe und Sicherheit" }.Select(Find))
                {
                    Assert.NotNull(button.Image);
                    Assert.True(button.Width >= TextRenderer.MeasureText(button.Text, button.Font).Width + button.Image.Width);
                }
            });
        }

        [Fact]
        public void AutostartPageReadsOnFirstVisitAndExplainsTheSelection()
        {
            // The GUID makes the Run value unique, and the finally block removes it even if the
            // test fails.
            string name = "Dropbox-" + Guid.NewGuid().ToString("N");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) { key.SetValue(name, @"C:\Dropbox\Dropbox.exe /systemstartup"); }
            try
            {
                OnUiThread(async () =>
                {
                    Navigation()[1].PerformClick();
                    ListView entries = All<ListView>().Single();
                    // The page reads its entries asynchronously on the first visit, so the test
                    // waits for the value to appear.
                    await Until(() => entries.Items.Cast<ListViewItem>().Any(i => i.Text == name));
                    int before = entries.Items.Count;
                    entries.Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
                    Assert.Contains("Dropbox: Cloud-Synchronisation.", Text("Details zum gewählten Autostart-Eintrag"));

                    // A boot-trigger task without a namespace. After the rescan the list grows by
                    // exactly one entry. Sub-item 3 is the path and sub-item 1 is the rating.
                    File.WriteAllText(machine.File32("Tasks", "Start"), "<Task><Triggers><BootTrigger/></Triggers><Actions><Exec><Command>C:\\x\\steam.exe</Command></Exec></Actions></Task>");
                    Click("&Autostart neu einlesen");
                    await Until(() => entries.Items.Count == before + 1);
                    Assert.Equal("verlängert den Start spürbar", entries.Items.Cast<ListViewItem>().Single(i => i.SubItems[3].Text == @"C:\x\steam.exe").SubItems[1].Text);
                });
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) { key.DeleteValue(name); }
            }
        }

        [Fact]
        public void ProtocolPageShowsRunsRefreshesAndOpensTheFolder()
        {
            OnUiThread(async () =>
            {
                // The first repair is selected, so the dry run writes a TROCKENLAUF line for
                // druckerwarteschlange to the protocol.
                Click("&Trockenlauf");
                await Until(() => Status() == "Status: Trockenlauf fertig");
                Navigation()[2].PerformClick();
                Assert.Contains("druckerwarteschlange  TROCKENLAUF", Text("Gespeichertes Protokoll"));

                // An entry written outside the form appears only after the refresh button is
                // pressed.
                Protocol.Append(Protocol.FilePath(Env.Current()), "audiodienst", false, true, new[] { "Abgeschlossen." });
                Click("Protokoll &aktualisieren");
                Assert.Contains("audiodienst  OK", Text("Gespeichertes Protokoll"));

                // Opening the folder calls explorer with the data folder, and the machine's tool
                // log records that call.
                Click("Protokoll&ordner öffnen");
                await Until(() => File.Exists(Path.Combine(machine.Windows, "tools.log")));
                await Until(() => machine.ToolsLog.Contains("explorer " + machine.DataDir + ": Ordner geoeffnet"));
            });
        }

        [Fact]
        public void DiagnosePageReadsOnEnteringRefreshesAndCopies()
        {
            OnUiThread(async () =>
            {
                // Entering the page starts the reading. Copying becomes possible once the rows are
                // shown, and the clipboard then holds exactly the text box content.
                Navigation()[3].PerformClick();
                await Until(() => Text("Ergebnisse der lokalen Diagnose").Contains("Audio-Endpunkterstellung"));
                Assert.Contains("Druckwarteschlange · OK: Läuft.", Text("Ergebnisse der lokalen Diagnose"));

                machine.SetService("Spooler", "Stopped");
                Click("Diagnose &aktualisieren");
                await Until(() => Text("Ergebnisse der lokalen Diagnose").Contains("Druckwarteschlange · Hinweis: Gestoppt."));

                await Until(() => Find("Ergebnis &kopieren").Enabled);
                Click("Ergebnis &kopieren");
                Assert.Equal("Ergebnis in die Zwischenablage kopiert.", All<Label>().Single(l => l.AccessibleRole == AccessibleRole.StatusBar).Text);
                Assert.Equal(Text("Ergebnisse der lokalen Diagnose"), Clipboard.GetText());
            });
        }

        // Mono's Windows Forms posts every await's continuation to the first UI thread, so all
        // window tests share one STA thread.
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        /// <summary>
        /// The single worker thread runs every queued job in order. As a background thread it does
        /// not keep the test process alive.
        /// </summary>
        static WindowTests()
        {
            var thread = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) { work(); } }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs the form in its message loop, as Program does, and the test once it is shown.
        /// </summary>
        private void OnUiThread(Func<Task> test)
        {
            // Queues the form's whole life onto the UI thread, and done.Wait blocks the test
            // thread until Application.Run returns. The form closes itself after the test unless
            // the test already closed it. An error raised during the test is kept over any later
            // one and rethrown with its original stack.
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        form = new MainForm();
                        form.Shown += async delegate
                        {
                            try { await test(); }
                            catch (Exception e) { error = e; }
                            finally { if (!form.IsDisposed) { form.Close(); } }
                        };
                        Application.Run(form);
                    }
                    catch (Exception e) { error = error ?? e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
        }

        private static async Task Until(Func<bool> done)
        {
            // Polls every 20 ms for up to 30 seconds. The await lets the message loop handle
            // events between checks.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                if (DateTime.UtcNow > end) { throw new TimeoutException("Die Oberfläche hat nicht rechtzeitig geantwortet."); }
                await Task.Delay(20);
            }
        }

        /// <summary>Real key presses on the X display, with the pointer over the window.</summary>
        private async Task Press(string keys)
        {
            // The pointer moves to point (20, 20) inside the form, so the keys reach this window.
            // HasExited is polled with await instead of blocking, so the UI thread keeps handling
            // messages.
            Point corner = form.PointToScreen(new Point(20, 20));
            using (Process xdotool = Process.Start("xdotool", "mousemove " + corner.X + " " + corner.Y + " key " + keys))
            {
                while (!xdotool.HasExited) { await Task.Delay(20); }
            }
        }

        /// <summary>
        /// Does what opens modal windows; each one that opens is answered with the next button text
        /// of the list ("" closes it). Returns their titles.
        /// </summary>
        private List<string> Answering(string buttons, Action open)
        {
            // The timer ticks on the UI thread while a dialog's modal loop runs. Each new visible
            // form other than the main one is answered once, in order. Running out of answers
            // makes Dequeue throw; that error closes the dialog and is rethrown after open
            // returns.
            var answers = new Queue<string>(buttons.Split('|'));
            var seen = new List<Form>();
            var titles = new List<string>();
            Exception failure = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible && !seen.Contains(f)).ToList())
                {
                    seen.Add(dialog);
                    titles.Add(dialog.Text);
                    try
                    {
                        string answer = answers.Dequeue();
                        if (answer == "") { dialog.Close(); }
                        else { All<Button>(dialog).Single(b => b.Text == answer).PerformClick(); }
                    }
                    catch (Exception e) { failure = failure ?? e; dialog.Close(); }
                }
            };
            timer.Start();
            try { open(); } finally { timer.Dispose(); }
            if (failure != null) { ExceptionDispatchInfo.Capture(failure).Throw(); }
            return titles;
        }

        private List<RadioButton> Navigation() { return All<RadioButton>().ToList(); }

        private string Status() { return All<Label>().Single(l => l.Text.StartsWith("Status: ")).Text; }

        private string Text(string accessibleName) { return All<TextBoxBase>().Single(t => t.AccessibleName == accessibleName).Text; }

        private Button Find(string text) { return All<Button>().Single(b => b.Text == text); }

        private void Click(string text) { Find(text).PerformClick(); }

        /// <summary>
        /// Depth-first walk: each control comes before its own children. Helpers that call Single
        /// fail if a text matches more than one control.
        /// </summary>
        private IEnumerable<T> All<T>(Control root = null) where T : Control
        {
            foreach (Control child in (root ?? form).Controls)
            {
                if (child is T) { yield return (T)child; }
                foreach (T inner in All<T>(child)) { yield return inner; }
            }
        }
    }
}
