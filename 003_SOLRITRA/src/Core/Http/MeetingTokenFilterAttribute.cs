/*
 * Authenticates Web API requests that carry a bearer meeting token and sets the validated identity
 * as the request principal. Settings decide whether HTTPS is required and whether per-IP error
 * counting applies. The checks then run in a fixed order: scheme, header present, Bearer scheme,
 * non-empty token, IP error limit, token validation. Any failure becomes an
 * UnauthorizedFailureResult carrying a short code such as A01 or A08.
 */
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;

namespace SOLRITRA.Core.Http
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class MeetingTokenFilterAttribute : Attribute, IAuthenticationFilter
    {
        public Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var request = context.Request;

            try
            {
                bool ipBlockEnabled;
                bool requireHttps;
                // Settings are read on every call, and the service is disposed before any check
                // runs; a missing flag counts as false.
                using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
                {
                    ipBlockEnabled = settingsService.TryGetValue<bool>("IPBlockEnabled", false);
                    requireHttps = settingsService.TryGetValue<bool>("RequireHttps", false);
                }

                // Require HTTPS
                if (requireHttps)
                {
                    var schema = request?.RequestUri?.Scheme;
                    if (schema != Uri.UriSchemeHttps)
                        throw new CodedException("A00", "HTTPS required");
                }

                // Validate token
                var clientAuthorization = request?.Headers?.Authorization;

                if (clientAuthorization == null)
                    throw new CodedException("A01", "Authorization header required");

                if (string.Equals("Bearer", request?.Headers?.Authorization?.Scheme, StringComparison.OrdinalIgnoreCase) == false)
                    throw new CodedException("A02", "Authorization scheme not supported");

                var authToken = request?.Headers?.Authorization?.Parameter;

                if (string.IsNullOrEmpty(authToken))
                    throw new CodedException("A07", "Missing token");

                // The IP limit is only consulted once the header is well formed, and malformed
                // headers never add to the IP's error count.
                if (ipBlockEnabled)
                {
                    if (request.HasIpExceededErrors())
                        throw new CodedException("A06", "Maximum exceeded errors for your IP");
                }

                MeetingConnectionIdentity identity;
                try
                {
                    using (var meetingTokenValidator = ServiceLocator.Default.Resolve<IMeetingTokenValidator>())
                        identity = meetingTokenValidator.ValidateMeetingToken(authToken, request.GetClientIpAddress());

                    if (identity == null)
                        throw new UnauthorizedAccessException();
                }
                catch (Exception ex)
                {
                    if (ipBlockEnabled) request.IncreaseIpErrors();
                    if (ex is CodedException) throw;
                    throw new CodedException("A08", "Token not valid");
                }

                // A null Roles list gives a principal with no roles. A null User throws here and
                // ends in the generic internal-error result.
                var principal = new GenericPrincipal(identity, identity.User.Roles?.ToArray());
                context.Principal = principal;
            }
            catch (CodedException cex)
            {
                context.ErrorResult = new UnauthorizedFailureResult(request, cex.ErrorCode, cex.Message);
            }
            catch (Exception)
            {
                // Unexpected failures, such as settings or service resolution throwing, give an
                // empty code and a generic message.
                context.ErrorResult = new UnauthorizedFailureResult(request, string.Empty, "Internal Server Error");
            }

            return Task.CompletedTask;
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            // The existing result is passed in with the Bearer scheme rather than being discarded.
            context.Result = new AuthenticationResultWithChallenge("Bearer", context.Request, context.Result);
            return Task.CompletedTask;
        }

        public bool AllowMultiple { get { return false; } }
    }
}
