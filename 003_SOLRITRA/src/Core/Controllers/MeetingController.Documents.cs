/*
 * Serves three GET endpoints that find the caller's meeting from its identity and return a short
 * meeting view, its documents, or the number of documents, all fetched through MeetingHub. A
 * CodedException becomes a bad-request result carrying its error code and message, and any other
 * exception becomes a 500.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;

using SOLRITRA.Core.Http;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Hubs;
using System.Net.Http;
using System.Security.Principal;

namespace SOLRITRA.Core.Controllers
{
    public partial class MeetingController : ApiController
	{
		[Route("api/Meeting/GetShortMeeting")]
		[HttpGet]
		public async Task<IHttpActionResult> Get()
		{
			try
			{
				// A caller whose identity is not a MeetingConnectionIdentity yields null here, so
				// the next line throws and the general catch answers with a 500.
				var identity = User.Identity as MeetingConnectionIdentity;
				var result = await MeetingHub.GetServerMeetingShortAsync(identity.MeetingId);
				// Serialized with Meeting.JsonSettings, whereas Documents returns its result
				// through Ok and the default formatter.
				return Json(result, Meeting.JsonSettings);
			} catch (CodedException ce)
			{
				return new BadRequestFailureResult(Request, ce.ErrorCode, ce.Message);
			}
			catch (Exception e)
			{
				return InternalServerError();
			}
		}

		[Route("api/Meeting/GetDocuments")]
		[HttpGet]
		public async Task<IHttpActionResult> Documents()
		{
			try
			{
				var identity = User.Identity as MeetingConnectionIdentity;
				var result = await MeetingHub.GetServerMeetingDocumentsAsync(identity.MeetingId);
				return Ok(result);
			}
			catch (CodedException ce)
			{
				return new BadRequestFailureResult(Request, ce.ErrorCode, ce.Message);
			}
			catch (Exception e)
			{
				return InternalServerError();
			}
		}

		[Route("api/Meeting/GetDocumentsCount")]
		[HttpGet]
		public async Task<IHttpActionResult> DocumentsCount()
		{
			try
			{
				var identity = User.Identity as MeetingConnectionIdentity;
				var result = await MeetingHub.GetServerMeetingDocumentsAsync(identity.MeetingId);
				// Loads the same document data as Documents but returns only the count of Item1,
				// so a null Item1 gives 0.
				return Ok(result.Item1?.Count ?? 0);
			}
			catch (CodedException ce)
			{
				return new BadRequestFailureResult((Request), ce.ErrorCode, ce.Message);
			}
			catch (Exception e)
			{
				return InternalServerError();
			}

		}

	}
}
