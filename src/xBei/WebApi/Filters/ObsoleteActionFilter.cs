/*
 * Action filter that tracks calls to actions marked [Obsolete]. Before such an action runs, it
 * writes the action name and the obsolete message to the console. It also queues a JSON record
 * with the time, route and display name in Redis. After the action runs, it adds an "obsolete"
 * response header.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using net.xBei.Helper;
using System;
using System.Reflection;
using System.Threading.Tasks;
using xBei.Redis.Extension;

namespace net.xBei.WebApi.Filters
{
    /// <summary>
    /// 用来把已经过气的方法记录下来以统一管理
    /// </summary>
    public class ObsoleteActionFilter : IActionFilter
    {
        private readonly RedisClient redisClient;
        public ObsoleteActionFilter(RedisClient redisClient)
        {
            this.redisClient = redisClient;
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            if (context.ActionDescriptor is ControllerActionDescriptor description)
            {
                var attr = description.MethodInfo.GetCustomAttribute<ObsoleteAttribute>();
                if (attr != null)  //全栈零时代码：支持API升级
                {
                    context.HttpContext.Response.Headers.Append("obsolete", "obsolete");
                }
            }
        }


        public void OnActionExecuting(ActionExecutingContext context)
        {
            ControllerActionDescriptor description = context.ActionDescriptor as ControllerActionDescriptor;
            var attr = description!.MethodInfo.GetCustomAttribute<ObsoleteAttribute>();
            if (attr == null)
            {
                return;
            }
            Console.WriteLine(context.ActionDescriptor.DisplayName + " 过期：" + attr.Message);
            // The key groups records by controller, action and method name, e.g.
            // ObsoleteApi:User:Get(GetUser); the enqueue task is discarded, so the action does not
            // wait for Redis.
            Task _ = redisClient.EnqueueAsync($"ObsoleteApi:{description.ControllerName}:{description.ActionName}({description.MethodInfo.Name})", new { when = DateTime.UtcNow, route = description.AttributeRouteInfo?.Template, displayName = description.DisplayName }.ToJson(true));
        }
    }

}
