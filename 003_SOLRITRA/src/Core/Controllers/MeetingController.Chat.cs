/*
 * Serves meeting chat over Web API: it pages chat history, downloads a user's avatar and checks
 * whether a file of a given size can be posted. Each action resolves its service from
 * ServiceLocator inside a using block, so the service is disposed once the request finishes. The
 * meeting and device come from the caller's identity, not from request parameters. A
 * CodedException becomes a 400 carrying its error code and message, and any other exception
 * becomes a 500.
 */
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;

namespace SOLRITRA.Core.Controllers
{
    public partial class MeetingController : ApiController
    {
        /// <summary>
        /// 获取聊天历史
        /// </summary>
        /// <param name="startMessageId"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        [Route("api/Meeting/GetChatHistory")]
        [HttpGet]
        public async Task<IHttpActionResult> GetChatHistory(
            Guid? startMessageId = null, int? length = null, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                // If the identity is not a MeetingConnectionIdentity, as yields null, the
                // dereference below throws, and the general catch returns 500.
                var connectionUserIdentity = this.User.Identity as MeetingConnectionIdentity;

                using (var service = ServiceLocator.Default.Resolve<IMeetingChatService>())
                {
                    // startMessageId and length pass through unchanged, nulls included, so any
                    // default starting point or page size is left to the service.
                    var result = await service.GetChatHistoryAsync(
                        connectionUserIdentity.MeetingId,
                        startMessageId,
                        length,
                        cancel);

                    return this.Ok(result);
                }
            }
            catch (CodedException ex)
            {
                // Clients receive the coded error rather than a generic failure, so they can
                // branch on the code.
                return new BadRequestFailureResult(
                    this.Request,
                    ex.ErrorCode,
                    ex.Message);
            }
            catch (Exception)
            {
                return this.InternalServerError();
            }
        }

        [Route("api/Meeting/GetUserAvatar/{userId}")]
        [HttpGet]
        public async Task<HttpResponseMessage> GetChatUserAvatar(
            string userId, CancellationToken cancel)
        {
            try
            {
                Tuple<byte[], string> avatarData = null;
                // A null or empty userId skips the lookup and leaves avatarData null, which
                // produces a 404.
                if (!string.IsNullOrEmpty(userId))
                {
                    using (var service = ServiceLocator.Default.Resolve<IMeetingChatService>())
                    {
                        avatarData = await service.GetChatUserAvatarAsync(userId, cancel);
                    }
                }

                HttpResponseMessage result;
                if (avatarData != null)
                {
                    result = new HttpResponseMessage(HttpStatusCode.OK);

                    // Item1 holds the avatar bytes, and StreamContent sends them as the response
                    // body.
                    var stream = new MemoryStream(avatarData.Item1);
                    result.Content = new StreamContent(stream);
                    result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    // The download name is "user" followed by Item2; if Item2 were ".png", the
                    // name would be "user.png".
                    result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                    {
                        FileName = "user" + avatarData.Item2,
                    };
                }
                else
                {
                    result = new HttpResponseMessage(HttpStatusCode.NotFound);
                }
                return result;
            }
            catch (CodedException ex)
            {
                // This uses the same error mapping as the other actions, built as an
                // HttpResponseMessage because this action returns raw messages.
                return new BadResponseMessage(ex.ErrorCode, ex.Message);
            }
            catch (Exception)
            {
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        [Route("api/Meeting/Files/CanPostFile/{fileSize}")]
        [HttpGet]
        public async Task<IHttpActionResult> Quota(int fileSize, CancellationToken cancel)
        {
            try
            {
                var identity =
                    this.User.Identity as MeetingConnectionIdentity;

                using (var service =
                    ServiceLocator.Default.Resolve<IMeetingFileServer>())
                {
                    // No value is read back, so the call either completes, giving 200 with no
                    // body, or throws. The check is keyed by both the meeting and the caller's
                    // device.
                    await service.CheckIsInMeetingQuotaAsync(
                        identity.MeetingId,
                        identity.User.DeviceUniqueId,
                        fileSize,
                        cancel);

                    return this.Ok();
                }
            }
            catch (CodedException ex)
            {
                return new BadRequestFailureResult(
                    this.Request,
                    ex.ErrorCode,
                    ex.Message);
            }
            catch (Exception)
            {
                return this.InternalServerError();
            }
        }
    }
}
