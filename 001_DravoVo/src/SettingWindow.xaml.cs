/*
 * Settings window that asks for a password before it shows, pops up a brief "saved" notice, and
 * closes itself when minimized. The constructor sets the title, hooks F11 handling and makes the
 * window draggable. OnLoaded registers a messenger callback for "AppSettingsSaved" that adds an
 * animated notice to mainGrid, then hides the window behind PasswordWindow if a password is set.
 * The button handlers share one pattern: block input, wait 250 ms, then act only if isClosing is
 * still false.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DravoVo
{
    public partial class SettingWindow : BaseWindow
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SettingWindow() : base(false)
        {
            InitializeComponent();

            // The title joins the owner's app name and the localized "Settings" text with " - ",
            // for example "MyApp - Settings".
            Title = string.Format("{0} - {1}", ((OwnerCustomizations)((App)App.Current).OwnerCustomizations).AppName, (LanguageDictionary.Default.GetValue("Settings")));
            this.PreviewKeyDown += new KeyEventHandler(Control_PreviewKeyDown);
            this.MakeDragging();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnLoaded()
        {
            base.OnLoaded();
            
            Messenger.Default.RegisterAction("AppSettingsSaved", new Action<object>((obj) =>
            {
                // Dispatcher.Invoke runs the notice-building code on the UI thread, so the message
                // can be sent from any thread.
                this.Dispatcher.Invoke(() =>
                {
                    // A notice that is still showing from an earlier save is unloaded first, so
                    // repeated saves leave only one notice in the grid.
                    var info = this.mainGrid.FindRecursiveChildByName<ContentControl>("saveMessage", 1000);
                    if (info != null)
                    {
                        info.Unload();
                    }

                    // The notice starts fully transparent and ignores hit testing, so it never
                    // blocks clicks on the controls beneath it.
                    info = new ContentControl()
                    {
                        Name = "saveMessage",
                        ContentTemplate = this.TryFindResource("SaveMessage") as DataTemplate,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(30),
                        IsHitTestVisible = false,
                        Content = LanguageDictionary.Default.GetValue("SettingSaved"),
                        Opacity = 0
                    };

                    info.NormalizeTransformGroup();

                    info.Loaded += async (sx, ex) =>
                    {
                        // The notice shows for about 5 seconds. It starts 10 units above its place
                        // and slides down while fading in over 0.5 s. It holds for 4 s, then fades
                        // out over 0.5 s and unloads itself.
                        info.OffsetTo(0, -10);

                        info
                          .AutoAlphaCollapsedTo(1, 0.5, AnimationTransitions.SineEaseOut);

                        info
                          .OffsetTo(0, 0, 0.5, AnimationTransitions.SineEaseOut);

                        await Task.Delay(4000);

                        info
                          .AutoAlphaCollapsedTo(0, 0.5, AnimationTransitions.SineEaseOut)
                          .OnComplete(new EaseObjectHandler((s2, e2) =>
                          {
                              info.Unload();
                          }));
                    };

                    // Adding the notice to the grid raises its Loaded event, which starts the
                    // animation.
                    this.mainGrid.Children.Add(info);
                }, DispatcherPriority.Normal);
            }));

            string password = ApplicationManager.Default.Password;

            if (!string.IsNullOrEmpty(password))
            {
                // The settings stay hidden until the password prompt closes; its Closing handler
                // decides whether they appear.
                this.Hide();
                var passwordWindow = new PasswordWindow()
                {
                    Owner = this
                };
                passwordWindow.Show();
                passwordWindow.Closing += (sx, ex) =>
                {
                    // If the prompt is cancelled, the window closes. If the entered password
                    // matches, it is shown. Any other input shows an alert and then closes the
                    // window.
                    if (!passwordWindow.Result)
                    {
                        this.TryClose();
                    }
                    else if (passwordWindow.MyPassword.Password == password)
                    {
                        this.TryShow();
                    }
                    else
                    {
                        PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("SettingErrorPassword"), null);

                        this.TryClose();
                    }
                };
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GotoPage(int index)
        {
            // The index picks the tab to show, counting from 0.
            this.TabControl.SelectedIndex = index;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnWindowStateChanged(EventArgs e)
        {
            // Minimizing closes the window, so it never stays minimized.
            if (this.WindowState == WindowState.Minimized)
            {
                this.TryClose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // A click anywhere in the window moves keyboard focus to mainGrid.
            this.mainGrid.TryFocus();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Control_PreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                // On F11, the whiteboard flag is cleared. Then a process is started, maximized,
                // from a path built as the CommonApplicationData folder plus "\" plus the app
                // name. Any exception from this is swallowed.
                try
                {
                    ((App)App.Current).IsWhiteboardActive = false;

                    ProcessStartInfo processStartInfo = new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                        "\\" + ((App)App.Current).OwnerCustomizations.AppName);

                    processStartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                    Process.Start(processStartInfo);
                }
                catch
                {
                    // ignore
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // The whole window stops taking input during the delay, so repeated clicks cannot
            // queue more closes. It is never turned back on, because the window is expected to
            // close.
            this.IsHitTestVisible = false;

            await Task.Delay(250);

            // The isClosing check skips TryClose when a close is already in progress.
            if (!this.isClosing)
            {
                this.TryClose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonInfo_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;

            // The clicked button is disabled during the delay so a double click opens only one
            // About window. It is enabled again only after the window is shown; on the early
            // return it stays disabled.
            element.IsHitTestVisible = false;

            await Task.Delay(250);

            if (this.isClosing)
            {
                return;
            }

            var aboutWindow = new AboutWindow()
            {
                Owner = this
            };
            aboutWindow.DisableOwer();
            aboutWindow.Show();

            element.IsHitTestVisible = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void ButtonLicense_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;

            element.IsHitTestVisible = false;

            await Task.Delay(250);

            // Same guard as the info button: the license window opens, and the button is enabled
            // again, only if the settings window is not closing.
            if (!this.isClosing)
            {
                var licenseWindow = new LicenseWindow();
                licenseWindow.Owner = this;
                licenseWindow.DisableOwer();
                licenseWindow.Show();

                element.IsHitTestVisible = true;
            }
        }
    }
}
