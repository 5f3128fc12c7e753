/*
 * Authorization pieces. The default permission check asks the token service through
 * ApiCallerFactory. The Backend handler requires the BACKEND flag in the userType claim and a
 * granted A permission on the current controller action. The SystemUser handler accepts only the
 * identity named ThisIsSystemUser. Neither handler calls Fail; when Succeed is not called, the
 * policy stays unmet and a signed-in user gets 403.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using net.xBei.Helper;
using net.xBei.Models;
using net.xBei.WebApi.Helper;

namespace net.xBei.WebApi.Repository
{
    public static class AuthorizationHandler
    {
        /// <summary>
        /// 默认的权限校验：询问Token服务
        /// </summary>
        public class UserPermissionCheck(ApiCallerFactory apiCallerFactory) : IUserPermissionCheck
        {
            /// <summary>
            /// Builds a new caller for each check, so the endpoint follows the host of the current
            /// request.
            /// </summary>
            public Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey)
            {
                return apiCallerFactory.GetTokenService().CheckUserPermissionAsync(userId, controller, action, permissionKey);
            }
        }
    }

    /// <summary>
    /// 策略“Backend”：后台用户，并且拥有当前控制器/方法的权限
    /// </summary>
    public class BackendUserHandler(IUserPermissionCheck userPermissionCheck) : AuthorizationHandler<BackendUserHandler.BackendRequirement>
    {
        public class BackendRequirement : IAuthorizationRequirement
        {
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, BackendRequirement requirement)
        {
            // EnumHelper turns numbers the enum does not define into GUEST, so a userType of 3
            // fails the BACKEND test below.
            var userType = EnumHelper.GetEnum(context.User.GetIntValue("userType", 0), CommonConsts.UserType.GUEST);
            // The authorization middleware hands in the HttpContext, a global AuthorizeFilter its filter context.
            var httpContext = context.Resource switch
            {
                HttpContext http => http,
                AuthorizationFilterContext filter => filter.HttpContext,
                _ => null,
            };
            if (!userType.HasFlag(CommonConsts.UserType.BACKEND) || httpContext == null)
            {
                return;
            }
            // The action descriptor comes from the endpoint metadata. Without one, the requirement
            // stays unmet. The permission key asked for here is A.
            var action = httpContext.GetEndpoint()?.Metadata.GetMetadata<ControllerActionDescriptor>();
            if (action != null && await userPermissionCheck.CheckUserPermissionAsync(httpContext.GetCurrentUserId(), action.ControllerName, action.ActionName, "A"))
            {
                context.Succeed(requirement);
            }
        }
    }

    /// <summary>
    /// 策略“SystemUser”：系统用户
    /// </summary>
    public class SystemUserHandler : AuthorizationHandler<SystemUserHandler.SystemUserRequirement>
    {
        public class SystemUserRequirement : IAuthorizationRequirement
        {
        }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SystemUserRequirement requirement)
        {
            // Only the identity name is compared; no other claim is consulted.
            if (context.User.Identity?.Name == "ThisIsSystemUser")
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}
