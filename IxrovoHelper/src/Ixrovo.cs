/*
 * Gathers a Windows machine's identity, network, disk, restart, update, antivirus and
 * remote-service state into a PcInfo, grades it, and sends it as a help request. Config.Load reads
 * the settings; PcInfo.Collect reads the remote service name from Program.Cfg, falling back to an
 * empty name (and skipping that check) when it is null. Health.Check turns a collected PcInfo into
 * graded items, and Problems keeps the Bad and Warn ones. ToDict supplies the machine details for
 * a payload that Tickets.Send posts with the client token, while MailTo builds an email link
 * instead. Profile keeps per-user strings in the registry, and Fix describes an action as two
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ixrovo
{
    public class Config
    {
        // Settings for one company, read from a file called config.json.
        //
        //   "companyName":     the name shown on the window
        //   "phone/email":     how people get in touch
        //   "portalUrl":       page for portal-based sites, or ""
        //   "remoteSupportUrl": page for remote-support sites, or ""
        //   "websiteUrl":      your site, or ""
        //   "hoursNote":       for example "Office hours are 9am to 5pm."
        //   "ticketUrl":       ticket service address for this site, or "" to just
        //                      open a pre-filled email
        //   "clientToken":     per-site token for the ticket service, or ""

        public string CompanyName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string PortalUrl { get; set; }
        public string RemoteSupportUrl { get; set; }
        public string WebsiteUrl { get; set; }
        public string HoursNote { get; set; }
        public string TicketUrl { get; set; }
        public string ClientToken { get; set; }

        // the remote-control service whose state is shown as remote support
        public string RemoteServiceName { get; set; }

        /// <summary>
        /// Defaults are empty strings rather than null, so the IsNullOrEmpty checks and string
        /// joins elsewhere work. JavaScriptSerializer builds the object through this constructor
        /// and then sets only the keys present in the file, so any key the file leaves out keeps
        /// its default here.
        /// </summary>
        public Config()
        {
            CompanyName = "Ixrovo";
            Phone = "";
            Email = "";
            PortalUrl = "";
            RemoteSupportUrl = "";
            WebsiteUrl = "";
            HoursNote = "";
            TicketUrl = "";
            ClientToken = "";
            // Used for the service lookup in PcInfo.Collect when the settings file leaves this key
            // out.
            RemoteServiceName = "IxrovoRemote";
        }

        /// <summary>
        /// Both values are needed; if either is empty, tickets are treated as off and only the
        /// email route is left.
        /// </summary>
        public bool CanSendTickets
        {
            get { return !string.IsNullOrEmpty(TicketUrl) && !string.IsNullOrEmpty(ClientToken); }
        }

        /// <summary>
        /// Returns the first candidate that exists and deserializes to a non-null Config. A file
        /// that fails to read or parse is logged, and the next path is tried. Never returns null.
        /// </summary>
        public static Config Load()
        {
            // C:\ProgramData\Ixrovo\config.json comes first, then the one
            // next to the program.
            string[] paths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo", "config.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json")
            };
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    Config c = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(path));
                    // Deserializing the JSON text "null" gives null, which falls through to the
                    // next path instead of being returned.
                    if (c != null) { Log.Info("Settings loaded from " + path + (c.CanSendTickets ? " (tickets on)" : " (tickets off: no TicketUrl or ClientToken)")); return c; }
                }
                catch (Exception e) { Log.Error("Couldn't read settings from " + path, e); }
            }
            // Reached when neither file exists or both failed, so callers still get a usable
            // Config with default values.
            Log.Warn("No settings file found; using defaults");
            return new Config();
        }
    }

    public class PcInfo
    {
        /// <summary>
        /// Initialized to "" so the Length checks in ToText and the string joins never meet null.
        /// </summary>
        public string ComputerName = "", UserName = "", Model = "", Serial = "", Windows = "", Ip = "", Drive = "", TrmmAgentId = "", AvName = "";
        public double FreeGb, TotalGb;
        public DateTime? LastBoot;
        public RemoteState Remote;

        // health signals, collected alongside
        public bool RebootPending;
        public DateTime? LastUpdate;
        public bool AvFound, AvOn, AvCurrent;
        /// <summary>
        /// Returns 1 when the total is unknown, so an unread disk never looks full; Health.Check
        /// tests TotalGb first anyway. Example: 12 GB free of 240 GB gives 0.05.
        /// </summary>
        public double FreeFraction { get { return TotalGb > 0 ? FreeGb / TotalGb : 1; } }
        public string RemoteText
        {
            get
            {
                // Any state other than Running or Stopped, including the default left when the
                // service was never found, reads as "Not installed".
                if (Remote == RemoteState.Running) return "Ready";
                if (Remote == RemoteState.Stopped) return "Installed, not running";
                return "Not installed";
            }
        }

        /// <summary>
        /// Each source sits in its own try block, so one failing query only leaves its own fields
        /// at their defaults. CollectHealth runs last and fills in the update, restart and
        /// antivirus fields.
        /// </summary>
        public static PcInfo Collect()
        {
            PcInfo i = new PcInfo();

            // remote state comes from the configured service. the name is checked
            // first so it can't change the query
            string svc = Program.Cfg != null ? Program.Cfg.RemoteServiceName : "";
            // Only letters, digits, space, underscore and hyphen pass. Any other name leaves
            // Remote at its default.
            if (!string.IsNullOrEmpty(svc) && svc.All(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '_' || ch == '-'))
            {
                try
                {
                    // A row whose State is anything but "Running", such as "Start Pending", counts
                    // as Stopped. If no row matches, Remote is left unchanged.
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name = '" + svc + "'"))
                    foreach (ManagementObject o in s.Get())
                        i.Remote = Convert.ToString(o["State"]) == "Running" ? RemoteState.Running : RemoteState.Stopped;
                }
                catch { }
            }

            // the RMM agent's id, if one is installed
            try
            {
                // Opens the 64-bit view explicitly, so the agent's key is found even when this
                // process runs as 32-bit on a 64-bit system.
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\TacticalRMM"))
                {
                    // If the key is missing, k is null and the id stays "".
                    if (k != null) i.TrmmAgentId = Convert.ToString(k.GetValue("AgentID") ?? "");
                }
            }
            catch { }

            i.ComputerName = Environment.MachineName;
            i.UserName = Environment.UserDomainName + "\\" + Environment.UserName;

            try
            {
                // If this key can't be opened, k is null, and the NullReferenceException sends
                // control to the catch, which uses the OSVersion string instead.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = Convert.ToString(k.GetValue("ProductName") ?? "Windows");
                    // Prefers DisplayVersion, then ReleaseId, then nothing, so the version suffix
                    // may be empty and is trimmed off below.
                    string dv = Convert.ToString(k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId") ?? "");
                    int build;
                    int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber") ?? "0"), out build);
                    // Example: ProductName "Windows 10 Pro" with build 22631 becomes "Windows 11
                    // Pro"; at build 19045 the name stays as read.
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    i.Windows = (name + " " + dv).Trim();
                }
            }
            catch { i.Windows = Environment.OSVersion.VersionString; }

            i.Ip = GetIpText();

            try
            {
                // The drive holding the system directory, for example root "C:\" whose Name
                // becomes "C:" after the trim.
                DriveInfo d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                i.Drive = d.Name.TrimEnd('\\');
                // 1073741824 is 1024³, so both figures are in binary gigabytes; AvailableFreeSpace
                // counts only space available to the current user.
                i.FreeGb = d.AvailableFreeSpace / 1073741824.0;
                i.TotalGb = d.TotalSize / 1073741824.0;
            }
            catch { }

            try
            {
                // If several rows come back, the last one wins; a missing part just leaves the
                // other, trimmed.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                foreach (ManagementObject m in s.Get())
                    i.Model = (Convert.ToString(m["Manufacturer"]) + " " + Convert.ToString(m["Model"])).Trim();
            }
            catch { }
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                foreach (ManagementObject m in s.Get())
                    i.Serial = Convert.ToString(m["SerialNumber"]).Trim();
            }
            catch { }
            try
            {
                // WMI returns a CIM datetime string, which the converter turns into a local
                // DateTime.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                foreach (ManagementObject m in s.Get())
                    i.LastBoot = ManagementDateTimeConverter.ToDateTime(Convert.ToString(m["LastBootUpTime"]));
            }
            catch { }

            CollectHealth(i);
            return i;
        }

        // queries with fixed values only
        static void CollectHealth(PcInfo i)
        {
            // a restart left waiting after updates
            string[] flags = {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"
            };
            // Only the keys' existence is checked. Either one present sets RebootPending, and
            // nothing here clears it.
            foreach (string f in flags)
            {
                try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(f)) { if (k != null) i.RebootPending = true; } }
                catch { }
            }

            // when an update last went in
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
                foreach (ManagementObject o in s.Get())
                {
                    // InstalledOn arrives as text in varying shapes, or is empty, which fails both
                    // parses and is skipped.
                    string t = Convert.ToString(o["InstalledOn"] ?? "").Trim();
                    DateTime d;
                    // Tries the fixed invariant formats first, then the current culture's parse.
                    // Example: "3/14/2024" matches "M/d/yyyy", and "20240314" matches "yyyyMMdd".
                    if (!DateTime.TryParseExact(t, new string[] { "M/d/yyyy", "MM/dd/yyyy", "yyyyMMdd", "yyyy-MM-dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)
                        && !DateTime.TryParse(t, out d)) continue;
                    // Dates more than a day in the future are dropped, so a misparsed date can't
                    // become the latest update.
                    if (d > DateTime.Now.AddDays(1)) continue;
                    // Keeps the newest date seen across all rows.
                    if (!i.LastUpdate.HasValue || d > i.LastUpdate.Value) i.LastUpdate = d;
                }
            }
            catch { }

            // antivirus, taken from windows security center
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
                foreach (ManagementObject o in s.Get())
                {
                    // A missing productState becomes 0, which grades as off but up to date (score
                    // 1).
                    int state = Convert.ToInt32(o["productState"] ?? 0);
                    // Example: productState 0x041000 gives (0x041000 >> 8) & 0xFF = 0x10, so on is
                    // true; its low byte 0x00 makes current true, for a score of 3.
                    int owner = (state >> 8) & 0xFF;
                    bool on = owner == 0x10 || owner == 0x11;
                    bool current = (state & 0xFF) == 0;
                    int score = (on ? 2 : 0) + (current ? 1 : 0);
                    // The running best is -1 until a product is found, so the first product is
                    // always taken. A later product replaces it only with a strictly higher score,
                    // so ties keep the earlier one.
                    int best = i.AvFound ? (i.AvOn ? 2 : 0) + (i.AvCurrent ? 1 : 0) : -1;
                    if (score > best)
                    {
                        i.AvFound = true; i.AvOn = on; i.AvCurrent = current;
                        i.AvName = Convert.ToString(o["displayName"] ?? "Antivirus");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Gives -1 when the date is unknown and truncates partial days, so 1.9 days reads as 1.
        /// </summary>
        public int DaysSinceUpdate { get { return LastUpdate.HasValue ? (int)(DateTime.Now - LastUpdate.Value).TotalDays : -1; } }

        public string UpdatesText
        {
            get
            {
                // Example: an update on 2024-03-01 viewed ten days later gives "last installed
                // 2024-03-01 (10 days ago)".
                string when = LastUpdate.HasValue ? "last installed " + LastUpdate.Value.ToString("yyyy-MM-dd") + " (" + DaysSinceUpdate + " days ago)" : "unknown";
                if (RebootPending) return when + "; waiting for a restart";
                return when;
            }
        }

        public string AvText
        {
            get
            {
                if (!AvFound) return "not reported";
                return AvName + ": " + (AvOn ? "on" : "OFF") + ", " + (AvCurrent ? "up to date" : "out of date");
            }
        }

        // Prefers interfaces with a default gateway, so the machine's real addresses
        // are shown; otherwise any others that are up.
        static string GetIpText()
        {
            // Addresses on gateway interfaces go to primary and the rest to others; only one list
            // is shown.
            List<string> primary = new List<string>(), others = new List<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceProperties p = nic.GetIPProperties();
                    bool gateway = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    foreach (UnicastIPAddressInformation a in p.UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string s = a.Address.ToString();
                        // Self-assigned 169.254.x.x addresses are skipped, since they appear when
                        // no DHCP lease was obtained.
                        if (s.StartsWith("169.254.")) continue;
                        string line = s + " (" + nic.Name + ")";
                        if (gateway) primary.Add(line); else others.Add(line);
                    }
                }
            }
            catch { }
            // Shows the primary list if it has anything, otherwise the others. If both are empty,
            // including after an exception, it shows "Not connected".
            List<string> l = primary.Count > 0 ? primary : others;
            return l.Count > 0 ? string.Join("\n", l) : "Not connected";
        }

        /// <summary>
        /// Example: 45.67 free of 237.9 gives "45.7 GB free of 238 GB (C:)"; a TotalGb of 0 or less
        /// shows "Unknown".
        /// </summary>
        public string FreeText { get { return TotalGb <= 0 ? "Unknown" : FreeGb.ToString("0.0") + " GB free of " + TotalGb.ToString("0") + " GB (" + Drive + ")"; } }
        /// <summary>
        /// Returns 0 when unknown, which would read as just restarted, so Health.Check tests
        /// LastBoot.HasValue before using it.
        /// </summary>
        public int DaysSinceBoot { get { return LastBoot.HasValue ? (int)(DateTime.Now - LastBoot.Value).TotalDays : 0; } }

        public string BootText
        {
            get
            {
                if (!LastBoot.HasValue) return "Unknown";
                TimeSpan up = DateTime.Now - LastBoot.Value;
                // Example: 5.5 hours gives "5 hours ago", 30 hours gives "1 day ago", and 50
                // minutes gives "less than an hour ago".
                if (up.TotalHours < 1) return "less than an hour ago";
                if (up.TotalHours < 24) return Plural((int)up.TotalHours, "hour") + " ago";
                return Plural((int)up.TotalDays, "day") + " ago";
            }
        }
        static string Plural(int n, string word) { return n + " " + word + (n == 1 ? "" : "s"); }

        /// <summary>
        /// Model, serial and agent lines are left out when empty. Multi-line IP text is folded into
        /// one comma-separated line.
        /// </summary>
        public string ToText()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("Computer name: " + ComputerName);
            b.AppendLine("Signed in as: " + UserName);
            if (Model.Length > 0) b.AppendLine("Model: " + Model);
            if (Serial.Length > 0) b.AppendLine("Serial number: " + Serial);
            b.AppendLine("Windows: " + Windows);
            b.AppendLine("IP address: " + Ip.Replace("\n", ", "));
            b.AppendLine("Free space: " + FreeText);
            b.AppendLine("Last restart: " + BootText + (LastBoot.HasValue ? " (" + LastBoot.Value.ToString("yyyy-MM-dd HH:mm") + ")" : ""));
            b.AppendLine("Windows updates: " + UpdatesText);
            b.AppendLine("Antivirus: " + AvText);
            b.AppendLine("Remote support: " + RemoteText);
            if (TrmmAgentId.Length > 0) b.AppendLine("RMM agent: " + TrmmAgentId);
            return b.ToString();
        }

        // Shapes the details for the help request, so a request made through the helper
        // carries everything the support company would otherwise have to ask for.
        public Dictionary<string, object> ToDict()
        {
            // Unlike ToText, every key is always present, even with an empty value, so the
            // receiver sees a fixed set of fields.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["name"] = ComputerName;
            d["user"] = UserName;
            d["ip"] = Ip.Replace("\n", ", ");
            d["free"] = FreeText;
            d["boot"] = BootText + (LastBoot.HasValue ? " (" + LastBoot.Value.ToString("yyyy-MM-dd HH:mm") + ")" : "");
            d["windows"] = Windows;
            d["model"] = Model;
            d["serial"] = Serial;
            d["remote"] = RemoteText;
            d["trmm_agent_id"] = TrmmAgentId;
            d["updates"] = UpdatesText;
            d["antivirus"] = AvText;
            return d;
        }
    }

    public enum Level { Good, Warn, Bad, Unknown }

    public class HealthItem
    {
        public Level Level;
        public string Title, Text;
        public HealthItem(Level level, string title, string text) { Level = level; Title = title; Text = text; }
    }

    static class Health
    {
        /// <summary>
        /// Each of the five sections adds exactly one item, so the list always holds Restart,
        /// Storage, Windows updates, Antivirus and Remote support in that order.
        /// </summary>
        public static List<HealthItem> Check(PcInfo i)
        {
            List<HealthItem> items = new List<HealthItem>();

            if (!i.LastBoot.HasValue) items.Add(new HealthItem(Level.Unknown, "Restart", "Couldn't check."));
            else if (i.DaysSinceBoot >= 7) items.Add(new HealthItem(Level.Warn, "Restart",
                "Last restarted " + i.BootText + ". Restart when you can: it clears up a lot of small problems."));
            else items.Add(new HealthItem(Level.Good, "Restart", "Restarted " + i.BootText + "."));

            // Example: 15 GB free of 200 GB is 0.075, so Bad; 30 of 200 is 0.15, so Warn; 50 of
            // 200 is 0.25, so Good.
            if (i.TotalGb <= 0) items.Add(new HealthItem(Level.Unknown, "Storage", "Couldn't check."));
            else if (i.FreeFraction < 0.10) items.Add(new HealthItem(Level.Bad, "Storage",
                "Almost full (" + i.FreeGb.ToString("0.0") + " GB free). Programs may slow down or stop working. Try \"Clean up temporary files\" below, or ask us."));
            else if (i.FreeFraction < 0.20) items.Add(new HealthItem(Level.Warn, "Storage",
                "Getting full (" + i.FreeGb.ToString("0.0") + " GB free). Try \"Clean up temporary files\" below."));
            else items.Add(new HealthItem(Level.Good, "Storage", i.FreeGb.ToString("0") + " GB free."));

            // A waiting restart is reported ahead of the update age, even when the last-update
            // date is unknown or old.
            if (i.RebootPending) items.Add(new HealthItem(Level.Warn, "Windows updates", "Updates are installed and waiting for a restart."));
            else if (!i.LastUpdate.HasValue) items.Add(new HealthItem(Level.Unknown, "Windows updates", "Couldn't check."));
            else if (i.DaysSinceUpdate > 45) items.Add(new HealthItem(Level.Warn, "Windows updates",
                "Nothing installed in " + i.DaysSinceUpdate + " days. Let us know with Request help."));
            else items.Add(new HealthItem(Level.Good, "Windows updates", "Up to date. Last update " +
                (i.DaysSinceUpdate <= 0 ? "today" : i.DaysSinceUpdate == 1 ? "yesterday" : i.DaysSinceUpdate + " days ago") + "."));

            // Being turned off outranks being out of date, so a product that is both off and
            // behind only reports as off (Bad).
            if (!i.AvFound) items.Add(new HealthItem(Level.Unknown, "Antivirus", "Couldn't check on this computer."));
            else if (!i.AvOn) items.Add(new HealthItem(Level.Bad, "Antivirus", i.AvName + " is turned off. Please use Request help."));
            else if (!i.AvCurrent) items.Add(new HealthItem(Level.Warn, "Antivirus", i.AvName + " is on, but its updates are behind."));
            else items.Add(new HealthItem(Level.Good, "Antivirus", i.AvName + " is on and up to date."));

            if (i.Remote == RemoteState.Running) items.Add(new HealthItem(Level.Good, "Remote support", "Ready if you need it."));
            else if (i.Remote == RemoteState.Stopped) items.Add(new HealthItem(Level.Warn, "Remote support", "Installed but not running. A restart usually fixes it."));
            else items.Add(new HealthItem(Level.Unknown, "Remote support", "Not set up on this computer."));

            return items;
        }

        /// <summary>The Bad items, then the Warn items: the problems, the most severe first.</summary>
        public static List<HealthItem> Problems(List<HealthItem> items)
        {
            // Within each level, the order from Check is kept, so two Bad items stay in section
            // order.
            return items.Where(x => x.Level == Level.Bad).Concat(items.Where(x => x.Level == Level.Warn)).ToList();
        }
    }

    static class Tickets
    {
        /// <summary>
        /// Ticket and Error start empty, so callers can test Length without null checks.
        /// </summary>
        public class Result { public bool Ok; public string Ticket = "", Error = ""; }

        /// <summary>
        /// Wraps SendNow with logging only. The subject is read from the payload for the log line;
        /// if it is missing, it logs as empty.
        /// </summary>
        public static Result Send(Config cfg, Dictionary<string, object> payload)
        {
            object subj; payload.TryGetValue("subject", out subj);
            Log.Info("Sending help request \"" + subj + "\" to " + cfg.TicketUrl);
            Result r = SendNow(cfg, payload);
            if (r.Ok) Log.Info("Help request accepted" + (r.Ticket.Length > 0 ? " as ticket " + r.Ticket : ""));
            else Log.Error("Help request not sent: " + r.Error);
            return r;
        }

        static Result SendNow(Config cfg, Dictionary<string, object> payload)
        {
            try
            {
                // Trimming a trailing slash keeps the path single: a TicketUrl ending in "/" or
                // not both end in "/ticket".
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(cfg.TicketUrl.TrimEnd('/') + "/ticket");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["X-Helper-Token"] = cfg.ClientToken;
                // Version.ToString(2) gives only major.minor, for example "1.4".
                req.UserAgent = "DorriNix/" + typeof(Program).Assembly.GetName().Version.ToString(2);
                // Applies to getting the request stream and the response; 45000 ms is 45 seconds.
                req.Timeout = 45000;
                JavaScriptSerializer js = new JavaScriptSerializer();
                // Raised because JavaScriptSerializer's default length limit would make Serialize
                // throw on a large payload.
                js.MaxJsonLength = int.MaxValue;
                byte[] data = Encoding.UTF8.GetBytes(js.Serialize(payload));
                req.ContentLength = data.Length;
                // ContentLength must be set before the stream is opened, and it matches the UTF-8
                // byte count, not the string length.
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                string body;
                try
                {
                    // GetResponse throws WebException for non-success status codes, which the
                    // catch below turns back into a readable body.
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) body = ReadBody(resp);
                }
                catch (WebException we)
                {
                    // the server answers with a proper message (eg wrong token), which WebException hides
                    HttpWebResponse resp = we.Response as HttpWebResponse;
                    // No response object means the server was never reached, for example no
                    // network, a DNS failure or a timeout.
                    if (resp == null) return new Result { Error = "Couldn't reach " + cfg.CompanyName + ". Check that this computer is online." };
                    using (resp) body = ReadBody(resp);
                }

                Dictionary<string, object> j = null;
                // A body that isn't a JSON object, or fails to parse, leaves j null and gives the
                // generic "unexpected answer" error.
                try { j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); } catch { }
                if (j == null) return new Result { Error = "Got an unexpected answer from " + cfg.CompanyName + "." };
                object ok;
                // Only a JSON boolean true counts; a string "true" or a missing key falls through
                // to the error branch.
                if (j.TryGetValue("ok", out ok) && ok is bool && (bool)ok)
                {
                    object t; j.TryGetValue("ticket", out t);
                    return new Result { Ok = true, Ticket = Convert.ToString(t ?? "") };
                }
                // Uses the server's own error text when it sends one, otherwise a generic message.
                object e; j.TryGetValue("error", out e);
                return new Result { Error = Convert.ToString(e ?? "The request wasn't accepted.") };
            }
            catch (WebException) { return new Result { Error = "Couldn't reach " + cfg.CompanyName + ". Check that this computer is online, or send it by email instead." }; }
            catch (Exception e) { return new Result { Error = "Couldn't send the request: " + e.Message }; }
        }

        /// <summary>
        /// Reads the whole body as UTF-8, whatever charset the response declares.
        /// </summary>
        static string ReadBody(HttpWebResponse resp)
        {
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // fallback when there is no ticket address yet
        public static string MailTo(Config cfg, string subject, string body)
        {
            // The subject and body are percent-encoded so spaces, line breaks and ampersands
            // survive inside the link.
            return "mailto:" + cfg.Email + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
        }
    }

    // small answers the helper remembers between runs. HKCU, so each person on a
    // shared machine keeps their own
    static class Profile
    {
        /// <summary>
        /// Under HKEY_CURRENT_USER, so nothing here touches machine-wide settings.
        /// </summary>
        const string KeyPath = @"Software\Ixrovo\Helper";

        /// <summary>
        /// A missing key, missing value or any registry error all return "", so callers can't tell
        /// "never set" from "set to empty".
        /// </summary>
        public static string Get(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                    return k == null ? "" : Convert.ToString(k.GetValue(name) ?? "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it on first use; null is stored as "", and errors
        /// are dropped without notice.
        /// </summary>
        public static void Set(string name, string value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                    k.SetValue(name, value ?? "");
            }
            catch { }
        }
    }

    /// <summary>
    /// Name and Description are plain text; the behaviour lives in the two delegates, with Confirm
    /// receiving an IWin32Window and Run returning its result as a string.
    /// </summary>
    public class Fix
    {
        public string Name, Description;
        public Func<IWin32Window, bool> Confirm;   // returns false to cancel
        public Func<string> Run;                   // returns the outcome message
    }
}
