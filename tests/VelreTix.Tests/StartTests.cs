using System.IO.Compression;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VelreTix.Tests;

public class StartTests
{
    [Fact]
    public void Start_makes_one_lobby_and_a_second_start_takes_the_new_callbacks()
    {
        using var game = World.Start();
        Assert.Contains("Клиент VelreTix запущен.", World.Output.ToString());
        Action<string> log = _ => { };
        // A second start with a new log and a null refresh must not create a second Lobby, and it
        // must replace the log callback.
        Plugin.Start(log, null);
        Assert.Single(Resources.FindObjectsOfTypeAll<Lobby>());
        Assert.Same(log, Lobby.Log);
    }

    [Fact]
    public void Menu_entry_sits_at_the_bottom_and_comes_back_with_the_font_made_once()
    {
        using var game = World.Start();
        Assert.EndsWith("[Options]\n[VelreTix]", game.Screen());
        Assert.Contains("Главное меню: кнопка VelreTix добавлена.", World.Output.ToString());
        var entry = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "VelreTix" && g.GetComponent<Button>());
        Assert.Equal(-37, ((RectTransform)entry.transform).anchoredPosition.y);
        // Destroy takes effect at the end of the frame, so the entry is gone only after the next
        // Frame, and the mod must then add it again.
        GameObject.Destroy(entry);
        game.Frame();
        Assert.DoesNotContain("[VelreTix]", game.Screen());
        game.Until("[VelreTix]");
        // Re-adding the entry must reuse the font rather than create another one.
        Assert.Single(Resources.FindObjectsOfTypeAll<TMP_FontAsset>(), f => f.name == "Callevex UI");
    }

    [Fact]
    public void Open_hides_the_active_menu_items_and_Close_shows_just_those()
    {
        using var game = World.Start("http://127.0.0.1:9");
        // Online is hidden before opening, so Close must restore only the items that were active
        // and leave Online hidden.
        Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "Online").SetActive(false);
        var menu = game.Screen();
        game.Type("VelreTix");
        game.Until("[Обновить]\nConnection refused (127.0.0.1:9)");
        Assert.DoesNotContain("[Solo]", game.Screen());
        game.Type("Закрыть");
        game.Frame();
        Assert.Equal(menu, game.Screen());
    }

    [Fact]
    public void Installed_level_hashes_to_its_files_in_ordinal_order()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "b.dat", "Info.dat", "a.dat" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name[0]);
        var folder = Directory.CreateDirectory(Path.Combine(World.Temp(), "h")).FullName;
        // A stale file in the target folder must be removed by the install.
        File.WriteAllText(Path.Combine(folder, "old.dat"), "old");
        MapFiles.Install(Path.GetDirectoryName(folder), "h", zip.ToArray());
        Assert.False(File.Exists(Path.Combine(folder, "old.dat")));
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData("Iab"u8)), MapFiles.ComputeHash(folder));
    }
}
