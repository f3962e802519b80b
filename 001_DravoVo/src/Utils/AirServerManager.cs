/*
 * Runs the AirServer executable as a startable module that keeps the process alive for as long as
 * the module runs. A lazily created shared instance registers messenger actions in its
 * constructor: voice commands start or stop the module, and app version or PC description changes
 * start, stop or restart it. Start reuses a running AirServer process or launches the bundled
 * executable, marks the module started, then blocks until the process exits or the token is
 * cancelled. Either way its finally block clears the startup log entry and kills the first running
 * process named AirServer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DravoVo.License;

namespace DravoVo.Utils
{
    public class AirServerManager : StartableModuleBase
    {
        static readonly ResetLazy<AirServerManager> defaultInstance = new ResetLazy<AirServerManager>(() => new AirServerManager(), LazyThreadSafetyMode.PublicationOnly, null);
        public static AirServerManager Default => defaultInstance.Value;

        /// <summary>
        /// Create a new instance of <see cref="AirServerManager"/> and replace the default instance.
        /// </summary>
        public static void Revitalize()
        {
            // Nothing is reset before the first access, since there is no instance yet to replace.
            if (defaultInstance.IsValueCreated)
            {
                defaultInstance.Reset();
            }
        }

        public static bool IsDefaultCreated()
        {
            return defaultInstance.IsValueCreated;
        }

        public AirServerManager()
        {
            AutoStart = true;
            // Every constructed instance registers these actions, and the finalizer below
            // unregisters them.
            ActivateVoiceCommands();
            ActivateApplicationCommands();
        }

        /// <summary>
        /// デストラクタです。
        /// </summary>
        ~AirServerManager()
        {
            Messenger.Default.UnregisterAction(this);
        }

        [Newtonsoft.Json.JsonIgnore]
        public override bool IsAvailable
        {
            get
            {
                // This compares enum values, so any version type ordered below ROOM makes the
                // module unavailable whether or not AirServer is installed.
                if (LicenseTerms.Default.VersionType >= VersionType.ROOM)
                {
                     return AirServerUtils.GetIsInstalled();
                }

                return false;
            }
        }

        private void ActivateApplicationCommands()
        {
            Messenger.Default.RegisterAction(this, "AppVersionChanged", new Action<VersionType>((VersionType versionType) =>
            {
                // Stop if the module is no longer licensed or installed. Start only if it has
                // become available, is not running and AutoStart is set. In every case, notify
                // listeners so they re-read IsAvailable.
                if (!IsAvailable)
                {
                    this.StopAsync().Forget(true);
                }
                else if (!IsRunning && AutoStart)
                {
                    this.StartAsync().Forget(true);
                }

                OnPropertyChanged(nameof(IsAvailable));
            }));

            Messenger.Default.RegisterAction(this, "AppPcDescriptionChanged", new Action(() =>
            {
                RunInContext(() =>
                {
                    // Only a running module is started again, so a stopped module stays stopped
                    // when the description changes.
                    if (IsRunning)
                    {
                        this.StartAsync().Forget(true);
                    }
                });
            }));
        }

        private void ActivateVoiceCommands()
        {
            Messenger.Default.RegisterAction(this, "AirServerStop", new Action(() =>
            {
                RunInContext(() =>
                {
                    this.StopAsync().Forget(true);
                });
            }));

            Messenger.Default.RegisterAction(this, "AirServerStart", new Action(() =>
            {
                RunInContext(() =>
                {
                    this.StartAsync().Forget(true);
                });
            }));
        }

        /// <summary>
        /// AirServerを起動して<see cref="Process"/>を取得します。
        /// </summary>
        protected override void Start(CancellationToken token, Observable<bool> moduleStarted)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // This id tags the "starting" log entry so that it can later be overwritten with an
            // empty entry under the same id, both on success and in the finally block.
            var initGuid = Guid.NewGuid();

            try
            {
                //スタート
                this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerStartInit"), LogType.None);
                this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerStarting"), LogType.Alert, initGuid);

                //起動処理が終わったら
                moduleStarted.Register(val =>
                {
                    if (val)
                    {
                        this.AddLogDataAsync("", LogType.None, initGuid);
                        this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerAirServerActivated"), LogType.Info);
                    }
                });

                // One event is shared by two wake-up sources: the process exiting and the token
                // being cancelled.
                var processAre = new AutoResetEvent(false);

                var airServerProcess = this.GetOrStartAirServer();

                // Without this, Exited is never raised, and the wait below could end only through
                // cancellation.
                airServerProcess.EnableRaisingEvents = true;

                airServerProcess.Exited += (s, e) =>
                {
                    processAre.Set();
                };

                // This is set only after the Exited handler is attached, and it fires the callback
                // above that logs activation.
                moduleStarted.Value = true;

                // If the token is already cancelled, Register runs the callback at once, so
                // WaitOne returns immediately instead of blocking.
                token.Register(() =>
                {
                    processAre.Set();
                });

                processAre.WaitOne();

                // Waking without cancellation means the process ended on its own, which is logged
                // as an error.
                if (!token.IsCancellationRequested)
                {
                    this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerAirServerExited"), LogType.Error);
                }
            }
            finally
            {
                this.AddLogDataAsync("", LogType.None, initGuid);

                // This also runs after cancellation or an exception, and it kills a reused process
                // as well as one started here.
                this.KillAirServer();
            }
        }

        public Process GetOrStartAirServer()
        {
            // An AirServer that is already running is adopted rather than launched again, so Start
            // will later kill it too.
            var airServerProcess = this.GetAirServerProcess();
            if (airServerProcess != null)
            {
                return airServerProcess;
            }
            var airServerPath = FileUtils.GetAbsolutePath("{AppFolder}/air_server/AirServer.exe");
            if (!File.Exists(airServerPath))
            {
                throw new Exception(LanguageDictionary.Default.GetValue("LoggerAirServerNotFound"));
            }
            Process process;
            try
            {
                process = new Process
                {
                    StartInfo =
                    {
                        FileName = airServerPath
                    }
                };
                process.Start();
            }
            catch (Exception)
            {
                // The original exception is dropped, and only the localized message is raised.
                throw new Exception(LanguageDictionary.Default.GetValue("LoggerAirServerFailed"));
            }
            return process;
        }

        public Process GetAirServerProcess()
        {
            // Processes are matched by name without the extension. This returns null when none is
            // running and the first match when there are several.
            return Process.GetProcessesByName("AirServer").FirstOrDefault();
        }

        public void KillAirServer()
        {
            try
            {
                var airServerProcess = this.GetAirServerProcess();
                if (airServerProcess != null)
                {
                    airServerProcess.Kill();
                    airServerProcess.WaitForExit();
                }
            }
            catch
            {
            }
        }
    }
}
