/*
 * Keeps one drawing page: a WPF ink canvas for its own strokes, a list of placed elements that
 * each have their own ink canvas, a background brush or image file, a grid type and a storage
 * folder on disk. Incoming stroke data, ink actions and element states are routed by key either to
 * the page canvas or to the matching element. Incoming element geometry is rescaled from the
 * sender's container size to this page's Size before it is applied. Changes reach outside code
 * through PropertyChanged, ElementsListChanged and PageElementUpdated. After Dispose, most public
 * methods return without doing anything, because they check the shared disposed flag first.
 */
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo
{
    public class InkPage : ObservableObject, IDisposable
    {
        /// <summary>
        /// Set once by Dispose and never reset; most methods test it first and return early or do
        /// nothing.
        /// </summary>
        bool _isDisposed;

        /// <summary>
        /// The only list that is changed; outside code sees it through the read-only ElementsList
        /// wrapper.
        /// </summary>
        readonly ObservableCollection<InkPageElement> baseElementsList;

        /// <summary>
        /// Receives each element's Updated event through Element_Updated; add and remove lock on
        /// the instance, so subscribing from several threads is serialized.
        /// </summary>
        EventHandler PageElementUpdatedInternal;

        public event EventHandler PageElementUpdated
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                PageElementUpdatedInternal += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                PageElementUpdatedInternal -= value;
            }
        }

        InkCanvasEx inkCanvas;
        public InkCanvasEx InkCanvas
        {
            get { return inkCanvas; }
            private set { inkCanvas = value; }
        }

        string key;
        public string Key
        {
            get { return key; }
            private set { key = value; }
        }

        readonly string storageFolder;
        public string StorageFolder
        {
            get { return storageFolder; }
        }

        readonly string elementsFolder;
        public string ElementsFolder
        {
            get { return elementsFolder; }
        }

        ReadOnlyObservableCollection<InkPageElement> elementsList;
        public ReadOnlyObservableCollection<InkPageElement> ElementsList
        {
            get { return elementsList; }
            private set { elementsList = value; }
        }

        NotifyCollectionChangedEventHandler ElementsListChangedInternal;
        public event NotifyCollectionChangedEventHandler ElementsListChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                ElementsListChangedInternal += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                // The null check leaves removing from an empty list as a no-op; Delegate.Remove
                // then does the same as the -= operator.
                if (ElementsListChangedInternal != null)
                {
                    ElementsListChangedInternal = (NotifyCollectionChangedEventHandler)Delegate.Remove(ElementsListChangedInternal, value);
                }
            }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        DateTimeOffset _Date;
        public DateTimeOffset CreationDate
        {
            get { return _Date; }
            set
            {
                // The while loop with a break at its end runs at most once, so it acts as an if;
                // the same pattern is used throughout this class.
                while (_Date != value)
                {
                    _Date = value;
                    OnPropertyChanged("CreationDate");
                    break;
                }
            }
        }

        /// <summary>
        /// The default page size is 1920 by 1080, and the constructor passes it to the new canvas.
        /// </summary>
        Size _Size = new Size(1920, 1080);
        public Size Size
        {
            get { return _Size; }
            set
            {
                while (_Size != value)
                {
                    _Size = value;
                    OnPropertyChanged("Size");

                    // Size may be set while no canvas exists, for example after Dispose; the new
                    // value is still stored and notified.
                    if (InkCanvas is null)
                        break;

                    InkCanvas.Width = value.Width;
                    InkCanvas.Height = value.Height;
                    // Measure and Arrange are called with the new size so that ActualWidth and
                    // ActualHeight take it at once, without waiting for a layout pass;
                    // RunInkAction scales by those values.
                    InkCanvas.Measure(value);
                    InkCanvas.Arrange(new Rect(value));

                    break;
                }
            }
        }

        string _BackgroundFileUrl;
        public string BackgroundFileUrl
        {
            get { return _BackgroundFileUrl; }
            private set
            {
                // Only a change of path raises PropertyChanged, so writing new bytes to the same
                // file path sends no notification.
                if (_BackgroundFileUrl == value)
                    return;

                _BackgroundFileUrl = value;
                OnPropertyChanged("BackgroundFileUrl");
            }
        }

        Brush _Background = Brushes.White;
        public Brush Background
        {
            get
            {
                // Null is never exposed or stored: both the getter and the setter turn it into
                // white.
                if (_Background is null)
                    _Background = Brushes.White;

                return _Background;
            }
            set
            {
                if (value is null)
                    value = Brushes.White;

                while (_Background != value)
                {
                    _Background = value;
                    OnPropertyChanged(nameof(Background));
                    break;
                }
            }
        }

        GridType _GridType;
        public GridType GridType
        {
            get { return _GridType; }
            set
            {
                while (_GridType != value)
                {
                    _GridType = value;
                    OnPropertyChanged("GridType");
                    break;
                }
            }
        }

        /// <summary>
        /// The folder argument is made absolute and elements are stored in its "Elements"
        /// subfolder. CreationDate takes the local time with its offset.
        /// </summary>
        public InkPage(string key, string folder)
        {
            storageFolder = FileUtils.GetAbsolutePath(folder);

            elementsFolder = Path.Combine(StorageFolder, "Elements");

            baseElementsList = new ObservableCollection<InkPageElement>();
            // Subscribing to the wrapper's CollectionChanged lets ElementsListChanged pass on
            // every add, remove or reset made to baseElementsList.
            ElementsList = new ReadOnlyObservableCollection<InkPageElement>(baseElementsList);
            ((INotifyCollectionChanged)ElementsList).CollectionChanged += OnElementsListChanged;

            Key = key;
            CreationDate = DateTime.Now;
            InkCanvas = new InkCanvasEx(Size);
        }

        #region Methods

        /// <summary>
        /// Marks the page disposed first, so calls made during teardown see the flag. It then
        /// disposes each element with the argument false and drops the canvas. Deleting the whole
        /// storage folder, elements included, is started but not awaited. The element list and its
        /// Updated handlers are left as they are.
        /// </summary>
        public void Dispose()
        {
            while (_isDisposed == false)
            {
                _isDisposed = true;

                baseElementsList.ForEach(el =>
                {
                    el.Dispose(false);
                });

                InkCanvas = null;

                FileUtils.TryDeleteAsync(StorageFolder, 2000)
                    .Forget(true);

                break;
            }
        }

        /// <summary>
        /// Resets the page to its blank state: strokes on the page and on elements, all elements,
        /// no grid, a white background and no background file.
        /// </summary>
        public void Clear()
        {
            while (_isDisposed == false)
            {
                ClearStrokes();

                ClearElements();

                GridType = GridType.None;

                Background = Brushes.White;

                BackgroundFileUrl = null;

                break;
            }
        }

        public void ClearElements()
        {
            while (_isDisposed == false)
            {
                // Each element is unsubscribed from Updated and disposed before the list is
                // emptied, and emptying the list raises a single Reset through
                // ElementsListChanged.
                baseElementsList.ForEach(OnElementDispose);

                baseElementsList.Clear();

                break;
            }
        }

        /// <summary>
        /// Any exception from clearing the page canvas is ignored. An element whose canvas fails to
        /// clear is skipped, so the rest are still cleared.
        /// </summary>
        public void ClearStrokes()
        {
            if (_isDisposed)
                return;

            InkCanvasEx inkCanvas = null;

            try
            {
                while (_isDisposed == false)
                {
                    inkCanvas = InkCanvas;
                    if (inkCanvas is null)
                        break;

                    inkCanvas.Strokes.Clear();

                    break;
                }
            }
            catch
            {
            }

            foreach (InkPageElement element in ElementsList)
            {
                try
                {
                    element.CurrentInkCanvas.Strokes.Clear();
                }
                catch
                {
                    continue;
                }
            }
        }

        public void OnStrokeData(StrokeData data)
        {
            if (_isDisposed)
                return;

            // A non-empty Tag sends the data to the element with that key; if no element has that
            // key, the data is dropped and is not drawn on the page canvas.
            if (!string.IsNullOrEmpty(data.Tag))
            {
                InkPageElement el = ElementsList?.FirstOrDefault(e => e.Key == data.Tag);
                if (el != null)
                    el.CurrentInkCanvas.DrawData(data);

                return;
            }

            var inkCanvas = InkCanvas;
            if (inkCanvas is null)
                return;

            inkCanvas.DrawData(data);
        }

        #endregion

        #region Element Methods

        /// <summary>
        /// Rescales the sender's manipulation data to this page and either creates a new element or
        /// refreshes the existing one with the same key. The passed ElementInfo is changed in
        /// place. Returns null after Dispose.
        /// </summary>
        public InkPageElement AddElement(ElementInfo elementInfo)
        {
            while (_isDisposed == false)
            {
                // The smaller of the width and height factors keeps the element's proportions. For
                // example, a 960x720 container on a 1920x1080 page gives factors 2 and 1.5, so the
                // ratio is 1.5 and X = 100 becomes 150. A container width of 0 makes the width
                // factor infinite, so the height factor is used.
                var factor = Size.Width / elementInfo.ContainerSize.Width;

                var ratio = Math.Min(factor, Size.Height / elementInfo.ContainerSize.Height);

                // Positions are rounded to 2 decimals and scale factors to 4.
                elementInfo.ManipulationData.X = Math.Round(elementInfo.ManipulationData.X * ratio, 2);

                elementInfo.ManipulationData.Y = Math.Round(elementInfo.ManipulationData.Y * ratio, 2);

                elementInfo.ManipulationData.ScaleX = Math.Round(elementInfo.ManipulationData.ScaleX * ratio, 4);

                elementInfo.ManipulationData.ScaleY = Math.Round(elementInfo.ManipulationData.ScaleY * ratio, 4);

                // From here the info describes coordinates in this page's size.
                elementInfo.ContainerSize = Size;

                var el = ElementsList.FirstOrDefault(e => e.Key == elementInfo.Key);
                if (el is null)
                {
                    el = new InkPageElement(elementInfo.Key, elementInfo.Name, ElementsFolder);

                    el.CopyPropertiesFrom(elementInfo);

                    el.SetPagesStrokes(elementInfo.Strokes);

                    el.Updated += Element_Updated;

                    baseElementsList.Add(el);

                    return el;
                }

                // An element that is being edited keeps its local state, and the incoming info is
                // not applied.
                if (el.Editable)
                    return el;

                // The handler is detached while state is copied, so any Updated raised during
                // these calls does not reach PageElementUpdated; it is attached again afterwards.
                el.Updated -= Element_Updated;

                el.SetManipulationData(elementInfo.ManipulationData, raiseUpdateEvent: false, raiseManipulationChangedEvent: true);

                el.SetZIndex(elementInfo.ZIndex, raiseUpdateEvent: false, raiseZIndexChangedEvent: true);

                el.CopyPropertiesFrom(elementInfo);

                el.SetPagesStrokes(elementInfo.Strokes);

                el.Updated += Element_Updated;

                return el;
            }

            return null;
        }

        /// <summary>
        /// Adds an already built element as it is, with no rescaling and no check for an element
        /// with the same key; CloneAsync uses this.
        /// </summary>
        public void AddElement(InkPageElement inkPageElement)
        {
            while (_isDisposed == false)
            {
                inkPageElement.Updated += Element_Updated;

                baseElementsList.Add(inkPageElement);

                break;
            }
        }

        /// <summary>
        /// Unlike most methods, this does not check the disposed flag. It returns false when no
        /// element has the key.
        /// </summary>
        public bool RemoveElement(string elementKey)
        {
            var el = ElementsList.FirstOrDefault(e => e.Key == elementKey);
            if (el == null)
                return false;

            el.Updated -= Element_Updated;

            el.Dispose();

            baseElementsList.Remove(el);

            return true;
        }

        /// <summary>
        /// Position, scale and z-order are rescaled and applied only when the element is neither
        /// fullscreen nor being edited. Size, state, current index and fullscreen are always
        /// applied. Each setter is called with raiseUpdateEvent false.
        /// </summary>
        public void UpdateElement(string elementKey, ElementState state)
        {
            while (_isDisposed == false)
            {
                var el = ElementsList.FirstOrDefault(e => e.Key == elementKey);
                if (el is null || el.IsDisposed)
                    break;

                if (!el.InFullscreen && !el.Editable)
                {
                    var factor = Size.Width / state.ContainerSize.Width;

                    var ratio = Math.Min(factor, Size.Height / state.ContainerSize.Height);

                    state.ManipulationData.X = Math.Round(state.ManipulationData.X * ratio, 2);

                    state.ManipulationData.Y = Math.Round(state.ManipulationData.Y * ratio, 2);

                    state.ManipulationData.ScaleX = Math.Round(state.ManipulationData.ScaleX * ratio, 4);

                    state.ManipulationData.ScaleY = Math.Round(state.ManipulationData.ScaleY * ratio, 4);

                    state.ContainerSize = Size;

                    el.SetManipulationData(state.ManipulationData, raiseUpdateEvent: false, raiseManipulationChangedEvent: true);

                    el.SetZIndex(state.ZIndex, raiseUpdateEvent: false, raiseZIndexChangedEvent: true);
                }

                el.SetSize(state.Size, false);

                el.SetState(state.State, raiseUpdateEvent: false, raiseStateChangedEvent: true);

                el.SetCurrentIndex(state.CurrentIndex, raiseUpdateEvent: false, raiseCurrentIndexChangedEvent: true);

                el.SetInFullscreen(state.InFullscreen, raiseUpdateEvent: false, raiseInFullscreenChanged: true);

                break;
            }
        }

        public void UpdateElement(ElementInfo element)
        {
            while (_isDisposed == false)
            {
                var el = ElementsList.FirstOrDefault(e => e.Key == element.Key);
                if (el is null)
                    break;

                // The ElementInfo is passed as the ElementState, so its manipulation data is
                // rescaled in place just as in AddElement.
                UpdateElement(element.Key, element);

                break;
            }
        }

        /// <summary>
        /// The delegate is copied to a local before the null check, so a handler removed on another
        /// thread cannot leave a null between the check and the call. The sender is the element.
        /// </summary>
        void Element_Updated(object sender, EventArgs e)
        {
            while (true)
            {
                var pu = PageElementUpdatedInternal;
                if (pu is null)
                    break;

                pu(sender, e);

                break;
            }
        }

        #endregion

        #region Clone Or Fill Methods

        public async Task<InkPage> CloneAsync(string newKey)
        {
            // The clone's folder sits beside this page's storage folder, named as pages are
            // ("Page-" and the key), so disposing this page leaves the clone's files in place.
            var parentFolder = Path.GetDirectoryName(StorageFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? StorageFolder;
            // The new page starts with its own folder and canvas; layout and background are copied
            // before content.
            var newPage = new InkPage(newKey, Path.Combine(parentFolder, "Page-" + newKey));

            newPage.Size = Size;
            newPage.GridType = GridType;
            newPage.Background = Background;

            if (!string.IsNullOrEmpty(BackgroundFileUrl))
            {
                // The background file is copied into the new page's folder as "background" with
                // the same extension. If the copy fails, the clone's BackgroundFileUrl is null.
                var fileName = "background" + Path.GetExtension(BackgroundFileUrl);
                var backgroundPath = await Task.Run(() =>
                {
                    var path = Path.Combine(newPage.StorageFolder, fileName);
                    if (FileUtils.TryCopy(BackgroundFileUrl, path, 2000, true))
                    {
                        return path;
                    }

                    return null;
                });

                newPage.BackgroundFileUrl = backgroundPath;
            }

            // Each element is cloned into the new page's Elements folder, and its properties are
            // copied afterwards; the elements are then added without rescaling because both pages
            // have the same Size.
            foreach (var element in ElementsList)
            {
                var newElement = await element.CloneAsync(Path.Combine(newPage.ElementsFolder));
                newElement.CopyPropertiesFrom(element);

                newPage.AddElement(newElement);
            }

            // Cloning the collection means strokes drawn later on either page do not change the
            // other.
            newPage.InkCanvas.Strokes = InkCanvas.Strokes.Clone();

            return newPage;
        }

        /// <summary>
        /// Returns false after Dispose, for an unknown or disposed element, or when any step
        /// throws. The PDF bytes, if given, are written as render.pdf in the tiles folder of the
        /// element's file by the callback passed to SetDataAsync.
        /// </summary>
        public async Task<bool> SetElementDataAsync(string elementKey, byte[] data, byte[] pdfData)
        {
            if (_isDisposed)
                return false;

            try
            {
                var inkPageElement = ElementsList.FirstOrDefault(e => e.Key == elementKey);
                if (inkPageElement is null || inkPageElement.IsDisposed)
                    return false;

                await inkPageElement.SetDataAsync(data, () =>
                {
                    if (pdfData != null)
                    {
                        FileUtils.WriteAllBytes(Path.Combine(MultiScaleImage.GetFolderTiles(inkPageElement.FileUrl), "render.pdf"), pdfData);
                    }
                });

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task SetBackgroundImageAsync(byte[] data, string fileName = null)
        {
            if (_isDisposed == true)
                return;

            // Null data removes the background file reference but does not delete the file.
            if (data is null)
            {
                BackgroundFileUrl = null;
                return;
            }

            // The write runs on the thread pool. Without a file name it is "background.jpg" in the
            // storage folder. A failed write yields null, which clears the previous background
            // reference.
            var backgroundPath = await Task.Run(() =>
            {
                try
                {
                    if (data != null)
                    {
                        var path = Path.Combine(StorageFolder, fileName ?? "background.jpg");
                        FileUtils.WriteAllBytes(path, data);
                        return path;
                    }
                }
                catch
                {
                }

                return null;
            });

            BackgroundFileUrl = backgroundPath;
        }

        /// <summary>
        /// Copies the local file behind the URI into the storage folder as "background" with the
        /// file's extension, overwriting any file already there. A null URI or a failed copy sets
        /// BackgroundFileUrl to null.
        /// </summary>
        public async Task SetBackgroundImageAsync(Uri fileUri)
        {
            if (_isDisposed == true)
                return;

            var backgroundPath = await Task.Run(() =>
            {
                try
                {
                    if (fileUri != null)
                    {
                        var extension = Path.GetExtension(fileUri.LocalPath);

                        var path = Path.Combine(StorageFolder, $"background{extension}");

                        File.Copy(fileUri.LocalPath, path, true);

                        return path;
                    }
                }
                catch
                {
                }

                return null;
            });

            BackgroundFileUrl = backgroundPath;
        }

        /// <summary>
        /// The page has data when it holds at least one element or its own canvas has at least one
        /// stroke; strokes on element canvases are not counted.
        /// </summary>
        public bool GetHasData()
        {
            if (ElementsList?.Count > 0)
                return true;

            var inkCanvas = InkCanvas;
            if (inkCanvas is null)
                return false;

            if ((inkCanvas?.Strokes?.Count ?? 0) > 0)
                return true;

            return false;
        }
        #endregion

        #region InkAction

        public bool RunAction(JsonObject data)
        {
            while (_isDisposed == false)
            {
                // Anything that does not turn into an InkAction, including null data, returns
                // false.
                var inkAction = data?.ToObject() as InkAction;
                if (inkAction is null)
                    return false;

                return RunInkAction(inkAction);
            }
            return false;
        }

        /// <summary>
        /// This does not check the disposed flag. The target is the page canvas, or the canvas of
        /// the element named by SourceKey; an unknown key gives no canvas, and the method returns
        /// false.
        /// </summary>
        public bool RunInkAction(InkAction inkAction)
        {
            InkCanvasEx inkCanvas = null;

            if (!string.IsNullOrEmpty(inkAction.SourceKey))
            {
                var pageElement = ElementsList.FirstOrDefault(el => el.Key == inkAction.SourceKey);
                if (pageElement != null)
                    inkCanvas = pageElement.CurrentInkCanvas;
            }
            else
                inkCanvas = InkCanvas;

            if (inkCanvas is null)
                return false;

            // The factors map sender coordinates onto this canvas. For example, a canvas 1920 wide
            // with a source width of 960 gives a factor of 2, so a point at X = 100 lands at 200.
            var sourceFactorX = inkCanvas.ActualWidth / inkAction.SourceSize.Width;
            var sourceFactorY = inkCanvas.ActualHeight / inkAction.SourceSize.Height;

            if (inkAction.ActionType == InkActionType.Remove)
            {
                foreach (var s in inkAction.Strokes)
                {
                    var points = s.StylusPoints.Select(p => new Point(p.X * sourceFactorX, p.Y * sourceFactorY));

                    // Every existing stroke touched by the scaled path, tested with a 1x1 ellipse,
                    // is removed. The incoming strokes only mark what to erase.
                    var findStrokes = inkCanvas.Strokes.HitTest(points, new EllipseStylusShape(1, 1));

                    if (findStrokes?.Count > 0)
                        inkCanvas.Strokes.Remove(findStrokes);
                }
            }
            else
            {
                var addStrokes = new StrokeCollection();

                foreach (var s in inkAction.Strokes)
                {
                    // Drawing attributes are cloned before the pen size is scaled, so the incoming
                    // stroke's attributes stay unchanged.
                    var da = s.DrawingAttributes.Clone();
                    da.Width *= sourceFactorX;
                    da.Height *= sourceFactorY;

                    var addPoints = new StylusPointCollection(s.StylusPoints.Select(p => new StylusPoint(p.X * sourceFactorX, p.Y * sourceFactorY)));

                    addStrokes.Add(new Stroke(addPoints, da));
                }
                // Adding all strokes as one collection raises one StrokesChanged event for the
                // whole action.
                inkCanvas.Strokes.Add(addStrokes);
            }
            return true;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Forwards the collection change with the read-only list as sender.
        /// </summary>
        void OnElementsListChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            while (true)
            {
                if (ElementsListChangedInternal == null)
                    return;

                ElementsListChangedInternal(s, e);

                break;
            }
        }

        /// <summary>
        /// Detaches the page's handler before disposing, so the disposed element can no longer
        /// reach PageElementUpdated.
        /// </summary>
        void OnElementDispose(InkPageElement el)
        {
            el.Updated -= Element_Updated;

            el.Dispose();
        }

        #endregion
    }
}
