using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Interactivity;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Web;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using ZXing;
using System.Windows.Media.Effects;
using DravoVo.Utils;

namespace DravoVo {
    /// <summary>
    /// CalendarControl
    /// </summary>
    public partial class CalendarControl : System.Windows.Controls.UserControl {

        public CalendarControl() {
            InitializeComponent();
        }

        /// <summary>
        /// async void: an exception thrown after an await is not returned to the caller.
        /// </summary>
        protected override async void OnInitialized(EventArgs e) {
            base.OnInitialized(e);
            // Misc startup stuff
            isClosed = false;
            this.UpdateLayout();
            RefreshWhiteboardButtonDataAndVisibility();

            ((App)App.Current).PropertyChanged += Application_PropertyChanged;
            ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;

            // Centres a 400-unit-wide column: with ActualWidth 1000 the margin is (1000 / 2) - 200
            // = 300 on each side. It relies on the UpdateLayout call above having given
            // ActualWidth a value.
            var margin = ((this.ActualWidth / 2) - 200);
            // The list's template (PART_Panel) is otherwise built only at its first layout, after
            // this runs.
            this.CalendarList.ApplyTemplate();
            this.CalendarList.FindRecursiveChildByName<Panel>("PART_Panel", 1000).Margin = new Thickness(margin, 40, margin, 40);

            IsBusy = true;

            // The timer is created and given its Tick handler here; StartAutoUpdateMeetingTimer
            // starts it after the first load.
            autoUpdateCalendarMeetingTimer = new DispatcherTimer(DispatcherPriority.ContextIdle)
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            autoUpdateCalendarMeetingTimer.Tick += AutoUpdateCalendarMeetingTimer_Tick;
            Func<Task> startCalendarUpdateAsync = () => UpdateData();

            // Gives the control a short pause before the first load. If it was closed during the
            // pause, the load is skipped.
            await Task.Delay(200);

            if (isClosed)
            {
                return;
            }

            // The first load: its errors are logged (their text stays on the list), then the timer
            // starts.
            StartAutoUpdateMeetingTimer();

            // The control may have closed during the pause. Returning here keeps the
            // messenger actions, the manipulation handler and the reload button from being set up
            // on a closed control.
            if (isClosed)
            {
                return;
            }

            Messenger.Default.RegisterAction(this, "AppCalendarServiceUpdated", new Action(() => startCalendarUpdateAsync()));
            Messenger.Default.RegisterAction(this, "AppMeetingDisposed", new Action(() => startCalendarUpdateAsync()));

            var parentManipulatorElement = this.FindRecursiveParent<FrameworkElement>((el) => el.IsManipulationEnabled, 1000);
            if (parentManipulatorElement != null)
            {
                var startingManipulation = new EventHandler<System.Windows.Input.ManipulationStartingEventArgs>((sx, ex) =>
                {
                });
                parentManipulatorElement.InsertRouteEventHandler("ManipulationStarting", startingManipulation);
                this.Unloaded += (sx, ex) => parentManipulatorElement.ManipulationStarting -= startingManipulation;
            }

            // IsBusy stays true until the first load and the wiring are done, or stays set if the
            // control closes part way.
            IsBusy = false;

            CalendarReloadButton.Click += RefreshButton_Click;
        }
    }
}
