/*
 * Lets the user browse folders and files, pick files, and drag items either out of the control or
 * onto an entry in the side folder list. On Loaded it builds a FileManagerViewModel, makes it the
 * DataContext, reopens the folder remembered in static fields and subscribes to the view model's
 * events. Unloaded disposes that view model. Taps on the item list open folders, taps on the
 * folder list choose a root, and the drag handlers either copy or download dropped items into a
 * Meeting folder or pass them on through DragItemsOut and ItemsSelected. ThemeColor rewrites
 * shared brush resources, and AllowedExtensions drives the two collection-view filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using System.IO;
using System.Windows.Threading;


using Artefact.Animation;

using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Logica di interazione per FileManager.xaml
    /// </summary>
    public partial class FileManager : UserControl
    {
        #region Public Properties

        /// <summary>
        /// Identifies the <see cref="ShowRecapButton"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowRecapButtonProperty =
            DependencyProperty.Register("ShowRecapButton", typeof(bool), typeof(FileManager));

        /// <summary>
        /// Gets or sets whether the recap button is visible
        /// </summary>
        public bool ShowRecapButton
        {
            get
            {
                return (bool)GetValue(ShowRecapButtonProperty);
            }
            set
            {
                SetValue(ShowRecapButtonProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="ThemeColor"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ThemeColorProperty =
            DependencyProperty.Register("ThemeColor", typeof(ThemeColor), typeof(FileManager),
                new PropertyMetadata(OnThemeColorChanged));

        /// <summary>
        /// Gets or sets the ThemeColor
        /// </summary>
        public ThemeColor ThemeColor
        {
            get
            {
                return (ThemeColor)GetValue(ThemeColorProperty);
            }
            set
            {
                SetValue(ThemeColorProperty, value);
            }
        }

        /// <summary>
        /// Property-changed callback for ThemeColor. The property is registered on FileManager, so
        /// d is the control whose value changed, and the work is passed to its instance method.
        /// </summary>
        static void OnThemeColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uc = d as FileManager;

            uc.OnThemeColorChanged();
        }

        /// <summary>
        /// Sets the Color of existing SolidColorBrush resources rather than replacing them, so
        /// every element that uses one of those brushes is recolored at once. Each TryFindResource
        /// result is cast with as, so every named brush must be findable from this control.
        /// </summary>
        void OnThemeColorChanged()
        {
            switch (ThemeColor)
            {
                // LightGray gets its own palette. Every other ThemeColor value, including any
                // added later, falls through to the default palette below.
                case ThemeColor.LightGray:
                    (this.TryFindResource("BackItemsColor") as SolidColorBrush).Color = Colors.White;
                    (this.TryFindResource("BackFoldersColor") as SolidColorBrush).Color = Colors.Transparent;
                    (this.TryFindResource("DragOutBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#FF9000");
                    (this.TryFindResource("TextColor") as SolidColorBrush).Color = Colors.Black;
                    (this.TryFindResource("InvertedTextColor") as SolidColorBrush).Color = Colors.Black;
                    (this.TryFindResource("SelectedFolderColor") as SolidColorBrush).Color = Colors.White;
                    (this.TryFindResource("SelectedItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#EEDDDDDD");
                    (this.TryFindResource("PanelBorderBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#FFBBBBBB");
                    (this.TryFindResource("DefaultItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#F5F5F5");
                    break;

                // Palette for every ThemeColor value other than LightGray.
                default:
                    (this.TryFindResource("BackItemsColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#515455");
                    (this.TryFindResource("BackFoldersColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#606162");
                    (this.TryFindResource("DragOutBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#FF9000");
                    (this.TryFindResource("TextColor") as SolidColorBrush).Color = Colors.White;
                    (this.TryFindResource("InvertedTextColor") as SolidColorBrush).Color = Colors.Black;
                    (this.TryFindResource("SelectedFolderColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#a8e1ff");
                    (this.TryFindResource("SelectedItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#868889");
                    (this.TryFindResource("PanelBorderBrush") as SolidColorBrush).Color = Utils.Converter.ToColor("#5a5c5e");
                    (this.TryFindResource("DefaultItemColor") as SolidColorBrush).Color = Utils.Converter.ToColor("#575b5c");
                    break;
            }
        }

        /// <summary>
        /// Identifies the <see cref="IsDragOutEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDragOutEnabledProperty =
            DependencyProperty.Register("IsDragOutEnabled", typeof(bool), typeof(FileManager));

        /// <summary>
        /// Gets or sets the IsDragOutEnabled property.
        /// </summary>
        public bool IsDragOutEnabled
        {
            get
            {
                return (bool)GetValue(IsDragOutEnabledProperty);
            }
            set
            {
                SetValue(IsDragOutEnabledProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="MultiSelectEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MultiSelectEnabledProperty =
            DependencyProperty.Register("MultiSelectEnabled", typeof(bool), typeof(FileManager));

        /// <summary>
        /// Gets or sets the MultiSelectEnabled property.
        /// </summary>
        public bool MultiSelectEnabled
        {
            get
            {
                return (bool)GetValue(MultiSelectEnabledProperty);
            }
            set
            {
                SetValue(MultiSelectEnabledProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="AllowedExtensionsProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowedExtensionsProperty =
            DependencyProperty.Register("AllowedExtensions", typeof(string[]), typeof(FileManager));

        /// <summary>
        /// Gets or sets the file extensions allowed
        /// </summary>
        public string[] AllowedExtensions
        {
            get
            {
                return (string[])GetValue(AllowedExtensionsProperty);
            }
            set
            {
                SetValue(AllowedExtensionsProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="SelectButtonTextProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectButtonTextProperty =
            DependencyProperty.Register("SelectButtonText", typeof(string), typeof(FileManager));

        /// <summary>
        /// Gets or sets the select button text
        /// </summary>
        public string SelectButtonText
        {
            get
            {
                return (string)GetValue(SelectButtonTextProperty);
            }
            set
            {
                SetValue(SelectButtonTextProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="TextHeaderProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TextHeaderProperty =
            DependencyProperty.Register("TextHeader", typeof(string), typeof(FileManager));

        /// <summary>
        /// Gets or sets the text shown in the header (e.g. what the picker is choosing)
        /// </summary>
        public string TextHeader
        {
            get { return (string)GetValue(TextHeaderProperty); }
            set { SetValue(TextHeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether several files can be chosen at once
        /// </summary>
        public bool AllowMultipleSelection
        {
            // Not a dependency property: the value is read from and written to
            // listItems.SelectionMode, so it can't be bound. true maps to Multiple and false to
            // Single.
            get { return listItems.SelectionMode == ListBoxEx.SelectedMode.Multiple; }
            set { listItems.SelectionMode = value ? ListBoxEx.SelectedMode.Multiple : ListBoxEx.SelectedMode.Single; }
        }

        /// <summary>
        /// Identifies the <see cref="SelectedItemsProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(IList), typeof(FileManager));

        /// <summary>
        /// Gets or sets the selected items
        /// </summary>
        public IList SelectedItems
        {
            get
            {
                return (IList)GetValue(SelectedItemsProperty);
            }
            // Only the control and derived types set this. The SelectionChanged hook in the
            // constructor copies listItems.SelectedItems into it after each selection change.
            protected set
            {
                SetValue(SelectedItemsProperty, value);
            }
        }

        /// <summary>
        /// Gets the view model of the file manager
        /// </summary>
        public FileManagerViewModel ViewModel
        {
            get
            {
                return fileManagerViewModel;
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when a file item is starting to be dragged away
        /// </summary>
        public event CancelParamEventHandler<ListBoxItem> DragItemStarting;

        /// <summary>
        /// Occurs when a file item is dragged away
        /// </summary>
        public event EventHandler DragEnd;

        /// <summary>
        /// Occurs when a file item is dragged moved
        /// </summary>
        public event EventHandler<Point> DragMoved;

        /// <summary>
        /// Occurs when a ListBoxItem is dragged away
        /// </summary>
        public event EventHandler<DragItems> DragItemsOut;

        /// <summary>
        /// Occurs after the items are selected and the user click the "Select" button
        /// </summary>
        public event EventHandler<IList> ItemsSelected;

        /// <summary>
        /// Root folders is loaded
        /// </summary>
        public event EventHandler RootFolderLoaded;

        #endregion

        #region Private Properties

        /// <summary>
        /// Created anew on every Loaded and disposed on every Unloaded. It is null until the first
        /// Loaded, so code that uses it before then fails.
        /// </summary>
        FileManagerViewModel fileManagerViewModel;
        /// <summary>
        /// Starts true because the folder panel begins open, so the first click of the open button
        /// collapses it.
        /// </summary>
        bool isMenuOpened = true;
        /// <summary>
        /// The folder entry that is currently bordered as a drop target during a drag. The drag
        /// handlers reset its border to transparent before they highlight another entry.
        /// </summary>
        ListBoxItem lastSelectedListBoxItem;

        /// <summary>
        /// Static, so the value is shared by every FileManager instance: a picker created later
        /// reopens the folder and root folder the previous one showed, until ClearHistory resets
        /// them.
        /// </summary>
        static FileManagerFolder lastSelectedFolder;
        static FileManagerFolder lastSelectedRootFolder;
        #endregion

        #region Public Methods

        /// <summary>
        /// Creates an instance of FileManager class
        /// </summary>
        public FileManager()
        {
            InitializeComponent();

            // The view model is built on Loaded rather than in the constructor, so each load of
            // the control gets a fresh one that matches the Dispose call in Unloaded.
            Loaded += (sx, ex) =>
            {
                this.UpdateLayout();

                fileManagerViewModel = new FileManagerViewModel();
                fileManagerViewModel.Initialize();
                
                DataContext = fileManagerViewModel;

                // With no remembered root, the first root folder of type Meeting is used.
                // FirstOrDefault gives null if the list has none.
                if (lastSelectedRootFolder == null)
                {
                    lastSelectedRootFolder = fileManagerViewModel.RootFolders.Where(f => f.FolderType == FolderType.Meeting).FirstOrDefault();
                }

                // A remembered root is only reused if the new view model's RootFolders still
                // contains it. Otherwise the first Meeting root is remembered instead and the
                // remembered subfolder is dropped, because it belonged to a root that is gone. In
                // that branch SelectedRootFolder is left as the view model set it.
                if (lastSelectedRootFolder != null)
                {
                    if (
                        fileManagerViewModel.RootFolders.Contains(lastSelectedRootFolder)
                        )
                    {
                        fileManagerViewModel.SelectedRootFolder = lastSelectedRootFolder;
                    }
                    else
                    {
                        lastSelectedRootFolder = fileManagerViewModel.RootFolders.Where(f => f.FolderType == FolderType.Meeting).FirstOrDefault();

                        lastSelectedFolder = null;
                    }
                }

                // Reopens the subfolder from the previous session. This runs after the root was
                // chosen, and it is skipped when the block above cleared the folder.
                if (lastSelectedFolder != null)
                {
                    fileManagerViewModel.SetSelectedFolder(lastSelectedFolder);
                }

                // After the folder contents change, an empty list scrolls to the top. A list with
                // items is scrolled to its current vertical offset, which keeps the position it
                // had.
                fileManagerViewModel.FolderItemsCollectionChanged += (sx2, ex2) =>
                {
                    var scrollViewer = listItems.FindRecursiveChild<ScrollViewer>();

                    if (fileManagerViewModel.FolderItems.Count > 0)
                    {
                        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset);
                    }
                    else
                    {
                        scrollViewer.ScrollToTop();
                    }
                };

                // Asks the user to confirm a delete, with the item count filled into the localized
                // text. The dialog result is a nullable bool, so both a "no" (false) and a
                // dismissal (null) cancel the delete.
                fileManagerViewModel.FolderItemsDeleting += (sx2, ex2) =>
                {
                    var result = PromptDialog.Prompt
                        (Window.GetWindow(this), string.Format(Utils.LanguageDictionary.Default.GetValue("FileManagerDeleteItem"), ex2.Parameter.Count));

                    if(result != true)
                    {
                        ex2.Cancel = true;
                    }
                };

                // Keeps the static history in step with navigation, so the next instance reopens
                // whatever was showing when this one was last used.
                fileManagerViewModel.SelectedFolderChanged += (sx2, ex2) => 
                {
                    lastSelectedFolder = fileManagerViewModel.SelectedFolder;
                };

                fileManagerViewModel.SelectedRootFolderChanged += (sx2, ex2) =>
                {
                    lastSelectedRootFolder = (FileManagerFolder)fileManagerViewModel.SelectedRootFolder;
                };

                fileManagerViewModel.RootFolderLoaded += (sx2, ex2) =>
                {
                    RootFolderLoaded?.Invoke(this, EventArgs.Empty);
                };

                // Raised once here as well as on each later view model notification, so listeners
                // hear about the roots that exist right after this load.
                RootFolderLoaded?.Invoke(this, EventArgs.Empty);

                // Overwrites the history with what the view model actually selected, which may
                // differ from the remembered values if the view model changed or rejected them.
                lastSelectedRootFolder = (FileManagerFolder)fileManagerViewModel.SelectedRootFolder;
                lastSelectedFolder = fileManagerViewModel.SelectedFolder;
            };

            // Disposes the view model created by the matching Loaded. The next Loaded creates a
            // new one.
            Unloaded += (sx, ex) =>
            {
                fileManagerViewModel.Dispose();
            };

            // The tap handlers are wired once, in the constructor. They depend on
            // fileManagerViewModel, which exists only after Loaded.
            listItems.ItemTap += ListItems_ItemTap;
            listFolders.ItemTap += ListFolders_ItemTap;
            // The select button hands on the files chosen in the list.
            listItems.SelectionChanged += (sx, ex) => SelectedItems = listItems.SelectedItems;
        }
        /// <summary>
        /// Select a file in file manager, asynchronously
        /// </summary>
        /// <param name="selectedFile">Full path of the file to select</param>
        public async Task<bool> SelectFileAsync(string selectedFile)
        {
           TaskCompletionSource<bool> tcs;

            // Does the actual selection. It returns false, without throwing, for a null path, a
            // path that FileUtils doesn't classify as a file, a file the view model can't find a
            // folder item for, or an item that isn't in the list.
            Func<Task<bool>> selectAsync = async () =>
            {
                if (selectedFile == null)
                {
                    return false;
                }

                if (FileUtils.GetPathType(selectedFile) != FileUtils.PathType.File)
                {
                    return false;
                }

                // Makes the view model open the folder that holds the file and return the item
                // that stands for the file, or null.
                var item = await fileManagerViewModel.SelectFolderFromFileAsync(selectedFile);

                if (item == null)
                {
                    return false;
                }

                // An empty delegate queued at ContextIdle priority. Awaiting it lets the
                // dispatcher finish pending layout and binding work first, so listItems.Items
                // holds the newly opened folder's items before IndexOf runs.
                await listItems.Dispatcher.InvokeAsync(() =>
                { }, DispatcherPriority.ContextIdle);

                var index = listItems.Items.IndexOf(item);

                if (index < 0)
                {
                    return false;
                }

                // Fixed cell size used to compute the scroll position. rows is the number of cells
                // that fit across the list width, and the target line is the ceiling of (index +
                // 1) / rows. For example, with an ActualWidth of 650, rows = floor(650 / 210) = 3,
                // so index 7 sits on line ceil(8 / 3) = 3 and the offset is (3 - 1) * 190 = 380.
                var itemSize = new Size(210, 190);

                var rows = Math.Floor(listItems.ActualWidth / itemSize.Width);

                var offset = ((Math.Ceiling((index + 1) / rows) - 1) * itemSize.Height);

                listItems.ScrollToVerticalOffset((double)offset);

                listItems.SelectedItem = item;

                return true;
            };

            // If the control is already loaded, the selection runs at once. Otherwise it waits for
            // the next Loaded, because fileManagerViewModel only exists after Loaded.
            if (IsLoaded)
            {
                // ConfigureAwait(false): the caller's code after this await is not forced back
                // onto the captured context.
                var result = await selectAsync().ConfigureAwait(false);

                return result;
            }

            // Declared before they are assigned so that each lambda can unsubscribe itself and the
            // other handler by reference.
            RoutedEventHandler loaded = null;
            RoutedEventHandler unloaded = null;

            tcs = new TaskCompletionSource<bool>();

            // Runs the selection once, on the first Loaded, and then completes the task with its
            // result. Removing both handlers first keeps a later load or unload from acting again.
            loaded = async (sx, ex) =>
            {
                Loaded -= loaded;
                Unloaded -= unloaded;

                bool selected = await selectAsync();
                tcs.TrySetResult(selected);
            };

            // If the control is unloaded before it loads, the task completes with false.
            // TrySetResult ignores a second completion, so whichever handler finishes first
            // decides the result.
            unloaded = (sx, ex) =>
            {
                tcs.TrySetResult(false);
            };

            Unloaded += unloaded;

            Loaded += loaded;

            return await tcs.Task.ConfigureAwait(false);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// A tap on an item's check box is left to the check box, so toggling it doesn't also
        /// select the item or open a folder. Any other tap selects the tapped item. If the item is
        /// a folder, the tap also opens it.
        /// </summary>
        async void ListItems_ItemTap(object sender, TapItemEventArgs e)
        {
            var checkBox = e.Element.FindRecursiveChild<CheckBoxEx>();

            if (checkBox != null && Gesture.IsTapOverElement(listItems, checkBox))
            {
                return;
            }

            var fileManagerItem = (FileManagerItem)e.Element.DataContext;

            listItems.SelectedItem = fileManagerItem;

            if (fileManagerItem.Type != ItemType.Folder)
            {
                return;
            }

            try
            {
                try
                {
                    // The item list ignores input while the folder-open bounce plays, so a second
                    // tap can't start another navigation. The finally block turns input back on
                    // even if the wait or the folder change throws, and those exceptions are
                    // swallowed.
                    listItems.IsHitTestVisible = false;

                    e.Element.Bounce(0.9);

                    // The folder is opened 500 ms after the bounce starts, so the animation can
                    // play before the list contents are replaced.
                    await Task.Delay(500);

                    fileManagerViewModel.SetSelectedFolder((FileManagerFolder)fileManagerItem);
                }
                catch
                {
                }
            }
            finally
            {
                listItems.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Raises DragItemStarting first, so outside handlers can cancel the drag of a file.
        /// Afterwards the drag of a folder is always cancelled, whatever those handlers decided.
        /// </summary>
        void ListItems_DrawItemStarting(object sender, CancelParamEventArgs<ListBoxItem> e)
        {
            DragItemStarting?.Invoke(this, e);

            var fileManagerItem = e.Parameter.DataContext as FileManagerItem;

            if (fileManagerItem != null && fileManagerItem.Type == ItemType.Folder)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handles the end of a drag. The drop point is converted from window to control
        /// coordinates. A drop inside the control copies the dragged items into the Meeting folder
        /// under the pointer. A drop outside it raises DragItemsOut and then ItemsSelected. DragEnd
        /// is raised in finally, including the early returns when there is no window, no folder
        /// under the point or a folder that isn't a Meeting folder.
        /// </summary>
        async void ListItems_DragItemsOut(object sender, DragItems dragItems)
        {
            try
            {
                // Clears the drop-target highlight left by ListItems_DragMoved before anything
                // else, so no entry stays bordered whatever the drop outcome.
                if (this.lastSelectedListBoxItem != null)
                {
                    this.lastSelectedListBoxItem.BorderBrush = Brushes.Transparent;
                    this.lastSelectedListBoxItem = null;
                }

                var window = Window.GetWindow(this);

                if (window == null)
                {
                    return;
                }

                var point = window.TranslatePoint(dragItems.Point, this);

                if (this.IsPointOverElement(point))
                {
                    // Looks up the folder entry from dragItems.Point as received. The converted
                    // point is used only for the inside-or-outside test above.
                    var listBoxItem = (ListBoxItem)listFolders.GetActiveListBoxItemFromPoint(dragItems.Point);

                    if (listBoxItem == null)
                    {
                        return;
                    }

                    var fileManagerFolder = (FileManagerFolder)listBoxItem.DataContext;

                    // Only Meeting folders accept drops. A drop on any other folder type copies
                    // nothing.
                    if (fileManagerFolder.FolderType != FolderType.Meeting)
                    {
                        return;
                    }

                    // Switches the view to the target folder, then flashes its border with a
                    // bounce. The callback eases the border back to transparent.
                    fileManagerViewModel.SelectedRootFolder = fileManagerFolder;

                    listBoxItem.BorderBrush = (Brush)Converter.ToColorBrush("#ff9000", null, true, true);

                    listBoxItem.Bounce(0.9, (easeObject, percent) =>
                    {
                        ArtefactAnimator.AddEase(listBoxItem, Border.BorderBrushProperty, Brushes.Transparent, 0.8, AnimationTransitions.SineEaseIn, 0);
                    }, false);

                    string folderPath = fileManagerFolder.FullPath;

                    // Collects the destination paths that were not added: cancelled by a listener,
                    // failed to copy, or failed to download or write. The alert after the loop
                    // shows only their count.
                    List<string> fileSkipped = new List<string>();

                    foreach (var item in (IList)dragItems.Items)
                    {
                        try
                        {
                            // Creates the target folder on demand inside the loop. If that throws,
                            // the catch at the end of the loop body skips only this item.
                            if (!Directory.Exists(folderPath))
                            {
                                Directory.CreateDirectory(folderPath);
                            }

                            var fileManagerItem = item as FileManagerItem;

                            if (fileManagerItem != null)
                            {
                                var dx = fileManagerItem.FullPath;

                                var fileName = Path.GetFileName(dx);
                                var destinationPath = Path.Combine(folderPath, fileName);

                                // A file dropped onto the folder it already lives in would be
                                // copied onto itself, so it is skipped without being counted as
                                // skipped.
                                if (FileUtils.IsPathEquals(dx, destinationPath))
                                {
                                    continue;
                                }

                                // Each add first goes out as "AppBeforeAddDocument" with a
                                // cancellable argument, so another part of the app can veto the
                                // destination path. A vetoed path counts as skipped, and a
                                // successful add is announced as "AppAddDocument" with the same
                                // path.
                                var cancelEventArgs = new CancelParamEventArgs<string>(destinationPath);

                                Messenger.Default.Notify("AppBeforeAddDocument", cancelEventArgs);

                                if (cancelEventArgs.Cancel)
                                {
                                    fileSkipped.Add(destinationPath);
                                    continue;
                                }

                                // The copy is attempted once, with an overwrite argument of true
                                // and no cancellation. A false result counts the file as skipped.
                                if (FileUtils.TryCopy(dx, destinationPath, 0, true, default(System.Threading.CancellationToken)))
                                {
                                    Messenger.Default.Notify("AppAddDocument", destinationPath);
                                }
                                else
                                {
                                    fileSkipped.Add(destinationPath);
                                }

                                continue;
                            }

                            // Web results are saved under their Name. A link that doesn't parse as
                            // a URI is silently ignored, not counted. A File-type result is
                            // downloaded, and a null download is turned into an exception so it
                            // counts as skipped.
                            var httpResult = item as WebResult;

                            if (httpResult != null)
                            {
                                var uri = Converter.ToUri(httpResult.Link, null);

                                if (uri == null)
                                {
                                    continue;
                                }

                                var path = Path.Combine(folderPath, httpResult.Name);

                                var cancelEventArgs = new CancelParamEventArgs<string>(path);

                                Messenger.Default.Notify("AppBeforeAddDocument", cancelEventArgs);

                                if (cancelEventArgs.Cancel)
                                {
                                    fileSkipped.Add(path);
                                    continue;
                                }

                                try
                                {
                                    byte[] fileData;

                                    if (httpResult.Type == WebResultType.File)
                                    {
                                        fileData = await ImageUtils.GetByteFromUriAsync(uri);

                                        if (fileData == null)
                                        {
                                            throw new Exception("Download error");
                                        }
                                    }
                                    else
                                    {
                                        // Any other web result becomes an Internet Shortcut text
                                        // file: a "[InternetShortcut]" header and a URL= line with
                                        // the link, UTF-8 encoded.
                                        fileData = Encoding.UTF8.GetBytes("[InternetShortcut]" + Environment.NewLine + "URL=" + httpResult.Link);
                                    }

                                    FileUtils.WriteAllBytes(path, fileData);

                                    Messenger.Default.Notify("AppAddDocument", path);
                                }
                                catch
                                {
                                    fileSkipped.Add(path);
                                }

                                continue;
                            }

                            // Files from the AD drive are downloaded from their WebUrl and saved
                            // under their Name, with the same veto, skip and notify rules as web
                            // results. Items of any type not handled in this loop are ignored.
                            var file = item as ADManagerFile;

                            if (file != null)
                            {
                                var uri = Converter.ToUri(file.WebUrl, null);

                                if (uri == null)
                                {
                                    continue;
                                }

                                var path = Path.Combine(folderPath, file.Name);

                                var cancelEventArgs = new CancelParamEventArgs<string>(path);

                                Messenger.Default.Notify("AppBeforeAddDocument", cancelEventArgs);

                                if (cancelEventArgs.Cancel)
                                {
                                    fileSkipped.Add(path);
                                    continue;
                                }

                                try
                                {
                                    var fileData = await ImageUtils.GetByteFromUriAsync(uri);

                                    if (fileData == null)
                                    {
                                        throw new Exception("Download error");
                                    }

                                    FileUtils.WriteAllBytes(path, fileData);

                                    Messenger.Default.Notify("AppAddDocument", path);
                                }
                                catch
                                {
                                    fileSkipped.Add(path);
                                }
                            }
                        }
                        catch
                        {

                        }
                    }

                    if (fileSkipped.Count > 0)
                    {
                        // The alert is queued at Background priority and not awaited, so the drop
                        // handler and DragEnd finish first and the dialog appears afterwards.
                        Dispatcher.InvokeAsync(() =>
                        {
                            PromptDialog.ShowAlert(null, string.Format(Utils.LanguageDictionary.Default.GetValue("FileManagerNotTheOwner"), fileSkipped.Count), null);
                        }, DispatcherPriority.Background);
                    }
                }
                else
                {
                    // The null-conditional makes a missing dragItems or an empty item list raise
                    // nothing, apart from DragEnd in finally.
                    if (dragItems?.Items.Count > 0)
                    {
                        DragItemsOut?.Invoke(this, dragItems);

                        ItemsSelected?.Invoke(this, (IList)dragItems.Items);
                    }
                }
            }
            finally
            {
                DragEnd?.Invoke(this, EventArgs.Empty);
            }
        }

        #region Events
        /// <summary>
        /// Called as the drag moves: forwards the point through DragMoved, then borders the Meeting
        /// folder entry under the point as the drop target. The previous highlight is cleared
        /// first, so at most one entry is bordered at a time.
        /// </summary>
        void ListItems_DragMoved(object sender, Point point)
        {
            ListBoxItem listBoxItem;

            DragMoved?.Invoke(this, point);

            listBoxItem = (ListBoxItem)listFolders.GetActiveListBoxItemFromPoint(point);

            if (lastSelectedListBoxItem != null)
            {
                lastSelectedListBoxItem.BorderBrush = Brushes.Transparent;
            }

            if (listBoxItem == null)
            {
                return;
            }

            // Entries of any other folder type get no highlight, matching the drop rule in
            // ListItems_DragItemsOut.
            if (((FileManagerFolder)listBoxItem.DataContext).FolderType != FolderType.Meeting)
            {
                return;
            }

            listBoxItem.BorderBrush = (Brush)Converter.ToColorBrush("#ff9000", null, true, true);

            lastSelectedListBoxItem = listBoxItem;
        }
        #endregion events handling

        /// <summary>
        /// ADDrive roots don't go through the view model: the AD manager's selection is reset to
        /// its root drive instead. Web roots do nothing on tap. Any other folder is opened through
        /// the view model, which also updates the static history.
        /// </summary>
        void ListFolders_ItemTap(object sender, TapItemEventArgs e)
        {
            var item = e.Element.DataContext as FileManagerFolder;

            if (item.FolderType == FolderType.ADDrive)
            {
                var adDriveManager = adManager.DataContext as Utils.ADDriveManager;

                if (adDriveManager != null)
                {
                    adDriveManager.SelectedItem = adDriveManager.RootDrive;
                }

                return;
            }

            if(item.FolderType == FolderType.Web)
            {
                return;
            }

            fileManagerViewModel.SetSelectedFolder(item);
        }

        /// <summary>
        /// Toggles the side folder panel. Closing animates its width to 0, hides the button
        /// container and shifts the back button 54 units right. Opening reverses each step.
        /// </summary>
        void OpenButtonEx_Click(object sender, RoutedEventArgs e)
        {
            isMenuOpened = !isMenuOpened;

            if (isMenuOpened)
            {
                listFolders.WidthTo(210, 0.5, AnimationTransitions.SineEaseOut);

                buttonsCnt.AutoAlphaCollapsedTo(1, 0, AnimationTransitions.SineEaseOut, 0.2);

                ArtefactAnimator.AddEase(backButton, MarginProperty, new Thickness(0), 0.3, AnimationTransitions.SineEaseOut, 0);
            }
            else
            {
                listFolders.WidthTo(0, 0.5, AnimationTransitions.SineEaseOut);

                buttonsCnt.AutoAlphaCollapsedTo(0);

                ArtefactAnimator.AddEase(backButton, MarginProperty, new Thickness(54, 0, 0, 0), 0.3, AnimationTransitions.SineEaseOut, 0);
            }
        }

        /// <summary>
        /// Item containers can be unloaded while the list stays alive. This makes sure a file
        /// item's icon drawing stops when its container goes away. A new Unloaded subscription is
        /// made each time a container loads.
        /// </summary>
        void ItemContainer_Loaded(object sender, RoutedEventArgs e)
        {
            var d = sender as FrameworkElement;

            var fileItem = d.DataContext as FileManagerItem;

            if (fileItem == null)
            {
                return;
            }

            d.Unloaded += (sx2, ex2) =>
            {
                fileItem.StopDrawIcon();
            };
        }

        /// <summary>
        /// Opens the map-network-folder dialog modally. The button ignores input from the click
        /// until the dialog closes, and exceptions are swallowed, so a failure only re-enables the
        /// button.
        /// </summary>
        async void OpenMapNetFolderButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(500);

                var parentWindow = Window.GetWindow(this);

                CancelEventHandler okActionClm = null;

                var win = new MapNetFolderWindow();

                // If the owner window begins closing while the modal dialog is open, the dialog is
                // closed first. The handler is detached again once ShowDialog returns.
                okActionClm = (sx, ex) =>
                {
                    if (win.IsVisible == false)
                    {
                        return;
                    }
                    win.TryClose();
                };

                win.Owner = parentWindow;
                parentWindow.Closing += okActionClm;

                win.ShowDialog();

                parentWindow.Closing -= okActionClm;
            }
            catch
            {
                
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// When the text is wider than its enclosing Panel, a negative left margin equal to the
        /// overflow shifts it left, so its right end lines up with the panel's right edge. For
        /// example, 300 wide text in a 250 wide panel gets a left margin of -50. Text that fits
        /// gets a zero margin.
        /// </summary>
        void TextBlock_LeftAlignCheck(object sender, SizeChangedEventArgs e)
        {
            var text = sender as TextBlock;

            var container = text.FindRecursiveParent<Panel>();

            var textOverflow = text.ActualWidth - container.ActualWidth;

            text.Margin = textOverflow > 0 ? new Thickness(-textOverflow, 0, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// Reads the Selected list of the first visible ListBoxEx inside the control, not the
        /// SelectedItems property. It returns null when no such list is visible.
        /// </summary>
        public IList GetSelectedItems()
        {
            var selectedItems = this.FindRecursiveChild<ListBoxEx>(l => l.IsVisible)?.Selected;

            return selectedItems;
        }
        /// <summary>
        /// ItemsSelected is raised only when at least one item is selected. A null or empty
        /// SelectedItems does nothing.
        /// </summary>
        void ButtonSelect_Click(object sender, RoutedEventArgs e)
        {
            if(SelectedItems?.Count > 0)
            {
                ItemsSelected?.Invoke(this, SelectedItems);
            }
        }

        /// <summary>
        /// Filter for the folder-contents view. With a null or empty AllowedExtensions every item
        /// passes. Otherwise only files are checked, and folders always pass so the user can still
        /// navigate. Accepted is set to false only, never to true.
        /// </summary>
        void FilteredFolderItems_Filter(object sender, FilterEventArgs e)
        {
            if(AllowedExtensions?.Length > 0)
            {
                var f = e.Item as FileManagerFile;

                if (f != null)
                {
                    // GetExtension keeps the dot, and the comparison ignores case. For example,
                    // "Report.PDF" yields ".PDF", which matches an allowed ".pdf".
                    var ext = Path.GetExtension(f.FullPath);
                    if (!AllowedExtensions.Any(fe => string.Equals(fe, ext, StringComparison.OrdinalIgnoreCase)))
                    {
                        e.Accepted = false;
                    }
                }
            }
        }

        /// <summary>
        /// Filter for the root-folder list. Only the Web root can be hidden, and only when
        /// AllowedExtensions is non-empty and allows neither ".url" nor any extension that
        /// FileUtils.IsImage accepts.
        /// </summary>
        void FilteredRootFolders_Filter(object sender, FilterEventArgs e)
        {
            if (AllowedExtensions?.Length > 0)
            {
                var f = e.Item as FileManagerFolder;

                if (f == null || f.FolderType != FolderType.Web)
                {
                    return;
                }

                if (AllowedExtensions.Any(ext => string.Equals(ext, ".url", StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // Each extension is tested by appending it to a placeholder file name, because
                // IsImage takes a file name rather than an extension.
                if (AllowedExtensions.Any(ext => FileUtils.IsImage("dummy" + ext)))
                {
                    return;
                }

                e.Accepted = false;
            }
        }

        /// <summary>
        /// Resets the history shared by all instances, so the next Loaded starts again from the
        /// first Meeting root folder with no subfolder reopened.
        /// </summary>
        public static void ClearHistory()
        {
            lastSelectedFolder = null;
            lastSelectedRootFolder = null;
        }
        #endregion
    }
}
