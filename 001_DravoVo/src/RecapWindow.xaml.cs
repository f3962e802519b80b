using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DravoVo.TouchUtils;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class RecapWindow : BaseWindow
    {
#if OTHER_VERSION // another version of step 4 (a 30-second close); RecapWindow.FolderStep's GoToStep4Async, the folder choice, is built
        private async Task GoToStep4Async()
        {
            var seconds = 30;

            Processing?.Dispose();

            var dt = new DispatcherTimer(DispatcherPriority.Render) {Interval = TimeSpan.FromSeconds(1)};
            dt.Tick += (sx, ex) =>
            {
                // Decremented before the text is set, so the first label shown after one second
                // reads 29, not 30.
                seconds--;

                TimeoutSeconds.Text = string.Format(LanguageDictionary.Default.GetValue("RecapDeleteCountdown"),
                    seconds.ToString());

                // The timer is stopped here before the window is closed.
                if (seconds <= 0)
                {
                    dt.Stop();
                    // Close Recap Wnd
                    this.TryClose();
                }
            };
            dt.Start();
        }
#endif
#if OTHER_VERSION // another version's save button over a RecapFolder that exists nowhere; RecapWindow.FolderStep's CreateRecap_Click saves to the chosen folder
        private async void ButtonCreateRecap_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;

            _ = CreateRecapAsync(RecapFolder);
        }

#endif
        private async Task CreateRecapAsync(FileManagerFolder fmFolder)
        {
            _ = fmFolder ?? throw new ArgumentNullException(nameof(fmFolder));

            await SaveAsync(fmFolder);
        }

        /// <summary>
        /// Returns chkFileName, or a "name(n).ext" variant if the name is already in addedFileName,
        /// comparing case-insensitively. The returned name is always added to the list, so later
        /// calls see it. Example: with "a.pdf" and "A(1).pdf" taken, "a.pdf" becomes "a(2).pdf".
        /// </summary>
        private string CheckCurrentFileName(string chkFileName, List<string> addedFileName)
        {
            if (addedFileName.Contains(chkFileName, StringComparer.OrdinalIgnoreCase))
            {
                var baseName = Path.GetFileNameWithoutExtension(chkFileName);
                var extension = Path.GetExtension(chkFileName);

                var i = 0;
                // Loops until the numbered name is free, so an existing "(1)" entry pushes the
                // suffix on to "(2)".
                while (addedFileName.Contains(chkFileName, StringComparer.OrdinalIgnoreCase))
                {
                    i += 1;
                    chkFileName = $"{baseName}({i.ToString()}){extension}";
                }
            }

            addedFileName.Add(chkFileName);
            return chkFileName;
        }

        private Task GoToStep5Async(string message, bool sucessfully)
        {
            try
            {
                // Cancel Step5 delete
                stepCTS?.TryCancel();
                stepCTS?.Dispose();

                // A fresh source replaces the cancelled one, so a repeated call cancels the
                // pending token from the previous call.
                stepCTS = new CancellationTokenSource();
                var t = stepCTS.Token;

                Step = 5;
                Processing?.Dispose();
                this.Processing = null;

                recapMessage.Text = message;
                // The icon binds to this boolean through its DataContext to show success or
                // failure.
                recapIco.DataContext = sucessfully;
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
            }

            return Task.CompletedTask;
        }
    }
}
