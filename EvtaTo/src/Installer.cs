/*
 * Installs, updates and removes a tray Helper and two optional agents, driven by a SetupOptions
 * instance, and records each piece as a StepReport. Install first posts the enrollment code to the
 * relay. It then runs the Helper, RMM and remote steps in that order, each through Try, so a
 * failure is recorded and the next step still runs. The relay's reply dictionary feeds every later
 * step. RemoteAgent uses the token already in the Helper's config.json, and Uninstall reverses the
 * Helper's files, keys and tasks and, when asked, the agents. Exit codes are 0 when all is good, 1
 * when a step failed, 2 without administrator rights, 3 when cancelled and 4 when not registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Ixrovo
{
    /// <summary>
    /// One instance serves one run. Report, secrets and tempDir build up and are never reset, so a
    /// second call on the same object would count the first call's failures in AllGood.
    /// </summary>
    class Installer
    {
        /// <summary>
        /// These names are looked up through WMI. An empty ServiceState means no such service, and
        /// every install and uninstall step reads that as "not installed".
        /// </summary>
        public const string RmmService = "tacticalrmm";
        public const string RemoteService = "IxrovoRemote";

        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\IxrovoHelper";
        /// <summary>
        /// Holds InstallDir, Company, InstalledAt and LastLog. InstalledDir reads it to find an
        /// earlier install, and Uninstall deletes the whole tree.
        /// </summary>
        private const string StateKey = @"SOFTWARE\Ixrovo\Setup";
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// InstallRmm polls for this file after the agent files installer exits and fails the step
        /// if it never appears.
        /// </summary>
        private static readonly string RmmExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TacticalAgent", "tacticalrmm.exe");
        private static readonly string RmmUninstaller = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TacticalAgent", "unins000.exe");
        /// <summary>
        /// The settings folder is separate from the install folder, so moving the Helper to another
        /// folder keeps the same config.json.
        /// </summary>
        private static readonly string ProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo");
        private static readonly string StartMenuLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Ixrovo Helper.lnk");

        private readonly SetupOptions o;
        /// <summary>
        /// Raised by Step with the step text and a percent from 0 to 100. It is invoked
        /// synchronously, so handlers run on the thread doing the install.
        /// </summary>
        public event Action<string, int> Progress;
        /// <summary>
        /// Gets one entry per Add call, in order. AllGood, the exit codes and the closing summary
        /// lines are all derived from it.
        /// </summary>
        public readonly List<StepReport> Report = new List<StepReport>();
        /// <summary>
        /// Set from the relay's reply in Enroll. It stays empty without a code or when enrollment
        /// fails, and then the state key gets no Company value.
        /// </summary>
        public string Company = "";
        /// <summary>
        /// Assigned at the start of Install and RemoteAgent, with a name that has one-second
        /// resolution. Each agent step creates the folder only when it is about to download into
        /// it.
        /// </summary>
        private string tempDir;
        /// <summary>
        /// Strings Redact masks in logs: the client token and RMM auth from enrollment, or the
        /// token read from config.json in RemoteAgent.
        /// </summary>
        private readonly List<string> secrets = new List<string>();

        public Installer(SetupOptions o) { this.o = o; }

        /// <summary>
        /// Logs the heading, then notifies Progress. The delegate is copied to a local first, so a
        /// handler removed between the null check and the call can't cause a null invocation.
        /// </summary>
        private void Step(string text, int percent)
        {
            Log.Info("== " + text);
            var p = Progress;
            if (p != null) p(text, percent);
        }

        /// <summary>
        /// Failures go to the error log with their detail. Other results are logged as info, with "
        /// - detail" only when a detail is present.
        /// </summary>
        private void Add(string name, StepResult r, string detail)
        {
            Report.Add(new StepReport { Name = name, Result = r, Detail = detail });
            if (r == StepResult.Failed) Log.Error(name + ": " + detail);
            else Log.Info(name + ": " + r + (string.IsNullOrEmpty(detail) ? "" : " - " + detail));
        }

        /// <summary>
        /// Skipped entries count as good, and an empty report is good too. A run where nothing was
        /// selected therefore ends with exit 0.
        /// </summary>
        public bool AllGood { get { return Report.All(r => r.Result != StepResult.Failed); } }

        /// <summary>
        /// Each recorded secret is replaced with ***. For example, with the secret abc, "-auth abc"
        /// becomes "-auth ***". Null input gives an empty string, so callers can pass exception
        /// text unchecked.
        /// </summary>
        private string Redact(string s)
        {
            if (s == null) return "";
            foreach (var k in secrets) if (!string.IsNullOrEmpty(k)) s = s.Replace(k, "***");
            return s;
        }

        // Environment facts worth having in the log, and no more
        public static void LogEnvironment(SetupOptions o)
        {
            Log.Info("EvtaTo " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3)
                + " " + (o.Uninstall ? "(uninstall)" : "(install)") + (o.Silent ? " silent" : " wizard"));
            Log.Info("Computer " + Environment.MachineName + ", user " + Environment.UserDomainName + "\\" + Environment.UserName
                + (IsAdmin() ? " (administrator)" : " (NOT administrator)") + (IsSystem() ? " running as SYSTEM" : ""));
            Log.Info("Windows " + WindowsName() + ", " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ", .NET release " + DotNetRelease());
            // Any argument that starts with /code is logged as /code=***, whatever follows the
            // prefix, so the enrollment code is kept out of the log.
            Log.Info("Command line: " + string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.StartsWith("/code", StringComparison.OrdinalIgnoreCase) ? "/code=***" : a)));
        }

        /// <summary>
        /// Any failure reading the identity counts as not an administrator. Install and Uninstall
        /// then refuse to run.
        /// </summary>
        public static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        public static bool IsSystem()
        {
            try { return WindowsIdentity.GetCurrent().IsSystem; }
            catch { return false; }
        }

        /// <summary>
        /// Reads the name, display version and build from the registry. If the key is missing, k is
        /// null and the access throws, so the fallback is the runtime's OS version string.
        /// </summary>
        private static string WindowsName()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var name = Convert.ToString(k.GetValue("ProductName"));
                    // A build that won't parse leaves build at 0, so no renaming happens and the
                    // log shows build 0.
                    int build; int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build);
                    // ProductName still says "Windows 10" on 11, and has since release
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    return name + " " + k.GetValue("DisplayVersion") + " build " + build;
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        /// <summary>
        /// Returns the 4.x Framework release number, or 0 when the key or value is absent. Install
        /// warns about the Helper below 528040.
        /// </summary>
        private static int DotNetRelease()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    return Convert.ToInt32(k.GetValue("Release") ?? 0);
            }
            catch { return 0; }
        }

        // Running / Stopped / empty when the service doesn't exist
        public static string ServiceState(string name)
        {
            try
            {
                // Only the first matching row is used. No rows, or any WMI error, falls through to
                // the empty result.
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT State FROM Win32_Service WHERE Name = '" + name + "'"))
                    foreach (System.Management.ManagementObject svc in searcher.Get())
                        return Convert.ToString(svc["State"]);
            }
            catch { }
            return "";
        }

        // Where an installed service runs from
        private static string ServicePath(string name)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT PathName FROM Win32_Service WHERE Name = '" + name + "'"))
                    foreach (System.Management.ManagementObject svc in searcher.Get())
                    {
                        // The quoted form keeps what lies between the first two quotes: "C:\A
                        // B\x.exe" -run gives C:\A B\x.exe.
                        var path = Convert.ToString(svc["PathName"]).Trim();
                        // Quoted path, or an unquoted one that may have arguments after the .exe
                        if (path.StartsWith("\"")) return path.Substring(1, path.IndexOf('"', 1) - 1);
                        // An unquoted C:\x.exe -run is cut just after .exe. When there is no .exe,
                        // or it sits at position 0, the whole trimmed string is returned.
                        var e = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        return e > 0 ? path.Substring(0, e + 4) : path;
                    }
            }
            catch { }
            return "";
        }

        // The folder the Helper was installed to. Empty when not installed
        public static string InstalledDir()
        {
            try
            {
                // A missing key gives empty. Install reads that as "no earlier copy", and
                // Uninstall replaces it with the configured folder.
                using (var k = Registry.LocalMachine.OpenSubKey(StateKey))
                    return k == null ? "" : Convert.ToString(k.GetValue("InstallDir") ?? "");
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------- install

        public int Install(CancellationToken cancel)
        {
            // Agent installers are downloaded into this per-run folder, which the cleanup step
            // deletes at the end.
            tempDir = Path.Combine(Path.GetTempPath(), "EvtaTo-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Log.Info("Options: " + o.Describe());

            // Returns 2 before any change. What-if runs may go on without rights because each step
            // returns before changing the machine, although Enroll still contacts the relay.
            if (!IsAdmin() && !o.WhatIf)
            {
                Add("Setup", StepResult.Failed, "Setup must run as an administrator.");
                return 2;
            }
            // This is only a warning. The Helper is still written and registered on an older
            // Framework.
            if (DotNetRelease() < 528040 && o.Helper)
                Log.Warn(".NET Framework 4.8 not found; the Helper needs it (Windows 10 1903+ and Windows 11 have it).");

            // TLS 1.2 is added to the enabled protocols for the relay call and the downloads, and
            // whatever was already enabled stays on.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // No code: install the Helper only; pieces that
            // need a relay are skipped with a warning, not an error
            Dictionary<string, object> enrollment = null;
            // A failed enrollment already adds a Failed entry to Report, so the run ends with exit
            // 1 even if the Helper installs.
            if (o.Code.Length > 0)
            {
                Step("Checking the enrollment code with Ixrovo", 5);
                enrollment = Enroll(cancel);
                if (enrollment == null && (o.Rmm || o.Remote))
                    Log.Warn("Without a working code the agents can't be installed; only the Helper will be.");
            }
            else Log.Info("No enrollment code: the Helper will be installed without a company, agents skipped.");
            // Cancellation is checked only between steps, and returning 3 here skips the cleanup
            // and summary. A step in progress stops through Run or Download instead.
            if (cancel.IsCancellationRequested) return 3;

            if (o.Helper)
            {
                Step("Installing Ixrovo Helper", 20);
                // The Helper step runs even with a null enrollment. It then installs without a
                // company or token, and TicketUrl comes from the options.
                Try("Ixrovo Helper", () => InstallHelper(enrollment));
            }
            else Add("Ixrovo Helper", StepResult.Skipped, "not selected");
            if (cancel.IsCancellationRequested) return 3;

            if (o.Rmm)
            {
                Step("Installing the Tactical RMM agent", 40);
                // Without an enrollment this step fails rather than skips, which gives exit 1 when
                // RMM was selected but no code was given.
                Try("Tactical RMM agent", () => InstallRmm(enrollment, cancel));
            }
            else Add("Tactical RMM agent", StepResult.Skipped, "not selected");
            if (cancel.IsCancellationRequested) return 3;

            if (o.Remote)
            {
                Step("Installing Ixrovo Remote Support", 75);
                Try("Remote Support agent", () => InstallRemote(enrollment, cancel));
            }
            else Add("Remote Support agent", StepResult.Skipped, "not selected");

            // A cleanup failure only warns and never changes the exit code.
            Step("Cleaning up", 95);
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
            catch (Exception e) { Log.Warn("Couldn't remove " + tempDir + ": " + e.Message); }

            Step(AllGood ? "Finished" : "Finished with problems", 100);
            // The summary repeats Report in the log. The same loop closes RemoteAgent and
            // Uninstall.
            foreach (var r in Report) Log.Info("Result  " + r.Name + ": " + r.Result + (string.IsNullOrEmpty(r.Detail) ? "" : " (" + r.Detail + ")"));
            return AllGood ? 0 : 1;
        }

        /// <summary>
        /// Runs one step and records it under the given name, overriding any Name the step set. An
        /// exception becomes a Failed entry: the full exception text goes to the log and the
        /// message to the report, both masked. A crash in one step therefore never stops the next.
        /// </summary>
        private void Try(string name, Func<StepReport> work)
        {
            try
            {
                var r = work();
                r.Name = name;
                Add(r.Name, r.Result, r.Detail);
            }
            catch (Exception e)
            {
                Log.Error(name + " crashed: " + Redact(e.ToString()));
                Add(name, StepResult.Failed, Redact(e.Message));
            }
        }

        /// <summary>
        /// The report has no name yet; Try fills it in.
        /// </summary>
        private static StepReport R(StepResult r, string detail) { return new StepReport { Result = r, Detail = detail }; }

        // --------------------------------------------------------- enrollment

        private Dictionary<string, object> Enroll(CancellationToken cancel)
        {
            // rmm and remote are true only when that agent is selected and its service is not
            // present yet, so the relay is told which agent details this run can use.
            var body = new Dictionary<string, object>
            {
                { "code", o.Code },
                { "hostname", Environment.MachineName },
                { "os", "windows" },
                { "arch", Environment.Is64BitOperatingSystem ? "amd64" : "386" },
                { "agent_type", o.AgentType },
                // What this run still needs
                { "rmm", o.Rmm && ServiceState(RmmService) == "" },
                { "remote", o.Remote && ServiceState(RemoteService) == "" },
            };
            string err;
            // On failure Relay.Post gives null with the reason in err, and that reason becomes the
            // Failed detail for Enrollment.
            var d = Relay.Post(o.RelayUrl + "/enroll", body, out err);
            if (d == null) { Add("Enrollment", StepResult.Failed, err); return null; }

            Company = Relay.Str(d, "company");
            // The client token and RMM auth are registered as secrets at once, so later command
            // lines, process output and exception text pass through Redact with them masked.
            var ct = Relay.Str(d, "client_token"); if (ct.Length > 0) secrets.Add(ct);
            var rmm = Relay.Obj(d, "rmm"); if (rmm != null && Relay.Str(rmm, "auth").Length > 0) secrets.Add(Relay.Str(rmm, "auth"));
            Add("Enrollment", StepResult.Done, "computer belongs to " + Company);
            return d;
        }

        // --------------------------------------------------------- the Helper

        private StepReport InstallHelper(Dictionary<string, object> enrollment)
        {
            // The order matters: running copies are closed, the binary is written, setup is copied
            // beside it and any old folder is removed. Then come settings, the startup entry, the
            // shortcut, the Apps & features entry, the state key and the tasks. A throw from the
            // file copies or registry writes fails the step through Try, while the shortcut and
            // tasks only warn.
            var exe = Path.Combine(o.InstallDir, "IxrovoHelper.exe");
            var setupCopy = Path.Combine(o.InstallDir, "EvtaTo.exe");
            Log.Info("Install folder: " + o.InstallDir);

            // What-if returns before any process is closed or anything is written.
            if (o.WhatIf) return R(StepResult.Skipped, "what-if: would copy files to " + o.InstallDir);

            // Running, it locks its .exe and the copy below would fail on top of
            // work already done, so kill by name, whichever session it's in
            foreach (var p in Process.GetProcessesByName("IxrovoHelper"))
                try
                {
                    Log.Info("Closing running Helper (process " + p.Id + ", session " + p.SessionId + ")");
                    p.Kill(); p.WaitForExit(5000);
                }
                catch (Exception e) { Log.Warn("Couldn't close Helper process " + p.Id + ": " + e.Message); }

            // A Helper installed elsewhere would keep running from there (Run key,
            // shortcut) with the new settings beside it; remove it once the
            // new location is in place
            var oldDir = InstalledDir();

            // The earlier location was read just before this, while the state key still held it;
            // the state key is overwritten later in this method.
            Directory.CreateDirectory(o.InstallDir);
            WriteResource("IxrovoHelper.exe", exe);
            // The size and SHA-256 in the log show exactly which embedded build was written.
            Log.Info("Wrote " + exe + " (" + new FileInfo(exe).Length + " bytes, SHA-256 " + Sha256(exe) + ")");

            // The installer itself is the uninstaller, so leave a copy beside the Helper
            // (skipped when this run is already that copy, e.g. /uninstall in place)
            var self = Assembly.GetExecutingAssembly().Location;
            // Paths are compared in full form and ignoring case, because copying the running file
            // onto itself would fail.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(setupCopy), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(self, setupCopy, true);
                Log.Info("Copied setup to " + setupCopy + " (used to uninstall)");
            }
            if (oldDir.Length > 0)
            {
                // Trailing backslashes are trimmed, so C:\X\ and C:\X count as the same folder and
                // the current install is never deleted. The old folder goes only after the new
                // binary and setup copy exist.
                var od = oldDir.TrimEnd('\\');
                if (!string.Equals(od, o.InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && Directory.Exists(oldDir))
                {
                    Log.Info("Helper moved from " + oldDir + "; removing the old copy");
                    try { Directory.Delete(oldDir, true); } catch (Exception e) { Log.Warn("Couldn't remove " + oldDir + ": " + e.Message); }
                }
            }

            // Settings are written after the files, so a failed copy earlier leaves the existing
            // config.json as it was.
            WriteConfig(enrollment);

            // HKLM Run: starts for every account that signs into this computer
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                // The path is quoted so spaces work, and /tray is passed. Turning the option off
                // removes any earlier value, and false means no error when the value is absent.
                if (o.StartWithWindows) { run.SetValue("IxrovoHelper", "\"" + exe + "\" /tray"); Log.Info("Starts at sign-in for every user (HKLM Run)"); }
                else { run.DeleteValue("IxrovoHelper", false); Log.Info("Won't start at sign-in"); }
            }

            // Start menu shortcut for every user
            try
            {
                // WScript.Shell is reached through late-bound reflection, so no COM interop
                // reference is needed. Any COM failure lands in the catch and only warns.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                var shell = Activator.CreateInstance(shellType);
                var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { StartMenuLink });
                var lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "IT help for this computer" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                Log.Info("Start menu shortcut: " + StartMenuLink);
            }
            catch (Exception e) { Log.Warn("Couldn't make the Start menu shortcut: " + e.Message); }

            // Apps & features entry
            using (var k = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Ixrovo Helper");
                k.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
                k.SetValue("Publisher", "Ixrovo");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", o.InstallDir);
                k.SetValue("UninstallString", "\"" + setupCopy + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + setupCopy + "\" /uninstall /S");
                k.SetValue("URLInfoAbout", "https://vendor.example");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in KB of the Helper and the setup copy. For example, 2,097,152 + 1,048,576
                // bytes gives 3072.
                k.SetValue("EstimatedSize", (int)((new FileInfo(exe).Length + new FileInfo(setupCopy).Length) / 1024), RegistryValueKind.DWord);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            // InstalledDir and Uninstall read this key. Company is written only when enrollment
            // supplied one, and LastLog is empty when the log has no file path.
            using (var k = Registry.LocalMachine.CreateSubKey(StateKey))
            {
                k.SetValue("InstallDir", o.InstallDir);
                if (Company.Length > 0) k.SetValue("Company", Company);
                k.SetValue("InstalledAt", DateTime.Now.ToString("s"));
                k.SetValue("LastLog", Log.FilePath ?? "");
            }
            Log.Info("Registered in Apps & features");

            // Quick-fix tasks: the tray's fixes run these so a standard user isn't
            // refused; without them those fixes fall back to what a standard user can do
            try { Log.Info("Quick-fix tasks registered: " + FixTasks.Install()); }
            catch (Exception e) { Log.Warn("Couldn't register the quick-fix tasks (those fixes fall back to what a standard user can do): " + e.Message); }
            // Reaching this line means every required write succeeded; the shortcut and quick-fix
            // tasks may still have only warned.
            return R(StepResult.Done, "installed to " + o.InstallDir);
        }

        /// <summary>
        /// Merges the packaged config.json into the shared settings file. A missing or unreadable
        /// file is replaced by the packaged one. An existing file keeps its preferences and takes
        /// the five contact fields from the package, and then the relay's token and ticket URL are
        /// applied.
        /// </summary>
        private void WriteConfig(Dictionary<string, object> enrollment)
        {
            Directory.CreateDirectory(ProgramData);
            var dest = Path.Combine(ProgramData, "config.json");
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();

            // Keep whatever's there; take only
            // what the relay says (the credential)
            Dictionary<string, object> cfg;
            if (File.Exists(dest))
            {
                try
                {
                    // A parse error doesn't fail the install: cfg goes to null and the packaged
                    // defaults replace the old preferences.
                    cfg = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(dest));
                    Log.Info("Updating existing settings " + dest);
                }
                catch (Exception e) { Log.Warn("Existing settings unreadable (" + e.Message + "); starting fresh"); cfg = null; }
            }
            else cfg = null;

            // Contact details come from this release's package; a Helper installed
            // from another one would otherwise keep the other company's line,
            // address and website. Other preferences stay as chosen, the company
            // (and the token/URL below) are the enrollment's
            var fresh = js.Deserialize<Dictionary<string, object>>(ReadResourceText("config.json"));
            if (cfg == null)
                cfg = fresh;
            else
            {
                // Only keys present in the package overwrite; a contact field missing from the
                // package keeps the existing value.
                foreach (var k in new[] { "CompanyName", "Phone", "Email", "WebsiteUrl", "HoursNote" })
                    if (fresh.ContainsKey(k)) cfg[k] = fresh[k];
                Log.Info("Contact details refreshed from this release");
            }
            // Without an enrollment, TicketUrl is filled only when it is missing or empty. A rerun
            // without a code therefore keeps the earlier relay address and ClientToken.
            if (enrollment != null)
            {
                // A token with no relay would silently send every request by email even
                // though the Helper looks configured; fill both from whichever half exists
                var token = Relay.Str(enrollment, "client_token");
                var relayUrl = Relay.Str(enrollment, "relay_url");
                // An empty token leaves any earlier ClientToken in place. TicketUrl is always set,
                // from the reply or else from the configured relay.
                if (token.Length > 0) cfg["ClientToken"] = token;
                cfg["TicketUrl"] = relayUrl.Length > 0 ? relayUrl : o.RelayUrl;
                Log.Info("Help requests will go to " + cfg["TicketUrl"] + " for " + Company
                    + (token.Length > 0 ? "" : " (no ticket token for this company: requests fall back to email)"));
            }
            else if (!cfg.ContainsKey("TicketUrl") || Convert.ToString(cfg["TicketUrl"]).Length == 0)
                cfg["TicketUrl"] = o.RelayUrl;

            // UTF8Encoding(false) writes no byte-order mark. Pretty adds the line breaks and
            // indentation.
            File.WriteAllText(dest, Pretty(js.Serialize(cfg)), new UTF8Encoding(false));
            Log.Info("Settings written to " + dest);
        }

        // --------------------------------------------------------------- RMM

        private StepReport InstallRmm(Dictionary<string, object> enrollment, CancellationToken cancel)
        {
            // Any existing service state means skip, so a stopped agent is reported as already
            // installed and not reinstalled.
            var existing = ServiceState(RmmService);
            if (existing != "")
                return R(StepResult.Skipped, "already installed (service " + existing.ToLowerInvariant() + ")");

            // The rmm section carries ok or error plus the download and registration values. A
            // missing section and an error reported by the relay both fail the step.
            var a = enrollment == null ? null : Relay.Obj(enrollment, "rmm");
            if (a == null) return R(StepResult.Failed, enrollment == null ? "no enrollment, so no install token" : "the relay sent no agent details");
            if (!Relay.Bool(a, "ok")) return R(StepResult.Failed, Relay.Str(a, "error"));

            var url = Relay.Str(a, "url");
            // Redact masks any recorded secret that appears in the URL.
            Log.Info("Agent download: " + Redact(url));
            if (o.WhatIf) return R(StepResult.Skipped, "what-if: would download and install the agent for client "
                + Relay.Str(a, "client_id") + ", site " + Relay.Str(a, "site_id"));

            Directory.CreateDirectory(tempDir);
            var installer = Path.Combine(tempDir, "tacticalagent-setup.exe");
            // No pin is passed, so this download relies on ordinary certificate validation.
            Download(url, installer, null, cancel);
            Log.Info("Downloaded " + new FileInfo(installer).Length + " bytes, SHA-256 " + Sha256(installer));
            // The signer is only logged, and an unsigned download is still run.
            LogSignature(installer);

            // The files installer writes its own log into setup's log folder, named with a
            // timestamp.
            var log = Path.Combine(Log.Folder, "trmm-setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            // Silent install with a 300 s limit. Run returns -1 on timeout or cancellation, which
            // fails here like any non-zero code.
            var code = Run(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"" + log + "\"", 300, cancel);
            Log.Info("Agent files installer exited with " + code + "; its own log: " + log);
            if (code != 0) return R(StepResult.Failed, "agent files installer exited with " + code);

            // The exe is copied a moment after the installer process exits
            for (var i = 0; i < 15 && !File.Exists(RmmExe); i++) Thread.Sleep(1000);
            // Up to 15 one-second polls run before this check, so a slow copy gets about 15 s;
            // then there is a further 3 s pause before the exe is used.
            if (!File.Exists(RmmExe)) return R(StepResult.Failed, RmmExe + " wasn't installed");
            Thread.Sleep(3000);

            var args = new List<string>();
            args.Add("-m install");
            args.Add("-api " + Relay.Str(a, "api"));
            args.Add("-client-id " + Relay.Str(a, "client_id"));
            args.Add("-site-id " + Relay.Str(a, "site_id"));
            args.Add("-agent-type " + Relay.Str(a, "agent_type"));
            // The auth value goes on the command line. Run logs the arguments through Redact, so
            // it shows as ***.
            args.Add("-auth " + Relay.Str(a, "auth"));
            args.Add("-desc \"Installed by EvtaTo\"");
            args.Add("-silent");
            args.Add("-log debug");
            args.Add("-logto stdout");
            // -insecure is added only when the relay's details ask for it.
            if (Relay.Bool(a, "insecure")) args.Add("-insecure");

            // Registration gets 600 s, and its stdout reaches the log line by line through Run.
            code = Run(RmmExe, string.Join(" ", args), 600, cancel);
            if (code != 0) return R(StepResult.Failed, "agent registration exited with " + code + " (see the log above)");

            // Up to 60 one-second checks for Running. A stopped or missing service fails the step
            // even after exit code 0.
            var state = WaitForService(RmmService, 60);
            if (state != "Running") return R(StepResult.Failed, "agent registered but its service is " + (state == "" ? "missing" : state.ToLowerInvariant()));
            return R(StepResult.Done, "registered with Tactical RMM as a " + Relay.Str(a, "agent_type"));
        }

        // ---------------------------------------------------------- remote answer

        private StepReport InstallRemote(Dictionary<string, object> enrollment, CancellationToken cancel)
        {
            // Same rule as the RMM step: any existing service state skips the step.
            var existing = ServiceState(RemoteService);
            if (existing != "")
                return R(StepResult.Skipped, "already installed (service " + existing.ToLowerInvariant() + ")");

            var a = enrollment == null ? null : Relay.Obj(enrollment, "remote");
            if (a == null) return R(StepResult.Failed, enrollment == null ? "no enrollment, so no remote support group" : "the relay sent no remote support details");
            if (!Relay.Bool(a, "ok")) return R(StepResult.Failed, Relay.Str(a, "error"));

            var url = Relay.Str(a, "url");
            // cert_sha256, when present, pins the download server's certificate in Download; when
            // empty, ordinary validation applies.
            var pin = Relay.Str(a, "cert_sha256");
            Log.Info("Remote Support agent download: " + url + (pin.Length > 0 ? " (certificate pinned to " + pin + ")" : ""));
            if (o.WhatIf) return R(StepResult.Skipped, "what-if: would download and install the Remote Support agent");

            Directory.CreateDirectory(tempDir);
            var installer = Path.Combine(tempDir, "IxrovoRemote.exe");
            Download(url, installer, pin, cancel);
            Log.Info("Downloaded " + new FileInfo(installer).Length + " bytes, SHA-256 " + Sha256(installer));
            // A file under 100,000 bytes fails the step before it is run.
            if (new FileInfo(installer).Length < 100000) return R(StepResult.Failed, "the download is too small to be the agent; check the company's remote support group id");

            // The exit code is not checked on its own. Success means the service reaches Running
            // within 60 s, and the code appears only in the failure message.
            var code = Run(installer, "-fullinstall", 300, cancel);
            var state = WaitForService(RemoteService, 60);
            if (state != "Running") return R(StepResult.Failed, "installer exited with " + code + "; service is " + (state == "" ? "missing" : state.ToLowerInvariant()));
            return R(StepResult.Done, "service " + RemoteService + " running");
        }

        // The answer agent needs the company's group; the Helper has it from
        // enrollment, so "Set up remote help" is: ask the relay, install the agent
        public int RemoteAgent()
        {
            // Installs only the remote agent on a computer that already holds the Helper's
            // settings. It returns 2 without rights, 4 when there is no relay or token or the
            // relay says the computer isn't registered, 1 on other failures and 0 on success.
            tempDir = Path.Combine(Path.GetTempPath(), "EvtaTo-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Log.Info("Remote support only" + (o.Reinstall ? " (reinstall)" : "") + (o.WhatIf ? "; WHAT-IF" : ""));
            if (!IsAdmin() && !o.WhatIf) { Add("Remote Support agent", StepResult.Failed, "must run as an administrator"); return 2; }
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string relay = "", token = "";
            try
            {
                var cfgPath = Path.Combine(ProgramData, "config.json");
                // Read errors, such as a missing file or bad JSON, only warn. The empty relay or
                // token then gives exit 4.
                var cfg = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath));
                // The trailing slash is trimmed so joining "/remote-agent" gives a single slash.
                relay = Relay.Str(cfg, "TicketUrl").TrimEnd('/');
                token = Relay.Str(cfg, "ClientToken");
            }
            catch (Exception e) { Log.Warn("Couldn't read the Helper's settings: " + e.Message); }
            if (relay.Length == 0 || token.Length == 0)
            {
                Add("Remote Support agent", StepResult.Failed, "this computer isn't registered (no relay or token in the settings); run Setup with an enrollment code");
                return 4;
            }
            // From here on, Run's logged arguments and output mask the token.
            secrets.Add(token);

            var body = new Dictionary<string, object>
            {
                { "hostname", Environment.MachineName },
                { "os", "windows" },
                { "arch", Environment.Is64BitOperatingSystem ? "amd64" : "386" },
            };
            string err;
            // The token goes as the extra argument. InstallRemote looks for a remote object in
            // this reply, just as it does in the enrollment reply.
            var d = Relay.Post(relay + "/remote-agent", body, out err, token);
            if (d == null)
            {
                Add("Remote Support agent", StepResult.Failed, err);
                // "Not registered" is a state, not an outage
                return err.Contains("isn't registered") ? 4 : 1;
            }

            // Reinstall: remove the present agent first
            if (o.Reinstall && ServicePath(RemoteService).Length > 0)
            {
                // Reinstall removes the agent through its service executable and waits up to 15 s
                // for the service to go. If that step fails, no new install is tried.
                Step("Removing Ixrovo Remote Support", 30);
                Try("Remove old Remote Support agent", () =>
                {
                    if (o.WhatIf) return R(StepResult.Skipped, "what-if: would run -fulluninstall");
                    var code = Run(ServicePath(RemoteService), "-fulluninstall", 300, CancellationToken.None);
                    for (var i = 0; i < 15 && ServiceState(RemoteService) != ""; i++) Thread.Sleep(1000);
                    return ServiceState(RemoteService) == "" ? R(StepResult.Done, "removed")
                        : R(StepResult.Failed, "service still present after uninstall (exit " + code + ")");
                });
                // AllGood covers the whole report, so any earlier Failed entry also stops the run
                // here.
                if (!AllGood) return 1;
            }
            Step("Installing Ixrovo Remote Support", 60);
            // This path passes no cancellation token; only Run's time limits and the request
            // timeouts bound it.
            Try("Remote Support agent", () => InstallRemote(d, CancellationToken.None));
            // Errors while removing the temp folder are ignored here.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            foreach (var r in Report) Log.Info("Result  " + r.Name + ": " + r.Result + (string.IsNullOrEmpty(r.Detail) ? "" : " (" + r.Detail + ")"));
            return AllGood ? 0 : 1;
        }

        // ------------------------------------------------------------ uninstall

        public int Uninstall()
        {
            // Removes the Helper and, with RemoveAgents, both agents. Unlike Install, it needs
            // administrator rights even for what-if. It returns 2 without rights, otherwise 0 or 1
            // from the report.
            Log.Info("Options: remove agents " + (o.RemoveAgents ? "yes" : "no") + (o.WhatIf ? "; WHAT-IF" : ""));
            if (!IsAdmin()) { Add("Uninstall", StepResult.Failed, "Uninstall must run as an administrator."); return 2; }

            // Falls back to the configured folder when the state key is missing.
            var dir = InstalledDir();
            if (dir.Length == 0) dir = o.InstallDir;

            Step("Removing Ixrovo Helper", 10);
            Try("Ixrovo Helper", () =>
            {
                if (o.WhatIf) return R(StepResult.Skipped, "what-if: would remove " + dir);

                // Running Helpers are closed first so their .exe can be deleted.
                foreach (var p in Process.GetProcessesByName("IxrovoHelper"))
                    try { p.Kill(); p.WaitForExit(5000); Log.Info("Closed Helper process " + p.Id); }
                    catch (Exception e) { Log.Warn("Couldn't close " + p.Id + ": " + e.Message); }

                using (var run = Registry.LocalMachine.OpenSubKey(RunKey, true))
                    if (run != null) run.DeleteValue("IxrovoHelper", false);
                if (File.Exists(StartMenuLink)) File.Delete(StartMenuLink);
                try { FixTasks.Remove(); }
                catch (Exception e) { Log.Warn("Couldn't remove the quick-fix tasks: " + e.Message); }
                // false means a missing key raises no error, so running Uninstall twice still
                // succeeds here.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(StateKey, false);
                var cfg = Path.Combine(ProgramData, "config.json");
                // Only config.json is deleted; the settings folder itself stays.
                if (File.Exists(cfg)) File.Delete(cfg);
                Log.Info("Removed startup entry, shortcut, Apps & features entry and settings");

                // Logs stay: deleting them would destroy the evidence of what Setup did here
                var exe = Path.Combine(dir, "IxrovoHelper.exe");
                if (File.Exists(exe)) File.Delete(exe);
                // Setup can't delete the folder it's running from; do it once it's gone
                var self = Assembly.GetExecutingAssembly().Location;
                // When setup runs from inside the folder, a detached cmd deletes it. Four pings
                // give a pause of roughly three seconds before rmdir runs.
                if (self.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"")
                    { CreateNoWindow = true, UseShellExecute = false });
                    Log.Info("Folder " + dir + " will be removed when setup closes");
                }
                else if (Directory.Exists(dir)) Directory.Delete(dir, true);
                return R(StepResult.Done, "removed from " + dir + "; logs kept in " + Log.Folder);
            });

            if (o.RemoveAgents)
            {
                Step("Removing the Tactical RMM agent", 40);
                Try("Tactical RMM agent", () =>
                {
                    // The agent counts as installed when either its service or its uninstaller
                    // exists.
                    if (ServiceState(RmmService) == "" && !File.Exists(RmmUninstaller))
                        return R(StepResult.Skipped, "not installed");
                    if (o.WhatIf) return R(StepResult.Skipped, "what-if: would run " + RmmUninstaller);
                    var code = Run(RmmUninstaller, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", 300, CancellationToken.None);
                    if (code != 0) return R(StepResult.Failed, "uninstaller exited with " + code);
                    return R(StepResult.Done, "removed (delete it from the Tactical RMM dashboard too)");
                });

                Step("Removing Ixrovo Remote Support", 70);
                Try("Remote Support agent", () =>
                {
                    // The uninstall command is the service's own executable, so nothing runs when
                    // the service is gone.
                    var remote = ServicePath(RemoteService);
                    if (remote.Length == 0) return R(StepResult.Skipped, "not installed");
                    if (o.WhatIf) return R(StepResult.Skipped, "what-if: would run " + remote + " -fulluninstall");
                    var code = Run(remote, "-fulluninstall", 300, CancellationToken.None);
                    // A single 2 s wait follows, and then the service must be gone for the step to
                    // be Done.
                    Thread.Sleep(2000);
                    return ServiceState(RemoteService) == ""
                        ? R(StepResult.Done, "removed")
                        : R(StepResult.Failed, "service still present after uninstall (exit " + code + ")");
                });
            }
            else Log.Info("Agents left in place (use /removeagents to remove them)");

            Step(AllGood ? "Finished" : "Finished with problems", 100);
            foreach (var r in Report) Log.Info("Result  " + r.Name + ": " + r.Result + (string.IsNullOrEmpty(r.Detail) ? "" : " (" + r.Detail + ")"));
            return AllGood ? 0 : 1;
        }

        // ------------------------------------------------------------- helpers

        // Runs an .exe directly, with its console output in the log
        private int Run(string file, string args, int timeoutSeconds, CancellationToken cancel)
        {
            // Starts the file directly, without a shell. stdout goes to info and stderr to
            // warnings, both masked. It returns the exit code, or -1 after cancellation or
            // timeoutSeconds, when the process is killed. It waits in 500 ms slices, so
            // cancellation is noticed within half a second.
            Log.Info("Running: \"" + file + "\" " + Redact(args));
            // The working directory is the executable's own folder.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(file) };
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) Log.Info("   | " + Redact(e.Data)); };
                p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) Log.Warn("   ! " + Redact(e.Data)); };
                var sw = Stopwatch.StartNew();
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                while (!p.WaitForExit(500))
                    if (cancel.IsCancellationRequested || sw.Elapsed.TotalSeconds > timeoutSeconds)
                    {
                        Log.Error(cancel.IsCancellationRequested ? "Cancelled; stopping it" : "Timed out after " + timeoutSeconds + " s; stopping it");
                        try { p.Kill(); } catch { }
                        return -1;
                    }
                p.WaitForExit(); // flush output after exit
                Log.Info("Exit code " + p.ExitCode + " after " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Streams url into dest in 80 KB chunks. It throws on HTTP errors, on timeouts (60 s to
        /// respond, 120 s per read or write) or on cancellation between chunks, and Try turns that
        /// into a failed step. A partial file stays behind until the temp folder is cleaned.
        /// </summary>
        private void Download(string url, string dest, string certPin, CancellationToken cancel)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "EvtaTo/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            req.Timeout = 60000; req.ReadWriteTimeout = 120000;
            if (!string.IsNullOrEmpty(certPin))
            {
                // The remote support agent serves its own certificate, not one
                // from a CA Windows trusts, so pin it; the relay doesn't go through here
                var want = certPin.Replace(":", "").ToUpperInvariant();
                req.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
                {
                    // A certificate Windows already accepts passes without the pin; only
                    // certificates that fail are compared with it.
                    if (errors == SslPolicyErrors.None) return true;
                    var got = cert == null ? "" : BitConverter.ToString(new X509Certificate2(cert).GetCertHash(HashAlgorithmName.SHA256)).Replace("-", "");
                    var match = got == want;
                    Log.Info("Server certificate " + (match ? "matches the pinned one" : "DOES NOT match the pin (got " + got + ")"));
                    return match;
                };
            }
            var sw = Stopwatch.StartNew();
            using (var response = (HttpWebResponse)req.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(dest))
            {
                Log.Info("HTTP " + (int)response.StatusCode + ", " + (response.ContentLength >= 0 ? response.ContentLength + " bytes" : "size unknown") + " from " + response.ResponseUri.Host);
                var buf = new byte[81920]; int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancellation is checked after each read, so it takes effect within one chunk
                    // or one read timeout.
                    if (cancel.IsCancellationRequested) throw new OperationCanceledException();
                    output.Write(buf, 0, n);
                }
            }
            Log.Info("Download took " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
        }

        /// <summary>
        /// Reads the Authenticode signer. An unsigned file throws, and the exception is caught and
        /// logged as a warning.
        /// </summary>
        private static void LogSignature(string file)
        {
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                Log.Info("Signed by: " + cert.Subject);
            }
            catch { Log.Warn("The download isn't code-signed"); }
        }

        /// <summary>
        /// Polls once a second, up to seconds times, and returns the last state seen: Running,
        /// another state, or empty when the service never appeared.
        /// </summary>
        private static string WaitForService(string name, int seconds)
        {
            string state = "";
            for (var i = 0; i < seconds; i++)
            {
                state = ServiceState(name);
                if (state == "Running") break;
                Thread.Sleep(1000);
            }
            Log.Info("Service " + name + ": " + (state == "" ? "not found" : state));
            return state;
        }

        /// <summary>
        /// Gives uppercase hex without separators, the same form the pin comparison uses.
        /// </summary>
        private static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        }

        /// <summary>
        /// Copies an embedded resource to dest, overwriting it. A missing resource throws, which
        /// fails the Helper step.
        /// </summary>
        private static void WriteResource(string name, string dest)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidOperationException("Setup is missing its " + name);
                using (var f = File.Create(dest)) s.CopyTo(f);
            }
        }

        /// <summary>
        /// The stream is not checked for null, so a missing resource throws when the StreamReader
        /// is built.
        /// </summary>
        public static string ReadResourceText(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        // JavaScriptSerializer.Serialize has no indenting; a settings file people
        // open in Notepad shouldn't be one long line.
        private static string Pretty(string json)
        {
            // Walks the text one character at a time and tracks whether it is inside a string, so
            // braces, commas and colons in values are copied as they are. For example, {"a":[1,2]}
            // becomes "a": [ at depth 1, with 1, and 2 on their own lines at depth 2, and the
            // closing ] and } on lines of their own.
            var sb = new StringBuilder();
            int depth = 0; bool inString = false, escaped = false;
            for (var i = 0; i < json.Length; i++)
            {
                var c = json[i];
                // A backslash marks the next character as escaped, so \" inside a value doesn't
                // end the string. The quote toggle runs before the inString check, so the opening
                // quote is appended as string text and the closing one falls through to the plain
                // append.
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = !inString;
                if (inString) { sb.Append(c); continue; }
                if (c == '{' || c == '[') sb.Append(c).Append("\r\n").Append(' ', ++depth * 2);
                else if (c == '}' || c == ']') sb.Append("\r\n").Append(' ', --depth * 2).Append(c);
                else if (c == ',') sb.Append(c).Append("\r\n").Append(' ', depth * 2);
                else if (c == ':') sb.Append(": ");
                else sb.Append(c);
            }
            // A final line break ends the file.
            return sb.ToString() + "\r\n";
        }
    }
}
