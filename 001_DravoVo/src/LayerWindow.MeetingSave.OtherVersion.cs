using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Remago.SOLRITRA.Connectors.Entities;

namespace DravoVo
{
    public partial class LayerWindow
    {
        /// <summary>
        /// Completes only after the background asset pass has finished, since it awaits tcs, which
        /// that pass resolves in its finally block.
        /// </summary>
        private async Task SaveServerMeeting(ServerMeeting serverMeeting)
        {
            var tcs = new TaskCompletionSource<bool>();
            var cancel = CancellationToken.None;
            // CancellationToken.None can never be cancelled, so this registration never fires; tcs
            // is completed only by the finally below.
            cancel.Register(() => tcs.TrySetResult(true));

            Func<Guid, CancellationToken, Task<Tuple<string, byte[]>>> tryGetFileAsync = async (id, token) =>
            {
                return  Tuple.Create("empty.png", new byte[0]);
            };

            IProgress<string> progress = new Progress<string>(_ => { });

            async Task WriteMeetingAssetsAsync()
            {
                try
                {
                    var meeting = (Utils.Meeting) serverMeeting.Meeting;
                    // keep track of used asset IDs, so we can delete the unused ones from the server
                    var assetIds = new List<string>();

                    // Only strokes of type GalbeVel contribute IDs; a page with none adds nothing,
                    // and duplicate IDs are kept.
                    foreach (var kvpPage in meeting.pages)
                    {
                        // keep track of used asset IDs to be stored on the server
                        assetIds.AddRange(from stroke in kvpPage.Value.drwCanvas.Children.OfType<System.Windows.Ink.Stroke>()
                            where stroke is GalbeVel
                            select ((GalbeVel) stroke).IxraNex.ID);
                    }

                    await GetServerAssetIdsAsync();

                    foreach (var file in await GetServerAssetIdsAsync())
                    {
                        // only add the file if it's in the list of assets
                        if (!assetIds.Contains(file)) { continue; }
                    }
                }
                finally // ensure TryGetFileAsync does not wait forever
                {
                    // Runs on success or on an exception, so the await on tcs.Task below cannot
                    // hang; an exception is swallowed here rather than rethrown to the caller.
                    tcs.TrySetResult(true);
                }
                
            }

            // Not awaited; the caller waits on tcs instead.
            Task.Run(WriteMeetingAssetsAsync, cancel);

            await tcs.Task;
            await tryGetFileAsync(Guid.Empty, cancel);
        }

        private void MainPage_MeetingFinished(object sender, EventArgs e)
        {
            var meeting = ((Utils.Meeting) sender);
            // Runs on the UI thread because the recap window is created there, and sender may
            // raise this from another thread.
            Dispatcher.Invoke(delegate()
            {
                ShowAutoMeetingRecapWindow(meeting);
                if (App.Current.IsScreencastActive)
                        ((App) App.Current).StopScreencast();
            });
        }
    }
}
