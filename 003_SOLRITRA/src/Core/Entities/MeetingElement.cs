/*
 * Keeps one meeting element's ink as a list of simple strokes per page index, together with a WPF
 * ink canvas placed in the meeting's container canvas. The canvas shows the page at CurrentIndex.
 * Switching the index pushes that page's stored strokes to the canvas. Live stroke data goes to
 * the canvas first and is copied back into the page dictionary when a stroke ends or
 * EnsureStrokesUpdated runs. Canvas work goes through the dispatcher, and the updates stop once
 * Dispose has cancelled the live token. Replacing a file id tells the meeting messenger to remove
 * the old file.
 */
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Controls;
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace SOLRITRA.Core.Entities
{
    public class MeetingElement : IDisposable
    {
        private readonly CancellationTokenSource liveCTS;

        private readonly CancellationToken liveToken;

        private readonly InkCanvasEx inkCanvas;

        private readonly Messenger messenger;

        private Dictionary<int, List<SimpleStroke>> _BaseStrokes;

        private ReadOnlyDictionary<int, List<SimpleStroke>> _Strokes;

        private int _CurrentIndex;

        private Size _Size;

        private Guid _FileId;

        private Guid _PdfFileId;

        /// <summary>
        /// Set when the canvas holds strokes not yet copied into BaseStrokes; cleared after a copy
        /// and after loading another page.
        /// </summary>
        private bool hasPendingStrokesData;

        public Guid MeetingId { get; private set; }

        [JsonProperty]
        public DateTimeOffset CreationDate { get; private set; } = DateTimeOffset.Now;

        /// <summary>
        /// Serialized as Strokes with Order 0, so Json.NET fills the pages before CurrentIndex and
        /// the CurrentIndex setter then finds the stored strokes to show.
        /// </summary>
        [JsonProperty("Strokes", Order = 0)]
        private Dictionary<int, List<SimpleStroke>> BaseStrokes
        {
            get => _BaseStrokes;
            set
            {
                _BaseStrokes = value;
                // The read-only view wraps the dictionary rather than copying it, so it has to be
                // rebuilt whenever the whole dictionary is replaced, as on deserialization.
                _Strokes = new ReadOnlyDictionary<int, List<SimpleStroke>>(BaseStrokes);
            }
        }

        [JsonIgnore]
        public ReadOnlyDictionary<int, List<SimpleStroke>> Strokes
        {
            get
            {
                if (_Strokes == null)
                {
                    _Strokes = new ReadOnlyDictionary<int, List<SimpleStroke>>(BaseStrokes);
                }
                return _Strokes;
            }
        }

        [JsonProperty(Order = 1)]
        public int CurrentIndex
        {
            get => _CurrentIndex;
            set
            {
                if (_CurrentIndex == value)
                {
                    return;
                }

                _CurrentIndex = value;

                UpdateInkCanvasFromIndex(_CurrentIndex);
            }
        }

        public Size Size
        {
            get => _Size;
            set
            {
                // The size starts at 0 by 0, so setting an empty size first does nothing; the
                // canvas is resized before the stored value changes.
                if (_Size.Width == value.Width && _Size.Height == value.Height)
                {
                    return;
                }

                UpdateInkCanvasSize(value);

                _Size = value;
            }
        }

        public int ZIndex { get; set; }

        public Transformation2D ManipulationData { get; set; }

        public string State { get; set; }

        public bool InFullscreen { get; set; }

        public Guid FileId
        {
            get => _FileId;
            set
            {
                if (_FileId == value)
                {
                    return;
                }
                else if (_FileId != Guid.Empty)
                {
                    messenger?.Notify("MeetingCommandsRemoveFile", this._FileId, this);
                }
                _FileId = value;
            }
        }

        public Guid PdfFileId
        {
            get => _PdfFileId;
            set
            {
                if (_PdfFileId == value)
                {
                    return;
                }

                if (_PdfFileId != Guid.Empty)
                {
                    messenger?.Notify("MeetingCommandsRemoveFile", this._PdfFileId, this);
                }

                _PdfFileId = value;
            }
        }

        public string Name { get; set; }

        [JsonIgnore]
        public bool HasPendingStrokesData => hasPendingStrokesData;

        [JsonIgnore]
        public InkCanvasEx InkCanvas => inkCanvas;

        /// <summary>
        /// Json.NET builds elements through this constructor too, so each element draws on its own
        /// canvas in the meeting container and reports file changes to its meeting's messenger.
        /// </summary>
        [JsonConstructor]
        public MeetingElement(Guid meetingId)
        {
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;
            MeetingId = meetingId;
            _BaseStrokes = new Dictionary<int, List<SimpleStroke>>();

            messenger = ServiceLocator.Default.ResolveKey<Messenger>(string.Format("MeetingMessenger[{0}]", meetingId));
            var container = ServiceLocator.Default.ResolveKey<Canvas>(string.Format("MeetingContainer[{0}]", meetingId));

            // If no container is registered for the meeting, no canvas is made and inkCanvas stays
            // null, which is why later canvas calls use the null-conditional operator.
            InkCanvasEx newInkCanvas = null;
            container?.TryDispatcherInvoke(() =>
            {
                // The canvas is built with Size as it is during construction, before any setter
                // has run; EnsureInitialize applies the real size later.
                newInkCanvas = new InkCanvasEx(Size);
                container.Children.Add(newInkCanvas);
            });
            // Dispose cancels the live token, which takes the canvas out of the container.
            liveToken.Register(() => container?.TryDispatcherInvoke(() => container.Children.Remove(newInkCanvas)));
            inkCanvas = newInkCanvas;
        }

        public void Dispose()
        {
            // A second call to Dispose returns here, since the first call already cancelled the
            // token.
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            if (liveCTS == null)
            {
                return;
            }

            liveCTS.TryCancel();
            liveCTS.Dispose();
        }

        private void UpdateInkCanvasFromIndex(int index)
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            // A page not seen before gets a null entry, so data stays null and the canvas is given
            // null strokes for it.
            if (!BaseStrokes.TryGetValue(index, out var data))
            {
                BaseStrokes.Add(index, null);
            }

            // Loading a page clears the pending flag, so strokes drawn on the previous page that
            // EnsureStrokesUpdated has not saved are not written back.
            inkCanvas?.TryDispatcherInvoke(() => inkCanvas.SetStrokes(data));

            //refresh
            hasPendingStrokesData = false;
        }

        private void UpdateInkCanvasSize(Size size)
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            inkCanvas?.TryDispatcherInvoke(() =>
            {
                inkCanvas.Width = size.Width;
                inkCanvas.Height = size.Height;
                inkCanvas.Measure(size);
                inkCanvas.UpdateLayout();
            });
        }

        private void UpdateManipulationSize(Size size, Size oldSize)
        {
            // Scales by the smaller ratio to keep proportions: going from 800 by 600 to 400 by 600
            // gives min(0.5, 1) = 0.5, so X 100 becomes 50 and ScaleX 1.2 becomes 0.6.
            double scale = Math.Min(size.Width / oldSize.Width, size.Height / oldSize.Height);

            ManipulationData.X = Math.Round(ManipulationData.X * scale, 2);
            ManipulationData.Y = Math.Round(ManipulationData.Y * scale, 2);
            ManipulationData.ScaleX = Math.Round(ManipulationData.ScaleX * scale, 4);
            ManipulationData.ScaleY = Math.Round(ManipulationData.ScaleY * scale, 4);
        }

        public void AddStroke(StrokeData data)
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            inkCanvas?.TryDispatcherInvoke(() => inkCanvas.OnStrokeData(data));
            // Down and move data only reach the canvas and mark it pending; the Up state triggers
            // the copy into the current page.
            hasPendingStrokesData = true;
            //every normal stroke means an element change
            if (data.State == StrokeState.Up)
            {
                EnsureStrokesUpdated();
            }
        }

        public void EnsureStrokesUpdated()
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            if (!hasPendingStrokesData)
            {
                return;
            }

            List<SimpleStroke> data = null;
            // The canvas is read through the dispatcher, and its strokes replace the whole list
            // for _CurrentIndex, adding the page if it is new.
            inkCanvas?.TryDispatcherInvoke(() => data = inkCanvas.GetSimpleStrokes());
            BaseStrokes.AddOrUpdate(_CurrentIndex, data, (k, v) => data);
            //refresh flag
            hasPendingStrokesData = false;
        }

        public void EnsureInitialize()
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            // Both setters skip unchanged values, so without this call a freshly built or
            // deserialized element at page 0, or with an unchanged size, would never push them to
            // the canvas.
            UpdateInkCanvasSize(Size);
            UpdateInkCanvasFromIndex(CurrentIndex);
        }

        public void EnvalidateStrokes()
        {
            // Marks the canvas as changed so that the next EnsureStrokesUpdated copies its strokes
            // even when no stroke has ended.
            hasPendingStrokesData = true;
        }
    }
}
