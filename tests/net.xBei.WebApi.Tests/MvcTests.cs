/*
 * End-to-end tests that send HTTP requests through the loopback app from TestApp to the routes of
 * TestController, then check status codes, bodies and headers. They cover JSON and XML output, the
 * 400 body for invalid models, and the header and Redis list entry for an action marked Obsolete.
 * They also cover each answer helper of the base controller, the timing event raised after an
 * action, file downloads that remove their source file, and Swagger security metadata. Most tests
 * reuse TestApp.Shared, so they share one running app, one EventService and one Redis server; the
 * Swagger test builds its own app and never starts it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using net.xBei.WebApi.Filters;
using net.xBei.WebApi.Models.Response;
using net.xBei.WebApi.Repository;
using Swashbuckle.AspNetCore.Swagger;
using Xunit;

namespace net.xBei.WebApi.Tests
{
    public class MvcTests
    {
        [Fact]
        public async Task Json_without_nulls_xml_on_request_and_text_plain_body()
        {
            var client = await TestApp.Shared;
            // The body sets only name, and the expected JSON has no note key, so null properties
            // must be left out of the serialized response.
            var json = await client.SendAsync("t/model", content: JsonContent.Create(new { name = "a" }));
            Assert.Equal("{\"name\":\"a\"}", await json.Content.ReadAsStringAsync());
            // The same body with an Accept of application/xml must come back as XML, with the
            // element named Name as on the Model class.
            var xml = await client.SendAsync("t/model", content: JsonContent.Create(new { name = "a" }), accept: "application/xml");
            Assert.Contains("<Name>a</Name>", await xml.Content.ReadAsStringAsync());
            // A text/plain body must bind to the string parameter of Echo, which wraps it as data
            // next to result true.
            var text = await client.SendAsync("t/echo", content: new StringContent("hello", Encoding.UTF8, "text/plain"));
            Assert.Equal("{\"result\":true,\"data\":\"hello\"}", await text.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ValidationFilter_answers_invalid_input_with_400()
        {
            // The body has note but no name, so the Required attribute on Model.Name fails before
            // the action runs.
            var response = await (await TestApp.Shared).SendAsync("t/model", content: JsonContent.Create(new { note = "n" }));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var body = await response.JsonAsync();
            // This error body uses success, code, message and data keys, unlike the result,
            // message and code shape the base controller's answers produce.
            Assert.Equal((false, 400, "输入参数错误"), ((bool)body["success"], (int)body["code"], (string)body["message"]));
            // data is an array with one entry per failing field, holding the field name and its
            // validation message.
            Assert.Equal("Name", (string)body["data"][0]["paramName"]);
            Assert.Equal("The Name field is required.", (string)body["data"][0]["errorMessage"]);
        }

        [Fact]
        public async Task Obsolete_action_gets_a_header_and_an_entry_in_redis()
        {
            var response = await (await TestApp.Shared).SendAsync("t/old");
            Assert.Equal("obsolete", response.Headers.GetValues("obsolete").Single());
            var key = "ObsoleteApi:Test:Old(Old)";
            // The list entry may be written after the response arrives, so this polls up to 50
            // times at 100 ms, about five seconds, before reading the first item.
            for (int i = 0; i < 50 && await Redis.Client.Database.ListLengthAsync(key) == 0; i++)
            {
                await Task.Delay(100);
            }
            // The first item is a JSON text whose route field must equal the requested path.
            Assert.Equal("t/old", (string)JsonNode.Parse((string)await Redis.Client.Database.ListGetByIndexAsync(key, 0))["route"]);
        }

        /// <summary>
        /// Each row names an Answer kind with its expected status and body; bodies are compared as
        /// JSON trees, so key order and spacing do not matter, and the three error rows reach one
        /// body through different Error overloads.
        /// </summary>
        [Theory]
        [InlineData("success", HttpStatusCode.OK, "{\"result\":true}")]
        [InlineData("null", HttpStatusCode.InternalServerError, "{\"result\":false,\"message\":\"服务错误\"}")]
        [InlineData("error", HttpStatusCode.OK, "{\"result\":false,\"message\":\"m\",\"code\":3}")]
        [InlineData("errorBase", HttpStatusCode.OK, "{\"result\":false,\"message\":\"m\",\"code\":3}")]
        [InlineData("errorText", HttpStatusCode.OK, "{\"result\":false,\"message\":\"m\",\"code\":3}")]
        [InlineData("badRequest", HttpStatusCode.BadRequest, "{\"success\":false,\"code\":400,\"message\":\"输入参数错误\",\"data\":[{\"paramName\":\"p\",\"rawValue\":1,\"errorMessage\":\"e\"}]}")]
        [InlineData("notImplemented", HttpStatusCode.OK, "{\"result\":false,\"message\":\"未实现\",\"code\":404}")]
        public async Task Base_controller_answers(string kind, HttpStatusCode status, string body)
        {
            var response = await (await TestApp.Shared).SendAsync("t/answer/" + kind);
            Assert.Equal(status, response.StatusCode);
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse(body), await response.JsonAsync()));
        }

        [Fact]
        public async Task ApiTimerFilter_fires_ApiLogger()
        {
            var client = await TestApp.Shared;
            var fired = new TaskCompletionSource<ApiTimerFilter.EventData>();
            // The handler is registered under the name test and completes the source only for the
            // Timed action, because the global filter raises this event for every action,
            // including requests from other tests on the shared app.
            TestApp.Services.GetRequiredService<EventService>().On<ApiTimerFilter.EventData>("test", ApiTimerFilter.EventKey, data =>
                Task.FromResult(data.Action == "Timed" && fired.TrySetResult(data)));
            // Captured before the request, so the event's Start must fall between this moment and
            // the check.
            var before = DateTime.UtcNow;
            await client.SendAsync("t/timed");
            // WaitAsync caps the wait at ten seconds, so a missing event fails the test instead of
            // hanging it.
            var timing = await fired.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Service must match the application name set in TestApp.Build, which is the test
            // assembly's name.
            Assert.Equal(("net.xBei.WebApi.Tests", "Test", "t/timed"), (timing.Service, timing.Controller, timing.Route));
            Assert.InRange(timing.Start, before, DateTime.UtcNow);
            Assert.True(timing.Elapsed > TimeSpan.Zero);
        }

        [Fact]
        public async Task FileResponse_sends_the_file_then_deletes_it()
        {
            var client = await TestApp.Shared;
            var response = await client.SendAsync("t/download");
            Assert.Equal("content", await response.Content.ReadAsStringAsync());
            // The name has non-ASCII characters and a space, so it must arrive in the encoded
            // filename* form that FileNameStar reads.
            Assert.Equal("月 报告.txt", response.Content.Headers.ContentDisposition.FileNameStar);
            // The action reports its temp file path in X-Path; deletion may happen after the body
            // is read, so the loop polls for up to about five seconds.
            var path = response.Headers.GetValues("X-Path").Single();
            for (int i = 0; i < 50 && File.Exists(path); i++)
            {
                await Task.Delay(100);
            }
            Assert.False(File.Exists(path));

            // The byte-array variant must send the bytes and the download name the same way.
            var bytes = await client.SendAsync("t/bytes");
            Assert.Equal("abc", await bytes.Content.ReadAsStringAsync());
            Assert.Equal("a b.txt", bytes.Content.Headers.ContentDisposition.FileNameStar);
            // FileResponse.Create with a stream must return a FileStreamResult that carries the
            // given download name.
            Assert.Equal("a b.txt", ((FileStreamResult)FileResponse.Create(Stream.Null, "text/plain", "a b.txt")).FileDownloadName);
        }

        [Fact]
        public void Swagger_marks_operations_under_a_global_AuthorizeFilter_but_not_anonymous_ones()
        {
            // A separate app adds a global AuthorizeFilter and Swagger generation with the
            // operation filter; only the Swagger provider is read, so the app is never started.
            var app = TestApp.Build(configure: builder => builder.Services
                .Configure<MvcOptions>(options => options.Filters.Add(new AuthorizeFilter()))
                .AddSwaggerGen(options =>
                {
                    options.SwaggerDoc("v1", new OpenApiInfo());
                    options.OperationFilter<AuthorizationHeaderParameterOperationFilter>();
                }));
            var paths = app.Services.GetRequiredService<ISwaggerProvider>().GetSwagger("v1").Paths;
            // t/me carries Authorize, so its operation must list 401 and 403 next to 200 and hold
            // one Bearer security requirement.
            var signedIn = paths["/t/me"].Operations[OperationType.Get];
            // Order() sorts the keys, so the comparison does not depend on the order in which the
            // filter added responses.
            Assert.Equal(["200", "401", "403"], signedIn.Responses.Keys.Order());
            Assert.Equal("Bearer", signedIn.Security.Single().Keys.Single().Reference.Id);
            // Echo is AllowAnonymous, which must keep it free of the extra responses and of any
            // security requirement, even under the global filter.
            var anonymous = paths["/t/echo"].Operations[OperationType.Post];
            Assert.Equal(["200"], anonymous.Responses.Keys);
            Assert.Empty(anonymous.Security);
        }
    }
}
