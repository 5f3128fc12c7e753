/*
 * Extension methods for reading configuration: they bind a section to a settings type, read a
 * single value by a dotted path, and register options classes through a chain on a tuple.
 * SetupConfigurations pairs the service collection with the configuration. Each
 * Configure<TSettings> call on that pair registers one settings type and returns the same pair, so
 * the calls can be chained.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace net.xBei.WebApi.Helper
{
    public static class ConfigurationHelper
    {
        public static TSettings? GetSettings<TSettings>(this IConfiguration configuration, string key)
        {
            return configuration.GetSection(key).Get<TSettings>();
        }
        public static TSettings? GetSettings<TSettings>(this WebApplication app, string key)
        {
            return app.Configuration.GetSettings<TSettings>(key);
        }

        public static T? GetValueByPath<T>(this IConfiguration configuration, string path)
        {
            // A path without dots is read directly. "A.B.C" recurses into section A with "B.C",
            // then into section B with "C", which is finally read as a value.
            if (!path.Contains('.'))
            {
                return configuration.GetValue<T>(path);
            }
            string[] segments = path.Split(".");
            return configuration
                .GetSection(segments[0])
                .GetValueByPath<T>(string.Join('.', segments.Skip(1)));
        }

        public static (IServiceCollection services, IConfiguration configuration) SetupConfigurations(
            this IServiceCollection services, IConfiguration configuration)
        {
            return (services, configuration);
        }

        /// <summary>
        /// Binds TSettings from the section named by AutoLoadConfigurationsAttribute, or from the
        /// type name when the attribute is absent.
        /// </summary>
        public static (IServiceCollection services, IConfiguration configuration) Configure<TSettings>(
            this (IServiceCollection services, IConfiguration configuration) setup)
            where TSettings : class, Configurations.IAutoLoadConfigurations
        {
            var type = typeof(TSettings);
            var autoAttr = type.GetCustomAttribute<Configurations.AutoLoadConfigurationsAttribute>();
            // The registration's own return value is discarded, and the tuple is returned instead
            // so that the next Configure call can chain on it.
            _ = setup.services.Configure<TSettings>(setup.configuration.GetSection(autoAttr?.SectionName ?? type.Name));
            return setup;
        }
    }
}
