/*
 * Adds a screencast element to the current whiteboard page. The element is fitted into half the
 * page size, centred in the draw container, stacked above the page's existing elements, and given
 * the serialized MagocastInfo as its data. A messenger action on the element deletes the page when
 * "AppMagocastStopped" fires. "AppAddElementToPage" is sent only after SetDataAsync completes, so
 * listeners receive the element's FileUrl.
 */
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Threading;

namespace DravoVo
{
    public partial class LayerWindow// Layer_Element.cs
    {
        /// <summary>
        /// Add Magocast Element
        /// </summary>
        /// <param name="data"></param>
        private async Task AddMagocastAsync(MagocastInfo data)
        {
            InkPageElement inkPageElement = null;
            string pageKey = this.CurrentWhiteboardPageKey;
            InkPage page = this.GetStateInkPage(string.Concat("inkWhite§", pageKey), true);
            // The fit bound is half the page, so a 1920×1080 page bounds the element to 960×540.
            System.Windows.Size s = ImageUtils.TransformSize(data.Size, new System.Windows.Size(page.Size.Width / 2, page.Size.Height / 2), false);
            // Centred in the container: a 1600×900 container and a 960×540 size give the position
            // (320,180).
            System.Windows.Point p = new System.Windows.Point((this.drawContainer.RenderSize.Width - s.Width) / 2,
    (this.drawContainer.RenderSize.Height - s.Height) / 2);

            // The z index is one above the highest existing value, so 0, 3 and 2 give 4; an empty
            // or null list gives 0.
            int zIndex = page.ElementsList?.Any() == true ? page.ElementsList.Select(e => e.ZIndex).Max() + 1 : 0;

            // The scale maps the original size to the fitted one, so a width of 1920 fitted to 960
            // gives ScaleX 0.5; a new short guid becomes the element key.
            MeetingElement me = new MeetingElement
            {
                ContainerSize = this.drawContainer.RenderSize,
                ManipulationData = new Transformation2D()
                {
                    X = p.X,
                    Y = p.Y,
                    ScaleX = s.Width / data.Size.Width,
                    ScaleY = s.Height / data.Size.Height
                },
                Size = data.Size,
                ZIndex = zIndex,
                State = string.Empty,
                CurrentIndex = 0,
                Name = "screencast.magocast",
                Key = StringExtensions.GetShortGuid()
            };

            inkPageElement = page.AddElement(me);

            var elementJson = JsonConvert.SerializeObject(data);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(elementJson);

            // Stopping deletes the whole page captured in pageKey, not just this element.
            Messenger.Default.RegisterAction(inkPageElement, "AppMagocastStopped", new Action(() =>
            {
                this.DeleteStateInkPage(new ObservableCollection<string> { pageKey }, true);
            }));

            EventHandler disposeHandler = null;
            // The handler removes itself when Disposed fires, so it runs at most once.
            disposeHandler = (s1, args) =>
            {
                inkPageElement.Disposed -= disposeHandler;
            };
            inkPageElement.Disposed += disposeHandler;

            // The data is the UTF-8 bytes of the MagocastInfo JSON, and the notification below
            // waits until they are stored.
            await inkPageElement.SetDataAsync(buffer);
            Messenger.Default.Notify("AppAddElementToPage", new object[] { pageKey, me, inkPageElement.FileUrl });
        }
    }
}
