/*
 * Base class for API controllers. It gives derived controllers the caller's IP address and the
 * current user id. Permission and role checks are passed on to an IAuthorizationRepository.
 * Helpers shape every response as an anonymous object with a boolean result flag. Only the
 * constructor that takes a repository makes the permission and role helpers usable; with the
 * logger-only constructor the repository stays null and each of those helpers throws. The Error
 * family always answers with HTTP 200 and carries the failure only in the body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using net.xBei.Models.json;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Helper;
using net.xBei.WebApi.Repository;
using System;
using System.Threading.Tasks;

namespace net.xBei.WebApi.Controller
{
    public abstract class BaseController : ControllerBase
    {
        /// <summary>
        /// Empty string, not null, when the connection has no remote address.
        /// </summary>
        protected string IpAddress => Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        protected Microsoft.Extensions.Logging.ILogger Logger { get; }

        /// <summary>
        /// Set only by the two-argument constructor and null otherwise, which is why every
        /// repository-backed helper below checks it before use.
        /// </summary>
        public IAuthorizationRepository AuthorizationRepository { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        protected BaseController(IAuthorizationRepository authorizationRepository,
            Microsoft.Extensions.Logging.ILogger<BaseController> logger) : this(logger)
        {
            // Runs after the logger-only constructor, reached through the this(logger) chain, has
            // already set Logger.
            AuthorizationRepository = authorizationRepository;
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger"></param>
        protected BaseController(Microsoft.Extensions.Logging.ILogger<BaseController> logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// 当前登录用户 Id
        /// </summary>
        protected virtual int UserId => ControllerHelper.GetCurrentUserId(HttpContext);
        /// <summary>
        /// True when the authenticated identity's name equals the fixed system-user name, the same
        /// value JwtExtensions uses to skip its Redis session check.
        /// </summary>
        protected bool IsSystemUser => HttpContext.User.Identity?.Name == "ThisIsSystemUser";

        /// <summary>
        /// Same test as IsSystemUser, exposed as a Task; it completes without any I/O.
        /// </summary>
        protected async Task<bool> IsSystemUserAsync()
        {
            if (HttpContext.User.Identity?.Name != "ThisIsSystemUser")
            {
                return false;
            }
            return await Task.FromResult(true);
        }

        /// <summary>
        /// 校验用户权限
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="controller"></param>
        /// <param name="action"></param>
        /// <param name="permissionKey"></param>
        /// <returns></returns>
        protected async Task<bool> CheckUserPermissionAsync(int userId, string controller, string action, string permissionKey = "A")
        {
            // Throws with a message saying the repository was never supplied, rather than failing
            // with a bare null dereference; the same guard repeats in each repository-backed
            // helper.
            if (AuthorizationRepository == null)
            {
                throw new NullReferenceException("未初始化AuthorizationRepository");
            }

            // permissionKey is "A" when the caller gives none; the result comes straight from the
            // repository.
            return await AuthorizationRepository.CheckUserPermissionAsync(userId, controller, action, permissionKey);
        }

        /// <summary>
        /// 判断当前用户是否是后台用户
        /// </summary>
        /// <returns></returns>
        protected async Task<bool> IsBackUserAsync() 
        {
            if (AuthorizationRepository == null)
            {
                throw new NullReferenceException("未初始化AuthorizationRepository");
            }
            // Uses the UserId property, so it checks the user of the current request rather than
            // an arbitrary id.
            return await AuthorizationRepository.IsBackUserAsync(UserId);
        }

        protected async Task<bool> IsBackUserAsync(int userId)
        {
            if (AuthorizationRepository == null)
            {
                throw new NullReferenceException("未初始化AuthorizationRepository");
            }
            return await AuthorizationRepository.IsBackUserAsync(userId);
        }
    
        /// <summary>
        /// 判断当前用户是否是管理员
        /// </summary>
        /// <returns></returns>
        protected async Task<bool> IsAdminAsync()
        {
            if (AuthorizationRepository == null)
            {
                throw new NullReferenceException("未初始化AuthorizationRepository");
            }
            return await AuthorizationRepository.IsAdminAsync(UserId);
        }
        /// <summary>
        /// 判断用户是否是管理员
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        protected async Task<bool> IsAdminAsync(int userId)
        {
            if (AuthorizationRepository == null)
            {
                throw new NullReferenceException("未初始化AuthorizationRepository");
            }
            return await AuthorizationRepository.IsAdminAsync(userId);
        }


        protected IActionResult Success()
        {
            return Ok(new { result = true });
        }
        /// <summary>
        /// A null result is treated as a server fault, giving HTTP 500 with result false instead of
        /// 200 with empty data.
        /// </summary>
        protected IActionResult Success<T>(T result)
        {
            if (result is null)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new { result = false, message = "服务错误" });
            }
            return Ok(new { result = true, data = result });
        }

        /// <summary>
        /// Builds a 400 response whose Data holds one entry, e.g. ("page", -1, "must be positive")
        /// gives Data [{paramName:"page", rawValue:-1, errorMessage:"must be positive"}].
        /// </summary>
        protected IActionResult BadRequest<T>(string paramName, T rawValue, string errorMessage)
        {
            return this.BadRequest(new ResponseData<object>
            {
                Success = false,
                Code = StatusCodes.Status400BadRequest,
                Message = "输入参数错误",
                Data = new[] { new { paramName, rawValue, errorMessage } },

            });
        }

        /// <summary>
        /// Copies only Message and Code from the ResponseData and drops its Data; the HTTP status
        /// is 200 and the failure shows only as result:false.
        /// </summary>
        protected IActionResult Error<T>(ResponseData<T> responseData)
        {
            return Ok(new
            {
                result = false,
                message = responseData.Message,
                code = responseData.Code
            });
        }

        protected IActionResult Error(ResponseData responseData)
        {
            return Ok(new
            {
                result = false,
                message = responseData.Message,
                code = responseData.Code
            });
        }

        /// <summary>
        /// code falls back to -1 when the caller names no specific error code.
        /// </summary>
        protected IActionResult Error(string message, int code = -1)
        {
            return Ok(new
            {
                result = false,
                message = message,
                code = code
            });
        }

        /// <summary>
        /// The 404 goes only into the body's code field; the HTTP status stays 200 because
        /// ErrorAsync uses Ok.
        /// </summary>
        protected async Task<IActionResult> NotImplementedAsync()
        {
            return await ErrorAsync("未实现", StatusCodes.Status404NotFound);
        }


        protected async Task<IActionResult> ErrorAsync(string message, int code = -1)
        {
            // Completes at once, so this yields the same body as Error(message, code).
            await Task.Delay(0);
            return Ok(new
            {
                result = false,
                message = message,
                code = code
            });
        }
    }
}
