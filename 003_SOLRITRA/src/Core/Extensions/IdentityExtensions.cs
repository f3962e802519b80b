/*
 * Reports whether an identity is an authenticated claims identity whose identity-provider claim
 * names ASP.NET Identity.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Principal;

namespace SOLRITRA.Core.Extensions
{
	public static class IdentityExtensions
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsAspNetUser(this IIdentity identity)
		{
			ClaimsIdentity claimsIdentity = identity as ClaimsIdentity;
			if (claimsIdentity == null || !claimsIdentity.IsAuthenticated || claimsIdentity.Claims == null)
				return false;

			// Only the first identity-provider claim counts; if there is none the value is null
			// and the comparison below gives false.
			string getType = claimsIdentity.Claims.FirstOrDefault(c => String.Equals(c.Type, "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", StringComparison.OrdinalIgnoreCase))?.Value;
			return String.Equals(getType, "ASP.NET Identity", StringComparison.OrdinalIgnoreCase);
		}
	}
}
