/*
 * Localized drawing colours, screen layout, startup clean-up and environment checks for the
 * application settings object. The six colour slots, DrawingColor1 to DrawingColor6, are filled
 * with fixed hex values and names in the culture's language. When any slot actually changes, a
 * messenger notice goes out. A handler maps a changed colour back to its slot by identity and
 * raises that slot's property change, plus CurrentDrawingColor when ColorIndex points at it.
 * SetScreenSettings turns the attached monitors into ScreenBounds and the multi-display flags.
 * OnInitialized runs the shared startup only after the base initialization has completed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using Newtonsoft.Json;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        /// <summary>
        /// Picks six colour names for the culture and fills the colour slots, replacing only the
        /// slots that are null or not equal to the new value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetColorNameFromCulture(CultureInfo culture)
        {
            //Color Names depending of Languge
            string[] colorNames = new string[6];
            // A null culture leaves the id null, and no case matches null, so it takes the default
            // branch and the names come from LanguageDictionary.
            string culutreId = culture?.TwoLetterISOLanguageName.ToUpper();
            switch (culutreId)
            {
                case "IT":
                    colorNames[0] = "Nero";
                    colorNames[1] = "Verde";
                    colorNames[2] = "Rosso";
                    colorNames[3] = "Giallo";
                    colorNames[4] = "Bianco";
                    colorNames[5] = "Blu";
                    break;
                // "ES" and "BR" share the Spanish names.
                case "ES":
                case "BR":
                    colorNames[0] = "Negro";
                    colorNames[1] = "Verde";
                    colorNames[2] = "Rojo";
                    colorNames[3] = "Amarillo";
                    colorNames[4] = "Blanco";
                    colorNames[5] = "Azul";
                    break;
                case "FR":
                    colorNames[0] = "Noir";
                    colorNames[1] = "Vert";
                    colorNames[2] = "Rouge";
                    colorNames[3] = "Jaune";
                    colorNames[4] = "Blanc";
                    colorNames[5] = "Bleu";
                    break;
                case "DE":
                    colorNames[0] = "Schwarz";
                    colorNames[1] = "Grün";
                    colorNames[2] = "Rot";
                    colorNames[3] = "Gelb";
                    colorNames[4] = "Weiß";
                    colorNames[5] = "Blau";
                    break;
                case "EN":
                    colorNames[0] = "Black";
                    colorNames[1] = "Green";
                    colorNames[2] = "Red";
                    colorNames[3] = "Yellow";
                    colorNames[4] = "White";
                    colorNames[5] = "Blue";
                    break;
                // Any other language, and a null culture, look up the English keys in
                // LanguageDictionary.Default.
                default:
                    colorNames[0] = LanguageDictionary.Default.GetValue("Black");
                    colorNames[1] = LanguageDictionary.Default.GetValue("Green");
                    colorNames[2] = LanguageDictionary.Default.GetValue("Red");
                    colorNames[3] = LanguageDictionary.Default.GetValue("Yellow");
                    colorNames[4] = LanguageDictionary.Default.GetValue("White");
                    colorNames[5] = LanguageDictionary.Default.GetValue("Blue");
                    break;
            }

            bool isChanged = false;

            // The flag is raised while the six slots are assigned and lowered in the finally
            // block, so it is reset even if an assignment throws.
            stopNotifyPropertyChanged = true;
            try
            {
                // Index order matters: names 0 to 5 pair with black, green, red, yellow, white and
                // blue, and with slots 1 to 6 below.
                DrawingColor colorBlack = new DrawingColor { HexColor = "#000000", Name = colorNames[0] }; // Color Black
                DrawingColor colorGree = new DrawingColor { HexColor = "#00FF00", Name = colorNames[1] }; // Color Green
                DrawingColor colorRed = new DrawingColor { HexColor = "#FF0000", Name = colorNames[2] }; // Color Red
                DrawingColor colorYellow = new DrawingColor { HexColor = "#FFFF00", Name = colorNames[3] }; // Color Yellow
                DrawingColor colorWhite = new DrawingColor { HexColor = "#FFFFFF", Name = colorNames[4] }; // Color White
                DrawingColor colorBlue = new DrawingColor { HexColor = "#004F99", Name = colorNames[5] }; // Color Blue
                // A slot is replaced when it is null or not Equals to the new colour. For example,
                // an unchanged German culture on a second call leaves every slot alone and sends
                // no notice.
                if (!(DrawingColor1 != null && DrawingColor1.Equals(colorBlack)))
                {
                    DrawingColor1 = colorBlack;
                    isChanged = true;
                }
                if (!(DrawingColor2 != null && DrawingColor2.Equals(colorGree)))
                {
                    DrawingColor2 = colorGree;
                    isChanged = true;
                }
                if (!(DrawingColor3 != null && DrawingColor3.Equals(colorRed)))
                {
                    DrawingColor3 = colorRed;
                    isChanged = true;
                }
                if (!(DrawingColor4 != null && DrawingColor4.Equals(colorYellow)))
                {
                    DrawingColor4 = colorYellow;
                    isChanged = true;
                }
                if (!(DrawingColor5 != null && DrawingColor5.Equals(colorWhite)))
                {
                    DrawingColor5 = colorWhite;
                    isChanged = true;
                }
                if (!(DrawingColor6 != null && DrawingColor6.Equals(colorBlue)))
                {
                    DrawingColor6 = colorBlue;
                    isChanged = true;
                }
            }
            finally
            {
                // Reset before the notice below is sent.
                stopNotifyPropertyChanged = false;
            }
            // The notice is sent once per call, however many slots changed, and only if at least
            // one did.
            if (isChanged == true)
                Messenger.Default.Notify("AppSpeechRecognizerRestart");
        }

        /// <summary>
        /// Nulls all six slots. A later ResetColorNameFromCulture then replaces every slot and
        /// always sends its restart notice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearColors()
        {
            DrawingColor1 = null;
            DrawingColor2 = null;
            DrawingColor3 = null;
            DrawingColor4 = null;
            DrawingColor5 = null;
            DrawingColor6 = null;
        }

        /// <summary>
        /// The base initialization is awaited first, so CommonDataStartup sees the values it has
        /// loaded.
        /// </summary>
        protected override async Task OnInitialized(bool populated)
        {
            await base.OnInitialized(populated);
            // The start's steps once the settings are read: the first local meeting, the old meeting
            // folders, the screen size (ScreenBounds, which the overlay, launcher and menus are placed by).
            await CommonDataStartup(populated);
        }

        /// <summary>
        /// Runs the folder clean-up on a thread-pool thread, so the caller's thread is not held
        /// while folders are deleted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task DeleteOldMeetingFoldersAsync()
        {
            return Task.Run(() => DeleteOldMeetingFolders());
        }

        /// <summary>
        /// Deletes the folders that earlier meetings left under the temporary folder, all but the
        /// current meeting's.
        /// </summary>
        private void DeleteOldMeetingFolders()
        {
            // The root is the temp path combined with the owner's application name. If that root
            // does not exist there is nothing to clean.
            var root = Path.Combine(Path.GetTempPath(), App.Current.OwnerCustomizations.AppName);
            if (!Directory.Exists(root))
                return;

            // The kept folder is the parent of the current meeting's shared folder. With no
            // meeting or no shared folder, current is null and every folder under the root is
            // deleted.
            var current = CurrentMeeting?.SharedFolder == null ? null : Path.GetDirectoryName(CurrentMeeting.SharedFolder);
            foreach (var folder in Directory.GetDirectories(root))
            {
                // Full paths are compared ordinally, ignoring case. For example, a shared folder
                // root\m1\Shared keeps root\m1 and deletes root\m0.
                if (!string.Equals(folder, current, StringComparison.OrdinalIgnoreCase))
                    FileUtils.TryDelete(folder, 2000, false);
            }
        }

        /// <summary>
        /// Runs SetScreenSettings on a thread-pool thread; the populated argument is not passed on.
        /// </summary>
        private Task SetScreenSettingsAsync(bool populated) => Task.Run(() => SetScreenSettings());

        /// <summary>
        /// Computes ScreenBounds and the multi-display flags from the attached screens. width
        /// accumulates the strip of displays placed to the right of the primary, and rcnt counts
        /// the primary plus each display accepted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetScreenSettings()
        {
            var logger = ServiceLocator.Default.Resolve<ILogger>();
            Rectangle bounds1 = Screen.PrimaryScreen.Bounds;
            Screen[] screens = Screen.AllScreens;
            int width = bounds1.Width;
            bool isAdded = false;
            int rcnt = 1;

            if (screens.Count() > 1)
            {
                logger?.Trace("MultiDisplay detected");

                // Primary Display
                if (logger != null)
                    logger.Trace($"Primary Display Bounds: {bounds1.Left}:{bounds1.Top} - {bounds1.Width}:{bounds1.Height}");
                // Extension is only tried when the primary sits at the origin. Otherwise nothing
                // is added and ScreenBounds falls back to the primary bounds.
                if (bounds1.Left == 0 && bounds1.Top == 0)
                {
                    // Enumerate
                    foreach (Screen screen in screens.Where(s => s.Primary == false).OrderBy(s => s.Bounds.Left))
                    {
                        Rectangle screenBounds = screen.Bounds;
                        // A display is accepted only if it has the primary's size and top and
                        // starts exactly where the strip ends. Sorting by Left lets them chain:
                        // with a 1920x1080 primary, displays at Left 1920 and 3840 give width
                        // 5760, while a lone display at 3840 is rejected.
                        if (screenBounds.Width == bounds1.Width && screenBounds.Height == bounds1.Height && screenBounds.Top == bounds1.Top
                            && screenBounds.Left == width)
                        {
                            rcnt++;
                            width += screenBounds.Width;
                            isAdded = true;
                            logger?.Trace($"Additional Display Bounds ({screenBounds.Left}:{screenBounds.Top} - {screenBounds.Width}:{screenBounds.Height}) - Display added!");
                        }
                        else
                        {
                            logger?.Trace($"Additional Display Bounds ({screenBounds.Left}:{screenBounds.Top} - {screenBounds.Width}:{screenBounds.Height}) - Display rejected!");
                        }
                    }

                    // Debug Log
                    if (logger != null)
                        logger.Trace($"ScreenBounds: {width}:{bounds1.Height}");
                }
                else if (logger != null)
                    logger.Trace("Primary Display is not positioned at the most left of the others");
            }

            // If no display was accepted, the ExtendMultiDisplay setting is switched off.
            IsMultiDisplayAvailable = isAdded;
            if (!IsMultiDisplayAvailable)
                ExtendMultiDisplay = false;

            bool flag;
            if (screens.Count() > 1)
            {
                // With more than one screen, the flag holds when extension is off or the screen
                // count is at least rcnt. With a single screen it is false, which also clears
                // RecMultiDisplay.
                flag = !ExtendMultiDisplay || screens.Count() >= rcnt;
            }
            else
            {
                flag = false;
            }

            RecMultiFlagActive = flag;
            if (!RecMultiFlagActive)
                RecMultiDisplay = false;

            // Extended bounds start at the origin and span the accumulated width at the primary's
            // height, e.g. 0,0 to 3840x1080 for two side-by-side 1920x1080 displays.
            if (ExtendMultiDisplay)
                ScreenBounds = new Rectangle(0, 0, width, bounds1.Height);
            else
                ScreenBounds = bounds1;
        }

        /// <summary>
        /// Records the Skype process name and whether a process by that name is running.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckSkypeAvailability()
        {
            // check running Skype availability
            SkypeExeName = Skype.GetSkypeProcessName();
            // IsProcessNameNotAlive is negated, so IsSkypeAvailable is true when the process is
            // running.
            IsSkypeAvailable = !WindowsProcess.IsProcessNameNotAlive(SkypeExeName);
            if (IsSkypeAvailable)
            {
                return;
            }
            // Only the not-running case changes ShowSkypeButton. A running Skype leaves the button
            // setting as it was.
            ShowSkypeButton = false;
        }

        /// <summary>
        /// Chrome counts as available when its default profile folder exists under the local
        /// application data folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckChromeAvailability()
        {
            // check local Chome installation
            string profilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToString(), @"Google\Chrome\User Data\Default");
            // When the folder is missing, ClearChromeCache is forced off. When it exists, the
            // setting is left unchanged.
            IsChromeAvailable = Directory.Exists(profilePath);
            if (!IsChromeAvailable)
            {
                ClearChromeCache = false;
                return;
            }
        }

        /// <summary>
        /// The setter acts only on a real change: it sends the new value over the messenger first,
        /// then raises PropertyChanged.
        /// </summary>
        public DesktopMenuType DesktopMenuType
        {
            get => _DesktopMenuType;
            set
            {
                if (_DesktopMenuType != value)
                {
                    _DesktopMenuType = value;
                    Messenger.Default.Notify("AppDesktopMenuTypeChanged", value);
                    OnPropertyChanged(nameof(DesktopMenuType));
                }
            }
        }

        /// <summary>
        /// The command is created on first access and reused afterwards. JsonIgnore keeps it out of
        /// the serialized settings.
        /// </summary>
        [JsonIgnore]
        public AsyncRelayCommand ClearCommand => _clearCommand ?? (_clearCommand = new AsyncRelayCommand(OnClearAsync));

        /// <summary>
        /// Handles a property change raised by one of the colour objects. The slot is found by
        /// reference identity, not by Equals, so two equal colours in different slots stay apart.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawingColorResetProperty(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DrawingColor color = s as DrawingColor;
            string propertyName;
            bool isCurrent;
            // ColorIndex is zero-based: slot 1 is index 0 and slot 6 is index 5.
            if (ReferenceEquals(color, DrawingColor1))
            {
                propertyName = "DrawingColor1";
                isCurrent = ColorIndex == 0;
            }
            else if (ReferenceEquals(color, DrawingColor2))
            {
                propertyName = "DrawingColor2";
                isCurrent = ColorIndex == 1;
            }
            else if (ReferenceEquals(color, DrawingColor3))
            {
                propertyName = "DrawingColor3";
                isCurrent = ColorIndex == 2;
            }
            else if (ReferenceEquals(color, DrawingColor4))
            {
                propertyName = "DrawingColor4";
                isCurrent = ColorIndex == 3;
            }
            else if (ReferenceEquals(color, DrawingColor5))
            {
                propertyName = "DrawingColor5";
                isCurrent = ColorIndex == 4;
            }
            else
            {
                // Any sender that is not the same instance as slots 1 to 5, including a null or
                // non-colour sender, is reported as DrawingColor6.
                propertyName = "DrawingColor6";
                isCurrent = ColorIndex == 5;
            }

            OnPropertyChanged(propertyName);
            if (isCurrent)
                OnPropertyChanged("CurrentDrawingColor");
        }
    }
}
