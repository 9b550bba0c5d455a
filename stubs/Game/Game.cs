// Stand-in for the game and its mod loader: it builds the main menu, starts the mod, runs the frames
// and prints the visible screen (buttons in [brackets]) each time it changes. A typed button label
// clicks that button, `play <levelId> <difficulty> <score>` finishes a level, `quit` ends the game.
using System.Collections.Concurrent;
using BeatSaber.ViewSystem;
using HMUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelreTix;

public sealed class Game : IDisposable
{
    string shown;

    public Game(string dataPath)
    {
        // Unity's Application.dataPath is read-only, but this stub lets it be set, so Refresh
        // finds the CustomLevels folder under the path given on the command line, or under
        // GameData.
        Application.dataPath = dataPath;
        var menu = new GameObject("MainMenuViewController", typeof(RectTransform));
        ((RectTransform)menu.transform).sizeDelta = new Vector2(160, 80);
        menu.AddComponent<MainMenuViewController>();
        new Material(new Shader()) { name = "UINoGlow" };
        var title = Item(menu.transform, "Main Menu", false).GetComponent<TMP_Text>();
        title.font = new TMP_FontAsset();
        title.fontSharedMaterial = new Material(new Shader());
        foreach (var label in new[] { "Solo", "Online", "Options" }) Item(menu.transform, label, true);
        Plugin.Start(m => Console.WriteLine("[VelreTix] " + m), Refresh);
    }

    static GameObject Item(Transform parent, string label, bool button)
    {
        var item = new GameObject(label, typeof(RectTransform));
        item.transform.SetParent(parent, false);
        if (button) { item.AddComponent<Button>(); Item(item.transform, label, false); }
        else item.AddComponent<CurvedTextMeshPro>().text = label;
        return item;
    }

    // The game rescans its custom levels.
    static Task<bool> Refresh()
    {
        var folders = Directory.GetDirectories(Path.Combine(Application.dataPath, "CustomLevels"));
        Console.WriteLine("Custom levels: " + string.Join(", ", folders.Select(f => "custom_level_" + Path.GetFileName(f))));
        return Task.FromResult(true);
    }

    public string Screen() => string.Join("\n", Resources.FindObjectsOfTypeAll<GameObject>()
        .Where(g => g.transform.parent == null).SelectMany(g => Lines(g.transform)));

    static IEnumerable<string> Lines(Transform t)
    {
        if (!t.gameObject.activeSelf) return [];
        if (t.gameObject.GetComponent<Button>()) return ["[" + Label(t) + "]"];
        var text = t.gameObject.GetComponent<TMP_Text>()?.text;
        return (string.IsNullOrEmpty(text) ? [] : new[] { text }).Concat(t.Cast<Transform>().SelectMany(Lines));
    }

    static string Label(Transform button) => button.GetComponentsInChildren<TMP_Text>(true)[0].text;

    public void Frame()
    {
        Engine.Frame();
        var screen = Screen();
        if (screen != shown) Console.WriteLine("----\n" + (shown = screen));
    }

    public void Type(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 4 && words[0] == "play" && int.TryParse(words[3], out var score))
            Plugin.LevelFinished(words[1], words[2], score);
        else if (Resources.FindObjectsOfTypeAll<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy &&
            Label(b.transform).TrimEnd('›', ' ') == line.Trim()) is Button button && button) button.onClick.Invoke();
        else Console.WriteLine("No such button: " + line);
    }

    public void Dispose() => Engine.Quit();

    static void Main(string[] args)
    {
        using var game = new Game(Path.GetFullPath(args.FirstOrDefault() ?? "GameData"));
        var lines = new BlockingCollection<string>();
        new Thread(() => { for (string l; (l = Console.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            game.Frame();
            if (lines.TryTake(out var line, 20)) { if (line.Trim() == "quit") break; game.Type(line); }
        }
    }
}
