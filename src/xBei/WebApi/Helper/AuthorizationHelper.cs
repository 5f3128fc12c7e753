/*
 * Extension methods that read claims from a ClaimsPrincipal: the Sid claim is returned as stored,
 * and any named claim can be parsed to an int with a fallback.
 */
#nullable enable
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace net.xBei.WebApi.Helper
{
    public static class AuthorizationHelper
    {
        /// <summary>
        /// Returns null when the principal carries no Sid claim.
        /// </summary>
        public static string? GetSid(this ClaimsPrincipal user)
            => user.FindFirstValue(ClaimTypes.Sid);

        /// <summary>
        /// Returns defaultValue when the claim is missing, blank or not an int.
        /// </summary>
        public static int GetIntValue(this ClaimsPrincipal user, string claimType, int defaultValue)
        {
            string? value = user.FindFirstValue(claimType);
            return string.IsNullOrWhiteSpace(value) || !int.TryParse(value, out int result)
                ? defaultValue
                : result;
        }
    }
}
