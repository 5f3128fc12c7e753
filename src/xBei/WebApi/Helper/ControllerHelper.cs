/*
 * Reads the signed-in user's numeric id from the identity name.
 */
using Microsoft.AspNetCore.Http;

namespace net.xBei.WebApi.Helper
{
    public static class ControllerHelper
    {
        /// <summary>
        /// 当前登录用户 Id（Token中的用户名），没有登录或不是数字时为0
        /// </summary>
        public static int GetCurrentUserId(this HttpContext httpContext)
        {
            // A missing identity, or a non-numeric name such as ThisIsSystemUser, gives 0.
            return int.TryParse(httpContext.User?.Identity?.Name, out int userId) ? userId : 0;
        }
    }
}
