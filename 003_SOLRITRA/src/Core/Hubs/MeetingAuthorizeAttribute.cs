/*
 * Guards SignalR hub access in two stages. At connect time it reads the IPBlockEnabled and
 * RequireHttps settings and takes a token from the "auth" query string or a Bearer Authorization
 * header. Except for negotiate requests, it then checks the token against the client IP and stores
 * the resulting identity as a principal under "server.User" in the request environment. Each hub
 * method call later requires that authenticated principal and rebuilds the caller context from the
 * same environment.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Owin;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using System;
using System.Security.Principal;
using SOLRITRA.Core.Services;

namespace SOLRITRA.Core.Hubs
{
	/// <summary>
	/// Provide protection of MeetingHub communication
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
	public class MeetingAuthorizeAttribute : AuthorizeAttribute
	{
		/// <inheritdoc />
		public override bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request)
		{
			bool IpBlockEnabled;
			bool requireHttps;

			using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
			{
				IpBlockEnabled = settingsService.TryGetValue("IPBlockEnabled", false);
				requireHttps = settingsService.TryGetValue("RequireHttps", false);
			}

			if (requireHttps)
			{
				if (request.Url.Scheme != Uri.UriSchemeHttps)
					return false;
			}

			// The query string wins; the Authorization header is read only when it gives no token.
			string token = request.QueryString["auth"];

			if (string.IsNullOrEmpty(token))
			{
				if (request.Headers == null || request.Headers["Authorization"] == null)
					return false;

				const string BearerTag = @"Bearer";
				string value = request.Headers["Authorization"];

				if (!value.StartsWith(BearerTag, StringComparison.OrdinalIgnoreCase))
					return false;

				// For example "Bearer abc" leaves " abc", trimmed to "abc"; a bare "Bearer" yields
				// an empty token, which is rejected below.
				token = value.Substring(BearerTag.Length)?.Trim();
			}

			if (string.IsNullOrEmpty(token))
				return false;

			// if IpBlock guard service is active and IP has errors -> returns false
			if (IpBlockEnabled == true)
			{
				if (request.HasIpExceededErrors())
					return false;
			}

			// Negotiate requests are let through once a token is present and the IP is not
			// blocked, without validating the token.
			if (IsNegotiationRequest(request))
				return true;

			MeetingConnectionIdentity data = null;

			try
			{
				string userIpAddress = request.GetClientIpAddress();

				using (var tokenOperator = ServiceLocator.Default.Resolve<IMeetingTokenValidator>())
				{
					data = tokenOperator.ValidateMeetingToken(token, userIpAddress);
				}

				if (data == null)
					throw new UnauthorizedAccessException();
			}
			catch
			{
				// IpBlock guard service is active: Store IP error
				if (IpBlockEnabled == true)
				{
					// Both a validator exception and a null identity count as an IP error, but
					// only when blocking is enabled.
					request.IncreaseIpErrors();
				}

				return false;
			}

			request.Environment["server.User"] = new GenericPrincipal(data, null);

			return true;
		}

		/// <inheritdoc />
		public override bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod)
		{
			var requestCaller = hubIncomingInvokerContext.Hub.Context;
			var requestEnvironment = requestCaller.Request.Environment;
			var requestPrincipal = requestEnvironment["server.User"] as GenericPrincipal;

			if (requestPrincipal == null || requestPrincipal.Identity == null || !requestPrincipal.Identity.IsAuthenticated)
			{
				return false;
			}

			// The new caller context wraps the same environment, so the hub sees the principal
			// stored at connection time.
			hubIncomingInvokerContext.Hub.Context = new HubCallerContext(new ServerRequest(requestEnvironment), requestCaller.ConnectionId);

			return true;
		}

		private static bool IsNegotiationRequest(IRequest request)
		{
			return request.LocalPath.EndsWith("/negotiate", StringComparison.OrdinalIgnoreCase);
		}
	}
}
