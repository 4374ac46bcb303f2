// Stand-in for the update server and the teacher web site, which cannot be had here: it answers
// the update check for one package file, serves that file, prints the update reports, and shows a
// login page and a home page for the teacher program's startup.
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var packagePath = Path.GetFullPath(app.Configuration["package"] ?? throw new InvalidOperationException("--package is required"));
var packageName = Path.GetFileName(packagePath);
var versionCode = long.Parse(app.Configuration["version-code"] ?? throw new InvalidOperationException("--version-code is required"));
var silentArgs = app.Configuration["silent-args"];

app.MapGet("/api/app/update-check", async (HttpRequest request, string? brand) =>
{
    var baseUrl = $"{request.Scheme}://{request.Host}";
    await using var package = File.OpenRead(packagePath);
    return Results.Json(new Dictionary<string, object?>
    {
        ["version_code"] = versionCode,
        ["file_url"] = $"{baseUrl}/packages/{Uri.EscapeDataString(packageName)}",
        ["package_type"] = "full_installer",
        ["sha256"] = Convert.ToHexStringLower(await SHA256.HashDataAsync(package)),
        ["file_size"] = package.Length,
        ["file_name"] = packageName,
        ["silent_args"] = silentArgs,
        ["report_url"] = $"{baseUrl}/api/app/update-report",
        ["brand"] = brand
    });
});

app.MapGet("/packages/{name}", (string name) =>
    name == packageName ? Results.File(packagePath, "application/octet-stream", packageName) : Results.NotFound());

app.MapPost("/api/app/update-report", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    Console.WriteLine($"update report: {await reader.ReadToEndAsync()}");
    return Results.Ok();
});

app.MapGet("/tea/default/pc-login", () => Results.Content("""
    <!DOCTYPE html>
    <html><head><meta charset="utf-8"><title>教师登录</title></head>
    <body><form method="post"><button type="submit">登录</button></form></body></html>
    """, "text/html"));

app.MapPost("/tea/default/pc-login", (HttpResponse response) =>
{
    response.Cookies.Append("_identity-frontend", Guid.NewGuid().ToString("N"), new CookieOptions { Path = "/" });
    return Results.Redirect("/tea/default");
});

app.MapGet("/tea/default", () => Results.Content($"""
    <!DOCTYPE html>
    <html><head><meta charset="utf-8"><title>教师首页</title></head>
    <body><a href="/packages/{Uri.EscapeDataString(packageName)}">下载 {packageName}</a></body></html>
    """, "text/html"));

app.Run();
