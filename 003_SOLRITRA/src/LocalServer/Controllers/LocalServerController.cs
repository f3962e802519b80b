/*
 * Web API endpoints that report the local server's current meeting identity and machine id, and
 * reset the server to a fresh meeting.
 */
using System;
using System.Threading;
using System.Web.Http;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.LocalServer.Services;
using UHWID;

namespace SOLRITRA.LocalServer.Controllers
{
    public class LocalServerController : ApiController
    {
        [HttpGet, Route("api/GetServerInfo")]
        public IHttpActionResult GetServerInfo(CancellationToken cancel)
        {
            var hasMeeting = false;

            // The settings service is disposed right after the lookup; StorageFolder falls back to
            // a path under the {Temp} token, and HasMeeting is true only when a subfolder named
            // after the current meeting id exists there.
            var settings = ServiceLocator.Default.Resolve<ISettingsService>();
            using (settings)
            {
                var platform = FileUtils.GetAbsolutePath(settings.TryGetValue("StorageFolder", "{Temp}\\SolritraServer\\"));
                var meetingId = LocalService.Default.MeetingId;
                hasMeeting = System.IO.Directory.Exists(System.IO.Path.Combine(platform, meetingId.ToString()));
            }

            return Ok(new { LocalService.Default.MeetingId, LocalService.Default.Name, UHWIDEngine.UID, LocalService.Default.MeetingShortId, HasMeeting = hasMeeting });
        }

        [HttpGet, Route("api/ResetServer")]
        public IHttpActionResult ResetServer(string meetingShortId = null, string moderatorPin = null, string clientPin = null, CancellationToken cancel = default(CancellationToken))
        {
            // Users are dropped before re-initializing with a new Guid and the given ids and pins,
            // any of which may be null; the response is the refreshed server info.
            LocalService.Default.DisconnectAllUsers();
            LocalService.Default.Initialize(Guid.NewGuid(), meetingShortId, moderatorPin, clientPin);

            return GetServerInfo(cancel);
        }
    }
}
