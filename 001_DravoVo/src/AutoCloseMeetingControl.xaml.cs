/*
 * Shows a 15-second countdown prompt and reports a yes, no or undecided answer as a nullable bool.
 * A timer updates the localized countdown text each second and, at zero, picks a result from the
 * application's force-end setting. A button click instead picks the result from the button's name.
 * Both paths end in RemoveMe, which hands Result to the hosting window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for AutoCloseMeetingControl.xaml
    /// </summary>
    public partial class AutoCloseMeetingControl : UserControl
    {
        private DispatcherTimer countDownTimer = null;

        public bool? Result { get; private set; } = null;

        public AutoCloseMeetingControl()
        {
            InitializeComponent();
            // The tick handler captures this local, so every tick decrements the same count.
            int TimeoutTimerSeconds = 15;
            TimeoutSeconds.Text = string.Format(LanguageDictionary.Default.GetValue("RecapDeleteCountdown"), TimeoutTimerSeconds.ToString());
            countDownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            countDownTimer.Tick += (sx, ex) =>
            {
                TimeoutTimerSeconds--;
                TimeoutSeconds.Text = string.Format(LanguageDictionary.Default.GetValue("RecapDeleteCountdown"), TimeoutTimerSeconds.ToString());
                // Counting from 15, the fifteenth tick shows 0 and falls through to finish.
                if (TimeoutTimerSeconds > 0)
                    return;

                // On timeout, the result is false when the session must be forced to end, and
                // otherwise null, the same value Cancel gives.
                if (ApplicationManager.Default.ForceEndSessionAfterCountdown)
                    Result = false;
                else
                    Result = null;
                if (countDownTimer != null)
                    countDownTimer.Stop();
                countDownTimer = null;
                RemoveMe();
            };
            countDownTimer.Start();


            // Stops the countdown if the control is unloaded before it finishes, so no tick runs
            // afterward.
            Unloaded += (sx, ex) =>
            {
                if (countDownTimer != null)
                    countDownTimer.Stop();
                countDownTimer = null;
            };
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as ButtonEx;

            btn.IsHitTestVisible = false; // Prevent from clicking it again before window closes
            await Task.Delay(500);

            // Return true when Yes is pressed, false when No is pressed. An exception is thrown if btn is null.
            switch (btn.Name)
            {
                // A button with any other name leaves Result unchanged.
                case "Yes":
                    Result = true;
                    break;
                case "No":
                    Result = false;
                    break;
                case "Cancel":
                    Result = null;
                    break;
            }

            RemoveMe();
            btn.IsHitTestVisible = true;
        }

        private void RemoveMe()
        {
            var window = (AutoCloseMeetingWindow)Window.GetWindow(this);

            // Without a host window, the control unloads itself instead of closing a window.
            if (window != null)
            {
                window.Result = Result;
                window.TryClose();
            }
            else
            {
                this.Unload();
            }
        }
    }
}
