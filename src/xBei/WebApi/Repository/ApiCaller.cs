/*
 * Sends HTTP requests to one configured micro-service endpoint and turns the replies into typed
 * values or ResponseData envelopes. Each public call builds its URL through CreateRequest,
 * GetApiUrl and ResolveRequestUri, adds a Bearer header via FixToken, then runs ExecuteAsync,
 * which maps status codes to a value or to ApiCallerException/NeedLoginException. The *ResultAsync
 * methods wrap ExecuteAsync in ExecuteResultAsync so those two exceptions become failed
 * ResponseData, while the plain Get/Post/Put/DeleteAsync methods let them escape for CatchAsync to
 * convert. Each send and each caught failure is logged through the static Log helper when a logger
 * was supplied, and FixEndpoint can rewrite the shared settings object.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using net.xBei.Helper;
using net.xBei.Models.json;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Helper;

namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// Web Api调用器
    /// </summary>
    /// <remarks>
    /// 自动处理请求地址，当地址为/开始时，直接使用指定路径，否则自动加上/api/{version}前缀。
    /// 在CatchAsync中内部调用的方法抛出的异常会被捕获并返回一个响应。
    /// </remarks>
    public class ApiCaller
    {
        private readonly HttpClient client;
        private readonly ApiCallerSettings.MicroService settings;
        private readonly Func<string, string, string> ResolveRequestUriAction;
        /// <summary>
        /// Fallback token source, called only when the caller passes no non-blank token; it may be
        /// null, in which case no Authorization header is added.
        /// </summary>
        private readonly Func<string> getToken;
        private readonly ILogger logger;

        /// <summary>
        /// Internal, so instances come from inside the assembly; getToken and logger are optional
        /// and every use of them is null-checked.
        /// </summary>
        internal ApiCaller(HttpClient httpClient, ApiCallerSettings.MicroService settings, Func<string> getToken = null, ILogger logger = null)
        {
            client = httpClient;
            this.settings = settings;
            this.logger = logger;
            this.getToken = getToken;
        }

        /// <summary>
        /// Unlike GetApiUrl, the path is used exactly as given, with no api/{version} prefix or
        /// {version} substitution; setQuery may return a new Uri, and a null return falls back to
        /// the unmodified one.
        /// </summary>
        public Uri BuildUrl(string path, Func<Uri, Uri> setQuery = null)
        {
            var url = new UriBuilder(settings.Endpoint)
            {
                Path = path
            }.Uri;

            return setQuery?.Invoke(url) ?? url;
        }

        /// <summary>
        /// Runs a batch of calls against this caller and wraps the outcome: a result becomes
        /// Success with Data, ApiCallerException becomes Code 999999 with its message, and
        /// NeedLoginException becomes Code 401. These exceptions mainly come from the plain
        /// Get/Post/Put/DeleteAsync methods, because the *ResultAsync methods already convert them.
        /// </summary>
        public async Task<ResponseData<TResult>> CatchAsync<TResult>(Func<ApiCaller, Task<TResult>> action)
        {
            try
            {
                TResult result = await action(this);
                return new() { Success = true, Data = result };
            }
            catch (ApiCallerException ex)
            {
                LogError(client, ex.Request, logger, ex.Response, ex);
                return new ResponseData<TResult>()
                {
                    Code = 999_999,
                    Success = false,
                    Message = ex.Message
                };
            }
            catch (NeedLoginException ex)
            {
                LogError(client, ex.Request, logger, ex.Response, ex);
                return new ResponseData<TResult>()
                {
                    Code = StatusCodes.Status401Unauthorized,
                    Success = false,
                    Message = "需要登录"
                };
            }
            catch (Exception ex)
            {
                LogError(client, null, logger, null, ex);
                // Any other exception is logged without request details and rethrown unchanged, so
                // network and deserialization errors still reach the caller.
                throw;
            }
        }

        /// <summary>
        /// 请求/返回数据皆为<seealso cref="ResponseData"/>类型
        /// </summary>
        /// <param name="path"></param>
        /// <param name="setQuery"></param>
        /// <param name="apiVersion"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<ResponseData<string>> GetResultAsync(string path, Func<Uri, Uri> setQuery = null, string apiVersion = null, string token = "")
        {
            // GET never carries a body; with the default empty token, FixToken falls back to
            // getToken.
            var request = CreateRequest(HttpMethod.Get, path, setQuery, null, apiVersion);
            FixToken(request, token);
            return await ExecuteResultAsync<string>(request);
        }

        public async Task<ResponseData<TData>> GetResultAsync<TData>(string path, Func<Uri, Uri> setQuery = null, string apiVersion = null, string token = "") where TData : new()
        {
            var request = CreateRequest(HttpMethod.Get, path, setQuery, null, apiVersion);
            FixToken(request, token);
            return await ExecuteResultAsync<TData>(request);
        }

        /// <summary>
        /// Unlike the GET, PUT and DELETE variants, T has no new() constraint here, so it can be
        /// object, as CheckUserPermissionAsync uses it.
        /// </summary>
        public async Task<ResponseData<T>> PostResultAsync<T>(string path, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = null, string token = "")
        {
            var request = CreateRequest(HttpMethod.Post, path, setQuery, body, apiVersion);
            FixToken(request, token);
            return await ExecuteResultAsync<T>(request);
        }

        public async Task<ResponseData<T>> PutResultAsync<T>(string path, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = null, string token = "") where T : new()
        {
            var request = CreateRequest(HttpMethod.Put, path, setQuery, body, apiVersion);
            FixToken(request, token);
            return await ExecuteResultAsync<T>(request);
        }

        public async Task<ResponseData<T>> DeleteResultAsync<T>(string path, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = null, string token = "") where T : new()
        {
            var request = CreateRequest(HttpMethod.Delete, path, setQuery, body, apiVersion);
            FixToken(request, token);
            return await ExecuteResultAsync<T>(request);
        }

        /// <summary>
        /// Returns the deserialized body directly, so failures surface as ApiCallerException or
        /// NeedLoginException rather than a ResponseData; run it inside CatchAsync to get a
        /// response instead.
        /// </summary>
        public async Task<T> GetAsync<T>(string api, Func<Uri, Uri> setQuery = null, string apiVersion = null, string token = "") where T : new()
        {
            var request = CreateRequest(HttpMethod.Get, api, setQuery, null, apiVersion);
            FixToken(request, token);
            return await ExecuteAsync<T>(request);
        }

        public async Task<T> PostAsync<T>(string api, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = null, string token = "") where T : new()
        {
            var request = CreateRequest(HttpMethod.Post, api, setQuery, body, apiVersion);
            FixToken(request, token);
            Console.WriteLine($"POST({request.RequestUri}):{body?.ToJson(true)}");
            return await ExecuteAsync<T>(request);
        }

        public async Task<T> PutAsync<T>(string api, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = null, string token = "") where T : new()
        {
            var request = CreateRequest(HttpMethod.Put, api, setQuery, body, apiVersion);
            FixToken(request, token);
            return await ExecuteAsync<T>(request);
        }

        public async Task<T> DeleteAsync<T>(string api, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = null, string token = "") where T : new()
        {
            var request = CreateRequest(HttpMethod.Delete, api, setQuery, body, apiVersion);
            FixToken(request, token);
            return await ExecuteAsync<T>(request);
        }

        #region

        /// <summary>
        /// The "v1" default applies only when the argument is omitted; the callers here pass
        /// apiVersion through, so a null reaches ResolveRequestUri and falls back to
        /// settings.Version.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string api, Func<Uri, Uri> setQuery = null, object body = null, string apiVersion = "v1")
        {
            if (body == null)
                return new(method, GetApiUrl(api, apiVersion, setQuery));

            // A string body is sent unchanged as UTF-8 labelled application/json, so it is treated
            // as ready-made JSON text; any other object is serialized by JsonContent.Create.
            var request = new HttpRequestMessage(method, GetApiUrl(api, apiVersion, setQuery))
            {
                Content = body is string content ? new StringContent(content, Encoding.UTF8, "application/json") : JsonContent.Create(body)
            };

            return request;
        }

        /// <summary>
        /// Keeps the scheme, host and port of settings.Endpoint and replaces its path with the
        /// resolved one; setQuery then receives the finished Uri, and a null return keeps the
        /// original.
        /// </summary>
        private Uri GetApiUrl(string api, string apiVersion = null, Func<Uri, Uri> setQuery = null)
        {
            var url = new UriBuilder(settings.Endpoint)
            {
                Path = ResolveRequestUri(api, apiVersion)
            }.Uri;

            return setQuery?.Invoke(url) ?? url;
        }

        /// <summary>
        /// Relative paths get an api/{version}/ prefix; paths starting with / are kept, with a
        /// literal /{version}/ segment swapped for the version. With settings.Version "v2":
        /// "User/CheckUserPermission" and a null version gives "api/v2/User/CheckUserPermission";
        /// "/svc/{version}/items" with version "v3" gives "/svc/v3/items"; "/health" is returned
        /// unchanged.
        /// </summary>
        private string ResolveRequestUri(string path, string version = null)
        {
            if (ResolveRequestUriAction != null)
            {
                return ResolveRequestUriAction(path, version);
            }
            else if (!path.StartsWith("/"))
                return $"api/{version ?? settings.Version}/{path}";
            else
                return path.Replace($"/{{version}}/", $"/{(version ?? settings.Version)}/");
        }

        /// <summary>
        /// 修正获取Token，优先从参数中获取
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private string FixToken(string token)
        {
            // Whitespace-only counts as missing, so "" or " " falls through to getToken; with no
            // delegate, or a null result, the token is empty.
            if (!string.IsNullOrWhiteSpace(token))
            {
                return token;
            }

            return getToken?.Invoke() ?? string.Empty;
        }

        private void FixToken(HttpRequestMessage request, string token = null)
        {
            token = FixToken(token);

            // An empty token leaves the request without an Authorization header rather than
            // sending an empty Bearer value.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        private async Task<ResponseData<T>> ExecuteResultAsync<T>(HttpRequestMessage request)
        {
            try
            {
                // The server reply is deserialized as a ResponseData<T> envelope, and
                // FlowHelper.IsEmptyAsync is given Error("未知错误", -1) as its fallback response.
                return await FlowHelper.IsEmptyAsync<T>(ExecuteAsync<ResponseData<T>>(request), ResponseData<T>.Error("未知错误", -1));
            }
            catch (ApiCallerException ex)
            {
                // Failures become a ResponseData with Success false, so callers of the
                // *ResultAsync methods can branch on Success instead of catching: 999999 for API
                // errors, 401 for NeedLoginException.
                LogError(client, request, logger, ex.Response, ex);
                return new ResponseData<T>()
                {
                    Code = 999_999,
                    Success = false,
                    Message = ex.Message
                };
            }
            catch (NeedLoginException ex)
            {
                LogError(client, ex.Request, logger, ex.Response, ex);
                return new ResponseData<T>()
                {
                    Code = StatusCodes.Status401Unauthorized,
                    Success = false,
                    Message = "需要登录"
                };
            }
            catch (Exception ex)
            {
                LogError(client, request, logger, null, ex);
                throw;
            }
        }

        /// <summary>
        /// Logs the request before sending and again with the response, so a send that throws
        /// leaves only the first debug entry.
        /// </summary>
        private async Task<T> ExecuteAsync<T>(HttpRequestMessage request)
        {
            LogDebug(client, request, logger);

            var response = await client.SendAsync(request);

            LogDebug(client, request, logger, response);

            // Only 200, 201, 202, 204 and 400 produce a value; 401 and 403 raise
            // NeedLoginException, and every other status, including 402 and 404, raises
            // ApiCallerException.
            switch (response.StatusCode)
            {
                case HttpStatusCode.PaymentRequired:
                default:
                    throw new ApiCallerException(request, response, response.ReasonPhrase);
                case HttpStatusCode.BadRequest:
                    // A 400 body may itself be a valid T, such as a ResponseData error envelope,
                    // which is then returned as a normal result.
                    return await FixBadRequestAsync<T>(response);
                case HttpStatusCode.NotFound:
                    throw new ApiCallerException(request, response, $"未找到：[{request.Method}] {request.RequestUri}");
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    throw new NeedLoginException(request, response);
                case HttpStatusCode.NoContent:
                    // There is no body to read, so the result is null for reference types,
                    // including ResponseData<T>, and the zero value for value types.
                    return default(T);
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.Accepted:
                    {
                        if (typeof(T).Equals(typeof(string)))
                        {
                            // For string results the raw text is wrapped in quotes so it parses as
                            // a JSON string literal: a body of hello becomes "hello" and
                            // deserializes to hello.
                            return JsonHelper.TryDeserialize<T>("\"" + await response.Content.ReadAsStringAsync() + "\"");
                        }

                        return await response.Content.ReadFromJsonAsync<T>();
                    }
            }
        }

        /// <summary>
        /// Reads the 400 body once; if it deserializes as T it is returned, otherwise the raw text
        /// becomes the exception message.
        /// </summary>
        private static async Task<T> FixBadRequestAsync<T>(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync();

            if (JsonHelper.TryDeserialize(content, out T result))
            {
                return result;
            }

            // ApiCallerException, so CatchAsync and ExecuteResultAsync turn it into a response.
            throw new ApiCallerException(response.RequestMessage, response, content);
        }

        /// <summary>
        /// api调用异常
        /// </summary>
        public class ApiCallerException(HttpRequestMessage request, HttpResponseMessage response, string message) : Exception(message ?? "未知错误")
        {
            /// <summary>
            /// Kept on the exception so the handlers can log the request and response that caused
            /// it.
            /// </summary>
            public HttpRequestMessage Request { get; } = request;
            public HttpResponseMessage Response { get; } = response;
        }

        /// <summary>
        /// Raised for both 401 and 403; the handlers map it to Code 401 with their own fixed
        /// message rather than this one.
        /// </summary>
        public class NeedLoginException(HttpRequestMessage request, HttpResponseMessage response) : Exception("需要登陆")
        {
            public HttpRequestMessage Request { get; } = request;
            public HttpResponseMessage Response { get; } = response;
        }

        /// <summary>
        /// 记录调试日志
        /// </summary>
        /// <param name="client"></param>
        /// <param name="request"></param>
        /// <param name="logger"></param>
        /// <param name="response"></param>
        private static void LogDebug(HttpClient client, HttpRequestMessage request = null, ILogger logger = null, HttpResponseMessage response = null)
        {
            Log(LogLevel.Debug, client, request, logger, response);
        }

        private static void LogInfo(HttpClient client, HttpRequestMessage request = null, ILogger logger = null, HttpResponseMessage response = null)
        {
            Log(LogLevel.Information, client, request, logger, response);
        }

        private static void LogError(HttpClient client, HttpRequestMessage request = null, ILogger logger = null, HttpResponseMessage response = null, Exception exception = null)
        {
            Log(LogLevel.Error, client, request, logger, response, exception);
        }

        /// <summary>
        /// Builds an anonymous object holding the request method, URL, headers minus Authorization,
        /// the request body for non-GET requests, and the response status, reason and body, then
        /// writes it as indented JSON via ToJson; nothing is logged when logger is null.
        /// </summary>
        private static void Log(LogLevel level, HttpClient client, HttpRequestMessage request = null, ILogger logger = null, HttpResponseMessage response = null, Exception exception = null)
        {
            if (logger != null)
            {
                logger.Log(level, new EventId(0, "ApiCaller"), new
                {
                    request = new
                    {
                        method = request?.Method.ToString(),
                        url = request?.RequestUri,
                        headers = request?.Headers.Where(h => !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).ToList(),
                        content = request?.Method == HttpMethod.Get ? null : request?.Content?.ReadAsStringAsync().Result, // Get请求也是有Content的，但是没必要记录
                    },
                    reponse = new
                    {
                        statusCode = response?.StatusCode,
                        reason = response?.ReasonPhrase,
                        content = response?.Content.ReadAsStringAsync().Result,
                    },
                }, exception, (obj, ex) =>
                {
                    return obj.ToJson(true);
                });
            }
        }

        #endregion

        #region

        /// <summary>
        /// 检查用户是否拥有控制器/方法的权限
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="controller">控制器名称</param>
        /// <param name="action">方法名称</param>
        /// <param name="permissionKey">权限类型，R/W/A</param>
        /// <returns></returns>
        public async Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey)
        {
            // The relative path gets the api/{settings.Version}/ prefix, and since no token is
            // passed the header comes from getToken.
            ResponseData<object> response = await PostResultAsync<object>("User/CheckUserPermission", body: new
            {
                UserId = userId,
                Controller = controller,
                Action = action,
                Key = permissionKey,
            });

            // Only Success is used: any converted failure, such as a 401 or a 400 whose body is
            // not a ResponseData, yields false, while exceptions other than ApiCallerException and
            // NeedLoginException still propagate.
            return response.Success;
        }

        /// <summary>
        /// Replaces a placeholder endpoint whose host is CURRENT with the given URL, unless that
        /// URL is null; it assigns into the settings object itself, so later calls through that
        /// object use the new endpoint.
        /// </summary>
        internal void FixEndpoint(Uri currentUrl)
        {
            if (settings.Endpoint.Host.Equals("CURRENT", StringComparison.OrdinalIgnoreCase) && currentUrl != null)
            {
                this.settings.Endpoint = currentUrl;
            }
        }

        #endregion
    }
}
