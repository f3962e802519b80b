/*
 * Static helpers for a WPF application. They free memory, yield to the dispatcher so queued render
 * or input work can run, check the administrator role, and read the executable's
 * applicationSettings into a cached dictionary typed via reflection. They also restart or kill
 * processes, write QR code PNGs to temporary files, and list drives that sit on external or
 * removable disks using WMI. The only shared state is the settings cache, filled on the first read
 * of AppSettings and consulted by GetAppSettingsKey. The dispatcher helpers need
 * Application.Current to exist.
 */
namespace DravoVo.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Web;
    using System.Windows;
    using System.Windows.Threading;
    using Gma.QrCodeNet.Encoding;
    using Gma.QrCodeNet.Encoding.Windows.Render;

    public class Utils
    {
        /// <summary>
        /// Passing -1 for both sizes asks Windows to trim the working set of the process as far as
        /// it can.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void ReleaseMemory(bool fullRelease = false)
        {
            try
            {
                // Objects kept alive only by pending finalizers become collectable after
                // WaitForPendingFinalizers, so the second Collect reclaims them. Any exception is
                // swallowed.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // Trimming only pushes pages out of physical memory; it frees nothing the
                // collector has not already freed.
                if (fullRelease)
                    SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
            catch
            {}
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void WaitRender()
        {
            // Invoke blocks until an empty delegate runs at ContextIdle, which is below Render.
            // Layout and render work queued before the call has therefore been processed when it
            // returns.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.ContextIdle, (Action)delegate { });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task WaitRenderAsync(System.Threading.CancellationToken cancel = default)
        {
            // An already-cancelled token returns at once, so nothing is queued on the dispatcher.
            if (cancel.IsCancellationRequested)
                return;

            await Application.Current.Dispatcher.InvokeAsync((Action)delegate { }, DispatcherPriority.ContextIdle, cancel);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void DoEvents()
        {
            // Background is below Input and Render, so pending input and drawing are handled
            // before this returns.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (Action)delegate { });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task DoEventsAsync(System.Threading.CancellationToken cancel = default)
        {
            if (cancel.IsCancellationRequested)
                return;

            await Application.Current.Dispatcher.InvokeAsync((Action)delegate { }, DispatcherPriority.Background, cancel);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsRunAsAdmin()
        {
            // A null principal, when the identity could not be read, counts as not an
            // administrator.
            return GetCurrentUser()?.IsInRole(WindowsBuiltInRole.Administrator) ?? false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static WindowsPrincipal GetCurrentUser()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent());
            }
            catch
            {
                // Any failure reading the current Windows identity yields null instead of an
                // exception.
                return null;
            }
        }

        /// <summary>
        /// Filled once on the first read of AppSettings and never reset, so later edits to the
        /// config file are not seen.
        /// </summary>
        private static IDictionary<string, object> _AppSettings;

        public static IDictionary<string, object> AppSettings
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                if (_AppSettings == null)
                {
                    // An ExpandoObject lets the same result be read as a dictionary or through
                    // dynamic member access.
                    IDictionary<string, object> rs = new System.Dynamic.ExpandoObject();
                    try
                    {
                        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static |
                                             BindingFlags.Instance | BindingFlags.IgnoreCase;

                        // Only the first section of the applicationSettings group is read.
                        var section = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                                                          .GetSectionGroup("applicationSettings")?.Sections[0] as ClientSettingsSection;

                        if (section != null)
                        {
                            // The non-public ElementTagName property is read by reflection, and
                            // its value is used as a type name to look up in every loaded
                            // assembly.
                            var typeName = (string)section.GetType().GetProperty("ElementTagName", flags)?.GetValue(section);
                            if (!string.IsNullOrEmpty(typeName))
                            {
                                 // The first loaded assembly that defines the type wins. If none
                                 // does, type stays null and every value stays a string.
                                 var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(t => t != null);
                                 foreach (SettingElement setting in section.Settings)
                                 {
                                     // The raw XML text is converted only when the found type has
                                     // a property of the same name. For example, text "8080" with
                                     // an int property Port is stored as the int 8080.
                                     var obj = (object)setting.Value.ValueXml.InnerText;
                                     if (type != null)
                                     {
                                         var prop = type.GetProperty(setting.Name, flags);
                                         if (prop != null)
                                             obj = Converter.ChangeType(obj, prop.PropertyType, null);
                                     }

                                     // A duplicate setting name makes Add throw. The catch then
                                     // keeps the entries added so far.
                                     rs.Add(setting.Name, obj);
                                 }
                            }
                        }
                    }
                    catch
                    {}

                    // Even an empty result is cached, so a failed read is not retried.
                    _AppSettings = rs;
                }

                return _AppSettings;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static T GetAppSettingsKey<T>(string key, T nullValue = default)
        {
            var appSettings = AppSettings;
            if (appSettings != null)
            {
                object obj = null;
                // A missing key or a null stored value both give nullValue. Otherwise the value
                // goes through Converter.ChangeType with nullValue passed along.
                if (appSettings.TryGetValue(key, out obj))
                {
                    if (obj != null)
                        return (T)Converter.ChangeType(obj, typeof(T), nullValue);
                }
            }

            return nullValue;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RestartApplication()
        {
            try
            {
                // Restart launches a new instance. Kill then ends this process at once instead of
                // waiting for its windows to close. If Restart throws, Kill is skipped.
                System.Windows.Forms.Application.Restart();
                try
                {
                    Process.GetCurrentProcess().Kill();
                }
                catch{}
            }
            catch
            {}
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void KillProcess(ref Process proc)
        {
            // ref lets the caller's variable be set to null once the process is disposed.
            if (proc == null)
                return;

            // HasExited and Kill are guarded separately from Close and Dispose, so cleanup still
            // runs when either of them throws.
            try
            {
                if (!proc.HasExited)
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch { }
                }
            }
            catch
            {}

            try
            {
                proc.Close();
                proc.Dispose();
                proc = null;
            }
            catch
            {}
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void EndProcessTree(string imageName)
        {
            try
            {
                // /im matches by image name, /f forces termination and /t includes child
                // processes. Quotes are stripped so the name stays inside its quoted argument. The
                // call waits until taskkill exits.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "taskkill",
                    Arguments = $"/im \"{imageName?.Replace("\"", string.Empty)}\" /f /t",

                    CreateNoWindow = true,
                    UseShellExecute = false
                }).WaitForExit();
            }
            catch
            {}
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string QRCodeGenerate(string url)
        {
            try
            {
                // Level H is the highest QR error-correction level, letting a partly damaged code
                // still be read.
                var enc = new QrEncoder(ErrorCorrectionLevel.H);
                var qr = enc.Encode(url);

                // Each module is drawn 20 pixels wide with a two-module quiet zone on every side.
                // A 21-module code therefore renders at (21 + 4) × 20 = 500 pixels square.
                var render = new GraphicsRenderer(new FixedModuleSize(20, QuietZoneModules.Two), Brushes.Black, Brushes.White);

                // The file is named by a new GUID with no extension and is never deleted here. The
                // caller owns it. Any failure returns an empty string.
                var file = Guid.NewGuid().ToString();
                var filePath = Path.Combine(Path.GetTempPath(), file);

                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    render.WriteToStream(qr.Matrix, System.Drawing.Imaging.ImageFormat.Png, stream);
                }

                return filePath;
            }
            catch
            {
                return "";
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string QRCodeGenerate(ServerConnection connection)
        {
            // One trailing slash or more is removed before the query is added. MeetingId and PIN
            // are appended as they are, without encoding.
            return QRCodeGenerate(connection.ServerUrl.TrimEnd('/') + "?MEETINGID=" + connection.MeetingId + "&PIN=" + connection.PIN);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static DriveInfo[] GetExternalDrives()
        {
            // Disks are walked through WMI from physical disk to partitions to logical disks. Each
            // logical disk is then matched back to a DriveInfo.
            DriveInfo[] drives = DriveInfo.GetDrives();
            var rs = new List<DriveInfo>();

            // MediaType holds text such as "External hard disk media" or "Removable Media". Only
            // the case-insensitive substring check below decides inclusion.
            var moc = new ManagementObjectSearcher("select MediaType, DeviceID from Win32_DiskDrive").Get().GetEnumerator();
            try
            {
                while (moc.MoveNext())
                {
                    var mo = moc.Current;
                    ManagementObjectCollection.ManagementObjectEnumerator mocob = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", mo["DeviceID"])).Get().GetEnumerator();
                    try
                    {
                        while (mocob.MoveNext())
                        {
                            var partition = mocob.Current;
                            if (partition == null)
                                continue;

                            var p = new ManagementObjectSearcher($"associators of {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} where AssocClass = Win32_LogicalDiskToPartition");

                            var logicalDisks = p
                                      .Get()
                                      .GetEnumerator();

                            try
                            {
                                while (logicalDisks.MoveNext())
                                {
                                    var logicalDisk = logicalDisks.Current;
                                    if (logicalDisk == null)
                                        continue;

                                    // A logical disk named "E:" matches the DriveInfo whose Name
                                    // "E:\" starts with it, ignoring case.
                                    var drive = drives.Where(x => x.Name.StartsWith(logicalDisk["Name"] as string, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                                    // A disk whose MediaType is null is treated as neither
                                    // external nor removable.
                                    var mediaType = (mo["MediaType"] as string)?.ToLowerInvariant() ?? string.Empty;

                                    if (mediaType.Contains("external") ||
                                        mediaType.Contains("removable"))
                                    {
                                        rs.Add(drive);
                                    }
                                }
                            }
                            finally
                            {
                                // Every WMI enumerator is disposed in its own finally, so an
                                // exception at any depth still releases the outer ones.
                                logicalDisks?.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        mocob?.Dispose();
                    }
                }
            }
            finally
            {
                moc?.Dispose();
            }

            return rs.ToArray();
        }
    }
}
