using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
#if OTHER_VERSION // the second partial's usings (below)
using Artefact.Activity;
#endif
using Artefact.Animation;
#if OTHER_VERSION
using Artefact.Extensions;
using Artefact.Log;
using Artefact.Network;
#endif
using Newtonsoft.Json;
using DravoVo.Utils;
#if OTHER_VERSION
using File = DravoVo.Utils.File;
#endif
using Color = System.Windows.Media.Color;
using System.Windows.Controls.Primitives;

namespace DravoVo
{
    public partial class LauncherWindow : BaseWindow
    {
        #region DragDrop feature

        /// <summary>
        /// Begins a drag of a launcher tile. A snapshot of the tile follows the pointer on an
        /// overlay, and the real tile stays hidden until release. All handlers are local closures,
        /// so the release path can unsubscribe exactly the instances it subscribed.
        /// </summary>
        private void StartDragItem(ContentPresenter element, TapPoint tapPoint)
        {
            // Any pending pan is finished and panning is switched off, so the page container does
            // not scroll while a tile is being dragged.
            CompleteManipulation();
            CenterContainer.IsManipulationEnabled = false;
            Messenger.Default.Notify("AppCloseAllToolsWindow");
            Rect startBounds = element.GetBounds(MainGrid);
            var windowPoint = tapPoint.StartPoint;
            ContentControl dragElement = new ContentControl
            {
                Name = "DragElement",
                Style = TryFindResource("SelectedItem") as Style,
                Width = element.ActualWidth,
                Height = element.ActualHeight,
                Content = element.Content
            };
            // The overlay shows a rendered image of the tile rather than its live content, so the
            // same content is never hosted in two places at once.
            dragElement.Content = new Image()
            {
                Source = element.RenderToBitmap(),
                Stretch = Stretch.Fill,
                Width = element.ActualWidth,
                Height = element.ActualHeight
            };
            dragElement.NormalizeTransformGroup();
            dragElement.OffsetTo(startBounds.X, startBounds.Y);
            // A very large row span lets the overlay cover every row of MainGrid, whatever row
            // count the layout has.
            Grid.SetRowSpan(dragElement, int.MaxValue);
            MainGrid.Children.Add(dragElement);
            // The source tile is hidden, not removed, and inputUp always restores it to opacity 1.
            element.Opacity = 0;
            // After 1300 ms the timer clears dragStarted, the same flag that stop() resets.
            Timeout movePageTimer = new Timeout(1300);
            bool dragStarted = false;
            MouseButtonEventHandler mouseDown = null;
            MouseButtonEventHandler mouseUp = null;
            MouseEventHandler mouseMove = null;
            EventHandler<TouchEventArgs> touchUp = null;
            EventHandler<TouchEventArgs> touchMove = null;
            EventHandler<TouchEventArgs> touchDown = null;
            RoutedEventHandler unloaded = null;
            Action<InputEventArgs> inputDown = null;
            Action<InputEventArgs> inputMove = null;
            Action<InputEventArgs> inputUp = null;
            movePageTimer.Complete += delegate
            {
                dragStarted = false;
            };
            Action stop = () => dragStarted = false;
            // A second press during a drag ends it at the current pointer position. Unloaded is
            // detached first so the release runs only once.
            inputDown = t =>
            {
                element.Unloaded -= unloaded;
                inputUp(t);
            };
            mouseDown = (d, e) => inputDown(e);
            touchDown = (d, e) => inputDown(e);
            inputMove = t1 =>
            {
                // The offset is measured from the window point of the original tap, so the tile
                // keeps its grab point under the finger.
                var offset = t1.GetPosition(this) - windowPoint;
                dragElement.OffsetTo(startBounds.X + offset.X, startBounds.Y + offset.Y);
            };
            touchMove = (d, e) => inputMove(e);
            mouseMove = (d, e) => inputMove(e);
            // The drop goes to the page slot nearest the dragged copy's centre, in the pages
            // DrawItems lays out (GetReleasePositionFromRect); outside them the order is unchanged
            // and only the cleanup runs. The argument is never read, which is why the Unloaded
            // path can pass null.
            inputUp = t =>
            {
                var data = element.Content as LauncherItem;
                MoveElementToReleasePosition(data, GetReleasePositionFromRect(dragElement.GetBounds(this)));
                element.Opacity = 1;
                MainGrid.Children.Remove(dragElement);
                element.Unloaded -= unloaded;
                PreviewMouseUp -= mouseUp;
                PreviewTouchUp -= touchUp;
                PreviewMouseDown -= mouseDown;
                PreviewTouchDown -= touchDown;
                TouchMove -= touchMove;
                MouseMove -= mouseMove;
                // Panning was switched off only for the drag.
                CenterContainer.IsManipulationEnabled = true;
                stop();
            };
            touchUp = (d, e) => inputUp(e);
            mouseUp = (d, e) => inputUp(e);
            // If the source tile leaves the visual tree mid-drag, the drag is ended so the overlay
            // and window handlers are not left behind.
            unloaded = (sender, _) =>
            {
                inputUp(null);
            };
            element.Unloaded += unloaded;
            PreviewMouseUp += mouseUp;
            PreviewTouchUp += touchUp;
            PreviewMouseDown += mouseDown;
            PreviewTouchDown += touchDown;
            TouchMove += touchMove;
            MouseMove += mouseMove;
        }

        /// <summary>
        /// Places the dropped item and pushes every item in its way one position up, until a free
        /// position is reached. For example, with items at 3, 4 and 5, a drop at 3 moves them to 4,
        /// 5 and 6. Null input leaves everything unchanged. The view is redrawn only after a move.
        /// </summary>
        private void MoveElementToReleasePosition(LauncherItem data, ReleasePosition releasePosition)
        {
            if (releasePosition == null || data == null)
                return;

            if (releasePosition.Page == 0)
            {
                // On page 0 this equals Index, because the page term is zero.
                int newPosition = releasePosition.Index + releasePosition.Page * ItemsInPage;
                var currentData = LauncherManager.Default.Items.FirstOrDefault(i => i.Position == newPosition && i != data);

                // A right-side drop onto an occupied slot becomes a left-side drop on the next
                // slot. On the last slot of the page it wraps to index 0 of the next page. That
                // recursion has Page 1, so it runs the else branch.
                if (releasePosition.Direction == "R" && currentData != null)
                {
                    if (newPosition + 1 < releasePosition.Page * ItemsInPage + ItemsInPage)
                    {
                        releasePosition.Index += 1;
                        releasePosition.Direction = "L";
                    }
                    else
                    {
                        releasePosition.Index = 0;
                        releasePosition.Direction = "L";
                        releasePosition.Page += 1;
                    }
                    MoveElementToReleasePosition(data, releasePosition);
                    return;
                }

                data.Position = newPosition;
                while (currentData != null)
                {
                    newPosition++;
                    currentData.Position = newPosition;
                    // The item just moved is excluded, so the loop finds the next occupant of the
                    // new position instead of matching the item itself.
                    currentData = LauncherManager.Default.Items.FirstOrDefault(i => i.Position == newPosition && i != currentData);
                }
            }
            else
            {
                // Here the position comes from the page and the index, with one added for a
                // right-side drop onto a slot another item holds.
                int newPosition = releasePosition.Page * ItemsInPage + (releasePosition.Direction == "R"
                    && LauncherManager.Default.Items.Any(i => i.Position == releasePosition.Page * ItemsInPage + releasePosition.Index && i != data)
                    ? releasePosition.Index + 1
                    : releasePosition.Index);

                data.Position = newPosition;
                // The dropped item already holds newPosition, so it is excluded from the occupant
                // search.
                var currentData = LauncherManager.Default.Items.FirstOrDefault(i => i.Position == newPosition && i != data);

                while (currentData != null)
                {
                    newPosition++;
                    currentData.Position = newPosition;
                    currentData = LauncherManager.Default.Items.FirstOrDefault(i => i.Position == newPosition && i != currentData);
                }
            }

            DrawItems();
        }

        #endregion
    }

#if OTHER_VERSION // another version's toolbar (15 Button*_Click): Artefact.Activity/Log/Network, DravoVo.Utils.File, ToolsLauncher, LinkIco, ContributorsModel, CameTeamWorkCmsMemberApi exist nowhere; no XAML wires them (README)
    #region Actions

    public partial class LauncherWindow
    {
        /// <summary>
        /// Removes the first item, or the second when the first is on page 0, then redraws.
        /// </summary>
        private async void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            int i = 0;
            if (LauncherManager.Default.Items[i].Page == 0)
                i++;

            await LauncherManager.Default.RemoveAsync(LauncherManager.Default.Items[i].Cid);
            DrawItems();
        }

        private void ButtonExpire_Click(object sender, RoutedEventArgs e)
        {
            ExpiringCnt.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fetches the member list on every click. The first contributor whose display name matches
        /// gets a browser link that is added to the favorites, saved, announced and opened. The
        /// break stops a second match from adding another link.
        /// </summary>
        private async void ContributorsApp_Click(object sender, RoutedEventArgs e)
        {
            using (HttpClient client = new HttpClient())
            {
                var res = await client.GetAsync(Core.CameTeamWorkCmsMemberApi);
                var data = await res.Content.ReadAsStringAsync();
                var dataObject = JsonConvert.DeserializeObject<ContributorsModel>(data);

                foreach (var contributor in dataObject.KnownContributors)
                {
                    if (contributor.DisplayName.ToLower().Contains("example-contributor"))
                    {
                        Link link = new Link
                        {
                            Key = -1,
                            Name = "Sample TeamWork procedure",
                            Parent = 0,
                            Cat = 0,
                            Prot = 2,
                            Addr = contributor.SharepointLink,
                            Type = 0,
                            Ico = LinkIco.Browser,
                            Img = "internet.png",
                            Pars = "",
                            Wait = 0,
                            Pin = 0,
                            Wcnx = 0,
                            Hcnx = 1
                        };
                        File.Default.GetFavoritesByCat(b => b.Type == 0 && b.Cat == 0).Add(link);
                        // The link is saved before AppRefreshLink is sent, so listeners that
                        // reload the favorites can see it.
                        File.Default.Save();
                        Messenger.Default.Notify("AppRefreshLink");
                        ToolsLauncher.Default.ShortCut(link);
                        break;
                    }
                }
            }
        }

        private async void ButtonSetting_Click(object sender, RoutedEventArgs e)
        {
            // Each shortcut button opens the first launcher item with its icon. An item with that
            // icon must exist, because Find returns null and the Cid read would throw.
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Setting).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonBluetooth_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Bluetooth).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonRec_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Camera).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonMic_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Microphone).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            int i;
            // Page is 1-based here. For example, Page 2 with ItemsInPage 12 starts the scan at
            // index 12. The first Unknown or Delete item found from there is opened.
            for (i = (Page - 1) * ItemsInPage; i < LauncherManager.Default.Items.Count; i++)
            {
                if (LauncherManager.Default.Items[i].Ico == LinkIco.Unknown || LauncherManager.Default.Items[i].Ico == LinkIco.Delete) break;
            }
            // No such item from the page start onward: nothing to open.
            if (i == LauncherManager.Default.Items.Count) return;
            var link = await File.Default.GetLinkAsync(LauncherManager.Default.Items[i].Cid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonStartmenu_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.StartMenu).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonSwitcher_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Lang).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Refresh).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonEndSession_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.EndSession).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }

        private async void ButtonHotspot_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Hotspot).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }
        private async void ButtonHelp_Click(object sender,RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Help).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }
       private async void ButtonKeyboard_Click(object sender, RoutedEventArgs e)
        {
            var lid = LauncherManager.Default.Items.ToList().Find(dta => dta.Ico == LinkIco.Keyboard).Cid;
            var link = await File.Default.GetLinkAsync(lid);
            ToolsLauncher.Default.ShortCut(link);
        }
        #endregion
    }
#endif
}
