/*
 * Serves two moderator-only GET endpoints that fetch data for the caller's meeting. Each action
 * takes the meeting id from the request's identity and resolves a disposable meeting auth manager
 * from the service locator. It awaits the manager's async call with the request's cancellation
 * token and returns the result as 200 OK. A coded exception becomes a bad request that carries its
 * error code and message. Any other exception becomes a plain bad request, and only the
 * shared-link action logs it.
 */
using System;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;

namespace SOLRITRA.Core.Controllers
{
    /// <summary>
    /// Being on the class, this filter applies to both actions.
    /// </summary>
    [MeetingTokenFilter]
    public class PowerAuthController : ApiController
    {
        [HttpGet]
        [Route("api/PowerAuth/GetClientPin")]
        [Authorize(Roles = "Moderator")]
        [ActionName("GetClientPin")]
        public async Task<IHttpActionResult> GetClientPin(CancellationToken cancel)
        {
            try
            {
                var identity = User.Identity as MeetingConnectionIdentity;
                // The using block disposes the manager once the awaited call completes, or when it
                // throws.
                using (var meetingAuthManager = ServiceLocator.Default.Resolve<IMeetingAuthManager>())
                {
					string response = await meetingAuthManager.GetClientPinAsync(identity.MeetingId, cancel);
                    return Ok(response);
                }
            }
            catch (CodedException cex)
            {
                // This catch comes before the general one, so the client gets the coded error
                // rather than an empty bad request.
                return new BadRequestFailureResult(Request, cex.ErrorCode, cex.Message);
            }
            catch (Exception)
            {
                return BadRequest();
            }
        }
        

        [HttpGet]
        [Route("api/PowerAuth/GetMeetingSharedLink")]
        [Authorize(Roles = "Moderator")]
        [ActionName("GetMeetingSharedLink")]
        public async Task<IHttpActionResult> GetMeetingSharedLink(CancellationToken cancel)
        {
            try
            {
                var identity = User.Identity as MeetingConnectionIdentity;
                // Declared outside the using block so the result is still in scope after the
                // manager is disposed.
                Tuple<string, string, string> meetingSharedLinkData = null;
                using (var meetingAuthManager = ServiceLocator.Default.Resolve<IMeetingAuthManager>())
                {
                    meetingSharedLinkData = await meetingAuthManager.GetMeetingSharedLinkAsync(identity.MeetingId, cancel);
                }
                return Ok(meetingSharedLinkData);
            }
            catch (CodedException cex)
            {
                return new BadRequestFailureResult(Request, cex.ErrorCode, cex.Message);
            }
            catch (Exception e)
            {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                // The null-conditional call skips logging when the locator returns no logger.
                logger?.Error(e);

                return BadRequest();
            }
        }
    }
}
