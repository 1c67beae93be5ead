/*
 * Builds a fixed-size dialog where a user describes a problem, picks an urgency, gives contact
 * details, and can attach a screenshot and this computer's details before sending a help request.
 * The constructor stacks every control in one top-down FlowLayoutPanel, with sizes converted to
 * device pixels by S. Whenever a hint, error or screenshot row appears or disappears, ClientSize
 * is recomputed from that panel's preferred height. Submit checks the fields, saves the contact
 * details through Profile, builds a dictionary payload and passes it to Tickets.Send on a worker
 * thread. If the send fails, the error is shown with an email fallback. The form owns the
 * screenshot Bitmap: SetShot disposes the one it replaces, and OnFormClosed disposes the last one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ixrovo {
    class TicketForm : Form {
        readonly Config cfg;
        readonly PcInfo info;
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, so 144 DPI gives 1.5; it is set once in the
        /// constructor before any S call.
        /// </summary>
        readonly float scale;
        /// <summary>
        /// Content width in device pixels; every full-width control and every half-width split is
        /// derived from it.
        /// </summary>
        readonly int w;

        TextBox subject, details, name, email, phone;
        RadioButton low, normal, high, urgent;
        Label urgentNote;
        CheckBox includePc;
        Label error;
        PillButton send, cancel;
        LinkLabel emailInstead;
        PillButton addShot;
        PictureBox thumb;
        LinkLabel removeShot;
        Label shotHint;
        /// <summary>
        /// Current screenshot, or null when none is attached; the form disposes it when it is
        /// replaced, removed or the form closes.
        /// </summary>
        Bitmap shot;

        /// <summary>
        /// Stays empty unless a send succeeds, so a caller can read it after the dialog closes to
        /// see whether a ticket was made.
        /// </summary>
        public string TicketNumber = "";

        /// <summary>
        /// Scales a 96-DPI layout value to device pixels and rounds it, so at scale 1.5, S(22)
        /// gives 33.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * scale); }

        public TicketForm(Config cfg, PcInfo info, string presetSubject, string presetDetails) {
            this.cfg = cfg;
            this.info = info;
            // Must run before w and every S call below, because those read scale.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
            w = S(400);

            Text = "Request help from " + cfg.CompanyName;
            Font = new Font("Segoe UI", 9.75f);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Brand.MakeIcon(S(32));

            // Sizes are already converted by S, so automatic form scaling is turned off to keep
            // them from being scaled a second time.
            AutoScaleMode = AutoScaleMode.None;
            FlowLayoutPanel root = new FlowLayoutPanel();
            root.FlowDirection = FlowDirection.TopDown;
            root.WrapContents = false;
            root.AutoSize = true;
            root.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            root.Padding = new Padding(S(22), S(18), S(22), S(20));
            root.Location = Point.Empty;

            Label intro = Lbl("Tell us what's going on and we'll get back to you. Your computer's details are attached so you don't have to look anything up.", Theme.Soft);
            intro.Margin = new Padding(0, 0, 0, S(6));
            root.Controls.Add(intro);

            root.Controls.Add(Caption("What do you need help with?"));
            subject = Box(false, presetSubject); subject.MaxLength = 150; root.Controls.Add(subject);

            root.Controls.Add(Caption("Tell us more"));
            details = Box(true, presetDetails); details.MaxLength = 6000; root.Controls.Add(details);
            root.Controls.Add(Hint("What happened, any error message, and what you've already tried."));

            root.Controls.Add(Caption("How much is it getting in your way?"));
            TableLayoutPanel urg = new TableLayoutPanel();
            urg.ColumnCount = 2; urg.AutoSize = true; urg.Margin = new Padding(0);
            urg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(150)));
            // The description column takes whatever width the label column leaves, so at scale 1
            // it is 400 - 150 = 250.
            urg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w - S(150)));
            low = UrgencyRow(urg, "No rush", "A question, or something small");
            normal = UrgencyRow(urg, "Soon", "Something's wrong, but I can work around it");
            high = UrgencyRow(urg, "It's stopping me", "I can't do part of my work");
            urgent = UrgencyRow(urg, "Everyone's affected", "The office or a key system is down");
            // "Soon" starts selected, which the Priority property reports as "medium".
            normal.Checked = true;
            root.Controls.Add(urg);
            // Non-breaking spaces keep the phone number together when the hint wraps onto a new
            // line.
            urgentNote = Hint(string.IsNullOrEmpty(cfg.Phone)
                ? "We'll see it as soon as we can. For anything urgent, email as well."
                : "We'll see it as soon as we can.\nFor anything urgent, please also call " + cfg.Phone.Replace(' ', '\u00A0') + ".");
            urgentNote.ForeColor = Theme.Amber;
            urgentNote.Visible = false;
            urgent.CheckedChanged += (s, e) => {
                urgentNote.Visible = urgent.Checked;
                // A label wrapping onto a second line doesn't leave room for it.
                ClientSize = new Size(ClientSize.Width, Controls[0].PreferredSize.Height);
            };
            root.Controls.Add(urgentNote);

            TableLayoutPanel who = new TableLayoutPanel();
            who.ColumnCount = 2; who.AutoSize = true; who.Margin = new Padding(0, S(4), 0, 0);
            // The first column includes the 12-pixel right margin of name and phone. At scale 1,
            // hw is (400 - 12) / 2 = 194, so the columns are 206 and 194, which add up to the full
            // 400.
            who.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (w - S(12)) / 2 + S(12)));
            who.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (w - S(12)) / 2));
            int hw = (w - S(12)) / 2;
            name = Box(false, Profile.Get("Name")); name.Width = hw; name.MaxLength = 100;
            email = Box(false, Profile.Get("Email")); email.Width = hw; email.MaxLength = 150;
            phone = Box(false, Profile.Get("Phone")); phone.Width = hw; phone.MaxLength = 40;
            name.Margin = new Padding(0, 0, S(12), 0); phone.Margin = new Padding(0, 0, S(12), 0);
            who.Controls.Add(Caption("Your name"), 0, 0); who.Controls.Add(Caption("Email"), 1, 0);
            who.Controls.Add(name, 0, 1); who.Controls.Add(email, 1, 1);
            who.Controls.Add(Caption("Phone (optional)"), 0, 2); who.Controls.Add(phone, 0, 3);
            root.Controls.Add(who);

            includePc = new CheckBox();
            includePc.Text = "Include this computer's details and Helper log (" + info.ComputerName + ")";
            includePc.Checked = true; includePc.AutoSize = true; includePc.ForeColor = Theme.Soft;
            includePc.Margin = new Padding(0, S(14), 0, 0);
            root.Controls.Add(includePc);

            FlowLayoutPanel shotRow = new FlowLayoutPanel();
            shotRow.FlowDirection = FlowDirection.LeftToRight; shotRow.WrapContents = false;
            shotRow.AutoSize = true; shotRow.Margin = new Padding(0, S(12), 0, 0);
            addShot = new PillButton();
            addShot.Text = "Add a screenshot"; addShot.Size = new Size(S(170), S(36)); addShot.Margin = new Padding(0);
            addShot.Click += (s, e) => TakeScreenshot();
            thumb = new PictureBox();
            thumb.SizeMode = PictureBoxSizeMode.Zoom;
            thumb.Size = new Size(S(160), S(90));
            thumb.BackColor = Theme.Mist;
            thumb.Cursor = Cursors.Hand;
            thumb.Margin = new Padding(0);
            thumb.Visible = false;
            thumb.Click += (s, e) => PreviewScreenshot();
            var shotLinks = new FlowLayoutPanel();
            shotLinks.FlowDirection = FlowDirection.TopDown;
            shotLinks.AutoSize = true;
            shotLinks.Margin = new Padding(S(12), 0, 0, 0);
            var viewLink = ShotLink("View full size", (s, e) => PreviewScreenshot());
            var retakeLink = ShotLink("Take it again", (s, e) => TakeScreenshot());
            removeShot = ShotLink("Remove", (s, e) => SetShot(null));
            shotLinks.Controls.Add(viewLink);
            shotLinks.Controls.Add(retakeLink);
            shotLinks.Controls.Add(removeShot);
            shotLinks.Visible = false;
            // The view, retake and remove links appear and disappear with the thumbnail, so only
            // SetShot needs to toggle visibility.
            thumb.VisibleChanged += (s, e) => shotLinks.Visible = thumb.Visible;
            shotRow.Controls.Add(addShot); shotRow.Controls.Add(thumb); shotRow.Controls.Add(shotLinks);
            root.Controls.Add(shotRow);
            shotHint = Hint("Shows us exactly what you're seeing. This window hides for a moment while it's taken. Close anything private first.");
            root.Controls.Add(shotHint);

            error = Lbl("", Theme.Red);
            error.Margin = new Padding(0, S(10), 0, 0);
            error.Visible = false;
            root.Controls.Add(error);

            emailInstead = new LinkLabel();
            emailInstead.Text = "Send it by email instead";
            emailInstead.AutoSize = true; emailInstead.LinkColor = Theme.Leaf;
            emailInstead.Margin = new Padding(0, S(4), 0, 0);
            emailInstead.Visible = false;
            emailInstead.LinkClicked += (s, e) => EmailInstead();
            root.Controls.Add(emailInstead);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AutoSize = true; actions.WrapContents = false; actions.Margin = new Padding(0, S(16), 0, 0);
            send = new PillButton(); send.Primary = true;
            // Two equal buttons with a 10-pixel gap fill the content width: at scale 1, each is
            // 195 wide.
            send.Text = "Send request"; send.Size = new Size((w - S(10)) / 2, S(40)); send.Margin = new Padding(0);
            cancel = new PillButton();
            cancel.Text = "Cancel"; cancel.Size = new Size((w - S(10)) / 2, S(40)); cancel.Margin = new Padding(S(10), 0, 0, 0);
            send.Click += (s, e) => Submit();
            cancel.Click += (s, e) => Close();
            actions.Controls.Add(send); actions.Controls.Add(cancel);
            root.Controls.Add(actions);

            Controls.Add(root);
            // Layout is forced first so PreferredSize reflects every control before the window is
            // sized to fit it.
            root.PerformLayout();
            ClientSize = new Size(root.PreferredSize.Width, root.PreferredSize.Height);

            // Escape is handled through KeyPreview and the KeyDown handler instead of a cancel
            // button.
            CancelButton = null;
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Focus goes to the subject when it is empty, and otherwise to the details box, where
            // a preset subject would need more detail.
            Shown += (s, e) => { (subject.Text.Length == 0 ? subject : details).Focus(); };
        }

        LinkLabel ShotLink(string text, LinkLabelLinkClickedEventHandler click) {
            LinkLabel l = new LinkLabel();
            l.Text = text; l.AutoSize = true; l.LinkColor = Theme.Leaf; l.ActiveLinkColor = Theme.Green;
            l.Margin = new Padding(0, 0, 0, S(6));
            l.LinkClicked += click;
            return l;
        }

        /// <summary>
        /// Hides every visible form of the application, waits 450 ms for them to disappear, then
        /// captures the whole virtual screen across all monitors. The capture is scaled down to at
        /// most 2200 pixels wide: 3840x1080 gives a ratio of about 0.573 and 2200x618, while a
        /// 1920-wide capture stays at full size.
        /// </summary>
        async void TakeScreenshot() {
          // The list is taken before anything is hidden, so exactly the same forms are shown again
          // afterwards.
          List<Form> hidden = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
          Bitmap taken = null;
          try {
            try {
                foreach (Form f in hidden) f.Hide();
                await System.Threading.Tasks.Task.Delay(450);
                Rectangle box = SystemInformation.VirtualScreen;
                using (Bitmap full = new Bitmap(box.Width, box.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                    using (Graphics g = Graphics.FromImage(full)) g.CopyFromScreen(box.Location, Point.Empty, box.Size);
                    double ratio = Math.Min(1.0, 2200.0 / Math.Max(box.Width, 1));
                    // Math.Max keeps each dimension at least 1 pixel even for a degenerate screen
                    // size.
                    taken = new Bitmap(Math.Max(1, (int)(box.Width * ratio)), Math.Max(1, (int)(box.Height * ratio)), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(taken)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(full, 0, 0, taken.Width, taken.Height);
                    }
                }
                Log.Info("Screenshot taken for a help request (" + box.Width + "x" + box.Height + " -> " + taken.Width + "x" + taken.Height + ")");
            } catch (Exception ex) {
                Log.Error("Couldn't take a screenshot", ex);
                // A half-built bitmap is released so that a null taken reliably signals failure
                // below.
                if (taken != null) { taken.Dispose(); taken = null; }
            }
          } finally {
            // Each Show is wrapped separately so one form that fails to reappear does not stop the
            // others; Activate then brings this dialog back to the front.
            foreach (Form f in hidden) { try { f.Show(); } catch { } }
            Activate();
          }
          // Offers no email link here, because the screenshot is optional and the request can
          // still be sent.
          if (taken == null) ShowError("Couldn't take a screenshot on this computer.", false);
          else SetShot(taken);
        }

        /// <summary>
        /// Passing null removes the screenshot. The new image is assigned to the thumbnail before
        /// the old one is disposed, so the PictureBox never holds a disposed bitmap.
        /// </summary>
        void SetShot(Bitmap b) {
            Bitmap old = shot; shot = b;
            thumb.Image = b;
            if (old != null) old.Dispose();
            thumb.Visible = b != null;
            addShot.Visible = b == null;
            shotHint.Text = b == null
                ? "Shows us exactly what you're seeing. This window hides for a moment while it's taken. Close anything private first."
                : "This screenshot will be sent with your request. Check that nothing private is showing.";
            // The hint text and row contents change height, so the window is refitted to the
            // panel.
            ClientSize = new Size(ClientSize.Width, Controls[0].PreferredSize.Height);
        }

        /// <summary>
        /// Shows the current screenshot in a modal window at four fifths of the working area of the
        /// monitor this form is on. Escape closes it.
        /// </summary>
        void PreviewScreenshot() {
            if (shot == null) return;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            using (Form f = new Form()) {
                f.Text = "Screenshot to send";
                f.Icon = Icon;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.Size = new Size(area.Width * 4 / 5, area.Height * 4 / 5);
                f.BackColor = Theme.Ink;
                PictureBox p = new PictureBox();
                p.Dock = DockStyle.Fill;
                p.SizeMode = PictureBoxSizeMode.Zoom;
                p.Image = shot;
                f.Controls.Add(p);
                f.KeyPreview = true;
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(this);
                // Detaches the shared bitmap before the preview form is disposed, so the form
                // still owns and shows it afterwards.
                p.Image = null;
            }
        }

        /// <summary>
        /// Encodes the bitmap as JPEG at quality 75 using the system's JPEG encoder; First throws
        /// if no such encoder is registered.
        /// </summary>
        static byte[] Jpeg(Bitmap b) {
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using (System.Drawing.Imaging.EncoderParameters p = new System.Drawing.Imaging.EncoderParameters(1)) {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                    p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L);
                    b.Save(ms, codec, p);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The thumbnail lets go of the image before the bitmap is disposed, so nothing can paint a
        /// disposed image.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            base.OnFormClosed(e);
            if (thumb != null) thumb.Image = null;
            if (shot != null) { shot.Dispose(); shot = null; }
        }

        Label Lbl(string text, Color color) {
            // Labels wrap at the content width, and UseMnemonic is off so an ampersand in the text
            // shows literally.
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = color, UseMnemonic = false, Margin = new Padding(0) };
        }
        Label Caption(string text) {
            Label l = Lbl(text, Theme.Ink);
            l.Font = new Font("Segoe UI Semibold", 9.75f);
            l.Margin = new Padding(0, S(12), 0, S(4));
            return l;
        }
        Label Hint(string text) {
            Label l = Lbl(text, Theme.Soft);
            l.Font = new Font("Segoe UI", 8.25f);
            l.Margin = new Padding(0, S(3), 0, 0);
            return l;
        }
        TextBox Box(bool multi, string text) {
            TextBox t = new TextBox();
            t.Multiline = multi; t.Width = w;
            // Only the multiline box gets a fixed height, a scrollbar and Enter for new lines;
            // single-line boxes keep their default height.
            if (multi) { t.Height = S(110); t.ScrollBars = ScrollBars.Vertical; t.AcceptsReturn = true; }
            t.Text = text ?? "";
            t.Margin = new Padding(0);
            return t;
        }
        RadioButton Radio(string text) {
            return new RadioButton { Text = text, AutoSize = true, Margin = new Padding(0, 0, S(14), 0) };
        }
        /// <summary>
        /// Adds one radio button and its description to a two-column table; the table fills cells
        /// left to right, so each call makes one row. All four buttons share the same table, so
        /// checking one clears the others, and clicking a description checks its button.
        /// </summary>
        RadioButton UrgencyRow(TableLayoutPanel t, string label, string description) {
            RadioButton r = new RadioButton();
            r.Text = label; r.AutoSize = true;
            r.Font = new Font("Segoe UI Semibold", 9.75f);
            r.ForeColor = Theme.Ink;
            r.Margin = new Padding(0, S(2), 0, S(2));

            Label d = new Label();
            d.Text = description; d.AutoSize = true;
            d.MaximumSize = new Size(w - S(150), 0);
            d.ForeColor = Theme.Soft;
            d.Margin = new Padding(0, S(5), 0, S(2));
            d.UseMnemonic = false;
            d.Click += (s, e) => r.Checked = true;
            t.Controls.Add(r); t.Controls.Add(d);
            return r;
        }

        /// <summary>
        /// Maps the checked button to a priority word; "Soon" has no branch of its own and falls
        /// through to "medium".
        /// </summary>
        string Priority {
            get { return urgent.Checked ? "urgent" : high.Checked ? "high" : low.Checked ? "low" : "medium"; }
        }

        void ShowError(string text, bool offerEmail) {
            error.Text = text;
            error.Visible = true;
            // The email fallback link appears only when asked for and when an email address is
            // configured.
            emailInstead.Visible = offerEmail && !string.IsNullOrEmpty(cfg.Email);
            // The error and link rows change the panel's height, so the window is refitted.
            ClientSize = new Size(ClientSize.Width, Controls[0].PreferredSize.Height);
        }

        /// <summary>
        /// Checks the fields in order and stops at the first problem, showing its message and
        /// focusing the field to fix.
        /// </summary>
        async void Submit() {
            // Either a subject or details is enough; text that is only spaces counts as empty.
            if (subject.Text.Trim().Length == 0 && details.Text.Trim().Length == 0) {
                ShowError("Please say what you need help with.", false); subject.Focus(); return;
            }
            if (name.Text.Trim().Length == 0) {
                ShowError("Please add your name so we know who to get back to.", false); name.Focus(); return;
            }
            // One way to reach the user is required: an email or a phone number.
            if (email.Text.Trim().Length == 0 && phone.Text.Trim().Length == 0) {
                ShowError("Please add an email or phone number so we can reach you.", false); email.Focus(); return;
            }

            // The contact details are saved before sending, so they are prefilled next time even
            // if this send fails.
            Profile.Set("Name", name.Text.Trim());
            Profile.Set("Email", email.Text.Trim());
            Profile.Set("Phone", phone.Text.Trim());

            var payload = new Dictionary<string, object>();
            payload["subject"] = subject.Text.Trim();
            payload["details"] = details.Text.Trim();
            payload["priority"] = Priority;
            payload["name"] = name.Text.Trim();
            payload["email"] = email.Text.Trim();
            payload["phone"] = phone.Text.Trim();
            // When the box is unchecked, only the computer name is sent under "computer" and no
            // log is added.
            payload["computer"] = includePc.Checked ? info.ToDict()
                : new Dictionary<string, object> { { "name", info.ComputerName } };
            if (includePc.Checked) payload["log"] = Log.Tail(40);

            if (shot != null) {
                // The screenshot travels inside the payload as Base64 JPEG text, flagged by
                // screenshot_type.
                byte[] jpg = Jpeg(shot);
                payload["screenshot"] = Convert.ToBase64String(jpg);
                payload["screenshot_type"] = "jpeg";
                Log.Info("Screenshot attached (" + Files.Size(jpg.Length) + ")");
            }

            // Both buttons are disabled while sending so the request cannot be submitted twice or
            // cancelled by button mid-send.
            send.Enabled = cancel.Enabled = false;
            send.Text = "Sending…";
            error.Visible = emailInstead.Visible = false;

            // Tickets.Send runs on a thread-pool thread so the window stays responsive; the await
            // resumes on the UI thread, so the controls below can be touched safely.
            Tickets.Result r = await System.Threading.Tasks.Task.Run(() => Tickets.Send(cfg, payload));

            send.Enabled = cancel.Enabled = true;
            send.Text = "Send request";
            if (r.Ok) {
                TicketNumber = r.Ticket;
                // The confirmation names the email when given, and otherwise the phone number,
                // which validation guarantees is present.
                string where = email.Text.Trim().Length > 0 ? email.Text.Trim() : phone.Text.Trim();
                // The ticket phrase is left out when the result carries an empty ticket number.
                MessageBox.Show(this, "Your request is in" + (r.Ticket.Length > 0 ? " as ticket " + r.Ticket : "") + ".\n\nWe'll get back to you at " + where + ".",
                    cfg.CompanyName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // DialogResult OK tells a caller using ShowDialog that a request was sent.
                DialogResult = DialogResult.OK;
                Close();
            } else {
                // A failed send offers the email fallback, subject to an email address being
                // configured.
                ShowError(r.Error, true);
            }
        }

        void EmailInstead() {
            // Empty details and subject fall back to placeholder text, and the computer details
            // are appended only when the box is checked.
            string body = (details.Text.Trim().Length > 0 ? details.Text.Trim() : "What's going on?")
                + "\r\n\r\n" + name.Text.Trim() + (phone.Text.Trim().Length > 0 ? "\r\n" + phone.Text.Trim() : "")
                + (includePc.Checked ? "\r\n\r\n---\r\n" + info.ToText() : "");
            if (shot != null) {
                // Put the picture on the clipboard so it can be pasted into the email itself.
                try {
                    // If the clipboard call throws, the note about pasting is skipped and the
                    // email still opens.
                    Clipboard.SetImage(shot);
                    body += "\r\n\r\n(A screenshot is on the clipboard: paste it into this email with Ctrl+V.)";
                } catch { }
            }
            string title = (subject.Text.Trim().Length > 0 ? subject.Text.Trim() : "Help request") + " (" + info.ComputerName + ")";
            try {
                // Starting the mailto link hands it to the default mail handler; the dialog closes
                // only if that start succeeds.
                System.Diagnostics.Process.Start(Tickets.MailTo(cfg, title, body));
                Close();
            } catch {
                // With no mail handler, the message spells out the address and, if configured, the
                // phone number to use instead.
                ShowError("No email app is set up on this computer. Please email " + cfg.Email
                    + (string.IsNullOrEmpty(cfg.Phone) ? "." : " or call " + cfg.Phone + "."), false);
            }
        }
    }
}
