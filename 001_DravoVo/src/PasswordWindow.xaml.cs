/*
 * Shows a password prompt whose Result becomes true only when the login button's half-second delay
 * finishes; the close button closes it with Result left false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : BaseWindow
    {
        public bool Result { get; private set; } = false;

        public PasswordWindow()
        {
            InitializeComponent();
            
            this.Title = $"{((App)Application.Current).OwnerCustomizations.AppName} - {LanguageDictionary.Default.GetValue("PasswordTitle")}";
            this.MakeDragging(null);
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing ignores further clicks during the delay, so a second press
            // can't start another close.
            this.IsHitTestVisible = false;

            await Task.Delay(500);
            // If closing began during the delay, stop here so Result stays false.
            if (isClosing)
                return;

            Result = true;
            this.TryClose();
        }

        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.IsHitTestVisible = false;

            await Task.Delay(250);
            if (isClosing)
                return;

            this.TryClose();
        }

        protected override async void OnLoaded()
        {
            base.OnLoaded();
            this.UpdateLayout();

            // Focus moves to the password box only after the layout update and a short wait.
            await Task.Delay(50);
            MyPassword.Focus();
        }
    }
}
