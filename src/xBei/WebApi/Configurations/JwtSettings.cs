/*
 * JWT settings: the signing secret, the lifetime in seconds, an auto-refresh switch and the Redis
 * server. Program reads that nested Redis section directly.
 */
using net.xBei.Configurations;

namespace net.xBei.WebApi.Configurations
{
    /// <summary>
    /// JwtToken配置
    /// </summary>
    public class JwtSettings
    {
        public string TokenSecret { get; set; }

        /// <summary>
        /// 有效期（秒）
        /// </summary>
        public int Expires { get; set; }
        public bool AutoRefresh { get; set; }
        public RedisSettings Redis { get; set; }
    }
}
