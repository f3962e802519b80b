namespace DravoVo
{
    using Artefact.Animation;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using DravoVo.License;
    using DravoVo.Utils;
    using UHWID;
    using Crypto = SOLRITRA.Core.Common.Crypto;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LicenseControl.xaml
    /// </summary>
    public partial class LicenseControl : UserControl
    {
        /// <summary>
        /// Constructs a new instance of <see cref="LicenseControl"/>.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public LicenseControl()
        {
            this.InitializeComponent();

            // Loaded and Unloaded may each fire several times as the control is re-parented, so
            // their handlers subscribe and unsubscribe in pairs.
            this.Loaded += this.Control_Loaded;
            this.Unloaded += this.Control_Unloaded;
        }

        #region Event Handlers

        /// <summary>
        /// Invoked when the control loaded.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Control_Loaded(object sender, EventArgs e)
        {
            LicenseTerms.Default.ActivateException += this.OnActivateException;

            if (LicenseTerms.Default.ExpirationDate is DateTimeOffset expDate)
            {
                // Show the license end date
                this.ExpirationDateText.Text = $"{LanguageDictionary.Default.GetValue("LicenseExpires")} {expDate:d}";
            }

            // The offline panel is shown only when the server is unreachable and the license
            // status is still the default. An existing status always gets the online panel.
            if (!NetworkUtils.TryCheckInternetAvailability(LicenseTerms.Default.ServerUrl, true)
                && LicenseTerms.Default.Status == default(LicenseStatus))
            {
                // Without a connection the offline activation is shown
                this.deviceName.Text = SystemUtils.GetMachineComputerDescriptionOrName();
                // The same hardware UID shown here is the key used to decrypt an offline
                // activation key. A key therefore decrypts only on the machine it was made for.
                this.hardwareKey.Text = UHWIDEngine.UID;
                this.ExpirationDateTextOffLine.Text = this.ExpirationDateText.Text;

                if (LicenseTerms.Default.Status != default(LicenseStatus))
                {
                    var json = JsonConvert.SerializeObject(LicenseTerms.Default);
                    this.activationKey.Text = Crypto.Encrypt(json, UHWIDEngine.UID);
                }

                this.OnLineLicenseControl.Visibility = System.Windows.Visibility.Collapsed;
                this.OffLineLicenseControl.Visibility = System.Windows.Visibility.Visible;
                _ = this.serialTextOffLine.Focus();
            }
            else
            {
                this.OnLineLicenseControl.Visibility = System.Windows.Visibility.Visible;
                this.OffLineLicenseControl.Visibility = System.Windows.Visibility.Collapsed;
                _ = this.serialText.Focus();
            }

            // Show a message when the device data was copied
            Messenger.Default.RegisterAction("AppLinkCopied", new Action<object>(obj =>
            {
                // The messenger callback may not run on the UI thread, so the element work is
                // marshalled to the dispatcher.
                this.Dispatcher.Invoke(() =>
                {
                    // Any earlier message still on screen is removed so repeated copies never
                    // stack.
                    var info = this.mainGrid.FindRecursiveChildByName<ContentControl>("copyDataMessage", 1000);
                    if (info != null)
                    {
                        info.Unload();
                    }

                    info = new ContentControl
                    {
                        Name = "copyDataMessage",
                        ContentTemplate = this.TryFindResource("CopyDataMessage") as DataTemplate,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(1D),
                        IsHitTestVisible = false,
                        Content = LanguageDictionary.Default.GetValue("LicenseCopiedData"),
                        Opacity = 0D,
                    };

                    _ = info.NormalizeTransformGroup();
                    _ = this.mainGrid.Children.Add(info);
                    // The fade-in starts only once the element is in the tree. After 1.5 s it
                    // fades out and unloads itself.
                    info.Loaded += async (sx, ex) =>
                    {
                        info.AutoAlphaCollapsedTo(1D, 0.2D, null, 0D);
                        await Task.Delay(1500);
                        info.AutoAlphaCollapsedTo(0D, 0.2D, null, 0D).Complete += (s2, e2) => info.Unload();
                    };
                }, System.Windows.Threading.DispatcherPriority.Normal);
            }));
        }

        /// <summary>
        /// Invoked when the control unloaded.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> passed with the event.</param>
        private void Control_Unloaded(object sender, EventArgs e)
        {
            // LicenseTerms.Default outlives this control. The handler is removed here to pair with
            // the subscription in Control_Loaded, since Loaded can fire again.
            LicenseTerms.Default.CancelActivation();
            LicenseTerms.Default.ActivateException -= this.OnActivateException;
        }

        /// <summary>
        /// Occurs when an license activation exception occurs.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="ParamEventArgs{T}"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnActivateException(object sender, ParamEventArgs<Exception> e)
        {
            _ = PromptDialog.ShowAlert(Window.GetWindow(this), e.Parameter.Message);
        }

        /// <summary>
        /// Invoked when the activate button was clicked.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                try
                {
                    // When the control is not inside a window, the click does nothing.
                    if (Window.GetWindow(this) != null)
                    {
                        // The button ignores clicks while activation is awaited, and finally
                        // re-enables it even after a swallowed exception.
                        btn.IsHitTestVisible = false;

                        var success = await LicenseTerms.Default.ActivateLicenseAsync();
                        if (success)
                        {
                            await TryActivateAirServerAsync();
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    btn.IsHitTestVisible = true;
                }
            }
        }

        /// <summary>
        /// Invoked when the deactivate button was clicked.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                try
                {
                    var wnd = Window.GetWindow(this);
                    if (wnd != null)
                    {
                        btn.IsHitTestVisible = false;

                        // Only an explicit true confirms. A null or false result re-enables the
                        // button.
                        var result = PromptDialog.Prompt(wnd, LanguageDictionary.Default.GetValue("LicenseDeactivateDialog"));
                        if (result == true)
                        {
                            var success = await LicenseTerms.Default.DeactivateLicenseAsync();
                            if (success)
                            {
                                _ = await LicenseTerms.Default.SaveToFileAsync(null);
                                // On success the application restarts, so the button is left
                                // disabled.
                                Utils.Utils.RestartApplication();
                            }
                            else
                            {
                                btn.IsHitTestVisible = true;
                            }
                        }
                        else
                        {
                            btn.IsHitTestVisible = true;
                        }
                    }
                }
                catch
                {
                    btn.IsHitTestVisible = true;
                }
            }
        }

        /// <summary>
        /// Invoked when the TextBox text of the text was changed.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="TextChangingEventArgs"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Must be a typed in text and no backspace or similar changes
            var firstChange = e.Changes.FirstOrDefault();
            // Deletions and replacements without added characters are ignored, so backspacing over
            // a dash is not undone by reformatting.
            if (firstChange == null || firstChange.AddedLength <= 0 || !(sender is TextBox textBox))
            {
                return;
            }

            // The caret position is captured before the text is replaced. Assigning Text resets
            // the caret.
            var caretIndex = textBox.CaretIndex;
            var atEnd = caretIndex == textBox.Text.Length;

            textBox.Text = this.LicenseFormat(textBox.Text);

            // A caret that was at the end stays at the end after dashes are added. Otherwise the
            // old index is restored, which does not account for dashes inserted before it.
            textBox.CaretIndex = atEnd ? textBox.Text.Length : caretIndex;
        }

        /// <summary>
        /// Formats the license registration serial number input
        /// </summary>
        /// <param name="input">The raw license serial</param>
        /// <returns>The formated serial</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string LicenseFormat(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            string seperator = "-";

            string result = input.Replace(seperator, string.Empty).ToUpper();

            // The loop runs over the raw input length, dashes included, and inserts a dash after
            // the 2nd character and then after every further 5. For example, "AB-CDEFG" (length 8)
            // becomes "ABCDEFG", gets a dash at 2 ("AB-CDEFG") and then one at 8, giving
            // "AB-CDEFG-". The trailing dash lets the user keep typing into the next group.
            for (int i = 0; i < input.Length; i++)
            {
                if (i == 1 || i == 7 || i == 13 || i == 19 || i == 25)
                {
                    result = result.Insert(i + 1, seperator);
                }
            }

            // A trailing dash is trimmed only once the result is longer than 26 characters.
            // Shorter results keep it so the next group can follow.
            var maxLettersReached = result.Length > 26;

            return maxLettersReached && result.LastIndexOf(seperator) == result.Length - 1
                ? result.Substring(0, result.Length - 1)
                : result;
        }

        /// <summary>
        /// Tries to activate the air server async.
        /// </summary>
        /// <returns>A task object.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async Task TryActivateAirServerAsync()
        {
            try
            {
                // AirServer activation requires an active, non-trial license of at least
                // VersionType.ROOM.
                if (LicenseTerms.Default.Status == LicenseStatus.Active)
                {
                    if (LicenseTerms.Default.VersionType >= VersionType.ROOM && !LicenseTerms.Default.IsTrial)
                    {
                        // Is AirServer installed and not yet activated on this client?
                        if (AirServerUtils.GetIsInstalled() && !AirServerUtils.GetIsAlreadyActivated())
                        {
                            var running = false;
                            // A managed AirServer is stopped before its processes are killed, and
                            // it is restarted afterwards only if it was running.
                            if (AirServerManager.IsDefaultCreated())
                            {
                                running = AirServerManager.Default.IsRunning;

                                // Stop for new process
                                if (running)
                                {
                                    await AirServerManager.Default.StopAsync();
                                }
                            }

                            // Killing processes and waiting for the activation process run off the
                            // UI thread, so WaitForExit does not freeze the window. Errors inside
                            // are only logged.
                            await Task.Run(new Action(() =>
                            {
                                try
                                {
                                    // First kill all running AirServer processes
                                    Utils.Utils.EndProcessTree("AirServer.exe");

                                    ServiceLocator.Default.Resolve<ILogger>()?.Trace("Activating AirServer for license");

                                    using (var proc = new System.Diagnostics.Process())
                                    {
                                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        proc.StartInfo.FileName = FileUtils.GetAbsolutePath("{AppFolder}/air_server/AirServer.exe");
                                        proc.StartInfo.Arguments = "--activate "
                                            + LicenseTerms.Default.Serial
                                            + " --deviceUuid " + UHWIDEngine.UID;

                                        // Start and wait for process to activate
                                        proc.StartInfo.Verb = "runas";
                                        // The "runas" verb asks the shell to start the process
                                        // elevated. WaitForExit blocks until activation ends.
                                        proc.Start();
                                        proc.WaitForExit();
                                        proc.Close();
                                    }

                                    // Success is read back from AirServerUtils rather than from
                                    // the process exit code.
                                    var activated = AirServerUtils.GetIsAlreadyActivated();

                                    ServiceLocator.Default.Resolve<ILogger>()?.Trace($"AirServer is {(activated ? "ACTIVATED" : "NOT Activated")}");
                                }
                                catch (Exception ex)
                                {
                                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                                }
                            }));

                            // Restart when it was running before
                            if (running)
                            {
                                await AirServerManager.Default.StartAsync(TimeSpan.Zero);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        /// <summary>
        /// Invoked when the CopyDataToClipboard button is clicked.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void CopyDataToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            // Copy a JSON string containing the device data to clipboard and inform the user.
            if (sender is ButtonEx button)
            {
                button.IsHitTestVisible = false;
                // The short delay lets the disabled state show before the clipboard is touched.
                await Task.Delay(500);
                try
                {
                    // Create list data
                    var copiedData = string.Empty;
                    var dictionary = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "Device", this.deviceName.Text },
                        { "InstallationID", this.hardwareKey.Text },
                        { "SerialKey", this.serialTextOffLine.Text },
                    };
                    copiedData += JsonConvert.SerializeObject(dictionary);
                    // Clipboard.SetText can throw when another process holds the clipboard. The
                    // catch swallows that and the confirmation message is skipped.
                    Clipboard.SetText(copiedData);
                    Messenger.Default.Notify("AppLinkCopied", this);
                }
                catch
                {
                }

                // The button is re-enabled whether or not copying succeeded.
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Invoked when the ActivateOffLine button was clicked.
        /// </summary>
        /// <param name="sender">The sender that raised the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> passed with the event.</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void ActivateOffLineButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                try
                {
                    var window = Window.GetWindow(this);
                    if (window != null)
                    {
                        btn.IsHitTestVisible = false;

                        // Get serial key from activationKey
                        var serial = Crypto.Decrypt(this.activationKey.Text, UHWIDEngine.UID);
                        JToken newSerial = null;
                        newSerial = JObject.Parse(serial).SelectToken("Serial");

                        // Without a "Serial" token nothing happens and no alert is shown.
                        if (newSerial != null)
                        {
                            // The decrypted serial must match the typed serial exactly (case and
                            // dashes included) before the key is saved.
                            if (newSerial.ToString() == this.serialTextOffLine.Text)
                            {
                                // Save the key used
                                var n = App.Current.OwnerCustomizations.AppName;
                                // The folder under CommonApplicationData must already exist.
                                // Otherwise the write throws and the catch below swallows it. An
                                // existing license.lic is overwritten.
                                var fileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + n + "\\" + "license.lic";
                                System.IO.File.WriteAllText(fileName, this.activationKey.Text);

                                // Use the saved key for the license
                                await LicenseTerms.Default.InitializeAsync(fileName);
                            }
                            else
                            {
                                _ = PromptDialog.ShowAlert(window, $"{LanguageDictionary.Default.GetValue("LicenseNotEquals")}");
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    btn.IsHitTestVisible = true;
                }
            }
        }
        #endregion
    }
}
