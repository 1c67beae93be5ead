/*
 * Starts IxrovoHelper.exe with its headless switches and checks each exit code and the task files
 * left in the tasks folder under Support.StubState, which are read as UTF-16 text.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Ixrovo.Tests
{
    /// <summary>The Helper's headless switches, run as a user starts them.</summary>
    public class HelperProgramTests
    {
        [Fact]
        public void InstallAndRemoveTheQuickFixTasks()
        {
            Support.Ready();
            string tasks = Path.Combine(Support.StubState, "tasks");
            string[] names = { "Ixrovo Fix Printing.xml", "Ixrovo Fix Network.xml" };

            // Install must write both task files, each carrying an encoded command, and removal
            // must then delete both.
            Assert.Equal(0, Support.Mono("IxrovoHelper.exe", "/install-tasks"));
            foreach (string n in names) Assert.Contains("-EncodedCommand", File.ReadAllText(Path.Combine(tasks, n), System.Text.Encoding.Unicode));

            Assert.Equal(0, Support.Mono("IxrovoHelper.exe", "/remove-tasks"));
            foreach (string n in names) Assert.False(File.Exists(Path.Combine(tasks, n)));

            // Without schtasks the work throws, and the exit code says so.
            Assert.Equal(1, Support.Mono("IxrovoHelper.exe", "/install-tasks", new Dictionary<string, string> { { "PATH", "/usr/bin:/bin" } }));
        }

        [Fact]
        public void TrayStartEndsAtOnceWhenStartAtSignInIsOff()
        {
            string profile = Support.NewDir();
            Directory.CreateDirectory(Path.Combine(profile, "Ixrovo"));
            // The settings file goes into the fresh folder that XDG_CONFIG_HOME points at below,
            // so the Helper reads this file and no other.
            File.WriteAllText(Path.Combine(profile, "Ixrovo", "helper-settings.json"), "{\"StartAtSignIn\":false}");
            Assert.Equal(0, Support.Mono("IxrovoHelper.exe", "/tray", new Dictionary<string, string> { { "XDG_CONFIG_HOME", profile } }, 30));
        }
    }
}
