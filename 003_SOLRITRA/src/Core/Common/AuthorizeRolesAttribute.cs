/*
 * Lets Web API authorization take several roles as separate arguments, joined with commas.
 */
using System.Linq;
using System.Web.Http;

namespace SOLRITRA.Core.Common
{
    public class AuthorizeRolesAttribute : AuthorizeAttribute
    {
        public AuthorizeRolesAttribute(params string[] roles) => Roles = string.Join(",", roles);
    }
}
