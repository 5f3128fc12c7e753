/*
 * Demonstration endpoints for the BaseController helpers: the current user, the Backend and
 * SystemUser policies, a permission query, anonymous echo and model binding, a thrown exception
 * and a file download. Program's global AuthorizeFilter makes every action here require a
 * signed-in user unless the action carries AllowAnonymous.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using net.xBei.WebApi.Controller;
using net.xBei.WebApi.Models.Response;
using net.xBei.WebApi.Repository;

namespace example
{
    public class Product
    {
        /// <summary>
        /// Required makes model validation flag a product without a name, but Post returns Ok
        /// without looking at ModelState itself.
        /// </summary>
        [Required]
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    [Route("api/v1/[controller]")]
    public class DemoController(IAuthorizationRepository repository, ILogger<BaseController> logger) : BaseController(repository, logger)
    {
        /// <summary>
        /// The admin check and the back-user check are awaited one after the other while the
        /// anonymous object is built.
        /// </summary>
        [HttpGet("me")]
        public async Task<IActionResult> Me()
            => Success(new { UserId, IsSystemUser, admin = await IsAdminAsync(), backUser = await IsBackUserAsync(), IpAddress });

        [Authorize(Policy = "Backend"), HttpGet("backend")]
        public IActionResult Backend() => Success("后台用户");

        [Authorize(Policy = "SystemUser"), HttpGet("system")]
        public IActionResult SystemUser() => Success("系统用户");

        /// <summary>
        /// The controller and action names come from the query string, and key falls back to A. A
        /// refused check answers 403 with an error body instead of challenging the user.
        /// </summary>
        [HttpGet("permission")]
        public async Task<IActionResult> Permission([FromQuery] string controller, [FromQuery] string action, string key = "A")
            => await CheckUserPermissionAsync(UserId, controller, action, key) ? Success() : Error("没有权限", StatusCodes.Status403Forbidden);

        [AllowAnonymous, HttpPost("echo")]
        public IActionResult Echo([FromBody] string text) => Success(text);

        [AllowAnonymous, HttpPost("product")]
        public IActionResult Post([FromBody] Product product) => Ok(product);

        [AllowAnonymous, Obsolete("请改用 echo"), HttpGet("old")]
        public IActionResult Old() => Success("old");

        [AllowAnonymous, HttpGet("fail")]
        public IActionResult Fail() => throw new InvalidOperationException("fail");

        [AllowAnonymous, HttpGet("download")]
        public IActionResult Download()
        {
            // GetTempFileName creates an empty file with a unique name. The file is filled with
            // the body text before FileResponse receives its path, content type and download name.
            var path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "hello");
            return new FileResponse(path, "text/plain", "hello.txt");
        }
    }
}
