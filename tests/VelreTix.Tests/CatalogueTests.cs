using UnityEngine;
using Xunit;

namespace VelreTix.Tests;

public class CatalogueTests
{
    [Fact]
    public void Browsing_steps_one_level_and_loads_the_page_past_24()
    {
        using var game = World.Open();
        game.Until("Song 0\nArtist 0   ·   mapper");
        // Twenty-four steps from level 0 reach level 24, past the first page of 24, so the next
        // page must be loaded. The "25 / 26" counter then shows a 1-based position out of 26
        // levels.
        for (var i = 0; i < 24; i++) game.Type("Далее");
        game.Until("Song 24\nArtist 24   ·   mapper");
        Assert.Contains("25 / 26", game.Screen());
        game.Type("Назад");
        game.Until("Song 23");
        Assert.Contains("24 / 26", game.Screen());
    }

    [Fact]
    public void Difficulty_button_cycles_through_the_difficulties()
    {
        using var game = World.Open();
        game.Until("[Easy  ›]");
        game.Type("Easy");
        Assert.Contains("[Hard  ›]", game.Screen());
        game.Type("Hard");
        Assert.Contains("[Easy  ›]", game.Screen());
    }

    [Fact]
    public void Reload_after_a_failed_load_shows_the_catalogue()
    {
        // Nothing listens on port 9, so the first catalogue load fails with a refused connection.
        using var game = World.Open("http://127.0.0.1:9");
        game.Until("[Обновить]\nConnection refused");
        Environment.SetEnvironmentVariable("VELRETIX_SERVER", World.Url);
        game.Type("Обновить");
        game.Until("Song 0");
    }

    [Fact]
    public void Download_unpacks_the_level_under_its_hash_and_refreshes_the_songs()
    {
        using var game = World.Open();
        game.Until("Song 0");
        game.Type("Скачать");
        game.Until("Установлено. Откройте Solo → Custom Levels.");
        var hash = MapFiles.ComputeHash(Path.Combine(World.Levels, "level00"));
        // The installed folder hashes the same as the source folder, and it is named by that hash.
        Assert.Equal(hash, MapFiles.ComputeHash(Path.Combine(Application.dataPath, "CustomLevels", hash)));
        Assert.Contains("custom_level_" + hash, World.Output.ToString());
    }

    [Fact]
    public void Leaderboard_without_scores_says_so()
    {
        using var game = World.Open();
        game.Until("Song 0");
        game.Type("Таблица лидеров");
        game.Until("Ещё нет результатов · Easy");
    }

    [Fact]
    public async Task Request_failures_carry_the_status_and_message_and_a_long_answer_is_cut()
    {
        Environment.SetEnvironmentVariable("VELRETIX_SERVER", World.Url);
        var e = await Assert.ThrowsAsync<ServiceError>(() => Service.Json("/api/levels/none/leaderboard?difficulty=Easy", null, false, default));
        Assert.Equal((404, "Карта не найдена."), (e.Status, e.Message));
        e = await Assert.ThrowsAsync<ServiceError>(() => Service.Json("/api/none", null, false, default));
        // An unknown route returns no JSON error, so the message is the reason phrase.
        Assert.Equal((404, "Not Found"), (e.Status, e.Message));
        // A cap of 100 bytes is smaller than the zip, so reading stops with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Service.Request("/api/levels/level00/download", null, false, 100, default));
    }
}
