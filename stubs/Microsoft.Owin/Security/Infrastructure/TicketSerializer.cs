// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;

namespace Microsoft.Owin.Security.Infrastructure
{
    internal static class TicketSerializer
    {
        private const int Version = 1;

        /// <summary>
        /// Unlike Katana's TicketSerializer, which GZip-compresses its output and also keeps each
        /// claim's original issuer and the identity's bootstrap context, this writes plain
        /// uncompressed bytes under its own version number, and each claim read back takes its
        /// issuer as its original issuer.
        /// </summary>
        public static byte[] Serialize(AuthenticationTicket ticket)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Version);
                var identity = ticket.Identity;
                writer.Write(identity.AuthenticationType ?? string.Empty);
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                writer.Write(identity.Claims is ICollection<Claim> c ? c.Count : new List<Claim>(identity.Claims).Count);
                foreach (var claim in identity.Claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                }
                WriteProperties(writer, ticket.Properties);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadInt32() != Version)
                {
                    return null;
                }
                var identity = new ClaimsIdentity(null, reader.ReadString(), reader.ReadString(), reader.ReadString());
                for (var count = reader.ReadInt32(); count > 0; count--)
                {
                    identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
                }
                return new AuthenticationTicket(identity, ReadProperties(reader));
            }
        }

        public static byte[] SerializeProperties(AuthenticationProperties properties)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Version);
                WriteProperties(writer, properties);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static AuthenticationProperties DeserializeProperties(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                return reader.ReadInt32() == Version ? ReadProperties(reader) : null;
            }
        }

        private static void WriteProperties(BinaryWriter writer, AuthenticationProperties properties)
        {
            writer.Write(properties.Dictionary.Count);
            foreach (var pair in properties.Dictionary)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value ?? string.Empty);
            }
        }

        private static AuthenticationProperties ReadProperties(BinaryReader reader)
        {
            var properties = new AuthenticationProperties();
            for (var count = reader.ReadInt32(); count > 0; count--)
            {
                properties.Dictionary[reader.ReadString()] = reader.ReadString();
            }
            return properties;
        }
    }
}
