using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;
using iTextSharp.text.pdf;
using Microsoft.WindowsAPICodePack.Shell;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ProcessWindow.xaml
    /// </summary>
    public partial class ProcessWindow : BaseWindow
    {
        private Processing process;
        public ProcessWindow()
        {
            InitializeComponent();
            MyWindow = this;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            CenterToMainScreen(0);
        }

        /// <summary>
        /// Disables input before any await, so clicks arriving during the delay reach no controls
        /// in this window while the close is pending.
        /// </summary>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.IsHitTestVisible = false;
            await Task.Delay(250);

            // Cancel process on cancel but not on close since it's called at the same time.
            if (!isClosing)
            {
                // The null-conditional calls make a close without a process only close the window;
                // cancellation is requested before disposal.
                this.process?.Cancel();
                this.process?.Dispose();
                this.TryClose();
            }
        }
    }
}
