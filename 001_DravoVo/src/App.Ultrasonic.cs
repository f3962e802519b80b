/*
 * Runs the external USonic.exe tool from the application folder, either to send with given
 * arguments or to listen for an invitation and join the meeting it describes. Both methods start
 * the tool on a thread-pool task, read its standard output line by line, and kill the process when
 * it reports an error. The receiving method also kills it once an invitation line is parsed. Each
 * call replaces the shared ultrasonicCTS field with a new token source; cancelling that source
 * detaches the exit handler and kills the running process.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Threading;
using System.ComponentModel;
using DravoVo.Utils;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.IO.Pipes;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Media;
using System.Runtime.CompilerServices;
using System.Web;
using static System.Net.WebRequestMethods;
using System.Net.NetworkInformation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace DravoVo {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged {
        /// <summary>
        /// Send command to Ultrasonic
        /// </summary>
        private async void SendToUltrasonic(string args) {
            // The method is async void, so exceptions cannot reach the caller; this outer catch
            // logs anything that escapes the awaited task.
            try {
		        await Task.Run(() =>
		        {
                    Process process = null;

		            // The token source is created inside the task, so the field is replaced only
		            // once the pool thread runs this code.
		            ultrasonicCTS = new CancellationTokenSource();
                    CancellationToken token = ultrasonicCTS.Token;

			        try
			        {
                        // InvokeAsync only queues the starting notification on the UI thread, so
                        // the process may already be running before it executes.
                        App.Current.Dispatcher.InvokeAsync(new Action(OnUltrasonicSendingStarting), DispatcherPriority.Send);
                        // If the token is already cancelled, Register runs the callback at once on
                        // this thread.
                        token.Register(OnUltrasonicSendingCancelled);

                        process = new Process();
                        const string cmd = "USonic.exe";
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = cmd,
                            UseShellExecute = false,
                            Arguments = args,
		                    RedirectStandardOutput = true,
                            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                            CreateNoWindow = true,
                        };

				        string output = string.Empty;
                        // The handler is declared as null first so the lambda can refer to itself
                        // when it unsubscribes.
                        DataReceivedEventHandler readOutput = null;
                        readOutput = (sendingProcess, outLine) =>
					    {
						    var txt = outLine.Data;

						    // A null Data value marks the end of the output stream; empty lines
						    // are skipped along with it.
						    if (string.IsNullOrEmpty(txt)) return;

						    output += txt + Environment.NewLine;

						    // The check ignores case, so "Error" and "ERROR:" at the start of a
						    // line both count as a failure.
						    if (txt.ToLower().StartsWith("error")) 
                            {
						        Messenger.Default.NotifyAsync("AppShowUsonicMessage", $"Ultrasonic {txt}").Forget();

							    var logger = ServiceLocator.Default.Resolve<ILogger>();
							    if (logger != null) {
								    logger.Error(new Exception($"Ultrasonic Error (SERVER MODE): {txt}"));
							    }

                                if (process != null)
                                {
                                    // Unsubscribing before the kill keeps any remaining buffered
                                    // lines from reaching this handler.
                                    process.OutputDataReceived -= readOutput;
                                    Utils.Utils.KillProcess(ref process);
                                }
						    }
					    };

				        process.OutputDataReceived += readOutput;
				        // The Exited event is raised only when this is set, and it must be set
				        // before Start for exits to be reported.
				        process.EnableRaisingEvents = true;

                        EventHandler exitFunc = OnUltrasonicProcessExited;
                        process.Exited += exitFunc;

				        // On cancellation exitFunc is detached before the kill, so a cancelled
				        // send is not also reported through OnUltrasonicProcessExited.
				        token.Register(() =>
				        {
                            if (process != null)
                            {
                                process.Exited -= exitFunc;
                                Utils.Utils.KillProcess(ref process);
                            }
				        });

					    process.Start();
					    // PriorityClass can only be set once the process is running, so it must
					    // come after Start.
					    process.PriorityClass = ProcessPriorityClass.BelowNormal;

                        ServiceLocator.Default.Resolve<ILogger>()?.Trace("Ultrasonic Begin Reading Console (SENDING MODE)");
					    // Asynchronous reading must begin after Start; WaitForExit then blocks
					    // this pool thread until the tool exits or one of the handlers kills it.
					    process.BeginOutputReadLine();
                        process.WaitForExit();
                        ServiceLocator.Default.Resolve<ILogger>()?.Trace("Ultrasonic End Reading Console (SENDING MODE)");
			        }
                    catch (Exception ex)
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                    }
                    finally {
			            // Process is still null here if construction failed, so the check keeps
			            // Dispose from throwing inside finally.
			            if (process != null) {
				            process.Dispose();
				            process = null;
			            }
		            }
		        });
	        }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
          	}
        }

        /// <summary>
        /// Receive meeting from Ultrasonic
        /// </summary>
        private async void Ultrasonic(string serverName, string pipeName, string command, string pinCode) {
            try
            {
                // Unlike the sending path, the token source is replaced on the caller's thread
                // before the task is queued.
                ultrasonicCTS = new CancellationTokenSource();
                CancellationToken cancellationToken = ultrasonicCTS.Token;

				await Task.Run(() =>
				{
                    Process process = null;

                    // The string that must be in the response from Ultrasonic.
                    string stopReceiving = "DravoVo|Ultrasonic|";

					try
					{
						process = new Process();
						const string cmd = "USonic.exe";
						process.StartInfo = new ProcessStartInfo
						{
							FileName = cmd,
							UseShellExecute = false,
							Arguments = command,
							RedirectStandardOutput = true,
							WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
							CreateNoWindow = true,
						};

						string output = string.Empty;
                        DataReceivedEventHandler readOutput = null;
						readOutput = (sendingProcess, outLine) =>
						{
							var txt = outLine.Data;
							if (string.IsNullOrEmpty(txt)) return;

                            bool stop = false;

							output += txt + Environment.NewLine;
							// A line counts as an invitation only if it starts with the marker and
							// has at least 14 characters after it once trimmed, which covers the
							// meeting ID, the PIN and the scheme flag.
							if (txt.StartsWith(stopReceiving) && txt.Substring(stopReceiving.Length).Trim().Length >= 14)
							{
								// Example: d = "1234567894321shost" gives the meeting ID from
								// characters 0–8, the PIN "4321" from 9–12, the flag "s" at 13 and
								// "host" from 14 on.
								var d = txt.Substring(stopReceiving.Length).Trim();

								string meetingId = d.Substring(0, 9);
								// The pattern appends a dash after every three characters, so
								// "123456789" becomes "123-456-789-", and the next line removes
								// the trailing dash.
								meetingId = System.Text.RegularExpressions.Regex.Replace(meetingId, ".{3}", "$0-");
                                meetingId = meetingId.Substring(0, meetingId.Length - 1);

								string pin = d.Substring(9, 4);

								// Only a lowercase "s" selects https; any other flag character
								// gives http.
								var tokenServer = d.Substring(13, 1) == "s" ? "https://" : "http://";
								var url = tokenServer + d.Substring(14);
								// Invoke blocks the output thread until the UI thread has built
								// the connection and queued the join message.
								Application.Current.Dispatcher.Invoke(() =>
								{
									ServerConnection connection = new ServerConnection()
									{
										ServerUrl = url,
										MeetingId = meetingId,
										PIN = pin
									};
									Messenger.Default.NotifyAsync("JoinToMeeting", connection, true).Forget();
								});
                                // Stopping after the first invitation kills the tool, so later
                                // lines are neither parsed nor used to join a second meeting.
                                stop = true;
							}
							else if (txt.ToLower().StartsWith("error"))
							{
								Messenger.Default.NotifyAsync("AppShowUsonicMessage", $"Ultrasonic {txt}").Forget();

								var logger = ServiceLocator.Default.Resolve<ILogger>();
								if (logger != null) logger.Error(new Exception($"Ultrasonic Error (RECEIVING MODE): {txt}"));
                                stop = true;
							}

                            if (stop && process != null)
                            {
                                process.OutputDataReceived -= readOutput;
                                Utils.Utils.KillProcess(ref process);
                            }
						};

                        EventHandler exitFunc = OnUltrasonicProcessExited;

				        // Cancelling detaches exitFunc before killing the tool, so a cancelled
				        // listen does not report through OnUltrasonicProcessExited.
				        cancellationToken.Register(() =>
				        {
                            if (process != null)
                            {
                                process.Exited -= exitFunc;
					            Utils.Utils.KillProcess(ref process);
                            }
				        });

				        process.OutputDataReceived += readOutput;
                        process.Exited += exitFunc;
						// This is set before Start so the Exited event can fire for this run.
						process.EnableRaisingEvents = true;

						process.Start();
						process.PriorityClass = ProcessPriorityClass.BelowNormal;

						process.BeginOutputReadLine();
                        // WaitForExit returns when the tool exits by itself or after the
                        // invitation, error or cancellation handlers kill it.
                        process.WaitForExit();
					}
					catch (Exception ex)
					{
						ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
					}
					finally
					{
						// Disposal happens here whether the listen ended normally or by exception,
						// and the variable is cleared so captured handlers see null.
						if (process != null)
						{
							process.Dispose();
							process = null;
						}
					}
				});
			}
			catch (Exception ex)
			{
				ServiceLocator.Default.Resolve<ILogger>().Error(ex);
			}
		}
    }
}
