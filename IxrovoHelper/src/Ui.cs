/*
 * Builds the pop-up tray panel and the small drawing helpers it shares. Ui supplies DPI-scaled
 * header, text, link and status-dot controls. A status dot keeps its fill colour in Tag, so
 * updating one means setting Tag and then invalidating it. QuickPanel stacks a header, a status
 * card, action buttons, a note line and a footer in nested auto-sizing panels, all measured in
 * 96-DPI units times the screen scale. UpdateFrom takes the result of a health check and ShowNear
 * pops the panel up by the taskbar. The panel hides itself when it loses focus or on Escape, and
 * most buttons hide it before handing off to MainForm.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ixrovo
{
    internal static class Ui
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>Windows 11 rounds the tray panel for us; we just have to ask.</summary>
        public static void RoundCorners(IntPtr hwnd)
        {
            // The returned HRESULT is ignored and exceptions are swallowed, so where the call is
            // not supported the window simply keeps its corners.
            try { int round = 2; DwmSetWindowAttribute(hwnd, 33, ref round, 4); } catch { }
        }

        /// <summary>Simple coloured status dot; its colour is kept in Tag so it can be repainted later.</summary>
        public static Panel Dot(int size, Color back)
        {
            // back only fills the square behind the circle. The circle itself is painted from Tag,
            // which starts as Theme.Disabled whatever back is. Callers change Tag and call
            // Invalidate; drawing to Width-1 and Height-1 keeps the ellipse edge inside the client
            // area.
            var p = new Panel();
            p.Size = new Size(size, size);
            p.BackColor = back;
            p.Tag = Theme.Disabled;
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var b = new SolidBrush((Color)p.Tag)) e.Graphics.FillEllipse(b, 0, 0, p.Width - 1, p.Height - 1);
            };
            return p;
        }

        /// <summary>
        /// Any Level other than Good, Warn or Bad, and any remote state other than Running or
        /// Stopped, maps to Theme.Disabled.
        /// </summary>
        public static Color LevelColor(Level l) { return l == Level.Good ? Theme.Green : l == Level.Warn ? Theme.Amber : l == Level.Bad ? Theme.Red : Theme.Disabled; }
        public static Color RemoteColor(RemoteState r) { return r == RemoteState.Running ? Theme.Green : r == RemoteState.Stopped ? Theme.Amber : Theme.Disabled; }

        /// <summary>The dark header of the quick view and the full window: the mark, "CompanyName
        /// Helper" and the computer's name. Sizes are 96-DPI pixels times scale.</summary>
        public static Control Header(Config cfg, int width, float scale)
        {
            // S converts 96-DPI design pixels to device pixels; for example, at scale 1.5 the
            // header height of 66 becomes 99. Fonts are given in points and scale with DPI on
            // their own, so they do not go through S. The two fonts are created once and reused by
            // every repaint.
            Func<float, int> S = v => (int)Math.Round(v * scale);
            var h = new Panel { Size = new Size(width, S(66)), Margin = new Padding(0), BackColor = Theme.Ink };
            var title = new Font("Segoe UI Semibold", 12f);
            var sub = new Font("Segoe UI", 9f);
            h.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                Brand.DrawLogo(e.Graphics, S(18), S(15), S(36), Theme.Ink);
                TextRenderer.DrawText(e.Graphics, cfg.CompanyName + " Helper", title, new Point(S(64), S(12)), Color.White, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, "IT help for " + Environment.MachineName, sub, new Point(S(65), S(37)), Color.FromArgb(183, 211, 196), TextFormatFlags.NoPrefix);
            };
            return h;
        }

        public static Label Text(string text, float size, bool bold, Color color)
        {
            // UseMnemonic is off so an ampersand in the text shows as itself instead of
            // underlining an access key.
            return new Label { Text = text, AutoSize = true, Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size), ForeColor = color, Margin = new Padding(0), UseMnemonic = false };
        }

        public static LinkLabel Link(string text, EventHandler click)
        {
            var l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.Font = new Font("Segoe UI Semibold", 9f);
            l.LinkColor = Theme.Leaf;
            l.ActiveLinkColor = Theme.Green;
            l.LinkBehavior = LinkBehavior.HoverUnderline;
            l.Margin = new Padding(0);
            l.UseMnemonic = false;
            // The caller's EventHandler receives the link-click arguments passed as plain
            // EventArgs.
            l.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { click(s, e); };
            return l;
        }
    }

    /// <summary>Small borderless panel - the thing that pops up from the tray icon.
    /// It sits right by the tray, shows whether anything is wrong
    /// and offers the things someone needs in trouble, in one click.</summary>
    internal class QuickPanel : Form
    {
        private readonly MainForm main;
        private readonly Config cfg;
        private readonly float scale;
        private int S(float v) { return (int)Math.Round(v * scale); }
        /// <summary>
        /// The width left inside the body's horizontal padding, S(320) - S(36); that is 284 at
        /// scale 1.
        /// </summary>
        private readonly int inner;

        private Panel healthDot, remoteDot;
        private Label healthHead, healthText, remoteHead, note;
        private PillButton remoteButton;
        /// <summary>
        /// The time of the last hide caused by losing focus or by Escape, and MinValue until then.
        /// Hides triggered by the buttons do not update it.
        /// </summary>
        public DateTime HiddenAt = DateTime.MinValue;

        public QuickPanel(MainForm main, Config cfg)
        {
            this.main = main; this.cfg = cfg;
            // Set before CreateGraphics makes the handle: Mono remakes the handle for this change
            // and shows the window while doing so.
            ShowInTaskbar = false;
            // scale is the horizontal DPI over 96, so 144 DPI gives 1.5. Every size below goes
            // through S, so scale must be set first.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;

            Text = cfg.CompanyName + " Helper";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);
            KeyPreview = true;
            // Sizes are already multiplied by scale by hand, so WinForms auto-scaling is turned
            // off to avoid applying it twice.
            AutoScaleMode = AutoScaleMode.None;
            Icon = Brand.MakeIcon(S(32));

            int width = S(320);
            inner = width - S(36);

            var root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.White, Location = new Point(0, 0) };
            root.Controls.Add(Ui.Header(cfg, width, scale));

            // Minimum and maximum width are both the panel width, so the body is exactly that wide
            // while its height follows the content.
            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(S(18), S(14), S(18), S(14)), BackColor = Color.White, MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0) };
            body.Controls.Add(StatusCard());

            var help = Btn("Request help", true, inner); help.Margin = new Padding(0, S(14), 0, 0);
            help.Click += delegate { Hide(); main.RequestHelp(null, null); };
            body.Controls.Add(help);

            var second = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0, S(8), 0, 0) };
            // The two buttons share one row. At scale 1, (284 - 8) / 2 = 138, and 138 + 8 gap +
            // 138 fills inner.
            int sw = (inner - S(8)) / 2;
            remoteButton = Btn("Remote session", false, sw);
            remoteButton.Click += delegate { Hide(); main.RemoteAction(); };
            var copy = Btn("Copy details", false, sw);
            copy.Margin = new Padding(S(8), 0, 0, 0);
            // Copy leaves the panel open and reports the result in the note instead.
            copy.Click += delegate { main.CopyDetails(false); Say("Computer details copied. Paste them into an email or message."); };
            second.Controls.Add(remoteButton);
            second.Controls.Add(copy);
            body.Controls.Add(second);

            note = Ui.Text("", 9f, false, Theme.Soft);
            note.MaximumSize = new Size(inner, 0);
            note.Margin = new Padding(0, S(10), 0, 0);
            body.Controls.Add(note);
            // During construction root is not yet on the form, so the FitHeight inside Say does
            // nothing; the height is set a few lines below instead.
            Say(DefaultNote());

            root.Controls.Add(body);
            root.Controls.Add(Footer(width));
            Controls.Add(root);
            ClientSize = new Size(width, root.PreferredSize.Height);

            // The Visible check stops a Deactivate that arrives while the panel is already hidden
            // from overwriting HiddenAt.
            Deactivate += delegate { if (Visible) { HiddenAt = DateTime.Now; Hide(); } };
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { HiddenAt = DateTime.Now; Hide(); } };
        }

        protected override CreateParams CreateParams
        {
            // CreateParams is read when the handle is created, so these class-style and
            // extended-style bits apply from the first handle onward.
            get { var p = base.CreateParams; p.ClassStyle |= 0x00020000; p.ExStyle |= 0x00000080; return p; }
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Ui.RoundCorners(Handle); }
        /// <summary>
        /// A one-pixel Theme.Line border; drawing to Width-1 and Height-1 keeps the right and
        /// bottom edges visible.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }

        private PillButton Btn(string text, bool primary, int width)
        {
            return new PillButton { Text = text, Primary = primary, Size = new Size(width, S(38f)), Margin = new Padding(0) };
        }

        private Control StatusCard()
        {
            var card = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Mist, Padding = new Padding(S(12), S(10), S(12), S(10)), Margin = new Padding(0), MinimumSize = new Size(inner, 0), MaximumSize = new Size(inner, 0) };
            // The dot column is a fixed 22 units and the text takes the rest.
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(22)));
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // inner minus the dot column, the card's 12 + 12 horizontal padding and 4 pixels of
            // slack. At scale 1 that is 284 - 22 - 24 - 4 = 234, so the detail text wraps instead
            // of widening the card.
            int textWidth = inner - S(22f) - S(24f) - 4;
            healthDot = Ui.Dot(S(12), Theme.Mist); healthDot.Margin = new Padding(0, S(5), 0, 0);
            var healthBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 0, S(8)), BackColor = Theme.Mist };
            healthHead = Ui.Text("Checking this computer…", 10.5f, true, Theme.Ink);
            healthText = Ui.Text("", 9f, false, Theme.Soft);
            healthText.MaximumSize = new Size(textWidth, 0);
            healthText.Margin = new Padding(0, S(2f), 0, 0);
            healthBox.Controls.Add(healthHead);
            healthBox.Controls.Add(healthText);

            remoteDot = Ui.Dot(S(12), Theme.Mist); remoteDot.Margin = new Padding(0, S(4), 0, 0);
            remoteHead = Ui.Text("Remote support: checking…", 9.75f, false, Theme.Ink);

            // Row 0 holds the health status and row 1 the remote-support status.
            card.Controls.Add(healthDot, 0, 0);
            card.Controls.Add(healthBox, 1, 0);
            card.Controls.Add(remoteDot, 0, 1);
            card.Controls.Add(remoteHead, 1, 1);
            return card;
        }

        private Control Footer(int width)
        {
            var f = new Panel { Size = new Size(width, S(44)), Margin = new Padding(0), BackColor = Theme.Mist };
            var open = Ui.Link("Open full Helper", delegate { Hide(); main.ShowFromTray(); });
            var settings = Ui.Link("Settings", delegate { Hide(); main.OpenSettings(); });
            open.BackColor = settings.BackColor = Theme.Mist;
            f.Controls.Add(open); f.Controls.Add(settings);
            f.Layout += delegate { open.Location = new Point(S(18), (f.Height - open.Height) / 2); settings.Location = new Point(f.Width - S(18) - settings.Width, (f.Height - settings.Height) / 2); };
            return f;
        }

        private string DefaultNote()
        {
            return string.IsNullOrEmpty(cfg.Phone) ? "Double-click the icon for the full Helper." : "Or call " + cfg.Phone + ". Double-click the icon for the full Helper.";
        }

        public void Say(string text)
        {
            note.Text = text;
            // The colour comes from comparing with DefaultNote: the usual hint shows in Soft and
            // any other message, such as the copy confirmation, shows in Leaf. Height is refitted
            // because a wrapped note can change its line count.
            note.ForeColor = text == DefaultNote() ? Theme.Soft : Theme.Leaf;
            FitHeight();
        }

        /// <summary>Refresh with the result of a background health check; until then the
        /// form shows a quiet "checking" state instead of guessing.</summary>
        public void UpdateFrom(PcInfo info, System.Collections.Generic.List<HealthItem> items, bool checkedYet)
        {
            // Before the first check finishes, the "checking" texts and grey dots stay as they
            // are.
            if (!checkedYet) return;
            var worst = Health.Problems(items);
            // The headline comes from the first entry Health.Problems returns. For example, with
            // three problems the dot takes that entry's colour, the heading reads "3 things to
            // look at" and the text shows its Title and Text plus a pointer to the full Helper.
            // With none, the dot turns green.
            healthDot.Tag = worst.Count == 0 ? Theme.Green : Ui.LevelColor(worst[0].Level);
            healthHead.Text = worst.Count == 0 ? "This computer looks good" : worst.Count == 1 ? "1 thing to look at" : worst.Count + " things to look at";
            healthText.Text = worst.Count == 0 ? "Restart, storage, updates and antivirus all checked." : worst[0].Title + ": " + worst[0].Text + (worst.Count > 1 ? " Open the full Helper for the rest." : "");

            remoteDot.Tag = Ui.RemoteColor(info.Remote);
            remoteHead.Text = "Remote support: " + (info.Remote == RemoteState.Running ? "ready" : info.Remote == RemoteState.Stopped ? "not running" : "not set up");
            // The label reads "Set up remote" only when remote support is not installed and
            // MainForm allows installing it; the click handler calls main.RemoteAction either way.
            remoteButton.Text = info.Remote == RemoteState.NotInstalled && main.CanInstallRemote ? "Set up remote" : "Remote session";

            // Changing Tag does not repaint the dots, so they are invalidated here.
            healthDot.Invalidate();
            remoteDot.Invalidate();
            FitHeight();
        }

        private void FitHeight()
        {
            // Controls[0] is the root flow panel; the count check covers calls made during
            // construction, before it is added. Only the height changes.
            if (Controls.Count > 0) ClientSize = new Size(ClientSize.Width, Controls[0].PreferredSize.Height);
        }

        /// <summary>Opens the panel against the taskbar edge nearest the cursor, kept
        /// inside the work area.</summary>
        public void ShowNear(Point cursor)
        {
            // Resets the note so a message from the last opening does not carry over.
            Say(DefaultNote());
            var screen = Screen.FromPoint(cursor);
            var wa = screen.WorkingArea;
            var b = screen.Bounds;
            int m = S(12);
            int x = cursor.X - Width / 2;
            // For example, with a bottom taskbar whose work area ends at 1040 and a panel 400 high
            // at scale 1, y = 1040 - 400 - 12 = 628.
            int y;
            if (wa.Bottom < b.Bottom) y = wa.Bottom - Height - m;            // taskbar at the bottom
            else if (wa.Top > b.Top) y = wa.Top + m;                         // taskbar at the top
            else y = Math.Max(wa.Top + m, cursor.Y - Height - m);            // taskbar at a side

            if (wa.Right < b.Right) x = wa.Right - Width - m;                // taskbar at the right
            else if (wa.Left > b.Left) x = wa.Left + m;
            // The final clamps keep a margin of m from every work-area edge. On a 1920-wide screen
            // with a 320-wide panel, a cursor at X 1900 gives x = 1740, which is clamped to 1920 -
            // 320 - 12 = 1588.
            x = Math.Max(wa.Left + m, Math.Min(x, wa.Right - Width - m));
            y = Math.Max(wa.Top + m, Math.Min(y, wa.Bottom - Height - m));

            Location = new Point(x, y);
            Show();
            // Activate gives the panel focus, so a later click elsewhere raises Deactivate and
            // hides it.
            Activate();
        }
    }
}
