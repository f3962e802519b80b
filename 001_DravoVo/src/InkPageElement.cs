/*
 * Models one element placed on an ink page: a file under storageFolder named by its Key plus the
 * lowercased extension of its Name, and a set of ink canvases, one per page index, that hold
 * strokes drawn over it. Layout state (transform, z-order, state string, size, current page,
 * fullscreen) is changed through Set* methods that raise PropertyChanged, then optionally Updated
 * and a specific event. The fullscreen, editable and browsable flags together decide Movable.
 * Content, image, open-command and email work goes to a factory found from the Name; with none,
 * those calls return null or false. Once disposed, the Set* methods stop raising Updated and their
 * own events, and the data methods return early.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class InkPageElement : ObservableObject, IDisposable
    {
        /// <summary>
        /// For the events raised by the Set* methods, the bool argument is the raiseUpdateEvent
        /// flag, so a listener can tell whether Updated was also requested. EditableChanged,
        /// BrowsableChanged and MovableChanged carry the new value instead.
        /// </summary>
        public event EventHandler? Disposed;
        public event EventHandler<ListBoxItem>? ContentCreated;
        public event EventHandler? DataChanged;
        public event EventHandler? SizeChanged;
        public event EventHandler? Updated;
        public event EventHandler<bool>? StateChanged;
        public event EventHandler<bool>? CurrentIndexChanged;
        public event EventHandler<bool>? ManipulationChanged;
        public event EventHandler<bool>? ZIndexChanged;
        public event EventHandler<bool>? InFullscreenChanged;
        public event EventHandler<bool>? MovableChanged;
        public event EventHandler<bool>? EditableChanged;
        public event EventHandler<bool>? BrowsableChanged;

        private bool _isDisposed = false;

        /// <summary>
        /// Stays null when no factory matches the Name; every Can* property then reads false and
        /// the factory-backed calls return null.
        /// </summary>
        private FileElementFactoryBase? elementFactory;

        private bool _isTranparent;
        private Transformation2D? _manipulationData;
        private int _zIndex;
        private string _state;
        private Size _size;
        private int _currentIndex;
        private bool _inFullscreen;
        private bool _editable;
        private bool _browsable;
        private bool _movable;
        private object? _tag;

        public DateTime WriteDate { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Raises the WriteDate change only when the value differs. SetDataAsync assigns the
        /// property directly instead of calling this method.
        /// </summary>
        public void SetWriteDate(DateTime value)
        {
            if (WriteDate == value)
            {
                return;
            }

            WriteDate = value;
            OnPropertyChanged("WriteDate");
        }

        public bool IsTransparent
        {
            get => _isTranparent;
            set
            {
                if (_isTranparent == value)
                {
                    return;
                }

                _isTranparent = value;
                OnPropertyChanged("IsTransparent");
            }
        }

        /// <summary>
        /// Example: Key "abc" and Name "Photo.PNG" give "abc.png" inside storageFolder.
        /// GetDataAsync builds the same path by hand.
        /// </summary>
        public string FileUrl
        {
            get { return Path.Combine(storageFolder, Key + Extension); }
        }

        /// <summary>
        /// Maps a page index to the canvas holding that page's strokes; canvases are only added
        /// through GetOrAdd calls with a factory sized to the current Size.
        /// </summary>
        private Dictionary<int, InkCanvasEx>? inkCanvasDictionary;
        private readonly string? storageFolder;

        /// <summary>
        /// An element of a page: its key, its name and the folder that holds its file.
        /// </summary>
        public InkPageElement(string? key, string? name, string? storageFolder)
        {
            Key = key;
            Name = name;
            this.storageFolder = storageFolder;
            // The handler that shows the element is the one that takes its file's extension.
            elementFactory = FileElementFactoryBase.Find(name);
            inkCanvasDictionary = new Dictionary<int, InkCanvasEx>();
        }

        public string? Key { get; private set; }
        public string? Extension
        {
            get { return Path.GetExtension(Name).ToLower(); }
        }

        public string? Name { get; private set; }

        public bool IsDisposed
        {
            get => _isDisposed;
        }

        public Transformation2D? ManipulationData
        {
            get => _manipulationData;
            set
            {
                SetManipulationData(value, true, true);
            }
        }

        /// <summary>
        /// PropertyChanged is always raised on a real change. Updated is raised only when asked for
        /// and the element is not disposed, not in fullscreen and not editable. ManipulationChanged
        /// needs only the not-disposed check. Equals(object, object) treats two nulls as equal, so
        /// setting null twice raises nothing.
        /// </summary>
        public void SetManipulationData(Transformation2D? value, bool raiseUpdateEvent = true, bool raiseManipulationChangedEvent = true)
        {
            if (Equals(_manipulationData, value))
            {
                return;
            }

            _manipulationData = value;
            OnPropertyChanged("ManipulationData");

            if (raiseUpdateEvent)
            {
                if (_isDisposed == false && InFullscreen == false && Editable == false)
                {
                    Updated?.Invoke(this, EventArgs.Empty);
                }
            }

            if (raiseManipulationChangedEvent)
            {
                if (_isDisposed)
                {
                    return;
                }

                ManipulationChanged?.Invoke(this, raiseUpdateEvent);
            }
        }

        public int ZIndex
        {
            get => _zIndex;
            set
            {
                SetZIndex(value, true, true);
            }
        }

        /// <summary>
        /// Follows the same rules as SetManipulationData. Updated is held back in fullscreen or
        /// edit mode, and ZIndexChanged is raised unless disposed.
        /// </summary>
        public void SetZIndex(int value, bool raiseUpdateEvent = true, bool raiseZIndexChangedEvent = true)
        {
            if (_zIndex == value)
            {
                return;
            }

            _zIndex = value;
            OnPropertyChanged("ZIndex");

            if (raiseUpdateEvent)
            {
                if (_isDisposed == false && InFullscreen == false && Editable == false)
                {
                    Updated?.Invoke(this, EventArgs.Empty);
                }
            }

            if (raiseZIndexChangedEvent)
            {
                if (_isDisposed)
                {
                    return;
                }

                ZIndexChanged?.Invoke(this, raiseUpdateEvent);
            }
        }

        public string State
        {
            get => _state;
            set
            {
                SetState(value, true, true);
            }
        }

        /// <summary>
        /// Unlike the transform and z-order setters, Updated here is raised even in fullscreen or
        /// edit mode, as long as the element is not disposed.
        /// </summary>
        public void SetState(string value, bool raiseUpdateEvent = true, bool raiseStateChangedEvent = true)
        {
            if (_state == value)
            {
                return;
            }

            _state = value;
            OnPropertyChanged("State");

            if (raiseUpdateEvent)
            {
                if (_isDisposed == false)
                {
                    Updated?.Invoke(this, EventArgs.Empty);
                }
            }

            if (raiseStateChangedEvent)
            {
                if (_isDisposed)
                {
                    return;
                }

                StateChanged?.Invoke(this, raiseUpdateEvent);
            }
        }

        public string? FactoryType
        {
            get { return elementFactory?.GetType().Name; }
        }

        public Size Size
        {
            get => _size;
            set
            {
                SetSize(value, true);
            }
        }

        /// <summary>
        /// Existing canvases are resized before SizeChanged fires. The resize and the event are
        /// both skipped once disposed, but PropertyChanged is still raised.
        /// </summary>
        public void SetSize(Size value, bool raiseSizeChanged = true)
        {
            if (_size == value)
            {
                return;
            }

            _size = value;
            OnPropertyChanged("Size");

            UpdateInkCanvasSize();

            if (raiseSizeChanged)
            {
                if (_isDisposed)
                {
                    return;
                }

                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int CurrentIndex
        {
            get => _currentIndex;
            set
            {
                SetCurrentIndex(value, true, true);
            }
        }

        /// <summary>
        /// CurrentInkCanvas is announced as changed too, because its value depends on the index.
        /// </summary>
        public void SetCurrentIndex(int value, bool raiseUpdateEvent = true, bool raiseCurrentIndexChangedEvent = true)
        {
            if (_currentIndex == value)
            {
                return;
            }

            _currentIndex = value;
            OnPropertyChanged("CurrentIndex");
            OnPropertyChanged("CurrentInkCanvas");

            if (raiseUpdateEvent)
            {
                if (_isDisposed == false)
                {
                    Updated?.Invoke(this, EventArgs.Empty);
                }
            }

            if (raiseCurrentIndexChangedEvent)
            {
                if (_isDisposed)
                {
                    return;
                }

                CurrentIndexChanged?.Invoke(this, raiseUpdateEvent);
            }
        }

        /// <summary>
        /// Looks up the canvas for CurrentIndex with GetOrAdd, passing a factory that builds an
        /// InkCanvasEx sized to the current Size.
        /// </summary>
        public InkCanvasEx CurrentInkCanvas
        {
            get => inkCanvasDictionary.GetOrAdd(CurrentIndex, () => new InkCanvasEx(Size));
        }

        /// <summary>
        /// Plain lookup that never creates a canvas; an index with no canvas gives null.
        /// </summary>
        public InkCanvasEx? GetInkCanvas(int index)
        {
            InkCanvasEx? canvas;

            if (inkCanvasDictionary.TryGetValue(index, out canvas))
            {
                return canvas;
            }

            return null;
        }

        /// <summary>
        /// Each page named in the map has its strokes cleared and rebuilt from the SimpleStroke
        /// points and drawing attributes. Pages not named keep their strokes. A null list for a
        /// page leaves that page empty. A null map, or a disposed element, changes nothing.
        /// </summary>
        public void SetPagesStrokes(Dictionary<int, List<SimpleStroke>> pagesStrokes)
        {
            if (_isDisposed)
            {
                return;
            }

            if (pagesStrokes != null)
            {
                foreach (var item in pagesStrokes.Keys)
                {
                    var canvas = inkCanvasDictionary.GetOrAdd(item, () => new InkCanvasEx(Size));

                    canvas.Strokes.Clear();
                    pagesStrokes[item]?.ForEach(_ =>
                    {
                        canvas.Strokes.Add(new System.Windows.Ink.Stroke(new System.Windows.Input.StylusPointCollection(_.StylusPoints), _.DrawingAttributes));
                    });
                }
            }
        }

        /// <summary>
        /// Returns null when disposed. Otherwise it returns only pages that have at least one
        /// stroke, so empty canvases drop out of the result. Each Stroke is converted with an
        /// explicit cast to SimpleStroke.
        /// </summary>
        public Dictionary<int, List<SimpleStroke>>? GetPagesStrokes()
        {
            if (_isDisposed)
            {
                return null;
            }

            var infos = new Dictionary<int, List<SimpleStroke>>();

            foreach (var item in inkCanvasDictionary.Keys)
            {
                var parent = inkCanvasDictionary.GetOrAdd(item, () => new InkCanvasEx(Size));
                // Lays out the canvas before its strokes are read.
                parent.UpdateLayout();

                if (parent.Strokes?.Count > 0)
                {
                    infos.AddOrUpdate(item, parent.Strokes.Select(_ => (SimpleStroke)_).ToList());
                }
            }

            return infos;
        }

        /// <summary>
        /// Width and Height are copied to every existing canvas. Canvases made later get the size
        /// through their constructor.
        /// </summary>
        private void UpdateInkCanvasSize()
        {
            if (_isDisposed)
            {
                return;
            }

            foreach (var item in inkCanvasDictionary.Keys)
            {
                inkCanvasDictionary[item].Width = Size.Width;
                inkCanvasDictionary[item].Height = Size.Height;
            }
        }

        public bool InFullscreen
        {
            get => _inFullscreen;
            set
            {
                SetInFullscreen(value, true, true);
            }
        }

        /// <summary>
        /// Raises the events first, then updates Movable, then sets Browsable to match. Example,
        /// leaving fullscreen with editing off: UpdateMovable still sees Browsable true and keeps
        /// Movable false; clearing Browsable then reruns UpdateMovable, which makes Movable true.
        /// </summary>
        public void SetInFullscreen(bool value, bool raiseUpdateEvent = true, bool raiseInFullscreenChanged = true)
        {
            if (_inFullscreen == value)
            {
                return;
            }

            _inFullscreen = value;
            OnPropertyChanged("InFullscreen");

            if (raiseUpdateEvent)
            {
                if (_isDisposed == false)
                {
                    Updated?.Invoke(this, EventArgs.Empty);
                }
            }

            if (raiseInFullscreenChanged)
            {
                if (_isDisposed == false)
                {
                    InFullscreenChanged?.Invoke(this, raiseUpdateEvent);
                }
            }

            UpdateMovable();

            Browsable = value;
        }

        /// <summary>
        /// Has no dispose check and no Update flag. EditableChanged fires on every real change with
        /// the new value.
        /// </summary>
        public bool Editable
        {
            get => _editable;
            set
            {
                if (_editable == value)
                {
                    return;
                }

                _editable = value;

                OnPropertyChanged("Editable");
                EditableChanged?.Invoke(this, value);
                UpdateMovable();
            }
        }

        public bool Browsable
        {
            get => _browsable;
            set
            {
                if (_browsable == value)
                {
                    return;
                }

                _browsable = value;
                OnPropertyChanged("Browsable");

                BrowsableChanged?.Invoke(this, value);
                UpdateMovable();
            }
        }

        public bool Movable
        {
            get => _movable;
        }

        /// <summary>
        /// Movable is false while browsable or editable; otherwise it is the opposite of
        /// InFullscreen. Example: not browsable, not editable, not fullscreen gives true.
        /// MovableChanged fires only when the result changes.
        /// </summary>
        private void UpdateMovable()
        {
            var newMovable = Browsable || Editable ? false : !InFullscreen;
            if (_movable == newMovable)
            {
                return;
            }

            _movable = newMovable;

            OnPropertyChanged("Movable");
            MovableChanged?.Invoke(this, newMovable);
        }

        /// <summary>Set while the whiteboard has this element selected (LayerWindow.SelectedPageElement).</summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Values are compared by reference through object ==, so a newly boxed value type always
        /// counts as a change.
        /// </summary>
        public object? Tag
        {
            get => _tag;
            set
            {
                if (_tag == value)
                {
                    return;
                }

                _tag = value;
                OnPropertyChanged("Tag");
            }
        }

        public bool CanDuplicate
        {
            get { return elementFactory?.CanDuplicate ?? false; }
        }

        public bool CanDuplicateAsImage
        {
            get { return elementFactory?.CanDuplicateAsImage ?? false; }
        }

        public bool CanDrawOver
        {
            get { return elementFactory?.CanDrawOver ?? false; }
        }

        public bool CanOpen
        {
            get { return elementFactory?.CanOpen ?? false; }
        }

        public bool CanSend
        {
            get { return elementFactory?.CanSend ?? false; }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The flag is set first, so a second call returns at once. With removeFile, the file
        /// delete is started and not awaited; its 2000 argument is passed as given. The canvases
        /// are then cleared and Disposed is raised.
        /// </summary>
        public void Dispose(bool removeFile = true)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (removeFile == true)
            {
                if (string.IsNullOrEmpty(FileUrl) == false)
                {
                    FileUtils.TryDeleteAsync(FileUrl, 2000, false).Forget(true);
                }
            }

            inkCanvasDictionary?.Clear();

            Disposed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Checks whether any factory matches the given path; this element's own factory plays no
        /// part.
        /// </summary>
        public bool CanCreateContent(string filePath)
        {
            return (FileElementFactoryBase.Find(filePath) != null);
        }

        public void InitializeTools(PopupMenu menuTools)
        {
            if (elementFactory == null)
            {
                return;
            }

            elementFactory.InitializeTools(menuTools);
        }

        /// <summary>
        /// Writes the bytes to FileUrl on a worker thread, and any write failure is swallowed.
        /// onFileWrited runs only after a write that did not throw. With no factory the bytes are
        /// swapped for a one-byte array. WriteDate then comes from the file on disk, or MinValue if
        /// no file exists. Returns false only when disposed.
        /// </summary>
        public async Task<bool> SetDataAsync(byte[] data, Action? onFileWrited = null)
        {
            if (_isDisposed == true)
            {
                return false;
            }

            if (elementFactory == null)
            {
                data = new byte[1];
            }

            await Task.Run(() =>
            {
                if (string.IsNullOrEmpty(FileUrl))
                {
                    return;
                }

                try
                {
                    FileUtils.WriteAllBytes(FileUrl, data);
                    onFileWrited?.Invoke();
                }
                catch
                {
                }
            });

            if (File.Exists(FileUrl) == true)
            {
                WriteDate = File.GetLastWriteTime(FileUrl);
            }
            else
            {
                WriteDate = DateTime.MinValue;
            }

            // The capability flags come from the factory, so listeners are told to reread them
            // after new data arrives.
            OnPropertyChanged("CanDrawOver");
            OnPropertyChanged("CanOpen");
            OnPropertyChanged("CanSend");
            OnPropertyChanged("CanDuplicateAsImage");
            OnPropertyChanged("CanDuplicate");
            OnPropertyChanged("WriteDate");
            DataChanged?.Invoke(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Gives null when disposed, when the file is missing or when the read throws.
        /// ConfigureAwait(false) means the caller may resume off the UI thread.
        /// </summary>
        public async Task<byte[]?> GetDataAsync()
        {
            if (_isDisposed == true)
            {
                return null;
            }

            var file = Path.Combine(storageFolder, $"{Key}{Extension}");
            return await Task.Run(() =>
            {
                if (string.IsNullOrEmpty(file))
                {
                    return null;
                }

                if (File.Exists(file))
                {
                    try
                    {
                        return FileUtils.ReadAllBytes(file);
                    }
                    catch
                    {
                        return null;
                    }
                }

                return null;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The copy keeps the same Key and Name but lives in newStorageFolder. Layout values are
        /// copied through the setters, then strokes, then the file bytes. These are written into
        /// the new folder, so the source file stays in place.
        /// </summary>
        public async Task<InkPageElement?> CloneAsync(string newStorageFolder)
        {
            if (_isDisposed == true)
            {
                return null;
            }

            var result = new InkPageElement(Key, Name, newStorageFolder)
            {
                Size = Size,
                ZIndex = ZIndex,
                ManipulationData = ManipulationData,
                CurrentIndex = CurrentIndex
            };

            result.SetPagesStrokes(GetPagesStrokes());
            await result.SetDataAsync(await GetDataAsync(), null);

            return result;
        }

        /// <summary>
        /// ContentCreated is raised in the finally block, so it also fires when the factory returns
        /// null or throws. The exception still reaches the caller.
        /// </summary>
        public async Task<FrameworkElement?> TryCreateContentAsync(ListBoxItem listBoxItem, Action? onDataEdited = null)
        {
            if (elementFactory == null)
            {
                return null;
            }

            try
            {
                return await elementFactory.TryCreateContentAsync(listBoxItem, onDataEdited);
            }
            finally
            {
                ContentCreated?.Invoke(this, listBoxItem);
            }
        }

        public async Task<string?> GetOpenCommandAsync()
        {
            if (elementFactory == null)
            {
                return null;
            }

            return await elementFactory.GetOpenCommandAsync(this).ConfigureAwait(false);
        }

        public async Task<byte[]?> GetImageDataAsync()
        {
            if (elementFactory == null)
            {
                return null;
            }

            return await elementFactory.GetImageDataAsync(this).ConfigureAwait(false);
        }

        public async Task<EmailAttachment?> GetEmailAttachmentAsync()
        {
            if (elementFactory == null)
            {
                return null;
            }

            return await elementFactory.GetEmailAttachmentAsync(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Each canvas's stroke count is read synchronously on that canvas's Dispatcher, so this
        /// can be called from a background thread. It stops at the first page that has strokes.
        /// </summary>
        public bool HasStrokes()
        {
            foreach (var item in inkCanvasDictionary.Keys)
            {
                if (inkCanvasDictionary.TryGetValue(item, out var canvas) == true)
                {
                    var result = false;

                    canvas.Dispatcher.Invoke(() =>
                    {
                        result = (canvas.Strokes.Count > 0);
                    });

                    if (result == true)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Raises Updated with none of the checks the Set* methods apply, including the disposed
        /// check.
        /// </summary>
        public void RaiseUpdated()
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }
    }
}
