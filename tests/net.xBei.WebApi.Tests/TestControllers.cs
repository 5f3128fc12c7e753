/*
 * Controllers and a model that expose the base controller's helpers to the tests. TestController,
 * routed under t, covers identity and admin checks, permission checks, authorization policies,
 * answer shapes, obsolete and timed actions, and file responses. NoRepositoryController uses the
 * base constructor without an authorization repository, so tests can see how IsAdminAsync answers
 * without one.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using net.xBei.Models.json;
using net.xBei.WebApi.Controller;
using net.xBei.WebApi.Models.Response;
using net.xBei.WebApi.Repository;

namespace net.xBei.WebApi.Tests
{
    public class Model
    {
        /// <summary>
        /// This attribute makes a body without name fail validation and yield the 400 answer.
        /// </summary>
        [Required]
        public string Name { get; set; }
        public string Note { get; set; }
    }

    [Route("t")]
    public class TestController(IAuthorizationRepository repository, ILogger<BaseController> logger) : BaseController(repository, logger)
    {
        /// <summary>
        /// Two routes: the absolute /api/me ignores the t prefix, and me resolves to t/me.
        /// </summary>
        [Authorize, HttpGet("/api/me"), HttpGet("me")]
        public async Task<IActionResult> Me(int other = 0)
        {
            // The cast relies on the registered repository being AuthorizationRepository, as
            // TestApp registers it.
            var repo = (AuthorizationRepository)AuthorizationRepository;
            // Returns identity from both the controller and the repository, and admin and
            // back-user answers for the current user and for other, so one call compares them all.
            return Success(new { UserId, IsSystemUser, repoUserId = repo.UserId, repoSystemUser = repo.IsSystemUser, admin = await IsAdminAsync(), otherAdmin = await IsAdminAsync(other), backUser = await IsBackUserAsync(), otherBackUser = await IsBackUserAsync(other) });
        }

        [HttpGet("permission")]
        public async Task<IActionResult> Permission(int userId, string key) => Success(await CheckUserPermissionAsync(userId, "Orders", "List", key));

        [Authorize(Policy = "Backend"), HttpGet("backend")]
        public IActionResult Backend() => Success();

        [Authorize(Policy = "SystemUser"), HttpGet("system")]
        public IActionResult SystemOnly() => Success();

        [AllowAnonymous, HttpPost("echo")]
        public IActionResult Echo([FromBody] string text) => Success(text);

        [HttpPost("model")]
        public IActionResult Post([FromBody] Model model) => Ok(model);

        /// <summary>
        /// The Obsolete attribute is what the tests expect to produce the obsolete header and the
        /// Redis entry.
        /// </summary>
        [Obsolete("use v2"), HttpGet("old")]
        public IActionResult Old() => Success();

        [HttpGet("timed")]
        public IActionResult Timed() => Success();

        [HttpGet("answer/{kind}")]
        public async Task<IActionResult> Answer(string kind) => kind switch
        {
            "success" => Success(),
            "null" => Success<object>(null),
            "error" => Error(ResponseData<int>.Error("m", 3)),
            "errorBase" => Error((ResponseData)ResponseData<int>.Error("m", 3)),
            "errorText" => Error("m", 3),
            "badRequest" => BadRequest("p", 1, "e"),
            _ => await NotImplementedAsync(),
        };

        [HttpGet("download")]
        public IActionResult Download()
        {
            // A real temp file is written so FileResponse has a path to send and then remove; its
            // path goes out in X-Path so the test can check the removal.
            var path = Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "content");
            Response.Headers["X-Path"] = path;
            return new FileResponse(path, "text/plain", "月 报告.txt");
        }

        [HttpGet("bytes")]
        public IActionResult Bytes() => FileResponse.Create("abc"u8.ToArray(), "text/plain", "a b.txt");
    }

    [Route("n")]
    public class NoRepositoryController(ILogger<BaseController> logger) : BaseController(logger)
    {
        [HttpGet("admin")]
        public async Task<IActionResult> Admin() => Success(await IsAdminAsync());
    }
}
