/*
 * Code-behind for the settings panel. The constructor fills the interface-language list from the
 * JSON files in the languages folder and binds the desktop-menu choice to ApplicationManager. Two
 * buttons run asynchronous connection tests, one against the SOLRITRA account and one against the
 * configured SMTP server, and report the result in a PromptDialog. Loaded and Unloaded keep the
 * isClosed flag current, and the test handlers read it after each await so that no dialog appears
 * once the control has left the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaktionslogik für ApplicationControl.xaml
    /// </summary>
    public partial class ApplicationControl
    {
        /// <summary>
        /// Set to false on Loaded and true on Unloaded; the async click handlers check it after
        /// each await before touching the UI or showing a dialog.
        /// </summary>
        private bool isClosed;

        public ApplicationControl()
        {
            InitializeComponent();

            Loaded += Control_Loaded;
            Unloaded += Control_UnLoaded;

            // Keys are uppercase two-letter ISO codes, so a current culture of de-DE selects "DE";
            // when no language file matches, "EN" is selected instead.
            var languages = GetLanguagesDictionaryList();
            langComboBox.ItemsSource = languages;

            if (languages.ContainsKey(App.Current.CurrentCulture.TwoLetterISOLanguageName.ToUpper()))
            {
                langComboBox.SelectedValue = App.Current.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
            }
            else
            {
                langComboBox.SelectedValue = "EN";
            }

            // The handler is attached only after the initial selection is set, so opening the
            // panel neither writes the language nor marks a restart as required.
            langComboBox.SelectionChanged += langComboBox_SelectionChanged;

            // The desktop menu: round or lateral, on the left or right side.
            MenuCombo.ItemsSource = new[] { DesktopMenuType.RoundMenu, DesktopMenuType.LeftMenu, DesktopMenuType.RightMenu };
            MenuCombo.SelectedItem = ApplicationManager.Default.DesktopMenuType;
            // Each new selection is written straight to ApplicationManager, with no confirmation
            // or restart flag.
            MenuCombo.SelectionChanged += (s, e) => ApplicationManager.Default.DesktopMenuType = (DesktopMenuType)MenuCombo.SelectedItem;
        }

        private void Control_Loaded(object sender, EventArgs e)
        {
            isClosed = false;
        }

        private void Control_UnLoaded(object sender, EventArgs e)
        {
            isClosed = true;
        }

        /// <summary>
        /// Each file name without its extension is parsed as a culture name, so fr.json gives key
        /// "FR" with that culture's display name. Names that are not cultures throw and are
        /// skipped. Add throws on a duplicate key, so when de.json and de-AT.json both exist, the
        /// file enumerated first keeps "DE".
        /// </summary>
        private Dictionary<string, string> GetLanguagesDictionaryList()
        {
            var languageList = new Dictionary<string, string>();
            var filePaths = Directory.EnumerateFiles(FileUtils.GetAbsolutePath("{AppFolder}/languages"), "*.json").ToList();

            foreach (var item in filePaths)
            {
                try
                {
                    var fileCulture = new CultureInfo(Path.GetFileNameWithoutExtension(item));
                    languageList.Add(fileCulture.TwoLetterISOLanguageName.ToUpper(), fileCulture.DisplayName);
                }
                catch
                {
                }
            }

            return languageList;
        }

        private void TextBox_OnlyDigitAllowed(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled rejects the typed text when it contains any non-digit, so "7" is
            // accepted and "7a" is dropped.
            e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
        }

        private async void ButtonTestSOLRITRAConnection_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            var txtBlock = element?.FindRecursiveChild<TextBlock>();

            try
            {
                // Hit testing is turned off so that a second click cannot start another test while
                // this one is awaited; the finally block turns it back on.
                element.IsHitTestVisible = false;

                await Task.Delay(500);

                if (isClosed)
                    return;

                // The current width is pinned as a minimum so that the "connecting" label cannot
                // make the button narrower.
                txtBlock.MinWidth = txtBlock.ActualWidth;
                txtBlock.Text = LanguageDictionary.Default.GetValue("GlobalConnecting");

                // Only true counts as success. Both false and null lead to the alert, which shows
                // LastSolritraErrorMessage when it is set and the generic message otherwise.
                bool? connectionSuccessful = await ApplicationManager.Default.TryVerifySolritraAccountAsync(new CancellationToken());

                if (isClosed)
                    return;

                if (connectionSuccessful == true)
                    PromptDialog.ShowSuccess(null,
                        LanguageDictionary.Default.GetValue("DialogConnectionSuccessful"));
                else
                {
                    var msg = ApplicationManager.Default.LastSolritraErrorMessage ??
                              LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful");
                    PromptDialog.ShowAlert(null, msg);
                }
            }
            catch (Exception ex)
            {
                if (!isClosed)
                    PromptDialog.ShowAlert(null,LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful"));
            }
            finally
            {
                // The finally block runs on success, on failure, and on the early returns after
                // isClosed, so the label, width and clickability are always restored.
                txtBlock.Text = LanguageDictionary.Default.GetValue("LauncherTestConnection");
                txtBlock.MinWidth = 0;
                element.IsHitTestVisible = true;
            }
        }

        private async void ButtonTestSMTPConnection_Click(object sender, RoutedEventArgs e)
        {
            MailMessage message = new MailMessage();
            SmtpClient smtpClient = new SmtpClient();

            var element = sender as FrameworkElement;
            var txtBlock = element?.FindRecursiveChild<TextBlock>();

            try
            {
                txtBlock.Text = LanguageDictionary.Default.GetValue("GlobalConnecting");
                var minWidth = txtBlock.ActualWidth;

                // The test mail is addressed from and to the SMTP username. A username that is not
                // a valid address makes MailAddress throw, and the catch shows the generic alert.
                message.From = new MailAddress(ApplicationManager.Default.SMTPUsername);
                message.To.Add(new MailAddress(ApplicationManager.Default.SMTPUsername));

                message.Subject = LanguageDictionary.Default.GetValue("SMTPTestMailSubject");
                message.Body = LanguageDictionary.Default.GetValue("SMTPTestMailBody");
                message.BodyEncoding = Encoding.UTF8;
                message.Body = "";
                message.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                smtpClient.Host = ApplicationManager.Default.SMTPServer;
                // The port is stored as a string and converted here, falling back to 0 when
                // conversion fails.
                smtpClient.Port = Converter.ToInteger(ApplicationManager.Default.SMTPPort, 0);
                smtpClient.EnableSsl = ApplicationManager.Default.SMTPEnalbleSSL;
                smtpClient.Credentials = new System.Net.NetworkCredential(ApplicationManager.Default.SMTPUsername, ApplicationManager.Default.SMTPPassword);
                smtpClient.Timeout = ApplicationManager.Default.SMTPTimeout;

                // The result can come from SendCompleted or from the TrySetResult(true) after the
                // awaited send. Only the first TrySetResult takes effect, and a send that throws
                // goes to the catch block instead.
                var tcs = new TaskCompletionSource<bool>();
                smtpClient.SendCompleted += (sx, ex) =>
                {
                    if (ex.Cancelled || ex.Error != null)
                    {
                        tcs.TrySetResult(false);
                    }
                    else
                    {
                        tcs.TrySetResult(true);
                    }
                };

                await smtpClient.SendMailAsync(message);
                tcs.TrySetResult(true);

                await Task.Delay(500);
                if (tcs.Task.IsCompleted)
                {
                    await tcs.Task;

                    txtBlock.MinWidth = minWidth;

                    if (tcs.Task.Result == true)
                        PromptDialog.ShowSuccess(null,
                            LanguageDictionary.Default.GetValue("DialogConnectionSuccessful"));
                    else
                        PromptDialog.ShowAlert(null,
                            LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful"));
                }
            }
            catch (Exception ex)
            {
                if (!isClosed)
                    PromptDialog.ShowAlert(null,LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful"));
            }
            finally
            {
                txtBlock.MinWidth = 0;
                txtBlock.Text = LanguageDictionary.Default.GetValue("LauncherTestConnection");
                ((FrameworkElement) sender).IsHitTestVisible = true;
            }
        }

        private void langComboBox_SelectionChanged(object sx, SelectionChangedEventArgs ex)
        {
            // The uppercase code of the chosen language is written without awaiting, and the
            // application is then flagged as needing a restart.
            App.Current.WriteInterfaceLanguageAsync(langComboBox.SelectedValue.ToString().ToUpper()).Forget(true);

            ApplicationManager.Default.SetRestartRequiredIfStarted();
        }
    }
}
