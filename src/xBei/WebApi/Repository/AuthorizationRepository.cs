/*
 * Answers who the current user is and what they may do, reading the HttpContext captured at
 * construction. UserId and the role and claim checks read the current principal. IsAdminAsync also
 * records the current user's Admin role in a static dictionary, so later checks for that id made
 * under another context can reuse it. Permission checks are passed to the token-service ApiCaller
 * from ApiCallerFactory.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

using net.xBei.Helper;
using net.xBei.Models;
using net.xBei.WebApi.Helper;

namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 授权信息仓库，内部依赖<see cref="IHttpContextAccessor"/>以获取授权信息
    /// </summary>
    public class AuthorizationRepository : IAuthorizationRepository, IAutoRegisterRepository, IRepository
    {
        /// <summary>
        /// Static, so shared by every instance and request; entries are written only when the
        /// checked id is the current user, and are never removed.
        /// </summary>
        static readonly ConcurrentDictionary<int, bool> AdminList = new();

        private readonly ApiCallerFactory apiCallerFactory;
        private readonly HttpContext httpContext;

        /// <summary>
        /// 授权信息仓库
        /// </summary>
        /// <param name="accessor"></param>
        /// <param name="apiCallerFactory"></param>
        public AuthorizationRepository(IHttpContextAccessor accessor, ApiCallerFactory apiCallerFactory)
        {
            this.apiCallerFactory = apiCallerFactory;
            // Read once, so the instance keeps the context that existed when it was constructed;
            // it is null outside a request.
            httpContext = accessor.HttpContext;
        }

        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserId
        {
            get
            {
                // -1 when there is no HttpContext, which the userId < 1 checks then treat as not
                // authorized.
                return HttpContext?.GetCurrentUserId() ?? -1;
            }
        }

        /// <summary>
        /// 是否是系统用户
        /// </summary>
        public bool IsSystemUser => HttpContext != null && HttpContext.User != null && HttpContext.User.Identity != null && HttpContext.User.Identity.Name == "ThisIsSystemUser";

        /// <summary>
        /// HttpContext
        /// </summary>
        public HttpContext HttpContext { get => httpContext; }

        /// <summary>
        /// 是否管理员用户
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsAdminAsync()
        {
            return IsAdminAsync(UserId);
        }

        /// <summary>
        /// 是否管理员用户，在任务或其它不适合获取当前用户的情况下使用
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsAdminAsync(int userId)
        {
            if (userId < 1)
            {
                return false;
            }

            // For the current user the role claim decides and refreshes the cache; any other id
            // uses the cached value, and an id never seen as current gives false.
            if (HttpContext?.User != null && userId == UserId)
            {
                var current = HttpContext.User.IsInRole("Admin");

                AdminList[userId] = current;

                return await Task.FromResult(current);
            }

            var result = AdminList.TryGetValue(userId, out var cached) && cached;

            return await Task.FromResult(result);
        }

        /// <summary>
        /// 是否后台用户
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsBackUserAsync()
        {
            return IsBackUserAsync(UserId);
        }

        /// <summary>
        /// 是否后台用户，在任务或其它不适合获取当前用户的情况下使用
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsBackUserAsync(int userId)
        {
            // The userType claim belongs to the current user's principal, so only the current
            // user's id can pass the check.
            var result = userId >= 1 && HttpContext != null && userId == UserId && EnumHelper.GetEnum(AuthorizationHelper.GetIntValue(HttpContext.User, "userType", 0), CommonConsts.UserType.GUEST)
                .HasFlag(CommonConsts.UserType.BACKEND);

            return Task.FromResult(result);
        }

        /// <summary>
        /// 检查用户是否拥有控制器/方法的权限，在任务或其它不适合获取当前用户的情况下使用
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey = "A")
        {
            // Goes through the token-service caller instead of the current user's request; the
            // result is false whenever ApiCaller converts the remote failure into a response.
            var client = apiCallerFactory.GetTokenService();
            return await client.CheckUserPermissionAsync(userId, controller, action, permissionKey);
        }
    }
}
