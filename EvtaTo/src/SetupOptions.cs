/*
 * Turns installer command-line arguments into one options object covering the Helper, the Tactical
 * RMM agent and the Remote Support agent. Parse rewrites each argument into slash form, splits it
 * into name and value, and sets fields, throwing on any unknown name. If no /type was given,
 * IsServerOs asks WMI about the operating system and may switch the agent type to server. Describe
 * then renders the chosen settings as one summary line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace Ixrovo
{
    internal class SetupOptions
    {
        public const string DefaultRelay = "http://192.168.2.158/helper/api";

        public string Code = "";
        public string RelayUrl = DefaultRelay;
        public string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ixrovo", "Helper");

        public bool Helper = true;
        public bool Rmm = true;
        public bool Remote = true;
        public bool Silent;
        public bool Uninstall;
        public bool RemoveAgents;
        public bool WhatIf;
        public bool RemoteAgentOnly;
        public bool Reinstall;
        public bool ComponentsGiven;
        public string AgentType = "workstation";
        public bool StartWithWindows = true;
        public string LogPath = "";

        public static SetupOptions Parse(string[] args)
        {
            SetupOptions o = new SetupOptions();
            bool typeGiven = false;
            foreach (string raw in args)
            {
                string a = raw.Trim();
                // Leading dashes become one slash, so "--code=x" and "-code=x" both match "/code".
                if (a.StartsWith("-")) a = "/" + a.TrimStart('-');
                string name = a;
                string val = "";
                int cut = a.IndexOfAny(new[] { '=', ':' }, 1);
                if (cut > 0) { name = a.Substring(0, cut); val = a.Substring(cut + 1).Trim('"'); }
                switch (name.ToLowerInvariant())
                {
                    case "/s": case "/silent": case "/quiet": case "/verysilent":
                        o.Silent = true; break;
                    case "/uninstall": case "/remove":
                        o.Uninstall = true; break;
                    case "/removeagents":
                        o.RemoveAgents = true; break;
                    case "/remoteagent":
                        o.RemoteAgentOnly = true; o.Silent = true; break;
                    case "/reinstall":
                        o.Reinstall = true; break;
                    case "/whatif":
                        o.WhatIf = true; break;
                    case "/nostartup":
                        o.StartWithWindows = false; break;
                    case "/code":
                        o.Code = val; break;
                    case "/relay":
                        o.RelayUrl = val.TrimEnd('/'); break;
                    case "/dir":
                        o.InstallDir = val; break;
                    case "/log":
                        o.LogPath = val; break;
                    case "/type":
                        // Any value other than "server", in any case, falls back to "workstation".
                        o.AgentType = val.ToLowerInvariant() == "server" ? "server" : "workstation";
                        typeGiven = true; break;
                    case "/components":
                        // Listed components turn on and every unlisted one turns off;
                        // "/components=helper,rmm" leaves Remote false, and unknown names are
                        // ignored.
                        string[] cs = val.ToLowerInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        o.Helper = cs.Contains("helper");
                        o.Rmm = cs.Contains("rmm");
                        o.Remote = cs.Contains("remote");
                        o.ComponentsGiven = true;
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + raw);
                }
            }
            // An explicit /type always wins over detection.
            if (!typeGiven && IsServerOs()) o.AgentType = "server";
            return o;
        }

        /// <summary>
        /// Reads ProductType from the first WMI row, where 1 means a workstation. No rows or any
        /// exception yields false.
        /// </summary>
        public static bool IsServerOs()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem"))
                    foreach (ManagementObject mo in s.Get())
                        return Convert.ToInt32(mo["ProductType"]) != 1;
            }
            catch { }
            return false;
        }

        public string Describe()
        {
            List<string> parts = new List<string>();
            if (Helper) parts.Add("Helper");
            if (Rmm) parts.Add("Tactical RMM agent (" + AgentType + ")");
            if (Remote) parts.Add("Remote Support agent");
            // Shows only whether a code was given, never the code itself.
            return string.Join(", ", parts) + "; folder " + InstallDir + "; start with Windows " + (StartWithWindows ? "yes" : "no")
                + "; relay " + RelayUrl + "; code " + (Code.Length > 0 ? "given" : "none") + (WhatIf ? "; WHAT-IF (no changes)" : "");
        }
    }
}
