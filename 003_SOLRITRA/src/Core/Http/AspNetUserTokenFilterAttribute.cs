/*
 * Web API authentication filter that rejects a request unless HTTPS (when the RequireHttps setting
 * is on) and an authenticated ASP.NET user identity are present. Each failed check throws a
 * CodedException, which is turned into an UnauthorizedFailureResult on the context instead of
 * being rethrown. On success it sets nothing, so the pipeline continues. ChallengeAsync then adds
 * a Bearer challenge to whatever result is already set.
 */
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;

namespace SOLRITRA.Core.Http
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class AspNetUserTokenFilterAttribute : Attribute, IAuthenticationFilter
    {
        public Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var request = context.Request;

            try
            {
                bool requireHttps;

                // The settings service is disposed right after reading, so the HTTPS flag is
                // re-read on every request; a missing setting defaults to false.
                using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
                {
                    settingsService.TryGetValue<bool>("IPBlockEnabled", false);

                    requireHttps = settingsService.TryGetValue<bool>("RequireHttps", false);
                }

                // When HTTPS is required, a null request or URI also fails the check rather than
                // being allowed through.
                if (requireHttps && (request?.RequestUri == null || request.RequestUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new CodedException("A00", "HTTPS required");
                }

                if (!context.Principal.Identity.IsAuthenticated)
                {
                    throw new CodedException("A08", "Token not valid");
                }

                if (!context.Principal.Identity.IsAspNetUser())
                {
                    throw new CodedException("A08", "Token not valid");
                }
            }
            catch (CodedException exc)
            {
                context.ErrorResult = new UnauthorizedFailureResult(request, exc.ErrorCode, exc.Message);                
            }
            catch (Exception)
            {
                context.ErrorResult = new UnauthorizedFailureResult(request, string.Empty, "Internal Server Error");
            }

            return Task.CompletedTask;
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            // Wraps the existing result rather than replacing it, so an ErrorResult set during
            // authentication is kept.
            context.Result = new AuthenticationResultWithChallenge("Bearer", context.Request, context.Result);
            return Task.CompletedTask;
        }

        public bool AllowMultiple
        {
            get { return false; }
        }
    }
}
