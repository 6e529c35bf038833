// Stand-in for Microsoft's cloud: the signing key of the tokens it issues (RS256) and their validation.
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace MicrosoftCloud
{
    public static class Tokens
    {
        private static readonly RsaSecurityKey Key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        private static readonly JsonWebTokenHandler Handler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };

        /// <summary>A signed JWT with the claims given (iss, aud, nbf, iat and exp added).</summary>
        public static string Issue(string issuer, string audience, IDictionary<string, object> claims, TimeSpan lifetime)
        {
            var now = DateTime.UtcNow;
            return Handler.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Audience = audience,
                Claims = claims,
                IssuedAt = now,
                NotBefore = now.AddMinutes(-5),
                Expires = now.Add(lifetime),
                SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.RsaSha256),
            });
        }

        /// <summary>The claims of a token this stand-in signed that has not expired; null for any other.</summary>
        public static ClaimsIdentity Validate(string token)
        {
            var result = Handler.ValidateTokenAsync(token, new TokenValidationParameters
            {
                IssuerSigningKey = Key,
                ValidateIssuer = false,
                ValidateAudience = false,
            }).Result;
            return result.IsValid ? result.ClaimsIdentity : null;
        }

        /// <summary>The claims of the request's bearer token, or null.</summary>
        public static ClaimsIdentity FromRequest(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Validate(header.Substring(7).Trim()) : null;
        }

        /// <summary>The public signing key as a JSON Web Key Set, with extra members per key (e.g. endorsements).</summary>
        public static object KeySet(IDictionary<string, object> extra = null)
        {
            var parameters = Key.Rsa.ExportParameters(false);
            var key = new Dictionary<string, object>
            {
                ["kty"] = "RSA",
                ["use"] = "sig",
                ["kid"] = Key.KeyId,
                ["n"] = Base64UrlEncoder.Encode(parameters.Modulus),
                ["e"] = Base64UrlEncoder.Encode(parameters.Exponent),
            };
            foreach (var pair in extra ?? new Dictionary<string, object>())
            {
                key[pair.Key] = pair.Value;
            }
            return new { keys = new[] { key } };
        }
    }
}
