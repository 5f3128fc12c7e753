/*
 * End-to-end checks of authentication and authorization on the shared test app. They cover
 * permission calls sent to the token service on the request's own host, the current-user helpers,
 * the 500 answer of the exception filter, where tokens are read from, Redis sessions tied to their
 * user, the token cookie, refreshing a just-expired token, SetupJwt's settings checks, and the
 * Backend and SystemUser policies. Paths under api/ treat cookies differently from the t/ paths,
 * as the cookie tests show.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using net.xBei.WebApi.FrameworkExtensions;
using net.xBei.WebApi.Repository;
using Xunit;

namespace net.xBei.WebApi.Tests
{
    public class AuthTests
    {
        [Fact]
        public async Task Permission_check_posts_to_the_token_service_of_the_current_host()
        {
            var client = await TestApp.Shared;
            // The recorded request shows that the check carried user 5, controller Orders, action
            // List and key R to the token service, which granted it. User 6 with key A is refused.
            var granted = await (await client.SendAsync("t/permission?userId=5&key=R")).JsonAsync();
            Assert.Equal(new PermissionRequest(5, "Orders", "List", "R"), TestApp.LastPermission);
            Assert.True((bool)granted["data"]);
            var refused = await (await client.SendAsync("t/permission?userId=6&key=A")).JsonAsync();
            Assert.False((bool)refused["data"]);
        }

        [Fact]
        public async Task Current_user()
        {
            var client = await TestApp.Shared;
            // The token is for user 7 with userType 1 and the Admin role. The tuple compares the
            // controller's UserId with the repository's, then checks system-user status and the
            // admin and back-user answers.
            var admin = (await (await client.SendAsync("t/me", await TestApp.SignInAsync(7, userType: 1, role: "Admin"))).JsonAsync())["data"];
            Assert.Equal((7, 7, false, true, true), ((int)admin["userId"], (int)admin["repoUserId"], (bool)admin["isSystemUser"], (bool)admin["admin"], (bool)admin["backUser"]));

            // Signed in as 8 and asking about user 7 through other=7, the answers differ for each
            // user. This shows that the repository checks use the id passed to them, not the
            // caller's own id.
            var other = (await (await client.SendAsync("t/me?other=7", await TestApp.SignInAsync(8, userType: 1))).JsonAsync())["data"];
            Assert.Equal((8, false, true, true, false), ((int)other["userId"], (bool)other["admin"], (bool)other["otherAdmin"], (bool)other["backUser"], (bool)other["otherBackUser"]));

            // The system user's name is not numeric, so UserId is 0, and the admin and back-user
            // checks fail even with userType 1 and the Admin role.
            var system = (await (await client.SendAsync("t/me", TestApp.Token("ThisIsSystemUser", userType: 1, role: "Admin"))).JsonAsync())["data"];
            Assert.Equal((0, true, true, false, false), ((int)system["userId"], (bool)system["isSystemUser"], (bool)system["repoSystemUser"], (bool)system["admin"], (bool)system["backUser"]));
        }

        [Fact]
        public async Task Base_controller_helpers_need_a_repository_and_the_exception_filter_answers_500()
        {
            // Calling the base controller helpers on the n/ route makes the request fail, and the
            // global exception filter answers with 500.
            var response = await (await TestApp.Shared).SendAsync("n/admin");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The body is serialized with relaxed escaping so that the message stays unescaped; in
            // this body the flag is named result, not success.
            Assert.Equal("{\"result\":false,\"code\":500,\"message\":\"服务异常\"}", (await response.JsonAsync()).ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        /// <summary>
        /// Rows: a header, a query-string token= and a cookie token= each work on t/me, but a
        /// cookie alone is rejected under api/.
        /// </summary>
        [Theory]
        [InlineData("header", "t/me", HttpStatusCode.OK)]
        [InlineData("query", "t/me", HttpStatusCode.OK)]
        [InlineData("cookie", "t/me", HttpStatusCode.OK)]
        [InlineData("cookie", "api/me", HttpStatusCode.Unauthorized)]
        public async Task Token_is_read_from_header_query_and_cookie_outside_api(string where, string path, HttpStatusCode expected)
        {
            var token = await TestApp.SignInAsync(5);
            var request = new HttpRequestMessage(HttpMethod.Get, where == "query" ? $"{path}?token={token}" : path);
            if (where == "header")
            {
                request.Headers.Authorization = new("Bearer", token);
            }
            else if (where == "cookie")
            {
                request.Headers.Add("Cookie", "token=" + token);
            }
            Assert.Equal(expected, (await (await TestApp.Shared).SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task Redis_session_must_belong_to_the_token_user()
        {
            var client = await TestApp.Shared;
            // A token whose sid names no Redis session is rejected with 401 and a Token-Expired
            // header set to true.
            var missing = await client.SendAsync("t/me", TestApp.Token("5", sid: "none"));
            Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
            Assert.Equal("true", missing.Headers.GetValues("Token-Expired").Single());
            // A real session that belongs to user 6 does not validate a token issued for user 5.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync("t/me", TestApp.Token("5", sid: await TestApp.SessionAsync(6)))).StatusCode);
            // The system-user token passes without any sid.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync("t/me", TestApp.Token("ThisIsSystemUser"))).StatusCode);
        }

        [Fact]
        public async Task Token_cookie_is_set_outside_api_only()
        {
            var client = await TestApp.Shared;
            var token = await TestApp.SignInAsync(5);
            // Outside api/, the response sets an HttpOnly cookie that holds the token; under api/
            // no cookie is set.
            var cookie = (await client.SendAsync("t/me", token)).Headers.GetValues("Set-Cookie").Single();
            Assert.StartsWith("token=" + token, cookie);
            Assert.Contains("httponly", cookie);
            Assert.False((await client.SendAsync("api/me", token)).Headers.Contains("Set-Cookie"));
        }

        [Fact]
        public async Task Expired_token_within_clock_skew_gets_a_new_token()
        {
            var client = await TestApp.Shared;
            // An expires value of -60 gives a token that expired a minute ago, which the test name
            // places within the clock skew. The request still succeeds, and a newToken header
            // carries a replacement token.
            var response = await client.SendAsync("api/me", await TestApp.SignInAsync(5, expires: -60));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var refreshed = await client.SendAsync("api/me", response.Headers.GetValues("newToken").Single());
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            // The fresh token is still valid, so no further newToken is issued.
            Assert.False(refreshed.Headers.Contains("newToken"));
        }

        /// <summary>
        /// Each row lacks something SetupJwt needs: there is no JwtSettings at all, only a secret,
        /// or Redis settings without a host. Every row must throw.
        /// </summary>
        [Theory]
        [InlineData("Other:Value", "1")]
        [InlineData("JwtSettings:TokenSecret", "secret")]
        [InlineData("JwtSettings:Redis:RedisDb", "1")]
        public void SetupJwt_needs_settings_with_a_redis_host(string key, string value)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { [key] = value }).Build();
            Assert.ThrowsAny<Exception>(() => new ServiceCollection().SetupJwt(configuration));
        }

        /// <summary>
        /// User 5 with userType 1 is granted by the token service; userType 0 lacks the BACKEND
        /// bit, and user 6 has the bit but no grant.
        /// </summary>
        [Theory]
        [InlineData(5, 1, HttpStatusCode.OK)]
        [InlineData(5, 0, HttpStatusCode.Forbidden)]
        [InlineData(6, 1, HttpStatusCode.Forbidden)]
        public async Task Backend_policy_needs_a_backend_user_granted_by_the_token_service(int userId, int userType, HttpStatusCode expected)
        {
            var response = await (await TestApp.Shared).SendAsync("t/backend", await TestApp.SignInAsync(userId, userType));
            Assert.Equal(expected, response.StatusCode);
        }

        /// <summary>
        /// A permission check that records every question it receives and grants only user 6.
        /// </summary>
        private class OnlyUser6(List<string> asked) : IUserPermissionCheck
        {
            public Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey)
            {
                asked.Add($"{userId} {controller} {action} {permissionKey}");
                return Task.FromResult(userId == 6);
            }
        }

        [Fact]
        public async Task Backend_policy_uses_the_permission_check_passed_in_also_under_a_global_AuthorizeFilter()
        {
            var asked = new List<string>();
            // A separate app that registers this check and adds a global AuthorizeFilter, so the
            // handler also runs with an AuthorizationFilterContext as its resource.
            var client = await TestApp.StartAsync(services => services.AddSingleton<IUserPermissionCheck>(new OnlyUser6(asked)),
                builder => builder.Services.Configure<MvcOptions>(options => options.Filters.Add(new AuthorizeFilter())));
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync("t/backend", await TestApp.SignInAsync(6, 1))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync("t/backend", await TestApp.SignInAsync(5, 1))).StatusCode);
            // The granted user 6 is asked twice and the refused user 5 once. Each question carries
            // the controller name and action name taken from the endpoint metadata, and key A.
            Assert.Equal(["6 Test Backend A", "6 Test Backend A", "5 Test Backend A"], asked);
        }

        [Fact]
        public async Task SystemUser_policy_needs_the_system_user()
        {
            var client = await TestApp.Shared;
            // Only the ThisIsSystemUser token passes; a numeric back-end user is forbidden.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync("t/system", TestApp.Token("ThisIsSystemUser"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync("t/system", await TestApp.SignInAsync(5, 1))).StatusCode);
        }
    }
}
