// Stand-in for the engine's and the game's assemblies (UnityEngine, UnityEngine.UI, TMPro, HMUI,
// BeatSaber.ViewSystem): only the members that the mod calls, with the engine's object life cycle and
// a frame loop (Engine) that the game stand-in runs. It draws nothing.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static readonly Queue<Object> doomed = new Queue<Object>();
        bool destroyed;
        public string name { get; set; }
        public Object() => Live.Add(this);
        // A destroyed object tests false.
        public static implicit operator bool(Object o) => o != null && !o.destroyed;
        // Destroy takes effect at the end of the frame.
        public static void Destroy(Object o) { if (o) doomed.Enqueue(o); }
        /// <summary>
        /// Empty here; in Unity it keeps the root object alive across scene loads, and this stub
        /// has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void Kill() { destroyed = true; Live.Remove(this); }
        internal static void EndFrame() { while (doomed.Count > 0) { var o = doomed.Dequeue(); if (o) o.Kill(); } }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Only RectTransform is taken from the listed types; Unity's constructor adds every
            // component type it is given.
            transform = Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public SceneManagement.Scene scene => new SceneManagement.Scene(this);
        public void SetActive(bool value) => activeSelf = value;
        // The component wakes at once.
        public T AddComponent<T>() where T : Component, new() { var c = Add(new T()); (c as MonoBehaviour)?.Call("Awake"); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        internal IEnumerable<T> Components<T>(bool includeInactive) => (includeInactive || activeInHierarchy ? components.OfType<T>() : new T[0])
            .Concat(transform.children.SelectMany(c => c.gameObject.Components<T>(includeInactive)));
        T Add<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }
        // The children go with their parent.
        internal override void Kill()
        {
            foreach (var c in components.ToArray()) { (c as MonoBehaviour)?.Call("OnDestroy"); c.Kill(); }
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            transform.SetParent(null, false);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.Components<T>(includeInactive).ToArray();
    }

    public class MonoBehaviour : Component
    {
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// worldPositionStays is ignored because there are no positions; Unity would adjust the
        /// local transform to keep the world position when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition;
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
    }

    public struct Rect { public float width, height; }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public sealed class Shader : Object { }
    public sealed class Texture : Object { }

    // A material without shader properties.
    public sealed class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) { }
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public bool HasProperty(string name) => false;
        public void SetFloat(string name, float value) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static string dataPath { get; set; }
        /// <summary>
        /// Only prints the address; Unity opens it in the default browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine(url);
    }

    // The engine's frame loop: async continuations come back to the main thread between frames,
    // then every active behaviour updates, then destroyed objects go.
    public static class Engine
    {
        sealed class MainThread : SynchronizationContext
        {
            internal readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));
        }
        static readonly MainThread context = new MainThread();

        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            while (context.Posted.TryDequeue(out var action)) action();
            // Only Update is called. Unity also calls Start once before a behaviour's first
            // Update, and it skips disabled behaviours, which this stub has no notion of.
            foreach (var b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if (b && b.gameObject.activeInHierarchy) b.Call("Update");
            Object.EndFrame();
        }

        // Quitting destroys every object.
        public static void Quit()
        {
            foreach (var o in Object.Live.ToArray()) Object.Destroy(o);
            Object.EndFrame();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly GameObject owner;
        internal Scene(GameObject owner) => this.owner = owner;
        public bool IsValid() => owner;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public Material material;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic { }

    public struct ColorBlock { public Color highlightedColor, pressedColor; }

    public sealed class Button : MonoBehaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public sealed class ButtonClickedEvent
        {
            Action listeners;
            public void AddListener(Action call) => listeners += call;
            public void Invoke() => listeners?.Invoke();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public enum TextOverflowModes { Ellipsis }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public string text;
        public float fontSize, fontSizeMax, fontSizeMin;
        public bool richText, enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        public UnityEngine.Texture atlasTexture;
        public int atlasWidth, atlasHeight, atlasPadding;
        public UnityEngine.Material material;
        /// <summary>
        /// Ignores its arguments and never fails; TextMeshPro's version looks up the named system
        /// font and gives null when it is not found.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize) => new TMP_FontAsset();
        public bool TryAddCharacters(string characters) => true;
    }

    public static class ShaderUtilities
    {
        // Read and set by reflection.
#pragma warning disable CS0649
        internal static UnityEngine.Shader k_ShaderRef_MobileSDF;
    }
}

namespace HMUI
{
    public sealed class CurvedTextMeshPro : TMPro.TMP_Text { }
}

namespace BeatSaber.ViewSystem
{
    public sealed class MainMenuViewController : UnityEngine.MonoBehaviour { }
}
