using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Threading.Tasks;

using DravoVo.Utils;

namespace DravoVo
{
    public partial class LauncherItemWindow : BaseWindow
    {
        private readonly LauncherItem data;
        private readonly bool isNew = false;
        private bool _Result = false;

        public bool Result { get { return _Result; } private set { _Result = value; } }

        public LauncherItemWindow(LauncherItem item)
        {
            if (item != null)
            {
                // Works on a copy so cancelling leaves the caller's item untouched; Key is
                // excluded from the copy, so the caller decides how the edited data maps back to
                // an existing entry.
                data = new LauncherItem();
                data.CopyPropertiesFrom(item, p => p.Name != "Key");
            }
            else
            {
                data = new LauncherItem() { Background = "#00a9ff", Foreground = "#FFFFFF" };
                data.IconKey = "editor";
                data.Name = LanguageDictionary.Default.GetValue("LauncherItemNew");
                data.Position = -1;
                data.Command = "LauncherOpenProgram";
                data.CommandValue = "notepad.exe";
                isNew = true;
            }

            DataContext = data;

            InitializeComponent();

            Title = string.Format("{0} - {1}", ((App)App.Current).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("LauncherItemTitle"));

            this.MakeDragging(null);
        }

        protected async override void OnLoaded()
        {
            base.OnLoaded();

            CenterToMainScreen();

            TitleText.Text = isNew ? LanguageDictionary.Default.GetValue("LauncherItemTitle2") : LanguageDictionary.Default.GetValue("LauncherItemTitle3");

            var commands = await Task.Run(() =>
            {
                var returnValue = new Dictionary<string, string>();
                var file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_commands.xml");
                if (File.Exists(file_name))
                {
                    try
                    {
                        XDocument.Load(file_name).Root.Elements("Command").ForEach(item =>
                        {
                            var name = item.Element("Command").Value;
                            var description = item.Element("Description").Value;
                            // AddOrUpdate lets a later duplicate command name replace the earlier
                            // description instead of throwing.
                            returnValue.AddOrUpdate(name, description);
                        });
                    }
                    catch (Exception ex)
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                    }
                }

                return returnValue;
            });

            // The window may have been closed while the file was read on a worker thread; stop
            // before touching its controls.
            if (isClosing) return;

            InternalCommand.ItemsSource = commands;

            // An unknown or empty command falls back to the first entry; if the XML file is
            // missing or fails to parse the list is empty and index 0 selects nothing.
            if (string.IsNullOrWhiteSpace(data.Command) || !commands.ContainsKey(data.Command))
            {
                InternalCommand.SelectedIndex = 0;
            }

            await Task.Run(() =>
            {
                MetroManager.Default.Initialize();
            });

            if (isClosing) return;

            MetroApps.ItemsSource = MetroManager.Default.Applications;

            SelectMetroPackage();

            // Subscribed only after the lists are filled and the stored selection restored, so
            // loading does not wipe the saved CommandValue and CommandParameter; afterwards any
            // user change of command clears both.
            InternalCommand.SelectionChanged += (sx, ex) =>
            {
                data.CommandValue = "";
                data.CommandParameter = "";
            };

            // Save stays disabled from the XAML until both lists are loaded, so a result can't be
            // accepted before the command value has been resolved.
            ButtonSave.IsEnabled = true;
        }

        /// <summary>
        /// Returns false and changes nothing unless the command is the store-app one; otherwise
        /// CommandValue always gets overwritten with the resolved id or the fallback.
        /// </summary>
        private bool SelectMetroPackage()
        {
            if (data.Command != "LauncherOpenMetroProgram") return false;

            var fullNamePackage = data.CommandValue;
            var isFullName = !string.IsNullOrWhiteSpace(fullNamePackage) && MetroManager.Default.Applications.Any(d => string.Equals(d.ApplicationId, fullNamePackage, StringComparison.OrdinalIgnoreCase));
            if (!isFullName)
            {
                if (!string.IsNullOrWhiteSpace(fullNamePackage))
                {
                    // A value that is not a known ApplicationId is treated as a package name and
                    // looked up again.
                    fullNamePackage = MetroManager.Default.FindPackageFullName(fullNamePackage);
                    isFullName = !string.IsNullOrWhiteSpace(fullNamePackage) && MetroManager.Default.Applications.Any(d => string.Equals(d.ApplicationId, fullNamePackage, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (!isFullName)
            {
                // Last resort picks the first app whose id contains the Edge package name; if none
                // matches, CommandValue becomes null.
                fullNamePackage = MetroManager.Default.Applications.Where(item => item.ApplicationId.IndexOf("Microsoft.MicrosoftEdge", StringComparison.OrdinalIgnoreCase) >= 0).Select(item => item.ApplicationId).FirstOrDefault();
            }

            data.CommandValue = fullNamePackage;
            return true;
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            mainGrid.TryFocus();
        }

        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            IsHitTestVisible = false;

            // The delay lets the click feedback play; hit testing is switched off first so
            // repeated clicks can't queue more closes.
            await Task.Delay(250);

            if (isClosing) return;

            this.TryClose();
        }

        private async void ButtonFind_Click(object sender, RoutedEventArgs e)
        {
            await Task.Delay(500);

            if (isClosing) return;

            System.Windows.Forms.OpenFileDialog dd = new System.Windows.Forms.OpenFileDialog();
            dd.Filter = LanguageDictionary.Default.GetValue("GlobalDialogFilter");
            dd.Multiselect = false;
            dd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (dd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            if (isClosing) return;

            data.CommandValue = dd.FileName;
        }

        private async void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            IsHitTestVisible = false;

            await Task.Delay(500);

            if (isClosing) return;

            // Result is set only here, so any other way of closing reports the edit as not
            // accepted.
            Result = true;

            this.TryClose();
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
#if CAPTURE_WINDOWS // ColorPickerWindow, built by another issue (README)
            var button = (FrameworkElement)sender;

            var b = Converter.ToColorBrush(button.Tag, null, false, true);
            button.IsHitTestVisible = false;
            var bounds = button.GetBounds(this);

            var color = new ColorPickerWindow() { ColorBrush = b };
            // Places the picker 90 units above the button, centred on it horizontally, in screen
            // coordinates.
            color.Top = bounds.Top - 90 + Top;
            color.Left = bounds.Left + (bounds.Width / 2) - color.Width / 2 + Left;
            color.Owner = this;

            color.Unloaded += (sx, ex) =>
            {
                var brush = color.ColorBrush;
                // Builds #AARRGGBB with alpha taken from the brush opacity, not the colour's own
                // alpha; opacity 0.5 gives (int)127.5 = 127 = 7F, so "#7F00A9FF".
                var value = "#" + ((int)(brush.Opacity * 255)).ToString("X2") + brush.Color.R.ToString("X2") + brush.Color.G.ToString("X2") + brush.Color.B.ToString("X2");
                button.Tag = value;
                button.IsHitTestVisible = true;
            };

            color.Show();
#endif
        }
    }
}
