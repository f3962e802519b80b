using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using DravoVo.License;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// A window showing information about the license of this application.
    /// </summary>
    public partial class LicenseWindow : BaseWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseWindow"/> class.
        /// </summary>
        public LicenseWindow() : base(false)
        {
            InitializeComponent();
            this.Title = string.Format("{0} - {1}", (App.Current as App).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("LicenseTitle"));
            this.MakeDragging(null);
        }

        /// <summary>
        /// Called when the window is loaded and bound with all necessary data.
        /// </summary>
        protected async override void OnLoaded()
        {
            base.OnLoaded();
            VersionNumber.Text = LanguageDictionary.Default.GetValue("GlobalVersion") + Assembly.GetEntryAssembly().GetName().Version.ToString();
            // Demo text and the stored-serial activation run only while there is no licence (Invalid) and
            // the license server answers; offline, the trial link keeps an empty text.
            if (LicenseTerms.Default.Status == LicenseStatus.Invalid)
            {
                if (NetworkUtils.TryCheckInternetAvailability(LicenseTerms.Default.ServerUrl, true))
                {
                    TrialMessage.Text = LanguageDictionary.Default.GetValue("OwnerDemo" + ((App)App.Current).OwnerCustomizations.DemoVersionType.ToString().ToTitleCase());
                    if (!string.IsNullOrWhiteSpace(LicenseTerms.Default.Serial))
                    {
                        // Awaited after the window is shown, so the activation does not hold up
                        // loading; the method is async void, so an exception here is not caught by
                        // any caller.
                        await LicenseTerms.Default.ActivateLicenseAsync();
                    }
                }
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            mainGrid.TryFocus();
        }

        private async void HandleTrialRequestNavigate(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The handler is held in a local so the same delegate instance is removed after the
            // await, and this window stops reacting to status changes once the trial attempt ends.
            EventHandler statusChangedHandler = HandleLicenseStatusChanged;
            LicenseTerms.Default.StatusChanged += statusChangedHandler;
            await LicenseTerms.Default.ActivateTrialLicenseAsync((App.Current as App).OwnerCustomizations.DemoVersionType);
            LicenseTerms.Default.StatusChanged -= statusChangedHandler;
        }

        /// <summary>
        /// Handles navigation.
        /// </summary>
        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            Hyperlink hl = e.OriginalSource as Hyperlink;
            if (hl == null)
            {
                return;
            }

            try
            {
                string url = hl.NavigateUri.ToString();
                (App.Current as App).IsWhiteboardActive = false;
                ProcessStartInfo ps = new ProcessStartInfo(url);
                ps.WindowStyle = ProcessWindowStyle.Maximized;
                Process.Start(ps);
            }
            catch
            { }
            e.Handled = true;
        }

        /// <summary>
        /// Handles button's press event
        /// </summary>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.IsHitTestVisible = false;
            // Turning off hit testing before the pause keeps a second click from queueing another
            // close during the 250 ms wait.
            await Task.Delay(250);

            // The window may already be closing by the time the delay ends, so it is checked again
            // here.
            if (!this.isClosing)
            {
                this.TryClose();
            }
        }

        private void HandleLicenseStatusChanged(object sx, EventArgs ex)
        {
            // Only a switch to Active closes the window; any other status leaves it open.
            if (LicenseTerms.Default.Status != LicenseStatus.Active)
            {
                return;
            }

            this.TryClose();
        }
    }
}
