using DravoVo.Utils;
using System.Windows.Input;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ContributorsAppWindow.xaml
    /// </summary>
    public partial class ContributorsAppWindow : BaseWindow
    {
        public ContributorsAppWindow()
        {
            InitializeComponent();
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            GenerateQrCodeWindowsContributorApp();
            // The menu stays hidden while this window is loaded; OnUnloaded sends the matching
            // AppMenuShow, so these two notifications must stay paired.
            Messenger.Default.Notify("AppMenuHide");
        }

        /// <summary>
        /// Shows the contributor app's address as a QR code.
        /// </summary>
        private async void GenerateQrCodeWindowsContributorApp()
        {
            var file = Utils.Utils.QRCodeGenerate(UrlWindowsContributorApp.Text);

            // An empty path means the code could not be drawn: the address is still shown.
            if (!string.IsNullOrEmpty(file))
                QrCodeWindowsContributorApp.Source = await ImageUtils.GetBitmapImageFromUriAsync(new System.Uri(file));
        }

        protected override void OnUnloaded()
        {
            Messenger.Default.Notify("AppMenuShow");
            base.OnUnloaded();
        }

        /// <summary>
        /// Any mouse button anywhere closes the window, before child controls see the click.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            this.TryClose();
        }
    }
}
