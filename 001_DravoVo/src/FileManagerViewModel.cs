/*
 * Drives a file-manager pane. It builds a list of root folders from the application settings and
 * the ADDriveManager sign-in state, loads the selected folder's subfolders and files into
 * FolderItems, and keeps that list in step with the disk through a FileSystemWatcher. Two
 * cancellation sources divide the work: liveCTS lasts as long as the view model and is cancelled
 * only in Dispose, while selectedCTS is replaced on every folder selection so that the load,
 * watcher and items of the old folder stop together. Background enumeration and watcher callbacks
 * reach FolderItems only by posting to the SynchronizationContext captured in the constructor.
 * Initialize must run first, because LoadRootFolders and LoadFolderItemsAsync return early until
 * it has.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DravoVo.Utils;

namespace DravoVo {
    public partial class FileManagerViewModel : ObservableObject, IDisposable {

        /// <summary>
        /// Cancelled only in Dispose. Its token goes to the root folders and the periodic drive
        /// refresh, and once it is cancelled no root rebuild or folder load runs.
        /// </summary>
        private CancellationTokenSource liveCTS;
        /// <summary>
        /// Replaced by cancelling, disposing and creating a new one on each selection or reload.
        /// Its token is shared by the load, the loaded items and the watcher. AddPath and
        /// RemovePath read whichever instance is current when they run.
        /// </summary>
        private CancellationTokenSource selectedCTS;
        private SynchronizationContext context;
        /// <summary>
        /// Set once by Initialize; until then, loading requests are ignored.
        /// </summary>
        private bool _initialized;
        private bool _isDisposed;
        private bool _IsBusy;
        private ObservableCollection<FileManagerFolder> _RootFolders;
        private FileManagerFolder _SelectedRootFolder;
        private FileManagerFolder _SelectedFolder;
        private ObservableCollection<FileManagerItem> _FolderItems;
        /// <summary>
        /// Disposed together with the view model in Dispose.
        /// </summary>
        private Processing _processing;

        /// <summary>
        /// Built on the UI thread: the folder items are posted to the creator's context.
        /// </summary>
        public FileManagerViewModel() {
            context = SynchronizationContext.Current;
            liveCTS = new CancellationTokenSource();
            // Keys are lower-cased paths, and each value cancels the watcher action still waiting
            // for that path, so differently cased events for one path share a slot.
            watcherPendingItems = new ConcurrentDictionary<string, CancellationTokenSource>();
        }

        /// <summary>
        /// True from the start of a folder load until it finishes or its token is cancelled.
        /// </summary>
        public bool IsBusy {
            get => _IsBusy;
            private set {
                if (_IsBusy != value) {
                    _IsBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        public ObservableCollection<FileManagerFolder> RootFolders {
            get => _RootFolders;
            private set {
                // ObservableCollection compares by reference, so each new collection from
                // LoadRootFolders raises the change even when its contents match.
                if (object.Equals(_RootFolders, value)) return;
                _RootFolders = value;
                OnPropertyChanged(nameof(RootFolders));
            }
        }

        public event EventHandler Disposed;

        public event EventHandler SelectedFolderChanged;

        public event EventHandler SelectedRootFolderChanged;

        public event EventHandler RootFolderLoaded;

        /// <summary>
        /// Raised before a deletion with the full list of items; a handler that sets Cancel stops
        /// the whole deletion.
        /// </summary>
        public event Utils.CancelParamEventHandler<System.Collections.IList> FolderItemsDeleting;
        /// <summary>
        /// Raised when FolderItems is replaced, after a load has queued its items, and after
        /// watcher or delete changes.
        /// </summary>
        public event EventHandler FolderItemsCollectionChanged;

        /// <summary>
        /// Gets the selected root folder
        /// </summary>
        public FileManagerFolder SelectedRootFolder {
            get => _SelectedRootFolder;
            // Selecting a different root raises its notifications and then makes it the current
            // folder, which starts a load. Setting null clears the current folder as well.
            set {
                if (!object.Equals(_SelectedRootFolder, value)) {
                    _SelectedRootFolder = value;
                    OnPropertyChanged(nameof(SelectedRootFolder));
                    SelectedRootFolderChanged?.Invoke(this, EventArgs.Empty);
                    SetSelectedFolder(_SelectedRootFolder);
                }
            }
        }

        /// <summary>
        /// Gets the selected folder
        /// </summary>
        public FileManagerFolder SelectedFolder => _SelectedFolder;

        /// <summary>
        /// Unlike SetSelectedFolder, this reloads even when the folder is unchanged. The running
        /// load is cancelled first, so its queued items and its watcher stop.
        /// </summary>
        public void ReloadSelectedFolder() {
            selectedCTS?.TryCancel();
            selectedCTS?.Dispose();
            selectedCTS = new CancellationTokenSource();
            LoadFolderItemsAsync(selectedCTS.Token).Forget(true);
        }

        /// <summary>
        /// Define the folder where to take items
        /// </summary>
        public void SetSelectedFolder(FileManagerFolder fileManagerFolder) {
            // Returning before the cancellation leaves an in-progress load of the same folder
            // running.
            if (object.Equals(_SelectedFolder, fileManagerFolder)) return; // No need to re-add the files, same folder

            // Cancelling the old token runs its registrations, which reset IsBusy and dispose the
            // watcher, before the new source takes over.
            selectedCTS?.TryCancel();
            selectedCTS?.Dispose();
            selectedCTS = new CancellationTokenSource();
            var folderToken = selectedCTS.Token;

            // Root folders without a path, such as the web search and ADDrive roots, clear the
            // selection, so their load shows an empty list.
            if (fileManagerFolder is null || string.IsNullOrEmpty(fileManagerFolder.FullPath)) {
                _SelectedFolder = null;
            }
            else {
                _SelectedFolder = fileManagerFolder;
            }

            OnPropertyChanged(nameof(SelectedFolder));
            SelectedFolderChanged?.Invoke(this, EventArgs.Empty);

            LoadFolderItemsAsync(folderToken).Forget(true);
        }

        /// <summary>
        /// Builds a fresh folder object with no Parent. Going back from it therefore passes null to
        /// SetSelectedFolder and clears the selection.
        /// </summary>
        public void SetSelectedFolder(string folderPath) {
            // Compares by path through FileUtils, not by object, so the same path in different
            // casing or form is not reloaded.
            if (FileUtils.IsPathEquals(_SelectedFolder?.FullPath, folderPath)) return; // No need to re-add the files, same folder

            selectedCTS?.TryCancel();
            selectedCTS?.Dispose();
            selectedCTS = new CancellationTokenSource();
            var folderToken = selectedCTS.Token;

            if (string.IsNullOrEmpty(folderPath)) {
                _SelectedFolder = null;
            }
            else {
                // The name is the last path segment, for example "Reports" for "C:\Data\Reports".
                // A drive root such as "C:\" gives an empty name.
                _SelectedFolder = new FileManagerFolder(folderToken) { FullPath = folderPath, Name = Path.GetFileName(folderPath) };
            }

            OnPropertyChanged(nameof(SelectedFolder));
            SelectedFolderChanged?.Invoke(this, EventArgs.Empty);

            LoadFolderItemsAsync(folderToken).Forget(true);
        }

        /// <summary>
        /// Adds a root folder, at the given index when it is not negative
        /// </summary>
        public FileManagerFolder AddRootFolder(string folderPath, string name, int index = -1, FolderType folderType = FolderType.Default) {
            // The folder takes the liveCTS token, so it outlives folder selections. Any exception,
            // such as RootFolders still being null before Initialize or an index past the end,
            // makes this return null. The next LoadRootFolders call replaces the collection, so
            // folders added here are dropped then.
            try {
                var folder = new FileManagerFolder(liveCTS.Token) { FullPath = folderPath, Name = name, FolderType = folderType };
                if (index >= 0)
                    this.RootFolders.Insert(index, folder);
                else
                    this.RootFolders.Add(folder);

                return folder;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns false both when the folder is absent and when the removal throws.
        /// </summary>
        public bool RemoveRootFolder(FileManagerFolder folder) {
            try {
                return RootFolders.Remove(folder);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Replaced with a new collection at the start of each load, so views bound to it must
        /// follow PropertyChanged rather than hold on to the old instance.
        /// </summary>
        public ObservableCollection<FileManagerItem> FolderItems { 
            get => _FolderItems;
            private set {
                if (object.Equals(_FolderItems, value)) return;
                _FolderItems = value;
                OnPropertyChanged(nameof(FolderItems));
                FolderItemsCollectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Processing Processing {
            get => _processing;
            private set {
                if (_processing == value) return;
                _processing = value;
                OnPropertyChanged(nameof(Processing));
            }
        }

        /// <summary>
        /// The event subscriptions are made only once, even if Initialize is called again, but
        /// every call rebuilds the root folders.
        /// </summary>
        public void Initialize() {
            if (!_initialized) {
                _initialized = true;
                ApplicationManager.Default.PropertyChanged += ApplicationManager_OnPropertyChanged;
                ADDriveManager.Default.IsAutenticatedChanged += ADDriveManager_IsAutenticatedChanged;
            }
            LoadRootFolders();
        }

        /// <summary>
        /// Signing in or out of the directory drive adds or removes its root folder.
        /// </summary>
        private void ADDriveManager_IsAutenticatedChanged(object sender, EventArgs e) {
            LoadRootFolders();
        }

        private void ApplicationManager_OnPropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Each of the listed settings rebuilds the whole root list, which also resets the
            // selection to the first root. Any other property change is ignored.
            switch (e.PropertyName) {
                case "ShowAllStorageDevicesInFileManager":
                case nameof(ApplicationManager.CurrentMeeting):
                    LoadRootFolders();
                    break;
                default:
                    if (e.PropertyName == nameof(ApplicationManager.ShowMyDocumentsInFileManager))
                        LoadRootFolders();
                    else if (e.PropertyName == nameof(ApplicationManager.PageScreenshotsPosition))
                        LoadRootFolders();
                    else if (e.PropertyName == nameof(ApplicationManager.BingSearchEnabled))
                        LoadRootFolders();
                    break;
            }
        }

        /// <summary>
        /// Selects the root folder and the folder containing the file, then returns the file item once loaded
        /// </summary>
        public async Task<FileManagerFile> SelectFolderFromFileAsync(string filePath) {
            // Returns null for anything that is not an existing file, including folders.
            if (FileUtils.GetPathType(filePath) != FileUtils.PathType.File) return null;

            string selectedFolder = Path.GetDirectoryName(filePath);
            // Takes the first root in list order whose path matches the file's folder, so the
            // order that LoadRootFolders uses decides the winner when roots overlap.
            var rootFolder = RootFolders.FirstOrDefault(f => FileUtils.IsPathChildOrEqual(selectedFolder, f.FullPath));
            if (rootFolder is null) return null;

            // This starts a load of the root itself. The steps below cancel that load and load the
            // file's own folder instead.
            SelectedRootFolder = rootFolder;

            selectedCTS?.TryCancel();
            selectedCTS?.Dispose();
            selectedCTS = new CancellationTokenSource();
            var folderToken = selectedCTS.Token;

            _SelectedFolder = new FileManagerFolder(folderToken) { FullPath = selectedFolder, Name = Path.GetFileName(selectedFolder) };
            OnPropertyChanged(nameof(SelectedFolder));
            SelectedFolderChanged?.Invoke(this, EventArgs.Empty);

            // Awaited here, unlike in the other callers, so the lookup below runs only after
            // enumeration has ended. A cancelled or failed load returns null.
            if (!await LoadFolderItemsAsync(folderToken)) return null;

            // Also null when the match is a folder item, because the cast to FileManagerFile
            // fails.
            return FolderItems.FirstOrDefault(f => FileUtils.IsPathEquals(f.FullPath, filePath)) as FileManagerFile;
        }

        public void Dispose() {
            // The flag makes a second Dispose do nothing.
            if (_isDisposed) return;
            _isDisposed = true;

            ApplicationManager.Default.PropertyChanged -= ApplicationManager_OnPropertyChanged;
            ADDriveManager.Default.IsAutenticatedChanged -= ADDriveManager_IsAutenticatedChanged;

            liveCTS?.TryCancel();
            liveCTS?.Dispose();
            // Cancelling selectedCTS also fires the registrations of the current load, which reset
            // IsBusy and dispose the watcher.
            selectedCTS?.TryCancel();
            selectedCTS?.Dispose();
            watcher?.Dispose();
            Processing?.Dispose();

            Disposed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds the root folders based on the current settings
        /// </summary>
        void LoadRootFolders() {
            // Ignored after Dispose and before Initialize.
            if (liveCTS.IsCancellationRequested) return;
            if (!_initialized) return;

            try {
                // Clearing first runs SetSelectedFolder(null), which cancels the current load and
                // empties the folder view before the old roots disappear.
                SelectedRootFolder = null; // Clear at first

                RootFolders = new ObservableCollection<FileManagerFolder>();
                // Root folders take the liveCTS token, so a rebuild does not cancel them; only
                // Dispose does.
                var cancel = liveCTS.Token;

                // Meeting sector
                var meeting = ApplicationManager.Default.CurrentMeeting;
                // When a meeting is present, its documents folder is added first and so becomes
                // the selected root below.
                if (meeting != null) {
                    FileManagerFolder meetingFolder = new FileManagerFolder(cancel) { FullPath = meeting.DocumentsFolder, Name = LanguageDictionary.Default.GetValue("FileManagerMeetingFolder"), FolderType = FolderType.Meeting };

                    RootFolders.Add(meetingFolder);

                    // My Screenshots
                    if (ApplicationManager.Default.PageScreenshotsPosition == PageScreenshotsPosition.InFileManager
                        || ApplicationManager.Default.PageScreenshotsPosition == default(PageScreenshotsPosition)) {
                        RootFolders.Add(new FileManagerFolder(cancel) { FullPath = meeting.ScreenshotsFolder, Name = LanguageDictionary.Default.GetValue("FileManagerScreenshotsFolder"), FolderType = FolderType.MeetingScreenshot });
                    }
                }

                if (ApplicationManager.Default.ShowMyDocumentsInFileManager) {
                    // My Documents sector
                    RootFolders.Add(new FileManagerFolder(cancel) { FullPath = FileUtils.GetAbsolutePath("{MyDocuments}"), Name = LanguageDictionary.Default.GetValue("FileManagerMyDocumentsFolder") });
                }

                // Drive roots are added by RefreshStorageDevices every two seconds until liveCTS
                // is cancelled, not directly by this method.
                PeriodicTask.Run(() => RefreshStorageDevices(cancel), TimeSpan.FromSeconds(2), cancel, true).Forget(false);

                if (ApplicationManager.Default.BingSearchEnabled) {
                    // Has no path, so selecting it clears the current folder and shows no items.
                    RootFolders.Add(new FileManagerFolder(liveCTS.Token) { Name = LanguageDictionary.Default.GetValue("FileManagerWebSearch"), FolderType = FolderType.Web });
                }

                // AD Drive
                if (ADDriveManager.Default.IsAuthenticated) {
                    RootFolders.Add(new FileManagerFolder(liveCTS.Token) { Name = ADDriveManager.Default.RootDrive.Name, FolderType = FolderType.ADDrive });
                }

                // Selects and loads the first root, or clears the selection when the list is
                // empty.
                SelectedRootFolder = RootFolders.FirstOrDefault();

                RootFolderLoaded?.Invoke(this, EventArgs.Empty);
            } catch { }
        }

        /// <summary>
        /// Brings the drives among the root folders up to date: unplugged drives go, and new drives
        /// that can be read and written come (all drives, or the external ones only, as the
        /// setting says), named like "Backup (E:\)".
        /// </summary>
        private void RefreshStorageDevices(CancellationToken cancel) {
            // The drive list is read on the calling thread, and only the changes to the collection
            // are marshalled to the UI dispatcher.
            var drives = ApplicationManager.Default.ShowAllStorageDevicesInFileManager ? DriveInfo.GetDrives() : Utils.Utils.GetExternalDrives();
            System.Windows.Application.Current?.Dispatcher.Invoke(() => {
                var roots = RootFolders;
                // Reads RootFolders at run time, so the refresh always works on the latest rebuilt
                // collection.
                if (cancel.IsCancellationRequested || roots == null) return;

                // Only Drive-type roots are removed, matched by exact string equality with the
                // drive's root directory. ToList takes a snapshot so removing items does not
                // disturb the enumeration.
                foreach (var unplugged in roots.Where(f => f.FolderType == FolderType.Drive && !drives.Any(d => f.FullPath == d.RootDirectory.FullName)).ToList())
                    roots.Remove(unplugged);

                foreach (var drive in drives) {
                    // Skips a drive whose root path is already a root of any type, and skips
                    // drives without read-write permission.
                    if (roots.Any(f => f.FullPath == drive.RootDirectory.FullName) || !FileUtils.HasReadWritePermission(drive.RootDirectory.FullName))
                        continue;

                    roots.Add(new FileManagerFolder(cancel) {
                        FullPath = drive.RootDirectory.FullName,
                        Name = string.IsNullOrEmpty(drive.VolumeLabel) ? drive.Name : drive.VolumeLabel + " (" + drive.Name + ")",
                        FolderType = FolderType.Drive
                    });
                }
            });
        }

        /// <summary>
        /// Returns true only when the whole listing finished without cancellation. Folders without
        /// browsable content return false and leave an empty list.
        /// </summary>
        async Task<bool> LoadFolderItemsAsync(CancellationToken folderToken) {
            if (liveCTS.IsCancellationRequested || folderToken.IsCancellationRequested || !_initialized) return false;

            try {
                // Whether Back is available depends on SelectedFolder and SelectedRootFolder,
                // which the caller has just changed.
                FolderBackCommand.RaiseCanExecuteChanged();
                IsBusy = true;
                // The registration runs on the captured context, so a later selection resets
                // IsBusy as soon as it cancels this token.
                folderToken.Register(() => IsBusy = false, true);

                // The empty collection is set before the early returns, so Web, ADDrive and Email
                // folders, missing paths and folders that no longer exist all show no items.
                FolderItems = new ObservableCollection<FileManagerItem>();
                // Local copies make the queued adds target this load's collection and folder, even
                // if a later load has replaced FolderItems.
                var folderItems = FolderItems;
                var selectedFolder = SelectedFolder;
                if (selectedFolder is null) return false;

                // Item: Browse the web ... no children
                if (selectedFolder.FolderType == FolderType.Web) return false;

                // AD Drive
                if (selectedFolder.FolderType == FolderType.ADDrive) return false;

                // Item: Email ... no children
                if (selectedFolder.FolderType == FolderType.Email) return false;

                if (string.IsNullOrEmpty(selectedFolder.FullPath)) return false;
                if (!Directory.Exists(selectedFolder.FullPath)) return false;

                // A selection made right after this one cancels the delay, which throws; the catch
                // then returns false before any disk access.
                await Task.Delay(10, folderToken);

                // Directories are listed before files, and each item is posted on its own, so
                // folders come first in FolderItems.
                bool loaded = await Task.Run(() => {
                    // Folders
                    foreach (var folder in Directory.EnumerateDirectories(selectedFolder.FullPath)) {
                        // Checked for each entry, so a cancel stops the listing partway, and the
                        // items already posted stay in the old collection.
                        if (folderToken.IsCancellationRequested) return false;
                        if (!FileUtils.IsManageablePath(folder)) continue;
                        if (!FileUtils.HasReadPermission(folder)) continue;
                        // Parent points at the listed folder, so Back from a subfolder returns
                        // here.
                        var newFolder = new FileManagerFolder(folderToken) { FullPath = folder, Selectable = false, Name = Path.GetFileName(folder), Parent = selectedFolder };
                        context.Post(s => folderItems.Add(newFolder), null);
                    }

                    // Files
                    foreach (var file in Directory.EnumerateFiles(selectedFolder.FullPath)) {
                        if (folderToken.IsCancellationRequested) return false;
                        if (!FileUtils.IsManageablePath(file)) continue;
                        string name = Path.GetFileName(file);
                        if (selectedFolder.FolderType == FolderType.MeetingScreenshot) {
                            // The pattern is unanchored. For example, "screenshot-12-page-3.png"
                            // keeps groups 1 and 3 and shows as "screenshot-12.png", while
                            // FullPath keeps the real name.
                            var match = Regex.Match(name, "(screenshot-.+)(-page-.+)(\\.png)");
                            if (match.Success) name = match.Groups[1].Value + match.Groups[3].Value;
                        }
                        var newFile = new FileManagerFile(folderToken) { FullPath = file, Name = name };
                        context.Post(s => folderItems.Add(newFile), null);
                    }

                    // Queued after all the item adds, so handlers see the full listing.
                    context.Post(s => FolderItemsCollectionChanged?.Invoke(this, EventArgs.Empty), null);
                    return true;
                });

                // A cancel that comes during enumeration skips starting the watcher.
                if (folderToken.IsCancellationRequested) return false;

                // The watcher takes the same token, so it is disposed when this folder is
                // replaced.
                StartWatcher(selectedFolder.FullPath, folderToken);
                return loaded;
            } catch {
                return false;
            } finally {
                // When the token was cancelled, its registration has already reset IsBusy, and a
                // newer load may have set it again, so it is left untouched.
                if (!folderToken.IsCancellationRequested) IsBusy = false;
            }
        }

        System.IO.FileSystemWatcher watcher;

        /// <summary>
        /// Watches only the folder's direct entries. Disposing the watcher, either through the
        /// token or through Dispose, cancels every pending delayed action.
        /// </summary>
        void StartWatcher(string folderPath, CancellationToken cancel) {
            watcher = new System.IO.FileSystemWatcher(folderPath);
            watcher.Disposed += (sx, ex) => watcherPendingItems.Keys.ToList().ForEach(key => {
                if (watcherPendingItems.TryRemove(key, out var pending)) {
                    pending?.TryCancel();
                    pending?.Dispose();
                }
            });
            // LastWrite and LastAccess changes arrive as Changed events. For items already listed,
            // these only redraw the icon.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            watcher.Created += OnCreated;
            watcher.Changed += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.IncludeSubdirectories = false;
            watcher.EnableRaisingEvents = true;
            cancel.Register(() => {
                watcher?.Dispose();
                watcher = null;
            });
        }

        private ConcurrentDictionary<string, CancellationTokenSource> watcherPendingItems;

        private void OnCreated(object sender, FileSystemEventArgs e) {
            if (!FileUtils.IsManageablePath(e.FullPath)) return;
            // Only true creations are handled, and they lead to AddPath after the delay.
            if (e.ChangeType != WatcherChangeTypes.Created) return;
            // Bug : copying a file under windows fire multiple events by itself ...
            RunDelayActionInContext(e.FullPath.ToLower(), () => AddPath(e.FullPath));
        }

        /// <summary>
        /// Handles both Deleted and Changed; deletions remove the item and changes add or refresh
        /// it.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e) {
            if (!FileUtils.IsManageablePath(e.FullPath)) return;
            // Bug : copying a file under windows fire multiple events by itself ...
            if (e.ChangeType == WatcherChangeTypes.Deleted)
                RunDelayActionInContext(e.FullPath.ToLower(), () => RemovePath(e.FullPath));
            else if (e.ChangeType == WatcherChangeTypes.Changed)
                RunDelayActionInContext(e.FullPath.ToLower(), () => AddPath(e.FullPath));
        }

        /// <summary>
        /// The old and new paths use separate keys, so the removal and the addition are each
        /// delayed on their own.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e) {
            if (e.ChangeType != WatcherChangeTypes.Renamed) return;
            // Bug : copying a file under windows fire multiple events by itself ...
            if (DravoVo.Utils.FileUtils.IsManageablePath(e.OldFullPath))
                RunDelayActionInContext(e.OldFullPath.ToLower(), () => {
                    RemovePath(e.OldFullPath);
                });
            if (DravoVo.Utils.FileUtils.IsManageablePath(e.FullPath))
                RunDelayActionInContext(e.FullPath.ToLower(), () => {
                    AddPath(e.FullPath);
                });
        }

        /// <summary>
        /// Debounces per key: an event for the same path within 300 ms cancels the earlier pending
        /// action. For example, a Created followed by two Changed events while copying leads to
        /// only the last action running, posted to the UI context.
        /// </summary>
        private async void RunDelayActionInContext(string key, Action action) {
            var pending = new CancellationTokenSource();
            watcherPendingItems.AddOrUpdate(key, pending, previous => {
                previous?.TryCancel();
                previous?.Dispose();
                return true;
            });
            var cancel = pending.Token;
            // The delay itself is not cancellable; cancellation is checked once it ends.
            await Task.Delay(300);
            if (cancel.IsCancellationRequested) return;

            // With no captured context, the action is dropped.
            if (context != null)
                context.Post(s => {
                    // Checked again on the context in case a newer event replaced this one after
                    // it was posted.
                    if (cancel.IsCancellationRequested) return;
                    if (action is null) return;
                    action();
                }, null);
        }

        /// <summary>
        /// Does nothing once the current selection's source is cancelled. The item is found by path
        /// comparison on the UI context.
        /// </summary>
        private void RemovePath(string path) {
            var cancel = selectedCTS;
            if (cancel.IsCancellationRequested) return;
            context.Post(s => {
                FileManagerItem toRemove = FolderItems.FirstOrDefault(el => FileUtils.IsPathEquals(el.FullPath, path));
                if (toRemove != null) {
                    FolderItems.Remove(toRemove);
                    FolderItemsCollectionChanged?.Invoke(this, EventArgs.Empty);
                }
            }, null);
        }

        /// <summary>
        /// The path type is read from disk when the delayed action runs, so a path that has already
        /// vanished (PathType.None) adds nothing.
        /// </summary>
        private void AddPath(string path) {
            var cancel = selectedCTS;
            if (cancel.IsCancellationRequested) return;

            var pathType = FileUtils.GetPathType(path);

            if (pathType == FileUtils.PathType.None) return;

            var folderToken = cancel.Token;

            if (pathType == FileUtils.PathType.Directory) {
                context.Post(s => {
                    FileManagerItem addItem = FolderItems.FirstOrDefault(el => FileUtils.IsPathEquals(el.FullPath, path));
                    // An item already listed is refreshed rather than added twice.
                    if (addItem != null) {
                        addItem.RedrawIcon();
                        return;
                    }
                    // Unlike the folders from a load, this one gets no Parent.
                    var newfolder = new FileManagerFolder(folderToken) { FullPath = path, Selectable = false, Name = Path.GetFileName(path) };
                    FolderItems.Add(newfolder);
                    FolderItemsCollectionChanged?.Invoke(this, EventArgs.Empty);
                }, null);
            } else if (pathType == FileUtils.PathType.File) {
                context.Post(s => {
                    FileManagerItem addItem = FolderItems.FirstOrDefault(el => FileUtils.IsPathEquals(el.FullPath, path));
                    if (addItem != null) {
                        addItem.RedrawIcon();
                        return;
                    }
                    // Uses the raw file name, without the screenshot renaming applied during a
                    // load.
                    var newfile = new FileManagerFile(folderToken) { FullPath = path, Name = Path.GetFileName(path) };
                    FolderItems.Add(newfile);
                    FolderItemsCollectionChanged?.Invoke(this, EventArgs.Empty);
                }, null);
            }
        }

        #region COMMANDS

        RelayCommand _CreateRecapCommand;
        public RelayCommand CreateRecapCommand {
            get {
                // Created on first access and reused afterwards.
                if (_CreateRecapCommand != null) return _CreateRecapCommand;
                _CreateRecapCommand = new RelayCommand(OnCreateRecap);
                return _CreateRecapCommand;
            }
        }

        private void OnCreateRecap(object obj) {
            // Tool windows are closed before the recap dialog is requested.
            Messenger.Default.Notify("AppCloseAllToolsWindow");
            Messenger.Default.NotifyAsync("AppShowRecapDialog", 1).Forget(true);
        }

        RelayCommand _FolderBackCommand;
        public RelayCommand FolderBackCommand {
            get {
                if (_FolderBackCommand == null)
                    _FolderBackCommand = new RelayCommand(OnBack, d => SelectedFolder != null ? !object.Equals(SelectedRootFolder, SelectedFolder) : false);
                return _FolderBackCommand;
            }
        }

        private void OnBack(object obj) {
            // Moves to the parent. A folder without one, such as a root or a folder built from a
            // path, clears the selection.
            SetSelectedFolder(SelectedFolder?.Parent);
        }

        AsyncRelayCommand _DeleteItemsCommand;
        public AsyncRelayCommand DeleteItemsCommand {
            get {
                if (_DeleteItemsCommand == null)
                    _DeleteItemsCommand = new AsyncRelayCommand(OnDeleteItems);
                return _DeleteItemsCommand;
            }
        }

        private Task OnDeleteItems(object obj) {
            var items = obj as System.Collections.IList;
            // A null or empty command parameter does nothing.
            if (items is null || items.Count <= 0) return Task.CompletedTask;
            var cancel = liveCTS.Token;
            var cancelParam = new Utils.CancelParamEventArgs<System.Collections.IList>(items);
            FolderItemsDeleting?.Invoke(this, cancelParam);
            if (cancelParam.Cancel) return Task.CompletedTask;
            // Deletion runs on the thread pool, checking the liveCTS token before each item.
            return Task.Run(() => {
                var fileSkipped = new List<FileManagerItem>();

                // Walks the list from last to first.
                for (int i = items.Count - 1; i >= 0; i--) {
                    if (cancel.IsCancellationRequested) return;
                    var fmItem = items[i] as FileManagerItem;
                    var deleteParam = new Utils.CancelParamEventArgs<string>(fmItem.FullPath);
                    // Any listener can veto a single file through the message; vetoed items are
                    // counted for the alert.
                    Messenger.Default.Notify("AppBeforeDeleteDocument", deleteParam);
                    if (deleteParam.Cancel) {
                        fileSkipped.Add(fmItem);
                        continue;
                    }
                    // Only successful deletes remove the item and notify listeners. A failed
                    // delete is neither removed nor counted as skipped.
                    if (FileUtils.TryDelete(fmItem.FullPath, 100, true, cancel)) {
                        this.context?.Post(s => FolderItems.Remove(fmItem), null);
                        Messenger.Default.NotifyAsync("AppDeleteDocument", fmItem.FullPath).Forget(true);
                    }
                }

                this.context?.Post(s => {
                    FolderItemsCollectionChanged?.Invoke(this, EventArgs.Empty);
                    if (fileSkipped.Count > 0) {
                        // For example, 1 skipped item fills the format with 1 and " has", while 3
                        // fill it with 3 and "(s) have".
                        PromptDialog.ShowAlert(null, string.Format(LanguageDictionary.Default.GetValue("FileManagerNotOwner"), fileSkipped.Count, fileSkipped.Count > 1 ? "(s) have" : " has"));
                    }
                }, null);
            });
        }

        #endregion

    }
}
