/*
 * A marker attribute that names the configuration section a settings class binds from, plus an
 * empty marker interface for such classes.
 */
namespace net.xBei.WebApi.Configurations
{
    /// <summary>
    /// 指定配置类从哪个配置节加载
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoLoadConfigurationsAttribute(string sectionName) : Attribute
    {
        public string SectionName { get; } = sectionName;
    }

    /// <summary>
    /// 可自动加载的配置
    /// </summary>
    public interface IAutoLoadConfigurations
    {
    }
}
