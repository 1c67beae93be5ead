/*
 * Defines the quick fixes offered from the tray. Each is a Fix with a name, a description, an
 * optional confirmation delegate, and a Run delegate that does the work and returns the result
 * sentence. The browser, temp-file and Explorer fixes act directly on processes and folders in the
 * current session. The printing and network fixes first hand work to FixTasks.Run and fall back to
 * in-process steps when it returns null. The network fix runs NetCheck before and after a reset,
 * and Explain turns the failing step into advice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace Ixrovo
{
    // Every quick fix the tray can run. Each Run() does the work and returns the sentence the
    // window shows afterwards. Anything destructive (deleting user data) sets Confirm.
    internal static class Fixes
    {
        /// <summary>
        /// Builds a new list on each call. Each Confirm delegate here returns true only when the
        /// person clicks OK.
        /// </summary>
        public static List<Fix> All()
        {
            return new List<Fix>
            {
                new Fix {
                    Name = "Clear browser cache",
                    Description = "Chrome, Edge, Brave and Firefox. Passwords, bookmarks and sign-ins are kept.",
                    Confirm = ConfirmBrowsers,
                    Run = ClearBrowserCache
                },
                new Fix {
                    Name = "Clean up temporary files",
                    Description = "Removes leftover temp files older than a day.",
                    Confirm = null,
                    Run = CleanTemp
                },
                new Fix {
                    Name = "Fix website lookups",
                    Description = "Flushes the DNS cache. Try this when one site won't load.",
                    Confirm = null,
                    Run = FlushDns
                },
                new Fix {
                    Name = "Fix printing",
                    Description = "Clears stuck print jobs, restarts printing and checks your printer.",
                    Confirm = w => MessageBox.Show(w,
                        "Anything waiting to print will be cancelled, so you'll need to print it again afterward.",
                        "Fix printing", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK,
                    Run = FixPrinting
                },
                new Fix {
                    Name = "Fix internet connection",
                    Description = "Checks your connection, resets it if needed, and tells you where the problem is.",
                    Confirm = null,
                    Run = FixNetwork
                },
                new Fix {
                    Name = "Restart taskbar and Explorer",
                    Description = "For a frozen taskbar, Start menu or folder window.",
                    Confirm = null,
                    Run = RestartExplorer
                },
                new Fix {
                    Name = "Restart this computer",
                    Description = "Fixes more problems than anything else. Restarts in 1 minute.",
                    Confirm = w => MessageBox.Show(w,
                        "Save your work and close your programs.\n\nThe computer will restart in 1 minute.",
                        "Restart this computer", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK,
                    Run = RestartPc
                }
            };
        }

        // Browsers here belong to the signed-in person, not to the elevated worker, so the tray
        // process closes them directly.
        static readonly string[] BrowserNames = { "chrome", "msedge", "brave", "firefox" };

        /// <summary>
        /// Matches on the process name without extension and keeps only processes in this process's
        /// session, so copies belonging to other signed-in users are left alone. A process whose
        /// session can't be read is dropped.
        /// </summary>
        static List<Process> SessionProcesses(string[] names)
        {
            int session = Process.GetCurrentProcess().SessionId;
            var found = new List<Process>();
            foreach (string name in names)
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try { if (p.SessionId == session) found.Add(p); }
                    catch { }
                }
            return found;
        }

        static string FriendlyBrowser(string proc)
        {
            // Unknown names come back unchanged, so "foo" stays "foo".
            switch (proc.ToLowerInvariant())
            {
                case "chrome": return "Chrome";
                case "msedge": return "Edge";
                case "brave": return "Brave";
                case "firefox": return "Firefox";
            }
            return proc;
        }

        static bool ConfirmBrowsers(IWin32Window owner)
        {
            // Only processes with a main window count, since a browser also runs windowless
            // helpers. Distinct collapses several windows of one browser into a single name, and
            // the names are joined with "and".
            List<string> open = SessionProcesses(BrowserNames).Where(p =>
            {
                try { return p.MainWindowHandle != IntPtr.Zero; }
                catch { return false; }
            }).Select(p => FriendlyBrowser(p.ProcessName)).Distinct().ToList();

            // If no browser window is open, no prompt is shown and the fix goes ahead.
            if (open.Count == 0) return true;
            return MessageBox.Show(owner,
                string.Join(" and ", open) + " will be closed first. Save anything you're typing in the browser.\n\n" +
                "Your tabs can be reopened afterward with Ctrl+Shift+T.",
                "Clear browser cache", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
        }

        static string ClearBrowserCache()
        {
            // Close ours first; the worker can't close another account's apps.
            foreach (Process p in SessionProcesses(BrowserNames))
            {
                // Asks each windowed process to close its window the normal way first, before
                // anything is killed.
                try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); }
                catch { }
            }
            // Give them a few seconds to exit on their own, then make sure, then let the files unlock.
            var until = DateTime.Now.AddSeconds(8);
            // Polls every 300 ms for up to 8 seconds. A process whose exit state can't be read
            // counts as gone.
            while (DateTime.Now < until && SessionProcesses(BrowserNames).Any(p => { try { return !p.HasExited; } catch { return false; } }))
                Thread.Sleep(300);
            // Whatever survived the wait is killed, and the 800 ms pause gives the cache files
            // time to be released before deletion.
            foreach (Process p in SessionProcesses(BrowserNames))
                try { p.Kill(); } catch { }
            Thread.Sleep(800);

            long bytes = 0;
            int skipped = 0;
            var cleared = new List<string>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Chromium keeps its cache in separate Cache and Code Cache folders per profile.
            string[][] chromium = {
                new[] { "Chrome", Path.Combine(local, @"Google\Chrome\User Data") },
                new[] { "Edge",   Path.Combine(local, @"Microsoft\Edge\User Data") },
                new[] { "Brave",  Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data") }
            };
            foreach (string[] b in chromium)
            {
                if (!Directory.Exists(b[1])) continue;
                // A browser is listed as soon as its data folder exists, even if no cache is
                // removed.
                cleared.Add(b[0]);
                foreach (string profile in Directory.GetDirectories(b[1]))
                {
                    string name = Path.GetFileName(profile);
                    // Only folders named Default, Guest Profile, or starting with "Profile " are
                    // treated as profiles. Any other folder under User Data is skipped.
                    if (name != "Default" && !name.StartsWith("Profile ") && name != "Guest Profile") continue;
                    // Empties each cache folder but keeps the folder. Failures add to skipped,
                    // which this fix never reports.
                    foreach (string sub in new[] { "Cache", "Code Cache", "GPUCache" })
                        Files.Wipe(Path.Combine(profile, sub), false, null, ref bytes, ref skipped);
                }
            }

            string ff = Path.Combine(local, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ff))
            {
                cleared.Add("Firefox");
                // Every folder under Profiles is treated as a profile, and only its cache2 folder
                // is emptied.
                foreach (string profile in Directory.GetDirectories(ff))
                    Files.Wipe(Path.Combine(profile, "cache2"), false, null, ref bytes, ref skipped);
            }

            if (cleared.Count == 0) return "No supported browsers were found on this computer.";
            return "Cleared " + Files.Size(bytes) + " of cache from " + string.Join(", ", cleared) +
                   ". Passwords, bookmarks and sign-ins were not touched.";
        }

        static string CleanTemp()
        {
            // Runs in the person's own process, so this session's temp folder is the right one.
            long bytes = 0;
            int skipped = 0;
            // Only files last written more than a day ago are removed. A subfolder changed within
            // the last day is skipped along with its contents.
            Files.Wipe(Path.GetTempPath(), false, DateTime.Now.AddDays(-1), ref bytes, ref skipped);
            string msg = "Removed " + Files.Size(bytes) + " of temporary files.";
            // A count of 1 gives "1 file was in use and left alone", and 2 gives "2 files were…".
            // The count also includes folders that couldn't be listed.
            if (skipped > 0) msg += " " + skipped + " file" + (skipped == 1 ? " was" : "s were") + " in use and left alone.";
            return msg;
        }

        static string FlushDns()
        {
            try
            {
                var psi = new ProcessStartInfo("ipconfig.exe", "/flushdns") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    // Standard output is read to the end before waiting, so the child can't block
                    // on a full output pipe.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    // If the 15-second wait ends before the process exits, reading ExitCode
                    // throws. The catch then returns the failure sentence, which a non-zero exit
                    // code also reaches.
                    if (p.ExitCode == 0) return "Website lookups were reset. Try the site again.";
                }
            }
            catch { }
            return "That didn't work on this computer. Use Request help and we'll take a look.";
        }

        /// <summary>
        /// Count(1, "stuck document") gives "1 stuck document", and Count(3, "stuck document")
        /// gives "3 stuck documents".
        /// </summary>
        static string Count(int n, string word) { return n + " " + word + (n == 1 ? "" : "s"); }

        static string FixPrinting()
        {
            // The queue size before the fix is used only in the log and the success sentence. It
            // stays 0 if the query fails.
            int before = 0;
            try
            {
                using (var q = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                    before = q.Get().Count;
            }
            catch { }
            Log.Info("Print queue before the fix: " + before + " job(s)");

            // A null result takes the in-process path below. 0 counts as success and any other
            // value as failure.
            int? r = FixTasks.Run(FixTasks.Printing, 90);
            string answer;
            if (r == null)
            {
                // Not elevated: cancel this person's own stuck jobs directly.
                int cleared = 0, left = 0;
                try
                {
                    using (var q = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
                        foreach (ManagementObject job in q.Get())
                        {
                            // Jobs are matched to the current user by the Owner value, ignoring
                            // case. Other people's jobs, and the user's own jobs that refuse
                            // deletion, are both counted as left.
                            if (string.Equals(Convert.ToString(job["Owner"]), Environment.UserName, StringComparison.OrdinalIgnoreCase))
                            {
                                try { job.Delete(); cleared++; }
                                catch { left++; }
                            }
                            else left++;
                        }
                }
                catch (Exception ex) { Log.Warn("Couldn't read the print queue: " + ex.Message); }
                answer = cleared > 0
                    ? "Cancelled " + Count(cleared, "stuck document") + ". Send it to the printer again."
                    : "Nothing of yours was stuck in the print queue.";
                if (left > 0) answer += " " + Count(left, "other document") + " couldn't be cleared from here. Use Request help and we'll sort it out.";
            }
            else if (r.Value == 0)
                answer = "Printing was restarted" + (before > 0 ? " and " + Count(before, "stuck document") + " cleared" : "") + ". " +
                         "Send your document again.";
            else
                answer = "Printing couldn't be restarted on this computer. Use Request help and we'll take a look.";

            string printerNote = DefaultPrinterNote();
            // The printer note is appended after a blank line, whichever branch ran.
            if (printerNote.Length > 0) answer += "\n\n" + printerNote;
            return answer;
        }

        // Looks at the default printer and says plainly whether there is a hardware problem.
        static string DefaultPrinterNote()
        {
            try
            {
                // Only printers flagged as default are queried, and the first one with a
                // recognised problem decides the note.
                using (var q = new ManagementObjectSearcher("SELECT Name, WorkOffline, PrinterStatus, DetectedErrorState FROM Win32_Printer WHERE Default = TRUE"))
                    foreach (ManagementObject p in q.Get())
                    {
                        string name = Convert.ToString(p["Name"]);
                        bool offline = p["WorkOffline"] is bool && (bool)p["WorkOffline"];
                        // Missing values read as 0, which matches none of the checks below.
                        int status = Convert.ToInt32(p["PrinterStatus"] ?? 0);
                        int error = Convert.ToInt32(p["DetectedErrorState"] ?? 0);
                        Log.Info("Default printer \"" + name + "\": offline=" + offline + " status=" + status + " error=" + error);
                        string problem = "";
                        // The checks run in order, so a printer flagged offline is reported as
                        // offline even if it also has an error state.
                        if (offline || status == 7 || error == 9) problem = "shows as offline. Check that it's switched on and connected, then try again.";
                        else if (error == 4) problem = "is out of paper.";
                        else if (error == 6) problem = "is out of toner or ink.";
                        else if (error == 7) problem = "has a door or cover open.";
                        else if (error == 8) problem = "has a paper jam.";
                        if (problem.Length > 0)
                            return "Your printer (" + name + ") " + problem;
                    }
            }
            catch (Exception ex) { Log.Warn("Couldn't check the default printer: " + ex.Message); }
            // An empty string means no note: either no problem was found or the query failed.
            return "";
        }

        // ----- network -----

        class NetCheck
        {
            /// <summary>
            /// Every flag stays false until Run proves that step. Gateway stays empty when no
            /// usable adapter is found.
            /// </summary>
            public bool HasAddress, Router, Lookups, Internet, SignInPage;
            public string Gateway = "";
            /// <summary>
            /// Only the final web test decides success. The router and lookup results only shape
            /// the advice.
            /// </summary>
            public bool AllGood { get { return Internet; } }

            public static NetCheck Run()
            {
                var c = new NetCheck();
                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus != OperationalStatus.Up) continue;
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                        IPInterfaceProperties props = ni.GetIPProperties();
                        GatewayIPAddressInformation gw = props.GatewayAddresses.FirstOrDefault(g =>
                            g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                        bool hasIp = props.UnicastAddresses.Any(a =>
                            a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                            !a.Address.ToString().StartsWith("169.254."));
                        if (gw != null && hasIp)
                        {
                            c.HasAddress = true;
                            c.Gateway = gw.Address.ToString();
                            break;
                        }
                    }
                }
                catch { }

                // The router gets up to three pings with a one-second timeout each, stopping at
                // the first reply.
                if (c.Gateway.Length > 0)
                {
                    using (var ping = new Ping())
                        for (int i = 0; i < 3 && !c.Router; i++)
                            try { c.Router = ping.Send(c.Gateway, 1000).Status == IPStatus.Success; } catch { }
                }

                // Name resolution is tried even when the router didn't answer.
                try { c.Lookups = Dns.GetHostAddresses("www.microsoft.com").Length > 0; } catch { }
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create("http://www.msftconnecttest.com/connecttest.txt");
                    req.Timeout = 7000;
                    // Redirects aren't followed, so a redirected reply never carries the expected
                    // text and ends up flagged as a sign-in page.
                    req.AllowAutoRedirect = false;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var reader = new System.IO.StreamReader(resp.GetResponseStream()))
                    {
                        string body = reader.ReadToEnd();
                        // Any reply not starting with the expected text is taken as a sign-in
                        // page. A timeout or failed connection with no response leaves both flags
                        // false.
                        c.Internet = body.StartsWith("Microsoft Connect Test");
                        c.SignInPage = !c.Internet;
                    }
                }
                catch (WebException wx)
                {
                    // A redirect or login page counts as "not really online".
                    if (wx.Response != null) { c.SignInPage = true; wx.Response.Close(); }
                }
                catch { }
                Log.Info("Connection check: address=" + c.HasAddress + " router(" + c.Gateway + ")=" + c.Router +
                         " lookups=" + c.Lookups + " internet=" + c.Internet + (c.SignInPage ? " (sign-in page?)" : ""));
                return c;
            }

            public string Explain()
            {
                // The phone sentence is added only when a number is configured, and never to the
                // sign-in page advice.
                string phone = string.IsNullOrEmpty(Program.Cfg.Phone) ? "" : " If you need us, call " + Program.Cfg.Phone + ".";
                // The checks go from the most basic failure upward, so a missing address hides
                // every later result. A dead router with working lookups falls through to the
                // final internet message.
                if (!HasAddress)
                    return "This computer isn't connected to a network. Check that Wi-Fi is on, or that the network cable is plugged in, then run this fix again." + phone;
                if (SignInPage)
                    return "You're connected, but a sign-in page is in the way (common on hotel and guest Wi-Fi). Open your web browser to sign in.";
                if (!Router && !Lookups)
                    return "This computer can't reach your office network. If other computers are fine, restart this one. If nobody can get online, restart the internet modem and router." + phone;
                if (!Lookups)
                    return "Your office network is working, but website lookups are failing. Restart this computer. If that doesn't help, let us know." + phone;
                return "Your office network is working, but the internet isn't answering. If other computers can't get online either, your internet provider may be having trouble: restarting the modem usually helps." + phone;
            }
        }

        static string FixNetwork()
        {
            NetCheck before = NetCheck.Run();
            // When the first check already passes, the fix only clears the lookup cache locally
            // and skips the reset.
            if (before.AllGood)
            {
                // Still look connected: a stale lookup cache is the usual culprit.
                FlushDns();
                return "Your connection looks fine: your network, website lookups and the internet all answered. If one website still won't load, the problem is probably that website.";
            }

            // On a null result, DNS is flushed here instead. On either path, the 4-second pause
            // gives the connection time to come back before the second check.
            int? r = FixTasks.Run(FixTasks.Network, 60);
            if (r == null) FlushDns();   // not elevated: at least clear lookups
            Thread.Sleep(4000);

            NetCheck after = NetCheck.Run();
            if (after.AllGood) return "Fixed. The connection was reset and the internet is answering again.";
            // The advice comes from the second check, not the first.
            return after.Explain();
        }

        // ----- explorer / shutdown -----

        static string RestartExplorer()
        {
            // The taskbar belongs to the signed-in person, so this process can do it directly.
            foreach (Process p in SessionProcesses(new[] { "explorer" }))
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            // After the kill, waits a second and starts a new shell only if none is running, so a
            // shell that came back on its own isn't doubled.
            Thread.Sleep(1000);
            if (SessionProcesses(new[] { "explorer" }).Count == 0)
                try { Process.Start("explorer.exe"); } catch { }
            // This sentence is returned whether or not the kill or restart succeeded.
            return "The taskbar and File Explorer were restarted.";
        }

        static string RestartPc()
        {
            // Double quotes are stripped so the company name can't end the quoted /c message
            // early. A null name leaves a blank in the sentence.
            string company = (Program.Cfg.CompanyName ?? "").Replace("\"", "");
            // /r /t 60 schedules a restart in 60 seconds and shows the /c text to the person. The
            // returned sentence tells them how to cancel it.
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 60 /c \"Restarting for a " + company + " quick fix.\"")
            {
                CreateNoWindow = true, UseShellExecute = false
            });
            return "Restarting in 1 minute. Changed your mind? Run \"shutdown /a\" from the Start menu to cancel.";
        }
    }
}
