/*
 * Serves as the window shown while the app has no active license. On load it fills in the version,
 * the demo-type message and the app name. It then offers three ways forward: the trial link
 * activates a trial license, the license link opens a modal LicenseWindow, and the connect button
 * raises ConnectionToServerRequired for a subscriber to act on. A StatusChanged subscription,
 * added on load and removed on unload, closes this window once the license status becomes Active.
 * Unloading also cancels any activation still in progress.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.License;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for NotRegisteredWindow.xaml
    /// </summary>
    public partial class NotRegisteredWindow : BaseWindow
    {
        /// <summary>
        /// Raised by the connect button after its delay, unless the window has begun closing in the
        /// meantime.
        /// </summary>
        public event EventHandler ConnectionToServerRequired;

        public NotRegisteredWindow()
        {
            InitializeComponent();
            Title = string.Format("{0} - {1}", ((App)App.Current).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("NotRegisteredTitle"));
            this.MakeDragging(null);
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            VersionNumber.Text = LanguageDictionary.Default.GetValue("GlobalVersion") + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

            // The resource key is "OwnerDemo" followed by the demo type's name passed through
            // ToTitleCase, so each demo type needs a matching entry in the language dictionary.
            TrialMessage.Text = LanguageDictionary.Default.GetValue("OwnerDemo" + ((App)App.Current).OwnerCustomizations.DemoVersionType.ToString().ToTitleCase());

            AppName.Text = ((App)App.Current).OwnerCustomizations.DisplayAppName;

            LicenseTerms.Default.StatusChanged += LicenseTerms_StatusChanged;
        }

        protected override void OnUnloaded()
        {
            LicenseTerms.Default.StatusChanged -= LicenseTerms_StatusChanged;
            LicenseTerms.Default.CancelActivation();
            base.OnUnloaded();
        }

        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Hit testing is turned off so repeated clicks are ignored during the delay, and
            // isClosing is checked afterwards because the window may have started closing while
            // waiting.
            IsHitTestVisible = false; 
            await Task.Delay(250);

            if (!isClosing)
                this.TryClose();
        }

        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;

            // The outer finally re-enables the button even on the early return, while the empty
            // inner catch swallows any exception thrown by event subscribers.
            try
            {
                try
                {
                    fe.IsHitTestVisible = false;

                    await Task.Delay(500);

                    if (isClosing)
                        return;

                    if (ConnectionToServerRequired != null)
                        ConnectionToServerRequired(this, EventArgs.Empty);
                }
                catch
                {
                }
            }
            finally
            {
                fe.IsHitTestVisible = true;
            }
        }

        private async void HandleTrialRequestNavigate(object sender, RoutedEventArgs e)
        {
            // On an activation error, shows the message as an alert and clears the license terms;
            // the handler is attached only around the await below.
            ParamEventHandler<Exception> handler = new ParamEventHandler<Exception>((sx, ex) => { PromptDialog.ShowAlert(this, ex.Parameter.Message, null); LicenseTerms.Default.Clear(); });

            e.Handled = true;
            LicenseTerms.Default.ActivateException += handler;
            await LicenseTerms.Default.ActivateTrialLicenseAsync(((App)App.Current).OwnerCustomizations.DemoVersionType);
            LicenseTerms.Default.ActivateException -= handler;
        }

        private void HandleLicenseRequestNavigate(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            LicenseWindow licenseWindow = new LicenseWindow();
            licenseWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            licenseWindow.Topmost = true;
            // Closes the license dialog once activation succeeds; the same status change also
            // reaches this window's own handler.
            EventHandler handler = (sx, ex) =>
            {
                if (LicenseTerms.Default.Status != LicenseStatus.Active)
                    return;

                licenseWindow.TryClose();
            };
            LicenseTerms.Default.StatusChanged += handler;

            licenseWindow.ShowDialog();
            // ShowDialog blocks until the dialog closes, so the handler stays attached for the
            // dialog's whole lifetime.
            LicenseTerms.Default.StatusChanged -= handler;
        }

        private void LicenseTerms_StatusChanged(object sender, EventArgs e)
        {
            // Any status other than Active leaves the window open.
            if (LicenseTerms.Default.Status == LicenseStatus.Active)
                this.TryClose();
        }
    }
}
