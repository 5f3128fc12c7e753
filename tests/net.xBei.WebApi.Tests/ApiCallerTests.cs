/*
 * Exercises ApiCaller, obtained from ApiCallerFactory, against the shared in-process test app. It
 * checks how relative paths and the version placeholder become URLs, which bearer token is sent,
 * how HTTP statuses map onto ResponseData success, code and message, and how CatchAsync turns
 * caller failures into a response. Each test builds its own factory from in-memory settings that
 * point at the test app's base address.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Helper;
using net.xBei.WebApi.Repository;
using Xunit;

namespace net.xBei.WebApi.Tests
{
    public class ApiCallerTests
    {
        /// <summary>
        /// The token service of an app whose settings point at the test app's real address.
        /// </summary>
        private static async Task<ApiCaller> TokenServiceAsync()
        {
            var client = await TestApp.Shared;
            // The Services:0 keys bind the first list entry. The name must be TokenService because
            // GetTokenService looks the entry up by that name.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MicroServiceSettings:Services:0:Name"] = "TokenService",
                ["MicroServiceSettings:Services:0:Endpoint"] = client.BaseAddress.ToString(),
                ["MicroServiceSettings:Services:0:TokenSecret"] = TestApp.Secret,
            }).Build();
            // No request is running here, so HttpContext is null and the factory keeps the
            // configured endpoint.
            var services = new ServiceCollection().AddLogging().AddHttpClient().AddHttpContextAccessor().AddSingleton<ApiCallerFactory>();
            services.SetupConfigurations(configuration).Configure<ApiCallerSettings>();
            return services.BuildServiceProvider().GetRequiredService<ApiCallerFactory>().GetTokenService();
        }

        [Fact]
        public async Task Paths_and_bearer_token()
        {
            var caller = await TokenServiceAsync();
            // The test app's echo replies with the request path, the auth scheme and the token,
            // separated by spaces; the asserts below split them apart.
            var relative = (await caller.GetResultAsync("echo")).Data.Split(' ');
            // A bare relative path gets the /api/v1 prefix by default.
            Assert.Equal("/api/v1/echo", relative[0]);
            Assert.Equal("Bearer", relative[1]);
            // By default the caller sends the factory's own system-user JWT, recognised here by
            // its name claim.
            var claims = new JwtSecurityTokenHandler().ReadJwtToken(relative[2]).Claims;
            Assert.Equal("ThisIsSystemUser", claims.First(c => c.Type == ClaimTypes.Name).Value);

            // An explicit apiVersion and an explicit token replace both defaults.
            Assert.Equal("/api/v2/echo Bearer given", (await caller.GetResultAsync("echo", apiVersion: "v2", token: "given")).Data);
            // A path that starts with a slash keeps its own shape, and only {version} is filled
            // in, with v1.
            Assert.StartsWith("/x/v1/echo ", (await caller.GetResultAsync("/x/{version}/echo")).Data);
            // BuildUrl applies the rewrite delegate to the combined URL. The expected value shows
            // that the placeholder stays unfilled in this case.
            Assert.Equal(new Uri((await TestApp.Shared).BaseAddress, "/x/{version}/echo?a=1"), caller.BuildUrl("/x/{version}/echo", u => new Uri(u + "?a=1")));
        }

        /// <summary>
        /// Each row gives the status the test app returns, optional body text sent by query string,
        /// and the expected success, code and message prefix. A 400 with a JSON body keeps its own
        /// code 7 and message; a 400 with plain text gets code 999999 and the text as message.
        /// Statuses 401 and 403 both become 401 with the login message, and a 404 reports the
        /// method and URL.
        /// </summary>
        [Theory]
        [InlineData(200, null, true, 0, null)]
        [InlineData(204, null, false, -1, "未知错误")]
        [InlineData(400, null, false, 7, "bad")]
        [InlineData(400, "oops", false, 999_999, "oops")]
        [InlineData(401, null, false, 401, "需要登录")]
        [InlineData(403, null, false, 401, "需要登录")]
        [InlineData(404, null, false, 999_999, "未找到：[GET] http://")]
        [InlineData(500, null, false, 999_999, "Internal Server Error")]
        public async Task Status_mapping(int status, string text, bool success, int code, string message)
        {
            var caller = await TokenServiceAsync();
            // The text travels in the query string through the URL rewrite delegate; a null text
            // leaves the URL unchanged.
            var response = await caller.GetResultAsync($"status/{status}", text == null ? null : u => new Uri(u + "?text=" + text));
            Assert.Equal((success, code), (response.Success, response.Code));
            // Only the start of the message is compared, because the 404 text goes on with the
            // full address; null on either side counts as empty.
            Assert.StartsWith(message ?? "", response.Message ?? "");
            // Data is filled only when the call succeeds.
            Assert.Equal(success ? "ok" : null, response.Data);
        }

        [Fact]
        public async Task CatchAsync_turns_caller_failures_into_a_response_and_rethrows_others()
        {
            var caller = await TokenServiceAsync();
            // CatchAsync runs the delegate with this caller, and a successful result passes
            // through unchanged.
            var ok = await caller.CatchAsync(c => c.GetAsync<net.xBei.Models.json.ResponseData<string>>("status/200"));
            Assert.Equal((true, "ok"), (ok.Success, ok.Data.Data));
            var badText = await caller.CatchAsync(c => c.GetAsync<net.xBei.Models.json.ResponseData<string>>("status/400", u => new Uri(u + "?text=oops")));
            Assert.Equal((false, 999_999, "oops"), (badText.Success, badText.Code, badText.Message));
            // A 400 with text and a 401 come back as failed responses rather than exceptions, with
            // the same codes as in the status mapping above.
            var login = await caller.CatchAsync(c => c.GetAsync<object>("status/401"));
            Assert.Equal((false, 401, "需要登录"), (login.Success, login.Code, login.Message));
            // Exceptions that are not caller failures escape CatchAsync.
            await Assert.ThrowsAsync<InvalidOperationException>(() => caller.CatchAsync<int>(_ => throw new InvalidOperationException()));
        }
    }
}
