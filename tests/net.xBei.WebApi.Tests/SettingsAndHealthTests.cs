/*
 * Tests for configuration binding and health checks. One test binds settings from an in-memory
 * configuration through SetupConfigurations and reads them back through IOptions and the
 * configuration helpers. The others build a small service provider whose ready and redis checks
 * run against a RedisClient on a chosen port. ReadyHealthCheck.AddCheckList is static, so its
 * entries outlive each provider, and the test expects a second registration under the same name to
 * replace the first.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Helper;
using net.xBei.WebApi.Repository;
using xBei.Redis.Extension;
using Xunit;

namespace net.xBei.WebApi.Tests
{
    public class SettingsAndHealthTests
    {
        /// <summary>
        /// Implements the marker interface so Configure&lt;PlainSettings&gt; accepts it; the test
        /// expects it to bind from the PlainSettings section.
        /// </summary>
        public class PlainSettings : IAutoLoadConfigurations
        {
            public int Value { get; set; }
        }

        [Fact]
        public void Settings_bind_from_their_section()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MicroServiceSettings:Services:0:Name"] = "TokenService",
                ["MicroServiceSettings:Services:0:Endpoint"] = "http://localhost:5001",
                ["PlainSettings:Value"] = "3",
                ["A:B:C"] = "deep",
            }).Build();
            var services = new ServiceCollection();
            // Configure<T> chains on the result of SetupConfigurations; ApiCallerSettings is read
            // from MicroServiceSettings, not from a section named after the class.
            services.SetupConfigurations(configuration).Configure<ApiCallerSettings>().Configure<PlainSettings>();
            var provider = services.BuildServiceProvider();

            var service = provider.GetRequiredService<IOptions<ApiCallerSettings>>().Value.Services.Single();
            // Version is absent from the configuration, so v1 is the default the bound service
            // entry must carry.
            Assert.Equal(("TokenService", new Uri("http://localhost:5001"), "v1"), (service.Name, service.Endpoint, service.Version));
            Assert.Equal(3, provider.GetRequiredService<IOptions<PlainSettings>>().Value.Value);
            Assert.Equal(3, configuration.GetSettings<PlainSettings>("PlainSettings").Value);
            // GetValueByPath takes a dotted path, and A.B.C must reach the key stored as A:B:C.
            Assert.Equal("deep", configuration.GetValueByPath<string>("A.B.C"));
        }

        private static Task<HealthReport> CheckAsync(int redisPort)
        {
            var services = new ServiceCollection().AddLogging().AddSingleton(new RedisClient("127.0.0.1", redisPort, null, 0));
            services.AddHealthChecks().AddCheck<ReadyHealthCheck>("ready").AddCheck<RedisHealthCheck>("redis");
            return services.BuildServiceProvider().GetRequiredService<HealthCheckService>().CheckHealthAsync();
        }

        [Fact]
        public async Task ReadyHealthCheck_passes_only_when_every_check_passes()
        {
            ReadyHealthCheck.AddCheckList("first", _ => Task.FromResult(true));
            ReadyHealthCheck.AddCheckList("second", _ => Task.FromResult(false));
            // With one check returning false, the ready check must be Unhealthy.
            Assert.Equal(HealthStatus.Unhealthy, (await CheckAsync(Redis.Port)).Entries["ready"].Status);
            // Registering second again with a passing check must turn the overall result Healthy.
            ReadyHealthCheck.AddCheckList("second", _ => Task.FromResult(true));
            Assert.Equal(HealthStatus.Healthy, (await CheckAsync(Redis.Port)).Entries["ready"].Status);
        }

        [Fact]
        public async Task RedisHealthCheck_follows_redis()
        {
            Assert.Equal(HealthStatus.Healthy, (await CheckAsync(Redis.Port)).Entries["redis"].Status);
            // FreePort gives a port with no listener, so the redis check must report Unhealthy.
            Assert.Equal(HealthStatus.Unhealthy, (await CheckAsync(Redis.FreePort())).Entries["redis"].Status);
        }
    }
}
