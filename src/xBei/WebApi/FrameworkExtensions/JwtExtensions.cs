/*
 * Sets up JWT bearer authentication and two authorization policies. SetupJwt binds the JwtSettings
 * section, requires a Redis host, and registers the policy handlers and a user-permission checker.
 * It then configures the Bearer scheme, whose events look for the token in the header, then the
 * query, then the cookie. For non-API paths they also copy validated tokens into a cookie. Tokens
 * are rejected when their session id in Redis does not map back to the token's user. The private
 * helpers share the /api path rule and the Redis session-key layout.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Tasks;
using xBei.Redis.Extension;
using net.xBei.Configurations;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Repository;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;

namespace net.xBei.WebApi.FrameworkExtensions
{
    /// <summary>
    /// JwtToken相关的扩展
    /// </summary>
    public static class JwtExtensions
    {
        /// <summary>
        /// 配置JwtToken相关服务
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration">从配置文件里读取的JwtToken配置</param>
        /// <param name="setupUserPermissionCheck">配置权限校验服务的方法，传入null则使用默认实现</param>
        public static void SetupJwt(this IServiceCollection services, IConfigurationRoot configuration, Action<IServiceCollection> setupUserPermissionCheck = null)
        {

            // Bound for IOptions<JwtSettings> consumers; the same section is also read right away
            // below, so missing settings fail at startup instead of on the first request.
            services.Configure<JwtSettings>(configuration.GetSection("JwtSettings"));

            JwtSettings settings = configuration.GetSection("JwtSettings").Get<JwtSettings>();
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings), 
                    message: "必须配置“JwtSettings”");
            }

            RedisSettings redisSettings = settings.Redis;
            if (redisSettings is null)
            {
                throw new ArgumentNullException(nameof(redisSettings), "必须配置用来保存Token的Redis服务器");
            }

            // A Redis block that is present but has a blank host is rejected too.
            if (string.IsNullOrWhiteSpace(redisSettings.RedisConnectionHost))
            {
                throw new Exception("必须配置用来保存Token的Redis服务器地址");
            }

            services.AddSingleton<IAuthorizationHandler, BackendUserHandler>();
            services.AddSingleton<IAuthorizationHandler, SystemUserHandler>();

            // When a callback is given, nothing is registered for IUserPermissionCheck here; the
            // callback alone decides what goes into the collection.
            if (setupUserPermissionCheck == null)
            {
                services.AddSingleton<IUserPermissionCheck, AuthorizationHandler.UserPermissionCheck>();
            }
            else
            {
                setupUserPermissionCheck(services);
            }

            // Each policy holds one requirement, the nested type of the matching handler class
            // registered above.
            services.AddAuthorizationBuilder()
                .AddPolicy("Backend", policy => policy.AddRequirements(new BackendUserHandler.BackendRequirement()))
                .AddPolicy("SystemUser", policy => policy.AddRequirements(new SystemUserHandler.SystemUserRequirement()));

            // Both defaults use "Bearer", which is the scheme name AddJwtBearer registers when
            // called without one.
            services.AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = "Bearer";
                x.DefaultChallengeScheme = "Bearer";

            })
              .AddJwtBearer(options =>
              {
                  // One client is built in this options callback and captured by OnTokenValidated
                  // for its session lookups.
                  RedisClient redisManager = new RedisClient(redisSettings.RedisConnectionHost,
                      redisSettings.RedisConnectionPort,
                      redisSettings.RedisConnectionPassword,
                      redisSettings.RedisDb);

                  var autoRefresh = settings.AutoRefresh;
                  var tokenSecret = settings.TokenSecret;

                  options.Events = new JwtBearerEvents
                  {
                      //获取key的过程是在 Authenticate 操作的中间件开始执行最前面进行的，
                      //也有可能此时还没有进入中间件渠道读取请求主体 Body（MVC 操作需要通过 FormatFilter 读取 Form 表单数据然后进行数据绑定），因此在获取 key 时不能使用 context.Request.ReadFormAsync 方法，可使用 context.Request.Form 取替代，内部也进行了处理

                      OnMessageReceived = context =>
                      {
                          // Removes the "Bearer " prefix, e.g. "Bearer abc.def.ghi" becomes
                          // "abc.def.ghi"; a missing header gives an empty string, so the search
                          // moves on to the query string.
                          context.Token = context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", "");

                          if (!string.IsNullOrWhiteSpace(context.Token))
                          {
                              return Task.CompletedTask;
                          }


                          //尝试从参数中获取
                          context.Token = context.Request.Query["token"];

                          if (!string.IsNullOrWhiteSpace(context.Token))
                          {
                              return Task.CompletedTask;
                          }


                          //如果不存在的话，再尝试从Cookies中获取
                          if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase, out _))
                          {
                              // API 请求忽略 Cookies 里的 token
                          }
                          else
                          {
                              // The cookie fallback applies only outside /api; the match is by
                              // segment, so /api and /api/users count but /apix does not.
                              // AddTokenToCookie follows the same rule when writing.
                              context.Token = context.Request.Cookies["token"];
                          }

                          return Task.CompletedTask;
                      },
                      OnChallenge = context =>
                      {
                          // Added on every challenge whatever its cause, including a request that
                          // carried no token at all.
                          context.Response.Headers.Append("Token-Expired", "true");
                          return Task.CompletedTask;
                      },
                      OnTokenValidated = async context =>
                      {
                          // Runs for every validated token, including system-user tokens that skip
                          // the checks below.
                          context.HttpContext.AddTokenToCookie(context.SecurityToken.UnsafeToString(), context.SecurityToken.ValidTo);
                          if (IsSystemUser(context.Principal?.Identity?.Name))
                          {
                              return;
                          }

                          //检查sessionId是否有效
                          //获取登录用户Id（从Jwt解析中读取userId）
                          //判断sessionId中的UserId是否与当前UserId一致
                          //不一致则标记为token校验错误
                          if (!await CheckUserLoginAsync(redisManager, context.Principal?.Identity?.Name, context.Principal?.FindFirstValue(ClaimTypes.Sid)))
                          {
                              // The identity name serves as the user id and the Sid claim as the
                              // session id; Fail marks the request as failed but does not leave
                              // this handler.
                              context.Fail("Unauthorized");
                          }

                          //autoRefresh和token剩余过期时间
                          if (autoRefresh && context.SecurityToken.ValidTo < DateTime.UtcNow)
                          {
                              // Reached only when auto-refresh is on and the token's ValidTo is
                              // already earlier than now (UTC); the new token reuses the same
                              // claims and TokenSecret, and settings.Expires is read as seconds
                              // for the cookie lifetime.
                              try
                              {
                                  var newToken = ApiCallerFactory.GenerateToken(context.Principal?.Claims, tokenSecret, settings.Expires);

                                  // The new token reaches the client in the newToken response
                                  // header and, outside /api, also in the cookie.
                                  context.Response.Headers.Append("newToken", newToken);
                                  context.HttpContext.AddTokenToCookie(newToken, DateTime.UtcNow.AddSeconds(settings.Expires));
                              }
                              catch (Exception ex)
                              {
                                  // Any error while generating the token fails authentication with
                                  // that exception.
                                  context.Fail(ex);
                              }
                          }
                      }
                  };

                  options.RequireHttpsMetadata = false;
                  options.SaveToken = true; //保存token
                  // Signatures are checked against an HMAC key made from TokenSecret's ASCII
                  // bytes, together with the handler's default lifetime checks; issuer and
                  // audience are not checked.
                  options.TokenValidationParameters = new TokenValidationParameters
                  {
                      ValidateIssuerSigningKey = true,
                      IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(tokenSecret)),
                      ValidateIssuer = false,    //是否验证Issuer
                      ValidateAudience = false, //是否验证Audience
                  };
              });
        }

        private static void AddTokenToCookie(this HttpContext context, string token, DateTime expires)
        {
            if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase, out _))
            {
                //API “请求头” 传入的token不包含在Cookies中
                return;
            }
            // The cookie lasts until the given expiry, is scoped to the request host, is hidden
            // from scripts, is HTTPS-only when the request was HTTPS, and uses SameSite=Lax.
            context.Response.Cookies.Append("token", token, new CookieOptions
            {
                Expires = expires,
                Domain = context.Request.Host.Host,
                HttpOnly = true,
                Secure = context.Request.IsHttps,
                SameSite = SameSiteMode.Lax //SameSiteMode.Unspecified : 不指定SameSite安全性，兼容性更强；SameSiteMode.Lax：防止 CSRF 攻击的安全性更高, SameSiteMode.None
            });
        }

        private static bool IsSystemUser(string userId)
        {
            // A null or blank name is never the system user; otherwise the name must match the
            // fixed system-user name exactly, case-sensitively.
            return !string.IsNullOrWhiteSpace(userId) && userId == "ThisIsSystemUser";
        }

        private static async Task<string> GetUserIdBySessionIdInRedisAsync(this RedisClient redisManager, string sessionId)
        {
            //  Redis 存储Key格式：
            // USER:LOGIN:SESSION:{SessionId}
            //  HashKeys: 
            //      UserId : Value为Id
            //      LoginTime: 登录时间
            //      UserName: 登录用户名
            var sessionKey = "USER:LOGIN:SESSION:" + sessionId;

            // Reads field UserId of the prefix plus the session id, e.g. session "s1" reads
            // USER:LOGIN:SESSION:s1; string.Empty is passed as the fallback for a missing value.
            return await redisManager.HashGetAsync(sessionKey, "UserId", string.Empty);
        }
        /// <summary>
        /// 检查客户端Session信息是否与服务端一致
        /// </summary>
        /// <param name="redisManager"></param>
        /// <param name="userId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        private static async Task<bool> CheckUserLoginAsync(RedisClient redisManager, string userId, string sessionId)
        {
            //检查sessionId是否有效
            //获取登录用户Id（从Jwt解析中读取userId）
            // A missing user name or Sid claim fails before any Redis call is made.
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return false;
            }
            // The comparison below is ordinal and case-sensitive; an empty Redis result can never
            // equal the non-blank userId checked above.
            var sessionUserId = await redisManager.GetUserIdBySessionIdInRedisAsync(sessionId);
            //判断sessionId中的UserId是否与当前UserId一致
            //不一致则标记为token校验错误
            return userId == sessionUserId;
        }

    }
}
