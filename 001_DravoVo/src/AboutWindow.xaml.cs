/*
 * An about window that titles itself from the app's customized name and localized text and shows
 * the entry assembly's version once loaded. Clicked hyperlinks open externally through the shell.
 * StartDownloadAsync asks for a save location, then downloads a file while writing progress into
 * the link's text, and finishes on completion or token cancellation. The close button blocks
 * input, waits briefly, then closes unless the window is already closing.
 */
using DravoVo.Utils;
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace DravoVo
{
    public partial class AboutWindow : BaseWindow
    {
        #region Construtor
        public AboutWindow() : base(false)
        {
            InitializeComponent();

            // The app's name and the localized about title are joined with a dash, for example
            // "MyApp - About".
            Title = string.Format("{0} - {1}", (App.Current as App).OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("AboutTitle"));
            GalviTiaCopyright.Text = "© Copyright 2016 - " + DateTime.Now.Year.ToString() + " GalviTia Holding Ltd.";

            this.MakeDragging();
        }
        #endregion



        #region Overrides
        protected override void OnLoaded()
        {
            base.OnLoaded();

            VersionNumber.Text = LanguageDictionary.Default.GetValue("GlobalVersion") + Assembly.GetEntryAssembly().GetName().Version.ToString();      
        }

        protected override void OnUnloaded()
        {
        }
        #endregion



        #region Events
        /// <summary>
        /// Allows open learn more web pages
        /// </summary>
        private void HandleRequestNavigate(object sender, RoutedEventArgs e)
        {
            var hyperlink = e.OriginalSource as Hyperlink;

            // Non-hyperlink sources return early and leave Handled untouched.
            if (hyperlink == null)
                return;

            try
            {
                string uri = hyperlink.NavigateUri.ToString();
                (App.Current as App).IsWhiteboardActive = false;
                // Any exception while opening the link is swallowed, and the event is still marked
                // handled.
                Process.Start(new ProcessStartInfo(uri) { WindowStyle = ProcessWindowStyle.Maximized });
            }
            catch { }

            e.Handled = true;
        }

        /// <summary>
        /// Start download process
        /// </summary>
        private async Task StartDownloadAsync(Uri downloadUri, Hyperlink hyperlink, CancellationToken token)
        {
            var d = System.IO.Path.GetFileName(downloadUri.AbsolutePath);
            // Only the path part of the URI is used, trimmed at "?" by LeftToFirst;
            // "/files/setup.exe" suggests "setup.exe".
            var filename = d.LeftToFirst("?", false, StringComparison.OrdinalIgnoreCase);
            var sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = LanguageDictionary.Default.GetValue("GlobalDialogFilter");
            sfd.Title = LanguageDictionary.Default.GetValue("GlobalDialogTitleSave");
            sfd.FileName = filename;
            // Nothing is downloaded unless the user confirms a non-empty name and the window is
            // not closing.
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(sfd.FileName) && !this.isClosing)
            {
                hyperlink.SetText(string.Format("{0}...", LanguageDictionary.Default.GetValue("GlobalDownloading")));

                WebClient wc = null;
                try
                {
                    // Wait for wc.DownloadFileAsync is completed!
                    var tcs = new TaskCompletionSource<bool>();
                    // Cancellation completes the wait with false, and the completed event
                    // completes it with true; TrySetResult lets whichever comes first win without
                    // throwing.
                    token.Register(() =>
                    {
                        tcs.TrySetResult(false);
                    });
                    wc = new WebClient();
                    token.Register(() => wc?.CancelAsync());

                    wc.DownloadProgressChanged += (sx, ex) =>
                    {
                        hyperlink.SetText(string.Format("{0} {1} %", LanguageDictionary.Default.GetValue("GlobalDownloading"), ex.ProgressPercentage));
                    };

                    wc.DownloadFileCompleted += (sx, ex) =>
                    {
                        tcs.TrySetResult(true);
                    };

                    wc.DownloadFileAsync(downloadUri, sfd.FileName);
                    // Because of ConfigureAwait(false), the code after this await, including the
                    // finally block, may run off the UI thread.
                    await tcs.Task.ConfigureAwait(false);
                }
                finally
                {
                    if (wc != null)
                    {
                        // The client is disposed whether the wait finishes normally or throws.
                        wc.Dispose();
                        wc = null;
                    }
                }
            }
        }

        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Hit testing is turned off so the window ignores further clicks during the delay.
            this.IsHitTestVisible = false;

            await Task.Delay(250);

            if (!this.isClosing)
                this.TryClose();
        }
        #endregion
    }
}
