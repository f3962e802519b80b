/*
 * Authenticates meeting API requests by running the Authorization header through a fixed chain of
 * checks: HTTPS, header and scheme, token present, per-IP error limit, HMAC signature, nonce
 * reuse, then timestamp window. Each failing check throws a CodedException, and the catch blocks
 * turn it into an UnauthorizedFailureResult on the context instead of letting it escape. A request
 * that passes every check gets an anonymous principal. Nonces are shared across requests through
 * the process-wide MemoryCache, and IP error counts through the request extension methods.
 * ChallengeAsync later wraps whatever result the pipeline produced so the response carries a
 * SOLRITRA challenge.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using System.Runtime.Caching;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;

namespace SOLRITRA.Core.Http
{
    /// <summary>
    /// Authentication filter for meetings.
    /// Header: Authorization SOLRITRA signed token, checked for signature, nonce reuse and timestamp.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class MeetingAuthFilterAttribute : Attribute, IAuthenticationFilter
    {
        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var request = context.Request;
            try
            {
                bool ipBlockEnabled;
                bool requireHttps;

                // Both settings default to false when missing, and the service is disposed before
                // any check runs.
                using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
                {
                    ipBlockEnabled = settingsService.TryGetValue("IPBlockEnabled", false);
                    requireHttps = settingsService.TryGetValue("RequireHttps", false);
                }

                //Force https
                if (requireHttps && request?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                    throw new CodedException("A00", "HTTPS required");

                if (request.Headers?.Authorization == null)
                    throw new CodedException("A01", "Authorization header required");

                var scheme = "SOLRITRA";
                if (!string.Equals(scheme, request.Headers?.Authorization?.Scheme, StringComparison.OrdinalIgnoreCase))
                    throw new CodedException("A02", "Authorization scheme not supported");

                var authHeaderString = request?.Headers?.Authorization?.Parameter;
                if (string.IsNullOrWhiteSpace(authHeaderString))
                    throw new CodedException("A07", "Missing token");

                // Placed before signature validation, so a blocked IP is refused without that
                // work, while only signature failures below add to its error count.
                if (ipBlockEnabled && request.HasIpExceededErrors())
                    throw new CodedException("A06", "Maximum exceeded errors for your IP");

                var meetingAuthRequest = new MeetingAuthRequest(request);
                // The result is a bool: true only when the signature computed with the shared key
                // matches.
                var token = await meetingAuthRequest.ValidateSignatureAsync(HMacAuthUtils.SharedKey);

                if (!token)
                {
                    if (ipBlockEnabled)
                        request.IncreaseIpErrors();
                    throw new CodedException("A03", "Invalid Authorization header");
                }

                // The prefix keeps nonce entries apart from other entries in the shared default
                // cache.
                var nonceKey = string.Format("NONCE[{0}]", meetingAuthRequest.Nonce);
                var memoryCache = MemoryCache.Default;

                // A nonce may be used once in the last 120 minutes, which covers the full timestamp
                // window of 60 minutes either side of now. The cache is process-local, so
                // the record does not carry across servers or restarts.
                if (memoryCache.Contains(nonceKey, null))
                    throw new CodedException("A04", "Nonce already used");

                // NotRemovable stops memory pressure from evicting the record before its 120
                // minutes are up.
                var policy = new CacheItemPolicy
                {
                    Priority = CacheItemPriority.NotRemovable,
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(120.0)
                };

                // The nonce is stored before the timestamp check, so a request later rejected for
                // its timestamp still uses up its nonce.
                memoryCache.Add(new CacheItem(nonceKey, meetingAuthRequest.Nonce), policy);

                // TimeStamp is Unix seconds. If the server's UTC time is 10:00 and this decodes to
                // 08:59, the difference is 61 minutes and A05 is thrown; Math.Abs rejects clocks
                // that are ahead as well as behind.
                var unixDateStarted = DateTimeOffset.FromUnixTimeSeconds(meetingAuthRequest.TimeStamp);
                var timeDifference = DateTimeOffset.UtcNow - unixDateStarted;

                if (Math.Abs(timeDifference.TotalMinutes) > 60)
                    throw new CodedException("A05", "Invalid Timespan, check your system time");

                // The identity name is a fresh random GUID and the principal has no roles, so only
                // "authenticated" is conveyed.
                var identity = new GenericIdentity(Guid.NewGuid().ToString());
                var principal = new GenericPrincipal(identity, null);
                context.Principal = principal;
            }
            catch (CodedException c)
            {
                context.ErrorResult = new UnauthorizedFailureResult(request, c.ErrorCode, c.Message);
            }
            catch (Exception)
            {
                // Any other exception gets an empty code and a fixed message, so exception details
                // are not sent to the client.
                context.ErrorResult = new UnauthorizedFailureResult(request, string.Empty, "Internal Server Error");
            }
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            // Wraps the existing result so that an SOLRITRA challenge is added to the response.
            context.Result = new AuthenticationResultWithChallenge("SOLRITRA", context.Request, context.Result);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Kept false to match the AttributeUsage declaration above.
        /// </summary>
        public bool AllowMultiple => false;
    }
}
