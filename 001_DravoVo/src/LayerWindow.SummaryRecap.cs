using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using DravoVo.Utils;
using Artefact.Animation;
using DravoVo.Properties;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        private async Task JumpToSlide(string path, Point? point = null)
        {
            if (!IsWhiteboard)
            {
                App.Current.IsWhiteboardActive = true;
                ApplicationManager.Default.DrawingMode = DrawingMode.Pen;
            }

            AddElementFromPath(path, point);
        }

#if OTHER_VERSION // rests on AddPageElementsToListAsync, whose copies belong to another element model and stay out (README)
        private void JumpToSlide(WebResult webResult, Point? point = null)
        {
            App.Current.IsWhiteboardActive = true;

            this.AddPageElementsToListAsync(webResult, point).Forget(true);
        }
#endif

        private void ShowSummaryRecap(int step)
        {
            var meeting = ApplicationManager.Default.CurrentMeeting;
            if (meeting == null) return;

            // Refreshes the current page's preview first so the recap shows the latest ink.
            if (IsWhiteboard)
            {
                UpdateCurrentPagePreview(true);
            }

            var meetingFolder = System.IO.Path.GetDirectoryName(ApplicationManager.Default.CurrentMeeting?.PagesFolder);

            // Only pages stored under the current meeting's folder are listed, sorted by storage
            // folder so the recap order is stable.
            var window = new RecapWindow(meeting, inkPagesState.Values.Where(p => FileUtils.IsPathChild(p.StorageFolder, meetingFolder)).OrderBy(p => p.StorageFolder).ToList(), step);
            window.Owner = this;

            // ShowDialog blocks this method, so closing the owner while the recap is open is
            // handled here by closing the recap first; it is skipped once the recap is already
            // hidden.
            var closingHandler = new System.ComponentModel.CancelEventHandler((sx, ex) =>
            {
                if (window.IsVisible == false) return;
                window.TryClose();
            });

            this.Closing += closingHandler;

            window.ShowDialog();

            // The handler must be detached after the dialog returns, or each recap shown would
            // leave another handler on this window's Closing event.
            this.Closing -= closingHandler;
        }

        private void ShowNotification(string content, TimeSpan? duration = null)
        {
            var contentControl = this.TryFindResource("AlertMessage") as DataTemplate;

            var info = new ContentControl()
            {
                Content = content,
                ContentTemplate = contentControl,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(30),
                IsHitTestVisible = false,
                Opacity = 0,
            };

            info.NormalizeTransformGroup();

            info.Loaded += async (sx, ex) =>
            {
                // Starts 10 units above its final place, so it slides down while fading in over
                // half a second.
                info.OffsetTo(0, -10);
                info.AutoAlphaCollapsedTo(1, 0.5, AnimationTransitions.SineEaseOut, 0);
                info.OffsetTo(0, 0, 0.5, AnimationTransitions.SineEaseOut, 0);

                // The alert stays fully visible for four seconds; the duration argument does not
                // change this.
                await Task.Delay(4000);

                info.AutoAlphaCollapsedTo(0, 0.5, AnimationTransitions.SineEaseOut, 0).OnComplete((s2, e2) => info.Unload());
            };

            this.mainGrid.Children.Add(info);
        }
    }
}
