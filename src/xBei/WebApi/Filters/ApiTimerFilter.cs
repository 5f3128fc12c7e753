/*
 * Action filter that times controller actions and publishes each measurement through EventService.
 * OnActionExecuting records the UTC start time and starts the stopwatch. OnActionExecuted stops it
 * and fires an EventData with the service, controller, action, route, start time and elapsed time.
 * The start time and the stopwatch are instance fields that both halves read and write.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using net.xBei.WebApi.Repository;
using System;
using System.Diagnostics;

namespace net.xBei.WebApi.Filters
{
    /// <summary>
    /// API性能测试
    /// </summary>
    public class ApiTimerFilter : IActionFilter
    {
        EventService eventService;
        /// <summary>
        /// Event key passed to FireAsync for every timing record this filter sends.
        /// </summary>
        public const string EventKey = "ApiLogger";
        private readonly Stopwatch timer; //计时器，用来记录方法执行时间
        private DateTime begin;
        public ApiTimerFilter(EventService eventService)
        {
            this.eventService = eventService;
            timer = new Stopwatch();
        }
        /// <summary>
        /// 在Action执行之后
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuted(ActionExecutedContext context)
            => ActionExecuted(context.ActionDescriptor as ControllerActionDescriptor);

        private void ActionExecuted(ControllerActionDescriptor actionDescriptor)
        {
            // The FireAsync call below is not awaited, so this method returns without waiting for
            // the event to be handled.
            timer.Stop();
            //记录统计数据
            eventService.FireAsync(EventKey, new EventData
            {
                Service = GetService(actionDescriptor.DisplayName?.Trim()),
                Controller = actionDescriptor.ControllerName,
                Action = actionDescriptor.ActionName,
                DisplayName = actionDescriptor.DisplayName,
                Route = actionDescriptor.AttributeRouteInfo?.Template ?? string.Empty,
                Start = begin,
                Elapsed = timer.Elapsed,
            });
        }

        /// <summary>
        /// 解析结束时间段执行的服务器API
        /// 如：Method (Project)
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        private static string GetService(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return string.Empty;
            }

            int start = displayName.IndexOf('(');

            if (start > 0)
            {
                // Takes the text from after the first '(' up to, but not including, the last
                // character; e.g. "Api.UserController.Get (Api.Web)" gives "Api.Web".
                return displayName[(start + 1)..^1];
            }
            // Reached when there is no '(' or it is the first character; the name comes back
            // unchanged.
            return displayName;
        }

        /// <summary>
        /// 在Action执行之前
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            begin = DateTime.UtcNow;
            timer.Start();
        }
        /// <summary>
        /// 收集统计数据的类
        /// </summary>
        public struct EventData
        {
            public string Service;      //结尾服务器API
            public string Controller;   //主控制器
            public string Action;       //Action
            public string DisplayName;  //全名
            public string Route;        //路由
            public DateTime Start;
            public TimeSpan Elapsed;
        }
    }

}
