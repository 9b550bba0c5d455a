/*
 * Sets up one shared test environment and the helpers that drive it. The static constructor runs
 * once: it writes 26 level folders, each holding an info.dat with two difficulties, and points
 * console output and XDG_CONFIG_HOME at test-owned places. It then starts the server on a free
 * local port and stores its address in Url. Tests start a game, poll it frame by frame until text
 * appears, and run the device sign-in over HTTP. Parallel runs are off because the console,
 * environment and server are shared by the whole process.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelreTix.Tests;

// One service stand-in with 26 levels for all tests, and what the game prints.
static class World
{
    internal static readonly StringWriter Output = new();
    internal static readonly HttpClient Http = new();
    /// <summary>
    /// Url is assigned only in the static constructor, after the server has started.
    /// </summary>
    internal static readonly string Levels = Temp(), Url;

    static World()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
        // All console writes land in Output; Start clears it so earlier tests' text is gone.
        Console.SetOut(Output);
        for (var i = 0; i < 26; i++)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Levels, $"level{i:00}")).FullName, "info.dat"),
                $$"""{"_songName":"Song {{i}}","_songAuthorName":"Artist {{i}}","_levelAuthorName":"mapper","_difficultyBeatmapSets":[{"_difficultyBeatmaps":[{"_difficulty":"Easy"},{"_difficulty":"Hard"}]}]}""");
        // Port 0 lets the OS pick a free port; the bound address is read back from app.Urls.
        var app = Server.Build(["--levels", Levels, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        // Blocks until the server listens, so Url is usable once the constructor ends.
        app.StartAsync().Wait();
        Url = app.Urls.First();
    }

    internal static string Temp() => Directory.CreateTempSubdirectory().FullName;

    // Starts the game with the mod pointed at a service, and waits for the menu entry.
    internal static Game Start(string server = null)
    {
        // Must be set before the Game is created; null selects the shared server.
        Environment.SetEnvironmentVariable("VELRETIX_SERVER", server ?? Url);
        Output.GetStringBuilder().Clear();
        var game = new Game(Temp());
        game.Until("[VelreTix]");
        return game;
    }

    internal static Game Open(string server = null)
    {
        var game = Start(server);
        game.Type("VelreTix");
        return game;
    }

    internal static void Until(this Game game, string text) => game.Until(() => game.Screen().Contains(text));

    internal static void Until(this Game game, Func<bool> done)
    {
        // Advances one frame per check, every 10 ms, for up to 20 seconds; on timeout the
        // assertion fails with the current screen as its message.
        for (var end = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.UtcNow < end, game.Screen());
            game.Frame();
        }
    }

    // Confirms a code on the site's sign-in page.
    internal static void Confirm(string code, string name) => Http.PostAsync(Url + "/connect/",
        new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["name"] = name })).Result.EnsureSuccessStatusCode();

    // Signs in at the service as the mod does, and answers the token.
    internal static string SignIn(string name)
    {
        var device = Post("/api/game/device", "{}");
        Confirm((string)device["userCode"], name);
        // The token request reuses the deviceCode from the first call and succeeds only after
        // Confirm has accepted the userCode.
        return (string)Post("/api/game/token", $$"""{"deviceCode":"{{device["deviceCode"]}}"}""")["accessToken"];
    }

    static JsonNode Post(string path, string json) => JsonNode.Parse(Http.PostAsync(Url + path,
        new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

    internal static HttpStatusCode Me(string token) => Http.Send(new HttpRequestMessage(HttpMethod.Get, Url + "/api/game/me")
        { Headers = { Authorization = new("Bearer", token) } }).StatusCode;
}
