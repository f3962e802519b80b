#nullable disable
/// <summary>
/// Contains application user interface state and data in a way that can be easily managed in a View Model
/// </summary>
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DravoVo.License;
using DravoVo.Utils;

namespace DravoVo.Utils;
public partial class ApplicationManager : JsonSetting
{
    #region Public Properties

    public string MeetingRoomName
    {
        get { return _meetingRoomName; }
        set
        {
            string oldValue = _meetingRoomName;
            _meetingRoomName = value;
            // The setter returns before the change finishes; on failure the old name is put back
            // and listeners are notified again.
            SetLicenseInternalPCDescriptionAsync(_meetingRoomName).ContinueWith((t) =>
            {
                if (!t.Result)
                {
                    _meetingRoomName = oldValue;
                    OnPropertyChanged(nameof(MeetingRoomName));
                }
            });
        }
    }

    #endregion Public Properties

    private async Task<bool> SetLicenseInternalPCDescriptionAsync(string newValue)
    {
        return await Task.Run(() =>
        {
            try
            {
                using (
                    Process process = new Process()
                )
                {
                    // Prepare the process to run
                    ProcessStartInfo start = new ProcessStartInfo();
                    // Enter in the command line arguments, everything you would enter after
                    // the executable name itself
                    start.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChangePcDescription.exe");
                    // An empty name, or one equal to the machine name, removes the description
                    // instead of setting it.
                    start.Arguments = string.IsNullOrEmpty(newValue) || (newValue == Environment.MachineName)
                        ? " /delete" : string.Format(" /change \"{0}\"", EscapeArgument(newValue));
                    // The helper runs elevated; a declined prompt throws, which is caught and
                    // reported as a failure.
                    start.Verb = "runas";
                    process.StartInfo = start; // Set our process properties
                    process.Start(); // Start the process
                    process.WaitForExit();
                }
                // Reached only after the helper exits; its exit code is not checked.
                Messenger.Default.Notify("AppPcDescriptionChanged");
                LicenseTerms.Default.UpdateLicenseAsync();
                return true;
            }
            catch
            {
            }
            return false;
        }).ConfigureAwait(false);
    }

    private static string EscapeArgument(string value)
    {
        // Doubles any backslashes that sit before a quote and escapes the quote, so the helper
        // reads it literally. Example: a\"b becomes a\\\"b.
        string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // Doubles trailing backslashes so they do not escape the closing quote added around the
        // argument. Example: name\ becomes name\\.
        return Regex.Replace(escaped, @"(\\+)$", "$1$1");
    }
}
#nullable restore
