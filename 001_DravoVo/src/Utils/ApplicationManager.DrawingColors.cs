/*
 * Holds the drawing and display settings part of ApplicationManager: six stored pen colours, the
 * index that picks one of them, the UI language, and several flags for tutorials, documents and
 * shared meetings. ColorIndex is the single source of the selection: CurrentDrawingColor maps it
 * to a slot, and the DrawingColor setter maps a colour back to an index. Each colour setter moves
 * the DrawingColorResetProperty subscription from the old colour object to the new one. It raises
 * CurrentDrawingColor only when that slot is the one selected. The share-meeting button flags are
 * computed, so RefreshShareMeetingButtons must be called for bound views to re-read them.
 */
using Microsoft.Win32;

using Newtonsoft.Json;

using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;



namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        /// <summary>
        /// Awaits the notification, so the returned task completes only once
        /// Messenger.Default.NotifyAsync has completed for "AppDrawingClear".
        /// </summary>
        private async Task OnClearAsync(object value)
        {
            // The desktop drawing is cleared where it is drawn (LayerWindow's AppDrawingClear).
            await Messenger.Default.NotifyAsync("AppDrawingClear");
        }

        /// <summary>
        /// Not serialized, so the mode starts from the field's initial value on each run; the
        /// setter raises a change only when the value differs.
        /// </summary>
        [JsonIgnore]
        public DrawingMode DrawingMode
        {
            get
            {
                return _drawingMode;
            }
            set
            {
                if (_drawingMode == value)
                    return;

                _drawingMode = value;
                OnPropertyChanged(nameof(DrawingMode));
            }
        }

        /// <summary>
        /// Not serialized and not range-checked; because CurrentDrawingColor is derived from it,
        /// both names are raised on each change.
        /// </summary>
        [JsonIgnore]
        public int ColorIndex
        {
            get
            {
                return _colorIndex;
            }
            set
            {
                if (_colorIndex == value)
                    return;

                _colorIndex = value;
                OnPropertyChanged(nameof(ColorIndex));
                OnPropertyChanged(nameof(CurrentDrawingColor));
               
            }
        }

        [JsonIgnore]
        public DrawingColor CurrentDrawingColor
        {
            get
            {
                // Index 0 and any value outside 1..5 fall to the default, so ColorIndex 7 or -1
                // still draws with DrawingColor1 while ColorIndex keeps the stored number.
                switch (ColorIndex)
                {
                    case 1:
                        return DrawingColor2;
                    case 2:
                        return DrawingColor3;
                    case 3:
                        return DrawingColor4;
                    case 4:
                        return DrawingColor5;
                    case 5:
                        return DrawingColor6;
                    default:
                        return DrawingColor1;
                }
            }
        }

        /// <summary>
        /// The colour the pen draws with: CurrentDrawingColor, chosen by setting it to one of the
        /// six stored colours.
        /// </summary>
        [JsonIgnore]
        public DrawingColor DrawingColor
        {
            // Reading goes through the index, so this always agrees with CurrentDrawingColor.
            get => CurrentDrawingColor;
            set
            {
                // Colors builds a fresh six-element array on each call and IndexOf compares with
                // Equals; if two slots are equal the first one wins, for example setting a colour
                // equal to slots 2 and 5 selects index 1.
                var index = Array.IndexOf(Colors, value);
                // A colour that is not one of the six is ignored and the selection stays as it
                // was, rather than being added as a seventh colour.
                if (index >= 0)
                    ColorIndex = index;
            }
        }

        /// <summary>
        /// Order 1 puts the culture ahead of the six colours (Orders 2 to 7) when the settings are
        /// written.
        /// </summary>
        [JsonProperty(Order = 1)]
        public CultureInfo CurrentCulture
        {
            get
            {
                return _currentCulture;
            }
            set
            {
                // Two null cultures count as equal, so the check returns early; a new value is
                // also refused unless ApplicationLanguageManager reports it as available.
                if ((_currentCulture?.IetfLanguageTag == value?.IetfLanguageTag)
                    || !ApplicationLanguageManager.Current.IsAviable(value))
                    return;

                _currentCulture = value;
                OnPropertyChanged(nameof(CurrentCulture));
                // Runs after the change notification, so the colour names are reset for the
                // culture that has just been stored.
                ResetColorNameFromCulture(value);

            }
        }

        [JsonProperty(Order = 2)]
        public DrawingColor DrawingColor1
        {
            get
            {
                return _drawingColor1;
            }
            set
            {
                // An equal value returns here and keeps the existing subscription, so the same
                // object is never subscribed twice through this setter.
                if (object.Equals(_drawingColor1, value))
                    return;

                // The old object is detached first, so later edits to a replaced colour no longer
                // reach DrawingColorResetProperty.
                if (_drawingColor1 != null)
                    _drawingColor1.PropertyChanged -= DrawingColorResetProperty;

                _drawingColor1 = value;

                if (_drawingColor1 != null)
                    _drawingColor1.PropertyChanged += DrawingColorResetProperty;

                OnPropertyChanged(nameof(DrawingColor1));
                // Slot 0 is what CurrentDrawingColor returns for ColorIndex 0, so only then does
                // the displayed pen colour change.
                if (ColorIndex == 0)
                {
                    OnPropertyChanged(nameof(CurrentDrawingColor));
                }
            }
        }

        /// <summary>
        /// Same subscription pattern as DrawingColor1; this is slot 1, returned when ColorIndex is
        /// 1.
        /// </summary>
        [JsonProperty(Order = 3)]
        public DrawingColor DrawingColor2
        {
            get
            {
                return _drawingColor2;
            }
            set
            {
                if (object.Equals(_drawingColor2, value))
                    return;

                if (_drawingColor2 != null)
                    _drawingColor2.PropertyChanged -= DrawingColorResetProperty;

                _drawingColor2 = value;

                if (_drawingColor2 != null)
                    _drawingColor2.PropertyChanged += DrawingColorResetProperty;

                OnPropertyChanged(nameof(DrawingColor2));
                if (ColorIndex == 1)
                {
                    OnPropertyChanged(nameof(CurrentDrawingColor));
                }
            }
        }

        /// <summary>
        /// Slot 2 of the selection; CurrentDrawingColor is raised only when ColorIndex is 2.
        /// </summary>
        [JsonProperty(Order = 4)]
        public DrawingColor DrawingColor3
        {
            get
            {
                return _drawingColor3;
            }
            set
            {
                if (object.Equals(_drawingColor3, value))
                    return;

                if (_drawingColor3 != null)
                    _drawingColor3.PropertyChanged -= DrawingColorResetProperty;

                _drawingColor3 = value;

                if (_drawingColor3 != null)
                    _drawingColor3.PropertyChanged += DrawingColorResetProperty;

                OnPropertyChanged(nameof(DrawingColor3));
                if (ColorIndex == 2)
                {
                    OnPropertyChanged(nameof(CurrentDrawingColor));
                }
            }
        }

        /// <summary>
        /// Slot 3 of the selection; CurrentDrawingColor is raised only when ColorIndex is 3.
        /// </summary>
        [JsonProperty(Order = 5)]
        public DrawingColor DrawingColor4
        {
            get
            {
                return _drawingColor4;
            }
            set
            {
                if (object.Equals(_drawingColor4, value))
                    return;

                if (_drawingColor4 != null)
                    _drawingColor4.PropertyChanged -= DrawingColorResetProperty;

                _drawingColor4 = value;

                if (_drawingColor4 != null)
                    _drawingColor4.PropertyChanged += DrawingColorResetProperty;

                OnPropertyChanged(nameof(DrawingColor4));
                if (ColorIndex == 3)
                {
                    OnPropertyChanged(nameof(CurrentDrawingColor));
                }
            }
        }

        /// <summary>
        /// Slot 4 of the selection, stored in _DrawingColor5; CurrentDrawingColor is raised only
        /// when ColorIndex is 4.
        /// </summary>
        [JsonProperty(Order = 6)]
        public DrawingColor DrawingColor5
        {
            get
            {
                return _DrawingColor5;
            }
            set
            {
                if (object.Equals(_DrawingColor5, value))
                    return;

                if (_DrawingColor5 != null)
                    _DrawingColor5.PropertyChanged -= DrawingColorResetProperty;

                _DrawingColor5 = value;

                if (_DrawingColor5 != null)
                    _DrawingColor5.PropertyChanged += DrawingColorResetProperty;

                OnPropertyChanged(nameof(DrawingColor5));
                if (ColorIndex == 4)
                {
                    OnPropertyChanged(nameof(CurrentDrawingColor));
                }
            }
        }

        /// <summary>
        /// Slot 5, the last one, stored in _DrawingColor6; CurrentDrawingColor is raised only when
        /// ColorIndex is 5.
        /// </summary>
        [JsonProperty(Order = 7)]
        public DrawingColor DrawingColor6
        {
            get
            {
                return _DrawingColor6;
            }
            set
            {
                if (object.Equals(_DrawingColor6, value))
                    return;

                if (_DrawingColor6 != null)
                    _DrawingColor6.PropertyChanged -= DrawingColorResetProperty;

                _DrawingColor6 = value;

                if (_DrawingColor6 != null)
                    _DrawingColor6.PropertyChanged += DrawingColorResetProperty;

                OnPropertyChanged(nameof(DrawingColor6));
                if (ColorIndex == 5)
                {
                    OnPropertyChanged(nameof(CurrentDrawingColor));
                }
            }
        }

        /// <summary>
        /// The six drawing colours, as the whiteboard settings tab lists them.
        /// </summary>
        [JsonIgnore]
        public DrawingColor[] Colors => new[] { DrawingColor1, DrawingColor2, DrawingColor3, DrawingColor4, DrawingColor5, DrawingColor6 };

        public bool ShowTutorial
        {
            get
            {
                return _ShowTutorial;
            }
            set
            {
                if (_ShowTutorial == value)
                    return;

                _ShowTutorial = value;
                OnPropertyChanged(nameof(ShowTutorial));

                // Turning the tutorial off also clears TutorialAsHomePage through its setter,
                // which raises its own change; turning it on leaves that flag as it was.
                if (!value)
                {
                    TutorialAsHomePage = false;
                }
            }
        }

        public bool TutorialAsHomePage
        {
            get
            {
                return _TutorialAsHomePage;
            }
            set
            {
                if (_TutorialAsHomePage == value)
                    return;

                _TutorialAsHomePage = value;
                OnPropertyChanged(nameof(TutorialAsHomePage));
            }
        }

        /// <summary>
        /// A plain change-notifying flag with no side effects, like the camera, auto-open and
        /// past-meeting flags that follow.
        /// </summary>
        public bool HideWhiteboardButtonWithCalendar
        {
            get
            {
                return _HideWhiteboardButtonWithCalendar;
            }
            set
            {
                if (_HideWhiteboardButtonWithCalendar == value)
                    return;

                _HideWhiteboardButtonWithCalendar = value;
                OnPropertyChanged(nameof(HideWhiteboardButtonWithCalendar));

            }
        }

        public int DocumentQuality
        {
            get
            {
                return _documentQuality;
            }
            set
            {
                // The comparison uses the raw value before clamping, so setting 2000 while 1200 is
                // stored passes this check and raises a change with the same stored value.
                if (_documentQuality == value)
                    return;

                // Clamped to the range 96 to 1200: 50 is stored as 96, 300 stays 300, and 5000
                // becomes 1200.
                _documentQuality = Math.Max(96, Math.Min(value, 1200));
                OnPropertyChanged(nameof(DocumentQuality));

            }
        }

        public bool ShowCameraCapture
        {
            get
            {
                return _showCameraCapture;
            }
            set
            {
                if (_showCameraCapture == value)
                    return;

                _showCameraCapture = value;
                OnPropertyChanged(nameof(ShowCameraCapture));
            }
        }

        public bool AutoOpenShareMeetingWindows
        {
            get
            {
                return _autoOpenShareMeetingWindows;
            }
            set
            {
                if (_autoOpenShareMeetingWindows == value)
                    return;

                _autoOpenShareMeetingWindows = value;
                OnPropertyChanged(nameof(AutoOpenShareMeetingWindows));

            }
        }

        public bool ShowPastMeetings
        {
            get
            {
                return _ShowPastMeetings;
            }
            set
            {
                if (_ShowPastMeetings == value)
                    return;

                _ShowPastMeetings = value;
                OnPropertyChanged(nameof(ShowPastMeetings));

            }
        }

        [JsonIgnore]
        public bool ShowInviteOrCreateShareMeetingButton
        {
            get
            {
                // A current meeting with a non-blank shared link always shows the button; without
                // a meeting or link, the result falls back to whether creation is allowed.
                if(String.IsNullOrWhiteSpace(CurrentMeeting?.SharedLink))
                    return ShowCreateShareMeetingButton;

                return true;
            }
        }

        [JsonIgnore]
        public bool ShowCreateShareMeetingButton
        {
            get
            {
                // Creation needs an SOLRITRA account, a non-client app and a current meeting that is
                // local; a null meeting counts as not local.
                if (!HasSolritraAccount)
                    return false;

                if (!App.Current.IsClient)
                    return CurrentMeeting?.IsLocal ?? false;

                // A client app reaches this line and gets false even when it has an account and a
                // local meeting.
                return false;
            }
        }

        /// <summary>
        /// Not serialized and compared with ==; setting it does not refresh the two button flags,
        /// which depend on CurrentMeeting instead.
        /// </summary>
        [JsonIgnore]
        public PlannedMeeting CurrentShareMeeting
        {
            get
            {
                return _currentShareMeeting;
            }
            set
            {
                if (_currentShareMeeting == value)
                    return;

                _currentShareMeeting = value;
                OnPropertyChanged(nameof(CurrentShareMeeting));

            }
        }

       /// <summary>
       /// The two button getters have no backing field or setter, so nothing else in this file
       /// announces them; raising both here makes bound views re-evaluate them after the account,
       /// client state or current meeting changes.
       /// </summary>
       public void RefreshShareMeetingButtons()
        {
            OnPropertyChanged(nameof(ShowCreateShareMeetingButton));
            OnPropertyChanged(nameof(ShowInviteOrCreateShareMeetingButton));
        }
    }
}
