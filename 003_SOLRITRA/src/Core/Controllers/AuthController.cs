/*
 * Issues a meeting token to a guest from the posted meeting data, using a meeting auth manager
 * resolved per request. A non-null token is returned with 200 and clears the request's IP error
 * record. Any failure increases the IP error count and answers 401, carrying the error code and
 * message when it is a CodedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Services;

namespace SOLRITRA.Core.Controllers
{
	/// <summary>
	/// Deliver authentication token to guests
	/// </summary>
	[Authorize]
	public class AuthController : ApiController
	{
		/// <summary>
		/// Validates meetingID, guestName and PIN and generates authentication token
		/// </summary>
		[HttpPost]
		[Route("api/Auth")]
		[MeetingAuthFilter]
		public async Task<IHttpActionResult> Post([FromBody] MeetingAuthData data, CancellationToken cancel)
		{
			try
			{
				using (var dataValidator = ServiceLocator.Default.Resolve<IMeetingAuthManager>())
				{
					var result = await dataValidator.CreateMeetingTokenAsync(data.MeetingId, data.MeetingPin, data.Nickname, data.DeviceUniqueId, data.DeviceOs, data.AppVersion, data.ApiVersion, data.UserId, cancel);
					// A null token is turned into a coded failure so it takes the same 401 path as
					// other coded errors.
					if (result == null)
						throw new CodedException("A09", "Meeting not valid");

					Request?.ClearErrors();

					return Ok(result);
				}
			}
			catch (CodedException ex)
			{
				Request?.IncreaseIpErrors();

				return new UnauthorizedFailureResult(Request, ex.ErrorCode, ex.Message);
			}
			catch (Exception)
			{
				Request?.IncreaseIpErrors();

				return Unauthorized();
			}
		}
	}
}
