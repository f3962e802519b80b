/*
 * Lists the current user's packaged apps and launches them by package full name. Initialize asks
 * the package manager for the user's packages and keeps Store-signed non-framework packages plus
 * two named system packages. It builds a MetroApplication for each one from registry data and
 * stores them, sorted by name, in Applications. LaunchAppAsync opens the package info, reads its
 * application ID and activates it. When the given name cannot be opened, it falls back to
 * FindPackageFullName, which searches Applications, so Initialize must run first for that fallback
 * to match anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace DravoVo.Utils
{
    public partial class MetroManager
    {
        /// <summary>
        /// Returns an HRESULT; GetResourceString treats only 0 as success and reads the expanded
        /// text from the StringBuilder.
        /// </summary>
        [DllImport("shlwapi.dll", BestFitMapping = false, CharSet = CharSet.Unicode, ExactSpelling = true,
            ThrowOnUnmappableChar = true)]
        internal static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, uint cchOutBuf,
            IntPtr ppvReserved);

        /// <summary>
        /// Returns a Win32 error code, 0 on success; a nonzero package handle must be released with
        /// ClosePackageInfo, which LaunchAppAsync does in its finally block.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int OpenPackageInfoByFullName([MarshalAs(UnmanagedType.LPWStr)] string fullName,
            uint reserved, out IntPtr packageInfo);

        /// <summary>
        /// Called twice by LaunchAppAsync: first with a null buffer so bufferLength reports the
        /// needed byte size, then with a buffer of that size.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPackageApplicationIds(IntPtr pir, ref int bufferLength, byte[] buffer,
            out int count);

        [DllImport("kernel32")]
        private static extern int ClosePackageInfo(IntPtr pir);

        /// <summary>
        /// Lazy creates the single instance on first access of Default; Applications stays null
        /// until Initialize is called on it.
        /// </summary>
        private static readonly Lazy<MetroManager> defaultInstance = new Lazy<MetroManager>(() => new MetroManager());
        public static MetroManager Default => defaultInstance.Value;

        public class MetroApplication
        {
            public string ApplicationId { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Icon { get; set; }

            /// <summary>
            /// Expands an "@"-prefixed resource reference into a buffer of 1024 characters; any
            /// nonzero result gives null, which the constructor later replaces with package values
            /// for Name and Description.
            /// </summary>
            private string GetResourceString(string resString)
            {
                var sb = new StringBuilder(1024);

                if (SHLoadIndirectString(resString, sb, (uint) sb.Capacity, IntPtr.Zero) == 0)
                    return sb.ToString();

                return null;
            }

            public MetroApplication()
            {
            }

            /// <summary>
            /// Reads display name, description and icon from two registry locations keyed by the
            /// package full name, then expands "@" references and falls back to the package's own
            /// Id.Name and Description.
            /// </summary>
            public MetroApplication(Package package)
            {
                var fullName = package.Id.FullName;
                string description = null;
                string applicationDescription = null;
                string iconPath = null;

                // First source is the per-user launch contract entry in the 32-bit view. If the
                // PackageId key itself is missing, OpenSubKey is called on null and throws, and
                // Initialize's per-package catch then drops this package.
                using (var regKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                using (RegistryKey regKeyPackage = regKey.OpenSubKey("Software\\Classes\\Extensions\\ContractId\\Windows.Launch\\PackageId"))
                using (RegistryKey regKeyPid = regKeyPackage.OpenSubKey(fullName))
                {
                    if (regKeyPid != null)
                    {
                        using (RegistryKey regKeyPackageId = regKeyPid.OpenSubKey("ActivatableClassId"))
                        {
                            if (regKeyPackageId != null)
                            {
                                var subKeys = regKeyPackageId.GetSubKeyNames();

                                // Each activatable class overwrites the values read before it, so
                                // with two subkeys the second one's DisplayName, Description and
                                // Icon are kept, even when they are null.
                                for (int i = 0; i < subKeys.Length; i++)
                                {
                                    var subKey = subKeys[i];

                                    using (var creg = regKeyPackageId.OpenSubKey(subKey))
                                    {
                                        description = Converter.ToString(creg.GetValue("DisplayName"));
                                        applicationDescription = Converter.ToString(creg.GetValue("Description"));
                                        iconPath = Converter.ToString(creg.GetValue("Icon"));
                                    }
                                }
                            }
                        }
                    }
                }

                // The second source, the AppModel package repository under HKEY_CLASSES_ROOT, is
                // used only when no display name came from the first. It supplies no icon.
                if (string.IsNullOrEmpty(description))
                {
                    using (var regKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                    using (var regKeyPackages =
                        regKey.OpenSubKey("Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages"))
                    using (var regKeyPackage = regKeyPackages.OpenSubKey(fullName))
                    {
                        if (regKeyPackage != null)
                        {
                            if (regKeyPackage.SubKeyCount > 0)
                            {
                                var subKeys = regKeyPackage.GetSubKeyNames();

                                // Stops at the first subkey that has a Capabilities child; subkeys
                                // with no children are skipped.
                                for (int i = 0; i < subKeys.Length; i++)
                                {
                                    var subKey = subKeys[i];
                                    var found = false;

                                    using (var sregKey = regKeyPackage.OpenSubKey(subKey))
                                    {
                                        if (sregKey != null && sregKey.SubKeyCount > 0)
                                        {
                                            using (var cregKey = sregKey.OpenSubKey("Capabilities"))
                                            {
                                                if (cregKey != null)
                                                {
                                                    description = Converter.ToString(cregKey.GetValue("ApplicationName"));
                                                    applicationDescription =
                                                        Converter.ToString(cregKey.GetValue("ApplicationDescription"));
                                                    found = true;
                                                }
                                            }
                                        }
                                    }

                                    if (found)
                                        break;
                                }
                            }

                            // If no Capabilities key set a name, the package key's own DisplayName
                            // is used.
                            description = description ?? Converter.ToString(regKeyPackage.GetValue("DisplayName"));
                        }
                    }
                }

                // A value starting with "@" is a resource reference and is expanded; any other
                // value is used as is.
                if (!string.IsNullOrEmpty(description) && description.StartsWith("@"))
                {
                    Name = GetResourceString(description);
                }
                else
                {
                    Name = description;
                }

                if (!string.IsNullOrEmpty(applicationDescription) && applicationDescription.StartsWith("@"))
                {
                    Description = GetResourceString(applicationDescription);
                }
                else
                {
                    Description = applicationDescription;
                }

                if (!string.IsNullOrEmpty(iconPath) && iconPath.StartsWith("@"))
                {
                    Icon = GetResourceString(iconPath);
                }
                else
                    Icon = iconPath;

                // ApplicationId holds the package full name; FindPackageFullName compares against
                // it and LaunchAppAsync receives it.
                ApplicationId = fullName;
                Name = Name ?? package.Id.Name;
                Description = Description ?? package.Description;
            }
        }

        public List<MetroApplication> Applications { get; private set; }

        public void Initialize()
        {
            try
            {
                // The SID string of the current Windows user selects whose packages are listed.
                var currentUser =
                    (WindowsIdentity.GetCurrent().User).Value;

                var packages = new PackageManager().FindPackagesForUser(currentUser);

                var items = new List<MetroApplication>();
                foreach (Package package in packages)
                {
                    // A failure while reading one package is swallowed so the rest of the list
                    // still builds.
                    try
                    {
                        // Store-signed apps are kept unless they are frameworks.
                        if (package.SignatureKind == PackageSignatureKind.Store && !package.IsFramework)
                        {
                            items.Add(new MetroApplication(package));
                            continue;
                        }

                        if (package.SignatureKind == PackageSignatureKind.System && !package.IsFramework)
                        {
                            // System packages are kept only when their full name contains one of
                            // these substrings, ignoring case.
                            if (new[] { "Microsoft.MicrosoftEdge", "windows.immersivecontrolpanel" }.Any(val => package.Id.FullName.IndexOf(val, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                items.Add(new MetroApplication(package));
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Sorted by the resolved display name, which may be null; the result replaces any
                // earlier list.
                Applications = items.OrderBy(item => item.Name).ToList();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);

                // On an outer failure Applications is null rather than empty, so
                // FindPackageFullName's null-conditional access returns null.
                Applications = null;
            }
        }
        
        /// <summary>
        /// Runs on the thread pool and resolves to the launched process ID, or 0 when any step
        /// fails, since exceptions are logged and not rethrown.
        /// </summary>
        public Task<uint> LaunchAppAsync(string packageFullName, string arguments = null)
        {
            return Task.Run<uint>(() =>
            {
                IntPtr packageInfo = IntPtr.Zero;
                uint pid = 0;

                try
                {
                    var result = OpenPackageInfoByFullName(packageFullName, 0, out packageInfo);
                    // If the exact name cannot be opened, a package from Applications whose name
                    // matches up to the first "_" is tried instead.
                    if (result != 0)
                    {
                        var fullName = FindPackageFullName(packageFullName);
                        if (!string.IsNullOrEmpty(fullName))
                        {
                            result = OpenPackageInfoByFullName(fullName, 0, out packageInfo);
                        }
                    }

                    if (result != 0)
                    {
                        throw new Win32Exception(result);
                    }

                    int size = 0;
                    int count;
                    GetPackageApplicationIds(packageInfo, ref size, null, out count);

                    // The first call's return value is not checked; only the size it reports is
                    // used to allocate the buffer.
                    byte[] buffer = new byte[size];

                    result = GetPackageApplicationIds(packageInfo, ref size, buffer, out count);
                    if (result != 0)
                    {
                        throw new Win32Exception(result);
                    }

                    // The buffer starts with count pointer-sized entries and the characters after
                    // them are decoded. With 8-byte pointers, count 1 and size 100, bytes 8 to 99
                    // become the ID string.
                    var appId = Encoding.Unicode.GetString(buffer, IntPtr.Size * count, size - (IntPtr.Size * count));

                    var activationManager = (IApplicationActivationManager)new ApplicationActivationManager();

                    // NoErrorUI keeps the system from showing its own error dialog; a negative
                    // HRESULT is turned into an exception and logged below.
                    var hr = activationManager.ActivateApplication(appId, arguments ?? string.Empty,
                        ActivateOptions.NoErrorUI, out pid);

                    if (hr < 0)
                    {
                        Marshal.ThrowExceptionForHR(hr);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
                finally
                {
                    // The handle is closed whenever one was opened, including when activation
                    // failed.
                    if (packageInfo != IntPtr.Zero)
                    {
                        ClosePackageInfo(packageInfo);
                    }
                }

                return pid;
            });
        }
        
        /// <summary>
        /// Compares the parts LeftToFirst returns for "_" without regard to case, and returns the
        /// first matching full name in Applications order, or null when nothing matches or
        /// Applications is null.
        /// </summary>
        public string FindPackageFullName(string packageFullName)
        {
            var startName = packageFullName.LeftToFirst("_", true, StringComparison.OrdinalIgnoreCase);

            return Applications?.Where(item => string.Equals(item.ApplicationId.LeftToFirst("_", true, StringComparison.OrdinalIgnoreCase), startName, StringComparison.OrdinalIgnoreCase)).Select(item => item.ApplicationId).FirstOrDefault();
        }
    }
}
