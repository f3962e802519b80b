/*
 * Holds one page of a meeting whiteboard: page-level ink on a WPF ink canvas, a keyed set of
 * elements that each carry their own ink, and file ids for a thumbnail and a background, all
 * serialized to and from JSON with Newtonsoft. The constructor finds the meeting's messenger and
 * container canvas by meeting id. It places a new ink canvas in that container and ties the
 * canvas's removal to a cancellation token that Dispose cancels. Incoming strokes and ink actions
 * change the canvas first and raise a pending flag. EnsureStrokesUpdated later copies the canvas
 * ink back into Strokes, so serialization and Clone see current ink. File ids that leave the page
 * are reported through the messenger for removal.
 */
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Controls;
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace SOLRITRA.Core.Entities
{
    public class MeetingPage : IDisposable
    {
        /// <summary>
        /// Cancelled by Dispose. Most operations test its token first and do nothing once it is
        /// set, and the callback registered in the constructor uses it to take the ink canvas out
        /// of its container.
        /// </summary>
        readonly CancellationTokenSource liveCTS;
        readonly CancellationToken liveToken;
        /// <summary>
        /// Null when no container canvas was found for the meeting; each ink path then skips the
        /// canvas work.
        /// </summary>
        readonly InkCanvasEx inkCanvas;
        readonly Messenger messenger;
        /// <summary>
        /// True when the page-level canvas holds ink not yet copied into Strokes.
        /// </summary>
        bool hasPendingStrokesData;

        //***Serialized properties***

        public Guid MeetingId { get; private set; }

        [JsonProperty]
        public DateTimeOffset CreationDate { get; private set; } = DateTimeOffset.Now;

        Dictionary<string, MeetingElement> _BaseElements = new Dictionary<string, MeetingElement>();
        /// <summary>
        /// Newtonsoft reads and writes the element map under the key "Elements" through this
        /// private property. The setter rebuilds the read-only wrapper, so Elements shows the
        /// dictionary just read rather than the one created at construction.
        /// </summary>
        [JsonProperty(PropertyName = "Elements", Order = 0)]
        private Dictionary<string, MeetingElement> BaseElements
        {
            get => _BaseElements;
            set
            {
                _BaseElements = value;
                _Elements = new ReadOnlyDictionary<string, MeetingElement>(BaseElements);
            }
        }

        ReadOnlyDictionary<string, MeetingElement> _Elements;
        /// <summary>
        /// ReadOnlyDictionary wraps rather than copies, so adds and removes on BaseElements show
        /// through this view.
        /// </summary>
        [JsonIgnore]
        public ReadOnlyDictionary<string, MeetingElement> Elements
        {
            get
            {
                if (_Elements == null)
                    _Elements = new ReadOnlyDictionary<string, MeetingElement>(BaseElements);

                return _Elements;
            }
        }

        Size _Size = new Size(1920, 1080);
        public Size Size
        {
            get => _Size;
            set
            {
                // Only a real change is propagated: the canvas and every element are resized to
                // the new value before it is stored.
                if (_Size.Width != value.Width || _Size.Height != value.Height)
                {
                    UpdateInkCanvasSize(value);
                    UpdateElementsSize(value);
                    _Size = value;
                }
            }
        }

        List<SimpleStroke> _Strokes;
        public List<SimpleStroke> Strokes
        {
            get => _Strokes;

            set
            {
                if (_Strokes == value)
                    return;

                // Assigning a different list pushes it into the canvas and clears the pending
                // flag. EnsureStrokesUpdated writes _Strokes directly, so ink just read from the
                // canvas is not pushed back into it.
                _Strokes = value;
                UpdateInkCanvasStrokes(_Strokes);
            }
        }

        Guid _ThumbFileId;
        public Guid ThumbFileId
        {
            get => _ThumbFileId;
            set
            {
                if (_ThumbFileId == value)
                    return;

                // Guid.Empty means no file. A replaced real id is sent in a single-file removal
                // message, with the page as sender, before the new id is stored.
                if (_ThumbFileId != Guid.Empty)
                    messenger?.Notify("MeetingCommandsRemoveFile", _ThumbFileId, this);

                _ThumbFileId = value;
            }
        }

        Guid _BackgroundFileId;
        public Guid BackgroundFileId
        {
            get => _BackgroundFileId;
            set
            {
                if (_BackgroundFileId == value)
                    return;

                // Same rule as ThumbFileId: an outgoing non-empty id is reported for removal.
                if (_BackgroundFileId != Guid.Empty)
                    messenger?.Notify("MeetingCommandsRemoveFile", _BackgroundFileId, this);

                _BackgroundFileId = value;
            }
        }

        public string Background { get; set; }

        public GridType GridType { get; set; }

        [JsonIgnore]
        public bool HasPendingStrokesData
        {
            get
            {
                // The page is pending if any element has unsynced ink; otherwise it falls back to
                // the page's own flag.
                foreach (var i in BaseElements)
                {
                    if (i.Value.HasPendingStrokesData)
                        return true;
                }

                return hasPendingStrokesData;
            }
        }

        [JsonConstructor]
        public MeetingPage(Guid meetingId)
        {
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;

            MeetingId = meetingId;

            // Messenger and container are looked up under keys built from the meeting id. The code
            // tolerates a null result for both.
            messenger = ServiceLocator.Default.ResolveKey<Messenger>(
                string.Format("MeetingMessenger[{0}]", meetingId));

            var container = ServiceLocator.Default.ResolveKey<Canvas>(
                string.Format("MeetingContainer[{0}]", meetingId));

            InkCanvasEx newInkCanvas = null;

            if (container != null)
            {
                // The ink canvas is built on the container's dispatcher with the current Size,
                // which is still the 1920x1080 default at this point.
                container.TryDispatcherInvoke(() =>
                {
                    newInkCanvas = new InkCanvasEx(Size);
                    container.Children.Add(newInkCanvas);
                });
            }

            // Runs when Dispose cancels the token. newInkCanvas is captured, so the removal
            // targets this page's own canvas.
            liveToken.Register(() =>
            {
                if (container == null)
                    return;

                container.TryDispatcherInvoke(() =>
                    container.Children.Remove(newInkCanvas));
            });

            inkCanvas = newInkCanvas;
            // At this point it pushes the default Size and Strokes. For a page read from JSON,
            // Newtonsoft sets the other properties after this constructor returns, which is why
            // Clone calls EnsureInitialize again.
            EnsureInitialize();
        }

        public void Dispose()
        {
            // Once the token has been cancelled, later calls return here, so elements are not
            // disposed a second time.
            if (liveToken.IsCancellationRequested)
                return;

            foreach (var i in BaseElements)
                i.Value.Dispose();

            var cts = liveCTS;
            if (cts != null)
            {
                cts.TryCancel();
                cts.Dispose();
            }
        }

        void UpdateInkCanvasSize(Size size)
        {
            if (liveToken.IsCancellationRequested)
                return;

            if (inkCanvas == null)
                return;

            inkCanvas.TryDispatcherInvoke(() =>
            {
                inkCanvas.Width = size.Width;
                inkCanvas.Height = size.Height;
                inkCanvas.Measure(size);
                inkCanvas.UpdateLayout();
            });
        }

        void UpdateElementsSize(Size size)
        {
            if (liveToken.IsCancellationRequested)
                return;

            if (!(Elements != null && Elements.Count > 0))
                return;

            foreach (var i in Elements.Values)
                i.Size = size;
        }

        void UpdateInkCanvasStrokes(List<SimpleStroke> strokes)
        {
            if (liveToken.IsCancellationRequested)
                return;

            if (inkCanvas != null)
            {
                inkCanvas.TryDispatcherInvoke(() => 
                {
                    inkCanvas.SetStrokes(strokes);
                });
            }

            // The canvas now reflects the given list, so nothing is pending at page level.
            hasPendingStrokesData = false;
        }

        #region Actions

        public bool RunAction(JsonObject data)
        {
            if (liveToken.IsCancellationRequested)
                return false;

            if (data == null)
                return false;

            // Only payloads that turn into an InkAction are run; anything else gives false.
            var action = data.ToObject() as InkAction;
            if (action == null)
                return false;

            return RunInkAction(action);
        }

        public MeetingElement GetOrAddElement(string elementKey)
        {
            if (liveToken.IsCancellationRequested)
                return null;

            var element = default(MeetingElement);

            // An unknown key creates an empty element tied to this meeting and stores it under
            // that key.
            if (BaseElements.TryGetValue(elementKey, out element))
                return element;

            element = new MeetingElement(MeetingId);
            BaseElements.Add(elementKey, element);

            return element;
        }

        public void AddStroke(StrokeData data)
        {
            if (liveToken.IsCancellationRequested)
                return;

            // A tagged stroke belongs to the element whose key equals the tag, which is created on
            // first use. Untagged strokes go to the page canvas.
            if (!string.IsNullOrEmpty(data.Tag))
            {
                var element = GetOrAddElement(data.Tag);
                element.AddStroke(data);
                return;
            }

            if (inkCanvas != null)
            {
                inkCanvas.TryDispatcherInvoke(() =>
                    inkCanvas.OnStrokeData(data));
            }

            // Every stroke marks the page stale; a stroke in the default state (Up) is also
            // synced into Strokes at once.
            hasPendingStrokesData = true;
            if (data.State == default(StrokeState))
                EnsureStrokesUpdated();
        }

        public void EnsureStrokesUpdated()
        {
            if (liveToken.IsCancellationRequested)
                return;

            if (hasPendingStrokesData)
            {
                List<SimpleStroke> data = null;

                // Strokes are read on the canvas's dispatcher. With no canvas, _Strokes becomes
                // null.
                if (inkCanvas != null)
                {
                    inkCanvas.TryDispatcherInvoke(() =>
                    {
                        data = inkCanvas.GetSimpleStrokes();
                    });
                }

                _Strokes = data;
                hasPendingStrokesData = false;
            }

            // Elements are synced on every call, whatever the page flag says, since each element
            // keeps its own flag.
            foreach (var i in BaseElements)
                i.Value.EnsureStrokesUpdated();
        }

        public void EnsureInitialize()
        {
            if (liveToken.IsCancellationRequested)
                return;

            // Pushes the stored Size and Strokes into the canvas, then lets each element do the
            // same. Clone depends on this so the copy's canvas shows the copied ink.
            UpdateInkCanvasSize(Size);
            UpdateInkCanvasStrokes(Strokes);

            foreach (var i in BaseElements)
                i.Value.EnsureInitialize();
        }

        public MeetingPage Clone()
        {
            if (liveToken.IsCancellationRequested)
                return null;

            // Canvas ink is copied into Strokes first, so the JSON round trip carries the current
            // ink.
            EnsureStrokesUpdated();

            // The copy is made by serializing and reading back. It keeps the same MeetingId, so
            // its constructor places a second canvas in the same container, and its elements are
            // new objects.
            var page = JsonConvert.DeserializeObject<MeetingPage>(
                JsonConvert.SerializeObject(this, Formatting.None));

            page.CreationDate = DateTimeOffset.Now;

            page.EnsureInitialize();
            return page;
        }

        /// <summary>
        /// All files held by the thumbnail and elements are reported for deletion in one message
        /// before the elements are disposed and dropped; the background file id is neither reported
        /// nor cleared.
        /// </summary>
        public bool Clear()
        {
            if (liveToken.IsCancellationRequested)
                return false;

            List<Guid> files = new List<Guid>();

            hasPendingStrokesData = false;
            Background = null;
            GridType = GridType.None;
            // Going through the setter passes null to the canvas when the list was not already
            // null.
            Strokes = null;

            if (ThumbFileId != Guid.Empty)
                files.Add(ThumbFileId);

            foreach (var e in BaseElements.Values)
            {
                if (e.FileId != Guid.Empty)
                    files.Add(e.FileId);

                if (e.PdfFileId != Guid.Empty)
                    files.Add(e.PdfFileId);

                e.Dispose();
            }

            if (files.Count > 0)
                messenger?.Notify("MeetingCommandsRemoveFiles", files.ToArray(), this);

            BaseElements.Clear();
            // The field is cleared directly, bypassing the setter, so the thumbnail id is not sent
            // again in a single-file message after the batch above.
            _ThumbFileId = Guid.Empty;

            return true;
        }

        public MeetingElement AddElement(ElementInfo element)
        {
            if (liveToken.IsCancellationRequested)
                return null;

            // The incoming position and scale are rescaled from the sender's container to this
            // page using the smaller axis ratio. Example: page 1920x1080, container 960x540 gives
            // min(2, 2) = 2, so X = 100.123 becomes 200.25. A container of 1280x1080 gives
            // min(1.5, 1) = 1.
            var factor = Math.Min(
                Size.Width / element.ContainerSize.Width,
                Size.Height / element.ContainerSize.Height);

            element.ManipulationData.X = Math.Round(element.ManipulationData.X * factor, 2);
            element.ManipulationData.Y = Math.Round(element.ManipulationData.Y * factor, 2);
            element.ManipulationData.ScaleX = Math.Round(element.ManipulationData.ScaleX * factor, 4);
            element.ManipulationData.ScaleY = Math.Round(element.ManipulationData.ScaleY * factor, 4);
            element.ContainerSize = Size;

            var target = default(MeetingElement);
            if (!BaseElements.TryGetValue(element.Key, out target))
            {
                target = new MeetingElement(MeetingId);
                BaseElements.Add(element.Key, target);
            }

            // An existing element with the same key is updated in place rather than replaced.
            target.CopyPropertiesFrom(element);

            if (element.Strokes != null && element.Strokes.Count > 0)
            {
                // Strokes are written into the element's non-public BaseStrokes property by name.
                // If that property is renamed, GetProperty returns null and the SetValue call
                // throws.
                target.GetType().GetProperty("BaseStrokes",
                    BindingFlags.NonPublic |
                    BindingFlags.Instance)
                    .SetValue(target, element.Strokes);
            }

            return target;
        }

        public bool DeleteElement(string elementKey)
        {
            if (liveToken.IsCancellationRequested)
                return false;

            var element = default(MeetingElement);
            // The element is disposed before its file ids are read. The removal message names the
            // element, not the page, as sender.
            if (BaseElements.TryRemove(elementKey, out element))
            {
                element.Dispose();

                List<Guid> files = new List<Guid>();

                if (element.FileId != Guid.Empty)
                    files.Add(element.FileId);

                if (element.PdfFileId != Guid.Empty)
                    files.Add(element.PdfFileId);

                if (files.Count > 0)
                    messenger?.Notify("MeetingCommandsRemoveFiles", files.ToArray(), element);

                return true;
            }

            return false;
        }

        public bool UpdateElement(string elementKey, ElementState state)
        {
            if (liveToken.IsCancellationRequested)
                return false;

            var target = default(MeetingElement);
            if (!BaseElements.TryGetValue(elementKey, out target))
                return false;

            // Uses the same scaling as AddElement. An unknown key returns false before any state
            // is touched.
            var factor = Math.Min(
                Size.Width / state.ContainerSize.Width,
                Size.Height / state.ContainerSize.Height);

            state.ManipulationData.X = Math.Round(state.ManipulationData.X * factor, 2);
            state.ManipulationData.Y = Math.Round(state.ManipulationData.Y * factor, 2);
            state.ManipulationData.ScaleX = Math.Round(state.ManipulationData.ScaleX * factor, 4);
            state.ManipulationData.ScaleY = Math.Round(state.ManipulationData.ScaleY * factor, 4);
            state.ContainerSize = Size;

            target.CopyPropertiesFrom(state);
            
            return true;
        }

        public bool SetElementFiles(string elementKey, Guid fileId, Guid pdfFileId)
        {
            if (liveToken.IsCancellationRequested)
                return false;

            var target = default(MeetingElement);
            if (!BaseElements.TryGetValue(elementKey, out target))
                return false;

            // Previous ids are replaced without any removal message.
            target.FileId = fileId;
            target.PdfFileId = pdfFileId;
            return true;
        }

        public void EnvalidateStrokes()
        {
            if (liveToken.IsCancellationRequested)
                return;

            // Marks page ink as stale so the next EnsureStrokesUpdated rereads the canvas.
            hasPendingStrokesData = true;
        }

        public bool RunInkAction(InkAction inkAction)
        {
            if (liveToken.IsCancellationRequested)
                return false;

            var sourceInkCanvas = default(InkCanvasEx);
            var invokeCallback = default(Action);

            // An action with a SourceKey targets that element's canvas and later marks that
            // element stale. Without a key it targets the page canvas. An unknown key leaves the
            // canvas null, so the method returns false.
            if (!string.IsNullOrEmpty(inkAction.SourceKey))
            {
                var meetingElement = default(MeetingElement);
                if (BaseElements.TryGetValue(inkAction.SourceKey, out meetingElement))
                {
                    sourceInkCanvas = meetingElement.InkCanvas;
                    invokeCallback = () => meetingElement.EnvalidateStrokes();
                }
            }
            else
            {
                sourceInkCanvas = inkCanvas;
                invokeCallback = () => hasPendingStrokesData = true;
            }

            if (sourceInkCanvas == null)
                return false;

            sourceInkCanvas.TryDispatcherInvoke(() =>
            {
                // Maps the sender's coordinates onto this canvas's rendered size. Example:
                // ActualWidth 1920 with a SourceSize width of 960 gives a factor of 2, so the
                // point (10, 20) becomes (20, y·factorY).
                var sourceFactorX = sourceInkCanvas.ActualWidth / inkAction.SourceSize.Width;
                var sourceFactorY = sourceInkCanvas.ActualHeight / inkAction.SourceSize.Height;

                switch (inkAction.ActionType)
                {
                    case InkActionType.Remove:

                        // Remove Strokes
                        foreach (var s in inkAction.Strokes)
                        {
                            var pointCollection = s.StylusPoints.Select(p =>
                                new Point(p.X * sourceFactorX, p.Y * sourceFactorY));

                            // Each incoming stroke's scaled points are hit-tested with a 1x1
                            // ellipse, and any canvas stroke they touch is removed.
                            var hitStrokes = sourceInkCanvas.Strokes
                                .HitTest(pointCollection, new EllipseStylusShape(1, 1));

                            if (hitStrokes != null && hitStrokes.Count > 0)
                                sourceInkCanvas.Strokes.Remove(hitStrokes);
                        }

                        break;
                    default:

                        // Add Strokes
                        var addStrokes = new System.Windows.Ink.StrokeCollection();

                        foreach (var s in inkAction.Strokes)
                        {
                            // The drawing attributes are cloned before their pen size is scaled,
                            // so the action's own stroke keeps its values.
                            var da = (DrawingAttributes)s.DrawingAttributes.Clone();

                            da.Height *= sourceFactorY;
                            da.Width *= sourceFactorX;

                            var sp = new StylusPointCollection(s.StylusPoints.Select(p =>
                                new StylusPoint(p.X * sourceFactorX,
                                p.Y * sourceFactorY)));

                            addStrokes.Add(new System.Windows.Ink.Stroke(sp, da));
                        }

                        // All new strokes are added to the canvas in one call.
                        sourceInkCanvas.Strokes.Add(addStrokes);

                        break;
                }
            });

            // Marks the owner of the edited canvas stale, so a later EnsureStrokesUpdated rereads
            // its ink.
            if (invokeCallback != null)
                invokeCallback();

            return true;
        }

        #endregion
    }
}
