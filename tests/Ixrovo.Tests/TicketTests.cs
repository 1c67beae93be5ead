/*
 * Sends help requests to the relay at Support.RelayUrl, both straight through Tickets.Send and
 * through TicketForm as a person fills it in, then reads the stored ticket files back from the
 * relay's state folder. Tokens from Support.Enroll are ones the relay knows, while a made-up token
 * drives the refusal path. Boxes gives the tests positional access to the form's text fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Ixrovo.Tests
{
    /// <summary>Help requests sent to the relay stand-in, as the help form sends them.</summary>
    public class TicketTests
    {
        [Fact]
        public void SentRequestComesBackWithItsTicketNumber()
        {
            var cfg = new Config { TicketUrl = Support.RelayUrl, ClientToken = Support.Enroll("PQRS-TUVW-XYZ2", "desk-7") };
            // The payload has the shape the form sends: subject, priority and the computer's
            // details as a dictionary.
            var payload = new Dictionary<string, object> { { "subject", "Printer jams" }, { "priority", "high" }, { "computer", new PcInfo { ComputerName = "desk-7" }.ToDict() } };

            Tickets.Result r = Tickets.Send(cfg, payload);

            Assert.True(r.Ok, r.Error);
            // Stored tickets are named by their number under tickets, and the stored copy carries
            // the client company name, which the payload never held.
            string stored = File.ReadAllText(Support.RelayState(Path.Combine("tickets", r.Ticket + ".json")));
            Assert.Contains("Printer jams", stored);
            Assert.Contains("Linden & Co Accountants", stored);
            // Sending the same payload again must give the next number, one higher.
            Assert.Equal(int.Parse(r.Ticket) + 1, int.Parse(Tickets.Send(cfg, payload).Ticket));
        }

        [Fact]
        public void RefusedTokenShowsTheServersErrorAndTheEmailLink()
        {
            // The token "revoked" was never enrolled, so the relay refuses it.
            var cfg = new Config { TicketUrl = Support.RelayUrl, ClientToken = "revoked", Email = "help@vendor.example" };
            Support.OnUiContext(() =>
            {
                using (var form = new TicketForm(cfg, new PcInfo { ComputerName = "desk-7" }, "Printer jams", ""))
                {
                    form.Show();
                    Button send = Support.Find<Button>(form, b => b.Text == "Send request");
                    // Nobody to get back to yet: the form asks first and sends nothing.
                    foreach (TextBox t in new[] { 2, 3, 4 }.Select(n => Boxes(form)[n])) t.Text = "";
                    send.PerformClick();
                    Assert.NotNull(Support.Find<Label>(form, l => l.Visible && l.Text == "Please add your name so we know who to get back to."));

                    Boxes(form)[2].Text = "Sam";
                    Boxes(form)[3].Text = "sam@client.example";
                    send.PerformClick();
                    // With name and email filled in, the request reaches the relay and its refusal
                    // is shown, together with the email link; TicketNumber stays empty.
                    Assert.True(Support.Pump(() => Support.Find<Label>(form, l => l.Visible && l.Text.Contains("isn't registered")) != null));
                    Assert.True(Support.Find<LinkLabel>(form, l => l.Text == "Send it by email instead").Visible);
                    Assert.Equal("", form.TicketNumber);
                }
            });
        }

        [Fact]
        public void RequestHelpSendsAScreenshotAndLeavesTheWindowUsable()
        {
            var cfg = new Config { TicketUrl = Support.RelayUrl, ClientToken = Support.Enroll("PQRS-TUVW-XYZ2", "desk-7") };
            Support.OnUiContext(() => Support.WithMainForm(cfg, false, main =>
            {
                main.ShowFromTray();
                main.RequestHelp(null, null);
                main.RequestHelp(null, null);   // the open form comes to the front, no second one
                // Single fails if a second TicketForm was opened.
                TicketForm form = Application.OpenForms.OfType<TicketForm>().Single();
                Boxes(form)[0].Text = "Screen goes blank";
                Boxes(form)[2].Text = "Sam";
                Boxes(form)[3].Text = "sam@client.example";
                Support.Find<Button>(form, b => b.Text == "Add a screenshot").PerformClick();
                // The screenshot is taken after the click returns; the form must come back and
                // show the picture, while the main window stays visible and usable.
                Assert.True(Support.Pump(() => form.Visible && Support.Find<PictureBox>(form, p => p.Visible && p.Image != null) != null));
                Assert.True(main.Visible && main.Enabled);

                // The answer comes in a message box; closing it closes the form.
                var timer = new Timer { Interval = 100 };
                // Each tick closes any visible window titled with the company name; ToList copies
                // the matches first because closing a form changes Application.OpenForms during
                // the loop.
                timer.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == cfg.CompanyName && f.Visible).ToList()) box.Close(); };
                timer.Start();
                Support.Find<Button>(form, b => b.Text == "Send request").PerformClick();
                // The form is disposed once the box closes, yet its TicketNumber still names the
                // stored ticket file.
                Assert.True(Support.Pump(() => form.IsDisposed));
                timer.Dispose();
                string stored = File.ReadAllText(Support.RelayState(Path.Combine("tickets", form.TicketNumber + ".json")));
                Assert.Contains("Screen goes blank", stored);
                Assert.Contains("\"screenshot\": \"/9j/", stored);   // a JPEG, base64
            }));
        }

        /// <summary>The form's boxes in their order: subject, details, name, email, phone.</summary>
        private static List<TextBox> Boxes(Form form) { return Support.All(form).OfType<TextBox>().ToList(); }
    }
}
