/*
 * Holds the settings read from the configuration section named in the attribute: a list of
 * services, each with a name, an endpoint URI, a token secret and a version that defaults to "v1".
 */
using System;
using System.Collections.Generic;

namespace net.xBei.WebApi.Configurations
{
    // 应用启动时自动加载微服务配置
    [AutoLoadConfigurations("MicroServiceSettings")]
    public class ApiCallerSettings : IAutoLoadConfigurations
    {
        public IEnumerable<MicroService> Services { get; set; }

        public class MicroService
        {
            public string Name { get; set; }

            public Uri Endpoint { get; set; }
            public string TokenSecret { get; set; }

            public string Version { get; set; } = "v1";
        }
    }
}
