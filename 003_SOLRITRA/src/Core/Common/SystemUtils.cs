/*
 * Gives a Windows program the rights it needs to serve local network traffic: an administrator
 * check, allow rules in the Windows Firewall for one TCP port, and an HTTP URL reservation made
 * through netsh. The firewall work goes through the COM firewall policy objects, created and
 * released within the one call. The URL reservation starts a command shell and writes a netsh
 * command to it. It then waits briefly for the shell's output, which a handler on another thread
 * reads to decide the result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace SOLRITRA.Core.Common
{
    public class SystemUtils
    {
        /// <summary>
        /// Characters that cmd.exe treats as operators, quotes, variable markers or line breaks;
        /// the URL is pasted into a shell command, so any URL containing one is refused.
        /// </summary>
        private static readonly char[] UnsafeCommandChars = { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsAdministrator()
        {
            // True only when the current process token holds the built-in Administrators role.
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryOpenTcpFirewallPort(int port)
        {
            // Declared outside the try so the finally block can release each COM object that was
            // created, even when a later step threw.
            dynamic mgr = null, policy = null, rule = null, inboundRule = null;
            string fileName = "LocalServer";
            try
            {
                mgr = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                dynamic profiles = mgr.CurrentProfileTypes;
                // Every existing rule whose name contains fileName is removed first, so repeated
                // calls replace the two rules instead of piling up duplicates.
                foreach (dynamic currentRule in mgr.Rules)
                {
                    if (currentRule.Name.IndexOf(fileName) != -1)
                    {
                        policy.Rules.Remove(currentRule.Name);
                    }
                }

                inboundRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                inboundRule.Enabled = true;
                // Action 1 allows traffic, Protocol 6 is TCP and Direction 1 is inbound; Profiles
                // copies the currently active profile types.
                inboundRule.Action = 1;
                inboundRule.Protocol = 6;
                inboundRule.LocalPorts = port;
                inboundRule.Name = fileName;
                inboundRule.InterfaceTypes = "All";
                inboundRule.Direction = 1;
                inboundRule.Profiles = profiles;
                policy.Rules.Add(inboundRule);

                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                rule.Enabled = true;
                rule.Action = 1;
                rule.Protocol = 6;
                rule.LocalPorts = port;
                rule.Name = fileName;
                rule.InterfaceTypes = "All";
                // Direction 2 makes this the matching outbound rule.
                rule.Direction = 2;
                rule.Profiles = profiles;
                policy.Rules.Add(rule);
                return true;
            }
            catch (Exception)
            {
                // Any failure returns false; rules removed or added before the failing step stay
                // as they are.
                return false;
            }
            finally
            {
                if (inboundRule != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inboundRule);
                if (rule != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rule);
                if (mgr != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(mgr);
                if (policy != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(policy);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryReserveURL(string url)
        {
            // Rejecting these characters keeps the URL from adding further commands to the shell
            // line.
            if (url != null && url.IndexOfAny(UnsafeCommandChars) >= 0)
            {
                return false;
            }

            var output = new ReservationOutput
            {
                success = false,
                are = new AutoResetEvent(false),
            };
            Process process = null;
            try
            {
                var processInfo = new ProcessStartInfo("cmd.exe")
                {
                    UseShellExecute = false
                };

                processInfo.RedirectStandardInput = true;
                processInfo.RedirectStandardOutput = true;

                process = new Process
                {
                    StartInfo = processInfo
                };

                // Runs on a reader thread; the first output line containing "URL" sets success
                // unless that line also contains "Error", then wakes the waiting thread.
                process.OutputDataReceived += (sx, ex) =>
                {
                    if (ex.Data != null)
                    {
                        if (ex.Data.Contains("URL"))
                        {
                            output.success = !ex.Data.Contains("Error");
                            output.are.Set();
                        }
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                // user=Everyone grants the reservation to all accounts.
                process.StandardInput.Write("netsh http add urlacl url=" + url + " user=Everyone" + Environment.NewLine);

                // Waits at most 2000 ms; if no matching line arrives in time, success stays false.
                output.are.WaitOne(2000);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
                process = null;
            }
            return output.success;
        }

        /// <summary>
        /// A shared object lets the output handler and the waiting method see the same result and
        /// signal.
        /// </summary>
        private sealed class ReservationOutput
        {
            public bool success;
            public AutoResetEvent are;
        }
    }
}
