using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    /// <summary>
    /// Meeting Type
    /// </summary>
    public enum MeetingType : ushort
    {
        Local  = 0,
        Shared = 1,
        Remote = 2,
        Server = 3
    }

    /// <summary>
    /// Meeting Class used for Local Meetings (based on Files on the filesystem) or Shared ones (stored on the DataServer)
    /// </summary>
    public class Meeting : ObservableObject, IDisposable
    {
        #region Events

        /// <summary>
        /// Occurs when the meeting is about to be disposed, prior to anything else
        /// </summary>
        public event CancelEventHandler Disposing;

        /// <summary>
        /// Occurs when the meeting has been disposed
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// Occurs when the CanModerate flag has changed
        /// </summary>
        public event EventHandler CanModerateChanged;

        /// <summary>
        /// Occurs when the CanWrite flag has changed
        /// </summary>
        public event EventHandler CanWriteChanged;

        /// <summary>
        /// Occurs when a shared connection has been assigned or removed
        /// </summary>
        public event EventHandler SharedConnectionChanged;

        /// <summary>
        /// Occurs when the IsSynchronized flag has changed
        /// </summary>
        public event EventHandler IsSynchronizedChanged;

        #endregion

        #region Variables

        /// <summary>
        /// Flag to check if the meeting has been disposed
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Flag to force a recap after the meeting
        /// </summary>
        private bool? _CreateRecap;
        
        /// <summary>
        /// Screenshots Folder
        /// </summary>
        private string _ScreenshotsFolder;

        /// <summary>
        /// Documents Folder
        /// </summary>
        private string _DocumentsFolder;

        /// <summary>
        /// Pages Folder
        /// </summary>
        private string _PagesFolder;

        /// <summary>
        /// Shared Folder
        /// </summary>
        private string _SharedFolder;

        /// <summary>
        /// Magocast Server Url
        /// </summary>
        private string _MagocastServerUrl;

        /// <summary>
        /// Flag to check if Magocast is available
        /// </summary>
        private bool _IsMagocastAvailable;

        /// <summary>
        /// Shared Meeting Connection
        /// </summary>
        private ServerConnection _SharedConnection;

        private bool _CanWrite;
        private bool _CanModerate;
        private MeetingType _Type;
        
        private ObservableCollection<MeetingParticipant> _Participants;
        private string _SharedLink;

        private Func<IProgress<string>, CancellationToken, Task<bool>> SyncFunction;
        private CancellationTokenSource liveCTS;
        private SynchronizationContext context;

        #endregion

        #region Initializations

        /// <summary>
        /// Create a new Meeting
        /// </summary>
        /// <param name="key">Meeting Key (folder path for local meeting, meeting id for shared meeting)</param>
        /// <param name="meetingType">Meeting Type</param>
        public Meeting(string key, MeetingType meetingType = MeetingType.Local)
        {
            _Participants = new ObservableCollection<MeetingParticipant>();
            liveCTS = new CancellationTokenSource();
            // The context is captured on the constructing thread so sync progress labels can be
            // posted back to it. If the meeting is built off a thread with a context, it is null
            // and progress labels are dropped.
            context = SynchronizationContext.Current;
            // Only local meetings start writable; shared and remote meetings stay read-only until
            // SetCanWrite is called.
            if (meetingType == MeetingType.Local)
                CanWrite = true;
            Type = meetingType;
            Initialize(key);
        }

        /// <summary>
        /// Initialize the Meeting
        /// </summary>
        /// <param name="key">Meeting Key (folder path for local meeting, meeting id for shared meeting)</param>
        private void Initialize(string key)
        {
            // The key is cleaned before use because a shared meeting id or a local path may hold
            // characters that are invalid in a folder name.
            var dialogKey = FileUtils.CleanFileName(key, "_", false);
            // Every meeting with the same cleaned key maps to the same temp folder under the app
            // name, so a second instance with that key reuses, and on dispose deletes, the first
            // one's data.
            var root = Path.Combine(Path.GetTempPath(), App.Current.OwnerCustomizations.AppName, dialogKey);
            // Documents and Screenshots sit inside SharedFolder while Pages sits beside it under
            // the root. Dispose deletes the parent of SharedFolder, which removes all four.
            SharedFolder = Path.Combine(root, "Root");
            DocumentsFolder = Path.Combine(SharedFolder, "Documents");
            ScreenshotsFolder = Path.Combine(SharedFolder, "Screenshots");
            PagesFolder = Path.Combine(root, "Pages");

            // Folder creation failures are swallowed, so the paths are always assigned but the
            // folders may not exist. Callers writing into them must handle a missing directory.
            try
            {
                if (!Directory.Exists(SharedFolder))
                    Directory.CreateDirectory(SharedFolder);
                if (!Directory.Exists(DocumentsFolder))
                    Directory.CreateDirectory(DocumentsFolder);
                if (!Directory.Exists(ScreenshotsFolder))
                    Directory.CreateDirectory(ScreenshotsFolder);
                if (!Directory.Exists(PagesFolder))
                    Directory.CreateDirectory(PagesFolder);
            }
            catch { }

            // The folder setters raise no notification themselves, so the four names are announced
            // here once all paths are set.
            OnPropertyChanged("SharedFolder");
            OnPropertyChanged("DocumentsFolder");
            OnPropertyChanged("ScreenshotsFolder");
            OnPropertyChanged("PagesFolder");
        }

        /// <summary>
        /// Dispose the meeting
        /// </summary>
        public virtual void Dispose()
        {
            if (isDisposed)
                return;

            // A Disposing handler can veto disposal. In that case nothing is torn down and
            // isDisposed stays false, so a later Dispose call runs the whole sequence again.
            var args = new CancelEventArgs();
            Disposing?.Invoke(this, args);
            if (args.Cancel)
                return;

            // The flag is set before teardown so that a handler re-entering Dispose from the
            // notifications below returns at once.
            isDisposed = true;

            // Cancelling before disposing the source lets work holding its token observe the
            // cancellation first.
            if (liveCTS != null)
                Extensions.TryCancel(liveCTS);
            liveCTS?.Dispose();

            // Any running sync process is cancelled, not just hidden, because the meeting it
            // writes into is going away.
            ClearCurrentProcess(true);

            Messenger.Default.Notify("AppMeetingDisposed", this);

            // Disposed is raised before the folder delete starts, and the delete runs
            // fire-and-forget. Handlers may therefore still find the temp files present, and an
            // exception from the delete does not reach the caller of Dispose.
            Disposed?.Invoke(this, EventArgs.Empty);

            // Remove the temporary meeting folder
            ControlExtensions.Forget(FileUtils.TryDeleteAsync(Path.GetDirectoryName(SharedFolder), 3000, false, default(CancellationToken)), true);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Forces a recap to be sent after the meeting
        /// </summary>
        public bool? CreateRecap
        {
            get { return _CreateRecap; }
            set { _CreateRecap = value; }
        }

        /// <summary>
        /// The name of the user who holds the meeting on this device.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Whether documents are shared with the meeting server; off once the server refuses a file.
        /// </summary>
        public bool IsFileSharingEnabled { get; set; } = true;

        /// <summary>
        /// Screenshots folder path
        /// </summary>
        public string ScreenshotsFolder
        {
            get { return _ScreenshotsFolder; }
            private set { _ScreenshotsFolder = value; }
        }

        /// <summary>
        /// Documents folder path
        /// </summary>
        public string DocumentsFolder
        {
            get { return _DocumentsFolder; }
            private set { if (_DocumentsFolder != value) _DocumentsFolder = value; }
        }

        /// <summary>
        /// Pages folder path
        /// </summary>
        public string PagesFolder
        {
            get { return _PagesFolder; }
            private set { if (_PagesFolder != value) _PagesFolder = value; }
        }

        /// <summary>
        /// Shared folder path
        /// </summary>
        public string SharedFolder
        {
            get { return _SharedFolder; }
            private set { _SharedFolder = value; }
        }

        /// <summary>
        /// URl of the Magocast Server for the current meeting
        /// </summary>
        public string MagocastServerUrl
        {
            get { return _MagocastServerUrl; }
            private set { if (_MagocastServerUrl != value) _MagocastServerUrl = value; }
        }

        /// <summary>
        /// Flag for Magocast Availability of the current meeting
        /// </summary>
        public bool IsMagocastAvailable
        {
            get { return _IsMagocastAvailable; }
            private set { if (_IsMagocastAvailable != value) _IsMagocastAvailable = value; }
        }

        /// <summary>
        /// Shared Meeting Connection
        /// </summary>
        public ServerConnection SharedConnection
        {
            get { return _SharedConnection; }
            private set { _SharedConnection = value; }
        }

        /// <summary>
        /// Local Meeting Flag
        /// </summary>
        public bool IsLocal
        {
            get { return Type == MeetingType.Local; }
        }
        #endregion
        #region Static

        /// <summary>
        /// Resolve Variables in Name for sole purpose of replacing keys with values
        /// </summary>
        public static string ResolveKeyVariables(string name)
        {
            // Name can be null at this point, since it is used to resolve name or key
            if (string.IsNullOrWhiteSpace(name))
                return name;

            // User Name
            if (name.IndexOf("{UserName}") > -1)
                name = name.Replace("{UserName}", Environment.UserName);

            // Date
            if (name.IndexOf("{Date}") > -1)
                name = name.Replace("{Date}", FileUtils.CleanFileName(DateTime.Now.ToString("d"), ".", false));

            // Random
            if (name.IndexOf("{Rnd}") > -1)
                name = name.Replace("{Rnd}", StringExtensions.GeneratePassword(6, false));

            // Return
            return FileUtils.CleanFileName(name, "_", false);
        }

        /// <summary>
        /// CanWrite flag used to check if the local user can write data in the current meeting
        /// </summary>
        public bool CanWrite
        {
            get { return _CanWrite; }
            private set { _CanWrite = value; }
        }

        /// <summary>
        /// CanModerate flag used to check if the local user can moderate the current meeting
        /// </summary>
        public bool CanModerate
        {
            get { return _CanModerate; }
            private set { _CanModerate = value; }
        }

        /// <summary>
        /// Get the Meeting Type
        /// </summary>
        public MeetingType Type
        {
            get { return _Type; }
            private set { _Type = value; }
        }

        /// <summary>
        /// Meeting Participants
        /// </summary>
        public ObservableCollection<MeetingParticipant> Participants
        {
            get { return _Participants; }
        }

        /// <summary>
        /// Magogast URL
        /// </summary>
        public string SharedLink
        {
            get { return _SharedLink; }
            private set { _SharedLink = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the CanModerate flag
        /// </summary>
        /// <param name="value">Value to set</param>
        public void SetCanModerate(bool value)
        {
            if (CanModerate == value)
                return;

            CanModerate = value;
            OnPropertyChanged("CanModerate");

            // Let's raise our event notification
            CanModerateChanged?.Invoke(this, EventArgs.Empty);

            // Availability depends on CanModerate, so it must be recomputed after every change to
            // that flag.
            SetIsMagocastAvailable();
        }

        /// <summary>
        /// Sets the CanWrite flag
        /// </summary>
        /// <param name="value">Value to set</param>
        public void SetCanWrite(bool value)
        {
            if (CanWrite == value)
                return;

            CanWrite = value;
            OnPropertyChanged("CanWrite");

            // Let's raise our event notification
            CanWriteChanged?.Invoke(this, EventArgs.Empty);

            // And update the magocast availability
            SetIsMagocastAvailable();
        }

        /// <summary>
        /// Sets the shared connection
        /// </summary>
        /// <param name="value">Value to set</param>
        public void SetSharedConnection(ServerConnection value)
        {
            // Reference equality is used, so assigning the same connection object raises no
            // notification.
            if (SharedConnection == value)
                return;

            SharedConnection = value;
            OnPropertyChanged("SharedConnection");

            // Let's raise our event notification
            SharedConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the shared link
        /// </summary>
        /// <param name="value">Value to set</param>
        public void SetSharedLink(string value)
        {
            if (SharedLink == value)
                return;

            SharedLink = value;
            OnPropertyChanged("SharedLink");
        }

        /// <summary>
        /// Sets the sync function
        /// </summary>
        /// <param name="syncFunction">Sync function to be called</param>
        public void SetSyncFunction(Func<IProgress<string>, CancellationToken, Task<bool>> syncFunction)
        {
            // The function is stored without notification and read only when TrySynchronizeAsync
            // runs, so a change takes effect on the next sync.
            SyncFunction = syncFunction;
        }

        /// <summary>
        /// Sets the Magocast Server Url
        /// </summary>
        public void SetMagocastServerUrl(string value)
        {
            if (MagocastServerUrl == value)
                return;

            MagocastServerUrl = value;
            OnPropertyChanged("MagocastServerUrl");
            // The url is one input of the availability rule, so availability is recomputed after
            // it changes.
            SetIsMagocastAvailable();
        }

        /// <summary>
        /// Sets the Magocast availability flag
        /// </summary>
        private void SetIsMagocastAvailable()
        {
            // Magocast is available only when a server url is set and the user can either write or
            // moderate. For example, a url with CanWrite false and CanModerate false gives false.
            var value = !string.IsNullOrEmpty(MagocastServerUrl) && (CanWrite || CanModerate);
            if (IsMagocastAvailable == value)
                return;

            IsMagocastAvailable = value;

            OnPropertyChanged("IsMagocastAvailable");
            Messenger.Default.Notify("AppIsMagocastAvailableChanged");
        }
        #endregion
        #region IsSynchronized

        private bool _IsSynchronized = false;
        /// <summary>
        /// Gets or sets a boolean indicating whether the meeting content is synchronized
        /// </summary>
        public bool IsSynchronized
        {
            get => _IsSynchronized;
            private set
            {
                if (_IsSynchronized != value)
                {
                    _IsSynchronized = value;
                    OnPropertyChanged(nameof(IsSynchronized));
                    IsSynchronizedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Tries to synchronize the meeting
        /// </summary>
        /// <returns>
        /// A <see cref="bool"/> indicated whether the synchronization was a success.
        /// </returns>
        public async Task<bool> TrySynchronizeAsync()
        {
            var result = false;
            try
            {
                //clear the current process and continue with syncronization
                ClearCurrentProcess(true);
                // The flag drops to false before the new attempt, so it reads false while syncing
                // and stays false on failure or when no sync function is set.
                IsSynchronized = false;
                if (SyncFunction != null)
                {
                    var processing = new Processing("Sync");
                    this.Processing = processing;
                    processing.SetProgress(0);
                    processing.SetLabel("Starting...");

                    void ReportProgress(string value)
                    {
                        void Report(object d) => processing.SetLabel(value);
                        // Progress<T> already posts to the context it was created on. This second
                        // Post makes the label update depend on the constructor's context, not the
                        // caller's.
                        context?.Post(Report, null);
                    }
                    var progress = new Progress<string>(ReportProgress);

                    //Wrap Logic
                    result = await SyncFunction(progress, processing.Token);
                    IsSynchronized = result;
                }
            }
            catch { }
            finally
            {
                //sync is done, clear the current process.
                ClearCurrentProcess(!result);
            }

            return result;
        }
        #endregion
        #region Processing

        private Processing _processing;
        /// <summary>
        /// Gets or sets the processing indicating what is happening in the host view model at any given time
        /// </summary>
        public Processing Processing
        {
            get => _processing;
            private set
            {
                if (_processing != value)
                {
                    _processing = value;
                    OnPropertyChanged(nameof(Processing));
                    // The notification is awaited by no one, so listeners may run after this
                    // setter and even after a newer process has replaced this one.
                    ControlExtensions.Forget(Messenger.Default.NotifyAsync("AppMeetingProcessChanged", _processing), true);
                }
            }
        }

        /// <summary>
        /// Clears the currently executing process
        /// </summary>
        /// <param name="cancel">Whether to fuly cancel the process or just remove the indicator</param>
        public void ClearCurrentProcess(bool cancel = true)
        {
            // Dispose cancels the process's work, while DisposeWithoutCancel only detaches it so
            // work still in flight can finish.
            if (cancel)
                Processing?.Dispose();
            else
                Processing?.DisposeWithoutCancel();
            // Setting null notifies listeners only if a process was present, because the setter
            // skips equal values.
            Processing = null;
        }
        #endregion
    }
}
