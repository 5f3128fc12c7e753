// Stand-in for the token service, another service of the same system that can't be had here.
// Only what the library calls: POST /api/v1/User/CheckUserPermission answers a ResponseData whose
// success says whether the permission table in appsettings.json grants it, and 401 to a request
// without a bearer token. Signing in is not here: see the README for what a token needs.
var app = WebApplication.CreateBuilder(args).Build();
var permissions = app.Configuration.GetSection("Permissions").Get<Permission[]>() ?? [];

app.MapPost("/api/v1/User/CheckUserPermission", (HttpRequest request, Permission asked) =>
    !request.Headers.Authorization.ToString().StartsWith("Bearer ")
        ? Results.Unauthorized()
        : Results.Json(new { success = permissions.Contains(asked), code = 0, message = "" }));

app.Run();

record Permission(int UserId, string Controller, string Action, string Key);
