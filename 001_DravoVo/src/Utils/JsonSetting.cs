/*
 * Persists a settings object as indented JSON, passed through EncryptionHelper.Encrypt, into one
 * file, and loads that file back into the same instance. InitializeAsync reads the file once and
 * detaches AutoSave while it populates, so loading causes no writes. With autoSave on, each change
 * to a serialized property starts SaveToFileAsync, and each new save cancels the one still
 * pending. Loads and saves share readWriteLock, and the captured synchronization context lets
 * callers run work on the thread that owns it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace DravoVo.Utils
{
    public abstract class JsonSetting : ObservableObject
    {
        /// <summary>
        /// Decides whether AutoSave is attached in the constructor and attached again at the end of
        /// InitializeAsync.
        /// </summary>
        protected bool autoSave;
        /// <summary>
        /// Absolute path set by InitializeAsync; while it is null or empty, SaveToFileAsync returns
        /// false without writing.
        /// </summary>
        protected string sharedFile;
        [JsonProperty]
        public Guid SettingVersion { get; }
        readonly SingleSemaphore readWriteLock;
        protected bool isInitialized;
        /// <summary>
        /// Belongs to the latest save; starting a new save cancels it so that only the newest write
        /// goes ahead.
        /// </summary>
        CancellationTokenSource cancelSave;

        public JsonSetting(bool _autoSave = true)
        {
            readWriteLock = new SingleSemaphore();
            SettingVersion = new Guid("3cc27d6c-8145-4b6b-8353-38fe77bf144c");

            // Later RunInContext calls target the context of the thread that builds the setting;
            // if there is none, the dispatcher context is made and installed on this thread.
            context = SynchronizationContext.Current;

            if (context == null)
            {
                context = ApplicationContext();
                SynchronizationContext.SetSynchronizationContext(context);
            }

            autoSave = _autoSave;

            if (autoSave)
                PropertyChanged += AutoSave;
        }

        protected readonly SynchronizationContext context;

        /// <summary>
        /// The WPF application's dispatcher context, read apart from the constructor so that a
        /// setting made where a context is already set (a test host) needs no WPF.
        /// </summary>
        private static SynchronizationContext ApplicationContext() => new DispatcherSynchronizationContext(System.Windows.Application.Current.Dispatcher);

        /// <summary>
        /// Posts without blocking; the task ends true once the action has run, or false if the
        /// token is cancelled first. TrySetResult allows both the Register callback and
        /// ContextAction to finish it.
        /// </summary>
        public Task RunInContextAsync(Action action, CancellationToken token = default)
        {
            var tcs = new TaskCompletionSource<bool>();

            token.Register(() => tcs.TrySetResult(false));

            void ContextAction(object d)
            {
                if (!token.IsCancellationRequested)
                    action();

                tcs.TrySetResult(true);
            }

            var syncContext = context;

            if (syncContext != null)
                syncContext.Post(ContextAction, null);

            return tcs.Task;
        }

        /// <summary>
        /// Send blocks the caller until the action has run on the context.
        /// </summary>
        public void RunInContext(Action action)
        {
            void ContextAction(object d) => action();

            var syncContext = context;

            if (syncContext != null)
                syncContext.Send(ContextAction, null);
        }

        /// <summary>
        /// Runs the action at once when already on the context, rather than sending to it.
        /// </summary>
        public void RunInContext(Action<JsonSetting> action)
        {
            if (SynchronizationContext.Current != context)
                context?.Send(d => action((JsonSetting)d), this);
            else
                action(this);
        }

        protected void AutoSave(object s, PropertyChangedEventArgs e)
        {
            // A change event with a null or unknown property name gets no matching property here,
            // so it saves nothing.
            var prop = e.PropertyName is null ? null : GetType().GetProperty(e.PropertyName);

            if (prop is null || Attribute.IsDefined(prop, typeof(JsonIgnoreAttribute)))
                return;

            SaveToFileAsync().Forget(true);
        }

        public async Task<bool> SaveToFileAsync(TimeSpan? delay = null)
        {
            var loc_this = this;

            if (string.IsNullOrEmpty(loc_this.sharedFile))
                return false;

            cancelSave?.Cancel();
            cancelSave = new CancellationTokenSource();
            var token = cancelSave.Token;

            bool data = false;

            try
            {
                // The 5 ms default works as a debounce: three property sets within 5 ms cancel the
                // first two delays, and their exceptions are not logged, so one write follows.
                if (!delay.HasValue)
                    delay = TimeSpan.FromMilliseconds(5);

                if (delay.Value.TotalMilliseconds > 0)
                    await Task.Delay(delay.Value, token);

                await readWriteLock.WaitAsync(token);

                var directory = Path.GetDirectoryName(loc_this.sharedFile);

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                data = await Task.Run(() =>
                {
                    // The token is checked again here because a newer save can cancel this one
                    // after the lock is taken.
                    if (token.IsCancellationRequested)
                        return false;

                    var serialized = JsonConvert.SerializeObject(loc_this, Formatting.Indented);

                    // FileMode.Create truncates any existing content before the write.
                    using (var fs = (FileStream)File.Open(loc_this.sharedFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(fs))
                    {
                        // Asynchronous method will result in data corruption
                        if (!token.IsCancellationRequested)
                            writer.Write(EncryptionHelper.Encrypt(serialized));
                        else
                            return false;
                    }

                    FileUtils.TryUpdateFilesAuthorizations(loc_this.sharedFile);

                    return true;

                });
            }
            catch (Exception ex)
            {
                // Superseded saves throw cancellation exceptions, so only failures of a save that
                // was not cancelled are logged.
                if (!token.IsCancellationRequested)
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);

                data = false;
            }
            finally
            {
                loc_this.readWriteLock.TryRelease();
            }

            // AppSettingsSaved is sent only after a completed write.
            if (data)
                Messenger.Default.Notify("AppSettingsSaved", this);

            return data;
        }

        public async Task InitializeAsync(string sharedFilePath)
        {
            // isInitialized is set in finally, so a failed load is not tried again.
            if (isInitialized)
                return;

            if (string.IsNullOrEmpty(sharedFilePath))
                return;

            var populated = false;

            try
            {
                string readFile;

                await readWriteLock.WaitAsync();

                // Temp. Disable auto save
                PropertyChanged -= AutoSave;

                var encrypted = true;

                sharedFile = readFile = FileUtils.GetAbsolutePath(sharedFilePath);

                // If the main file is missing, a ".json" file is read as plain text. sharedFile
                // keeps the original path, so needsSave writes the data there encrypted.
                if (!File.Exists(readFile))
                {
                    readFile = readFile.LeftToLast(".", false, StringComparison.OrdinalIgnoreCase) + ".json";
                    encrypted = false;
                }

                if (File.Exists(readFile))
                {
                    var serialize = await Task.Run(() =>
                    {
                        FileStream file;

                        using (file = (FileStream)File.Open(readFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var reader = new StreamReader(file))
                            return reader.ReadToEnd();
                    });

                    if (!string.IsNullOrWhiteSpace(serialize))
                    {
                        var needsSave = !encrypted;

                        if (encrypted)
                            serialize = EncryptionHelper.Decrypt(serialize);

                        // The file counts as current only if the text contains the version GUID;
                        // otherwise UpgradeSettings rewrites it and it is saved again.
                        if (!serialize.Contains(SettingVersion.ToString()))
                        {
                            serialize = UpgradeSettings(serialize);
                            needsSave = true;
                        }

                        JsonConvert.PopulateObject(serialize, this);

                        populated = true;

                        // This save is not awaited. After its delay it waits on readWriteLock,
                        // which this method holds until finally releases it.
                        if (needsSave)
                            SaveToFileAsync().Forget(true);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                isInitialized = true;

                // OnInitialized runs before AutoSave is attached again, so property changes made
                // in overrides trigger no save.
                await OnInitialized(populated);

                // Re-enable auto save
                if (autoSave)
                {
                    // Removing before adding keeps exactly one handler, even if the earlier
                    // removal never ran because WaitAsync threw.
                    PropertyChanged -= AutoSave;
                    PropertyChanged += AutoSave;
                }

                readWriteLock.TryRelease();
            }
        }

        protected virtual Task OnInitialized(bool populated) => Task.CompletedTask;

        /// <summary>
        /// The default returns the data unchanged, so an unmatched version only forces a fresh
        /// save.
        /// </summary>
        protected virtual string UpgradeSettings(string data) => data;
    }
}
