/*
 * Settings for one Redis server. RedisClient takes these four values, and JwtSettings nests an
 * instance of this class.
 */
namespace net.xBei.Configurations
{
    /// <summary>
    /// Redis服务器配置
    /// </summary>
    public class RedisSettings
    {
        public string RedisConnectionHost { get; set; }
        public int RedisConnectionPort { get; set; }
        public string RedisConnectionPassword { get; set; }
        public int RedisDb { get; set; }
    }
}
