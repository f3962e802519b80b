/*
 * Turns a meeting connection into a claims identity and reads it back. The first constructor
 * writes the meeting id and each non-null user value as one claim, plus one role claim per role.
 * The second copies the claims of an existing identity. MeetingId and User read the first claim of
 * each type, so any value that was null comes back as null.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Entities
{
    [Serializable]
    public class MeetingConnectionIdentity : GenericIdentity
    {
        public const string NameIdentifierClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
        public const string MeetingIdClaimType = "MeetingId";
        public const string UserIdClaimType = "UserId";
        public const string DeviceOsClaimType = "DeviceOs";
        public const string AppVersionClaimType = "AppVersion";
        public const string ApiVersionClaimType = "ApiVersion";

        /// <summary>
        /// The identity a meeting token carries: the user's nickname as its name, and the meeting,
        /// the device, the user's ids and versions and each role as claims.
        /// </summary>
        public MeetingConnectionIdentity(MeetingConnection connection)
            : base(connection.User?.UserNickname ?? string.Empty, "Bearer")
        {
            // A missing user is replaced by an empty one, so the meeting id claim is still added
            // and the name is an empty string.
            var user = connection.User ?? new MeetingUser();
            AddClaim(MeetingIdClaimType, connection.MeetingId.ToString());
            AddClaim(NameIdentifierClaimType, user.DeviceUniqueId);
            AddClaim(UserIdClaimType, user.UserId);
            AddClaim(DeviceOsClaimType, user.DeviceOs);
            AddClaim(AppVersionClaimType, user.AppVersion);
            AddClaim(ApiVersionClaimType, user.ApiVersion);
            // RoleClaimType is the identity's own role type, so role checks made through a
            // principal holding this identity match these claims.
            user.Roles?.ForEach(role => AddClaim(RoleClaimType, role));
        }

        /// <summary>
        /// Rebuilds the identity from the claims a resolved token holds.
        /// </summary>
        public MeetingConnectionIdentity(ClaimsIdentity identity)
            : base(identity.Name ?? string.Empty, identity.AuthenticationType ?? "Bearer")
        {
            // Claims of the source's name type are skipped because the base constructor has
            // already added a name claim from identity.Name.
            AddClaims(identity.Claims.Where(c => c.Type != identity.NameClaimType));
        }

        private void AddClaim(string type, string value)
        {
            // Null values are dropped because a Claim cannot be built with a null value, and the
            // readers then find no claim.
            if (value != null)
                AddClaim(new Claim(type, value));
        }

        public Guid MeetingId
        {
            get
            {
                // When no meeting id claim exists, Converter.ToGuid is passed null.
                return Converter.ToGuid(this.Claims?.FirstOrDefault(c => c.Type == MeetingIdClaimType)?.Value);
            }
        }

        public MeetingUser User
        {
            get
            {
                return new MeetingUser()
                {
                    UserNickname = this.Name,
                    DeviceUniqueId = this.Claims?.FirstOrDefault(c => c.Type == NameIdentifierClaimType)?.Value,
                    DeviceOs = this.Claims?.FirstOrDefault(c => c.Type == DeviceOsClaimType)?.Value,
                    UserId = this.Claims?.FirstOrDefault(c => c.Type == UserIdClaimType)?.Value,
                    AppVersion = this.Claims?.FirstOrDefault(c => c.Type == AppVersionClaimType)?.Value,
                    ApiVersion = this.Claims?.FirstOrDefault(c => c.Type == ApiVersionClaimType)?.Value,
                    Roles = this.Claims?.Where(c => c.Type == RoleClaimType).Select(c => c.Value).ToList(),
                };
            }
        }
    }
}
