/*
 * The permission source of BackendUserHandler; the default asks the token service, and tests
 * register their own.
 */
namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 用户权限校验
    /// </summary>
    public interface IUserPermissionCheck
    {
        Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey);
    }
}
