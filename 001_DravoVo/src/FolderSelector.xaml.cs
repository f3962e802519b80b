/*
 * A WPF folder picker that first lists root locations, then lets the user tap down into
 * file-system directories or into items of the AD drive manager. The current folder is published
 * through the read-only SelectedFolder. LoadFolders, LoadFileManagerFolder and LoadAdManagerFolder
 * share one loadCTS, so starting any load cancels the one before it. Each load sets IsBusy and
 * replaces saveFolders.ItemsSource. SelectedFolder is never set directly: it is recomputed from
 * SelectedItem and ParentItem whenever either changes. While the root list is shown, a periodic
 * poll on the UI thread adds drives that appear and removes ones that vanish.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class FolderSelector
    {
        public static readonly DependencyProperty ShowLoaderProperty = DependencyProperty.Register("ShowLoader", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));

        public bool ShowLoader
        {
            get { return (bool)GetValue(ShowLoaderProperty); }
            set { SetValue(ShowLoaderProperty, value); }
        }

        public static readonly DependencyProperty ShowBackProperty = DependencyProperty.Register("ShowBack", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));
        public bool ShowBack
        {
            get { return (bool)GetValue(ShowBackProperty); }
            set { SetValue(ShowBackProperty, value); }
        }

        /// <summary>
        /// When true, every Loaded event starts LoadFolders. Set it to false to call LoadFolders
        /// yourself.
        /// </summary>
        public static readonly DependencyProperty AutoLoadProperty = DependencyProperty.Register("AutoLoad", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));

        public bool AutoLoad
        {
            get { return (bool)GetValue(AutoLoadProperty); }
            set { SetValue(AutoLoadProperty, value); }
        }

        /// <summary>
        /// These Show* flags are read once at the start of LoadFolders, so a change takes effect
        /// only on the next root load.
        /// </summary>
        public static readonly DependencyProperty ShowTeamsProperty = DependencyProperty.Register("ShowTeams", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));

        public bool ShowTeams
        {
            get { return (bool)GetValue(ShowTeamsProperty); }
            set { SetValue(ShowTeamsProperty, value); }
        }

        public static readonly DependencyProperty ShowEmailProperty = DependencyProperty.Register("ShowEmail", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));

        public bool ShowEmail
        {
            get { return (bool)GetValue(ShowEmailProperty); }
            set { SetValue(ShowEmailProperty, value); }
        }

        public static readonly DependencyProperty ShowMyDocumentsProperty = DependencyProperty.Register("ShowMyDocuments", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));

        public bool ShowMyDocuments
        {
            get { return (bool)GetValue(ShowMyDocumentsProperty); }
            set { SetValue(ShowMyDocumentsProperty, value); }
        }



        /// <summary>
        /// When true, the poll lists every drive from DriveInfo.GetDrives; otherwise it lists only
        /// what Utils.GetExternalDrives returns.
        /// </summary>
        public static readonly DependencyProperty ShowAllStorageDevicesProperty = DependencyProperty.Register("ShowAllStorageDevices", typeof(bool), typeof(FolderSelector), new PropertyMetadata(true));

        public bool ShowAllStorageDevices
        {
            get { return (bool)GetValue(ShowAllStorageDevicesProperty); }
            set { SetValue(ShowAllStorageDevicesProperty, value); }
        }

        public event DependencyPropertyChangedEventHandler IsBusyChanged;

        /// <summary>
        /// Only this class can set IsBusy, through the key. Each change goes through
        /// OnIsBusyChanged, which raises IsBusyChanged.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(FolderSelector), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender, OnIsBusyChanged));

        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            private set { SetValue(IsBusyPropertyKey, value); }
        }

        private static void OnIsBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FolderSelector)d).OnIsBusyChanged(e);
        }

        private void OnIsBusyChanged(DependencyPropertyChangedEventArgs e)
        {
            IsBusyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The folder whose contents are listed. It is null while the root list is shown, and each
        /// change recomputes SelectedFolder.
        /// </summary>
        protected static readonly DependencyProperty ParentItemProperty = DependencyProperty.Register("ParentItem", typeof(FileManagerFolder), typeof(FolderSelector), new PropertyMetadata(null, OnParentItemChanged));

        protected FileManagerFolder ParentItem
        {
            get { return (FileManagerFolder)GetValue(ParentItemProperty); }
            set { SetValue(ParentItemProperty, value); }
        }

        private static void OnParentItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FolderSelector)d).ResetSelectedFolder();
        }

        /// <summary>
        /// Typed as object, but ResetSelectedFolder uses it only when it holds a FileManagerFolder.
        /// </summary>
        protected static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(FolderSelector), new PropertyMetadata(null, OnSelectedItemChanged));

        protected object SelectedItem
        {
            get { return (object)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FolderSelector)d).ResetSelectedFolder();
        }

        public event DependencyPropertyChangedEventHandler SelectedFolderChanged;

        public static readonly DependencyPropertyKey SelectedFolderPropertyKey = DependencyProperty.RegisterReadOnly("SelectedFolder", typeof(FileManagerFolder), typeof(FolderSelector), new FrameworkPropertyMetadata(null, OnSelectedFolderChanged));

        public static readonly DependencyProperty SelectedFolderProperty = SelectedFolderPropertyKey.DependencyProperty;

        public FileManagerFolder SelectedFolder
        {
            get { return (FileManagerFolder)GetValue(SelectedFolderProperty); }
            private set { SetValue(SelectedFolderPropertyKey, value); }
        }

        private static void OnSelectedFolderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((FolderSelector)d).OnSelectedFolderChanged(e);
        }

        private void OnSelectedFolderChanged(DependencyPropertyChangedEventArgs e)
        {
            SelectedFolderChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Precedence is SelectedItem if it is a folder, else ParentItem, else null. For example,
        /// on the root list with nothing picked the result is null; after opening "D:\" with
        /// nothing picked it is the "D:\" folder.
        /// </summary>
        private void ResetSelectedFolder()
        {
            var item = SelectedItem as FileManagerFolder;
            if (item == null)
            {
                if (ParentItem != null)
                {
                    SelectedFolder = ParentItem;
                    return;
                }
                SelectedFolder = null;
            }
            else
            {
                SelectedFolder = item;
                return;
            }
        }


        public FolderSelector()
        {
            InitializeComponent();

            // Loaded can fire more than once; each run starts a new LoadFolders, which cancels any
            // load still running.
            Loaded += (sx, ex) =>
            {
                if (AutoLoad)
                    LoadFolders().Forget();
            };

            Unloaded += (sx, ex) =>
            {
                // Cancelling here also stops the two-second drive poll, which runs until its token
                // is cancelled.
                loadCTS?.TryCancel();
                loadCTS?.Dispose();
            };

            saveFolders.ItemTap += ListItems_ItemTap;
        }
        /// <summary>
        /// Shared by all three load methods, so only the latest load's token is live.
        /// </summary>
        private CancellationTokenSource loadCTS;
        public async Task LoadFolders()
        {
            // Cancelling the previous token fires that load's registered callback, which clears
            // IsBusy before this load sets it again.
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            var token = loadCTS.Token;

            try
            {
                // Clearing both makes ResetSelectedFolder set SelectedFolder to null, because the
                // root list has no parent.
                ParentItem = null;
                SelectedItem = null;

                IsBusy = true;

                // Passing true runs the callback on the captured synchronization context, so
                // IsBusy is written from the UI thread even when the cancel comes from elsewhere.
                token.Register(() =>
                {
                    IsBusy = false;
                }, true);

                // Dependency properties are copied into locals here because the background task
                // cannot read them off the UI thread.
                var showEmail = ShowEmail;
                var showTeams = ShowTeams;
                var showMyDocuments = ShowMyDocuments;
                // Captured so the background poll can marshal its changes to the bound collection
                // back onto the UI thread.
                var context = SynchronizationContext.Current;
                var showAllStorageDevices = ShowAllStorageDevices;

                var folders = await Task.Run(() =>
                {
                    if (token.IsCancellationRequested)
                        return null;

                    var result = new ObservableCollection<FileManagerFolder>();
                    if (showEmail)
                        result.Add(new FileManagerFolder(token) { Name = "Email", FolderType = FolderType.Email, FullPath = Path.Combine(Path.GetTempPath(), "Email") });

                    if (showTeams)
                        result.Add(new FileManagerFolder(token) { Name = "OneDrive", FolderType = FolderType.ADDrive });

                    if (showMyDocuments)
                        result.Add(new FileManagerFolder(token) { FullPath = FileUtils.GetAbsolutePath("{MyDocuments}"), Name = LanguageDictionary.Default.GetValue("GlobalMyDocuments") });

                    // Every two seconds until the token is cancelled, drives are synced into
                    // result. result is returned before the sync has run, so drives appear in the
                    // already-bound collection as the poll adds them. Send blocks the poll until
                    // the UI-thread delegate finishes. If no context was captured, Send is skipped
                    // and no drives are ever listed.
                    PeriodicTask.Run(() =>
                    {
                        context?.Send((c) =>
                        {
                            DriveInfo[] driveList = showAllStorageDevices ? DriveInfo.GetDrives() : Utils.Utils.GetExternalDrives();

                            if (token.IsCancellationRequested)
                                return;

                            // removes the unplugged devices
                            var removed = result.Where(f => f.FolderType == FolderType.Drive && !driveList.Any(d => f.FullPath == d.RootDirectory.FullName)).ToList();
                            foreach (var o in removed)
                            {
                                if (token.IsCancellationRequested)
                                    return;

                                result.Remove(o);
                            }

                            // registers new usb devices
                            for (int i = 0; i < driveList.Length; i++)
                            {
                                // Only Drive entries take part in removal, so the Email, AD drive
                                // and My Documents entries stay put.
                                var drive = driveList[i];

                                if (token.IsCancellationRequested)
                                    return;

                                // A drive is matched by its root path, for example "E:\". A drive
                                // already listed is skipped, so each tick adds only new drives.
                                if (result.FirstOrDefault(e => e.FullPath == drive.RootDirectory.FullName) != null)
                                    continue;

                                // A drive without read/write access is left out but is checked
                                // again on every tick. The name shows the label with the drive,
                                // e.g. label "Data" on "D:\" gives "Data (D:\)"; an empty label
                                // gives just "D:\".
                                if (FileUtils.HasReadWritePermission(drive.RootDirectory.FullName))
                                {
                                    result.Add(new FileManagerFolder(token)
                                    {
                                        FullPath = drive.RootDirectory.FullName,
                                        Name = string.IsNullOrEmpty(drive.VolumeLabel) ? drive.Name : drive.VolumeLabel + " (" + drive.Name + ")",
                                        FolderType = FolderType.Drive
                                    });
                                }
                            }
                        }, null);
                    }, TimeSpan.FromSeconds(2), token, true).Forget(false);


                    return result;
                });

                // A load that was superseded while running must not overwrite the newer load's
                // list.
                if (token.IsCancellationRequested)
                    return;

                saveFolders.ItemsSource = folders;
                saveFolders.ScrollToTop();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                // On cancellation IsBusy was already cleared by the callback, and a newer load may
                // have set it back to true, so it must not be cleared here.
                if (!token.IsCancellationRequested)
                    IsBusy = false;
            }
        }

        /// <summary>
        /// Setting the field to null makes later cancels skip this source. Cancelling also clears
        /// IsBusy through the registered callback.
        /// </summary>
        public void StopLoad()
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;
        }

        /// <summary>
        /// Returns false only on the root list. A folder with no Parent was opened from the root
        /// list, so going back reloads the roots. Otherwise the folder above is loaded by its type;
        /// any other type loads nothing but still returns true.
        /// </summary>
        public bool GoBack()
        {
            if (ParentItem == null)
                return false;

            if (ParentItem.Parent == null)
            {
                LoadFolders().Forget();
                return true;
            }

            var folder = ParentItem.Parent;
            switch (folder.FolderType)
            {
                case FolderType.Drive:
                case FolderType.Default:
                    LoadFileManagerFolder(folder).Forget();
                    break;
                case FolderType.ADDrive:
                    LoadAdManagerFolder(folder).Forget();
                    break;
            }
            return true;
        }

        void ListItems_ItemTap(object sender, TapItemEventArgs e)
        {
            // A tap on the row's checkbox is left to the checkbox, so it can toggle without
            // navigating.
            var checkBox = e.Element.FindRecursiveChild<CheckBoxEx>();
            if (checkBox != null && Gesture.IsTapOverElement(saveFolders, checkBox))
                return;

            var folder = (FileManagerFolder)e.Element.DataContext;
            if (folder.FolderType == FolderType.Drive || folder.FolderType == FolderType.Default)
            {
                // The back item built from a top-level folder has a null parent, so its path is
                // empty. Tapping it returns to the root list.
                if (string.IsNullOrEmpty(folder.FullPath))
                {
                    LoadFolders().Forget();
                    return;
                }

                LoadFileManagerFolder(folder).Forget();
                return;
            }
            if (folder.FolderType == FolderType.ADDrive)
            {
                LoadAdManagerFolder(folder).Forget();
                return;
            }
            // A tap on a row of any other type that is not Selectable clears the selection.
            if (!folder.Selectable)
            {
                SelectedItem = null;
                return;
            }
        }

        private async Task LoadFileManagerFolder(FileManagerFolder folder)
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            var token = loadCTS.Token;

            try
            {
                SelectedItem = null;

                IsBusy = true;

                token.Register(() =>
                {
                    IsBusy = false;
                }, true);

                var result = new ObservableCollection<FileManagerFolder>();

                ParentItem = folder;

                if (ShowBack)
                {
                    // adds the special item
                    var parent = folder.Parent;
                    // The back item copies the parent's path and type, so tapping it goes through
                    // the same tap handler as a normal folder. Its Parent is set to the
                    // grandparent so that back navigation keeps working after it is opened.
                    result.Add(new FileManagerFolder(token) { Parent = parent?.Parent, Name = "", Selectable = false, FullPath = parent?.FullPath, FolderType = parent?.FolderType ?? FolderType.Default, Icon = BitmapFrame.Create(new Uri("pack://application:,,,/DravoVo;component/Images/parent-icon.png")) });
                }

                // result is not bound to the list until after this task ends, so it can be filled
                // off the UI thread.
                await Task.Run(() =>
                {
                    if (token.IsCancellationRequested)
                        return;

                    // A folder whose path is missing shows only the back item, if there is one.
                    if (!Directory.Exists(folder.FullPath))
                        return;

                    foreach (var d in Directory.EnumerateDirectories(folder.FullPath))
                    {
                        if (token.IsCancellationRequested)
                            return;

                        // Subdirectories without read/write permission are left out of the list.
                        if (!FileUtils.HasReadWritePermission(d))
                            continue;

                        var subFolder = new FileManagerFolder(token);
                        subFolder.FolderType = FolderType.Default;
                        subFolder.FullPath = d;
                        subFolder.Name = Path.GetFileName(d);
                        subFolder.Parent = folder;
                        result.Add(subFolder);
                    }
                });

                if (token.IsCancellationRequested)
                    return;

                saveFolders.ItemsSource = result;
                saveFolders.ScrollToTop();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                if (token.IsCancellationRequested == false)
                    IsBusy = false;
            }
        }

        private async Task LoadAdManagerFolder(FileManagerFolder folder)
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            var token = loadCTS.Token;

            try
            {
                SelectedItem = null;

                IsBusy = true;

                token.Register(() => IsBusy = false, true);

                ParentItem = folder;

                // shows loading box and waiting for root loaded
                {
                    // Completes true once items are shown, or false on cancellation or a failed
                    // connect. The method awaits it, so IsBusy stays true until the AD drive items
                    // have arrived.
                    var tcs = new TaskCompletionSource<bool>();

                    Action loadItems = () =>
                    {
                        if (ADDriveManager.Default.Items == null)
                        {
                            saveFolders.ItemsSource = null;
                        }
                        else
                        {
                            // Only ADManagerFolder and ADManagerTeams items are listed. Each
                            // wrapper keeps its source item in Tag so that tapping it opens that
                            // item.
                            var result = ADDriveManager.Default.Items.Where(item => item is ADManagerFolder || item is ADManagerTeams)
                                .Select(item =>
                                {
                                    var subFolder = new FileManagerFolder(token);
                                    subFolder.FolderType = FolderType.ADDrive;
                                    subFolder.Name = item.Name;
                                    subFolder.Icon = item.Icon;
                                    subFolder.Parent = folder;
                                    subFolder.Tag = item;

                                    return subFolder;
                                })
                                .ToList();
                            saveFolders.ItemsSource = result;
                        }
                        saveFolders.ScrollToTop();
                        tcs.TrySetResult(true);
                    };

                    // Setting the manager's SelectedItem leads to an Items change, which this
                    // handler turns into the list. After this load is cancelled, the handler
                    // ignores changes.
                    var propertyChanged = new PropertyChangedEventHandler((sx, ex) =>
                    {
                        if (token.IsCancellationRequested)
                            return;
                        if (ex.PropertyName == "Items")
                        {
                            loadItems.Invoke();
                        }
                    });

                    ADDriveManager.Default.PropertyChanged += propertyChanged;

                    // Unsubscribes on cancellation so a superseded load stops reacting, and
                    // releases the await below.
                    token.Register(() =>
                    {
                        ADDriveManager.Default.PropertyChanged -= propertyChanged;
                        tcs.TrySetResult(false);
                    });

                    if (await ADDriveManager.Default.TryConnectAsync())
                    {
                        // The root entry has no Tag, so it opens RootDrive. If the target is
                        // already selected, Items will not change, so items are loaded directly
                        // when the manager is idle; if it is busy, the event is awaited instead.
                        var selected = folder.Tag as ADManagerItem ?? ADDriveManager.Default.RootDrive;

                        if (ADDriveManager.Default.SelectedItem != selected)
                            ADDriveManager.Default.SelectedItem = selected;
                        else if (!ADDriveManager.Default.IsBusy)
                            loadItems.Invoke();
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }

                    await tcs.Task;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                if (!token.IsCancellationRequested)
                    IsBusy = false;
            }
        }

        /// <summary>
        /// If the text is wider than its enclosing panel, a negative left margin equal to the
        /// overflow shifts it left so its end stays visible. For example, a 300-wide text in a
        /// 250-wide panel gets a left margin of -50. Expects sender to be a TextBlock inside a
        /// Panel.
        /// </summary>
        private void TextBlock_LeftAlignCheck(object sender, SizeChangedEventArgs e)
        {
            var tb = sender as TextBlock;
            var panel = tb.FindRecursiveParent<System.Windows.Controls.Panel>();
            var overflow = tb.ActualWidth - panel.ActualWidth;
            tb.Margin = overflow > 0 ? new Thickness(-overflow, 0, 0, 0) : new Thickness(0);
        }
    }
}
