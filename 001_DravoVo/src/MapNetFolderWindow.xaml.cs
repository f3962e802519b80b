/*
 * Maps a network share to a free drive letter by running the Windows "net use" command, and
 * records each mapping in a JSON list under the common application data folder so it can be undone
 * later. The connect handler picks the highest unused letter and calls AddMappedDrive. On success
 * it subscribes to the current meeting's Disposed event, so RemoveAllMappedDrive deletes every
 * recorded mapping when the meeting ends. Adding and removing both run "net" with redirected
 * streams, treat empty standard error as success, and then update the list through
 * UpdateMappedDriveList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for MapNetFolderWindow.xaml
    /// </summary>
    public partial class MapNetFolderWindow : BaseWindow
    {
        public MapNetFolderWindow()
        {
            this.InitializeComponent();
            this.Title = string.Format("{0} - {1}", (Application.Current as App).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("MapNetTitle"));
            this.MakeDragging();
        }

        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing ignores further clicks during the delay, and the isClosing
            // check keeps the window from being closed twice.
            this.IsHitTestVisible = false;

            await Task.Delay(250);

            if (!this.isClosing)
            {
                this.TryClose();
            }
        }

        private async void ButtonNetConnect_Click(object sender, RoutedEventArgs e)
        {
            this.IsHitTestVisible = false;
            this.MappingBar.Visibility = Visibility.Visible;
            // The progress text shows the share path in upper case.
            this.MappingText.Text = LanguageDictionary.Default.GetValue("MapNetTry") + this.NetUrl.Text.ToUpper();

            try
            {
                // AddMappedDrive blocks the UI thread until "net" exits, so this pause gives the
                // progress bar a chance to appear first.
                await Task.Delay(500);

                // The window may have started closing during the delay, so nothing is mapped in
                // that case.
                if (this.isClosing)
                {
                    return;
                }

                string drive = this.GetFirstAvailableDrive();

                // An empty result means no letter is free, and the window simply closes.
                if (!string.IsNullOrEmpty(drive))
                {
                    string result = AddMappedDrive(drive, this.NetUrl.Text, this.NetUser.Text, this.NetPassword.Password);

                    if (string.IsNullOrEmpty(result))
                    {
                        // A handler is added for each successful mapping. Each one removes every
                        // drive in the recorded list, not just this one.
                        ApplicationManager.Default.CurrentMeeting.Disposed += (sx, ex) => { RemoveAllMappedDrive(); };
                    }
                }
            }
            catch (Exception) { }

            // The window closes whatever the outcome, because AddMappedDrive has already shown any
            // error in an alert.
            this.MappingBar.Visibility = Visibility.Collapsed;
            this.TryClose();
        }

        public static string AddMappedDrive(string newDrive, string url, string user, string password)
        {
            string result;

            // For example, drive "Z:" with share \\srv\docs gives: use "Z:" "\\srv\docs" /user:"u"
            // "p". An empty user or password is passed unquoted, as an empty string.
            string arguments = string.Format(" use {0} {1} /user:{2} {3}", QuoteArgument(newDrive), QuoteArgument(url), QuoteArgument(user), QuoteArgument(password));

            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "net";
            startInfo.UseShellExecute = false;
            startInfo.Arguments = arguments;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process.StartInfo = startInfo;
            process.Start();
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
            process.WaitForExit();

            // Only standard error is read, and empty text counts as success. Any other text is
            // shown to the user and returned to the caller.
            result = process.StandardError.ReadToEnd();

            if (string.IsNullOrEmpty(result))
            {
                UpdateMappedDriveList("Add", newDrive);
            }
            else
            {
                PromptDialog.ShowAlert(null, result);
            }

            return result;
        }

        public static string RemoveMappedDrive(string newDrive)
        {
            string result;
            string arguments = string.Format(" use {0} /DELETE", QuoteArgument(newDrive));

            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "net";
            startInfo.UseShellExecute = false;
            startInfo.Arguments = arguments;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process.StartInfo = startInfo;
            process.Start();
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
            process.WaitForExit();
            result = process.StandardError.ReadToEnd();

            // Standard error containing this text is treated as success, so the drive is still
            // dropped from the recorded list.
            if (result.Contains("HELPMSG 2250"))
            {
                result = "";
            }

            if (string.IsNullOrEmpty(result))
            {
                UpdateMappedDriveList("Remove", newDrive);
            }

            return result;
        }

        public static void RemoveAllMappedDrive()
        {
            try
            {
                // The JSON list is loaded into this empty list. A missing file leaves nothing to
                // remove.
                List<string> mappingDrives = new List<string>();

                string appDataPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\", (App.Current as App).OwnerCustomizations.AppName, "\\mappedDrives.json");

                if (File.Exists(appDataPath))
                {
                    using (var fileStream = File.Open(appDataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var streamReader = new StreamReader(fileStream))
                        {
                            JsonConvert.PopulateObject(streamReader.ReadToEnd(), mappingDrives);
                        }
                    }

                    foreach (var item in mappingDrives)
                    {
                        // Each successful removal rewrites the file without that drive, so drives
                        // that fail to unmap stay recorded. Any exception is swallowed.
                        RemoveMappedDrive(item);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Records ("Add") or drops ("Remove") a mapped drive in the list that RemoveAllMappedDrive
        /// reads.
        /// </summary>
        private static void UpdateMappedDriveList(string action, string drive)
        {
            try
            {
                string appDataPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\", (App.Current as App).OwnerCustomizations.AppName, "\\mappedDrives.json");

                // JSON that deserializes to null falls back to an empty list.
                List<string> mappingDrives = (File.Exists(appDataPath) ? JsonConvert.DeserializeObject<List<string>>(FileUtils.ReadAllText(appDataPath)) : null) ?? new List<string>();
                // The drive is removed before it is re-added, so adding "Z:" to ["Z:"] still
                // yields ["Z:"], with no duplicates.
                mappingDrives.Remove(drive);
                if (action == "Add")
                {
                    mappingDrives.Add(drive);
                }

                FileUtils.WriteAllText(appDataPath, JsonConvert.SerializeObject(mappingDrives));
            }
            catch { }
        }

        /// <summary>
        /// Starts from the letters C through Z and deletes the letter of each existing drive. It
        /// then returns the last remaining letter, which is the highest free one, with a colon. For
        /// example, with C and D in use it returns "Z:". It returns "" if none remain.
        /// </summary>
        private string GetFirstAvailableDrive()
        {
            string driveLetters = "CDEFGHIJKLMNOPQRSTUVWXYZ";

            System.Collections.Generic.List<DriveInfo> drives = DriveInfo.GetDrives().ToList();
            if (drives != null)
            {
                // A drive name such as "C:\" becomes "C" before it is removed.
                drives.ForEach(d => driveLetters = driveLetters.Replace(d.Name.ToString().Replace(":\\", ""), ""));
            }

            return string.IsNullOrEmpty(driveLetters) ? "" : driveLetters.Last() + ":";
        }

        /// <summary>
        /// Wraps a value in double quotes using Windows command-line escaping. Backslashes before a
        /// quote are doubled plus one, and trailing backslashes are doubled so the closing quote is
        /// not escaped. For example, C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b". Null or
        /// empty values are returned unchanged.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(ch);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
