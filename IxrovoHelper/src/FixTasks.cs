/*
 * Registers, removes and runs two Windows scheduled repair tasks that run PowerShell scripts as
 * LocalSystem. Install builds a Task Scheduler XML definition for each entry in Defs, writes it to
 * a temporary file and passes it to schtasks.exe. Remove deletes the same names through
 * schtasks.exe. Run uses the Task Scheduler COM service by late binding to start a registered
 * task, then polls it until it reports a result or the timeout passes. Install and Remove both
 * iterate Defs, so a task added there is installed and removed together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;

namespace Ixrovo
{
    // Scheduled repair tasks registered in the root task folder. The action scripts
    // are defined here.
    internal static class FixTasks
    {
        public const string Printing = @"Ixrovo Fix Printing";
        public const string Network = @"Ixrovo Fix Network";
        /// <summary>
        /// Each value holds two strings, which Install reads by position: index 0 is the task
        /// description and index 1 the PowerShell script. The print script restarts the spooler in
        /// its catch block, so a failed cleanup doesn't leave printing stopped.
        /// </summary>
        private static readonly Dictionary<string, string[]> Defs = new Dictionary<string, string[]>
        {
            { Printing, new[] {
                "Clears stuck print jobs and restarts the print spooler. Started by DorriNix.",
                "$ErrorActionPreference = 'Stop'\n" +
                "try {\n" +
                "  Stop-Service -Name Spooler -Force\n" +
                "  Get-ChildItem -LiteralPath (Join-Path $env:SystemRoot 'System32\\spool\\PRINTERS') -File -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue\n" +
                "  Start-Service -Name Spooler\n" +
                "  exit 0\n" +
                "} catch {\n" +
                "  Start-Service -Name Spooler -ErrorAction SilentlyContinue\n" +
                "  exit 1\n" +
                "}\n" } },
            { Network, new[] {
                "Renews the network address and clears cached lookups. Started by DorriNix.",
                "try {\n  ipconfig /renew | Out-Null\n  $renew = $LASTEXITCODE\n  ipconfig /flushdns | Out-Null\n  arp -d * 2>$null | Out-Null\n  if ($renew -ne 0) { exit 1 }\n  exit 0\n} catch { exit 1 }\n" } },
        };

        // BUILTIN\Administrators full control, SYSTEM full control, Authenticated Users read and execute.
        private const string Sddl = "D:(A;;FA;;;BA)(A;;FA;;;SY)(A;;GRGX;;;AU)";

        /// <summary>
        /// Builds the task definition as a string. The script is passed as UTF-16LE Base64 because
        /// -EncodedCommand expects that form, which also avoids quoting a multi-line script inside
        /// Arguments. The principal S-1-5-18 is LocalSystem. IgnoreNew drops a start request while
        /// an instance is running, and PT5M caps each run at five minutes. The declared UTF-16
        /// encoding matches the Encoding.Unicode that Install uses to write the file.
        /// </summary>
        private static string Xml(string description, string script)
        {
            string shell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
                "  <RegistrationInfo><Author>Ixrovo</Author><Description>" + SecurityElement.Escape(description) + "</Description><SecurityDescriptor>" + Sddl + "</SecurityDescriptor></RegistrationInfo>\n" +
                "  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\n" +
                "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><ExecutionTimeLimit>PT5M</ExecutionTimeLimit><Priority>7</Priority></Settings>\n" +
                "  <Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(shell) + "</Command><Arguments>-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded + "</Arguments></Exec></Actions>\n</Task>\n";
        }

        /// <summary>Recreate the definitions, overwriting anything in the way.</summary>
        public static string Install()
        {
            List<string> made = new List<string>();
            foreach (KeyValuePair<string, string[]> task in Defs)
            {
                // A fresh GUID for each file keeps concurrent installs from overwriting each
                // other's XML. The finally deletes the file whether or not registration succeeded.
                string xmlPath = Path.Combine(Path.GetTempPath(), "ixrovo-task-" + Guid.NewGuid().ToString("N") + ".xml");
                try
                {
                    File.WriteAllText(xmlPath, Xml(task.Value[0], task.Value[1]), Encoding.Unicode);
                    string output;
                    // /f replaces an existing task of the same name. A non-zero exit throws and
                    // ends the loop, so tasks after the failing one are not registered and the
                    // caller gets the exception instead of a list.
                    int code = Schtasks("/create /f /tn \"" + task.Key + "\" /xml \"" + xmlPath + "\"", out output);
                    if (code != 0) throw new Exception("schtasks exited with " + code + ": " + output.Trim());
                    Log.Info("Registered task \"" + task.Key + "\"");
                    made.Add(task.Key);
                }
                finally { try { File.Delete(xmlPath); } catch { } }
            }
            // With both tasks registered, this returns "Ixrovo Fix Printing, Ixrovo Fix
            // Network".
            return string.Join(", ", made.ToArray());
        }

        public static void Remove()
        {
            foreach (string name in Defs.Keys)
            {
                string output;
                int code = Schtasks("/delete /f /tn \"" + name + "\"", out output);
                // Any non-zero exit is reported as the task being absent, whatever the actual
                // cause, and the loop moves on to the next name.
                Log.Info(code == 0 ? "Removed task \"" + name + "\"" : "Task \"" + name + "\" wasn't there to remove");
            }
        }

        /// <summary>
        /// Runs schtasks.exe from the system directory with the given arguments and returns its
        /// exit code. Its stdout and stderr are joined into output for use in error messages.
        /// </summary>
        private static int Schtasks(string args, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), args);
            psi.CreateNoWindow = true; psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                return p.ExitCode;
            }
        }

        /// <summary>Start a fixed task and wait (bounded) for it to finish. Null if it could not be started.</summary>
        public static int? Run(string name, int timeoutSeconds)
        {
            object service;
            object folder;
            DateTime before;
            try
            {
                // Call and Get go through InvokeMember, so scheduler errors arrive wrapped in
                // TargetInvocationException, which the catch unwraps for the log.
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                Call(service, "Connect");
                folder = Call(service, "GetFolder", new object[] { "\\" });
                object task = Call(folder, "GetTask", new object[] { name });
                // LastRunTime is recorded before starting so the polling loop can tell this run's
                // finish from an earlier one.
                before = (DateTime)Get(task, "LastRunTime");
                // Run takes one argument, and a single null element is passed for it.
                Call(task, "Run", new object[1]);
            }
            catch (Exception ex)
            {
                Exception root = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Log.Info("Task \"" + name + "\" not available: " + root.Message.Trim());
                return null;
            }
            Log.Info("Started task \"" + name + "\"");

            // Polls every 500 ms until the deadline, so a timeoutSeconds of 30 gives about 60
            // checks. The method returns null above when the start failed and -1 below on timeout.
            DateTime deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            bool seenRunning = false;
            while (DateTime.Now < deadline)
            {
                Thread.Sleep(500);
                try
                {
                    // The task object is fetched again on each poll. Errors here are logged and
                    // retried on the next tick.
                    object t = Call(folder, "GetTask", new object[] { name });
                    int state = Convert.ToInt32(Get(t, "State"));
                    // State 4 is treated as running.
                    if (state == 4) { seenRunning = true; continue; }
                    DateTime last = (DateTime)Get(t, "LastRunTime");
                    // Until the task has been seen running or its LastRunTime has moved past the
                    // recorded value, a non-running state may only mean it hasn't started yet. The
                    // loop keeps waiting here instead of reading a stale result.
                    if (!seenRunning && last <= before) continue;
                    int code = Convert.ToInt32(Get(t, "LastTaskResult"));
                    Log.Info("Task \"" + name + "\" finished with " + code);
                    return code;
                }
                catch (Exception ex) { Log.Warn("Checking task \"" + name + "\": " + ex.Message); }
            }
            Log.Warn("Task \"" + name + "\" didn't finish within " + timeoutSeconds + " s");
            return -1;
        }

        private static object Call(object o, string method, params object[] args)
        { return o.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, o, args); }

        private static object Get(object o, string prop)
        { return o.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, o, null); }
    }
}
