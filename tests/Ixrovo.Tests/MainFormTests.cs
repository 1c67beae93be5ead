/*
 * Drives MainForm in this process through Support.WithMainForm, reading its private fields and
 * invoking its private tray handler by reflection. Work such as the health check, a fix or a
 * remote setup runs in the background, so each test pumps the message loop with Support.Pump until
 * a condition holds. Program.Prefs and the registry key are shared by every test in the run, so
 * tests that change them put them back in finally blocks. Modal dialogs are answered by a timer
 * that ticks inside the dialog's own message loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Ixrovo.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The check has finished once either verdict label exists: the all-clear text or a count
        /// ending in " to look at".
        /// </summary>
        private static bool Checked(QuickPanel panel)
        {
            return Support.Find<Label>(panel, l => l.Text == "This computer looks good" || l.Text.EndsWith(" to look at")) != null;
        }

        [Fact]
        public void HiddenStartRunsTheFirstHealthCheck()
        {
            Support.WithMainForm(new Config(), true, form =>
            {
                var panel = Support.Field<QuickPanel>(form, "panel");
                // No check has run before Show, so neither verdict label exists yet.
                Assert.False(Checked(panel));
                // Application.Run shows its form; a /tray start must stay in the tray.
                form.Show();
                // The check must finish while the form stays hidden, and afterwards healthList
                // must hold five rows.
                Assert.True(Support.Pump(() => Checked(panel)), "the quick view kept its checking state");
                Assert.False(form.Visible);
                Assert.NotNull(Support.Find<Label>(form, l => l.Text == Environment.MachineName));
                Assert.Equal(5, Support.Field<FlowLayoutPanel>(form, "healthList").Controls.Count);
            });
        }

        [Fact]
        public void NewProblemShowsOneBalloon()
        {
            // Windows' flag for updates waiting on a restart (Mono keeps its own registry)
            const string flag = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
            // Creating the key makes the first check find a problem; DeleteSubKeyTree in finally
            // removes it even when an assertion fails, and its false argument means no error if
            // the key is already gone.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(flag).Dispose();
            try
            {
                Support.WithMainForm(new Config(), true, form =>
                {
                    var tray = Support.Field<NotifyIcon>(form, "tray");
                    int shown = 0;
                    tray.BalloonTipShown += delegate { shown++; };
                    // The first check finds the flag and raises exactly one balloon.
                    Assert.True(Support.Pump(() => shown == 1, 30));
                    // Opening the window starts another check; once checking is false again, a
                    // pump on a condition that never holds gives a late balloon time to arrive,
                    // and the count must still be one because the problem is not new.
                    form.ShowFromTray();
                    Assert.True(Support.Pump(() => !Support.Field<bool>(form, "checking")));
                    Support.Pump(() => false, 2);
                    Assert.Equal(1, shown);
                });
            }
            finally { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(flag, false); }
        }

        [Fact]
        public void TrayClickOpensTheQuickViewOrTheWindowPerSettings()
        {
            // Program.Prefs is static, so the original QuickViewOnClick value is restored in
            // finally for the tests that run after this one.
            bool before = Program.Prefs.QuickViewOnClick;
            try
            {
                Support.WithMainForm(new Config(), true, form =>
                {
                    var panel = Support.Field<QuickPanel>(form, "panel");
                    // TrayClicked is private, so it is fetched by reflection and called directly
                    // instead of clicking the NotifyIcon.
                    var click = typeof(MainForm).GetMethod("TrayClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    Program.Prefs.QuickViewOnClick = true;
                    click.Invoke(form, null);
                    Assert.True(panel.Visible);
                    Assert.False(form.Visible);
                    // The click that took the focus from the open view only closes it.
                    panel.HiddenAt = DateTime.Now;
                    panel.Hide();
                    click.Invoke(form, null);
                    Assert.False(panel.Visible);

                    // With the preference off, the same click opens the main window and leaves the
                    // panel closed.
                    Program.Prefs.QuickViewOnClick = false;
                    click.Invoke(form, null);
                    Assert.True(form.Visible);
                    Assert.False(panel.Visible);
                });
            }
            finally { Program.Prefs.QuickViewOnClick = before; }
        }

        [Fact]
        public void CleanTempRunsFromTheWindowsFixButton()
        {
            Assert.NotEqual("/tmp/", Path.GetTempPath());   // the README's test command gives the run a temp folder of its own
            // GUID names keep both files apart from anything else in the temp folder; the old file
            // is back-dated three days and must be removed, while the fresh one, written now, must
            // survive.
            string old = Path.Combine(Path.GetTempPath(), "old-" + Guid.NewGuid().ToString("N") + ".tmp");
            string fresh = Path.Combine(Path.GetTempPath(), "new-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(old, "left over");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
            File.WriteAllText(fresh, "in use today");

            Support.WithMainForm(new Config(), false, form =>
            {
                form.ShowFromTray();
                // The label sits two levels below its row, so Parent.Parent is the row that holds
                // both the Run button and, later, the result label.
                Control row = Support.Find<Label>(form, l => l.Text == "Clean up temporary files").Parent.Parent;
                Support.Find<Button>(row, b => b.Text == "Run").PerformClick();
                // The fix finishes after the click returns; success shows as a label beginning
                // "Removed " in the same row.
                Assert.True(Support.Pump(() => Support.Find<Label>(row, l => l.Text.StartsWith("Removed ")) != null));
            });
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
        }

        [Fact]
        public void RequestHelpWithoutTicketSettingsOffersTheEmail()
        {
            // Only email and phone are set, with no TicketUrl or ClientToken, so there is no
            // ticket service to send to.
            var cfg = new Config { Email = "help@vendor.example", Phone = "0100 200 300" };
            Support.WithMainForm(cfg, true, form =>
            {
                // Called as an event handler with neither a sender nor event arguments.
                form.RequestHelp(null, null);
                // No mail program opens here, so the person is told how to reach the company.
                Assert.Contains("help@vendor.example", Support.Note(form).Text);
                Assert.Contains("0100 200 300", Support.Note(form).Text);
                Assert.True(form.Visible);
            });
        }

        [Fact]
        public void CopyDetailsPutsThemOnTheClipboard()
        {
            Support.WithMainForm(new Config(), true, form =>
            {
                // Copying must not open the window, and the clipboard text must include the
                // computer name line.
                form.CopyDetails(false);
                Assert.Contains("Computer name: " + Environment.MachineName, Clipboard.GetText());
                Assert.False(form.Visible);
            });
        }

        [Fact]
        public void SettingsDialogSavesOnOkAndKeepsOnCancel()
        {
            // A new UserSettings replaces the shared prefs so the test starts from defaults; the
            // original object comes back in finally.
            var before = Program.Prefs;
            Program.Prefs = new UserSettings();
            try
            {
                Support.WithMainForm(new Config(), true, form =>
                {
                    // OK with the box cleared saves to disk, and reloading shows QuickViewOnClick
                    // still true, the value a new UserSettings held.
                    Answer(form, false, "OK");
                    Assert.False(UserSettings.Load().StartAtSignIn);
                    Assert.True(UserSettings.Load().QuickViewOnClick);
                    // Cancel after ticking the box changes neither the prefs in memory nor the
                    // saved file.
                    Answer(form, true, "Cancel");
                    Assert.False(Program.Prefs.StartAtSignIn);
                    Assert.False(UserSettings.Load().StartAtSignIn);
                });
            }
            finally { Program.Prefs = before; }
        }

        /// <summary>Opens the settings dialog, sets "start at sign-in" and presses a button in it.</summary>
        private static void Answer(MainForm form, bool startAtSignIn, string button)
        {
            // OpenSettings returns only after the dialog closes, so the answers have to come from
            // a timer that ticks during the dialog's message loop.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("Helper settings") && f.Visible);
                // Ticks do nothing until the dialog is visible; the timer stops before the click
                // so the button is pressed only once.
                if (dialog == null) return;
                timer.Stop();
                Support.Find<CheckBox>(dialog, c => c.Text.StartsWith("Start the Helper")).Checked = startAtSignIn;
                Support.Find<Button>(dialog, b => b.Text == button).PerformClick();
            };
            timer.Start();
            form.OpenSettings();
            timer.Dispose();
        }

        [Fact]
        public void RemoteActionTellsTheSetupOutcome()
        {
            // The machine-wide config under CommonApplicationData is written here for each run and
            // deleted at the end.
            string machineCfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo", "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(machineCfg));

            // Not set up, and nothing to set it up with: the person is told the state.
            Support.WithMainForm(new Config(), true, form =>
            {
                // Waits for the info field to be filled before asking whether remote support can
                // be installed.
                Assert.True(Support.Pump(() => Support.Field<PcInfo>(form, "info") != null));
                Assert.False(form.CanInstallRemote);
                form.RemoteAction();
                Assert.StartsWith("Remote support: Not installed.", Support.Note(form).Text);
            });

            // Setup's /remoteagent run beside the Helper: a token the server doesn't know ends
            // with 4, a known one gets as far as the agent download, which can't install here.
            foreach (var run in new[] { new[] { "not-a-token", "isn't registered" }, new[] { Support.Enroll("ABCD-EFGH-JKLM", "test"), "couldn't be set up" } })
            {
                var cfg = new Config { TicketUrl = Support.RelayUrl, ClientToken = run[0] };
                // The same config is also written as the machine config file, serialized with
                // JavaScriptSerializer.
                File.WriteAllText(machineCfg, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(cfg));
                Support.WithMainForm(cfg, true, form =>
                {
                    Assert.True(form.CanInstallRemote);
                    form.RemoteAction();
                    // The note's text is passed as the failure message, so a wrong outcome shows
                    // what the person was told.
                    Assert.True(Support.Pump(() => Support.Note(form).Text.Contains(run[1]), 120), Support.Note(form).Text);
                });
            }
            File.Delete(machineCfg);
        }
    }
}
