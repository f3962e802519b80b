/*
 * Protects and unprotects OAuth access token bytes through ASP.NET MachineKey, so tokens depend on
 * the machine key configuration and the fixed purpose list below.
 */
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.OAuth;
using System.Web.Security;

namespace SOLRITRA.Core.Http
{
    public class OAuthAuthorizationProtector : IDataProtector
    {
        public OAuthAuthorizationProtector()
        {
        }

        /// <summary>
        /// Unprotect only succeeds with the same purpose strings used to protect; changing any
        /// entry makes previously issued tokens unreadable.
        /// </summary>
        private static readonly string[] purpose =
            new string[]
            {
                typeof(OAuthAuthorizationServerMiddleware).Namespace,
                "Access_Token",
                "v1"
            };

        public byte[] Protect(byte[] userData)
        {
            return MachineKey.Protect(userData, purpose);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return MachineKey.Unprotect(protectedData, purpose);
        }

    }
}
