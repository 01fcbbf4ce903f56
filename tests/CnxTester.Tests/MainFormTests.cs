/*
 * The tests drive MainForm through FormDriver on its shared UI thread, finding controls by name
 * and reading the log text box. IEAnalysisPassesEveryGate and OpenBrowserIsWaitedFor run the full
 * IE analysis and pump messages until Start is enabled again. The others select the Firefox radio
 * button and assert straight after PerformClick, which requires that branch to finish within the
 * click. The save test answers the modal save dialog from a Forms timer, since the dialog's loop
 * keeps the UI thread busy. The IE run's test also checks that no iexplore process outlives the
 * analysis.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static CnxTester.Tests.FormDriver;

namespace CnxTester.Tests
{
    /// <summary>
    /// What the window does, each run through MainForm on the stand-in machine.
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void WindowOpensWithEveryControlInside()
        {
            OnForm(form =>
            {
                Assert.Equal("Connection Tester", form.Text);
                // IE is the default choice.
                Assert.True(Find<RadioButton>(form, "rbTestIE").Checked);
                // Each control's bounds must fall entirely within the client area.
                foreach (string name in new[] { "tbLog", "btnClearLog", "btnSaveLog", "btnStart" })
                    Assert.True(form.ClientRectangle.Contains(Find<Control>(form, name).Bounds), name + " reaches past the window");
            });
        }

        [Fact]
        public void IEAnalysisPassesEveryGate()
        {
            string log = Analyse();

            // Every step of a passing run, in order; AssertInOrder allows other text between them.
            AssertInOrder(log, "Analysis started", "Checking WebAii 1.1 installation files.",
                "ArtOfTest.WebAii.dll is dated ", "ArtOfTest.WebAii.dll size is ", "Checking ArtOfTest.WebAii 1.1 in GAC.",
                "Detected OS: ", ".NET framework 3.5.30729.01 SP 1 installed", "Process running: ",
                "Checking ArtOfTest.ShDocVw 1.0 in GAC.", "Checking ArtOfTest.InternetExplorer 1.1 in GAC.",
                "Replacing GAC'ed WebAii.dll with analysis version", "Starting connection server",
                "Started Internet Explorer process", "Internet Explorer started", "Browser connected. Elapsed time: ",
                "IE was closed.", "Restoring production copy of ArtOfTest.WebAii.dll to GAC", "Manager started.",
                "Internet Explorer connection successful", "Analysis done");
            // No gate asked the user to act, and none reported an error.
            Assert.DoesNotContain("Please", log);
            Assert.DoesNotContain("Error", log);
            // The elapsed time must be a plain number of milliseconds.
            Assert.Matches(@"Browser connected\. Elapsed time: [\d.]+ milliseconds", log);
            AssertNoBrowserLeft();
        }

        [Fact]
        public void OpenBrowserIsWaitedFor()
        {
            // An iexplore process is already running when Start is clicked; RemoteUrl, which
            // LaunchNewBrowser sets for the browsers it starts, is removed from its environment.
            ProcessStartInfo info = new ProcessStartInfo("iexplore.exe") { UseShellExecute = false };
            info.EnvironmentVariables.Remove("RemoteUrl");
            Process browser = Process.Start(info);
            try
            {
                OnForm(form =>
                {
                    TextBox log = Find<TextBox>(form, "tbLog");
                    Find<Button>(form, "btnStart").PerformClick();
                    // Both conditions are required: the log line and the CloseIE window.
                    PumpUntil(() => log.Text.Contains("Waiting for IE to be closed.") && CloseIEPrompt() != null);
                    Assert.Equal("Please close Internet Explorer.", CloseIEPrompt().Controls[0].Text);
                    // The analysis is still waiting while the prompt is shown.
                    Assert.DoesNotContain("IE was closed.", log.Text);

                    // Once the browser ends, the prompt must close and the analysis must go on to
                    // the installation checks and finish.
                    browser.Kill();
                    PumpUntil(() => CloseIEPrompt() == null);
                    PumpUntil(() => Find<Button>(form, "btnStart").Enabled);
                    AssertInOrder(log.Text, "Waiting for IE to be closed.", "IE was closed.",
                        "Checking WebAii 1.1 installation files.", "Internet Explorer connection successful", "Analysis done");
                });
            }
            finally
            {
                // Kills the browser if a failed assertion left it running.
                if (!browser.HasExited) browser.Kill();
            }
        }

        [Fact]
        public void FirefoxIsNotYetAnalysed()
        {
            OnForm(form =>
            {
                Find<RadioButton>(form, "rbTestFF").Checked = true;
                Find<Button>(form, "btnStart").PerformClick();

                // There is no pumping here, so the log lines and the enabled buttons must already
                // be in place when PerformClick returns.
                AssertInOrder(Find<TextBox>(form, "tbLog").Text, "Analysis started", "Firefox analysis not yet implemented");
                Assert.True(Find<Button>(form, "btnStart").Enabled);
                Assert.True(Find<Button>(form, "btnSaveLog").Enabled);
            });
        }

        [Fact]
        public void SaveLogWritesTheWholeLog()
        {
            OnForm(form =>
            {
                Find<RadioButton>(form, "rbTestFF").Checked = true;
                Find<Button>(form, "btnStart").PerformClick();
                string proposed = null;
                // The dialog's modal loop runs inside the PerformClick below, so this timer on the
                // same thread answers it. Every 200 ms it looks for another visible form, stops,
                // records the proposed name from a combo box and clicks Save, stripping the
                // mnemonic "&".
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 200 };
                answer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                    if (dialog == null) return;
                    answer.Stop();
                    proposed = All(dialog).OfType<ComboBox>().Select(c => c.Text).First(t => t.StartsWith("ArtOfTest"));
                    All(dialog).OfType<Button>().Single(b => b.Text.Replace("&", "") == "Save").PerformClick();
                };
                answer.Start();
                Find<Button>(form, "btnSaveLog").PerformClick();

                // The proposed name is the prefix, a four-digit number, then five
                // underscore-separated numbers of one or two digits.
                Assert.Matches(@"^ArtOfTest Connection Analysis \d{4}(_\d{1,2}){5}$", proposed);
                // The file must be in the Personal folder with ".txt" added.
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), proposed + ".txt");
                try
                {
                    Assert.Equal(Find<TextBox>(form, "tbLog").Text, File.ReadAllText(file));
                }
                finally
                {
                    File.Delete(file);
                }
            });
        }

        [Fact]
        public void ClearLogEmptiesItAndTheNextRunStartsOnTheFirstLine()
        {
            OnForm(form =>
            {
                TextBox log = Find<TextBox>(form, "tbLog");
                Button start = Find<Button>(form, "btnStart");
                Find<RadioButton>(form, "rbTestFF").Checked = true;
                start.PerformClick();
                start.PerformClick();
                // After two Firefox runs of two lines each, an empty third line shows that a blank
                // line separates the runs.
                Assert.Equal("", log.Lines[2]);

                Find<Button>(form, "btnClearLog").PerformClick();
                Assert.Equal("", log.Text);
                start.PerformClick();
                // After clearing, the next run starts on the first line with no blank line, its
                // text following a prefix and a colon.
                Assert.EndsWith(": Analysis started", log.Lines[0]);
            });
        }

        [Fact]
        public void ResizeMovesTheControlsWithTheWindow()
        {
            OnForm(form =>
            {
                // The indices in the asserts below follow this order of names.
                Control[] controls = new[] { "tbLog", "btnClearLog", "btnSaveLog", "btnStart" }.Select(n => Find<Control>(form, n)).ToArray();
                Rectangle[] before = controls.Select(c => c.Bounds).ToArray();
                form.Size += new Size(200, 100);
                Application.DoEvents();

                // After growing by 200×100, the log box grows by both amounts, Clear moves only
                // down, and Save and Start move with the bottom-right corner.
                Assert.Equal(before[0].Size + new Size(200, 100), controls[0].Size);
                Assert.Equal(before[1].Location + new Size(0, 100), controls[1].Location);
                Assert.Equal(before[2].Location + new Size(200, 100), controls[2].Location);
                Assert.Equal(before[3].Location + new Size(200, 100), controls[3].Location);
            });
        }

        static Form CloseIEPrompt()
        {
            return Application.OpenForms.OfType<CloseIE>().FirstOrDefault();
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Flattens the tree depth-first, each control before its children, so controls nested
            // inside the dialog are found.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        static void AssertNoBrowserLeft()
        {
            // Polls for up to 2 seconds, since the browser process may take a moment to exit after
            // its connection closes.
            DateTime end = DateTime.Now.AddSeconds(2);
            while (Process.GetProcessesByName("iexplore").Length > 0 && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.Empty(Process.GetProcessesByName("iexplore"));
        }
    }
}
