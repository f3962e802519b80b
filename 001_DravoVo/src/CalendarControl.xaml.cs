namespace DravoVo
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Web;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Input;
  using System.Windows.Threading;
  using DravoVo.Utils;

  public partial class CalendarControl
  {
    #region Private Fields
    private readonly List<Guid> skipAutoCancelPlannedMeetingIds = new List<Guid>();
    private bool hasSolritraServer;
    private CancellationTokenSource attachCTS;
    private DateTimeOffset lastListUpdate;
    private DispatcherTimer autoUpdateCalendarMeetingTimer;
    private DateTimeOffset lastActivityTime;
    private bool isClosed;
    #endregion

    #region Properties
    public static readonly DependencyProperty ItemsSourceProperty =
      DependencyProperty.Register
        (
        "ItemsSource",
        typeof(IList<LauncherItem>),
        typeof(CalendarControl),
        new PropertyMetadata(default(IList<LauncherItem>), OnItemsSourceChanged)
        );

    public IList<LauncherItem> ItemsSource
    {
      get
      {
        return (IList<LauncherItem>)this.GetValue(ItemsSourceProperty);
      }

      set
      {
        this.SetValue(ItemsSourceProperty, value);
      }
    }

    private static void OnItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      (sender as CalendarControl)?.OnItemsSourceChanged();
    }

    private void OnItemsSourceChanged()
    {
      this.ButtonsList.ItemsSource = this.ItemsSource;
    }

    public static readonly DependencyPropertyKey IsBusyPropertyKey =
      DependencyProperty.RegisterReadOnly
        (
        "IsBusy",
        typeof(bool),
        typeof(CalendarControl),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsBusyProperty =
        IsBusyPropertyKey.DependencyProperty;

    public bool IsBusy
    {
      get
      {
        return (bool)this.GetValue(IsBusyProperty);
      }

      private set
      {
        this.SetValue(IsBusyPropertyKey, value);
      }
    }
    #endregion

    #region Event Handling
#if OTHER_VERSION // a second start of the control: OnInitialized (CalendarControl.cs) loads and subscribes once (README)
    /// <summary>
    /// Loading the calendar first means the whiteboard handlers are attached only after the first
    /// list exists.
    /// </summary>
    private async void OnLoaded(object sender, EventArgs e)
    {
      if (DesignerProperties.IsInDesignMode(this)) return;

      await this.UpdateCalendarAsync();

      if (App.Current != null)
        App.Current.PropertyChanged += this.Application_PropertyChanged;

      ApplicationManager.Default.PropertyChanged += this.ApplicationManager_PropertyChanged;
    }
#endif

    /// <summary>
    /// Cancels pending attach work and detaches the global handlers so the singleton
    /// ApplicationManager does not keep this control alive.
    /// </summary>
    private void OnUnloaded(object sender, EventArgs e)
    {
      Messenger.Default.UnregisterAction(this);

      if (this.autoUpdateCalendarMeetingTimer != null)
      {
        this.autoUpdateCalendarMeetingTimer.Stop();
        this.autoUpdateCalendarMeetingTimer = null;
      }

      var cts = this.attachCTS;
      if (cts != null)
      {
        cts.TryCancel();
        this.attachCTS = null;
      }

      this.isClosed = true;

      if (App.Current != null)
        ((App)App.Current).PropertyChanged -= this.Application_PropertyChanged;

      ApplicationManager.Default.PropertyChanged -= this.ApplicationManager_PropertyChanged;
    }

    /// <summary>
    /// Die Größe des Kalenders wird an die Mindesthöhe des Clients angepasst (siehe <see cref="MainWindow.MinHeight"/>).
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      var newSize = e.NewSize;

      // Skips zero and NaN heights, which occur before layout.
      if (!(newSize.Height > 0))
      {
        return;
      }

      // Keeps the 400-unit column centred (OnInitialized's margin) at the control's new width.
      var margin = Math.Max(0, (newSize.Width / 2) - 200);
      var panel = this.CalendarList.FindRecursiveChildByName<Panel>("PART_Panel", 1000);
      if (panel != null)
        panel.Margin = new Thickness(margin, 40, margin, 40);

      // Under 500 the list keeps the smallest height, between 500 and 600 the middle one, and from
      // 600 up the largest.
      if (newSize.Height < 500)
      { // Wenn die Höhe das Minimum unterschreitet - dann den Wert auf den Randbereich setzen.
        this.ButtonsList.MaxHeight = 85;
      }
      else if (newSize.Height < 600)
      {
        this.ButtonsList.MaxHeight = 110;
      }
      else
      {
        this.ButtonsList.MaxHeight = 145;
      }
    }
    #endregion

    #region Event Overriding
    protected override void OnPreviewTouchMove(TouchEventArgs e)
    {
      this.lastActivityTime = DateTime.Now;

      base.OnPreviewTouchMove(e);
    }

    protected override void OnPreviewTouchDown(TouchEventArgs e)
    {
      this.lastActivityTime = DateTimeOffset.Now;

      base.OnPreviewTouchDown(e);
    }
    #endregion

#if OTHER_VERSION // another version of the load (UpdateData is built): MeetingExtensions, PersistenceManager, IJournalableMeeting, tenants and LayerWindow.LogMeetings exist nowhere (README)
    private async Task UpdateCalendarAsync()
    {
      await Task.Factory.StartNew
        (
        () =>
        {
          Meeting currentMeeting = MeetingExtensions.GetCurrentMeetingAndDisplayLabels().OrderByDescending(m => m.Arrived).FirstOrDefault();

          int plannedAudioVisualMeetingCalendarPreviewHorizon =
            DravoVo.Utils.ApplicationManager.Default.PlannedAudioVisualMeetingCalendarReloadHorizon;

          IEnumerable<PlannedMeeting> plannedMeetings = Enumerable.Empty<PlannedMeeting>();
          string logEntryMeetingsDays = string.Empty;
          string logEntryMeetingsHours = string.Empty;

          // Without a current meeting a single empty tenant is used, so the persistence manager
          // always gets at least one tenant.
          var tenants = currentMeeting?.GetTenants().ToArray() ?? new[] { string.Empty };

          using (var persistenceManager = new PersistenceManager(tenants))
          {
            IPersistenceService persistenceService = persistenceManager.Load
              (
                new Type[]
                  {
                    typeof(IServerConnectionPersistenceService<>).MakeGenericType
                        (
                        typeof(PersistentAudioVisualMeeting)
                        ),
                    typeof(IServerConnectionPersistenceService<>).MakeGenericType
                        (
                        typeof(PersistentPlannedAudioVisualMeeting)
                        ),
                  },
                false
              );

            // Remembered before wrapping, because the merge wrapper below is never null and would
            // hide a missing server.
            this.hasSolritraServer = persistenceService != null;

            persistenceService = new PlannedMeetingPersistenceServiceMerge(persistenceService);

            // Starts the configured number of hours before midnight today and ends at midnight
            // after the reload horizon; a horizon of 0 gives the rest of today only.
            var range =
              Tuple.Create
                (
                  DateTimeOffset.Today.AddHours(-1 * DravoVo.Utils.ApplicationManager.Default.PlannedAudioVisualMeetingCalendarHoursPast),
                  DateTimeOffset.Today.AddDays(DravoVo.Utils.ApplicationManager.Default.PlannedAudioVisualMeetingCalendarReloadHorizon + 1) // reload includes current day
                );

            logEntryMeetingsHours +=
              String.Format
                (
                  "Get planned meetings from {0:g} to {1:g} | " +
                    "SOLRITRA service: {2}",
                  range.Item1,
                  range.Item2,
                  persistenceService
                );

            plannedMeetings = persistenceService.GetItems(range);

            if (plannedMeetings.Count() > 0)
            {
              // The preview horizon counts down once per pass, so the loop runs at most that many
              // times; i grows by one per pass (see the range below) and widens the cut-off date
              // used in the check.
              for (var i = 0;
                   plannedMeetings.Count() > 0 &&
                     persistenceService != null &&
                     plannedAudioVisualMeetingCalendarPreviewHorizon > 0;
                   plannedAudioVisualMeetingCalendarPreviewHorizon--)
              {
                // calculate preview horizon: after adding previewed days - is there enough of future meetings?
                if (plannedMeetings.Where(pls => pls.Currently + TimeSpan.FromDays(1) <
                          DateTime.Today.AddDays(DravoVo.Utils.ApplicationManager.Default
                                                                     .PlannedAudioVisualMeetingCalendarReloadHorizon + i))
                                     .Count() >
                    DravoVo.Utils.ApplicationManager.Default.MinimumPlannedAudioVisualMeetingCalendarEntries)
                {
                  break;
                }

                // if no, add more preview days
                range =
                  Tuple.Create
                    (
                      DateTimeOffset.Today.AddDays(DravoVo.Utils.ApplicationManager.Default
                                                                  .PlannedAudioVisualMeetingCalendarReloadHorizon + 1 + i),
                      DateTimeOffset.Today.AddDays(DravoVo.Utils.ApplicationManager.Default
                                                                   .PlannedAudioVisualMeetingCalendarReloadHorizon + 2 + ++i)
                    ); // reload includes current day

                logEntryMeetingsDays +=
                  String.Format
                    (
                      "Get planned meetings from {0} to {1} | SOLRITRA service: {2}\r\n",
                      range.Item1,
                      range.Item2,
                      persistenceService
                    );

                // Union removes duplicates by the meetings' equality, so a meeting seen in two
                // windows is listed once; the query stays deferred and is re-run by every Count().
                plannedMeetings = plannedMeetings.Union(persistenceService.GetItems(range));
              }
            }
            else
            {
              // maybe previewed day is too early, maybe it is not an working day - so add three more previewed days.
              for (var i = 0; i < 3; i++)
              {
                range =
                  Tuple.Create
                    (
                      DateTimeOffset.Today.AddDays(DravoVo.Utils.ApplicationManager.Default
                                                                  .PlannedAudioVisualMeetingCalendarReloadHorizon + 1 + i),
                      DateTimeOffset.Today.AddDays(DravoVo.Utils.ApplicationManager.Default
                                                                   .PlannedAudioVisualMeetingCalendarReloadHorizon + 2 + i)
                    ); // reload includes current day

                logEntryMeetingsDays +=
                  String.Format
                    (
                      "get planned meetings from {0} to {1} | SOLRITRA service: {2}\r\n",
                      range.Item1,
                      range.Item2,
                      persistenceService
                    );

                plannedMeetings = plannedMeetings.Union(persistenceService.GetItems(range));
              }
            }

            plannedMeetings = plannedMeetings.ToArray();

            if (plannedMeetings.Count() > 0)
            {
              // there are meetings in the repetition reservation range.
              // merge with concrete persisted PlannedMeetings
              IEnumerable<IJournalableMeeting> plannedMeetingsHistory =
                persistenceManager.Load
                  (
                    new Type[]
                      {
                        PlannedMeeting.PlannedMeetingPersistenceHistoryServiceType,
                      },
                    false
                  ) as IEnumerable<IJournalableMeeting>;

              if (plannedMeetingsHistory == null)
              {
                plannedMeetingsHistory = Enumerable.Empty<IJournalableMeeting>();
              }

              // One entry per MeetingId: non-recurring entries sort before recurring ones (false
              // before true), then the latest Changed, or Created when Changed is null, wins.
              // ToArray fixes the result so later Count() calls do not query the services again.
              plannedMeetings =
                plannedMeetingsHistory
                  .Union(plannedMeetings)
                  .GroupBy(m => m.MeetingId)
                  .Select
                    (
                      g =>
                      g.OrderBy(m => m.IsRecurring)
                       .ThenByDescending(m => m.Changed ?? m.Created)
                       .FirstOrDefault()
                    )
                  .Cast<PlannedMeeting>()
                  .ToArray();
            }
          }

          LayerWindow.LogMeetings(logEntryMeetingsHours, false);

          int hoursCheck = 0;
          // Default handles any non-zero count; case 0 shows the empty-room message.
          switch (plannedMeetings.Count())
          {
            default:
              // Drops the last meeting one at a time until at most MaxCalendarMeetingsVisible
              // remain; the counter ends the loop after about 120 passes even if the limit is not
              // reached.
              while (plannedMeetings.Count() > DravoVo.Utils.ApplicationManager.Default.MaxCalendarMeetingsVisible)
              {
                plannedMeetings =
                  plannedMeetings.Take(plannedMeetings.Count() - 1);

                if (hoursCheck++ > 120)
                {
                  // maximum 120 iterations - prevent possible endless loops
                  break;
                }
              }

              this.Dispatcher.Invoke
                (
                  () =>
                  {
                    this.EmptyMeetingMessage.Visibility
                      = this.EmptyMeetingRoom.Visibility = Visibility.Collapsed;
                  }
                );

              break;

            case 0:
              this.Dispatcher.Invoke
                (
                  () =>
                  {
                    this.EmptyMeetingRoom.Visibility =
                      this.EmptyMeetingMessage.Visibility = Visibility.Visible;

                    // Without a server the no-server text is shown; otherwise the update text gets
                    // the remaining preview horizon as two digits, e.g. 5 becomes "05".
                    this.EmptyMeetingMessage.Text =
                      !this.hasSolritraServer
                        ? LanguageDictionary.Default.GetValue("CalendarEmptyNoServer")
                        : LanguageDictionary.Default.GetValue("CalendarEmptyHours") +
                          ' ' +
                          LanguageDictionary.Default.GetValue("CalendarEmptyHoursUpdate").Replace
                            (
                              "${number}",
                              plannedAudioVisualMeetingCalendarPreviewHorizon.ToString("D2")
                            );
                  }
                );

              break;
          }

          LayerWindow.LogMeetings
            (
              string.Format
                (
                  "{0} | {1} | {2} | MAX_INT: {3}",
                  MethodInfo.GetCurrentMethod().Name,
                  string.Join(", ", tenants),
                  logEntryMeetingsDays,
                  int.MaxValue
                ),
              false
            );

          // Runs at render priority on the UI thread, after the visibility changes above, so the
          // whiteboard button is refreshed against the new list.
          this.Dispatcher.BeginInvoke
            (
              DispatcherPriority.Render,
              new Action
                (
                  () =>
                  {
                    this.CalendarList.SetCurrentValue(ItemsControl.ItemsSourceProperty, plannedMeetings.ToArray());
                    // Recomputed from the bound list so it matches what is actually shown.
                    this.EmptyMeetingRoom.Visibility =
                      this.CalendarList.Items.Count <= 0 ? Visibility.Visible : Visibility.Collapsed;
                    this.RefreshWhiteboardButtonDataAndVisibility();
                  }
                )
            );
        }
        );
    }
#endif

    private void Application_PropertyChanged(object s, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(App.IsWhiteboardActive):
          // Only when the whiteboard closes: activity time is reset and the button state is
          // rebuilt for the calendar.
          if (!((App)App.Current).IsWhiteboardActive)
          {
            this.lastActivityTime = DateTimeOffset.Now;
            this.UpdateAttachmentIndicator(50);
            this.RefreshWhiteboardButtonDataAndVisibility();
          }
          break;
      }
    }

    private void ApplicationManager_PropertyChanged
      (object s, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(ApplicationManager.CurrentMeeting):
          this.RefreshWhiteboardButtonDataAndVisibility();
          break;
        case nameof(ApplicationManager.HideWhiteboardButtonWithCalendar):
          this.RefreshWhiteboardButtonVisibility();
          break;
      }
    }

    private void RefreshWhiteboardButtonDataAndVisibility()
    {
      object dataToSet = DependencyProperty.UnsetValue;
      // A running meeting with data takes precedence: the button then shows the in-use caption
      // with the meeting id.
      if (LayerWindow.CurrentMeetingHasData().Item1)
      {
        string currentMeetingId = ApplicationManager.Default.CurrentMeeting?.SharedConnection?.MeetingId;
        dataToSet = new LauncherItem
                      {
                        Background = "#FFFFFF",
                        Foreground = "#000000",
                        IconKey = "whiteboard",
                        Name = string.Format(LanguageDictionary.Default.GetValue("WhiteboardInUse"), currentMeetingId),
                        Command = LauncherCommands.DrawingWhiteboard
                      };
      }
#if OTHER_VERSION // another version's whiteboard button on the current booking: IsFreeAreaMeeting, HandleAction and SetWhiteboardLicenseType exist nowhere (README)
      else if (this.hasSolritraServer &&
               ApplicationManager.Default.MeetingType == default(MeetingType))
      {
        int currentPlannedMeetingIndex
          = this.FindCurrentPlannedMeetingFromList();

        if (currentPlannedMeetingIndex >= 0)
        {
          // can act on current PlannedMeeting
          var container
            = GetContainerFromIndex(currentPlannedMeetingIndex);
          // The container is null when the item is not generated yet, and the button data then
          // stays unset.
          if (container != null)
          {
            var plannedMeeting = container.DataContext as PlannedMeeting;
            bool isFreeTime = plannedMeeting.IsFreeAreaMeeting;
            dataToSet
              = new LauncherItem
                  {
                    Background = "#FFFFFF",
                    Foreground = "#000000",
                    IconKey = "whiteboard",
                    Caption
                    = LanguageDictionary.Default.GetValue("LauncherItemWhiteboard"),
                    CommandBeforeAction = () => this.HandleAction
                        (isFreeTime,
                         () => this.SetWhiteboardLicenseType(container))
                  };
          }
        }
      }
#endif

      SetWhiteboardButtonData(dataToSet);
      this.RefreshWhiteboardButtonVisibility();
    }

    private void RefreshWhiteboardButtonVisibility()
    {
      var whiteboardButton
        = GetWhiteboardButton();
      if (whiteboardButton == null)
      {
        // nothing to do
        return;
      }

      // When hiding is switched off the button is always visible, whatever the meeting state.
      if (!ApplicationManager.Default.HideWhiteboardButtonWithCalendar)
      {
        // keep it simple: the user controled settings said: not to hide it
        whiteboardButton.Visibility = Visibility.Visible;
        return;
      }

      var dataToSet = false;
      if (!this.hasSolritraServer)
      {
        dataToSet = true;
      }
      else
      {
        var mainContentElement = whiteboardButton.FindRecursiveChildByName<FrameworkElement>("MainCnt", 1000);
        var buttonDataContext
          = mainContentElement != null ? mainContentElement.DataContext : null;
        var buttonData
          = buttonDataContext as LauncherItem;
        // A button that acts on a planned meeting is hidden, since the calendar entry offers the
        // same action.
        if (buttonData?.CommandBeforeAction != null)
        {
          dataToSet = false;
        }
        else if (ApplicationManager.Default.CurrentMeeting?.Type == MeetingType.Server)
        {
          // for any type of client
          dataToSet = false;
        }
        else
        {
          string currentMeetingId = ApplicationManager.Default.CurrentMeeting?.SharedConnection?.MeetingId;
          if (!string.IsNullOrEmpty(currentMeetingId))
          {
            // The in-use button stays visible only when the running meeting is not in the
            // calendar, compared by the id in "D" format; without a list it stays visible.
            dataToSet = this.CalendarList.ItemsSource is IList<PlannedMeeting> calendarList ?
              !calendarList.Any(mt => mt.Id.ToString("D") == currentMeetingId) : true;
          }
          else
          {
            dataToSet = false;
          }
        }
      }

      whiteboardButton.Visibility
        = dataToSet ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the index of the first running meeting, else the first upcoming, else the first
    /// entry; -1 when the list is empty or not an IList of PlannedMeeting.
    /// </summary>
    private int FindCurrentPlannedMeetingFromList()
    {
      if (!(this.CalendarList.ItemsSource is IList<PlannedMeeting> calendarList)) return -1;
      if (calendarList.Count() <= 0) return -1;

      var currentMeeting
        = calendarList.FirstOrDefault(mt => mt.IsRunning);
      if (currentMeeting == null)
      {
        currentMeeting
          = calendarList.FirstOrDefault(mt => mt.IsUpcoming);
      }

      if (currentMeeting == null)
      {
        // backup strategy: try to use first from list
        currentMeeting
          = calendarList.FirstOrDefault
          ();
      }

      if (currentMeeting == null)
      {
        return -1;
      }

      return calendarList.IndexOf(currentMeeting);
    }

#if OTHER_VERSION // another version's tile gestures, password popup and connect buttons: CanLicenseIsActivateLogicPlausible, MeetingLicenseType, CurrentView, DublicateWhiteboardExtensions, SecurityPasswordAsync, LicenseConnectPasswordPopup, PerformClick, TokenPassword, HandleAction and SetWhiteboardLicenseType exist nowhere; the list joins through JoinPlannedMeetingClick and ConnectToFreeAreaClick (README)
    private void ControlManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
      if (!e.CanLicenseIsActivateLogicPlausible()) return;
      e.Complete();
    }

    private async void ControlManipulationComplete(object sender, ManipulationCompletedEventArgs e)
    {
      if (!e.CanLicenseIsActivateLogicPlausible()) return;
      if (!(sender is FrameworkElement control)) return;
      if (!(control.DataContext is LauncherItem item)) return;

      // Without a current meeting the full license type is used.
      item.Data = ApplicationManager.Default.CurrentMeeting?.License.LicenseType ??
                  MeetingLicenseType.full;

      await Task.Factory.StartNew
        (
        () =>
        {
          if (App.Current.CurrentView != null)
          {
            // Wraps the existing close command so the previous handler is kept in the chain.
            App.Current.CurrentView.CommandBeforeClosing =
              DublicateWhiteboardExtensions.WhiteboardLaunchPauseEventHandler
                (item, App.Current.CurrentView.CommandBeforeClosing);
          }
        }
        );
    }

    /// <summary>
    /// Asynchronously determines if a password request element should be displayed and handles user input for connection.
    /// </summary>
    /// <param name="sender">The sender object that triggered the event.</param>
    /// <param name="e">The event arguments containing information about the routed event.</param>
    private async void ShowPasswordRequestIfNecessary_Click(object sender, RoutedEventArgs e)
    {
      if (!(sender is Image image)) return;

      await this.ShowPasswordOrConnectAsync(image);
    }

    /// <summary>
    /// Asynchronously determines if a password request element should be displayed and handles user input for connection.
    /// </summary>
    /// <param name="element">The element related to the meeting for which password or connection request is being handled.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task ShowPasswordOrConnectAsync(FrameworkElement element)
    {
      if (!(element.FindRecursiveParentByType<ListBoxItem>(squareResult: 1000) is ListBoxItem item)) return;

      var plannedMeeting = item.DataContext as PlannedMeeting;
      if (plannedMeeting == null) return;

      var password
        = await plannedMeeting.SecurityPasswordAsync();

      // Meetings without a password connect directly; otherwise the popup inside the list item
      // asks for it.
      if (string.IsNullOrEmpty(password))
      {
        this.ButtonConnect_Click(item, new RoutedEventArgs());
        return;
      }

      var licenseConnectPasswordPopup
        = item.FindRecursiveChildByName<LicenseConnectPasswordPopup>
        ("licenseConnectPasswordPopup");

      if (licenseConnectPasswordPopup == null) return;
      await licenseConnectPasswordPopup.ShowPasswordRequestForPlannedMeetingAsync(plannedMeeting);
    }

    /// <summary>
    /// Asynchronously handles the click event of a button for connecting to a calendar meeting, attempting to connect with or without a password.
    /// </summary>
    /// <param name="sender">The sender object that triggered the event.</param>
    /// <param name="e">The event arguments containing information about the routed event.</param>
    private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        await Task.Factory.StartNew
        (
        async () =>
        {
          var item = sender as ListBoxItem;
          if (item == null) return;
          var plannedMeeting = item.DataContext as PlannedMeeting;

          if (plannedMeeting == null) return;
          // The container is looked up again from the list, so only items still shown in the
          // calendar are connected.
          item = this.CalendarList.ItemContainerGenerator.ContainerFromItem(plannedMeeting) as ListBoxItem;
          if (item == null) return;

          var button = item.Style.Resources["buttonConnect"] as Button;
          if (button == null) return;
          // A null password is replaced by the empty token password before the click is simulated.
          var password = await plannedMeeting.SecurityPasswordAsync() ?? TokenPassword.Empty.Codefacet;

          button.PerformClick(cd =>
                                  {
                                    cd.mouseClick = false;
                                    cd.CommandConnect = false;
                                    cd.CodePassword = password;
                                  }
          );
        },
        CancellationToken.None,
        TaskCreationOptions.None,
        TaskScheduler.FromCurrentSynchronizationContext()
        ).Unwrap();
      }
      catch (Exception ex)
      {
        ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
      }
    }

    /// <summary>
    /// Asynchronously handles the click event of a button to connect to a free area meeting room.
    /// </summary>
    /// <param name="sender">The sender object that triggered the event.</param>
    /// <param name="e">The event arguments containing information about the routed event.</param>
    private void ConnectToFreeArea_Click(object sender, RoutedEventArgs e)
    {
      this.HandleAction(() => this.SetWhiteboardLicenseType());
    }
#endif
  }
}
