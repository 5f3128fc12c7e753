/*
 * Registers MVC with a validation filter and an exception filter, JSON output that leaves out
 * nulls, the obsolete-action filter, a text/plain input formatter and a UTF-8 XML output
 * formatter. TextPlainInputFormatter lets string action parameters bind from a raw text/plain
 * request body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using net.xBei.Filters;
using net.xBei.WebApi.Filters;
using System;
using System.Text;
using System.Threading.Tasks;

namespace net.xBei.WebApi.FrameworkExtensions
{
    /// <summary>
    /// mvc框架
    /// </summary>
    public static class MvcExtensions
    {
        /// <summary>
        /// 配置mvc服务
        /// </summary>
        /// <param name="services"></param>
        public static IServiceCollection SetupMvc(this IServiceCollection services)
        {
            // The validation and exception filters are registered globally, so they run for every
            // controller action.
            services.AddControllers(option =>
            {
                option.Filters.Add<ValidationFilter>();
                option.Filters.Add<ExceptionFilterAttribute>();
            }).AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
            });
            services.AddMvc(options =>
            {
                // AddService resolves the filter from the container, which is why
                // ObsoleteActionFilter is registered below; as a singleton, one instance and its
                // RedisClient serve all requests.
                options.Filters.AddService<ObsoleteActionFilter>();
                options.InputFormatters.Add(new TextPlainInputFormatter());
                options.OutputFormatters.Add(new XmlSerializerOutputFormatter(new System.Xml.XmlWriterSettings { Encoding = Encoding.UTF8 }));
            });
            services.AddSingleton<ObsoleteActionFilter>();
            return services;
        }
    }

    /// <summary>
    /// 让text/plain模式的参数数据，转换为字符串<br />
    /// 有Http 请求头中包含 Content-Type: text/plain 时生效
    /// </summary>
    public class TextPlainInputFormatter : TextInputFormatter
    {
        public TextPlainInputFormatter()
        {
            SupportedMediaTypes.Add("text/plain");

            SupportedEncodings.Add(UTF8EncodingWithoutBOM);
            SupportedEncodings.Add(UTF16EncodingLittleEndian);
        }
        /// <summary>
        /// Only string parameters bind through this formatter; other types are left to other
        /// formatters.
        /// </summary>
        protected override bool CanReadType(Type type) => type == typeof(string);


        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
        {
            string content = string.Empty;
            using (var streamReader = context.ReaderFactory(context.HttpContext.Request.Body, encoding))
            {
                // Reads the whole body with the selected encoding; an empty body gives an empty
                // string, still reported as success.
                content = await streamReader.ReadToEndAsync();
            }
            return await InputFormatterResult.SuccessAsync(content);
        }

    }

}
