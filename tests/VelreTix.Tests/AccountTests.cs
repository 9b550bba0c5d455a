using System.Net;
using UnityEngine;
using Xunit;

namespace VelreTix.Tests;

public class AccountTests
{
    [Fact]
    public void Sign_in_shows_the_code_and_links_the_account_once_confirmed()
    {
        using var game = World.Open();
        game.Type("Войти");
        game.Until("[Открыть сайт]");
        game.Type("Открыть сайт");
        var link = World.Output.ToString().Split('\n').Single(l => l.Contains("/connect/?code=")).Trim();
        // The code is everything after the first '=' in the printed link, that is, the value of
        // the code query parameter.
        var code = link[(link.IndexOf('=') + 1)..];
        Assert.Contains("Код входа   " + code, game.Screen());
        // The sign-in page served at that link must echo the code back in its form.
        Assert.Contains(code, World.Http.GetStringAsync(link).Result);
        World.Confirm(code, "Mira");
        game.Until("Игрок  Mira");
        Assert.Contains("Аккаунт привязан.", game.Screen());
        Service.ReadToken();
        Assert.Equal(HttpStatusCode.OK, World.Me(Service.Token));
    }

    [Fact]
    public void Stored_sign_in_is_restored_and_a_refused_one_dropped()
    {
        Service.SaveToken(World.SignIn("Noor"));
        using (var game = World.Open()) game.Until("Игрок  Noor");
        Service.SaveToken("refused");
        // The service never issued "refused", so the stored sign-in must be dropped; the test
        // waits until Token becomes null.
        using (var game = World.Open()) game.Until(() => Service.Token == null);
        Service.ReadToken();
        Assert.Null(Service.Token);
    }

    [Fact]
    public void Sign_out_clears_the_sign_in_even_when_the_service_fails()
    {
        foreach (var down in new[] { false, true })
        {
            var token = World.SignIn("Ada");
            Service.SaveToken(token);
            using var game = World.Open();
            game.Until("Игрок  Ada");
            // Nothing listens on port 9, so the logout request fails. The sign-in must still be
            // cleared locally, and the service keeps accepting the token (OK); when logout reached
            // the service, the token gives 401.
            if (down) Environment.SetEnvironmentVariable("VELRETIX_SERVER", "http://127.0.0.1:9");
            game.Type("Выйти");
            game.Until("Вы вышли из игры.");
            Service.ReadToken();
            Assert.Null(Service.Token);
            Assert.Equal(down ? HttpStatusCode.OK : HttpStatusCode.Unauthorized, World.Me(token));
        }
    }

    [Fact]
    public void Score_of_a_downloaded_level_is_sent_and_leads_the_leaderboard()
    {
        Service.SaveToken(World.SignIn("Lea"));
        using var game = World.Open();
        game.Until("Игрок  Lea");
        game.Type("Скачать");
        game.Until("Установлено.");
        var levels = Path.Combine(Application.dataPath, "CustomLevels");
        var hash = Path.GetFileName(Directory.GetDirectories(levels).Single());
        // A level folder whose info.dat has no fields, so the service does not know its hash.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(levels, "stray")).FullName, "info.dat"), "{}");
        // Not sent: no prefix, no such folder, a level the service doesn't know.
        foreach (var id in new[] { "custom_track_" + hash, "custom_level_missing", "custom_level_stray" }) game.Type($"play {id} Hard 5000");
        for (var i = 0; i < 30; i++) { game.Frame(); Thread.Sleep(10); }
        Assert.DoesNotContain("Результат", game.Screen());
        // The prefix in capitals is still sent, so matching of the prefix ignores case.
        game.Type($"play CUSTOM_LEVEL_{hash} Hard 900");
        game.Until("Личный рекорд   #1   ·   900");
        // Easy switches the selection to Hard, the difficulty the 900 was posted under, before the
        // leaderboard opens.
        game.Type("Easy");
        game.Type("Таблица лидеров");
        game.Until("1.  Lea    900");
    }
}
