/*
 * Runs each quick fix by name exactly as the window does, through Fixes.All() and Run. xUnit
 * builds a new instance for every test, so the constructor prepares Support and a fresh Config
 * each time. Outcomes are compared as exact text, so rewording a fix's message fails its test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace Ixrovo.Tests
{
    /// <summary>Each quick fix as the window runs it: Fixes.All()'s Run.</summary>
    public class FixesTests
    {
        /// <summary>
        /// Resetting the config undoes the company name set by the restart test.
        /// </summary>
        public FixesTests() { Support.Ready(); Program.Cfg = new Config(); }

        /// <summary>
        /// First throws when no fix has that name, so a renamed fix fails here.
        /// </summary>
        private static string Run(string name) { return Fixes.All().First(f => f.Name == name).Run(); }

        /// <summary>
        /// Creates any missing parent folders and writes a one-byte file, then returns its path.
        /// </summary>
        private static string Write(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void ClearBrowserCacheEmptiesOnlyTheCaches()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string chrome = Path.Combine(local, "Google", "Chrome", "User Data");
            string chromeCache = Write(Path.Combine(chrome, "Default", "Cache", "Cache_Data", "f_000001"));
            string bookmarks = Write(Path.Combine(chrome, "Default", "Bookmarks"));
            // A cache-like folder outside the profile's Cache path must survive.
            string otherFolder = Write(Path.Combine(chrome, "ShaderCache", "GPUCache", "data_0"));
            string ffProfile = Path.Combine(local, "Mozilla", "Firefox", "Profiles", "abcd.default-release");
            string ffCache = Write(Path.Combine(ffProfile, "cache2", "entries", "0A1B"));
            // The browsing data beside the Firefox cache that must stay.
            string places = Write(Path.Combine(ffProfile, "places.sqlite"));

            string said = Run("Clear browser cache");

            Assert.False(File.Exists(chromeCache));
            Assert.False(File.Exists(ffCache));
            Assert.True(File.Exists(bookmarks) && File.Exists(places) && File.Exists(otherFolder));
            Assert.True(Directory.Exists(Path.Combine(chrome, "Default", "Cache")));
            // "2 bytes" is the two one-byte cache files. The Cache folder itself is kept while its
            // files are removed.
            Assert.Equal("Cleared 2 bytes of cache from Chrome, Firefox. Passwords, bookmarks and sign-ins were not touched.", said);
        }

        [Fact]
        public void FixWebsiteLookupsFlushesThroughIpconfig()
        {
            Assert.Equal("Website lookups were reset. Try the site again.", Run("Fix website lookups"));
        }

        [Fact]
        public void FixPrintingWithoutTheTaskTakesThePersonsOwnPath()
        {
            // No Task Scheduler and no WMI here: nothing of this person's can be found stuck.
            Assert.Equal("Nothing of yours was stuck in the print queue.", Run("Fix printing"));
        }

        [Fact]
        public void FixInternetConnectionExplainsNoNetwork()
        {
            // The fix pings the gateway and asks public hosts: only run it where there are none.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.OperationalStatus != OperationalStatus.Up),
                "run the tests in a network namespace of their own (README)");
            Assert.StartsWith("This computer isn't connected to a network.", Run("Fix internet connection"));
        }

        [Fact]
        public void RestartTaskbarAndExplorerSaysItRestarted()
        {
            Assert.Equal("The taskbar and File Explorer were restarted.", Run("Restart taskbar and Explorer"));
        }

        [Fact]
        public void RestartThisComputerAsksShutdownWithTheCompanyName()
        {
            Program.Cfg = new Config { CompanyName = "Harbour \"IT\"" };
            string log = Path.Combine(Support.StubState, "shutdown.log");
            // The old log is deleted so a log from an earlier run cannot pass the check.
            File.Delete(log);
            Assert.StartsWith("Restarting in 1 minute.", Run("Restart this computer"));
            Assert.True(Support.Pump(() => File.Exists(log), 10));
            // The double quotes of the company name are gone from the reason passed on, and the
            // restart delay is 60 s.
            Assert.Contains("restart in 60 s: Restarting for a Harbour IT quick fix.", File.ReadAllText(log));
        }
    }
}
