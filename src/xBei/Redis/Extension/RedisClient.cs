/*
 * Wraps one StackExchange.Redis database. It offers a hash read that falls back to a default and a
 * push onto the tail of a list, used as a queue.
 */
using StackExchange.Redis;

namespace xBei.Redis.Extension
{
    /// <summary>
    /// Redis客户端，服务器不可用时不影响启动，调用时失败
    /// </summary>
    public class RedisClient
    {
        public RedisClient(string host, int port, string password, int db)
        {
            // With AbortOnConnectFail false, Connect returns even while the server is down and
            // keeps retrying in the background. Construction therefore succeeds, and the
            // individual commands fail later instead.
            Database = ConnectionMultiplexer.Connect(new ConfigurationOptions
            {
                EndPoints = { { host, port } },
                Password = password,
                DefaultDatabase = db,
                AbortOnConnectFail = false,
            }).GetDatabase(db);
        }

        public IDatabase Database { get; }

        public async Task<string> HashGetAsync(string key, string field, string defaultValue)
        {
            RedisValue value = await Database.HashGetAsync(key, field);
            // A missing key or a missing field yields no value, so the default is returned.
            return value.HasValue ? value.ToString() : defaultValue;
        }

        /// <summary>
        /// 加入队列（列表尾部）
        /// </summary>
        public Task EnqueueAsync(string key, string value)
        {
            return Database.ListRightPushAsync(key, value);
        }
    }
}
