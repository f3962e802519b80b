// Stand-in for Microsoft.Owin.Security (not served): writes a ticket (identity, claims, properties) to
// bytes, protects them with the given IDataProtector and encodes them as URL-safe base64 text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Text;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security.DataHandler
{
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private const int FormatVersion = 1;
        private readonly IDataProtector protector;

        public TicketDataFormat(IDataProtector protector)
        {
            this.protector = protector ?? throw new ArgumentNullException(nameof(protector));
        }

        public string Protect(AuthenticationTicket data)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    Write(writer, data);
                var protectedData = protector.Protect(stream.ToArray());
                return Convert.ToBase64String(protectedData).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                if (string.IsNullOrEmpty(protectedText))
                    return null;
                var text = protectedText.Replace('-', '+').Replace('_', '/');
                text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
                var userData = protector.Unprotect(Convert.FromBase64String(text));
                if (userData == null)
                    return null;
                using (var reader = new BinaryReader(new MemoryStream(userData), Encoding.UTF8))
                    return Read(reader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Write(BinaryWriter writer, AuthenticationTicket ticket)
        {
            var identity = ticket.Identity;
            writer.Write(FormatVersion);
            writer.Write(identity.AuthenticationType ?? string.Empty);
            writer.Write(identity.NameClaimType);
            writer.Write(identity.RoleClaimType);
            var claims = new List<Claim>(identity.Claims);
            writer.Write(claims.Count);
            foreach (var claim in claims)
            {
                writer.Write(claim.Type);
                writer.Write(claim.Value);
                writer.Write(claim.ValueType);
                writer.Write(claim.Issuer);
                writer.Write(claim.OriginalIssuer);
            }
            writer.Write(ticket.Properties.Dictionary.Count);
            foreach (var pair in ticket.Properties.Dictionary)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value ?? string.Empty);
            }
        }

        private static AuthenticationTicket Read(BinaryReader reader)
        {
            if (reader.ReadInt32() != FormatVersion)
                return null;
            var authenticationType = reader.ReadString();
            var nameClaimType = reader.ReadString();
            var roleClaimType = reader.ReadString();
            var claims = new List<Claim>();
            for (int i = reader.ReadInt32(); i > 0; i--)
                claims.Add(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
            var identity = new ClaimsIdentity(claims, authenticationType.Length == 0 ? null : authenticationType, nameClaimType, roleClaimType);
            var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = reader.ReadInt32(); i > 0; i--)
                dictionary[reader.ReadString()] = reader.ReadString();
            return new AuthenticationTicket(identity, new AuthenticationProperties(dictionary));
        }
    }
}
