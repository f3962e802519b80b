/*
 * Fetches a meeting page's thumbnail, background and element files from the app server's file
 * store and passes each result on through a named Messenger notification. Each method checks its
 * cancellation token after every download, so a load cancelled at that point throws instead of
 * notifying. Receivers get positional object arrays, so each message's array order must match its
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.PerformanceData;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        private async Task SetThumb(KeyValuePair<Guid, MeetingPage> page, CancellationToken token)
        {
            var image = await Globals.AppServer.etv.tryGetFileAsync(page.Value.ThumbFileId, token);
            token.ThrowIfCancellationRequested();
            // A missing thumbnail sends no message at all.
            if (image != null)
                await Messenger.Default.NotifyAsync("AppServerOnSetPageThumb", new object[] { page.Key, image.Item2 });
        }

        private async Task SetPageBackground(KeyValuePair<Guid, MeetingPage> page, CancellationToken token)
        {
            var file = await Globals.AppServer.etv.tryGetFileAsync(page.Value.BackgroundFileId, token);

            token.ThrowIfCancellationRequested();

            // Unlike the thumbnail, a missing background still notifies, with null in both file
            // slots.
            await Messenger.Default.NotifyAsync("AppServerOnSetPageBackgroundFile", new object[] { page.Key, file?.Item2, file?.Item1 });
        }

        private async Task SetPageElementFiles(Guid page_uid, KeyValuePair<string, MeetingElement> element, CancellationToken token)
        {
            // Either stays null when its id is empty or the fetch returns nothing, and the message
            // is sent either way.
            byte[] pdf_file = null, file = null;
            if (!Converter.IsEmpty(element.Value.PdfFileId))
            {
                var pdf = await Globals.AppServer.etv.tryGetFileAsync(element.Value.PdfFileId, token);
                token.ThrowIfCancellationRequested();
                if (pdf != null)
                    pdf_file = pdf.Item2;
            }
            if (!Converter.IsEmpty(element.Value.FileId))
            {
                var file_stream = await Globals.AppServer.etv.tryGetFileAsync(element.Value.FileId, token);
                token.ThrowIfCancellationRequested();
                if (file_stream != null)
                    file = file_stream.Item2;
            }


            await Messenger.Default.NotifyAsync("AppServerOnSetPageElementFiles", new object[] { page_uid, element.Key, pdf_file, file });
        }
    }
}
