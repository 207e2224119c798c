// Stand-in for the engine's runtime services (Time, Input, Application, Screen, Resources, Physics, layers) and its
// asset types (Texture2D, Sprite, Material, Renderer, Font, Camera, Canvas) with their enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Like time and unscaledTime, this only grows by the step passed to Frames.Step, never by
        /// wall-clock time as in Unity, so code that waits in real time sees no change here.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Setting this changes nothing else in this stub: Frames.Step still adds the full step to
        /// time and deltaTime, whereas in Unity both are scaled by it and a value of 0 freezes
        /// them.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    // Keys are held from SetKey on; GetKeyDown/GetKeyUp hold for the first frame (Frames.Step) after the change.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Prev = new HashSet<KeyCode>(),
            Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; private set; }
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetKey(KeyCode key, bool down) { if (down) Held.Add(key); else Held.Remove(key); }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void NextFrame()
        {
            Down.Clear(); Up.Clear();
            Down.UnionWith(Held.Except(Prev));
            Up.UnionWith(Prev.Except(Held));
            Prev.Clear(); Prev.UnionWith(Held);
        }
        public static void Clear() { Held.Clear(); Prev.Clear(); Down.Clear(); Up.Clear(); mousePosition = Vector3.zero; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        // Fixed layer table of the stand-in.
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker",
            "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Layers, name);
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public static class Physics
    {
        // Plumbing: the world is a flat ground plane on layer "terrain" at this height.
        public static float GroundHeight = 0f;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            // The queryTriggerInteraction argument is ignored and no colliders are tested, only
            // the plane: a ray that points down with terrain in layerMask hits at distance
            // (origin.y - GroundHeight) divided by the downward part of the unit direction, so
            // from y 5 straight down with GroundHeight 0 it reports distance 5 and a point at y 0.
            if (dir.y >= 0f || (layerMask & (1 << LayerMask.NameToLayer("terrain"))) == 0) return false;
            float t = (GroundHeight - origin.y) / dir.y;
            if (t < 0f || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = origin + dir * t, normal = Vector3.up, distance = t };
            return true;
        }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public TextureFormat format;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
            colors.CopyTo(_pixels, 0);
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { } // nothing to upload
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Material(Material source = null)
        {
            if (source == null) return;
            name = source.name;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
        }
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        [NonSerialized] private bool _own;
        // Each renderer gets its own copy on first use, as in the engine.
        public Material material
        {
            get { if (!_own || sharedMaterial == null) { sharedMaterial = new Material(sharedMaterial); _own = true; } return sharedMaterial; }
            set { sharedMaterial = value; _own = true; }
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class Camera : Behaviour { }
    public class Canvas : Behaviour { }
    public class CanvasRenderer : Component { }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus,
        Period, Slash, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon, Semicolon, Less,
        Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod,
        KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr, Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9
    }
}
