// Stand-in for the catalogue service: serves the levels found in the folder given by --levels (a folder
// a level, named by its id, with the level's info.dat), with sign-in, scores and leaderboards in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace VelreTix;

public static class Server
{
    record Level(string Id, string Hash, string Title, string Artist, string Username, object[] Difficulties);
    sealed class Device { public string UserCode, Username; public DateTime Expires; }

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var root = app.Configuration["levels"] ?? "levels";
        var levels = Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(Read).ToList();
        var devices = new ConcurrentDictionary<string, Device>();
        var tokens = new ConcurrentDictionary<string, string>();
        var scores = new ConcurrentDictionary<(string, string), ConcurrentDictionary<string, long>>();
        IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        IResult Unknown() => Error(404, "Карта не найдена.");
        string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
        string User(HttpRequest r) => tokens.GetValueOrDefault(Bearer(r));
        // Best first, one row per player.
        List<KeyValuePair<string, long>> Board(string hash, string difficulty) => scores.GetValueOrDefault((hash, difficulty))?
            .OrderByDescending(s => s.Value).ThenBy(s => s.Key, StringComparer.Ordinal).ToList() ?? [];

        app.MapGet("/api/levels", (int? limit, int? offset) => new { levels = levels.Skip(offset ?? 0).Take(limit ?? 24), total = levels.Count });
        app.MapGet("/api/levels/{id}/download", (string id) =>
        {
            if (!levels.Any(l => l.Id == id)) return Unknown();
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(Path.Combine(root, id), zip);
            return Results.File(zip.ToArray(), "application/zip", id + ".zip");
        });
        app.MapGet("/api/levels/{id}/leaderboard", (string id, string difficulty) => levels.FirstOrDefault(l => l.Id == id) is Level level
            ? Results.Json(new { scores = Board(level.Hash, difficulty).Select((s, i) => new { rank = i + 1, username = s.Key, score = s.Value }) })
            : Unknown());
        app.MapGet("/api/game/levels/{hash}", (string hash) => levels.FirstOrDefault(l => l.Hash == hash) is Level level ? Results.Json(level) : Unknown());

        app.MapPost("/api/game/device", (HttpRequest r) =>
        {
            var device = new Device { UserCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)), Expires = DateTime.UtcNow.AddMinutes(10) };
            var deviceCode = Guid.NewGuid().ToString("N");
            devices[deviceCode] = device;
            return new { deviceCode, userCode = device.UserCode, verificationUri = $"{r.Scheme}://{r.Host}/connect/", expiresIn = 600, interval = 5 };
        });
        app.MapPost("/api/game/token", (JsonObject body) =>
        {
            var deviceCode = (string)body["deviceCode"] ?? "";
            if (!devices.TryGetValue(deviceCode, out var device)) return Error(400, "Неизвестный код устройства.");
            if (device.Expires < DateTime.UtcNow) return Error(400, "Код истёк.");
            if (device.Username == null) return Results.Json(new { status = "pending" });
            devices.TryRemove(deviceCode, out _);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = device.Username;
            return Results.Json(new { status = "linked", accessToken = token, username = device.Username });
        });
        // The site's sign-in page: the player confirms the code under a name.
        app.MapGet("/connect/", (string code) => Results.Content("<form method=post><p>Код <input name=code value=\"" + WebUtility.HtmlEncode(code) +
            "\"><p>Имя <input name=name><p><button>Подтвердить</button></form>", "text/html; charset=utf-8"));
        app.MapPost("/connect/", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            string name = form["name"].ToString().Trim(), code = form["code"].ToString().Trim().ToUpperInvariant();
            var device = devices.Values.FirstOrDefault(d => d.UserCode == code && d.Expires > DateTime.UtcNow);
            if (device == null || name == "") return Results.Content("Неверный код или пустое имя.", "text/plain; charset=utf-8", null, 400);
            device.Username = name;
            return Results.Content("Вход подтверждён, вернитесь в игру.", "text/plain; charset=utf-8");
        });
        app.MapGet("/api/game/me", (HttpRequest r) => User(r) is string name ? Results.Json(new { user = new { username = name } }) : Error(401, "Нужен вход."));
        app.MapPost("/api/game/logout", (HttpRequest r) => { tokens.TryRemove(Bearer(r), out _); return new { }; });
        app.MapPost("/api/game/scores", (HttpRequest r, JsonObject body) =>
        {
            if (User(r) is not string name) return Error(401, "Нужен вход.");
            string hash = (string)body["hash"], difficulty = (string)body["difficulty"];
            var score = (long)body["score"];
            if (!levels.Any(l => l.Hash == hash)) return Unknown();
            var best = scores.GetOrAdd((hash, difficulty), _ => new()).AddOrUpdate(name, score, (_, old) => Math.Max(old, score));
            return Results.Json(new { rank = Board(hash, difficulty).FindIndex(s => s.Key == name) + 1, score = best });
        });
        return app;
    }

    static Level Read(string folder)
    {
        var info = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "info.dat")));
        return new Level(Path.GetFileName(folder), Hash(folder), (string)info["_songName"], (string)info["_songAuthorName"], (string)info["_levelAuthorName"],
            info["_difficultyBeatmapSets"].AsArray().SelectMany(s => s["_difficultyBeatmaps"].AsArray()).Select(b => (object)new { name = (string)b["_difficulty"] }).ToArray());
    }

    // SHA-1 over the files' bytes in ordinal order of their names, as the mod hashes a level folder.
    static string Hash(string folder) => Convert.ToHexStringLower(SHA1.HashData(Directory.GetFiles(folder)
        .OrderBy(Path.GetFileName, StringComparer.Ordinal).SelectMany(File.ReadAllBytes).ToArray()));
}
