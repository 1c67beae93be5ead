extern alias Setup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The tests share the machine's settings file, registry, log and stub state: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrovo.Tests
{
    /// <summary>What the tests run with: the repository's stand-ins on PATH, folders of their
    /// own for the user's profile and the stubs' state, and the relay stand-in.</summary>
    internal static class Support
    {
        public static readonly string Repo, Bin = AppDomain.CurrentDomain.BaseDirectory, StubState;
        private static Process relay;
        private static string relayUrl;

        static Support()
        {
            string dir = Bin;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Repo = dir;
            StubState = NewDir();
            Environment.SetEnvironmentVariable("IXROVO_STUBS_STATE", StubState);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Mono reads these on each call: the Helper's settings and browser folders go here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());
            // xunit runs the tests in an AppDomain of their own: its unload is the end of the run.
            AppDomain.CurrentDomain.DomainUnload += delegate { try { if (relay != null) relay.Kill(); } catch { } };
        }

        /// <summary>Makes sure the static constructor has set the run's environment up.</summary>
        public static void Ready() { }

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ixrovo-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The relay stand-in, started once for the whole run on a free port.</summary>
        public static string RelayUrl
        {
            get
            {
                if (relayUrl != null) return relayUrl;
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "relay", "relay.py") + "\" --port " + port + " --state \"" + Path.Combine(StubState, "relay") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                relay = Process.Start(psi);
                relay.OutputDataReceived += delegate { };
                relay.ErrorDataReceived += delegate { };
                relay.BeginOutputReadLine();
                relay.BeginErrorReadLine();
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                return relayUrl = "http://127.0.0.1:" + port + "/helper/api";
            }
        }

        public static string RelayState(string name) { return Path.Combine(StubState, "relay", name); }

        /// <summary>Enrolls a computer with the relay stand-in, as Setup does; its client token.</summary>
        public static string Enroll(string code, string hostname)
        {
            string error;
            var d = Setup::Ixrovo.Relay.Post(RelayUrl + "/enroll", new Dictionary<string, object> { { "code", code }, { "hostname", hostname } }, out error);
            Xunit.Assert.True(d != null, error);
            return Setup::Ixrovo.Relay.Str(d, "client_token");
        }

        /// <summary>Runs one of the built programs with mono, as a user starts it here.</summary>
        public static int Mono(string exe, string args, Dictionary<string, string> env = null, int seconds = 180)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(psi))
            {
                p.OutputDataReceived += delegate { };
                p.ErrorDataReceived += delegate { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(exe + " " + args + " didn't end"); }
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>Handles the window messages until the condition holds; false on timeout.</summary>
        public static bool Pump(Func<bool> until, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            return All(root).OfType<T>().FirstOrDefault(match);
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Async handlers (await) come back to the window's thread, as under Application.Run.</summary>
        public static void OnUiContext(Action test)
        {
            SynchronizationContext old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { test(); }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }

        /// <summary>A MainForm as Program makes it; Exit from its tray menu ends it, as a person does.</summary>
        public static void WithMainForm(Config cfg, bool hidden, Action<MainForm> test)
        {
            Program.Cfg = cfg;
            var form = new MainForm(cfg, hidden);
            try { test(form); }
            finally
            {
                Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Exit").PerformClick();
                Application.DoEvents();
            }
        }

        public static Label Note(MainForm form) { return Field<Label>(form, "note"); }
    }
}
