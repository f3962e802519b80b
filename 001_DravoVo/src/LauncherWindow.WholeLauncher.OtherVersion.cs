/*
 * Part of the launcher window that keeps the page, tab, update and tutorial state as dependency
 * properties, pages launcher tiles by horizontal swipes, and handles the facility logo and app
 * updates. Tiles live in CurrentTabItems with an integer Position, 14 slots to a page: FillPages
 * derives MaxPage from the highest Position, and the swipe handlers ease CurrentPage between 0 and
 * MaxPage. Each change of CurrentPage is mapped to SelectedLauncherWindowTab and, during the
 * tutorial, moves the tutorial one step on. Update results arrive from the SFileManager
 * singleton's PropertyChanged event and are handled on the UI thread, as is every method here that
 * checks the dispatcher.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Web.UI;
using System.ComponentModel;
using System.IO;
using Artefact.Animation;
using System.Windows.Interop;
using DravoVo.Utils;
using System.Net.Http;
using System.Web;
using DravoVo.TouchUtils;
using System.Windows.Media.Effects;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for Launcher.xaml
    /// </summary>
    public partial class LauncherWindow
         : BaseWindow
    {
        #region Helper

        /// <summary>
        /// Sets a property through a getter/setter pair for the length of a using block. Because
        /// this is a struct, Assign returns a copy that holds the saved value, so Dispose must be
        /// called on the value Assign returns, as in using (new ScopedAssignment&lt;T&gt;(get, set,
        /// temp).Assign()). Disposing an instance that was never assigned writes default(T) through
        /// the setter.
        /// </summary>
        private struct ScopedAssignment<T> : IDisposable
        {
            private readonly Func<T> getter;
            private readonly Action<T> setter;
            private readonly T tempValue;
            private T savedValue;

            /// <summary>Creates a new <see cref="ScopedAssignment{T}"/> instance which is capable of setting a property to a temporary value for the lifetime of the scope.</summary>
            /// <param name="getter">Getter of the property to set temporarily.</param>
            /// <param name="setter">Setter of the property to set temporarily.</param>
            /// <param name="tempValue">Temporary value to set the property to within the instantiated scope.</param>
            public ScopedAssignment(Func<T> getter, Action<T> setter, T tempValue)
            {
                this.getter = getter;
                this.setter = setter;
                this.tempValue = tempValue;
                // Stays default(T) until Assign reads the current value.
                savedValue = default;
            }

            /// <summary>Assigns the property to a temporary value.</summary>
            /// <returns>The <see cref="ScopedAssignment{T}"/> instance with an assigned property, which is reverted at the end of the scope.</returns>
            public ScopedAssignment<T> Assign()
            {
                savedValue = getter();
                setter(tempValue);
                return this;
            }

            /// <summary>Reverts back the assignment.</summary>
            public void Dispose() => setter(savedValue);
        }

        #endregion
        #region Helper

        /// <summary>
        /// Plain data holder that pairs a dependency property with a target value, a fallback value
        /// and an optional start delay. It has no behaviour of its own.
        /// </summary>
        private class ElementProperty<T>
        {
            public DependencyProperty Property { get; set; }

            public T Value { get; set; }

            public T DefaultValue { get; set; }

            public TimeSpan? Delay { get; set; }
        }

        /// <summary>
        /// Adds timing to ElementProperty: a duration, optional start and end partitions, and an
        /// easing function of type PercentHandler.
        /// </summary>
        private class ElementAnimation<T> : ElementProperty<T>
        {
            public double Duration { get; set; }

            public double? StartPartition { get; set; }

            public double? EndPartition { get; set; }

            public PercentHandler Transition { get; set; }
        }

        /// <summary>
        /// Timed form of ActionAnimation. CompleteManipulation passes one of these to
        /// AddToStoryboard with only Action and Duration set.
        /// </summary>
        private class AnimationAnimation<T> : ActionAnimation<T>
        {
            public double Duration { get; set; }

            public TimeSpan? EndTime { get; set; }
        }

        /// <summary>
        /// Describes a delegate to run with a value instead of a dependency property to animate,
        /// with an optional delay.
        /// </summary>
        private class ActionAnimation<T>
        {
            public Action<T> Action { get; set; }

            public T Value { get; set; }

            public T DefaultValue { get; set; }

            public TimeSpan? Delay { get; set; }
        }

        #endregion

        #region Properties

        #region CurrentPage

        /// <summary>
        /// Gets/Set den CurrentPage
        /// </summary>
        public double CurrentPage
        {
            get { return (double)GetValue(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }

        /// <summary>
        /// Identified das CurrentPage Dependency Property
        /// <see cref="CurrentPage"/>
        /// <seealso cref="CurrentPageChanged"/>
        /// </summary>
        public static readonly DependencyProperty CurrentPageProperty =
            DependencyProperty.Register(nameof(CurrentPage), typeof(double), typeof(LauncherWindow), new PropertyMetadata(0d, CurrentPageChanged));

        
        /// <summary>
        /// Wird ausgelöst, wenn sich der/die Wert/Eigenschaft <see cref="CurrentPage"/> geändert hat
        /// <seealso cref="CurrentPageProperty"/>
        /// </summary>
        private static void CurrentPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every change of CurrentPage, including the fractional values set while a
            // swipe is being eased.
            var launcher = (LauncherWindow)d;
            // Scales the page position onto the tab range and truncates it. Example: MaxPage 2,
            // MaxTab 5, CurrentPage 1.5 gives 1.5 / 2 * 4 = 3, so tab 3; CurrentPage 2 gives tab
            // 4, the last one.
            launcher.SelectedLauncherWindowTab = (int)(((double)e.NewValue / launcher.MaxPage) * (launcher.MaxTab - 1));

            // Each page change during the tutorial moves it on by one step. NextTutorial also
            // checks ShowTutorial on its own.
            if (ApplicationManager.Default.OnTutorial)
            {
                launcher.NextTutorial();
            }
        }

        #endregion

        #region MaxPage

        /// <summary>
        /// Gets/Sets the MaxPage property.
        /// </summary>
        public double MaxPage
        {
            // Zero-based index of the last page, computed by FillPages from the tile positions.
            // The swipe handlers clamp CurrentPage to it.
            get { return (double)GetValue(MaxPageProperty); }
            set { SetValue(MaxPageProperty, value); }
        }

        /// <summary>
        /// Identifies the MaxPage dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxPageProperty =
            DependencyProperty.Register(nameof(MaxPage), typeof(double), typeof(LauncherWindow), new PropertyMetadata(0.0));

        #endregion

        #region SelectedLauncherWindowTab

        /// <summary>
        /// Derived from CurrentPage by CurrentPageChanged, not set by the swipe code directly.
        /// </summary>
        public int SelectedLauncherWindowTab
        {
            get => (int)GetValue(SelectedLauncherWindowTabProperty);
            set => SetValue(SelectedLauncherWindowTabProperty, value);
        }

        public static readonly DependencyProperty SelectedLauncherWindowTabProperty =
            DependencyProperty.Register(nameof(SelectedLauncherWindowTab), typeof(int), typeof(LauncherWindow), new PropertyMetadata(0));


        #endregion

        #region MaxTab

        /// <summary>
        /// Number of tabs. CurrentPageChanged uses MaxTab - 1 as the highest tab index.
        /// </summary>
        public int MaxTab
        {
            get => (int)GetValue(MaxTabProperty);
            set => SetValue(MaxTabProperty, value);
        }

        public static readonly DependencyProperty MaxTabProperty =
            DependencyProperty.Register(nameof(MaxTab), typeof(int), typeof(LauncherWindow), new PropertyMetadata(0));

        #endregion

        #region WindowInformation

        public WindowInformation WindowInformation
        {
            get { return (WindowInformation)GetValue(WindowInformationProperty); }
            set { SetValue(WindowInformationProperty, value); }
        }

        public static readonly DependencyProperty WindowInformationProperty =
            DependencyProperty.Register(nameof(WindowInformation), typeof(WindowInformation), typeof(LauncherWindow), new PropertyMetadata(default(WindowInformation)));

        #endregion

        #region DateTimeSpinner

        /// <summary>
        /// Gets/Set den DateTimeSpinner
        /// </summary>
        public DateTime DateTimeSpinner
        {
            // The default DateTime.Now in the metadata is read once, when the static field is
            // initialised, so every instance starts with that same moment.
            get { return (DateTime)GetValue(DateTimeSpinnerProperty); }
            set { SetValue(DateTimeSpinnerProperty, value); }
        }

        /// <summary>
        /// Identified das DateTimeSpinner Dependency Property
        /// <see cref="DateTimeSpinner"/>
        /// </summary>
        public static readonly DependencyProperty DateTimeSpinnerProperty =
            DependencyProperty.Register(nameof(DateTimeSpinner), typeof(DateTime), typeof(LauncherWindow), new PropertyMetadata(DateTime.Now, DateTimeSpinnerChanged));

        /// <summary>
        /// Wird ausgelöst, wenn sich der/die Wert/Eigenschaft <see cref="DateTimeSpinner"/> geändert hat.
        /// <seealso cref="DateTimeSpinnerProperty"/>
        /// </summary>
        private static void DateTimeSpinnerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region RelocationMode

        /// <summary>
        /// Gets/Set den RelocationMode
        /// </summary>
        public bool RelocationMode
        {
            get { return (bool)GetValue(RelocationModeProperty); }
            set { SetValue(RelocationModeProperty, value); }
        }

        /// <summary>
        /// Identified das RelocationMode Dependency Property
        /// <see cref="RelocationMode"/>
        /// </summary>
        public static readonly DependencyProperty RelocationModeProperty =
            DependencyProperty.Register(nameof(RelocationMode), typeof(bool), typeof(LauncherWindow));

        #endregion

        #region UpdateApp

        /// <summary>
        /// Gets/Set des UpdateApp
        /// </summary>
        public bool UpdateApp
        {
            // Decides what Instance_PropertyChanged does with a download result: when set, a
            // finished download is installed and a failed one shows an error dialog.
            get { return (bool)GetValue(UpdateAppProperty); }
            set { SetValue(UpdateAppProperty, value); }
        }

        /// <summary>
        /// Identified das UpdateApp Dependency Property
        /// <see cref="UpdateApp"/>
        /// </summary>
        public static readonly DependencyProperty UpdateAppProperty =
            DependencyProperty.Register(nameof(UpdateApp), typeof(bool), typeof(LauncherWindow));

        #endregion

        #region LastUpdate

        /// <summary>
        /// Gets/Set the LastUpdate property.
        /// </summary>
        public DateTime LastUpdate
        {
            // Set in Loaded from the install date of the package information.
            get { return (DateTime)GetValue(LastUpdateProperty); }
            set { SetValue(LastUpdateProperty, value); }
        }

        /// <summary>
        /// Identifies the LastUpdate dependency property.
        /// </summary>
        public static readonly DependencyProperty LastUpdateProperty =
            DependencyProperty.Register(nameof(LastUpdate), typeof(DateTime), typeof(LauncherWindow));

        #endregion

        #region IsLauncherTopPanelVisible

        /// <summary>
        /// Gets/Sets the IsLauncherTopPanelVisible property.
        /// </summary>
        public bool IsLauncherTopPanelVisible
        {
            get { return (bool)GetValue(IsLauncherTopPanelVisibleProperty); }
            set { SetValue(IsLauncherTopPanelVisibleProperty, value); }
        }

        /// <summary>
        /// Identifies the IsLauncherTopPanelVisible dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLauncherTopPanelVisibleProperty =
            DependencyProperty.Register(nameof(IsLauncherTopPanelVisible), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(false));

        #endregion

        #region IsEditLauncherVisible

        /// <summary>
        /// Gets/Set den IsEditLauncherVisible
        /// </summary>
        public bool IsEditLauncherVisible
        {
            get { return (bool)GetValue(IsEditLauncherVisibleProperty); }
            set { SetValue(IsEditLauncherVisibleProperty, value); }
        }

        /// <summary>
        /// Identified das IsEditLauncherVisible Dependency Property
        /// <see cref="IsEditLauncherVisible"/>
        /// <seealso cref="IsEditLauncherVisibleChanged"/>
        /// </summary>
        public static readonly DependencyProperty IsEditLauncherVisibleProperty =
            DependencyProperty.Register(nameof(IsEditLauncherVisible), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(false, IsEditLauncherVisibleChanged));

        
        /// <summary>
        /// Wird ausgelöst, wenn sich der/die Wert/Eigenschaft <see cref="IsEditLauncherVisible"/> geändert hat
        /// <seealso cref="IsEditLauncherVisibleProperty"/>
        /// </summary>
        private static void IsEditLauncherVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #region CanOpenEditMode

        /// <summary>
        /// Gets/Sets the CanOpenEditMode property.  
        /// </summary>
        public bool CanOpenEditMode
        {
            get => (bool)GetValue(CanOpenEditModeProperty);
            set => SetValue(CanOpenEditModeProperty, value);
        }

        /// <summary>
        /// Identifies the CanOpenEditMode dependency property.
        /// </summary>
        public static readonly DependencyProperty CanOpenEditModeProperty =
            DependencyProperty.Register(nameof(CanOpenEditMode), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(default(bool)));

        #endregion

        #region FacilityLogoUri

        public string FacilityLogoUri
        {
            // Full path of the logo file. Loaded builds it from the package directory and the
            // application's logo name; the logo dialogs replace it with the dialog's image name.
            get { return (string)GetValue(FacilityLogoUriProperty); }
            set { SetValue(FacilityLogoUriProperty, value); }
        }

        public static readonly DependencyProperty FacilityLogoUriProperty =
            DependencyProperty.Register(nameof(FacilityLogoUri), typeof(string), typeof(LauncherWindow), new PropertyMetadata(""));

        #endregion

        #region FacilityLogo

        /// <summary>
        /// Gets/Sets the FacilityLogo property.
        /// </summary>
        public ImageSource FacilityLogo
        {
            get { return (ImageSource)GetValue(FacilityLogoProperty); }
            set { SetValue(FacilityLogoProperty, value); }
        }

        /// <summary>
        /// Identifies the FacilityLogo dependency property.
        /// </summary>
        public static readonly DependencyProperty FacilityLogoProperty =
            DependencyProperty.Register(nameof(FacilityLogo), typeof(ImageSource), typeof(LauncherWindow));

        #endregion

        #region IsUpToDate

        /// <summary>
        /// Gets/Sets the IsUpToDate property.
        /// </summary>
        public bool IsUpToDate
        {
            // Set in Loaded by comparing the package version with the running assembly version. It
            // keeps its current value when no package information is found.
            get { return (bool)GetValue(IsUpToDateProperty); }
            set { SetValue(IsUpToDateProperty, value); }
        }

        /// <summary>
        /// Identifies the IsUpToDate dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUpToDateProperty =
            DependencyProperty.Register(nameof(IsUpToDate), typeof(bool), typeof(LauncherWindow));

        #endregion

        #region IsUpdatePanelVisible

        /// <summary>
        /// Gets/Sets the IsUpdatePanelVisible property.
        /// </summary>
        public bool IsUpdatePanelVisible
        {
            get { return (bool)GetValue(IsUpdatePanelVisibleProperty); }
            set { SetValue(IsUpdatePanelVisibleProperty, value); }
        }

        /// <summary>
        /// Identifies the IsUpdatePanelVisible dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUpdatePanelVisibleProperty =
            DependencyProperty.Register(nameof(IsUpdatePanelVisible), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(false));

        #endregion

        #region IsDownloadEnabled

        /// <summary>
        /// Gets/Sets the IsDownloadEnabled property.
        /// </summary>
        public bool IsDownloadEnabled
        {
            // Turned off while a download runs and back on by Instance_PropertyChanged when the
            // update file is reported as null.
            get { return (bool)GetValue(IsDownloadEnabledProperty); }
            set { SetValue(IsDownloadEnabledProperty, value); }
        }

        /// <summary>
        /// Identifies the IsDownloadEnabled dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDownloadEnabledProperty =
            DependencyProperty.Register(nameof(IsDownloadEnabled), typeof(bool), typeof(LauncherWindow));

        #endregion

        #region LauncherBackground

        /// <summary>
        /// Gets/Sets the LauncherBackground property.
        /// </summary>
        public string LauncherBackground
        {
            get { return (string)GetValue(LauncherBackgroundProperty); }
            set { SetValue(LauncherBackgroundProperty, value); }
        }

        /// <summary>
        /// Identifies the LauncherBackground dependency property.
        /// </summary>
        public static readonly DependencyProperty LauncherBackgroundProperty =
            DependencyProperty.Register(nameof(LauncherBackground), typeof(string), typeof(LauncherWindow));

        #endregion

        #region SelectedLauncherItem

        /// <summary>
        /// Gets/Sets the SelectedLauncherItem property.
        /// </summary>
        public DravoVo.Utils.LauncherItem SelectedLauncherItem
        {
            get { return (DravoVo.Utils.LauncherItem)GetValue(SelectedLauncherItemProperty); }
            set { SetValue(SelectedLauncherItemProperty, value); }
        }

        /// <summary>
        /// Identifies the SelectedLauncherItem dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedLauncherItemProperty =
            DependencyProperty.Register(nameof(SelectedLauncherItem), typeof(DravoVo.Utils.LauncherItem), typeof(LauncherWindow));

        #endregion

        #region SelectedLauncherImage

        /// <summary>
        /// Gets/Sets the SelectedLauncherImage property.
        /// </summary>
        public ImageSource SelectedLauncherImage
        {
            get { return (ImageSource)GetValue(SelectedLauncherImageProperty); }
            set { SetValue(SelectedLauncherImageProperty, value); }
        }

        /// <summary>
        /// Identifies the SelectedLauncherImage dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedLauncherImageProperty =
            DependencyProperty.Register(nameof(SelectedLauncherImage), typeof(ImageSource), typeof(LauncherWindow), new PropertyMetadata(default(ImageSource)));

        #endregion

        #region CurrentTabItems

        /// <summary>
        /// Gets/Sets the CurrentTabItems property.
        /// </summary>
        public ObservableCollection<DravoVo.Utils.LauncherItem> CurrentTabItems
        {
            // The tiles shown by the launcher. Their Position values decide which page each tile
            // sits on, 14 slots to a page.
            get { return (ObservableCollection<DravoVo.Utils.LauncherItem>)GetValue(CurrentTabItemsProperty); }
            set { SetValue(CurrentTabItemsProperty, value); }
        }

        /// <summary>
        /// Identifies the CurrentTabItems dependency property.
        /// </summary>
        public static readonly DependencyProperty CurrentTabItemsProperty =
            DependencyProperty.Register(nameof(CurrentTabItems), typeof(ObservableCollection<DravoVo.Utils.LauncherItem>), typeof(LauncherWindow), new PropertyMetadata(new ObservableCollection<DravoVo.Utils.LauncherItem>()));

        #endregion

        #region TutorialMessage

        /// <summary>
        /// Gets/Sets the TutorialMessage property.
        /// </summary>
        public string TutorialMessage
        {
            // Holds localised text looked up by key in StartTutorial and NextTutorial, and is
            // cleared by CloseTutorial.
            get { return (string)GetValue(TutorialMessageProperty); }
            set { SetValue(TutorialMessageProperty, value); }
        }

        /// <summary>
        /// Identifies the TutorialMessage dependency property.
        /// </summary>
        public static readonly DependencyProperty TutorialMessageProperty =
            DependencyProperty.Register(nameof(TutorialMessage), typeof(string), typeof(LauncherWindow), new PropertyMetadata(default(string)));

        #endregion

        #region TutorialContainerVisibility

        /// <summary>
        /// Gets/Sets the TutorialContainerVisibility property.
        /// </summary>
        public Visibility TutorialContainerVisibility
        {
            get { return (Visibility)GetValue(TutorialContainerVisibilityProperty); }
            set { SetValue(TutorialContainerVisibilityProperty, value); }
        }

        /// <summary>
        /// Identifies the TutorialContainerVisibility dependency property.
        /// </summary>
        public static readonly DependencyProperty TutorialContainerVisibilityProperty =
            DependencyProperty.Register(nameof(TutorialContainerVisibility), typeof(Visibility), typeof(LauncherWindow), new PropertyMetadata(default(Visibility)));

        #endregion

        #region TutorialArrowVisibility

        /// <summary>
        /// Gets/Sets the TutorialArrowVisibility property.
        /// </summary>
        public Visibility TutorialArrowVisibility
        {
            // Collapsed at the start and the end of the tutorial, and made visible on its last
            // step.
            get { return (Visibility)GetValue(TutorialArrowVisibilityProperty); }
            set { SetValue(TutorialArrowVisibilityProperty, value); }
        }

        /// <summary>
        /// Identifies the TutorialArrowVisibility dependency property.
        /// </summary>
        public static readonly DependencyProperty TutorialArrowVisibilityProperty =
            DependencyProperty.Register(nameof(TutorialArrowVisibility), typeof(Visibility), typeof(LauncherWindow), new PropertyMetadata(default(Visibility)));

        #endregion

        #region TutorialOk

        /// <summary>
        /// Set to true only on the last tutorial step.
        /// </summary>
        public bool TutorialOk
        {
            get { return (bool)GetValue(TutorialOkProperty); }
            set { SetValue(TutorialOkProperty, value); }
        }

        public static readonly DependencyProperty TutorialOkProperty =
            DependencyProperty.Register(nameof(TutorialOk), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(default(bool)));

        #endregion

        #region TutorialBackVisibility

        /// <summary>
        /// Made visible from the third step on, and never reset in this part of the class.
        /// </summary>
        public Visibility TutorialBackVisibility
        {
            get { return (Visibility)GetValue(TutorialBackVisibilityProperty); }
            set { SetValue(TutorialBackVisibilityProperty, value); }
        }

        public static readonly DependencyProperty TutorialBackVisibilityProperty =
            DependencyProperty.Register(nameof(TutorialBackVisibility), typeof(Visibility), typeof(LauncherWindow), new PropertyMetadata(default(Visibility)));

        #endregion

        #region TutorialUp


        /// <summary>
        /// True only while the third step's message is shown: NextTutorial sets it on step 2 and
        /// clears it on step 3.
        /// </summary>
        public bool TutorialUp
        {
            get { return (bool)GetValue(TutorialUpProperty); }
            set { SetValue(TutorialUpProperty, value); }
        }

        public static readonly DependencyProperty TutorialUpProperty =
            DependencyProperty.Register(nameof(TutorialUp), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(false));

        #endregion

        #region TutorialDown


        /// <summary>
        /// True only while the second step's message is shown: NextTutorial sets it on step 1 and
        /// clears it on step 2.
        /// </summary>
        public bool TutorialDown
        {
            get { return (bool)GetValue(TutorialDownProperty); }
            set { SetValue(TutorialDownProperty, value); }
        }

        public static readonly DependencyProperty TutorialDownProperty =
            DependencyProperty.Register(nameof(TutorialDown), typeof(bool), typeof(LauncherWindow), new PropertyMetadata(false));

        #endregion

        #endregion

        #region enums

        public enum ReleasePosition
        {
            Top,
            Left,
            Right,
            Bottom,
            None
        }

        public enum EditLauncherWindowState
        {
            Custom,
            NaviSmartBoard,
            LDeskAdmin,
            DeviceStatusOverview,
            SmartFacilityDashboard
        }
        
        #endregion

        #region Constructor

        public LauncherWindow()
        {
            InitializeComponent();

            // Instance_PropertyChanged may be raised off the UI thread, so the handler
            // re-dispatches itself onto MainGrid's dispatcher.
            SFileManager.Instance.PropertyChanged += Instance_PropertyChanged;
          
        }
        
        #endregion
        
        #region Methods

        #region override
        /// <summary>
        /// Hides the inherited Loaded member with new. Version and logo setup runs inside a try
        /// block, and OnLoaded runs afterwards even when that setup throws.
        /// </summary>
        public new void Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                var packageInfo = DravoVoPlugin.Model.Misc.Util.GetMyPackageInfo<DravoVoPlugin.Model.Misc.Util.PackageInstallInformation>();
                
                // Reads the version from the executing assembly's name.
                var coreVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                if (packageInfo != null)
                {
                    // LastUpdate and LastVersion are only set when package information exists;
                    // otherwise they keep their previous values.
                    LastUpdate = packageInfo.LastInstalled;
                    LastVersion = packageInfo.Version;

                    // The two version strings are compared numerically by component.
                    IsUpToDate = IsVersionAtLeast(packageInfo.Version, coreVersion);
                }

                // Published whether or not package information was found, so without it the global
                // flag receives whatever IsUpToDate already held, false by default.
                ApplicationManager.Default.ApplicationUpToDate = IsUpToDate;
                // Builds the logo path from the package directory and the configured logo file
                // name. A failure here is logged as a warning, as above.
                FacilityLogoUri = Path.Combine(MaintenanceHelper.GetPackageDirectory("", DateTime.Now), ApplicationManager.Default.AppLogoName);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }

            OnLoaded();
        }

        /// <summary>
        /// Returns true when version is equal to or newer than minimum.
        /// </summary>
        private static bool IsVersionAtLeast(string version, string minimum)
        {
            // If either string does not parse as a Version, falls back to an ordinal string
            // comparison, so for example "abd" counts as at least "abc".
            if (!Version.TryParse(version, out var v) || !Version.TryParse(minimum, out var m))
                return string.Compare(version, minimum, StringComparison.Ordinal) >= 0;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) >= new Version(m.Major, m.Minor, Math.Max(m.Build, 0), Math.Max(m.Revision, 0));
        }

        #endregion

        /// <summary>
        /// Ends a swipe: makes CenterContainer hit-testable again, adds a storyboard action of 0.8
        /// s duration that resets the page strip's translation to 0,0, and releases mouse capture.
        /// Off the UI thread it re-runs itself through a synchronous Dispatcher.Invoke.
        /// </summary>
        public void CompleteManipulation()
        {
            if (MainGrid.Dispatcher.CheckAccess())
            {
                CenterContainer.IsHitTestVisible = true;
                AddToStoryboard(PagesContainer, new Storyboard(), new AnimationAnimation<object>
                {
                    Action = (obj) => PagesContainer.RenderTransform = new TranslateTransform(default(double), default(double)),
                    Duration = 0.8
                });
                CenterContainer.ReleaseMouseCapture();
            }
            else
                MainGrid.Dispatcher.Invoke(CompleteManipulation);
        }

        /// <summary>
        /// Builds a second, hidden LauncherWindow of the same size and place as MainGrid, gives it
        /// the same tile objects, and paints a bitmap of this window's MainGrid as its background.
        /// The window is made visible, but its Opacity is still 0 when it is returned.
        /// </summary>
        private Window LauncherWindowPreviewWindow()
        {
            Window launcherCopy = new LauncherWindow()
            {
                Width = MainGrid.ActualWidth,
                Height = MainGrid.ActualHeight,
                Opacity = 0,
                Left = Left,
                Top = Top,
                ShowInTaskbar = false,
                Visibility = Visibility.Hidden,
            };
            // Shown before the tiles are added and the background is set.
            launcherCopy.Show();
            foreach (var item in CurrentTabItems)
            {
                ((LauncherWindow)launcherCopy).CurrentTabItems.Add(item);
            }
            // The bitmap is 96 dpi and its size is the truncated actual size of MainGrid, so
            // fractional pixels are dropped.
            var bmp = new RenderTargetBitmap((int)MainGrid.ActualWidth, (int)MainGrid.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(MainGrid);
            launcherCopy.Background = new ImageBrush(bmp);
            launcherCopy.Visibility = Visibility.Visible;
            return launcherCopy;
        }

        #region GetItemByPosition
        /// <summary>
        /// Gets the LauncherItem at the given Position
        /// </summary>
        public DravoVo.Utils.LauncherItem GetLauncherItemAtPosition(int position)
        {
            // Both branches give the first slot of the page, CurrentPage truncated times 14.
            // During a swipe, a CurrentPage of 1.6 counts as page 1.
            int positionMin = CurrentPage == MaxPage ? (int)CurrentPage * 14 : ((int)CurrentPage) * 14;
            // On the last page all 14 slots count, for example 28..41 on page 2. On any other page
            // the top three slots are left out, for example 14..24 on page 1. The last-page branch
            // is taken only when CurrentPage equals MaxPage exactly, so a fractional value
            // mid-swipe uses the shorter range.
            int positionMax = CurrentPage == MaxPage ? ((int)CurrentPage + 1) * 14 - 1 : ((int)CurrentPage + 1) * 14 - 4;
            // Returns null when no tile in that range has the requested position.
            return CurrentTabItems.FirstOrDefault(item => item.Position == position && item.Position >= positionMin && item.Position <= positionMax);
        }
        #endregion
        #region TilePosition stuff

        /// <summary>
        /// swaps all the tiles with larger indexes one index foward
        /// </summary>
        public void PushTiles(int position, List<LauncherItem> ignoreItems)
        {
            // Off the UI thread, the method re-runs itself on MainGrid's dispatcher with the same
            // arguments.
            if (MainGrid.Dispatcher.CheckAccess())
            {
                var tile = default(LauncherItem);
                var movedTiles = new List<LauncherItem>();
                do
                {
                    // Each pass takes a snapshot with ToArray and looks up the first tile at the
                    // current position, then advances the position. A found tile that is not in
                    // ignoreItems is moved up one slot and recorded. Ignored tiles are not moved
                    // but do not stop the loop.
                    tile = CurrentTabItems.ToArray().FirstOrDefault(item => item.Position == position);
                    position++;
                    if (tile != null && !ignoreItems.Contains(tile))
                    {
                        tile.Position++;
                        movedTiles.Add(tile);
                    }
                }
                while (tile != null && position % 14 != 0);
                // A tile still found when the loop stops means the loop ran into the page boundary
                // with the slots still occupied. The user is warned and the recorded moves are
                // undone.
                if (tile != null)
                {
                    // Uses the application-wide ShowWarning delegate resource when one exists, and
                    // falls back to a MessageBox otherwise.
                    if (Application.Current.TryFindResource("ShowWarning") != null)
                        ((ShowWarningDelegate)Application.Current.TryFindResource("ShowWarning"))($"{SLanguageManager.Default("No space left on this page!")}", (ImageSource)TryFindResource("Launcher_Warning_Icon"));
                    else
                        MessageBox.Show("No space left on this page!\nPlease delete an item on this page.");
                    // Rolls back by decrementing every tile that was moved above.
                    foreach (var movedTile in movedTiles)
                        movedTile.Position--;
                }
            }
            else
                MainGrid.Dispatcher.Invoke(delegate
                {
                    PushTiles(position, ignoreItems);
                });
        }

        /// <summary>
        /// Runs only in edit mode. It tracks the tile under the pointer while launcherItem is
        /// dragged, using MainGridMoveReplace as the indicator of the tile it would swap with.
        /// </summary>
        private void MoveTile(Point mouse, LauncherItem launcherItem)
        {
            if (IsEditLauncherVisible)
            {
                // Over the bottom area no swap target is searched for, and the indicator is hidden
                // by the code after the if block.
                if (!LauncherItemParent.IsMouseOverBottomArea(mouse))
                {
                    for (int i = 0; i < CurrentTabItems.Count; i++)
                    {
                        if (launcherItem == CurrentTabItems[i])
                            continue;
                        // Only the first tile hit, other than the dragged one, is handled, because
                        // the method returns right after it.
                        if (LauncherItemParent.IsPointOn(PagesContainer, mouse, CurrentTabItems[i], out var exactHit))
                        {
                            if (exactHit)
                            {
                                // An exact hit swaps positions with the tile stored in the
                                // indicator's DataContext by an earlier near hit, not with
                                // CurrentTabItems[i] itself. So a swap needs a near hit followed
                                // by an exact hit on a later call.
                                if (MainGridMoveReplace.IsVisible && MainGridMoveReplace.DataContext is LauncherItem && MainGridMoveReplace.DataContext != launcherItem)
                                {
                                    var position = ((LauncherItem)MainGridMoveReplace.DataContext).Position;
                                    ((LauncherItem)MainGridMoveReplace.DataContext).Position = launcherItem.Position;
                                    launcherItem.Position = position;
                                }

                                MainGridMoveReplace.IsVisible = false;
                                MainGridMoveReplace.Visibility = Visibility.Collapsed;
                                MainGridMoveReplace.ClearValue(FrameworkElement.DataContextProperty);
                            }
                            else
                            {
                                // A near hit only shows the indicator and stores the hovered tile
                                // as its DataContext for a later exact hit.
                                MainGridMoveReplace.IsVisible = true;
                                MainGridMoveReplace.Visibility = Visibility.Visible;
                                MainGridMoveReplace.DataContext = CurrentTabItems[i];
                            }

                            return;
                        }
                    }
                }
                // Reached when the pointer is over the bottom area or over no tile. The indicator
                // is hidden and its candidate dropped.
                MainGridMoveReplace.IsVisible = false;
                MainGridMoveReplace.Visibility = Visibility.Collapsed;
                MainGridMoveReplace.ClearValue(FrameworkElement.DataContextProperty);
            }
        }
        #endregion

        #region Tutorial
        private void StartTutorial()
        {
            TutorialArrowVisibility = Visibility.Collapsed;
            TutorialContainerVisibility = Visibility.Visible;
            // SLanguageManager returns the key itself when no text is found, which the next check
            // detects to show a fallback message.
            TutorialMessage = SLanguageManager.Default("Launcher_Tutorial_Step1");
            if (TutorialMessage == "Launcher_Tutorial_Step1")
                TutorialMessage = "Step 1 - Tutorialmessage couldn't be loaded!";
        }

        /// <summary>
        /// Advances the tutorial according to ApplicationManager.Default.TutorialStep: steps 1, 2
        /// and 3 show the next message and arrows and then increment the step. Step 3 also switches
        /// to the next tab and marks the last message. Any other value, such as 0, 4 or -1, ends
        /// the tutorial.
        /// </summary>
        private void NextTutorial()
        {
            if (!ApplicationManager.Default.ShowTutorial)
                return;

            switch (ApplicationManager.Default.TutorialStep)
            {
                case 1:
                    TutorialDown = true;
                    TutorialMessage = SLanguageManager.Default("Launcher_Tutorial_Step2");
                    break;
                case 2:
                    TutorialUp = true;
                    TutorialDown = false;
                    TutorialBackVisibility = Visibility.Visible;
                    TutorialMessage = SLanguageManager.Default("Launcher_Tutorial_Step3");
                    break;
                case 3:
                    TutorialUp = false;
                    NextTab();
                    TutorialArrowVisibility = Visibility.Visible;
                    TutorialOk = true;
                    TutorialMessage = SLanguageManager.Default("Launcher_Tutorial_Last_Step");
                    // Incremented here before the return, so step 3 ends with the step set to 4,
                    // the same result as the shared increment below.
                    ApplicationManager.Default.TutorialStep++;
                    return;
                default:
                    // Turns the tutorial off globally, sets the step to -1 and hides the tutorial
                    // overlay.
                    ApplicationManager.Default.ShowTutorial = false;
                    ApplicationManager.Default.TutorialStep = -1;
                    CloseTutorial();
                    return;
            }
            ApplicationManager.Default.TutorialStep++;
        }

        /// <summary>
        /// Clears only the message and the arrow and container visibility. TutorialUp,
        /// TutorialDown, TutorialOk and TutorialBackVisibility keep their values.
        /// </summary>
        private void CloseTutorial()
        {
            TutorialMessage = "";
            TutorialArrowVisibility = Visibility.Collapsed;
            TutorialContainerVisibility = Visibility.Collapsed;
        }

        #endregion

        #region CenterContainer Manipulation

        /// <summary>
        /// Connects CenterContainer's touch manipulation events to page swiping. The three local
        /// variables are shared by the local handlers and hold the state of the current gesture:
        /// whether it may move, the page position it is tracking, and the largest horizontal drag
        /// so far.
        /// </summary>
        private void DefineCenterContainerManipulationEvents()
        {
            var maxTranslateX = 0d;
            var startPosition = 0.0;
            var canMove = false;

            void manipulationStarting(object sender, ManipulationStartingEventArgs e)
            {
                e.Handled = true;
                // Swiping is allowed only when the gesture starts over PagesContainer and there is
                // more than one page.
                if (ControlExtensions.IsOverElement(e, PagesContainer) && MaxPage > 0)
                    canMove = true;
                else
                    canMove = false;
                e.ManipulationContainer = MainGrid;
                // Tracking starts from the current page position and the widest drag is reset for
                // each new gesture.
                startPosition = CurrentPage;
                maxTranslateX = 0d;

                // Only horizontal translation is reported, so vertical movement does not page.
                e.Mode = ManipulationModes.TranslateX;
            }

            void manipulationDelta(object sender, ManipulationDeltaEventArgs e)
            {
                if (!canMove)
                    return;

                // Keeps the largest absolute horizontal drag of this gesture, which
                // manipulationCompleted compares against an eighth of the width.
                maxTranslateX = Math.Max(maxTranslateX, Math.Abs(e.CumulativeManipulation.Translation.X));
                // Turns pixels into pages by dividing by the container width: with a width of
                // 1000, a 250 px drag to the left adds 0.25 to the position. Dragging left raises
                // the page number.
                startPosition -= e.DeltaManipulation.Translation.X / CenterContainer.ActualWidth;
                // Eases CurrentPage toward the tracked position over 0.2 s instead of setting it,
                // so the strip follows the finger smoothly.
                ArtefactAnimator.AddEase(this, CurrentPageProperty, startPosition, 0.2, AnimationTransitions.SineEaseOut);

                // Inertia is not played out: the gesture completes at once and
                // manipulationCompleted decides the final page.
                if (e.IsInertial)
                    e.Complete();
            }

            // Runs whether or not canMove was set, so a tap outside the pages also snaps
            // CurrentPage to a whole page.
            void manipulationCompleted(object sender, ManipulationCompletedEventArgs e)
            {
                var velocity = e.FinalVelocities.LinearVelocity;

                // A flick counts only if there is some velocity and the drag reached an eighth of
                // the width, for example 125 px for a width of 1000.
                if (Math.Abs(velocity.X) != 0d && maxTranslateX >= CenterContainer.ActualWidth / 8d)
                {
                    // A leftward flick goes to the next page, capped at MaxPage: from 1.3 it goes
                    // to Floor(1.3) + 1 = 2. A rightward flick goes to the previous page, floored
                    // at 0: from 1.3 it goes to Ceiling(1.3) - 1 = 1.
                    if (velocity.X < 0)
                        ArtefactAnimator.AddEase(this, CurrentPageProperty,
                            Math.Min(Math.Floor(CurrentPage) + 1d, MaxPage), 0.8,
                            AnimationTransitions.SineEaseOut);
                    else
                        ArtefactAnimator.AddEase(this, CurrentPageProperty,
                            Math.Max(Math.Ceiling(CurrentPage) - 1d, 0d), 0.8, AnimationTransitions.SineEaseOut);
                }
                else
                {
                    // Without a flick, CurrentPage snaps to the nearest whole page. Math.Round
                    // uses banker's rounding here, so 0.5 goes to 0 and 1.5 goes to 2.
                    ArtefactAnimator.AddEase(this, CurrentPageProperty, Math.Round(CurrentPage, 0), 0.8, AnimationTransitions.SineEaseOut);
                }
            }
            // Detaches the three manipulation handlers, ends any swipe through
            // CompleteManipulation, unregisters the mouse pointer device, and switches off the
            // Hold and Tap gestures with their handlers.
            void RemoveEvents()
            {
                CenterContainer.ManipulationStarting -= manipulationStarting;
                CenterContainer.ManipulationCompleted -= manipulationCompleted;
                CenterContainer.ManipulationDelta -= manipulationDelta;
                CompleteManipulation();
                MousePointerDevice.UnregisterEvents(CenterContainer);
                Gesture.RemoveHoldHandler(CenterContainer, Hold);
                Gesture.SetIsHoldEnabled(CenterContainer, false);
                Gesture.RemoveTapHandler(CenterContainer, Tap);
                Gesture.SetIsTapEnabled(CenterContainer, false);
            }

            // The window's Unloaded event runs the same cleanup.
            Unloaded += (sender, e) => RemoveEvents();
            // Called once before attaching, which also turns off the Hold and Tap gestures on
            // CenterContainer while this setup runs.
            RemoveEvents();
            CenterContainer.ManipulationStarting += manipulationStarting;
            CenterContainer.ManipulationDelta += manipulationDelta;
            CenterContainer.ManipulationCompleted += manipulationCompleted;
        }
        #endregion

        #region PagesContainer AbsolutePosition und Pages

        private bool canManip;
        /// <summary>
        /// Rebuilds the background of the page strip: one star-sized column and one rounded Border
        /// per page, from 0 to MaxPage. Hit testing is switched off while the children are
        /// replaced.
        /// </summary>
        private void FillPages()
        {
            PagesContainer.Children.Clear();
            PagesContainer.ColumnDefinitions.Clear();

            PagesContainer.IsHitTestVisible = false;
            // There are 14 positions per page, and the highest position decides the page count.
            // Example: a highest position of 20 gives Floor(1.43) = 1, that is pages 0 and
            // 1. A highest position of 14 gives 1.
            MaxPage = CurrentTabItems.Count == 0 ? 0 : Math.Floor(CurrentTabItems.Max(item => item.Position) / 14d);
            // With no tiles MaxPage is 0, so the loop still builds one page.
            for (int i = 0; i <= MaxPage; i++)
            {
                PagesContainer.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                PagesContainer.Children.Add(new Border()
                {
                    Background = (Brush)TryFindResource("LauncherBackgroundRectangleBrush"),
                    BorderThickness = new Thickness(2),
                    Margin = new Thickness(27),
                    CornerRadius = new CornerRadius(20),
                    SnapsToDevicePixels = true
                });
                // Each Border is placed in the column that matches its page index.
                Grid.SetColumn(PagesContainer.Children[(int)i], i);
            }
            PagesContainer.IsHitTestVisible = true;
        }

        #endregion

        #region Update Info

        /// <summary>
        /// Set in Loaded from the package information; it stays unset when none is found.
        /// </summary>
        private string LastVersion { get; set; }

        /// <summary>
        /// Reacts only to changes of AppUpdateFile, on the UI thread. A null file re-enables the
        /// download button and, when UpdateApp is set, shows an error dialog without awaiting it. A
        /// file disables downloading and, when UpdateApp is set and the download is complete,
        /// starts the update from its full path.
        /// </summary>
        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MainGrid.Dispatcher.CheckAccess())
            {
                if (e.PropertyName == nameof(SFileManager.AppUpdateFile))
                {
                    if (SFileManager.Instance.AppUpdateFile == null)
                    {
                        IsDownloadEnabled = true;

                        if (UpdateApp)
                        {
                            _ = this.OkDialog(SLanguageManager.Default("Download_Media_Error"));
                        }
                    }
                    else
                    {
                        IsDownloadEnabled = false;

                        if (UpdateApp && SFileManager.Instance.Download_IsComplet)
                        {
                            UpdateApplication(SFileManager.Instance.AppUpdateFile.FullName);
                        }
                    }
                }
            }
            else
                MainGrid.Dispatcher.Invoke(delegate { Instance_PropertyChanged(sender, e); });
        }

        #region Download - Mahn

        private void DownloadUpdateButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Disabled before the download starts so it cannot be started twice.
            // Instance_PropertyChanged re-enables it only when AppUpdateFile is reported as null.
            IsDownloadEnabled = false;
            SFileManager.Instance.DownloadMahnAppUpdate(SFileManager.Instance.Download_Link);
        }

        #endregion // Download - Mahn

        #endregion

        #region FadeItem Methods

        /// <summary>
        /// Hides the given LauncherItem from the Launcher by setting Opacity to 0.
        /// Must be shown via ShowItem.
        /// </summary>
        /// <param name="launcherItem">The LauncherItem to hide</param>
        public void FadeOutItem(LauncherItem launcherItem)
        {
            // Starts only if no fade-out storyboard is stored on the item. The storyboard is kept
            // on the item, so later calls do nothing until something else clears
            // FadeOutStoryboard.
            if (launcherItem.FadeOutStoryboard == null)
            {
                launcherItem.FadeOutStoryboard = ArtefactAnimator.AddEase(launcherItem, OpacityProperty, 0d, InnerFadeDuration, AnimationTransitions.SineEaseOut);
            }
        }

        /// <summary>
        /// Shows the given LauncherItem if it was hidden by FadeOutItem.
        /// </summary>
        /// <param name="launcherItem">The LauncherItem to show</param>
        public void FadeInItem(LauncherItem launcherItem)
        {
            // Same guard as FadeOutItem, using the item's own FadeInStoryboard, so a second call
            // does not restart a fade already stored.
            if (launcherItem.FadeInStoryboard == null)
            {
                launcherItem.FadeInStoryboard = ArtefactAnimator.AddEase(launcherItem, OpacityProperty, 1d, InnerFadeDuration, AnimationTransitions.SineEaseOut);
            }
        }

        #endregion

        #region OpenFacilityLogoDialog

        /// <summary>
        /// Lets the user pick a new logo, starting from the current one. Only when the dialog
        /// reports OK is the old logo file deleted and FacilityLogoUri pointed at the dialog's
        /// image name.
        /// </summary>
        private void OpenFacilityLogoDialog()
        {
            var dialog = new LogoPromptDialog(this, FacilityLogo, true);
            if (dialog.ShowDialog((t) => !t.Cancelled) == DialogResult.OK)
            {
                if (File.Exists(FacilityLogoUri))
                {
                    try
                    {
                        // A failed delete is only logged, and the new logo path is stored anyway.
                        File.Delete(FacilityLogoUri);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn($"Could not delete Thumbnail: {e}");
                    }
                }

                FacilityLogoUri = dialog.ImageName;
            }
        }

        #endregion

        #region Facility Logo Drop
        /// <summary>
        /// Accepts a logo dropped from the file system. Only file drops count, with no format
        /// conversion, and only the first dropped file is used, provided it exists on disk.
        /// </summary>
        private void FacilityLogo_OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop, false) || !(e.Data.GetData(System.Windows.DataFormats.FileDrop, false) is string[] files))
                return;

            if (files.Length == 0)
                return;

            var facilityLogoFilename = files[0];
            if (!File.Exists(facilityLogoFilename))
                return;

            // The dropped file is loaded as the dialog's preview image before anything is
            // replaced.
            var previewImage = new BitmapImage(new Uri(facilityLogoFilename));
            var dialog = new LogoPromptDialog(this, previewImage, true, 240, 480);
            if (dialog.ShowDialog((t) => !t.Cancelled) == DialogResult.OK)
            {
                // On OK, the same replace steps as in OpenFacilityLogoDialog follow: delete the
                // old file, log any failure, then store the new image name.
                if (File.Exists(FacilityLogoUri))
                {
                    try
                    {
                        File.Delete(FacilityLogoUri);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Could not delete Thumbnail: {ex}");
                    }
                }
                FacilityLogoUri = dialog.ImageName;
            }
        }

        #endregion

        #endregion
        #region BaseView.xamlEvents

        private void Tab_OnHold(object sender, RoutedEventArgs e)
        {
        }

        private void EditLauncher_OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
        }

        private void LauncherItem_DragStarted(object sender, LauncherDragEventArgs e)
        {
        }

        private void LauncherItem_DragFinished(object sender, LauncherDragEventArgs e)
        {
        }
        #endregion
        #region EditLauncher.xamlEvents

        private void HideArea_OnDragEnter(object sender, DragEventArgs e)
        {
        }

        private void Tile_OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
        }

        private void LauncherItemDrag_Start(object sender, MouseButtonEventArgs e)
        {
        }

        private void LauncherItemDrag_Stop(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

    }
}
