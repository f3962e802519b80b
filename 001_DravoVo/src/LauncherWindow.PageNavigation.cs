using System;
using DravoVo.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using BG = System.Windows.Media.Brushes;
using Artefact.Animation;
using Color = System.Windows.Media.Color;
using Forms = System.Windows.Forms;
using System.Drawing;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LauncherWindow.xaml
    /// </summary>
    public partial class LauncherWindow : BaseWindow
    {
        #region Method

        private void AnimatePage()
        {
            // Any running manipulation is completed first so it does not compete with the page
            // animation.
            CompleteManipulation();
            // Target page is 2 when the tutorial is shown and 1 otherwise, eased over 0.8 with a
            // sine ease-out.
            ArtefactAnimator.AddEase(this, CurrentPageProperty, Utils.ApplicationManager.Default.ShowTutorial ? 2 : 1, .8, AnimationTransitions.SineEaseOut);
        }

        private void SnapToHomePage()
        {
            CompleteManipulation();
            // When the tutorial is not shown, or there is no calendar (page 0 is the tutorial only
            // beside one, DrawItems), a separate tutorial window opens instead of moving to page 0.
            if (!Utils.ApplicationManager.Default.ShowTutorial || !Utils.ApplicationManager.Default.HasCalendar)
                new TutorialWindow().Show();
            else
                ArtefactAnimator.AddEase(this, CurrentPageProperty, 0, .8, AnimationTransitions.SineEaseOut);
        }

        private void SnapToPage()
        {
            CompleteManipulation();
            // Page 1 only when the tutorial is shown and is not the home page; otherwise page 0.
            var newPage = Utils.ApplicationManager.Default.ShowTutorial && !Utils.ApplicationManager.Default.TutorialAsHomePage ? 1 : 0;
            // No animation is started when the view is already on the target page.
            if (this.CurrentPage != newPage)
                ArtefactAnimator.AddEase(this, CurrentPageProperty, newPage, .8, AnimationTransitions.SineEaseOut);
        }

        #endregion Method

        #region Event Implementation

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero width or height skips the row reset.
            if (e.NewSize.Height > 0 && e.NewSize.Width > 0)
                ResetRowSize();
        }

        private void CallBaseOnLoaded()
        {
            base.OnLoaded();
        }

        private void ResetPositionOnLoaded()
        {
            ResetPositionAndDimensions();
        }

        private bool EvalEbookItem(LauncherItem item) => item.GetItemAppGuid() == this.appGuid;
        private bool EvalScreenCastItem(LauncherItem item) => item.Key == this.screencastGuid;

        /// <summary>
        /// Places the window on its screen before the items are drawn (LauncherWindow_Loaded).
        /// </summary>
        private void InitializeLauncher() => ResetPositionOnLoaded();

        /// <summary>
        /// The page size follows the centre area: rows are measured again and the pages redrawn.
        /// </summary>
        private void CenterContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Height > 0 && e.NewSize.Width > 0)
                DrawItems();
        }

        /// <summary>
        /// LauncherShowApplications (the calendar's applications tile): to the first items page.
        /// </summary>
        private void ShowApplications() => AnimatePage();

        /// <summary>
        /// LauncherShowScreencasts (the tutorial tile): to the tutorial.
        /// </summary>
        private void ShowScreencasts() => SnapToHomePage();

        /// <summary>
        /// AppUserEndMeeting: back to the start page when a meeting ends.
        /// </summary>
        private void UserEndMeeting() => SnapToPage();

        #endregion Event Implementation
    }

    internal static class LauncherWindowExtensions
    {
        /// <summary>
        /// The width a page is laid out with (GoToItem slides pages by it).
        /// </summary>
        public static double GetEstandarizedActualWidth(this FrameworkElement element) => element.ActualWidth;

        /// <summary>
        /// The key of the application a tile stands for: its own key.
        /// </summary>
        public static Guid GetItemAppGuid(this LauncherItem item) => item.Key;
    }
}
