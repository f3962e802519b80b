/*
 * Deletes stale per-meeting temp folders, clears the current meeting when it is disposed,
 * re-registers the calendar service when its type changes, and turns drawing-tool commands into
 * DrawingMode and ColorIndex changes on the owner. DrawingToolActions builds each delegate on
 * first use and passes it to RunInContextAsync, and the returned task is handed to Forget.
 * ColorSelection carries a chosen index into that context and applies it. CurrentMeeting,
 * DrawingMode and ColorIndex on the owner are the shared state these pieces read and write.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        /// <summary>
        /// The try covers the whole loop, so the first folder that fails to delete ends the cleanup
        /// silently and leaves the later folders in place.
        /// </summary>
        private void CleanupMeetingsTempDirectories_()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(Path.Combine(Path.GetTempPath(), ((App)App.Current).OwnerCustomizations.AppName));
                if (di.Exists)
                {
                    // The parent of PagesFolder is the folder to spare: if pages live in
                    // Temp/App/M1/Pages, then Temp/App/M1 is kept. With no meeting the name is
                    // null.
                    string currentMeetingPagesFolderFullName = CurrentMeeting != null ? Path.GetDirectoryName(CurrentMeeting.PagesFolder) : default;
                    DirectoryInfo[] dirs = di.GetDirectories();
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        // The CurrentMeeting check comes first, so the null name is never compared
                        // when no meeting is open.
                        if (CurrentMeeting != default && FileUtils.IsPathEquals(currentMeetingPagesFolderFullName, dirs[i].FullName))
                            continue;

                        // Passing true deletes the folder's contents recursively; without it,
                        // non-empty folders would throw and stop the loop.
                        dirs[i].Delete(true);
                    }
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Clearing the reference lets a later cleanup delete that meeting's folder too.
        /// </summary>
        private void CurrentMeeting_Disposed_() =>
            CurrentMeeting = default;
        
        /// <summary>
        /// Only the two listed types register a service. Any other type leaves the registration as
        /// it was, but the notification is still sent.
        /// </summary>
        private void CalendarServiceType_Changed(Task t)
        {
            switch (CalendarServiceType)
            {
                case CalendarServiceType.SOLRITRA_Enterprise:
                    // The constructor arguments are positional, so this array must match
                    // SolritraEnterpriseCalendarService's constructor in count and order.
                    ServiceLocator.Default.Register<ICalendarService>(typeof(SolritraEnterpriseCalendarService), new object[] { SOLRITRACalendarServerUrl, SOLRITRACalendarUser, SOLRITRACalendarUserPassword }, true);
                    break;
                case CalendarServiceType.Microsoft_Exchange:
                    // The seven Exchange settings are read at the moment of the change, so later
                    // edits to them take effect only on the next type change.
                    ServiceLocator.Default.Register<ICalendarService>(typeof(ExchangeCalendarService), new object[] { ExchangeCalendarServerUrl, ExchangeDomainName, ExchangeUserName, ExchangeCalendarUser, ExchangeCalendarUserPassword, ExchangeVersion, ExchangeConnectionMode }, true);
                    break;
            }
            Messenger.Default.Notify("AppCalendarServiceUpdated");
        }

        /// <summary>
        /// Select methods defer their work through the owner's RunInContextAsync. The matching Set
        /// methods change DrawingMode directly and are the delegates that run there.
        /// </summary>
        private sealed class DrawingToolActions
        {
            public ApplicationManager owner;
            public Action<int> setColorAction;
            public Action setPenAction;
            public Action setMarkerAction;
            public Action setHighlighterAction;
            public Action setEraserAction;
            public Action setNoneAction;
            public Action ensureDrawingAction;
            public Action stopDrawingAction;

            internal void SelectPen()
            {
                // The ?? assignment creates the delegate on the first call and stores it in the
                // field, so later calls reuse it.
                ControlExtensions.Forget(owner.RunInContextAsync(setPenAction ?? (setPenAction = SetPenMode), default(CancellationToken)), true);
            }

            internal void SetPenMode()
            {
                owner.DrawingMode = DrawingMode.Pen;
            }

            internal void SelectMarker()
            {
                ControlExtensions.Forget(owner.RunInContextAsync(setMarkerAction ?? (setMarkerAction = SetMarkerMode), default(CancellationToken)), true);
            }

            internal void SetMarkerMode()
            {
                owner.DrawingMode = DrawingMode.Marker;
            }

            internal void SelectHighlighter()
            {
                ControlExtensions.Forget(owner.RunInContextAsync(setHighlighterAction ?? (setHighlighterAction = SetHighlighterMode), default(CancellationToken)), true);
            }

            internal void SetHighlighterMode()
            {
                owner.DrawingMode = DrawingMode.Highlighter;
            }

            internal void SelectEraser()
            {
                ControlExtensions.Forget(owner.RunInContextAsync(setEraserAction ?? (setEraserAction = SetEraserMode), default(CancellationToken)), true);
            }

            internal void SetEraserMode()
            {
                owner.DrawingMode = DrawingMode.Eraser;
            }

            /// <summary>
            /// A new ColorSelection is made for each call because it carries the index; unlike the
            /// mode delegates, it cannot be cached.
            /// </summary>
            internal void SelectColor(int index)
            {
                ColorSelection selection = new ColorSelection();
                selection.parent = this;
                selection.index = index;
                ControlExtensions.Forget(owner.RunInContextAsync(selection.Apply, default(CancellationToken)), true);
            }

            /// <summary>
            /// setColorAction must be assigned before any SelectColorN call; a null field throws a
            /// NullReferenceException here.
            /// </summary>
            internal void SelectColor0()
            {
                setColorAction(0);
            }

            internal void SelectColor1()
            {
                setColorAction(1);
            }

            internal void SelectColor2()
            {
                setColorAction(2);
            }

            internal void SelectColor3()
            {
                setColorAction(3);
            }

            internal void SelectColor4()
            {
                setColorAction(4);
            }

            internal void SelectColor5()
            {
                setColorAction(5);
            }

            internal void SelectNone()
            {
                ControlExtensions.Forget(owner.RunInContextAsync(setNoneAction ?? (setNoneAction = SetNoneMode), default(CancellationToken)), true);
            }

            internal void SetNoneMode()
            {
                owner.DrawingMode = DrawingMode.None;
            }

            internal void EnsureDrawing()
            {
                ControlExtensions.Forget(owner.RunInContextAsync(ensureDrawingAction ?? (ensureDrawingAction = EnsureDrawingMode), default(CancellationToken)), true);
            }

            /// <summary>
            /// Only None and Eraser switch to Pen, so Marker and Highlighter stay as they are.
            /// </summary>
            internal void EnsureDrawingMode()
            {
                if (owner.DrawingMode == DrawingMode.None || owner.DrawingMode == DrawingMode.Eraser)
                    owner.DrawingMode = DrawingMode.Pen;
            }

            internal void StopDrawing()
            {
                ControlExtensions.Forget(owner.RunInContextAsync(stopDrawingAction ?? (stopDrawingAction = StopDrawingMode), default(CancellationToken)), true);
            }

            internal void StopDrawingMode()
            {
                // DrawingMode is written only when it is not already None.
                if (owner.DrawingMode != DrawingMode.None)
                    owner.DrawingMode = DrawingMode.None;
            }
        }

        private sealed partial class ColorSelection
        {
            public int index;
            public DrawingToolActions parent;

            /// <summary>
            /// ColorIndex is set first, then the mode follows the EnsureDrawingMode rule: Eraser
            /// with index 3 gives ColorIndex 3 and Pen, while Marker with index 3 keeps Marker.
            /// </summary>
            internal void Apply()
            {
                parent.owner.ColorIndex = index;
                if (parent.owner.DrawingMode == DrawingMode.None || parent.owner.DrawingMode == DrawingMode.Eraser)
                    parent.owner.DrawingMode = DrawingMode.Pen;
            }
        }
    }
}
