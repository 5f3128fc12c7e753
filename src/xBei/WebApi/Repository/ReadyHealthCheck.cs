/*
 * Two health checks: a readiness check that runs every callback registered through AddCheckList,
 * and a Redis check based on a ping. The callback list is static, so registrations made before any
 * instance exists are seen by every instance. Each callback receives that instance's service
 * provider to resolve what it needs.
 */
#nullable enable
using xBei.Redis.Extension;
using StackExchange.Redis;
using System.Collections.Concurrent;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace net.xBei.WebApi.Repository
{

    public class ReadyHealthCheck : IHealthCheck
    {
        private static readonly ConcurrentDictionary<string, Func<IServiceProvider, Task<bool>>> CheckList = new ConcurrentDictionary<string, Func<IServiceProvider, Task<bool>>>();
        private readonly IServiceProvider serviceProvider;

        public ReadyHealthCheck(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public static void AddCheckList(string key, Func<IServiceProvider, Task<bool>> check)
        {
            // Registering again under the same key replaces the earlier callback.
            _ = CheckList.AddOrUpdate(key, check, (k, ov) =>
            {
                return check;
            });
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            // Stops at the first callback that returns false; with no callbacks registered, the
            // result is healthy.
            foreach (var item in CheckList)
            {
                if (!await item.Value(serviceProvider))
                {
                    return HealthCheckResult.Unhealthy("An unhealthy result.");
                }
            }
            return HealthCheckResult.Healthy("A healthy result.");
        }
    }

    public class RedisHealthCheck : IHealthCheck
    {
        private readonly RedisClient redisClient;

        public RedisHealthCheck(RedisClient redisClient)
        {
            this.redisClient = redisClient;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            IDatabase db = this.redisClient.Database;
            try
            {
                // A round trip longer than 60 seconds, or any exception from the ping, counts as
                // unhealthy.
                TimeSpan timeSpan = await db.PingAsync();
                if (timeSpan.TotalSeconds > 60)
                {
                    return HealthCheckResult.Unhealthy("An unhealthy result.");
                }
            }
            catch
            {
                return HealthCheckResult.Unhealthy("An unhealthy result.");
            }
            return HealthCheckResult.Healthy("A healthy result.");
        }
    }
}
