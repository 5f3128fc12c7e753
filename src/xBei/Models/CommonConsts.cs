/*
 * User type flags. EnumHelper maps unknown numbers to GUEST, and BackendUserHandler tests the
 * BACKEND bit.
 */
namespace net.xBei.Models
{
    public static class CommonConsts
    {
        /// <summary>
        /// 用户类型
        /// </summary>
        [Flags]
        public enum UserType
        {
            GUEST = 0,
            BACKEND = 1,
        }
    }
}
