/*
 * A Windows Forms wizard collects install or removal choices into the shared SetupOptions, then
 * runs an Installer on a background task and reports the outcome. The constructor builds a fixed
 * header and footer and stacks page panels in one host. Install mode uses welcome, company,
 * components, progress and done pages; removal mode uses confirm, progress and done. Go shows one
 * page and paints its headline pair from the panel's Tag. Pages are told apart by which shared
 * control they contain, not by index. NextClicked validates the current page and writes its
 * choices into o; reaching the progress page starts the run, whose progress and log lines come
 * back through BeginInvoke before the done page shows the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ixrovo
{
    // ============================================================ the wizard =====

    internal class SetupForm : Form
    {
        /// <summary>
        /// The options object the validation methods write into and the Installer is built from, so
        /// the run sees what the pages last wrote.
        /// </summary>
        private readonly SetupOptions o;
        /// <summary>
        /// DPI factor relative to 96 dpi that S applies to every layout number; at 144 dpi it is
        /// 1.5, so S(600) gives 900.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Stays 3 unless Start stores the Installer's result, and ShowResult reads 3 as a
        /// cancelled setup.
        /// </summary>
        public int ExitCode = 3;

        private readonly Panel header, footer, pageHost;
        private readonly List<Panel> pages = new List<Panel>();
        private readonly PillButton back, next, cancelBtn;
        /// <summary>
        /// Painted by the header's Paint handler and replaced by Go on every page change.
        /// </summary>
        private string headline = "", subline = "";
        private int page;

        // shared controls
        private TextBox codeBox, relayBox;
        private Label codeResult;
        private CheckBox noCode;
        /// <summary>
        /// True only after a successful relay check of the code as currently typed; any edit to
        /// codeBox resets it.
        /// </summary>
        private bool codeChecked;
        private CheckBox cHelper, cRmm, cRemote, cStartup;
        private RadioButton tWork, tServer;
        private TextBox dirBox;
        private ProgressBar bar;
        private Label stepLabel;
        private TextBox logView;
        private Label doneTitle, doneText;
        private CheckBox launchNow;
        private LinkLabel openLog;

        /// <summary>
        /// Created for each run in Start and cancelled from OnFormClosing when the user stops a
        /// running install.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// running covers the time the Installer task is active; finished marks that a run has
        /// ended, which only affects the closing log message.
        /// </summary>
        private bool running, finished;

        public SetupForm(SetupOptions o)
        {
            this.o = o;
            // The scale must be measured before any S call, because every size and position below
            // goes through it.
            using (Graphics probe = CreateGraphics()) scale = probe.DpiX / 96f;
            Text = o.Uninstall ? "Remove Ixrovo Helper" : "EvtaTo";
            Font = new Font("Segoe UI", 9.75f);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Sizes are already multiplied through S, so automatic scaling is turned off to keep
            // it from applying on top.
            AutoScaleMode = AutoScaleMode.None;
            Icon = Brand.MakeIcon(S(32));
            ClientSize = new Size(S(600), S(470));

            header = new Panel { Dock = DockStyle.Top, Height = S(84), BackColor = Theme.Ink };
            // Both fonts are created once and captured by the Paint handler instead of being
            // rebuilt on each repaint.
            var hf = new Font("Segoe UI Semibold", 14f); var sf = new Font("Segoe UI", 9.75f);
            header.Paint += (s, e) =>
            {
                Brand.DrawLogo(e.Graphics, S(22), S(20), S(44), Theme.Ink);
                TextRenderer.DrawText(e.Graphics, headline, hf, new Point(S(80), S(16)), Color.White, TextFormatFlags.Left | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, subline, sf, new Point(S(82), S(48)), Color.FromArgb(183, 211, 196), TextFormatFlags.Left | TextFormatFlags.NoPrefix);
            };

            footer = new Panel { Dock = DockStyle.Bottom, Height = S(64), BackColor = Color.White };
            footer.Paint += (s, e) => { using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
            back = Pill("Back", false); next = Pill("Next", true); cancelBtn = Pill("Cancel", false);
            // At scale 1 with a 600-wide client, Next sits at x 468 and Back at 348, leaving a
            // 10-pixel gap between them.
            int pw = S(110), ph = S(38), top = S(13);
            cancelBtn.SetBounds(S(22), top, pw, ph);
            next.SetBounds(ClientSize.Width - S(22) - pw, top, pw, ph);
            back.SetBounds(ClientSize.Width - S(22) - pw * 2 - S(10), top, pw, ph);
            footer.Controls.AddRange(new Control[] { back, next, cancelBtn });
            // Go ignores an index below zero, and Back is hidden on the first page anyway.
            back.Click += (s, e) => Go(page - 1);
            next.Click += (s, e) => NextClicked();
            // Cancel only asks to close; OnFormClosing decides whether a running setup is stopped
            // or the form really closes.
            cancelBtn.Click += (s, e) => Close();

            pageHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(28), S(20), S(28), S(10)), BackColor = Color.White };
            // pageHost is added before the header and footer so it is docked last and fills only
            // the space they leave.
            Controls.Add(pageHost);
            Controls.Add(footer);
            Controls.Add(header);

            if (o.Uninstall)
            {
                pages.Add(UninstallPage());
                pages.Add(ProgressPage());
                pages.Add(DonePage());
            }
            else
            {
                pages.Add(WelcomePage());
                pages.Add(CompanyPage());
                pages.Add(ComponentsPage());
                pages.Add(ProgressPage());
                pages.Add(DonePage());
            }
            // Every page is a Fill panel in the same host, and Go keeps exactly one of them
            // visible.
            foreach (Panel p in pages) { p.Dock = DockStyle.Fill; p.Visible = false; pageHost.Controls.Add(p); }
            Go(0);
        }

        /// <summary>
        /// Rounds to the nearest pixel, so S(22) at scale 1.25 gives 28.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * scale); }

        private PillButton Pill(string text, bool primary) { return new PillButton { Text = text, Primary = primary }; }

        private Panel NewPage() { return new Panel { BackColor = Color.White }; }

        private Label AddText(Panel p, string text, int y, Color color, float size = 9.75f, bool bold = false)
        {
            Label l = new Label();
            // The width limit is the client width minus the host's 28 + 28 padding, so text wraps
            // inside the page.
            l.Text = text; l.AutoSize = true; l.MaximumSize = new Size(ClientSize.Width - S(56), 0);
            l.Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size);
            l.ForeColor = color; l.Location = new Point(0, y); l.UseMnemonic = false;
            // Mono sizes an AutoSize label to one line whatever its MaximumSize, which cuts off
            // wrapped text; the wrapped height is kept as its minimum.
            EventHandler fit = delegate { l.MinimumSize = new Size(0, l.GetPreferredSize(new Size(l.MaximumSize.Width, 0)).Height); };
            // fit runs once now and again on every text change, so labels filled in later, such as
            // codeResult and doneText, re-measure their wrapped height.
            l.TextChanged += fit; fit(l, EventArgs.Empty);
            p.Controls.Add(l);
            return l;
        }

        private CheckBox Check(Panel p, string text, int x, int y, bool on)
        {
            CheckBox c = new CheckBox { Text = text, AutoSize = true, Checked = on, Location = new Point(x, y), ForeColor = Theme.Ink };
            p.Controls.Add(c);
            return c;
        }

        // ----- pages -----

        private Panel WelcomePage()
        {
            // Go casts the Tag to a two-string array: headline first, subline second.
            Panel p = NewPage(); p.Tag = new[] { "Welcome", "Ixrovo support tools for this computer" };
            AddText(p, "This sets up Ixrovo support on this computer:", 0, Theme.Ink, 10.5f, true);
            int y = S(34);
            string[][] items = new[]
            {
                new[] { "Ixrovo Helper", "A small app in the corner of the taskbar for computer details, quick fixes and asking for help." },
                new[] { "Monitoring and updates", "The Tactical RMM agent, so Ixrovo can keep the computer patched and healthy." },
                new[] { "Remote support", "Lets Ixrovo connect to fix things when you ask for help." },
            };
            foreach (string[] it in items)
            {
                AddText(p, it[0], y, Theme.Ink, 9.75f, true);
                // The next item starts S(12) below the description's bottom, so a description that
                // wraps to more lines pushes later items down.
                y = AddText(p, it[1], y + S(20), Theme.Soft, 9.75f).Bottom + S(12);
            }
            AddText(p, "You'll need the enrollment code Ixrovo gave your company. Setup keeps a log of everything it does in " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo", "Logs") + ".", y + S(6), Theme.Soft, 9f);
            return p;
        }

        private Panel CompanyPage()
        {
            Panel p = NewPage(); p.Tag = new[] { "Your company", "Which company does this computer belong to?" };
            AddText(p, "Enrollment code", 0, Theme.Ink, 9.75f, true);
            // The box upper-cases input and starts with any code already in the options.
            codeBox = new TextBox { Location = new Point(0, S(24)), Width = S(260), CharacterCasing = CharacterCasing.Upper, Font = new Font("Consolas", 13f), Text = o.Code };
            // Any edit discards a previous check result and clears its message.
            codeBox.TextChanged += delegate { codeChecked = false; codeResult.Text = ""; };
            p.Controls.Add(codeBox);
            PillButton check = Pill("Check code", false);
            check.SetBounds(S(272), S(22), S(120), S(36));
            check.Click += delegate { CheckCode(); };
            p.Controls.Add(check);
            codeResult = AddText(p, "", S(66), Theme.Leaf, 10f, true);
            AddText(p, "It looks like ABCD-EFGH-JKLM. Your IT contact at Ixrovo can give you one.", S(94), Theme.Soft, 9f);

            // Ticking this disables the code box; ValidateCompany then empties o.Code and
            // ValidateComponents drops both agents.
            noCode = Check(p, "I don't have a code. Install the Helper only (no company, tickets go by email).", 0, S(130), false);
            noCode.MaximumSize = new Size(ClientSize.Width - S(56), 0);
            noCode.CheckedChanged += delegate { codeBox.Enabled = !noCode.Checked; };

            AddText(p, "Ixrovo server", S(186), Theme.Ink, 9f, true);
            relayBox = new TextBox { Location = new Point(0, S(206)), Width = S(392), Text = o.RelayUrl };
            p.Controls.Add(relayBox);
            AddText(p, "Leave this as it is unless Ixrovo tells you otherwise.", S(234), Theme.Soft, 8.25f);
            return p;
        }

        private Panel ComponentsPage()
        {
            Panel p = NewPage(); p.Tag = new[] { "What to install", "Choose the parts and where the Helper goes" };
            // An empty state string is treated as "not present"; anything else marks the agent as
            // already installed.
            string rmmPresent = Installer.ServiceState(Installer.RmmService);
            string remotePresent = Installer.ServiceState(Installer.RemoteService);
            cHelper = Check(p, "Ixrovo Helper (tray app)", 0, 0, o.Helper);
            // The agent box starts ticked only when the options ask for it and the service isn't
            // already there.
            cRmm = Check(p, "Tactical RMM agent (monitoring and updates)" + (rmmPresent != "" ? "  - already installed" : ""), 0, S(30), o.Rmm && rmmPresent == "");
            // Any agent type other than exactly "server" selects Workstation.
            tWork = new RadioButton { Text = "Workstation", AutoSize = true, Location = new Point(S(24), S(56)), Checked = o.AgentType != "server" };
            tServer = new RadioButton { Text = "Server", AutoSize = true, Location = new Point(S(140), S(56)), Checked = o.AgentType == "server" };
            p.Controls.Add(tWork); p.Controls.Add(tServer);
            cRemote = Check(p, "Ixrovo Remote Support agent" + (remotePresent != "" ? "  - already installed" : ""), 0, S(88), o.Remote && remotePresent == "");
            // Toggling the agent box enables or disables the agent type choice.
            cRmm.CheckedChanged += delegate { tWork.Enabled = tServer.Enabled = cRmm.Checked; };

            AddText(p, "Helper install folder", S(132), Theme.Ink, 9.75f, true);
            string current = Installer.InstalledDir();
            // An existing install folder is preferred over the folder given in the options.
            dirBox = new TextBox { Location = new Point(0, S(156)), Width = S(420), Text = current.Length > 0 ? current : o.InstallDir };
            p.Controls.Add(dirBox);
            PillButton browse = Pill("Browse…", false);
            browse.SetBounds(S(430), S(152), S(110), S(32));
            browse.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "Choose where to install Ixrovo Helper";
                    // The dialog opens at the typed folder if it exists, otherwise at Program
                    // Files.
                    f.SelectedPath = Directory.Exists(dirBox.Text) ? dirBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // Appends Ixrovo\Helper unless the chosen folder already ends with it:
                    // C:\Tools becomes C:\Tools\Ixrovo\Helper.
                    if (f.ShowDialog(this) == DialogResult.OK)
                        dirBox.Text = f.SelectedPath.EndsWith("Ixrovo\\Helper", StringComparison.OrdinalIgnoreCase) ? f.SelectedPath : Path.Combine(f.SelectedPath, "Ixrovo", "Helper");
                }
            };
            p.Controls.Add(browse);
            cStartup = Check(p, "Start the Helper when anyone signs in", 0, S(196), o.StartWithWindows);
            // The Helper box gates the folder box, Browse and the sign-in option together.
            cHelper.CheckedChanged += delegate { dirBox.Enabled = browse.Enabled = cStartup.Enabled = cHelper.Checked; };
            AddText(p, "Agents install to their own folders. A log is saved to C:\\ProgramData\\Ixrovo\\Logs.", S(236), Theme.Soft, 8.25f);
            return p;
        }

        private Panel ProgressPage()
        {
            // The progress page is shared by both modes, and only its headline differs.
            Panel p = NewPage(); p.Tag = new[] { o.Uninstall ? "Removing" : "Installing", "This usually takes a minute or two" };
            stepLabel = AddText(p, "Starting…", 0, Theme.Ink, 10f, true);
            // The bar and the log view use the same width as wrapped labels, matching the host
            // padding.
            bar = new ProgressBar { Location = new Point(0, S(28)), Width = ClientSize.Width - S(56), Height = S(14), Style = ProgressBarStyle.Continuous };
            p.Controls.Add(bar);
            logView = new TextBox
            {
                Location = new Point(0, S(56)), Width = ClientSize.Width - S(56), Height = S(206),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false,
                Font = new Font("Consolas", 8.25f), BackColor = Theme.Mist, BorderStyle = BorderStyle.FixedSingle,
            };
            p.Controls.Add(logView);
            return p;
        }

        private Panel DonePage()
        {
            Panel p = NewPage(); p.Tag = new[] { "Done", "" };
            doneTitle = AddText(p, "", 0, Theme.Ink, 12f, true);
            doneText = AddText(p, "", S(36), Theme.Ink);
            // Ticked by default when installing; ShowResult hides it unless the Helper really went
            // in.
            launchNow = Check(p, "Open Ixrovo Helper now", 0, S(220), !o.Uninstall);
            openLog = new LinkLabel { Text = "Open the setup log", AutoSize = true, Location = new Point(0, S(252)), LinkColor = Theme.Leaf };
            // The log path is quoted so spaces survive, and any failure to start Notepad is
            // ignored.
            openLog.LinkClicked += (s, e) => { try { Process.Start("notepad.exe", "\"" + Log.FilePath + "\""); } catch { } };
            p.Controls.Add(openLog);
            return p;
        }

        private Panel UninstallPage()
        {
            Panel p = NewPage(); p.Tag = new[] { "Remove Ixrovo Helper", "" };
            AddText(p, "This removes Ixrovo Helper from this computer.", 0, Theme.Ink, 10.5f, true);
            var agents = Check(p, "Also remove the Tactical RMM and Ixrovo Remote Support agents", 0, S(40), o.RemoveAgents);
            // This page has no validation step, so the choice is written into the options as soon
            // as it changes.
            agents.CheckedChanged += delegate { o.RemoveAgents = agents.Checked; };
            AddText(p, "Remove the agents only if this computer is leaving Ixrovo's care. Afterwards, delete it from the Tactical RMM and remote support dashboards too.", S(72), Theme.Soft, 9f);
            AddText(p, "Logs stay in C:\\ProgramData\\Ixrovo\\Logs.", S(130), Theme.Soft, 9f);
            return p;
        }

        // ----- navigation -----

        private void Go(int index)
        {
            // Out-of-range indexes do nothing, which keeps Back on the first page and Next on the
            // last page harmless.
            if (index < 0 || index >= pages.Count) return;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == index;
            page = index;
            string[] t = (string[])pages[index].Tag;
            headline = t[0]; subline = t[1];
            header.Invalidate();

            // bar lives only on the progress page and doneTitle only on the done page, so
            // containment identifies them in both page lists.
            bool isProgress = pages[index].Controls.Contains(bar);
            bool isDone = pages[index].Controls.Contains(doneTitle);
            // The page right before the progress page gets the action label: the components page
            // in install mode and the confirm page in removal mode.
            bool isLast = !isProgress && !isDone && index + 1 < pages.Count && pages[index + 1].Controls.Contains(bar);
            back.Visible = index > 0 && !isProgress && !isDone;
            next.Text = isDone ? "Finish" : (isLast ? (o.Uninstall ? "Remove" : "Install") : "Next");
            // During the run Back is hidden and Next is disabled, so only Cancel stays usable.
            next.Enabled = !isProgress;
            cancelBtn.Visible = !isDone;
            // Re-enables Cancel, which OnFormClosing disables after a stop request.
            cancelBtn.Enabled = true;
            // Pressing Enter triggers Next on every page.
            AcceptButton = next;
        }

        private void NextClicked()
        {
            Panel p = pages[page];
            // On the done page, Finish opens the Helper only when that option is shown and ticked,
            // then closes the form.
            if (p.Controls.Contains(doneTitle)) { if (launchNow.Visible && launchNow.Checked) LaunchHelper(); Close(); return; }
            if (p.Controls.Contains(codeBox) && !ValidateCompany()) return;
            if (p.Controls.Contains(cHelper) && !ValidateComponents()) return;
            Go(page + 1);
            // Moving onto the progress page starts the run at once; Go has already disabled Next
            // there.
            if (pages[page].Controls.Contains(bar)) Start();
        }

        // ----- company page -----

        private async void CheckCode()
        {
            o.RelayUrl = relayBox.Text.Trim().TrimEnd('/');
            if (codeBox.Text.Trim().Length == 0) { codeResult.ForeColor = Theme.Red; codeResult.Text = "Type the code first."; return; }
            codeResult.ForeColor = Theme.Soft; codeResult.Text = "Checking…";

            var body = new Dictionary<string, object>();
            string code = codeBox.Text.Trim();
            body.Add("code", code);
            body.Add("check", true);
            string error = "";
            // The relay call runs on the thread pool so the window stays responsive, and the await
            // returns to the UI thread before the labels are touched.
            Dictionary<string, object> r = await Task.Run(() => Relay.Post(o.RelayUrl + "/enroll", body, out error));
            // A code edited while the check ran was cleared by TextChanged; this answer isn't for it.
            if (codeBox.Text.Trim() != code) return;
            // Any non-null reply counts as a valid code and shows the company name it returns;
            // otherwise the error text from the call is shown.
            if (r != null) { codeChecked = true; codeResult.ForeColor = Theme.Leaf; codeResult.Text = "✓  " + Relay.Str(r, "company"); Log.Info("Code checked: " + Relay.Str(r, "company")); }
            else { codeChecked = false; codeResult.ForeColor = Theme.Red; codeResult.Text = error; }
        }

        /// <summary>
        /// Writes the relay URL and code into the options and decides whether the company page may
        /// be left.
        /// </summary>
        private bool ValidateCompany()
        {
            o.RelayUrl = relayBox.Text.Trim().TrimEnd('/');
            if (noCode.Checked) { o.Code = ""; return true; }
            o.Code = codeBox.Text.Trim();
            if (o.Code.Length == 0) { codeResult.ForeColor = Theme.Red; codeResult.Text = "Enter the code, or tick the box below to install the Helper only."; return false; }
            // CheckCode is fire-and-forget here, so this click returns false at once; once the
            // check succeeds, the next click passes.
            if (!codeChecked) { CheckCode(); return false; }
            return true;
        }

        private bool ValidateComponents()
        {
            o.Helper = cHelper.Checked;
            // Agents need a code, so they are turned off without one even if their boxes are
            // ticked.
            o.Rmm = cRmm.Checked && !noCode.Checked;
            o.Remote = cRemote.Checked && !noCode.Checked;
            o.AgentType = tServer.Checked ? "server" : "workstation";
            o.StartWithWindows = cStartup.Checked;
            o.InstallDir = dirBox.Text.Trim();
            if (!o.Helper && !o.Rmm && !o.Remote) { MessageBox.Show(this, "Choose at least one thing to install.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            if (o.Helper)
            {
                // The folder must be rooted and free of invalid characters before GetFullPath
                // normalises it; any exception, including the one thrown here, shows the warning,
                // so "Tools\Helper" is rejected.
                try { if (!Path.IsPathRooted(o.InstallDir) || o.InstallDir.IndexOfAny(Path.GetInvalidPathChars()) >= 0) throw new ArgumentException(); o.InstallDir = Path.GetFullPath(o.InstallDir); }
                catch { MessageBox.Show(this, "That install folder isn't a valid path.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            }
            // Only informs; the page still passes, with the agents already dropped above.
            if (noCode.Checked && (cRmm.Checked || cRemote.Checked))
                MessageBox.Show(this, "Without an enrollment code only the Helper is installed. The agents need a code.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // ----- run -----

        private async void Start()
        {
            // Set before anything else so that closing during the run asks before stopping.
            running = true;
            cts = new CancellationTokenSource();
            // Log lines arrive through this handler until OnFormClosing unsubscribes it.
            Log.Written += AppendLog;
            // Lines already in the log file are shown first, and new ones are appended as they are
            // written.
            foreach (string line in File.Exists(Log.FilePath) ? File.ReadAllLines(Log.FilePath) : new string[0]) logView.AppendText(line + Environment.NewLine);
            Installer inst = new Installer(o);
            inst.Progress += ShowStep;
            // Only Install receives the cancellation token; Uninstall is called without one.
            ExitCode = await Task.Run(() => o.Uninstall ? inst.Uninstall() : inst.Install(cts.Token));
            running = false; finished = true;
            ShowResult(inst);
            // After the result is filled in, the wizard moves on to the done page.
            Go(page + 1);
        }

        private void AppendLog(string line)
        {
            // Log lines can be written from the worker thread, so the append is marshalled to the
            // UI thread; if BeginInvoke throws, the line is dropped.
            try { BeginInvoke(new Action(() => logView.AppendText(line + Environment.NewLine))); } catch { }
        }

        private void ShowStep(string text, int pct)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    stepLabel.Text = text;
                    // Clamped to the bar's 0–100 range, so 120 shows as 100 and -5 as 0, because
                    // ProgressBar rejects values outside its range.
                    bar.Value = Math.Max(0, Math.Min(100, pct));
                }));
            }
            catch { }
        }

        private void ShowResult(Installer inst)
        {
            bool good = ExitCode == 0;
            // Exit code 3 reads as cancelled, 0 as success, and anything else as a partial
            // failure; a cancelled run also gets the red title colour.
            doneTitle.Text = ExitCode == 3 ? "Setup was cancelled"
                           : good ? (o.Uninstall ? "Ixrovo Helper has been removed" : "Ixrovo is set up on this computer")
                           : "Some parts didn't work";
            doneTitle.ForeColor = good ? Theme.Leaf : Theme.Red;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (inst.Company.Length > 0) sb.AppendLine("Company: " + inst.Company).AppendLine();
            // Each step line gets ✓ for Done, – for Skipped and ✗ for any other result, plus its
            // detail after a colon.
            foreach (StepReport r in inst.Report)
                sb.AppendLine((r.Result == StepResult.Done ? "✓  " : (r.Result == StepResult.Skipped ? "–  " : "✗  ")) + r.Name + (string.IsNullOrEmpty(r.Detail) ? "" : ": " + r.Detail));
            if (!good && ExitCode != 3)
                sb.AppendLine().AppendLine("Send the setup log to Ixrovo so we can sort it out.");
            doneText.Text = sb.ToString();

            // The launch option is offered only after a real, successful install that included the
            // Helper, not in a WhatIf run.
            bool helperInstalled = !o.Uninstall && good && o.Helper && !o.WhatIf;
            launchNow.Visible = helperInstalled;
            // The report's height varies with its length, so the checkbox and the log link are
            // moved below it.
            launchNow.Top = doneText.Bottom + S(14);
            openLog.Top = (helperInstalled ? launchNow.Bottom : doneText.Bottom) + S(12);
        }

        /// <summary>Start the installed Helper through explorer.exe so it opens for the signed-in user.</summary>
        private void LaunchHelper()
        {
            // Relies on o.InstallDir, which ValidateComponents turned into a full path.
            string exe = Path.Combine(o.InstallDir, "IxrovoHelper.exe");
            // A missing executable is skipped silently.
            if (!File.Exists(exe)) return;
            try { Process.Start("explorer.exe", "\"" + exe + "\""); Log.Info("Opened the Helper for the signed-in user"); }
            catch (Exception ex) { Log.Warn("Couldn't open the Helper: " + ex.Message); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While running, Yes cancels the token but keeps the form open, so Start can finish
            // and still show the done page; Cancel is disabled to stop a repeated request.
            if (running)
            {
                if (MessageBox.Show(this, "Stop setup? Anything already installed stays installed.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
                Log.Warn("Cancel requested by the user");
                cts.Cancel();
                cancelBtn.Enabled = false;
                e.Cancel = true;
                return;
            }
            if (!finished) Log.Info("Setup closed before installing anything");
            // Unsubscribing stops Log from calling into the form after it has closed.
            Log.Written -= AppendLog;
            base.OnFormClosing(e);
        }
    }
}
