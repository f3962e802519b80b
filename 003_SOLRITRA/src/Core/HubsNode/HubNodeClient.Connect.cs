/*
 * Opens a SignalR connection to a meeting hub, authenticating with a bearer token fetched just
 * before connecting. Each call cancels the previous attempt's token source, whose registered
 * callback detaches that attempt's state handler and disposes its connection. A failed attempt
 * disposes its own connection and, when retry is set, calls itself again after a delay.
 */
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.HubsNode
{
  public partial class HubNodeClient : IHubNodeClient, IDisposable
  {
    public async Task<bool> TryConnectAsync(int delay = 0, bool retry = false)
    {
      bool result = false;

      //Cancelar o token se a thread atual está reconectando:
      if (connectionCTS != null)
      {
        connectionCTS.TryCancel();
        connectionCTS.Dispose();
      }
      connectionCTS = null;

      // A fresh source per attempt means the token captured by this attempt's handlers and
      // registration is cancelled only by the next call.
      connectionCTS = new CancellationTokenSource();

      var connectionToken = connectionCTS.Token;

      HubConnection hubConnection = null;
      bool connectFailed = false;

      try
      {
        connectionToken.ThrowIfCancellationRequested();

        if (delay > 0)
          await Task.Delay(delay, connectionToken);

        // The fetched token supplies both the server URL and the bearer value sent in the
        // Authorization header below.
        meetingToken = await GetAccessTokenAsync(connectionToken);

        hubConnection = new HubConnection(meetingToken.MeetingServerUrl) { TraceLevel = TraceLevels.None };

        var hubProxy = hubConnection.CreateHubProxy("MeetingHub");

        //AuthHubHttpBackupClient : https://github.com/SignalR/SignalR/issues/3878
        hubConnection.Headers.Add("Authorization", $"Bearer {meetingToken.Token}");

        // Any exception thrown while starting, within the 20-second limit, lands in the catch,
        // which disposes the half-built connection.
        await hubConnection.Start(new WebSocketTransport { ReconnectDelay = TimeSpan.FromSeconds(1) })
          .TimeoutAfter(TimeSpan.FromSeconds(20));

        IsConnected = true;

        var stateChange = new Action<StateChange>(state => StateChange(state, connectionToken));
        hubConnection.StateChanged += stateChange;

        // The handler is removed and the connection closed when this attempt's token is cancelled by the next call.
        connectionToken.Register(() =>
        {
          hubConnection.StateChanged -= stateChange;
          hubConnection.Dispose();
        });

        AddPagesEvents(hubProxy, connectionToken);
        AddDocumentsEvents(hubProxy, connectionToken);

        // Page and document events are wired before InitHubNodeAsync runs, and addon events only
        // after it completes.
        await InitHubNodeAsync(hubProxy, connectionToken);

        AddAddonEvents(hubProxy, connectionToken);

        this.hubProxy = hubProxy;

        result = true;
      }
      catch (Exception)
      {
        hubConnection?.Dispose();
        connectFailed = true;
      }

      // A retry happens only when this attempt failed, retry was requested and no newer call has
      // cancelled this token; it waits 5000 ms before connecting.
      if (connectFailed && !connectionToken.IsCancellationRequested && retry)
        await TryConnectAsync(5000, retry);

      return result;
    }
  }
}
