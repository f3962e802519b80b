using System;
using DravoVo.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml
    /// </summary>
    public partial class SplashWindow : BaseWindow
    {
        public SplashWindow() : base(false)
        {
            InitializeComponent();
            // The caption joins the application name from the App's owner customizations with the
            // localized splash title, separated by " - ".
            Title = String.Format("{0} - {1}", ((App)App.Current).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("SplashTitle"));
            this.MakeDragging();
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            this.VersionNumber.Text = LanguageDictionary.Default.GetValue("GlobalVersion") + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Only clicks whose original source is a Hyperlink are acted on; its NavigateUri is
        /// started as a maximized process.
        /// </summary>
        void HandleRequestNavigate(object sender, System.Windows.RoutedEventArgs e)
        {
            Hyperlink hyperlink = e.OriginalSource as Hyperlink;
            if (hyperlink == null)
            {
                return;
            }

            try
            {
                string rawUrl = hyperlink.NavigateUri.ToString();

                // Make sure that whiteboard does not run later on top of another browser when this window already was destroyed
                ((App)App.Current).IsWhiteboardActive = false;
                System.Diagnostics.ProcessStartInfo oInfo = new System.Diagnostics.ProcessStartInfo(rawUrl);
                oInfo.WindowStyle = ProcessWindowStyle.Maximized;
                // Any failure to resolve or start the link is swallowed.
                System.Diagnostics.Process.Start(oInfo);
            }
            catch { }

            // The event is marked handled even when starting the link failed, which stops further
            // routing.
            e.Handled = true;
        }

        /// <summary>
        /// Overwrites the status text, so callers on other threads must go through the window's
        /// dispatcher.
        /// </summary>
        public void SetMessage(string value)
        {
            this.StatusMessage.Text = value;
        }
    }
}
