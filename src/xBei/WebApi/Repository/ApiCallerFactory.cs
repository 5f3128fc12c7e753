/*
 * Creates ApiCaller instances for the TokenService entry in ApiCallerSettings, each signing its
 * calls with a system-user JWT. While a request is running, the caller is pointed at that
 * request's scheme and host, so permission checks reach the server that received the request.
 * GenerateToken can also be called on its own with any claims.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using net.xBei.WebApi.Configurations;

namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 创建<see cref="ApiCaller"/>
    /// </summary>
    public class ApiCallerFactory(IHttpClientFactory httpClientFactory,
        IOptions<ApiCallerSettings> options,
        IHttpContextAccessor httpContextAccessor,
        ILogger<ApiCaller> logger)
    {
        /// <summary>
        /// 系统用户Token的有效期（秒）
        /// </summary>
        private const int SystemTokenExpires = 3600;

        /// <summary>
        /// Token服务，以系统用户身份调用
        /// </summary>
        public ApiCaller GetTokenService()
        {
            // First throws InvalidOperationException when no service entry is named TokenService.
            var settings = options.Value.Services.First(s => s.Name == "TokenService");
            // The token is passed as a delegate rather than a string, so it is created when
            // ApiCaller asks for it. Each token carries the system user's name and a 3600-second
            // lifetime.
            var caller = new ApiCaller(httpClientFactory.CreateClient(settings.Name), settings,
                () => GenerateToken([new Claim(ClaimTypes.Name, "ThisIsSystemUser")], settings.TokenSecret, SystemTokenExpires),
                logger);
            // Outside a request, for example in a background service, HttpContext is null and the
            // configured endpoint is kept.
            var request = httpContextAccessor.HttpContext?.Request;
            if (request != null)
            {
                caller.FixEndpoint(new Uri($"{request.Scheme}://{request.Host}"));
            }
            return caller;
        }

        /// <summary>
        /// 生成JwtToken（HS256），有效期为<paramref name="expires"/>秒
        /// </summary>
        public static string GenerateToken(IEnumerable<Claim> claims, string tokenSecret, int expires)
        {
            // The ASCII bytes of the secret form the HS256 key, and no issuer or audience is set.
            // The expiry counts from the current UTC time, so an expires value of 3600 ends one
            // hour later.
            var token = new JwtSecurityToken(
                claims: claims,
                expires: DateTime.UtcNow.AddSeconds(expires),
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(tokenSecret)), SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
