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
