/*
 * Runs the window's queued background actions in repeated low-priority passes and lets callers
 * start or stop that loop. StartBackgroundActions hooks a page-change handler, then starts a pass
 * with a fresh token. Each pass ends in onComplete, which restarts the queue in priority order
 * while work remains, or otherwise unhooks the handler. The source in backgroundCTS is replaced on
 * every start, page change and stop. backgroundStopped ends the loop at the next completion.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AxHost = System.Windows.Forms.AxHost;
using MessageBox = DravoVo.Utils.MessageBox;
using System.Windows.Threading;
using Newtonsoft.Json;
using SharedXDelta;
using DravoVo.Utils;
using System.Web.Services.Description;
using Newtonsoft.Json.Linq;
using System.Threading.Channels;
using System.DirectoryServices;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        CancellationTokenSource backgroundCTS = null;
        /// <summary>
        /// Volatile so a stop set on one thread is seen when onComplete reads the flag on another.
        /// </summary>
        volatile bool backgroundStopped;

        public void StopBackgroundActions()
        {
            backgroundStopped = true;
            backgroundCTS?.TryCancel();
            backgroundCTS?.Dispose();
            // Nulling after Dispose makes later ?. calls skip the disposed source.
            backgroundCTS = null;
        }

        public void StartBackgroundActions()
        {
            backgroundStopped = false;
            currentPageChanged = (sx, ex) =>
            {
                // A page change only cancels the running pass's token; it does not set
                // backgroundStopped.
                backgroundCTS?.TryCancel();
                backgroundCTS?.Dispose();
                backgroundCTS = null;
            };
            etch.whiteboard.CurrentWhiteboardPageKeyChanged += currentPageChanged;

            CancellationToken backgroundCancel = default(CancellationToken);
            // Declared before assignment so the lambda can pass itself as the next pass's
            // completion callback.
            Action onComplete = null;
            // Runs after each pass. While the window is not cancelled, the actions are not stopped
            // and work remains, the queue is re-sorted by ascending Priority and restarted with a
            // fresh token. Otherwise the page handler is detached.
            onComplete = () =>
            {
                if (!cancel.IsCancellationRequested && !backgroundStopped && backgroundActions.Count > 0)
                {
                    var list = backgroundActions.ToList();
                    backgroundActions.Clear();
                    // OrderBy is stable, so priorities 3, 1, 3 become 1, 3, 3, with the two 3s
                    // kept in queue order.
                    list.OrderBy(x => x.Priority).ForEach(a => backgroundActions.Add(a));
                    backgroundCTS?.TryCancel();
                    backgroundCTS?.Dispose();
                    backgroundCTS = new CancellationTokenSource();
                    backgroundCancel = backgroundCTS.Token;
                    backgroundActions.StartProcessInBackground(backgroundCancel,
                                     true,
                                     5,
                                     500,
                                     ThreadPriority.Lowest,
                                     onComplete);
                    return;
                }
                etch.whiteboard.CurrentWhiteboardPageKeyChanged -= currentPageChanged;
            };
            backgroundCTS?.TryCancel();
            backgroundCTS?.Dispose();
            backgroundCTS = new CancellationTokenSource();
            backgroundCancel = backgroundCTS.Token;

            backgroundActions.StartProcessInBackground(backgroundCancel,
                             true,
                             5,
                             500,
                             ThreadPriority.Lowest,
                             onComplete);
        }

        void DetachBackgroundActions()
        {
            // Only unhooks the page handler; the token and backgroundStopped are left as they are.
            etch.whiteboard.CurrentWhiteboardPageKeyChanged -= currentPageChanged;
        }
    }
}
