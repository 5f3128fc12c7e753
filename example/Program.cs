/*
 * Builds the example host: configuration binding, MVC with a timing filter and a global login
 * requirement, JWT authentication, Redis and event services, health checks and Swagger, then maps
 * the controllers and /health. Timing data travels from ApiTimerFilter through the singleton
 * EventService to the ApiTimingQueue hosted service, and the ready check depends on that
 * subscription existing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.OpenApi.Models;
using net.xBei.Configurations;
using net.xBei.WebApi.Configurations;
using net.xBei.WebApi.Filters;
using net.xBei.WebApi.FrameworkExtensions;
using net.xBei.WebApi.Helper;
using net.xBei.WebApi.Repository;
using xBei.Redis.Extension;

var builder = WebApplication.CreateBuilder(args);

builder.Services.SetupConfigurations(builder.Configuration).Configure<ApiCallerSettings>();
builder.Services.SetupMvc().Configure<MvcOptions>(options =>
{
    // 每个请求一个新的ApiTimerFilter
    options.Filters.Add<ApiTimerFilter>();
    // 除了[AllowAnonymous]，所有方法都需要登录
    options.Filters.Add(new AuthorizeFilter());
});
builder.Services.SetupJwt(builder.Configuration);

// RedisClient's connection is read from JwtSettings:Redis, the Redis section nested inside
// JwtSettings.
var redis = builder.Configuration.GetSettings<RedisSettings>("JwtSettings:Redis");
builder.Services.AddHttpContextAccessor()
    .AddHttpClient()
    .AddSingleton<ApiCallerFactory>()
    .AddScoped<IAuthorizationRepository, AuthorizationRepository>()
    .AddSingleton<EventService>()
    .AddSingleton(new RedisClient(redis.RedisConnectionHost, redis.RedisConnectionPort, redis.RedisConnectionPassword, redis.RedisDb))
    .AddHostedService<example.ApiTimingQueue>();

// The ready check passes only once something is registered on the timer filter's event key, which
// happens when ApiTimingQueue subscribes.
ReadyHealthCheck.AddCheckList("ApiLogger", services => Task.FromResult(services.GetRequiredService<EventService>().HasRegister(ApiTimerFilter.EventKey)));
builder.Services.AddHealthChecks().AddCheck<ReadyHealthCheck>("ready").AddCheck<RedisHealthCheck>("redis");

builder.Services.AddSwaggerGen(options =>
{
    options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme { In = ParameterLocation.Header, Name = "Authorization", Type = SecuritySchemeType.ApiKey });
    options.OperationFilter<AuthorizationHeaderParameterOperationFilter>();
});

var app = builder.Build();
app.UseSwagger();
// Authentication runs before authorization so that policies see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHealthChecks("/health");
app.Run();
