/*
 * Tutorial overlay that sends "AppMenuHide" through Messenger.Default when loaded and
 * "AppMenuShow" when unloaded, and closes itself on any mouse press for which IsInside<ButtonEx>()
 * is false.
 */
using DravoVo.Utils;
using System.Windows;
using System.Windows.Input;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for TutorialWindow.xaml
    /// </summary>
    public partial class TutorialWindow : BaseWindow
    {
        public TutorialWindow()
        {
            InitializeComponent();
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            Messenger.Default.Notify("AppMenuHide");
        }

        protected override void OnUnloaded()
        {
            Messenger.Default.Notify("AppMenuShow");
            base.OnUnloaded();
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // When closing here, the base handler is skipped, so the press goes no further.
            if (!e.IsInside<ButtonEx>()) this.TryClose();
            else base.OnPreviewMouseDown(e);
        }
    }
}
