/*
 * Test infrastructure shared by the test classes. Redis lazily starts one private redis-server on
 * a free loopback port, keeps data in memory only, and kills it when the test process exits.
 * TestApp builds a web application configured as a library app, with JWT settings pointing at that
 * Redis, and maps minimal endpoints for permission checks, echoes and status codes. Shared starts
 * one such app once and returns an HttpClient bound to its address. Other helpers mint signed
 * tokens, write Redis sessions and send requests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using net.xBei.Models.json;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Filters;
using net.xBei.WebApi.FrameworkExtensions;
using net.xBei.WebApi.Helper;
using net.xBei.WebApi.Repository;
using xBei.Redis.Extension;

namespace net.xBei.WebApi.Tests
{
    /// <summary>
    /// A redis-server of the tests' own, on a free loopback port, stopped with the test process.
    /// </summary>
    public static class Redis
    {
        /// <summary>
        /// Set by Start before the client is created; Port reads Client first, so the server is
        /// running and this field is filled before it is returned.
        /// </summary>
        private static int port;
        /// <summary>
        /// Lazy's default thread-safe mode runs Start once even when tests touch Redis in parallel.
        /// </summary>
        private static readonly Lazy<RedisClient> client = new(Start);
        public static RedisClient Client => client.Value;
        public static int Port => Client == null ? 0 : port;

        private static RedisClient Start()
        {
            port = FreePort();
            // An empty --save and appendonly no turn off both persistence modes, so nothing is
            // written to disk.
            var process = Process.Start(new ProcessStartInfo("redis-server") { ArgumentList = { "--port", port.ToString(), "--bind", "127.0.0.1", "--save", "", "--appendonly", "no" } });
            AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
            // Polls up to 100 times at 100 ms, about ten seconds, until a TCP connection succeeds;
            // the client is created once the loop ends either way.
            for (int i = 0; i < 100 && !CanConnect(port); i++)
            {
                Thread.Sleep(100);
            }
            return new RedisClient("127.0.0.1", port, null, 0);
        }

        /// <summary>
        /// Port 0 lets the OS pick an unused port; the listener is stopped so the caller gets only
        /// the number, with the port free again.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        /// <summary>
        /// A SocketException means nothing listens yet; any other exception propagates.
        /// </summary>
        private static bool CanConnect(int port)
        {
            try
            {
                using var tcp = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Body of a permission check as the CheckUserPermission endpoint binds it; the last one
    /// received is kept in TestApp.LastPermission.
    /// </summary>
    public record PermissionRequest(int UserId, string Controller, string Action, string Key);

    /// <summary>
    /// A web app wired as an app of the library is, on loopback; it also answers as the token service
    /// (User/CheckUserPermission grants user 5) and as a plain service for ApiCaller.
    /// </summary>
    public static class TestApp
    {
        public const string Secret = "net.xBei.WebApi.Tests-secret-0123456789";
        /// <summary>
        /// Overwritten by the permission endpoint on every call and shared across tests, so it
        /// holds only the most recent request.
        /// </summary>
        public static PermissionRequest LastPermission;
        /// <summary>
        /// Assigned only by the first StartAsync because of ??=, so later apps started with other
        /// options do not replace it.
        /// </summary>
        public static IServiceProvider Services;
        /// <summary>
        /// The shared app is built and started once, on the first read of Shared.
        /// </summary>
        private static readonly Lazy<Task<HttpClient>> shared = new(() => StartAsync());
        public static Task<HttpClient> Shared => shared.Value;

        public static WebApplication Build(Action<IServiceCollection> setupUserPermissionCheck = null, Action<WebApplicationBuilder> configure = null)
        {
            // The test assembly becomes the application name, so MVC discovers the controllers in
            // this assembly.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(TestApp).Assembly.GetName().Name });
            // Port 0 binds any free loopback port; the actual address is read from app.Urls after
            // start.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            // JWT validation uses the same Secret that Token signs with; reading Redis.Port here
            // starts the Redis server if it is not yet running.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["JwtSettings:TokenSecret"] = Secret,
                ["JwtSettings:Expires"] = "3600",
                ["JwtSettings:AutoRefresh"] = "true",
                ["JwtSettings:Redis:RedisConnectionHost"] = "127.0.0.1",
                ["JwtSettings:Redis:RedisConnectionPort"] = Redis.Port.ToString(),
                ["MicroServiceSettings:Services:0:Name"] = "TokenService",
                ["MicroServiceSettings:Services:0:Endpoint"] = "http://CURRENT",
                ["MicroServiceSettings:Services:0:TokenSecret"] = Secret,
            });
            builder.Services.SetupConfigurations(builder.Configuration).Configure<ApiCallerSettings>();
            // ApiTimerFilter is added globally, so every MVC action raises its timing event.
            builder.Services.SetupMvc().Configure<MvcOptions>(options => options.Filters.Add<ApiTimerFilter>());
            // The optional callback goes to SetupJwt unchanged.
            builder.Services.SetupJwt(builder.Configuration, setupUserPermissionCheck);
            builder.Services.AddHttpContextAccessor().AddHttpClient().AddSingleton<ApiCallerFactory>()
                .AddScoped<IAuthorizationRepository, AuthorizationRepository>()
                .AddSingleton<EventService>().AddSingleton(Redis.Client);
            // configure runs after every default registration, so it can add to or override them,
            // as the Swagger test does.
            configure?.Invoke(builder);

            var app = builder.Build();
            // Authentication must run before authorization so the user is known when policies are
            // evaluated.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            // Records the body, answers 401 when the Authorization header is empty, and otherwise
            // sets Success from the UserId check.
            app.MapPost("/api/v1/User/CheckUserPermission", (HttpRequest request, PermissionRequest body) =>
            {
                LastPermission = body;
                return string.IsNullOrEmpty(request.Headers.Authorization) ? Results.Unauthorized() : Results.Json(new ResponseData<object> { Success = body.UserId == 5 });
            });
            // Echoes the request path and the Authorization header, so a test can see which
            // address and token a caller used.
            app.MapGet("/{prefix}/{version}/echo", (HttpRequest request) => new ResponseData<string> { Success = true, Data = $"{request.Path} {request.Headers.Authorization}" });
            // With text, returns it as plain text with that status; otherwise 200 gives a success
            // body, 400 an error body with code 7, and any other code an empty response.
            app.MapGet("/api/v1/status/{code:int}", (int code, string text) => text != null ? Results.Text(text, statusCode: code)
                : code == 200 ? Results.Json(new ResponseData<string> { Success = true, Data = "ok" })
                : code == 400 ? Results.Json(ResponseData<string>.Error("bad", 7), statusCode: 400)
                : Results.StatusCode(code));
            return app;
        }

        public static async Task<HttpClient> StartAsync(Action<IServiceCollection> setupUserPermissionCheck = null, Action<WebApplicationBuilder> configure = null)
        {
            var app = Build(setupUserPermissionCheck, configure);
            await app.StartAsync();
            Services ??= app.Services;
            // Cookies are off so requests carry no cookie state; the base address is the first
            // bound URL, with the port the server picked.
            return new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(app.Urls.First()) };
        }

        public static string Token(string name, string sid = null, int userType = 0, string role = null, int expires = 3600)
        {
            // Name and userType are always present; sid and role are added only when given, and
            // expires goes to GenerateToken as is.
            var claims = new List<Claim> { new(ClaimTypes.Name, name), new("userType", userType.ToString()) };
            if (sid != null)
            {
                claims.Add(new(ClaimTypes.Sid, sid));
            }
            if (role != null)
            {
                claims.Add(new(ClaimTypes.Role, role));
            }
            return ApiCallerFactory.GenerateToken(claims, Secret, expires);
        }

        /// <summary>
        /// A Redis session USER:LOGIN:SESSION:{sid} for the user, as the token service writes it at sign-in.
        /// </summary>
        public static async Task<string> SessionAsync(int userId)
        {
            // A random id without dashes is both the session key suffix and the sid returned for
            // the token.
            var sid = Guid.NewGuid().ToString("N");
            await Redis.Client.Database.HashSetAsync("USER:LOGIN:SESSION:" + sid, "UserId", userId);
            return sid;
        }

        /// <summary>
        /// The token's name is the user id and its sid the new session, so it points at a Redis
        /// hash holding that same id.
        /// </summary>
        public static async Task<string> SignInAsync(int userId, int userType = 0, string role = null, int expires = 3600)
            => Token(userId.ToString(), await SessionAsync(userId), userType, role, expires);

        public static Task<HttpResponseMessage> SendAsync(this HttpClient client, string path, string token = null, HttpContent content = null, string accept = null)
        {
            // Content decides the method: POST when a body is given, GET otherwise.
            var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, path) { Content = content };
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (accept != null)
            {
                request.Headers.Accept.ParseAdd(accept);
            }
            return client.SendAsync(request);
        }

        /// <summary>
        /// Parses the whole body as JSON; a body that is not JSON makes Parse throw.
        /// </summary>
        public static async Task<JsonNode> JsonAsync(this HttpResponseMessage response)
            => JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }
}
