/*
 * Builds a two-column window once and refills it whenever a health check finishes. A check is
 * queued on a thread-pool thread at construction, every 30 minutes, on each ShowFromTray and after
 * each quick fix. Its result comes back through BeginInvoke to ShowHealth, and the checking flag
 * keeps only one check in flight. Quick fixes and remote setup also run off the UI thread and
 * report back the same way. The tray menu, the buttons and the quick view share the public
 * actions. A close by the person only hides the window, while ExitHelper lets OnFormClosing
 * through so OnFormClosed can dispose the timer, tray icon and panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Ixrovo
{
    /// <summary>The tray icon and the full Helper window: computer details, health, quick fixes,
    /// help and the company's contact details. Closing the window only hides it to the tray.</summary>
    internal class MainForm : Form
    {
        private readonly Config cfg;
        /// <summary>
        /// The screen's horizontal DPI divided by 96, read once in the constructor. For example,
        /// 144 DPI gives 1.5, so S(22) is 33 device pixels.
        /// </summary>
        private readonly float scale;
        /// <summary>Converts 96-DPI design pixels to device pixels, as QuickPanel does.</summary>
        private int S(float v) { return (int)Math.Round(v * scale); }

        private readonly NotifyIcon tray;
        private readonly QuickPanel panel;
        /// <summary>
        /// Queues a new health check every 30 * 60 * 1000 ms, which is 30 minutes. OnFormClosed
        /// stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer recheck;
        // A /tray start keeps the window hidden until it is asked for.
        private bool allowShow;
        /// <summary>
        /// exiting lets OnFormClosing allow a real close. checking is true from the moment a check
        /// is queued until ShowHealth runs, or until BeginInvoke fails.
        /// </summary>
        private bool exiting, checking;

        /// <summary>
        /// The details of the last check that succeeded. It stays null until then, so RequestHelp,
        /// CopyDetails and RemoteAction fall back to a fresh collection or to defaults.
        /// </summary>
        private PcInfo info;
        // The open help form, shown on its own: its screenshot hides every window, and a hidden
        // modal dialog would end its modal loop.
        private TicketForm ticket;
        // The Warn and Bad items of the previous check, so a balloon only tells of new ones.
        private List<string> knownProblems = new List<string>();

        /// <summary>
        /// Keyed by the row captions written in LeftColumn. ShowHealth indexes it with the same
        /// strings, so a caption changed in only one place makes the lookup throw.
        /// </summary>
        private readonly Dictionary<string, Label> details = new Dictionary<string, Label>();
        private DiskBar disk;
        private Label freeText, note;
        private FlowLayoutPanel healthList;
        private PillButton remoteButton;
        /// <summary>
        /// Every Run button of the quick fixes. They are disabled and enabled together, so only one
        /// fix runs at a time.
        /// </summary>
        private readonly List<PillButton> fixButtons = new List<PillButton>();

        /// <summary>
        /// Column widths in 96-DPI design pixels. The table, fix and health sizes below are derived
        /// from them.
        /// </summary>
        private const int LeftWidth = 400, RightWidth = 380;

        public MainForm(Config cfg, bool startHidden)
        {
            this.cfg = cfg;
            allowShow = !startHidden;
            // Read before any size is set, because every S() call below depends on scale.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;

            Text = cfg.CompanyName + " Helper";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);
            // Sizes go through S(), so automatic scaling would enlarge them a second time.
            AutoScaleMode = AutoScaleMode.None;
            Icon = Brand.MakeIcon(S(32));

            // Both columns plus three 22-pixel gaps: the left padding of columns and each column's
            // right margin. That is 400 + 380 + 66 = 846 design pixels, or 1269 at 150%.
            int width = S(LeftWidth + RightWidth + 3 * 22);
            // The root is the form's only control and must stay Controls[0], because FitHeight
            // measures it. AutoSize makes its PreferredSize follow the content.
            var root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.White, Location = Point.Empty };
            root.Controls.Add(Ui.Header(cfg, width, scale));
            var columns = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0), Padding = new Padding(S(22), S(16), 0, S(18)), BackColor = Color.White };
            columns.Controls.Add(LeftColumn());
            columns.Controls.Add(RightColumn());
            root.Controls.Add(columns);
            Controls.Add(root);
            // The width is fixed and the height is whatever the laid-out content needs.
            ClientSize = new Size(width, root.PreferredSize.Height);

            panel = new QuickPanel(this, cfg);

            tray = new NotifyIcon { Icon = Brand.MakeIcon(S(16)), Text = cfg.CompanyName + " Helper" };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Helper", null, delegate { ShowFromTray(); });
            menu.Items.Add("Request help", null, RequestHelp);
            menu.Items.Add("Settings", null, delegate { OpenSettings(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, delegate { ExitHelper(); });
            tray.ContextMenuStrip = menu;
            // Only the left button opens a view; a right click shows the context menu.
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) TrayClicked(); };
            // The first click of a double-click has already opened the quick view; the full
            // window takes its place.
            tray.MouseDoubleClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { panel.Hide(); ShowFromTray(); } };
            tray.Visible = true;

            recheck = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
            recheck.Tick += delegate { CheckHealth(); };
            recheck.Start();

            // The handle is made now, hidden or not, so the check can hand its result back to it.
            CreateHandle();
            // The first check runs at once, so the details are filled even when the window starts
            // hidden.
            CheckHealth();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Application.Run shows its form; a /tray start stays in the tray instead.
            base.SetVisibleCore(value && allowShow);
        }

        // ----- layout -----

        private FlowLayoutPanel Column(int width)
        {
            // Equal minimum and maximum widths pin the column's width while its height grows. The
            // right margin is the 22-pixel gap after it.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, S(22), 0), MinimumSize = new Size(S(width), 0), MaximumSize = new Size(S(width), 0) };
        }

        private Label Caption(string text, int top)
        {
            Label l = Ui.Text(text, 10.5f, true, Theme.Ink);
            l.Margin = new Padding(0, S(top), 0, S(6));
            return l;
        }

        private PillButton Btn(string text, bool primary, int width)
        {
            // Width is given in design pixels and height is always 38. The 8-pixel right margin
            // spaces the buttons in a row.
            return new PillButton { Text = text, Primary = primary, Size = new Size(S(width), S(38)), Margin = new Padding(0, 0, S(8), 0) };
        }

        private Control LeftColumn()
        {
            FlowLayoutPanel c = Column(LeftWidth);
            c.Controls.Add(Caption("This computer", 0));
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(110)));
            // The two columns add up to LeftWidth: 110 for captions and 290 for values.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(LeftWidth - 110)));
            // These captions are also the keys of details.
            foreach (string name in new[] { "Computer name", "Signed in as", "Model", "Serial number", "Windows", "IP address", "Last restart" })
            {
                // The placeholder stays until a check succeeds, so it remains visible if every
                // check fails.
                Label value = Ui.Text("Checking…", 9.75f, false, Theme.Ink);
                // Caps values at the value column's width so a long value cannot widen the table.
                value.MaximumSize = new Size(S(LeftWidth - 110), 0);
                value.Margin = new Padding(0, 0, 0, S(3));
                table.Controls.Add(Ui.Text(name, 9.75f, false, Theme.Soft));
                table.Controls.Add(value);
                details[name] = value;
            }
            c.Controls.Add(table);
            disk = new DiskBar { Size = new Size(S(LeftWidth), S(12)), Margin = new Padding(0, S(10), 0, S(4)) };
            c.Controls.Add(disk);
            freeText = Ui.Text("Free space: checking…", 9f, false, Theme.Soft);
            c.Controls.Add(freeText);

            c.Controls.Add(Caption("Health", 16));
            healthList = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0), BackColor = Theme.Mist, Padding = new Padding(S(12), S(10), S(12), S(4)), MinimumSize = new Size(S(LeftWidth), 0) };
            // This placeholder is cleared by the first successful ShowHealth.
            healthList.Controls.Add(Ui.Text("Checking this computer…", 9.75f, false, Theme.Soft));
            c.Controls.Add(healthList);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0, S(14), 0, 0) };
            var help = Btn("Request help", true, 128);
            help.Click += RequestHelp;
            var copy = Btn("Copy details", false, 124);
            copy.Click += delegate { CopyDetails(true); };
            remoteButton = Btn("Remote session", false, 132);
            // The last button has no right gap, so the row is 128 + 8 + 124 + 8 + 132 = 400,
            // exactly LeftWidth.
            remoteButton.Margin = new Padding(0);
            remoteButton.Click += delegate { RemoteAction(); };
            buttons.Controls.Add(help); buttons.Controls.Add(copy); buttons.Controls.Add(remoteButton);
            c.Controls.Add(buttons);

            // Empty until Tell writes a message into it.
            note = Ui.Text("", 9f, false, Theme.Leaf);
            note.MaximumSize = new Size(S(LeftWidth), 0);
            note.Margin = new Padding(0, S(10), 0, 0);
            c.Controls.Add(note);
            return c;
        }

        private Control RightColumn()
        {
            FlowLayoutPanel c = Column(RightWidth);
            c.Controls.Add(Caption("Quick fixes", 0));
            // One row per fix, in the order Fixes.All returns them.
            foreach (Fix fix in Fixes.All())
            {
                var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, S(8)) };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(RightWidth - 90)));
                // 290 + 90 = RightWidth. The 84-pixel Run button plus its 6-pixel left margin
                // fills the 90-pixel column.
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(90)));
                var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
                text.Controls.Add(Ui.Text(fix.Name, 9.75f, true, Theme.Ink));
                Label desc = Ui.Text(fix.Description, 8.25f, false, Theme.Soft);
                desc.MaximumSize = new Size(S(RightWidth - 100), 0);
                text.Controls.Add(desc);
                Label result = Ui.Text("", 8.25f, false, Theme.Leaf);
                result.MaximumSize = new Size(S(RightWidth - 100), 0);
                result.Visible = false;
                text.Controls.Add(result);
                PillButton run = new PillButton { Text = "Run", Size = new Size(S(84), S(32)), Margin = new Padding(S(6), S(2), 0, 0) };
                // Binds each click handler to this row's own fix and result label.
                Fix f = fix;
                run.Click += delegate { RunFix(f, result); };
                fixButtons.Add(run);
                row.Controls.Add(text, 0, 0);
                row.Controls.Add(run, 1, 0);
                c.Controls.Add(row);
            }

            c.Controls.Add(Caption("Contact " + cfg.CompanyName, 12));
            // Each contact line appears only when its setting is non-empty, so an empty config
            // shows just the caption and the Settings link.
            if (!string.IsNullOrEmpty(cfg.Phone)) c.Controls.Add(Ui.Text("Phone: " + cfg.Phone, 9.75f, false, Theme.Ink));
            if (!string.IsNullOrEmpty(cfg.Email)) c.Controls.Add(Ui.Link(cfg.Email, delegate { Open("mailto:" + cfg.Email); }));
            if (!string.IsNullOrEmpty(cfg.WebsiteUrl)) c.Controls.Add(Ui.Link(cfg.WebsiteUrl, delegate { Open(cfg.WebsiteUrl); }));
            if (!string.IsNullOrEmpty(cfg.PortalUrl)) c.Controls.Add(Ui.Link("Support portal", delegate { Open(cfg.PortalUrl); }));
            if (!string.IsNullOrEmpty(cfg.RemoteSupportUrl)) c.Controls.Add(Ui.Link("Remote support page", delegate { Open(cfg.RemoteSupportUrl); }));
            if (!string.IsNullOrEmpty(cfg.HoursNote))
            {
                Label hours = Ui.Text(cfg.HoursNote, 9f, false, Theme.Soft);
                hours.MaximumSize = new Size(S(RightWidth), 0);
                c.Controls.Add(hours);
            }
            LinkLabel settings = Ui.Link("Settings", delegate { OpenSettings(); });
            settings.Margin = new Padding(0, S(12), 0, 0);
            c.Controls.Add(settings);
            // Gives every link except Settings a 4-pixel bottom gap; Settings keeps the 12-pixel
            // top gap set above. The phone and hours labels are not LinkLabels and keep their own
            // margins.
            foreach (Control link in c.Controls) if (link is LinkLabel && link != settings) link.Margin = new Padding(0, 0, 0, S(4));
            return c;
        }

        private void FitHeight()
        {
            // Wrapped health texts and fix results change the height.
            ClientSize = new Size(ClientSize.Width, Controls[0].PreferredSize.Height);
        }

        // ----- health -----

        private void CheckHealth()
        {
            // One check at a time; a window opened during a check gets that check's result.
            if (checking) return;
            checking = true;
            // Collection runs on a pool thread so the window stays responsive.
            ThreadPool.QueueUserWorkItem(delegate
            {
                PcInfo i = null;
                List<HealthItem> items = null;
                // If Collect throws, both stay null. If Check throws, i is set but items stays
                // null. ShowHealth treats either case as a failure.
                try { i = PcInfo.Collect(); items = Health.Check(i); }
                catch (Exception ex) { Log.Error("Health check failed", ex); }
                // When BeginInvoke throws, ShowHealth will never run, so the flag is cleared here
                // instead.
                try { BeginInvoke(new Action(() => ShowHealth(i, items))); }
                catch { checking = false; }
            });
        }

        private void ShowHealth(PcInfo i, List<HealthItem> items)
        {
            // Cleared before the early return, so a failed check does not block the next one.
            checking = false;
            // Nothing to show when the collection or the check failed (it was logged).
            if (items == null) return;
            info = i;
            details["Computer name"].Text = i.ComputerName;
            details["Signed in as"].Text = i.UserName;
            // An empty model or serial is shown as "Unknown".
            details["Model"].Text = i.Model.Length > 0 ? i.Model : "Unknown";
            details["Serial number"].Text = i.Serial.Length > 0 ? i.Serial : "Unknown";
            details["Windows"].Text = i.Windows;
            details["IP address"].Text = i.Ip;
            details["Last restart"].Text = i.BootText;
            disk.SetValue(i.FreeFraction);
            freeText.Text = "Free space: " + i.FreeText;

            // Layout is suspended while the rows are rebuilt, so the list is laid out once.
            healthList.SuspendLayout();
            healthList.Controls.Clear();
            foreach (HealthItem item in items)
            {
                var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 0, S(6)), BackColor = Theme.Mist };
                Panel dot = Ui.Dot(S(12), Theme.Mist);
                // The level colour travels in Tag, and the back colour matches the list's Mist
                // background.
                dot.Tag = Ui.LevelColor(item.Level);
                dot.Margin = new Padding(0, S(4), S(10), 0);
                Label text = Ui.Text(item.Title + ": " + item.Text, 9.75f, false, Theme.Ink);
                // 400 - 24 - 22 = 354. 24 is the list's left and right padding (12 + 12), and 22
                // is the dot (12) plus its right margin (10).
                text.MaximumSize = new Size(S(LeftWidth - 24 - 22), 0);
                row.Controls.Add(dot); row.Controls.Add(text);
                healthList.Controls.Add(row);
            }
            healthList.ResumeLayout();
            // Offers setup only when remote support is missing and CanInstallRemote holds,
            // matching the first branch of RemoteAction.
            remoteButton.Text = i.Remote == RemoteState.NotInstalled && CanInstallRemote ? "Set up remote" : "Remote session";
            panel.UpdateFrom(i, items, true);
            // Wrapped health texts can change the height, so it is refit after the rows are added.
            FitHeight();
            Log.Info("Health: " + string.Join(", ", items.Select(x => x.Title + " " + x.Level)));

            // Only problems the last check didn't have are told, the most severe first, one
            // balloon at a time.
            var problems = Health.Problems(items);
            // The key joins title and level, so a Storage item that goes from Warn to Bad counts
            // as new even though its title is unchanged.
            HealthItem fresh = problems.FirstOrDefault(x => !knownProblems.Contains(x.Title + " " + x.Level));
            // Replaced even when notifications are off, so switching them on later does not
            // announce old problems. A problem that clears and later returns is told again.
            knownProblems = problems.Select(x => x.Title + " " + x.Level).ToList();
            if (fresh != null && Program.Prefs.Notify)
                tray.ShowBalloonTip(10000, fresh.Title, fresh.Text, fresh.Level == Level.Bad ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        // ----- quick fixes -----

        private void RunFix(Fix fix, Label result)
        {
            // A fix with no Confirm runs without asking.
            if (fix.Confirm != null && !fix.Confirm(this)) { Log.Info("Quick fix \"" + fix.Name + "\" cancelled"); return; }
            // All Run buttons are disabled until the result comes back, so a second fix cannot
            // start meanwhile.
            foreach (PillButton b in fixButtons) b.Enabled = false;
            result.Text = "Working on it…";
            result.Visible = true;
            Log.Info("Quick fix \"" + fix.Name + "\" started");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string outcome;
                try { outcome = fix.Run(); }
                catch (Exception ex)
                {
                    Log.Error("Quick fix \"" + fix.Name + "\" failed", ex);
                    // The exception's message is folded into the text shown under the fix.
                    outcome = "That didn't work on this computer (" + ex.Message + "). Use Request help and we'll take a look.";
                }
                Log.Info("Quick fix \"" + fix.Name + "\": " + outcome);
                try
                {
                    // Back on the UI thread, the buttons are re-enabled and the outcome is shown.
                    // The health is then rechecked; if a check is already running, that check's
                    // result is the one shown.
                    BeginInvoke(new Action(() =>
                    {
                        foreach (PillButton b in fixButtons) b.Enabled = true;
                        result.Text = outcome;
                        FitHeight();
                        CheckHealth();
                    }));
                }
                catch { }
            });
        }

        // ----- actions the quick view shares -----

        /// <summary>Shows, restores and activates the full window.</summary>
        public void ShowFromTray()
        {
            // Set before Show, otherwise SetVisibleCore keeps the window hidden.
            allowShow = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // Every opening also refreshes the details and health.
            CheckHealth();
        }

        /// <summary>Says something to the person in the full window, which opens for it.</summary>
        private void Tell(string text)
        {
            note.Text = text;
            FitHeight();
            // Opens the window so the note is actually seen.
            ShowFromTray();
        }

        private string HowToReach()
        {
            var ways = new List<string>();
            if (!string.IsNullOrEmpty(cfg.Phone)) ways.Add("call " + cfg.Phone);
            if (!string.IsNullOrEmpty(cfg.Email)) ways.Add("email " + cfg.Email);
            // Returns an empty string when neither phone nor email is set. Otherwise it starts
            // with a space so it can be appended, for example " To reach <company>, call <phone>
            // or email <email>."
            return ways.Count == 0 ? "" : " To reach " + cfg.CompanyName + ", " + string.Join(" or ", ways) + ".";
        }

        /// <summary>
        /// Has the EventHandler shape, so it is attached directly to the tray menu and the button.
        /// </summary>
        public void RequestHelp(object sender, EventArgs e)
        {
            // With no finished check, the details are collected synchronously on the UI thread.
            PcInfo i = info ?? PcInfo.Collect();
            if (cfg.CanSendTickets)
            {
                // Only one help form exists at a time; a second request restores and activates it.
                if (ticket != null) { ticket.WindowState = FormWindowState.Normal; ticket.Activate(); return; }
                Log.Info("Opening the help request form");
                ticket = new TicketForm(cfg, i, "", "");
                // Disposing and clearing the field lets the next request build a new form.
                ticket.FormClosed += delegate { ticket.Dispose(); ticket = null; };
                ticket.Show();
                return;
            }
            Log.Info("No ticket settings: opening a pre-filled email to " + cfg.Email);
            // Without ticket settings, an email link is opened instead, with the computer name in
            // the subject and the details text as the body.
            try { Process.Start(Tickets.MailTo(cfg, "Help request (" + i.ComputerName + ")", i.ToText())); }
            catch (Exception ex)
            {
                Log.Warn("Couldn't open an email program: " + ex.Message);
                Tell("No email app opened on this computer." + HowToReach());
            }
        }

        /// <summary>
        /// tell decides whether the full window opens with a confirmation note. A clipboard failure
        /// is only logged.
        /// </summary>
        public void CopyDetails(bool tell)
        {
            try
            {
                Clipboard.SetText((info ?? PcInfo.Collect()).ToText());
                Log.Info("Computer details copied to the clipboard");
                if (tell) Tell("Computer details copied. Paste them into an email or message.");
            }
            catch (Exception ex) { Log.Warn("Couldn't copy the details: " + ex.Message); }
        }

        /// <summary>
        /// The setup copy is looked for in the Helper's own base directory.
        /// </summary>
        private static string SetupCopy { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvtaTo.exe"); } }

        /// <summary>Setup leaves a copy of itself beside the Helper, and its /remoteagent run needs
        /// the saved relay and token.</summary>
        public bool CanInstallRemote { get { return File.Exists(SetupCopy) && cfg.CanSendTickets; } }

        public void RemoteAction()
        {
            // Before any check has succeeded, remote support is treated as not installed.
            RemoteState state = info == null ? RemoteState.NotInstalled : info.Remote;
            // The order is: set up when possible, else the configured support page, else a note
            // with the state. With no check yet and no page, the note reads "Remote support: Not
            // installed." followed by the contact line.
            if (state == RemoteState.NotInstalled && CanInstallRemote) { SetUpRemote(); return; }
            if (!string.IsNullOrEmpty(cfg.RemoteSupportUrl)) { Open(cfg.RemoteSupportUrl); return; }
            Tell("Remote support: " + (info ?? new PcInfo()).RemoteText + "." + HowToReach());
        }

        private void SetUpRemote()
        {
            Log.Info("Setting up remote support with " + SetupCopy);
            // Stays disabled until the setup process has ended and its outcome is shown.
            remoteButton.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                int code;
                try
                {
                    // The runas verb with shell execute asks for elevation. The pool thread then
                    // waits for the process and takes its exit code.
                    using (Process p = Process.Start(new ProcessStartInfo(SetupCopy, "/remoteagent") { UseShellExecute = true, Verb = "runas" }))
                    {
                        p.WaitForExit();
                        code = p.ExitCode;
                    }
                }
                // Refusing the administrator prompt lands here too.
                catch (Exception ex) { Log.Warn("Couldn't start remote support setup: " + ex.Message); code = -1; }
                Log.Info("Remote support setup ended with " + code);
                // Exit codes 0, 2 and 4 each get their own message. Any other code, including the
                // -1 set when the start failed, gets the general one.
                string outcome =
                    code == 0 ? "Remote support is set up. " + cfg.CompanyName + " can connect when you ask for help."
                    : code == 2 ? "Setting up remote support needs an administrator. Use Request help and we'll set it up for you."
                    : code == 4 ? "This computer isn't registered with " + cfg.CompanyName + ", so remote support can't be set up. Use Request help and we'll sort it out."
                    : "Remote support couldn't be set up. Use Request help and we'll take a look.";
                // The button is re-enabled and the outcome shown on the UI thread. Tell also opens
                // the window.
                try { BeginInvoke(new Action(() => { remoteButton.Enabled = true; Tell(outcome); })); }
                catch { }
            });
        }

        private void Open(string target)
        {
            // A failure is logged, then shown in the window together with the contact details.
            try { Process.Start(target); Log.Info("Opened " + target); }
            catch (Exception ex)
            {
                Log.Warn("Couldn't open " + target + ": " + ex.Message);
                Tell("Couldn't open " + target + " on this computer." + HowToReach());
            }
        }

        public void OpenSettings()
        {
            // The dialog is built fresh on each call and disposed when it closes.
            using (var f = new Form())
            {
                f.Text = cfg.CompanyName + " Helper settings";
                f.Font = Font; f.BackColor = Color.White; f.Icon = Icon;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                // Sizes go through S() here too, so automatic scaling is off.
                f.AutoScaleMode = AutoScaleMode.None;
                var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(S(22), S(18), S(22), S(18)), Location = Point.Empty };
                var quick = new CheckBox { Text = "A click on the tray icon opens the quick view (off: the full window)", AutoSize = true, Checked = Program.Prefs.QuickViewOnClick };
                var signIn = new CheckBox { Text = "Start the Helper when I sign in", AutoSize = true, Checked = Program.Prefs.StartAtSignIn };
                var notify = new CheckBox { Text = "Tell me when something needs a look", AutoSize = true, Checked = Program.Prefs.Notify };
                list.Controls.Add(quick); list.Controls.Add(signIn); list.Controls.Add(notify);
                var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Margin = new Padding(0, S(14), 0, 0) };
                PillButton ok = Btn("OK", true, 110), cancel = Btn("Cancel", false, 110);
                ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
                actions.Controls.Add(ok); actions.Controls.Add(cancel);
                list.Controls.Add(actions);
                f.Controls.Add(list);
                f.ClientSize = list.PreferredSize;
                // Enter means OK and Escape means Cancel.
                f.AcceptButton = ok; f.CancelButton = cancel;
                // The main window owns the dialog only when it is visible. Cancel or closing the
                // dialog leaves every preference unchanged.
                if (f.ShowDialog(Visible ? this : null) != DialogResult.OK) return;
                Program.Prefs.QuickViewOnClick = quick.Checked;
                Program.Prefs.StartAtSignIn = signIn.Checked;
                Program.Prefs.Notify = notify.Checked;
                // All three choices are saved together, only after OK.
                Program.Prefs.Save();
            }
        }

        // ----- tray -----

        private void TrayClicked()
        {
            // With the quick view turned off, a click opens the full window.
            if (!Program.Prefs.QuickViewOnClick) { ShowFromTray(); return; }
            // A click on the icon while the quick view is open first takes the focus from it,
            // which hides it: that click closes the view rather than opening it again.
            if ((DateTime.Now - panel.HiddenAt).TotalMilliseconds < 500) return;
            // The quick view opens next to the pointer.
            panel.ShowNear(Cursor.Position);
        }

        private void ExitHelper()
        {
            Log.Info("Exit chosen from the tray menu");
            // Set before Close so OnFormClosing lets this close through.
            exiting = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window's close button only hides it; the Helper stays in the tray.
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped first so no tick queues a check on a closing form.
            recheck.Stop();
            // Hiding before Dispose takes the icon out of the notification area at once.
            tray.Visible = false;
            tray.Dispose();
            panel.Dispose();
            base.OnFormClosed(e);
        }
    }
}
