/*
 * Turns any exception thrown by an action into HTTP 500 with the JSON body {result:false,
 * code:500, message}; no exception details are put into the response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using net.xBei.Helper;
using net.xBei.Models.json;

namespace net.xBei.WebApi.Filters
{
    class ExceptionFilterAttribute : Microsoft.AspNetCore.Mvc.Filters.ExceptionFilterAttribute
    {
        /// <summary>
        ///程序异常处理
        /// </summary>
        /// <param name="context"></param>
        public override void OnException(ExceptionContext context)
        {
            context.Result = new OkObjectResult(new { result = false, code = StatusCodes.Status500InternalServerError, message = "服务异常" }) { StatusCode = StatusCodes.Status500InternalServerError };
        }
    }
}
