/*
 * A WPF user control that shows the launcher settings. It binds the calendar-service and
 * Exchange-version pickers to ApplicationManager.Default, and it handles the buttons that test the
 * calendar connection, add, edit, delete and run launcher items, open Windows Settings and restart
 * the machine. The Loaded and Unloaded events set isClosed, and each async button handler checks
 * that flag after its awaits so it stops touching the UI once the control has left the visual
 * tree. The item handlers turn off hit testing on the clicked element during a 500 ms delay and
 * turn it back on in finally, which blocks repeated clicks.
 */
using Microsoft.Exchange.WebServices.Data;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using DravoVo.License;
using System.Runtime.InteropServices;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LauncherControl.xaml
    /// </summary>
    public partial class LauncherControl : UserControl
    {
        /// <summary>
        /// True while the control is unloaded. Async handlers read it after each await to decide
        /// whether to stop before showing dialogs or windows.
        /// </summary>
        private bool isClosed = false;

        public LauncherControl()
        {
            InitializeComponent();

            // Underscores in enum names are shown as spaces, so a member A_B is displayed as "A
            // B". The SelectionChanged handler below turns the spaces back into underscores to
            // parse the name.
            var calendarServices = Enum.GetValues(typeof(CalendarServiceType)).Cast<CalendarServiceType>().Select(x => x.ToString().Replace("_", " ")).ToList();

            // Only the first service whose display name contains "SOLRITRA" is removed; Remove(null) on
            // a list with no match just returns false.
            if (LicenseTerms.Default.VersionType == VersionType.ROOM)
                calendarServices.Remove(calendarServices.Where(x => x.Contains("SOLRITRA")).FirstOrDefault());

            CalendarServiceCombo.ItemsSource = calendarServices;
            // The text is matched against the list entries. If the stored service was the one
            // removed above, it matches no entry and nothing is selected.
            CalendarServiceCombo.SelectedItem = ApplicationManager.Default.CalendarServiceType.ToString().Replace("_", " ");
            // This is subscribed after the initial SelectedItem is set, so filling the combo does
            // not write the setting back.
            CalendarServiceCombo.SelectionChanged += (s, e) => ApplicationManager.Default.CalendarServiceType = (CalendarServiceType)Enum.Parse(typeof(CalendarServiceType), CalendarServiceCombo.SelectedItem.ToString().Replace(" ", "_"));

            var exchangeVersions = Enum.GetValues(typeof(ExchangeVersion)).Cast<ExchangeVersion>().Select(v => v.ToString().Replace("_", " ")).ToList();

            // Keys are indexes into the full enum value array, and values are display text.
            // Skipping entries that contain 2007 or 2010 leaves gaps (for example 0, 1, 3) instead
            // of renumbering, so every key still maps straight back through versions.GetValue.
            var dicVersionFilter = new Dictionary<int, string>();
            for (int i = 0; i < exchangeVersions.Count(); i++)
            {
                if (exchangeVersions[i].Contains("2007"))
                    continue;
                else if (exchangeVersions[i].Contains("2010"))
                    continue;
                dicVersionFilter.Add(i, exchangeVersions[i]);
            }

            ExchangeCombo.ItemsSource = dicVersionFilter;
            // Enum.GetValues returns values in the same order as the list built above, so the
            // dictionary keys line up with this array.
            var versions = Enum.GetValues(typeof(ExchangeVersion));
            // SelectedValue is the integer key. If the stored version is not found (-1) or was
            // filtered out, no entry has that key.
            ExchangeCombo.SelectedValue = Array.IndexOf(versions, ApplicationManager.Default.ExchangeVersion);
            ExchangeCombo.SelectionChanged += (s, e) => ApplicationManager.Default.ExchangeVersion = (ExchangeVersion)versions.GetValue((int)ExchangeCombo.SelectedValue);

            Loaded += new RoutedEventHandler(Control_Loaded);
            Unloaded += new RoutedEventHandler(Control_UnLoaded);
        }

        private void Control_Loaded(object sender, EventArgs e)
        {
            isClosed = false;
        }

        private void Control_UnLoaded(object sender, EventArgs e)
        {
            isClosed = true;
        }

        private async void ButtonTestConnection_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement fm = sender as FrameworkElement;

            // Finds the TextBlock inside the clicked element so its label can be swapped while the
            // test runs.
            TextBlock text = fm?.FindRecursiveChild<TextBlock>(null, 1000);

            try
            {
                fm.IsHitTestVisible = false;
                await Task.Delay(500);
                IList<PlannedMeeting> meetings;

                if (isClosed)
                {
                    return;
                }

                // Fixes the minimum width to the current width so the shorter or longer
                // "connecting" text does not resize the button. The finally block resets it to 0.
                text.MinWidth = text.ActualWidth;
                text.Text = LanguageDictionary.Default.GetValue("GlobalConnecting");

                var calendarService = ServiceLocator.Default.Resolve<ICalendarService>();
                // The success dialog is shown only when this await finishes without throwing. Any
                // exception leads to the alert below instead.
                meetings = await calendarService?.GetMeetingListAsync();

                if (isClosed)
                {
                    return;
                }

                PromptDialog.ShowSuccess(null, LanguageDictionary.Default.GetValue("DialogConnectionSuccessful"));
            }
            catch (Exception)
            {
                // The alert is skipped if the control was unloaded while the request was running.
                if (isClosed)
                {
                    return;
                }

                PromptDialog.ShowAlert(null, LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful"));
            }
            finally
            {
                // Finally also runs after the early returns, so the label and hit testing are
                // restored on every path.
                text.Text = LanguageDictionary.Default.GetValue("LauncherTestConnection");
                text.MinWidth = 0;

                fm.IsHitTestVisible = true;
            }
        }

        private async void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                FrameworkElement fm = sender as FrameworkElement;

                fm.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosed)
                    return;

                // Passing null opens the window for a new item. The edit handler passes the
                // existing item instead.
                LauncherItemWindow itemWindow = new LauncherItemWindow(null);

                // Set modal next form
                itemWindow.Owner = Window.GetWindow(this);
                itemWindow.DisableOwer();

                // Show does not block, so this handler returns and finally re-enables the button
                // while the window is still open. The result is handled in the Closed handler.
                itemWindow.Show();

                itemWindow.Closed += (sx, ex) =>
                {
                    if (!itemWindow.Result)
                        return;

                    var data = itemWindow.DataContext as LauncherItem;

                    if (data is null)
                        return;
                    else
                        data.Position = LauncherManager.Default.GetLastPositionFromContainer() + 1;

                    LauncherManager.Default.Items.Add(data);

                    LauncherItemsControl.ScrollIntoView(data);
                };
            }
            catch (Exception)
            {
            }
            finally
            {
                FrameworkElement fm = sender as FrameworkElement;
                fm.IsHitTestVisible = true;
            }
        }

        private async void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FrameworkElement fm = sender as FrameworkElement;

                fm.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosed)
                    return;

                // The button's DataContext is the launcher item of its row.
                var data = fm.DataContext as LauncherItem;

                if (data is null)
                    return;

                LauncherItemWindow itemWindow = new LauncherItemWindow(data);

                // Set modal next form
                itemWindow.Owner = Window.GetWindow(this);
                itemWindow.DisableOwer();

                itemWindow.Show();

                itemWindow.Closed += (sx, ex) =>
                {
                    if (!itemWindow.Result)
                        return;

                    var newData = itemWindow.DataContext as LauncherItem;

                    if (newData is null)
                        return;

                    // Copies the edited values into the existing object, skipping the property
                    // named Key. The same instance therefore stays in
                    // LauncherManager.Default.Items with its identity kept, and ScrollIntoView can
                    // still find it.
                    data.CopyPropertiesFrom(newData, p => p.Name != "Key");

                    LauncherItemsControl.ScrollIntoView(data);
                };
            }
            catch (Exception)
            {
            }
            finally
            {
                FrameworkElement fm = sender as FrameworkElement;
                fm.IsHitTestVisible = true;
            }
        }

        private async void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FrameworkElement fm = sender as FrameworkElement;
                // The item is read before the await, and the dialog is shown only after the delay.
                var data = fm.DataContext as LauncherItem;

                fm.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosed)
                    return;

                var result = PromptDialog.Prompt(Window.GetWindow(this), LanguageDictionary.Default.GetValue("LauncherItemDelete"));

                // The "is true" pattern matches only a true boolean, so a false or null result
                // leaves the item in place.
                if (result is true)
                {
                    if (data is null)
                        return;

                    LauncherManager.Default.Items.Remove(data);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                FrameworkElement fm = sender as FrameworkElement;
                fm.IsHitTestVisible = true;
            }
        }

        private async void ButtonPlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FrameworkElement fm = sender as FrameworkElement;
                fm.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosed)
                    return;

                // The pattern match both checks the type and binds the item. A row without a
                // LauncherItem context does nothing.
                if (!((sender as FrameworkElement).DataContext is LauncherItem data))
                    return;

                data.Run();
            }
            catch (Exception)
            {
            }
            finally
            {
                FrameworkElement fm = sender as FrameworkElement;
                fm.IsHitTestVisible = true;
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends the ms-settings: URI, which opens the Windows Settings app, through the same
            // "LauncherOpenProgram" message used to open programs.
            Messenger.Default.NotifyAsync("LauncherOpenProgram", "ms-settings:").Forget(true);
        }

        private void PremisesCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ApplicationManager.Default.ExchangeConnectionMode = ExchangeConnectionMode.OnPremises;
        }

        private void OnlineCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ApplicationManager.Default.ExchangeConnectionMode = ExchangeConnectionMode.OnLine;
        }

        private void TextBox_OnlyDigitAllowed(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true rejects the typed text when it contains any non-digit
            // character. For example, "5" is accepted, while "a" or "5a" is rejected.
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before the restart command starts.
            ApplicationManager.Default.WindowsRestartRequired = false;

            using (Process proc = new Process())
            {
                // The Windows shutdown command: /r restarts, /t 2 waits two seconds, and /c
                // attaches the quoted comment. No shell or window is used.
                proc.StartInfo = new ProcessStartInfo
                {
                    FileName = "ShutDown.exe",
                    Arguments = "/r /t 2 /c \"Restart execution for Kiosk mode\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // Disposing the Process object at the end of the using block only frees its
                // handle. The started shutdown command keeps running.
                proc.Start();
            }
        }
    }
}
