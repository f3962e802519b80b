/*
 * Runs a window that checks a stored account connection. On load it records whether an account
 * existed and fills the password box. The connect button cancels any earlier attempt, runs an
 * async verification, and then either closes the window on success or shows an alert. On unload it
 * cancels the pending attempt and clears the account if none existed at load and no verification
 * succeeded.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class SOLRITRAAccountWindow
    {
        #region Properties

        /// <summary>
        /// Token source for the current connect attempt, replaced on each click and cancelled on
        /// unload so a late result is ignored.
        /// </summary>
        private CancellationTokenSource connectCTS;
        /// <summary>
        /// True when no account existed at load, so unload discards anything left unverified.
        /// </summary>
        private bool resetSolritraAccount;
        public bool Connected { get; set; } = false;

        #endregion Properties

        #region Constructors

        public SOLRITRAAccountWindow() : base(false)
        {
            InitializeComponent();
            Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, LanguageDictionary.Default.GetValue("SettingsSOLRITRA"));
            this.MakeDragging();
        }

        #endregion Constructors

        #region Event Handlers

        protected override void OnLoaded()
        {
            // Read before the user edits anything, so it reflects the state on opening.
            resetSolritraAccount = !ApplicationManager.Default.HasSolritraAccount;
            // The bound password field shows the stored password masked, one "*" a character.
            SOLRITRAPassword.SetPassword(ApplicationManager.Default.SOLRITRACalendarUserPassword);

            base.OnLoaded();
        }
        protected override void OnUnloaded()
        {
            // Cancel comes before dispose so the running verification sees the request and returns
            // early.
            connectCTS?.TryCancel();
            connectCTS?.Dispose();

            if (resetSolritraAccount)
            {
                if (!Connected)
                {
                    ApplicationManager.Default.ClearSolritraAccount();
                }
            }

            base.OnUnloaded();
        }

        /// <summary>
        /// Blocks input, waits 250 ms, then closes unless a close has already started.
        /// </summary>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            IsHitTestVisible = false;
            await Task.Delay(250);
            if (isClosing)
                return;
            this.TryClose();
        }
        private async void ButtonTestSOLRITRAConnection_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            var label = button?.FindRecursiveChild<TextBlock>(null, 1000);

            // A new click cancels the previous attempt, whose own token checks then make it
            // return.
            connectCTS?.TryCancel();
            connectCTS?.Dispose();
            connectCTS = new CancellationTokenSource();
            var ctSOLRITRA = connectCTS.Token;

            try
            {
                // Reset so an earlier success doesn't count for this attempt.
                Connected = false;
                button.IsHitTestVisible = false;
                await Task.Delay(500);
                if (isClosing || ctSOLRITRA.IsCancellationRequested)
                    return;

                label.Text = LanguageDictionary.Default.GetValue("GlobalConnecting");

                var worked = await ApplicationManager.Default.TryVerifySolritraAccountAsync(ctSOLRITRA);
                if (ctSOLRITRA.IsCancellationRequested)
                    return;

                // Anything but true, including null if the result is nullable, shows the alert.
                if (worked == true)
                {
                    // Set before closing so OnUnloaded sees it and keeps the account.
                    Connected = true;
                    this.TryClose();
                }
                else
                {
                    var lastmessage = ApplicationManager.Default.LastSolritraErrorMessage ?? LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful");
                    PromptDialog.ShowAlert(null, lastmessage);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from a cancelled attempt are dropped; others are logged and shown.
                if (!ctSOLRITRA.IsCancellationRequested)
                {
                    var log = ServiceLocator.Default.Resolve<ILogger>();
                    log?.Error(ex);
                    PromptDialog.ShowAlert(null, LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful"));
                }
            }
            finally
            {
                // Restores the button on every path, early returns included.
                button.IsHitTestVisible = true;
                label.Text = LanguageDictionary.Default.GetValue("GlobalConnect");
            }
        }

        #endregion Event Handlers
    }
}
