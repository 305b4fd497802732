// A stand-in for the launcher's web API, its content server and its voice server, for tests and
// local runs on 127.0.0.1. It serves the folder named on its command line: game/, game_update/,
// game-revive/ and launcher/, with manifests computed from the files there.
// Usage: StandIn <folder> [--urls http://127.0.0.1:18080]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using TalleVan.StandIn;

bool named = args.Length > 0 && !args[0].StartsWith("--");
string folder = Path.GetFullPath(named ? args[0] : "served");
Directory.CreateDirectory(folder);
var sources = new Dictionary<string, string> { ["game"] = "game", ["game-update"] = "game_update", ["game-revive"] = "game-revive" };
var accounts = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "accounts.txt"))
    .Select(x => x.Split(' ', 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);

var builder = WebApplication.CreateBuilder(named ? args[1..] : args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:18080");
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });

app.MapPost("/launcher-auth.php", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string account = form["account"], password = form["password"];
    if (account == null || !accounts.TryGetValue(account, out string known) || known != password)
        return Results.Json(new { success = false, error = "Неверный логин или пароль" });
    return Results.Json(new
    {
        success = true,
        account = accounts.Keys.First(x => string.Equals(x, account, StringComparison.OrdinalIgnoreCase)),
        lastPoint = 0,
        launchTicket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        ticketExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()
    });
});

app.MapGet("/launcher-news.php", () => Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "news.json")), "application/json"));

app.MapGet("/launcher-manifest.php", (string source) => sources.TryGetValue(source ?? "", out string dir)
    ? Manifest(source, Path.Combine(folder, dir))
    : Results.Json(new { success = false, error = "Неизвестный источник: " + source }));

app.MapGet("/launcher-update-manifest.php", () => Manifest("launcher", Path.Combine(folder, "launcher")));

app.MapGet("/launcher-version.php", () =>
{
    // launcher/version.txt: the version on its first line, the notes below it.
    string path = Path.Combine(folder, "launcher", "version.txt");
    if (!File.Exists(path)) return Results.Json(new { success = false, error = "Версия лаунчера не опубликована" });
    string[] lines = File.ReadAllLines(path);
    return Results.Json(new { success = true, version = lines[0].Trim(), notes = string.Join("\n", lines.Skip(1)) });
});

new VoiceServer(IPAddress.Loopback, 30210, 30211).Start();
app.Run();

static IResult Manifest(string source, string dir)
{
    var files = !Directory.Exists(dir) ? new List<object>() : Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal).Select(path =>
    {
        using var stream = File.OpenRead(path);
        return (object)new { path = Path.GetRelativePath(dir, path).Replace('\\', '/'), size = stream.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)) };
    }).ToList();
    return Results.Json(new { success = true, source, generatedAt = DateTimeOffset.UtcNow.ToString("o"), files });
}
