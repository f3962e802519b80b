/*
 * Exposes moderator-only endpoints under api/PowerMeeting that act on the meeting named by the
 * caller's MeetingConnectionIdentity. Each action reads the meeting id from that identity and
 * hands the work to MeetingHub or to a service resolved from ServiceLocator.Default. A
 * CodedException becomes a bad-request result carrying its error code; any other exception becomes
 * a 500. UpdateMeetingData replaces the stored meeting JSON: it stamps the meeting id onto nested
 * items, disposes the live hub meeting, finds files the previous stored JSON referenced but the
 * new one does not, deletes them, then writes the new JSON.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Windows;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Hubs;

namespace SOLRITRA.Core.Controllers
{
  [MeetingTokenFilter]
  public class PowerMeetingController : ApiController
  {
    [ActionName("InitializeMeeting")]
    [Route("api/PowerMeeting/InitializeMeeting")]
    [Authorize(Roles = "Moderator")]
    [HttpGet]
    public IHttpActionResult InitializeMeeting([FromUri] int width, [FromUri] int height)
    {
      try
      {
        var identity = User.Identity as MeetingConnectionIdentity;
        // System.Windows.Size throws ArgumentException for a negative width or height, so such a
        // query ends in the 500 branch. Whatever InitializeMeeting returns becomes the 200 body.
        var inited = MeetingHub.InitializeMeeting(identity.MeetingId, new Size(width, height));
        return Ok(inited);
      }
      catch (CodedException ex)
      {
        return new BadRequestFailureResult(Request, ex.ErrorCode, ex.Message);
      }
      catch (Exception)
      {
        return InternalServerError();
      }
    }

    /// <summary>
    /// The identifier is an optional route segment, so a POST without it passes null. force is not
    /// in the route and defaults to false.
    /// </summary>
    [Route("api/PowerMeeting/SetMeetingWebinarInfo/{webinarIdentifier?}")]
    [HttpPost]
    [Authorize(Roles = "Moderator")]
    public async Task<HttpResponseMessage> SetMeetingWebinarInfo(string webinarIdentifier = null, bool force = false, CancellationToken cancel = default(CancellationToken))
    {
      try
      {
        var identity = User.Identity as MeetingConnectionIdentity;
        // The resolved service is disposed as soon as the call completes, so each request gets its
        // own instance.
        using (var webinarService = ServiceLocator.Default.Resolve<IWebinarService>())
          await webinarService.SetMeetingWebinarStartedAsync(identity.MeetingId, webinarIdentifier, force, cancel);
        return Request.CreateResponse(HttpStatusCode.OK);
      }
      catch (CodedException ex)
      {
        return new BadResponseMessage(ex.ErrorCode, ex.Message);
      }
      catch (Exception)
      {
        return Request.CreateResponse(HttpStatusCode.InternalServerError);
      }
    }

    [Route("api/PowerMeeting/SetMeetingWebinarSettings")]
    [HttpPost]
    [Authorize(Roles = "Moderator")]
    public async Task<HttpResponseMessage> SetMeetingWebinarSettings([FromBody] WebinarSettingsInfo settings, CancellationToken cancel = default(CancellationToken))
    {
      try
      {
        var identity = User.Identity as MeetingConnectionIdentity;
        using (var webinarService = ServiceLocator.Default.Resolve<IWebinarService>())
          await webinarService.SetMeetingWebinarSettingsAsync(identity.MeetingId, settings, cancel);
        return Request.CreateResponse(HttpStatusCode.OK);
      }
      catch (CodedException ex)
      {
        return new BadResponseMessage(ex.ErrorCode, ex.Message);
      }
      catch (Exception)
      {
        return Request.CreateResponse(HttpStatusCode.InternalServerError);
      }
    }

    [Route("api/PowerMeeting/UpdateMeetingData")]
    [HttpPost]
    [ActionName("UpdateMeetingData")]
    [Authorize(Roles = "Moderator")]
    public async Task<HttpResponseMessage> UpdateMeetingData(ServerMeeting data, CancellationToken cancel = default(CancellationToken))
    {
      try
      {
        var identity = User.Identity as MeetingConnectionIdentity;
        // Returns 403 when there is no meeting identity, or when the body names a different
        // meeting than the token does.
        if (identity == null || identity.MeetingId != data.MeetingId)
          return Request.CreateResponse(HttpStatusCode.Forbidden);

        // Validation runs before any state changes. If it throws, nothing is disposed, deleted or
        // written.
        using (var meetingService = ServiceLocator.Default.Resolve<IMeetingService>())
          await meetingService.ValidateMeetingAsync(data.MeetingId);

        // Pages and Documents may be null and are then skipped. Each page's Elements is
        // dereferenced without a check.
        data.Pages?.Values.ForEach(p =>
        {
          p.MeetingId = data.MeetingId;
          p.Elements.Values.ForEach(el => el.MeetingId = data.MeetingId);
        });
        data.Documents?.ForEach(d => d.MeetingId = data.MeetingId);

        // The live hub meeting is torn down before the stored copy is replaced.
        MeetingHub.DisposeMeeting(data.MeetingId);

        ServerMeeting oldData = null;
        using (var fs = ServiceLocator.Default.Resolve<IMeetingFileServer>())
        {
          // The meeting id is passed as both identifiers. A missing file or null Item2 leaves
          // oldData null, so nothing is deleted.
          var oldMeetingBytes = await fs.GetMeetingFileAsync(data.MeetingId, data.MeetingId, cancel);

          if (oldMeetingBytes?.Item2 != null)
          {
            var returnedOldMeetingBytes = oldMeetingBytes.Item2;
            oldData = JsonConvert.DeserializeObject<ServerMeeting>(Encoding.UTF8.GetString(returnedOldMeetingBytes));
          }
        }

        var newFilesIds = data.GetAllMeetingFileIds();
        var oldFilesIds = oldData?.GetAllMeetingFileIds();
        // Example: old ids {a,b,c} and new ids {b} give {a,c}. If newFilesIds is null, Contains
        // yields null, which is not true, so every old id is deleted.
        var filesToDelete = oldFilesIds?.Where(id => newFilesIds?.Contains(id) != true).ToArray();

        var meetingFileInfo = new MeetingFileServerInfo
        {
          FileId = data.MeetingId,
          DeviceUniqueId = Guid.NewGuid().ToString("N"),
          Name = "meeting.json",
          FileType = FileType.Meeting
        };

        string meetingData = JsonConvert.SerializeObject(data);
        var meetingBytes = Encoding.UTF8.GetBytes(meetingData);

        using (var fs = ServiceLocator.Default.Resolve<IMeetingFileServer>())
        {
          if (filesToDelete != null)
          {
            if (filesToDelete.Length > 0)
            {
              await fs.DeleteMeetingFilesAsync(data.MeetingId, filesToDelete);
            }
          }

          // The write follows the deletion. If the deletion throws, the new JSON is not stored,
          // even though the hub meeting was already disposed.
          await fs.SetMeetingFileAsync(meetingFileInfo, data.MeetingId, meetingBytes);
        }

        return Request.CreateResponse(HttpStatusCode.OK);
      }
      catch (CodedException ex)
      {
        return new BadResponseMessage(ex.ErrorCode, ex.Message);
      }
      catch (Exception)
      {
        return Request.CreateResponse(HttpStatusCode.InternalServerError);
      }
    }
  }
}
