using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Ixrovo
{
    /// <summary>
    /// Setup's entry point: the wizard, or with /S a silent run, or with /remoteagent only the
    /// Remote Support agent. The exit code is the outcome.
    /// </summary>
    internal static class Program
    {
        /// <summary>Exit code for a switch Setup doesn't know (Windows' "invalid parameter").</summary>
        public const int WrongSwitch = 87;

        [STAThread]
        private static int Main(string[] args)
        {
            SetupOptions o;
            try { o = SetupOptions.Parse(args); }
            catch (ArgumentException e)
            {
                // The switches that do parse still say where to log and whether anyone is there to tell.
                SetupOptions known = SetupOptions.Parse(args.Where(a => { try { SetupOptions.Parse(new[] { a }); return true; } catch (ArgumentException) { return false; } }).ToArray());
                StartLog(known.LogPath);
                Log.Error(e.Message);
                if (!known.Silent)
                    MessageBox.Show(e.Message + ".\n\nSee the README for the switches Setup takes.", "EvtaTo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return WrongSwitch;
            }

            StartLog(o.LogPath);
            Installer.LogEnvironment(o);
            int code;
            if (o.RemoteAgentOnly) code = new Installer(o).RemoteAgent();
            else if (o.Silent) code = o.Uninstall ? new Installer(o).Uninstall() : new Installer(o).Install(CancellationToken.None);
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var wizard = new SetupForm(o);
                Application.Run(wizard);
                code = wizard.ExitCode;
            }
            Log.Info("Setup ended with exit code " + code);
            return code;
        }

        /// <summary>Logs to the /log= file, else to a file of its own per run in the folder the
        /// welcome page names.</summary>
        private static void StartLog(string logPath)
        {
            if (logPath.Length > 0)
            {
                string full = Path.GetFullPath(logPath);
                Log.Start(Path.GetDirectoryName(full), Path.GetFileName(full));
            }
            else Log.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixrovo", "Logs"), "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        }
    }
}
