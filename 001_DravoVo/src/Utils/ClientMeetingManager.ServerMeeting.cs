/*
 * Lets callers join a server meeting through a join delegate held on the class. When the local
 * meeting server is running, it can also post a JoinToMeeting message that carries that server's
 * address, meeting id and admin password. Both methods swallow every exception, so a failure shows
 * up only as a null result or as no message being sent.
 */
using System;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.AspNet.SignalR.Client;
using System.DirectoryServices.AccountManagement;
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Windows;
using NLog;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Windows.Media.Effects;
using Microsoft.AspNet.SignalR.Client.Http;
using System.Web;

namespace DravoVo.Utils
{
    public partial class ClientMeetingManager : StartableModuleBase
    {
        public async Task<Meeting> JoinToServerMeeting(string userName, string meetingId, string password)
        {
            try
            {
                // When no join handler has been assigned, callers get null, the same result as a
                // failed join, so the two cases look alike.
                if (internalJoinToServerMeeting != null)
                    return await internalJoinToServerMeeting.Invoke(userName, meetingId, password).ConfigureAwait(false);
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task CloseRemoteMeeting(bool openWhiteboard)
        {
            try
            {
                // Nothing is sent unless the local meeting server reports it is running, so
                // calling this while it is stopped does nothing.
                if (ServerMeetingManager.Default.IsRunning)
                {
                    var serverUrl = "http://127.0.0.1:8033";
                    var adminPassword = ServerMeetingManager.Default.AdminPassword;
                    var meetingId = ServerMeetingManager.Default.MeetingId;
                    var serverConnection = new ServerConnection() { ServerUrl = serverUrl, MeetingId = meetingId };
                    // The meeting server's admin password is passed as the PIN.
                    serverConnection.PIN = adminPassword;
                    // The last argument is the negation of openWhiteboard, so openWhiteboard true
                    // passes false.
                    await Messenger.Default.NotifyAsync("JoinToMeeting", serverConnection, true, null, CancellationToken.None, !openWhiteboard);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
