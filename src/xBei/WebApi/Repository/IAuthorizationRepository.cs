/*
 * Per-user authorization queries: a permission on a controller action (key A unless given), and
 * back-end and admin status.
 */
namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 授权信息仓库
    /// </summary>
    public interface IAuthorizationRepository
    {
        Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey = "A");
        Task<bool> IsBackUserAsync(int userId);
        Task<bool> IsAdminAsync(int userId);
    }
}
