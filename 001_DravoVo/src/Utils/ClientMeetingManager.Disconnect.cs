using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DravoVo.Utils
{
    #region public class ClientMeetingManager
    /** Manages the session on a workstation
     * 
     *  @ingroup ServiceGroup
     */
    public partial class ClientMeetingManager : StartableModuleBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisconnect(object sender, EventArgs e)
        {
            // Every step is best effort; an exception stops the remaining steps and is swallowed,
            // so later subscriptions may stay active.
            try
            {
                Messenger.Default.UnregisterAction(meeting);

                // The handler disposes its own subscription so it runs at most once per
                // connection.
                onDisconnect?.Dispose();

                onPageDraw?.Dispose();
                onUpdatePageElement?.Dispose();
                onClearPage?.Dispose();
                onSetPageBackground?.Dispose();
                onSetPageGridType?.Dispose();

                onSetPageBackgroundFile?.Dispose();

                onSelectPage?.Dispose();
                onDeletePage?.Dispose();
                onClonePage?.Dispose();
                onSetPageThumb?.Dispose();

                onAddElementToPage?.Dispose();
                onSetPageElementFiles?.Dispose();
                onDeleteElementFromPage?.Dispose();

                onSetDocumentFiles?.Dispose();
                onDeleteDocument?.Dispose();

                onUserDisconnect?.Dispose();
                onUserConnect?.Dispose();

                onAddRoleToUsers?.Dispose();
                onRemoveRoleFromUsers?.Dispose();
                onAskUserInputRights?.Dispose();
                onGiveUserInputRights?.Dispose();
                onRemoveUserInputRights?.Dispose();

                onSetInput?.Dispose();
                onSetKey?.Dispose();

                // Cancel before disposing so pending sync work observes the cancellation rather
                // than a disposed source.
                syncCTS?.TryCancel();
                syncCTS?.Dispose();

                processCancellationToken?.TryCancel();
            }
            catch { }
        }

        #region Files
#if OTHER_VERSION // another version's file read, from a shared folder that holds files by id (SharedFolder.GetFile), which exists nowhere (README)
        private async Task<Tuple<string, byte[]>> GetFile(Guid fileId, CancellationToken cancel)
        {
            int trial = default;
            Exception exception = default;

            // An empty id yields null without touching the shared folder or the logger.
            if (Converter.IsEmpty(fileId))
                return default;

            var keyValue = new KeyValuePair<string, object>("FileId", fileId);
            var logger = ServiceLocator.Default.Resolve<ILogger>();

            while (true)
            {
                try
                {
                    // The read runs on fileScheduler with CancellationToken.None, so cancel never
                    // aborts a read in progress; it is only checked between attempts.
                    return await Task.Factory.StartNew(() =>
                    {
                        var fileName = meeting.SharedFolder.GetFile(fileId);

                        var file = File.ReadAllBytes(fileName);
                        return new Tuple<string, byte[]>(fileName, file);
                    },
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        fileScheduler);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                // A failed attempt after cancellation returns null without logging or retrying.
                if (cancel.IsCancellationRequested)
                    return default;

                trial++;
                // At most five attempts: four warnings, then the last exception is logged as an
                // error and null is returned.
                if (trial >= 5)
                {
                    if (logger != null)
                        logger.Error(exception, keyValue);
                    return default;
                }

                if (logger != null)
                    logger.Warn("Get file error trial " + trial + ": " + exception.Message, keyValue);

                // The pause between attempts ignores cancel, so a cancellation is noticed up to
                // 500 ms late.
                await Task.Delay(500);
            }
        }
#endif
        #endregion Files
    }
    #endregion public class ClientMeetingManager
}
