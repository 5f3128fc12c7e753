/*
 * An action filter that stops an action whose model state has errors and answers 400 with a
 * ResponseData body that lists the failing parameters.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using net.xBei.Models.json;

namespace net.xBei.Filters
{
    /// <summary>
    /// 参数校验失败时返回400，格式与BaseController.BadRequest一致
    /// </summary>
    public class ValidationFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.ModelState.IsValid)
            {
                return;
            }
            // Setting Result keeps the action from running. Only entries that have errors are
            // listed, each with its key, its raw submitted value and only its first error message.
            context.Result = new BadRequestObjectResult(new ResponseData<object>
            {
                Success = false,
                Code = StatusCodes.Status400BadRequest,
                Message = "输入参数错误",
                Data = context.ModelState
                    .Where(item => item.Value.Errors.Count > 0)
                    .Select(item => new { paramName = item.Key, rawValue = item.Value.RawValue, errorMessage = item.Value.Errors[0].ErrorMessage })
                    .ToList(),
            });
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
