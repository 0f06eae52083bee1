/*
 * Decodes a JWT string to read its expiry and two custom user claims. The constructor parses once,
 * each getter reads the cached token, and a missing user claim yields an empty string.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace OAuth
{
    public class Token
    {
        private const string UserIdClaim = "https://claims.ecm.objective.com/uid";
        private const string UserNameClaim = "https://claims.ecm.objective.com/un";
        private JwtSecurityToken _securityToken;

        public static Token FromString(string token)
        {
            return new Token(token);
        }

        public Token(string token)
        {
            var handler = new JwtSecurityTokenHandler();
            _securityToken = handler.ReadToken(token) as JwtSecurityToken;
        }

        /// <summary>
        /// ValidTo is converted to UTC so IsExpired can compare it with UtcNow; a token whose
        /// expiry equals now is not yet expired.
        /// </summary>
        public DateTime GetExpirationTime() => _securityToken.ValidTo.ToUniversalTime();

        public bool IsExpired() => GetExpirationTime() < DateTime.UtcNow;

        public string GetUser() {
            var found = _securityToken.Payload.TryGetValue(UserNameClaim, out var un);
            return found ? un.ToString() : "";
        }

        public string GetUserId() {
            var found = _securityToken.Payload.TryGetValue(UserIdClaim, out var uid);
            return found ? uid.ToString() : "";
        }
    }
}
