using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DravoVo.Utils
{
    /// <summary>
    /// A settings module that runs one long job, Start, on a thread of its own. After its settings
    /// load it starts by itself when AutoStart is set and it is available; the job reports through
    /// moduleStarted when it is up, and runs until its token is cancelled or it ends by itself.
    /// Its property changes are broadcast as "AppModulePropertyChanged" (module, name, value).
    /// IsRunning and IsStarted change on the module's threads, and windows listen to them: their
    /// changes are raised in the module's context (the window's thread), as ClientMeetingManager
    /// raises IsConnected, but posted, so that the module's thread never waits on that thread.
    /// </summary>
    public abstract class StartableModuleBase : JsonSetting
    {
        protected CancellationTokenSource processCancellationToken;
        protected bool isDisposed;
        protected ApartmentState threadApartmentState = ApartmentState.STA;
        protected ThreadPriority threadPriority = ThreadPriority.Normal;
        protected PowerModes powerMode = PowerModes.Resume;
        protected bool startOnResume;
        private Task runTask = Task.CompletedTask;
        private Task<bool> startupTask = Task.FromResult(false);
        private bool autoStart;
        private bool isRunning;
        private bool isStarted;

        protected StartableModuleBase() : base(true)
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        /// <summary>
        /// Whether the module can run on this device and licence; a module that needs nothing is.
        /// </summary>
        [JsonIgnore]
        public virtual bool IsAvailable => true;

        public virtual bool AutoStart
        {
            get => autoStart;
            set
            {
                if (autoStart == value) return;
                autoStart = value;
                OnPropertyChanged(nameof(AutoStart));
            }
        }

        /// <summary>
        /// The module is switched on: it starts by itself and comes back after it is stopped for
        /// another module or for a suspend.
        /// </summary>
        [JsonIgnore]
        public bool IsActive => AutoStart && IsAvailable;

        /// <summary>
        /// True from StartAsync until the job returns.
        /// </summary>
        [JsonIgnore]
        public bool IsRunning
        {
            get => isRunning;
            private set
            {
                if (isRunning == value) return;
                isRunning = value;
                RunInContextAsync(() => OnPropertyChanged(nameof(IsRunning))).Forget(true);
            }
        }

        /// <summary>
        /// True once the running job has set moduleStarted.
        /// </summary>
        [JsonIgnore]
        public bool IsStarted
        {
            get => isStarted;
            private set
            {
                if (isStarted == value) return;
                isStarted = value;
                RunInContextAsync(() => OnPropertyChanged(nameof(IsStarted))).Forget(true);
            }
        }

        protected abstract void Start(CancellationToken token, Observable<bool> moduleStarted);

        /// <summary>
        /// Stops a running job, then starts the job again; completes with true when the job has
        /// set moduleStarted, false when it ended first or the module isn't available.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            await StopAsync().ConfigureAwait(false);

            if (isDisposed || !IsAvailable)
                return false;

            var cts = processCancellationToken = new CancellationTokenSource();
            var started = new TaskCompletionSource<bool>();
            var moduleStarted = new Observable<bool>();
            moduleStarted.Register(value =>
            {
                IsStarted = value;
                if (value)
                    started.TrySetResult(true);
            });

            var ended = new TaskCompletionSource<bool>();
            IsRunning = true;
            var thread = new Thread(() =>
            {
                try
                {
                    Start(cts.Token, moduleStarted);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
                finally
                {
                    started.TrySetResult(false);
                    if (processCancellationToken == cts)
                    {
                        IsStarted = false;
                        IsRunning = false;
                    }
                    ended.TrySetResult(true);
                }
            });
            thread.IsBackground = true;
            thread.Name = GetType().Name;
            thread.SetApartmentState(threadApartmentState);
            thread.Priority = threadPriority;
            runTask = ended.Task;
            startupTask = started.Task;
            thread.Start();

            return await startupTask.ConfigureAwait(false);
        }

        public async Task<bool> StartAsync(TimeSpan delay)
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay).ConfigureAwait(false);
            return await StartAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// StartAsync for a caller that may have given up already: a cancelled token starts nothing.
        /// </summary>
        public Task<bool> StartAndWait(CancellationToken token) => token.IsCancellationRequested ? Task.FromResult(false) : StartAsync();

        /// <summary>
        /// Cancels the running job and completes when it has returned.
        /// </summary>
        public async Task StopAsync()
        {
            var running = runTask;
            Stop();
            await running.ConfigureAwait(false);
        }

        /// <summary>
        /// A setting that the running job read at its start has changed: a running module starts
        /// again so that it takes effect.
        /// </summary>
        protected void SetRestartRequiredIfStarted()
        {
            if (isInitialized && IsRunning)
                StartAsync().Forget(true);
        }

        protected virtual void Stop()
        {
            processCancellationToken?.TryCancel();
        }

        /// <summary>
        /// Completes when the start that the settings load began (or the last StartAsync) is up or
        /// has ended.
        /// </summary>
        public Task WaitStartup() => startupTask;

        protected override Task OnInitialized(bool populated)
        {
            if (AutoStart && IsAvailable)
                startupTask = StartAsync();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the power mode; a start put off while the system was suspended runs on resume.
        /// </summary>
        protected virtual void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            powerMode = e.Mode;
            if (e.Mode == PowerModes.Resume && startOnResume)
            {
                startOnResume = false;
                StartAsync().Forget(true);
            }
        }

        public override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            var property = GetType().GetProperty(propertyName);
            Messenger.Default.Notify("AppModulePropertyChanged", this, propertyName, property?.GetValue(this));
        }

        /// <summary>
        /// Writes a module's message to the program's log. An empty message (which a module uses
        /// to clear what it showed under the same id) writes nothing.
        /// </summary>
        public Task AddLogDataAsync(string message, LogType type = LogType.None, Guid? id = null)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(message))
                    return;

                var logger = ServiceLocator.Default.Resolve<ILogger>();
                if (type == LogType.Error)
                    logger?.Warn(message);
                else
                    logger?.Info(message);
            });
        }
    }
}
