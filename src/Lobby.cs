/*
 * Adds a catalog panel to the game's main menu. A persistent host object polls for the active main
 * menu, adds an entry button, and on click hides the menu's other children and shows a panel that
 * Render rebuilds from scratch after every state change. Catalog paging, account pairing,
 * downloads, leaderboards and score submission all go through Service calls and share the lifetime
 * cancellation source. The busy flag lets only one Work operation run at a time, but pairing and
 * Submit run outside Work and can overlap it. StartLobby must set the static callbacks before the
 * component wakes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BeatSaber.ViewSystem;
using HMUI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VelreTix
{
    sealed class Lobby : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so
        /// StartLobby can reuse a live instance.
        /// </summary>
        internal static Lobby Current;
        internal static Action<string> Log;
        /// <summary>
        /// Called after an install. A null callback or a false result makes Install ask for a
        /// restart instead.
        /// </summary>
        internal static Func<Task<bool>> SongsChanged;
        /// <summary>
        /// Cancelled in OnDestroy so pending requests and file work stop when the host goes away.
        /// Pairing links to it.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Menu children that Open deactivated, kept so Close can reactivate exactly those.
        /// </summary>
        readonly List<GameObject> hiddenMenu = new List<GameObject>();
        List<JObject> levels = new List<JObject>();
        /// <summary>
        /// Non-null only while BeginPairing runs, which also blocks a second pairing.
        /// </summary>
        CancellationTokenSource pairing;
        GameObject entry, panel;
        TMPro.TMP_FontAsset face, windowsFont;
        Material textMaterial, surfaceMaterial;
        bool fontAttempted;
        static readonly Color Surface = new Color(.043f, .034f, .068f, .99f), ButtonColor = new Color(.19f, .13f, .31f, 1);
        static readonly Color Accent = new Color(.65f, .46f, .98f, 1);
        MainMenuViewController menu;
        string root, username, code, verificationLink, status, board;
        /// <summary>
        /// offset is the catalog index of the current page's first level and stays a multiple of
        /// 24. item indexes into levels, difficulty into that level's difficulties array.
        /// </summary>
        int offset, total, item, difficulty;
        bool busy, loaded;
        float nextProbe;
        string savedScore;

        /// <summary>
        /// Always replaces the static callbacks, even when an instance already exists. AddComponent
        /// runs Awake at once, which calls Log, so Log has to be assigned first.
        /// </summary>
        internal static Lobby StartLobby(Action<string> logger, Func<Task<bool>> refresh)
        {
            Log = logger;
            SongsChanged = refresh;
            if (Current) return Current;
            var host = new GameObject("VelreTix");
            // Keeps the host, and so the panel state and token, across scene loads.
            DontDestroyOnLoad(host);
            return host.AddComponent<Lobby>();
        }

        void Awake()
        {
            Current = this;
            root = Path.Combine(UnityEngine.Application.dataPath, "CustomLevels");
            Service.ReadToken();
            Log("Клиент VelreTix запущен.");
        }

        void OnDestroy()
        {
            // A second, replaced instance must not clear the reference to the live one.
            if (Current == this) Current = null;
            lifetime.Cancel();
            pairing?.Cancel();
            if (entry) Destroy(entry);
            if (panel) Destroy(panel);
        }

        void Update()
        {
            // Once the entry button exists, probing stops. If the menu is torn down with the
            // button, Unity's destroyed-object check makes entry false again and probing resumes
            // every 1.5 seconds of unscaled time.
            if (entry || Time.unscaledTime < nextProbe) return;
            nextProbe = Time.unscaledTime + 1.5f;
            menu = Resources.FindObjectsOfTypeAll<MainMenuViewController>()
                .FirstOrDefault(x => x && x.gameObject.scene.IsValid() && x.gameObject.activeInHierarchy);
            if (!menu) return;
            // Borrows the font and material of the first menu text that has a font, so the panel
            // matches the menu when no system font can be made.
            var text = menu.GetComponentsInChildren<TMPro.TMP_Text>(true).FirstOrDefault(x => x.font);
            if (!text) return;
            face = text.font;
            textMaterial = text.fontSharedMaterial;
            // The font creation is tried only once per instance, even if it fails.
            if (!fontAttempted)
            {
                fontAttempted = true;
                var shaderField = typeof(TMPro.ShaderUtilities).GetField("k_ShaderRef_MobileSDF",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                object oldShader = shaderField?.GetValue(null);
                try
                {
                    // The private static shader reference is borrowed from the menu text only when
                    // it was unset, and finally puts it back to null, so the shared TMPro state is
                    // left as it was found.
                    if (oldShader == null) shaderField?.SetValue(null, textMaterial.shader);
                    windowsFont = TMPro.TMP_FontAsset.CreateFontAsset("Segoe UI", "Regular", 72);
                }
                catch (Exception e) { Log("Загрузка шрифта: " + e.GetType().Name); }
                finally { if (oldShader == null) shaderField?.SetValue(null, null); }
                if (windowsFont)
                {
                    windowsFont.name = "Callevex UI";
                    // Pre-fills the atlas with Cyrillic and Latin letters and digits so the panel
                    // text renders without gaps.
                    windowsFont.TryAddCharacters("АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
                    // The copied material keeps the menu's text shader. The atlas size and padding
                    // values are set only where that shader exposes those properties.
                    var material = new Material(textMaterial);
                    material.mainTexture = windowsFont.atlasTexture;
                    if (material.HasProperty("_TextureWidth"))
                        material.SetFloat("_TextureWidth", windowsFont.atlasWidth);
                    if (material.HasProperty("_TextureHeight"))
                        material.SetFloat("_TextureHeight", windowsFont.atlasHeight);
                    if (material.HasProperty("_GradientScale"))
                        material.SetFloat("_GradientScale", windowsFont.atlasPadding + 1);
                    windowsFont.material = material;
                }
            }
            if (windowsFont) { face = windowsFont; textMaterial = windowsFont.material; }
            surfaceMaterial = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "UINoGlow");
            var rect = menu.transform as RectTransform;
            // With a centred anchor the bottom edge sits at minus half the height. For a
            // 70-unit-tall menu the button centre lands at -35 + 3 = -32.
            var bottom = -rect.rect.height / 2f;
            entry = Button(rect, 0, bottom + 3, 33, 5.5f, "VelreTix", Open, true);
            Log("Главное меню: кнопка VelreTix добавлена.");
        }

        internal void Open()
        {
            // Reopening discards an old panel so only one exists.
            if (panel) Destroy(panel);
            hiddenMenu.Clear();
            // Only children active right now are hidden and recorded, so children that were
            // already hidden stay hidden after Close.
            foreach (Transform child in menu.transform)
                if (child.gameObject != entry && child.gameObject.activeSelf)
                {
                    hiddenMenu.Add(child.gameObject);
                    child.gameObject.SetActive(false);
                }
            panel = Rect(menu.transform, "Callevex • Studio", 0, 0, 118, 66).gameObject;
            var background = panel.AddComponent<Image>();
            if (surfaceMaterial) background.material = surfaceMaterial;
            background.color = Surface;
            entry.SetActive(false);
            Render();
            // The first open loads page one and then restores the user inside a single Work call.
            // An error in either shows up as the status text.
            if (!loaded) Work(async () => { await LoadPage(); await RestoreUser(); });
        }

        async Task RestoreUser()
        {
            if (Service.Token == null) return;
            try
            {
                var me = await Service.Json("/api/game/me", null, true, lifetime.Token);
                username = (string)me["user"]["username"];
            }
            catch (ServiceError e) when (e.Status == 401) { Service.SaveToken(null); }
        }

        void Close()
        {
            if (panel) Destroy(panel);
            panel = null;
            foreach (var hidden in hiddenMenu)
                if (hidden) hidden.SetActive(true);
            hiddenMenu.Clear();
            if (entry) entry.SetActive(true);
        }

        void Render()
        {
            if (!panel) return;
            // Children are deactivated before Destroy because destruction is deferred to the end
            // of the frame, and the old widgets would otherwise stay visible and clickable beside
            // the new ones.
            for (int i = panel.transform.childCount - 1; i >= 0; i--)
            {
                var child = panel.transform.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            var parent = panel.transform;
            Label(parent, -24, 28, 62, 6, "VELRETIX", 5, Accent);
            Button(parent, 46, 28, 17, 5, "Закрыть", Close);
            // A pending pairing code takes priority over the username line.
            Label(parent, -19, 20, 74, 6, code != null ? "Код входа   " + code :
                username == null ? "Аккаунт не привязан" : "Игрок  " + username, 3.7f, Color.white);
            if (code != null) Button(parent, 37, 20, 32, 5, "Открыть сайт", () => Application.OpenURL(verificationLink));
            else if (username == null) Button(parent, 37, 20, 32, 5, "Войти", BeginPairing);
            else Button(parent, 37, 20, 32, 5, "Выйти", SignOut);
            // Guards against an empty page or an item index past the loaded list.
            var level = item < levels.Count ? levels[item] : null;
            Label(parent, 0, 12, 104, 6, level == null ? (busy ? "Загрузка каталога…" : "Пока нет карт") :
                (string)level["title"], 5, Color.white);
            Label(parent, 0, 6, 104, 4, level == null ? "" : (string)level["artist"] + "   ·   " + (string)level["username"],
                3.3f, Accent);
            Button(parent, -45, -1, 18, 5, "Назад", () => Move(-1));
            Button(parent, 45, -1, 18, 5, "Далее", () => Move(1));
            var diffs = level?["difficulties"] as JArray;
            if (diffs != null && diffs.Count > 0)
            {
                Button(parent, -16, -1, 31, 5, (string)diffs[difficulty]["name"] + "  ›", () =>
                {
                    // Cycles through the difficulties. With 3 entries, index 2 wraps to 0. The old
                    // leaderboard is cleared because it belongs to the previous difficulty.
                    difficulty = (difficulty + 1) % diffs.Count;
                    board = null;
                    Render();
                });
                Button(parent, 17, -1, 30, 5, "Скачать", () => Work(Install), true);
                Button(parent, -32, -9, 42, 5, "Таблица лидеров", () => Work(Leaderboard));
                // Shows the catalog position. offset 24 and item 3 give "28 / total".
                Label(parent, 23, -9, 47, 5, (offset + item + 1) + " / " + total, 3.3f, Color.white);
            }
            else Button(parent, 0, -2, 38, 5, "Обновить", () => Work(LoadPage));
            // Shows the first text that is set: leaderboard, then status, then the saved score,
            // then a default line.
            Label(parent, 0, -18, 105, 13, board ?? status ?? savedScore ?? "Карты сообщества · прохождения соло", 3.2f, Color.white);
            if (code != null) Label(parent, 0, -28, 106, 4, "Введите код на songs.rhythm-hub.example/connect/", 3.1f, Accent);
            else Label(parent, 0, -28, 106, 4, savedScore ?? "", 3.1f, Accent);
        }

        void Move(int direction)
        {
            // Ignored while an operation runs, so the page cannot shift under a pending request.
            if (busy || levels.Count == 0) return;
            var next = offset + item + direction;
            if (next < 0 || next >= total) return;
            difficulty = 0; board = null; status = null;
            // A target on the loaded page just moves the cursor without a request.
            if (next >= offset && next < offset + levels.Count)
            {
                item = next - offset;
                Render();
                return;
            }
            Work(async () =>
            {
                int previousOffset = offset;
                // Snaps to the page holding the target. From index 47 forward to 48, offset
                // becomes 48 and item 0. From 48 back to 47, offset becomes 24 and item min(23,
                // count-1).
                offset = (next / 24) * 24;
                try
                {
                    await LoadPage();
                    // Set after LoadPage, because LoadPage resets item to 0.
                    item = Math.Min(next - offset, Math.Max(0, levels.Count - 1));
                }
                catch { offset = previousOffset; throw; }
            });
        }

        async Task LoadPage()
        {
            var response = await Service.Json("/api/levels?limit=24&offset=" + offset, null, false, lifetime.Token);
            levels = ((JArray)response["levels"]).Children<JObject>().ToList();
            total = (int)response["total"];
            // A new page invalidates the cursor, the difficulty choice and any leaderboard.
            item = 0; difficulty = 0; board = null;
            loaded = true;
        }

        /// <summary>
        /// async void, so every exception is caught here. Render runs before and after so the
        /// loading state and the result both show.
        /// </summary>
        async void Work(Func<Task> action)
        {
            if (busy) return;
            busy = true; status = null; Render();
            try { await action(); }
            catch (OperationCanceledException) { status = "Запрос отменён."; }
            catch (Exception e) { status = e.Message; Log("Операция: " + e.GetType().Name); }
            finally { busy = false; Render(); }
        }

        async void SignOut()
        {
            if (busy) return;
            busy = true;
            try
            {
                await Service.Json("/api/game/logout", new JObject(), true, lifetime.Token);
            }
            catch (Exception) { }
            finally
            {
                Service.SaveToken(null);
                username = null;
                busy = false;
                status = "Вы вышли из игры.";
                Render();
            }
        }

        async void BeginPairing()
        {
            if (pairing != null) return;
            // Linked to lifetime, so destroying the host also stops polling.
            pairing = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = pairing.Token;
            status = "Получаем код…";
            Render();
            try
            {
                var start = await Service.Json("/api/game/device", new JObject(), false, token);
                code = (string)start["userCode"];
                verificationLink = Service.VerificationUrl(code, (string)start["verificationUri"]);
                var device = (string)start["deviceCode"];
                // The server's lifetime is capped at 900 seconds and the poll interval is at least
                // 5. expiresIn 1800 with interval 2 gives about 180 polls 5 seconds apart.
                var expires = DateTime.UtcNow.AddSeconds(Math.Min(900, (int)start["expiresIn"]));
                int wait = Math.Max(5, (int)start["interval"]);
                status = "Подтвердите вход на сайте.";
                Render();
                while (DateTime.UtcNow < expires)
                {
                    await Task.Delay(TimeSpan.FromSeconds(wait), token);
                    var response = await Service.Json("/api/game/token", new JObject { ["deviceCode"] = device }, false, token);
                    // Any other status keeps polling until expiry.
                    if ((string)response["status"] == "linked")
                    {
                        // When the token cannot be saved, the login still works for this session,
                        // and the status message says so.
                        bool tokenSaved = Service.SaveToken((string)response["accessToken"]);
                        username = (string)response["username"];
                        status = tokenSaved ? "Аккаунт привязан." : "Вход действует до выхода из игры.";
                        return;
                    }
                }
                status = "Код истёк. Нажмите «Войти» ещё раз.";
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { status = e.Message; Log("Вход: " + e.GetType().Name); }
            finally { code = null; pairing.Dispose(); pairing = null; Render(); }
        }

        async Task Install()
        {
            // Reads the selected level before any await, so later paging cannot change which level
            // is installed.
            var level = levels[item];
            var hash = (string)level["hash"];
            status = "Загрузка уровня…";
            board = null;
            Render();
            byte[] zip = await Service.Request("/api/levels/" + Uri.EscapeDataString((string)level["id"]) +
                "/download", null, false, 64L << 20, lifetime.Token);
            // Unpacking runs off the main thread. It uses the hash read before the download.
            await Task.Run(() => MapFiles.Install(root, hash, zip), lifetime.Token);
            bool refreshed = SongsChanged != null && await SongsChanged();
            status = refreshed ? "Установлено. Откройте Solo → Custom Levels." :
                "Установлено. Перезапустите игру и откройте Solo → Custom Levels.";
        }

        async Task Leaderboard()
        {
            var level = levels[item];
            var name = (string)level["difficulties"][difficulty]["name"];
            var response = await Service.Json("/api/levels/" + Uri.EscapeDataString((string)level["id"]) +
                "/leaderboard?difficulty=" + Uri.EscapeDataString(name), null, false, lifetime.Token);
            // Keeps the top three rows. Scores use N0 grouping in the current culture, so 1234567
            // shows as 1,234,567 under an English culture.
            var rows = ((JArray)response["scores"]).Take(3).Select(x => (int)x["rank"] + ".  " +
                (string)x["username"] + "    " + ((long)x["score"]).ToString("N0")).ToArray();
            board = rows.Length == 0 ? "Ещё нет результатов · " + name : string.Join("\n", rows);
        }

        internal async void Submit(string levelId, string diff, int score)
        {
            // Only custom levels count, and only with a saved token. The prefix check ignores
            // case.
            if (Service.Token == null || !levelId.StartsWith("custom_level_", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var folder = levelId.Substring("custom_level_".Length);
                // Keeps the path inside the levels root. For "custom_level_../x", GetFileName
                // returns "x", which differs from "../x", so the method returns.
                if (folder != Path.GetFileName(folder) || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                var path = Path.Combine(root, folder);
                // Skips symbolic links and junctions, so only a real folder is hashed.
                if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;

                var hash = await Task.Run(() => MapFiles.ComputeHash(path), lifetime.Token);
                if (!Service.HashPattern.IsMatch(hash)) return;
                // Checked first. A 404 here, for a level the server does not know, falls into the
                // silent catch below.
                await Service.Json("/api/game/levels/" + hash, null, false, lifetime.Token);
                var rank = await Service.Json("/api/game/scores", new JObject
                {
                    ["hash"] = hash, ["difficulty"] = diff, ["score"] = score
                }, true, lifetime.Token);
                savedScore = "Личный рекорд   #" + (int)rank["rank"] + "   ·   " + ((long)rank["score"]).ToString("N0");
                Render();
                Log("Результат соло передан.");
            }
            catch (ServiceError e) when (e.Status == 404) { }
            catch (Exception e) { savedScore = "Результат не отправлен: " + e.Message; Render(); Log("Результат: " + e.GetType().Name); }
        }

        static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            // Centred anchors make x and y offsets from the parent's centre, and sizeDelta the
            // absolute size.
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(w, h);
            rect.anchoredPosition = new Vector2(x, y);
            // Copies the parent's layer so the element renders with the same cameras.
            rect.gameObject.layer = parent.gameObject.layer;
            return rect;
        }

        void Label(Transform p, float x, float y, float w, float h, string value, float size, Color color)
        {
            var rect = Rect(p, "Label", x, y, w, h);
            // Kept inactive while configured, so the text component first enables with its font
            // and material already set.
            rect.gameObject.SetActive(false);
            var text = rect.gameObject.AddComponent<CurvedTextMeshPro>();
            text.font = face;
            text.fontSharedMaterial = textMaterial;
            text.fontSize = size; text.richText = false; text.color = color;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            // Auto-size can shrink the text to 76 percent. Size 5 goes down to 3.8 before the
            // ellipsis cuts it.
            text.enableAutoSizing = true; text.fontSizeMax = size; text.fontSizeMin = size * .76f;
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // Rich text is off so server strings appear literally.
            text.raycastTarget = false; text.text = value ?? "";
            rect.gameObject.SetActive(true);
        }

        GameObject Button(Transform p, float x, float y, float w, float h, string label, Action click, bool accent = false)
        {
            var rect = Rect(p, label, x, y, w, h);
            var background = rect.gameObject.AddComponent<Image>();
            if (surfaceMaterial) background.material = surfaceMaterial;
            background.color = accent ? new Color(.4f, .24f, .66f, 1) : ButtonColor;
            var button = rect.gameObject.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = background;
            var colors = button.colors;
            colors.highlightedColor = new Color(1, .83f, 1); colors.pressedColor = Accent;
            button.colors = colors;
            // The lambda calls the delegate passed in when the button was built.
            button.onClick.AddListener(() => click());
            // The caption is slightly smaller than the button so it stays inside the background.
            Label(rect, 0, 0, w - 1, h - .2f, label, 3.4f, Color.white);
            return rect.gameObject;
        }
    }
}
