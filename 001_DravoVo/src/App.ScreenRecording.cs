/*
 * Records the screen with ffmpeg through a batch script on a background thread, writing to a
 * temporary .mp4 file. The method returns once the recorder has started, and stopping is handled
 * by a callback on the cancellation token. When the token fires, the callback asks ffmpeg to quit
 * and waits for it to exit. It then moves the recording into the current meeting's documents
 * folder unless a listener of the "AppBeforeAddDocument" message cancels.
 */
using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo
{
    public partial class App : System.Windows.Application, INotifyPropertyChanged
    {
        private async Task StartRecording(CancellationToken cancel)
        {
            await Task.Run(async () =>
            {
                // The random name from GetRandomFileName is passed through LeftToLast at its last
                // dot, and ".mp4" is appended.
                string ffmpegTmpFile = Path.GetRandomFileName().LeftToLast(".", false, StringComparison.OrdinalIgnoreCase) + ".mp4";
                ffmpegTmpFile = Path.Combine(Path.GetTempPath(), ffmpegTmpFile);

                Windows.Devices.Enumeration.DeviceInformationCollection cameras = await global::Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(global::Windows.Devices.Enumeration.DeviceClass.AudioCapture);
                // Takes an audio capture device whose name contains the given text, else the first
                // device, else an empty string.
                var name = cameras.FirstOrDefault(p => p.Name.IndexOf("debitis mock", StringComparison.OrdinalIgnoreCase) >= 0)?.Name ?? cameras.FirstOrDefault()?.Name ?? string.Empty;

                // Arguments are the quoted temp path, then the quoted device name if any. On a
                // single display the capture region follows, for example "1920:1080:0:0" for a
                // 1920x1080 screen at the origin.
                string args = string.Format("\"{0}\"", ffmpegTmpFile) + (string.IsNullOrEmpty(name) ? "" : string.Format(" \"{0}\"", name));

                if (!ApplicationManager.Default.RecMultiDisplay)
                {
                    string resolution = string.Format("{0}:{1}:{2}:{3}", ApplicationManager.Default.ScreenBounds.Width, ApplicationManager.Default.ScreenBounds.Height, ApplicationManager.Default.ScreenBounds.Left, ApplicationManager.Default.ScreenBounds.Top);
                    args += " " + resolution;
                }

                // With no audio device the script without audio is run; both scripts run with the
                // application's base folder as working directory.
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = string.IsNullOrEmpty(name) ? "ffmpegRecorderNoAudio.cmd" : "ffmpegRecorder.cmd",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                process.Start();
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
                // The async lambda runs as async void, so its errors must be caught inside it.
                cancel.Register(async () =>
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            if (process != null)
                            {
                                // Writing "q" to stdin asks ffmpeg to stop and finish the file
                                // before exiting.
                                process.StandardInput.WriteLine("q");
                                process.WaitForExit();
                                process.Dispose();
                                process = null;

                                Meeting meeting = ApplicationManager.Default.CurrentMeeting;
                                if (meeting?.CanWrite == true)
                                {
                                    bool? createRecap = meeting.CreateRecap;
                                    // A null CreateRecap counts as yes, and only an explicit false
                                    // skips saving.
                                    if (createRecap != false && File.Exists(ffmpegTmpFile))
                                    {
                                        string destinationFile = Path.Combine(meeting.DocumentsFolder, "videorecorder_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4");

                                        CancelParamEventArgs<string> paramArgs = new CancelParamEventArgs<string>(destinationFile);
                                        Messenger.Default.Notify("AppBeforeAddDocument", paramArgs);
                                        if (!paramArgs.Cancel)
                                            FileUtils.TryMove(ffmpegTmpFile, destinationFile, 2000);
                                    }
                                }
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        // Errors are logged when a logger resolves, and are otherwise dropped.
                        ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                        if (logger != null)
                            logger.Error(e);
                    }
                });
            });
        }
    }
}
