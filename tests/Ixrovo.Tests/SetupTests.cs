/*
 * Runs EvtaTo.exe as a separate process with the switches a user or deployment tool would give it,
 * and judges each run by its exit code, its log file and the machine-wide config.json. Each test
 * instance logs to a file in a new folder of its own, and the constructor deletes any machine
 * config left behind so every test starts unregistered. Result picks a step's summary line out of
 * the log so asserts can compare whole sentences. ParseRules,
 * RemoteAgentNeedsARegisteredComputer's neighbours and the wizard test instead call Setup's types
 * directly through the extern alias.
 */
extern alias Setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using SetupOptions = Setup::Ixrovo.SetupOptions;

namespace Ixrovo.Tests
{
    /// <summary>Setup (EvtaTo.exe) run as a user or a deployment tool starts it, against the
    /// relay stand-in.</summary>
    public class SetupTests
    {
        /// <summary>
        /// Static and shared by all tests, since the machine config has a single fixed location.
        /// </summary>
        private static readonly string MachineConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo", "config.json");
        private readonly string log = Path.Combine(Support.NewDir(), "setup.log");

        public SetupTests() { if (File.Exists(MachineConfig)) File.Delete(MachineConfig); }

        /// <summary>
        /// Every run appends a quoted /log switch with this instance's log path, so Result and the
        /// error checks read only this test's log.
        /// </summary>
        private int Setup(string args) { return Support.Mono("EvtaTo.exe", args + " /log=\"" + log + "\""); }

        /// <summary>The "Result" lines Setup logs at the end, name to result and detail.</summary>
        private string Result(string step)
        {
            // Keeps lines containing "INFO  Result  " plus the step name and a colon, and returns
            // the text after "Result  " (eight characters with both spaces), so "...Result
            // Enrollment: Done" gives "Enrollment: Done"; the last match wins, and a step never
            // logged gives an empty string.
            return File.ReadAllLines(log).Where(l => l.Contains("INFO  Result  " + step + ": ")).Select(l => l.Substring(l.IndexOf("Result  ") + 8)).LastOrDefault() ?? "";
        }

        /// <summary>
        /// Reads the saved config back as a plain dictionary so single keys can be checked.
        /// </summary>
        private static Dictionary<string, object> Saved() { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(MachineConfig)); }

        [Fact]
        public void SilentInstallWithACodeEnrollsAndWritesTheHelper()
        {
            string dir = Support.NewDir();
            // The code is lower-case and the relay URL ends in a slash; enrollment still succeeds
            // and the saved TicketUrl equals RelayUrl with the slash trimmed.
            int code = Setup("/S /code=abcd-efgh-jklm /relay=" + Support.RelayUrl + "/ /dir=\"" + dir + "\"");

            Assert.True(File.Exists(Path.Combine(dir, "IxrovoHelper.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "EvtaTo.exe")));
            Assert.Equal("Enrollment: Done (computer belongs to Harbour Dental)", Result("Enrollment"));
            var cfg = Saved();
            Assert.Equal(Support.RelayUrl, cfg["TicketUrl"]);
            // The saved token must appear in the relay's tokens.json, so it is one the relay
            // issued.
            Assert.Contains((string)cfg["ClientToken"], File.ReadAllText(Support.RelayState("tokens.json")));
            Assert.Equal("vendor.example", new Uri((string)cfg["WebsiteUrl"]).Host);
            // The agents can't install on this machine: the report says so, and so does the exit code.
            Assert.StartsWith("Remote Support agent: Failed", Result("Remote Support agent"));
            Assert.Equal(1, code);
        }

        [Fact]
        public void WhatIfReportsEachStepAndChangesNothing()
        {
            string dir = Path.Combine(Support.NewDir(), "Helper");
            // The what-if run exits 0, and each step logs a Skipped result describing what it
            // would have done.
            Assert.Equal(0, Setup("/S /whatif /code=PQRS-TUVW-XYZ2 /relay=" + Support.RelayUrl + " /dir=\"" + dir + "\""));

            Assert.False(Directory.Exists(dir));
            Assert.False(File.Exists(MachineConfig));
            Assert.Equal("Ixrovo Helper: Skipped (what-if: would copy files to " + dir + ")", Result("Ixrovo Helper"));
            Assert.Equal("Tactical RMM agent: Skipped (what-if: would download and install the agent for client 5, site 12)", Result("Tactical RMM agent"));
            Assert.Equal("Remote Support agent: Skipped (what-if: would download and install the Remote Support agent)", Result("Remote Support agent"));
        }

        [Fact]
        public void UninstallRemovesWhatInstallWrote()
        {
            string dir = Support.NewDir();
            string tasks = Path.Combine(Support.StubState, "tasks");
            // Limiting the components to the Helper gives a run that can succeed here, and it
            // registers two task files.
            Assert.Equal(0, Setup("/S /code=ABCD-EFGH-JKLM /components=helper /relay=" + Support.RelayUrl + " /dir=\"" + dir + "\""));
            Assert.Equal(2, Directory.GetFiles(tasks).Length);

            // Uninstall is given no folder; afterwards the folder, the machine config and the task
            // files are gone, and Installer.InstalledDir returns an empty string.
            Assert.Equal(0, Setup("/uninstall /S"));

            Assert.False(Directory.Exists(dir));
            Assert.False(File.Exists(MachineConfig));
            Assert.Empty(Directory.GetFiles(tasks));
            Assert.Equal("", Setup::Ixrovo.Installer.InstalledDir());
        }

        [Fact]
        public void RemoteAgentNeedsARegisteredComputer()
        {
            // No saved settings at all
            Assert.Equal(4, Setup("/remoteagent"));
            Assert.Contains("ERROR Remote Support agent: this computer isn't registered", File.ReadAllText(log));

            // A token the server doesn't know
            Directory.CreateDirectory(Path.GetDirectoryName(MachineConfig));
            // A hand-written config whose token the relay never issued.
            File.WriteAllText(MachineConfig, "{\"TicketUrl\":\"" + Support.RelayUrl + "\",\"ClientToken\":\"0123456789abcdef\"}");
            Assert.Equal(4, Setup("/remoteagent /reinstall"));
            Assert.Contains("ERROR Remote Support agent: This computer isn't registered with the support company", File.ReadAllText(log));
        }

        [Fact]
        public void EnrollmentFailsWithTheServersOrTheClientsSentence()
        {
            // An unknown code fails enrollment with exit code 1, and the logged reason is the
            // sentence the server sent back.
            Assert.Equal(1, Setup("/S /code=ZZZZ-0000-ZZZZ /components=helper /relay=" + Support.RelayUrl + " /dir=\"" + Support.NewDir() + "\""));
            Assert.Equal("Enrollment: Failed (The enrollment code ZZZZ-0000-ZZZZ isn't known. Check it with your IT contact.)", Result("Enrollment"));
            // Without an enrollment the Helper still goes in, for email requests.
            Assert.StartsWith("Ixrovo Helper: Done", Result("Ixrovo Helper"));

            // Nothing answers at this address, so the reason is Setup's own sentence, naming the
            // full URL built by appending /enroll to the relay address.
            Assert.Equal(1, Setup("/S /code=ABCD-EFGH-JKLM /components=helper /relay=http://127.0.0.1:9/api /dir=\"" + Support.NewDir() + "\""));
            Assert.Equal("Enrollment: Failed (Couldn't reach the server at http://127.0.0.1:9/api/enroll. Check the address and that this computer is online.)", Result("Enrollment"));
        }

        [Fact]
        public void WrongSwitchEndsWithItsOwnCode()
        {
            // An unknown switch ends the run with exit code 87 and logs the switch exactly as
            // given.
            Assert.Equal(87, Setup("/S /colour=green"));
            Assert.Contains("ERROR Unknown option /colour=green", File.ReadAllText(log));
        }

        [Fact]
        public void ParseRules()
        {
            // Switches may start with --, - or / and use = or : as separator; trailing slashes
            // leave the relay URL, the type value is lower-cased, /nostartup clears
            // StartWithWindows, and without /components all three parts are on.
            SetupOptions o = SetupOptions.Parse(new[] { "--code=ABCD", "-dir:/opt/Ixrovo/Helper", "/relay=http://relay.example/api//", "/TYPE=Server", "/nostartup" });
            Assert.Equal("ABCD", o.Code);
            Assert.Equal("/opt/Ixrovo/Helper", o.InstallDir);
            Assert.Equal("http://relay.example/api", o.RelayUrl);
            Assert.Equal("server", o.AgentType);
            Assert.False(o.StartWithWindows);
            Assert.True(o.Helper && o.Rmm && o.Remote);

            // Components are split on ';' regardless of case and set ComponentsGiven; the type
            // laptop comes out as workstation.
            o = SetupOptions.Parse(new[] { "/components=rmm;Remote", "/type=laptop" });
            Assert.False(o.Helper);
            Assert.True(o.Rmm && o.Remote && o.ComponentsGiven);
            Assert.Equal("workstation", o.AgentType);

            // An empty component list turns every part off rather than falling back to all of
            // them.
            o = SetupOptions.Parse(new[] { "/components=" });
            Assert.False(o.Helper || o.Rmm || o.Remote);

            // The agent-only switch also makes the run silent.
            o = SetupOptions.Parse(new[] { "/remoteagent" });
            Assert.True(o.RemoteAgentOnly && o.Silent);

            Assert.Throws<ArgumentException>(() => SetupOptions.Parse(new[] { "/S", "/force" }));
        }

        [Fact]
        public void WizardInstallsTheHelperWithoutACode()
        {
            string dir = Path.Combine(Support.NewDir(), "Helper");
            // The wizard runs inside this process, so Setup's logging is pointed at this test's
            // log before the form is built.
            Setup::Ixrovo.Log.Start(Path.GetDirectoryName(log), Path.GetFileName(log));
            Support.OnUiContext(() =>
            {
                using (var wizard = new Setup::Ixrovo.SetupForm(SetupOptions.Parse(new[] { "/relay=" + Support.RelayUrl })))
                {
                    wizard.Show();
                    // Only visible buttons match, so a button with the same text on a hidden page
                    // is ignored.
                    Func<string, Button> button = text => Support.Find<Button>(wizard, b => b.Visible && b.Text == text);
                    Func<string, CheckBox> box = text => Support.Find<CheckBox>(wizard, c => c.Text.StartsWith(text));
                    button("Next").PerformClick();
                    // Choosing no code skips enrollment; on the next page both agents are
                    // unticked, leaving only the Helper, and the one visible text box takes the
                    // install folder.
                    box("I don't have a code").Checked = true;
                    button("Next").PerformClick();
                    box("Tactical RMM agent").Checked = false;
                    box("Ixrovo Remote Support agent").Checked = false;
                    Support.Find<TextBox>(wizard, t => t.Visible).Text = dir;
                    button("Install").PerformClick();

                    // Installing finishes after the click returns, so the test waits for the
                    // Finish button to appear.
                    Assert.True(Support.Pump(() => button("Finish") != null, 120));
                    Assert.NotNull(Support.Find<Label>(wizard, l => l.Text == "Ixrovo is set up on this computer"));
                    Assert.Contains("Ixrovo Helper: installed to " + dir, Support.Find<Label>(wizard, l => l.Text.Contains("Ixrovo Helper: ")).Text);
                    Assert.Equal(0, wizard.ExitCode);
                    // Unticking this box keeps Finish from starting the Helper once the test is
                    // over.
                    box("Open Ixrovo Helper now").Checked = false;
                    button("Finish").PerformClick();
                }
            });
            Assert.True(File.Exists(Path.Combine(dir, "IxrovoHelper.exe")));
            // Even without a code, the relay URL from the command line is saved in the machine
            // config.
            Assert.Equal(Support.RelayUrl, Saved()["TicketUrl"]);
        }
    }
}
