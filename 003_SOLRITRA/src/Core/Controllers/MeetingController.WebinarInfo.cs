/*
 * Serves a meeting's webinar details over HTTP through a short-lived in-memory cache, and records
 * telemetry through a resolved service. The GET action keys the cache on the caller's meeting id.
 * On a miss it fetches from the webinar service, attaches a connect link and caches the result for
 * ten seconds. Both methods log exceptions through the site logger instead of throwing them, and
 * the action then answers Not Found.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using NLog;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using System.Windows;
using System.Collections.Generic;
using SOLRITRA.Core.Extensions;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Controllers
{
    using System.Runtime.Caching;

    /// <seealso cref="System.Web.Http.ApiController" />
    public partial class MeetingController : ApiController
    {
        [Route("api/Meeting/GetMeetingWebinarInfo")]
        [HttpGet]
        public async Task<IHttpActionResult> MeetingInfo(CancellationToken cancel)
        {
            var identifier = User.Identity as MeetingConnectionIdentity;

            try
            {
                // Lowercasing the id gives one cache entry per meeting, whatever the casing of the
                // id's string form.
                var key = "Webinar_" + identifier.MeetingId.ToString().ToLower();
                var now = DateTimeOffset.UtcNow;
                // Absolute expiry ten seconds from now, shared by the placeholder and the fetched
                // entry.
                var time = now.AddSeconds(10);
                var meetingInfo = MemoryCache.Default.Get(key) as MeetingWebinarInfo;
                if (meetingInfo == null)
                {
                    // MemoryCache.Add does not replace an existing key, so the entry is removed
                    // first. For up to ten seconds, other requests then find the empty placeholder
                    // and return it rather than starting their own fetch.
                    MemoryCache.Default.Remove(key);
                    MemoryCache.Default.Add(key, new MeetingWebinarInfo(), time);
                    using (var web = ServiceLocator.Default.Resolve<IWebinarService>())
                    {
                        meetingInfo = await web.GetMeetingWebinarInfoAsync(identifier.MeetingId, cancel);
                        meetingInfo.SharedLink = GenerateConnectUrl(identifier.MeetingId);
                    }

                    if (meetingInfo != null)
                    {
                        // Swaps the placeholder for the real data but keeps the original expiry
                        // rather than a fresh ten seconds.
                        MemoryCache.Default.Remove(key);
                        MemoryCache.Default.Add(key, meetingInfo, time);
                    }
                }

                return Ok(meetingInfo);
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
                logger?.Error(ex);
            }

            // Reached only after an exception has been logged.
            return NotFound();
        }

        /// <summary>
        /// 记录遥测类型数据.
        /// </summary>
        /// <param name="typeKey">遥测类型.</param>
        /// <param name="dataValue">要记录的数据.</param>
        /// <returns>表示异步数据记录的任务.</returns>
        public async Task AddTelemetry(TelemetryKeys typeKey, List<KeyValuePair<string, object>> dataValue)
        {
            try
            {
                using (ITelemetryService telemetryService = ServiceLocator.Default.Resolve<ITelemetryService>())
                {
                    // Awaiting inside the using keeps the service from being disposed until the
                    // telemetry write completes.
                    await Task.Run(() => telemetryService.AddTelemetryDataAsync(typeKey, dataValue, DateTimeOffset.Now));
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }
        }
    }
}
