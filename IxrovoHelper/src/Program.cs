/*
 * Entry point of a per-user tray helper. The switches /install-tasks and /remove-tasks only
 * install or remove the quick-fix tasks, then exit with 0 or 1 and show no window. Any other
 * launch loads the user's preferences and uses a named mutex so only one instance runs per
 * session. A later launch signals a named event instead, and a background thread turns that signal
 * into showing the main form. Preferences are kept as JSON in the roaming profile by UserSettings.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ixrovo
{
    internal static class Program
    {
        /// <summary>
        /// Set once in Main just before the main form is built, so it is null until then and stays
        /// null on the task-switch path.
        /// </summary>
        public static Config Cfg;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // "/install-tasks" and "/remove-tasks" only set up or remove the quick-fix
            // tasks - they do not open the window.
            if (args.Any(a => a.Equals("/install-tasks", StringComparison.OrdinalIgnoreCase)
                           || a.Equals("/remove-tasks", StringComparison.OrdinalIgnoreCase)))
            {
                // Logging starts first so a failure in Install or Remove is recorded; any
                // exception gives exit code 1.
                Log.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo", "Logs"), "fix-tasks.log");
                try
                {
                    // If both switches are passed, removal wins.
                    if (args.Any(a => a.Equals("/remove-tasks", StringComparison.OrdinalIgnoreCase))) FixTasks.Remove();
                    else FixTasks.Install();
                    return 0;
                }
                catch (Exception ex) { Log.Error("Quick-fix tasks", ex); return 1; }
            }

            // Replaces the default instance; Load never returns null and falls back to defaults.
            Prefs = UserSettings.Load();

            bool startHidden = args.Any(a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
            // A /tray launch with start at sign-in turned off exits here with 0, before it ever
            // touches the mutex.
            if (startHidden && !Prefs.StartAtSignIn) return 0;

            bool created;
            // Because initial ownership is requested, created is true only for the first process
            // holding this name. The Local prefix keeps separate sign-in sessions apart. The mutex
            // is held until the using block ends after Application.Run returns.
            using (Mutex singleton = new Mutex(true, @"Local\DorriNix", out created))
            using (EventWaitHandle showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DorriNixShow"))
            {
                if (!created)
                {
                    // Already running: a fresh launch asks it to appear.
                    showSignal.Set();
                    return 0;
                }

                Log.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixrovo", "Logs"), "helper.log");
                Log.Info("DorriNix " + typeof(Program).Assembly.GetName().Version.ToString(3) + " started for " + Environment.UserName + " on " + Environment.MachineName + (args.Length > 0 ? " (" + string.Join(" ", args) + ")" : ""));
                // Unhandled exceptions from any thread and exceptions raised in UI event handlers
                // are both written to the log.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("Crash: " + e.ExceptionObject);
                Application.ThreadException += (s, e) => Log.Error("Unexpected error", e.Exception);

                // If the DPI call fails it is ignored, so the app still starts, just without DPI
                // awareness.
                try { SetProcessDPIAware(); } catch { }

                // These must run before any form is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Cfg = Config.Load();
                // startHidden is passed on so a /tray start can keep the form out of sight.
                var form = new MainForm(Cfg, startHidden);

                // The "show me" signal from a later launch.
                var listener = new Thread(() =>
                {
                    // The event is auto-reset, so each Set from a later launch releases one wait
                    // and queues one ShowFromTray on the UI thread. If BeginInvoke throws, for
                    // example once the form's handle is gone, the loop ends.
                    while (true)
                    {
                        showSignal.WaitOne();
                        try { form.BeginInvoke(new Action(form.ShowFromTray)); }
                        catch { break; }
                    }
                });
                // A background thread does not keep the process alive after Application.Run
                // returns; it is never joined.
                listener.IsBackground = true;

                listener.Start();
                Application.Run(form);
                Log.Info("DorriNix closed");
            }
            return 0;
        }

        /// <summary>
        /// A default instance that Main replaces at startup.
        /// </summary>
        public static UserSettings Prefs = new UserSettings();
    }

    /// <summary>Settings that live in the user's own profile - no admin needed to change.</summary>
    public class UserSettings
    {
        public bool QuickViewOnClick { get; set; }
        public bool StartAtSignIn { get; set; }
        public bool Notify { get; set; }

        /// <summary>
        /// All three options default to on. These defaults apply to a new file and to any property
        /// missing from the JSON, since the serializer builds the object through this constructor.
        /// </summary>
        public UserSettings() { QuickViewOnClick = true; StartAtSignIn = true; Notify = true; }

        private static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixrovo", "helper-settings.json"); } }

        /// <summary>
        /// A missing file, a JSON null, or any read or parse error (logged as a warning) all yield
        /// fresh defaults, so callers never get null.
        /// </summary>
        public static UserSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = new JavaScriptSerializer().Deserialize<UserSettings>(File.ReadAllText(FilePath));
                    if (loaded != null) return loaded;
                }
            }
            catch (Exception ex) { Log.Warn("Couldn't read " + FilePath + ": " + ex.Message); }
            return new UserSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Writes UTF-8 without a byte order mark. Errors are logged and swallowed, so a
                // caller cannot tell whether the save succeeded.
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), new System.Text.UTF8Encoding(false));
                Log.Info("Preferences saved: click=" + (QuickViewOnClick ? "quick view" : "full window") + ", start at sign-in=" + StartAtSignIn + ", notify=" + Notify);
            }
            catch (Exception ex) { Log.Error("Couldn't save preferences", ex); }
        }
    }
}
