/*
 * Stand-in for the Unity engine's UnityEngine namespace, for builds and runs outside the game.
 * It keeps the object tree (GameObject, Transform, RectTransform, components), sends the
 * MonoBehaviour messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy), holds
 * Texture2D pixels, key and mouse state (Input) and the clipboard (GUIUtility). Nothing is
 * rendered; the host example drives frames through Frame.Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// GameObject.Live lists every object not yet destroyed; Frame.Run and the Find methods search
    /// it, and DestroyTree removes a whole subtree from it. Messages reach behaviours through
    /// Behaviour.Send, which calls the most derived parameterless method of that name and logs any
    /// exception it throws. Awake comes once, the first time a behaviour is on an active object,
    /// and OnEnable or OnDisable follow each change of activeInHierarchy while it is enabled.
    /// Object's == treats a destroyed object as null, as Unity does. Input's Down and Up sets last
    /// until the end of the next Frame.Run.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4, RGB24 = 3, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftBracket = 91, Backslash = 92, RightBracket = 93,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            // Unity's order: Z, then X, then Y.
            double rx = ex * Math.PI / 360.0, ry = ey * Math.PI / 360.0, rz = ez * Math.PI / 360.0;
            var qx = new Quaternion((float)Math.Sin(rx), 0f, 0f, (float)Math.Cos(rx));
            var qy = new Quaternion(0f, (float)Math.Sin(ry), 0f, (float)Math.Cos(ry));
            var qz = new Quaternion(0f, 0f, (float)Math.Sin(rz), (float)Math.Cos(rz));
            return qy * qx * qz;
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(p.x, p.y, p.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => gray;
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return LerpUnclamped(a, b, t); }
        public static Color LerpUnclamped(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(float d, Color c) => c * d;
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        /// <summary>
        /// Compares channels exactly; Unity's Color equality is approximate.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max; s = max > 0f ? d / max : 0f;
            if (d <= 0f) { h = 0f; return; }
            if (max == c.r) h = ((c.g - c.b) / d) / 6f; else if (max == c.g) h = (2f + (c.b - c.r) / d) / 6f; else h = (4f + (c.r - c.g) / d) / 6f;
            if (h < 0f) h += 1f;
        }
        public static Color HSVToRGB(float h, float s, float v)
        {
            h = (h % 1f + 1f) % 1f * 6f; int i = (int)Math.Floor(h); float f = h - i;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i % 6) { case 0: return new Color(v, t, p); case 1: return new Color(q, v, p); case 2: return new Color(p, v, t); case 3: return new Color(p, q, v); case 4: return new Color(t, p, v); default: return new Color(v, p, q); }
        }
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1;
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(To(c.r), To(c.g), To(c.b), To(c.a));
        private static byte To(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 min => new Vector2(x, y);
        public Vector2 max => new Vector2(x + width, y + height);
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Epsilon = float.Epsilon;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] v) => v.Min();
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] v) => v.Max();
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Log(float f, float b) => (float)Math.Log(f, b);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float MoveTowards(float c, float t, float d) => Math.Abs(t - c) <= d ? t : c + Math.Sign(t - c) * d;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-6f);
        /// <summary>
        /// Always 0.5 here; Unity returns noise that varies with x and y.
        /// </summary>
        public static float PerlinNoise(float x, float y) => 0.5f;
    }

    public static class Random
    {
        private static System.Random _rng = new System.Random();
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => _rng.Next(minInclusive, maxExclusive);
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static float value => (float)_rng.NextDouble();
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// time, deltaTime and realtimeSinceStartup mirror the unscaled values, so there is no time
        /// scale and deltaTime stays 1/60 unless the host sets it; in Unity time and deltaTime
        /// follow Time.timeScale.
        /// </summary>
        public static float time => unscaledTime;
        public static float deltaTime => unscaledDeltaTime;
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static string version => "0";
    }

    public static class Resources
    {
        /// <summary>
        /// Unloads nothing and returns null; Unity returns an AsyncOperation.
        /// </summary>
        public static object UnloadUnusedAssets() => null;
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard: kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    /// <summary>Key and mouse state, set by the host between frames (Frame.Press/Release).</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Up.Contains(k);
        public static bool GetMouseButton(int b) => Held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => Down.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => Up.Contains(KeyCode.Mouse0 + b);
        public static bool anyKeyDown => Down.Count > 0;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class Object
    {
        private string _name = string.Empty;
        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        internal bool Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && Destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once and ignores the delay; Unity defers destruction to the end of the frame
        /// or until the delay passes, so code reading the object later in the same frame sees it
        /// gone here but present in Unity.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float delay) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (o is null || o.Destroyed) return;
            // A GameObject takes its whole subtree with it; a Transform on its own is left alone,
            // where Unity logs an error.
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform) { }
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.Destroyed = true;
        }
        public static void DontDestroyOnLoad(Object o) { }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            ActivationChanged(was);
        }

        internal void ActivationChanged(bool wasActive)
        {
            bool now = activeInHierarchy;
            if (wasActive == now) return;
            foreach (GameObject g in Tree())
            {
                foreach (Component c in g.Components.ToArray())
                {
                    if (c is Behaviour b && !b.Destroyed)
                    {
                        if (now && g.activeInHierarchy) { b.EnsureAwake(); if (b.enabled) b.Send("OnEnable"); }
                        else if (!now && b.enabled && b.Awoken) b.Send("OnDisable");
                    }
                }
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                var old = transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.Attach(this);
                transform = t;
                if (old != null)
                {
                    Components.Remove(old);
                    t.CopyFrom(old);
                }
                Components.Insert(0, t);
                return t;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(req.Type) == null) AddComponent(req.Type);
            if (c is Behaviour b && activeInHierarchy)
            {
                b.EnsureAwake();
                if (b.enabled && !b.Destroyed) b.Send("OnEnable");
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.Awoken)
            {
                if (activeInHierarchy && b.enabled) b.Send("OnDisable");
                b.Send("OnDestroy");
            }
            c.Destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (Destroyed) return;
            var all = Tree().ToList();
            bool active = activeInHierarchy;
            foreach (GameObject g in all)
                foreach (Component c in g.Components.ToArray())
                    if (c is Behaviour b && b.Awoken)
                    {
                        if (active && g.activeInHierarchy && b.enabled) b.Send("OnDisable");
                        b.Send("OnDestroy");
                    }
            transform.SetParent(null, false);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.Components) c.Destroyed = true;
                g.Destroyed = true;
                Live.Remove(g);
            }
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T && !c.Destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        /// <summary>
        /// Climbs regardless of active state; Unity's GetComponentInParent&lt;T&gt;() without
        /// includeInactive skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal void Attach(GameObject go) => _gameObject = go;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag => _gameObject.tag;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type Type;
        public RequireComponent(Type type) { Type = type; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken, Started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && Awoken) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void EnsureAwake()
        {
            if (Awoken) return;
            Awoken = true;
            Send("Awake");
        }

        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine first steps on the next Frame.Run, and anything it yields, wait objects
            // included, holds it for one frame only; Unity runs it at once up to its first yield
            // and honours wait objects.
            Frame.Coroutines.Add((this, routine));
            return new Coroutine();
        }
        public void StopAllCoroutines() => Frame.Coroutines.RemoveAll(c => c.Owner == this);
    }

    public sealed class Coroutine { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Stored apart from localRotation; in Unity each is derived from the other.
        /// </summary>
        public Vector3 localEulerAngles { get; set; }

        internal virtual void CopyFrom(Transform other)
        {
            _parent = other._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(other)] = this;
            Children.AddRange(other.Children);
            foreach (Transform c in Children) c._parent = this;
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public void SetParent(Transform parent) => SetParent(parent, true);
        /// <summary>
        /// worldPositionStays is ignored and local values are kept, so the world position follows
        /// the new parent; Unity adjusts local values to keep the world pose when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            bool was = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            gameObject.ActivationChanged(was);
        }
        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        /// <summary>
        /// Matches direct children by name only; Unity also accepts a slash-separated path.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (Transform c in Children.ToArray()) c.SetParent(null); }
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        /// <summary>
        /// Adds parent positions only, ignoring parent rotation and scale, which Unity applies: a
        /// child at local (1,0,0) under a parent at (5,0,0) scaled 2 sits at (6,0,0) here and at
        /// (7,0,0) in Unity.
        /// </summary>
        public virtual Vector3 position { get => (_parent != null ? _parent.position : Vector3.zero) + localPosition; set => localPosition = value - (_parent != null ? _parent.position : Vector3.zero); }
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 lossyScale => _parent == null ? localScale : new Vector3(localScale.x * _parent.lossyScale.x, localScale.y * _parent.lossyScale.y, localScale.z * _parent.lossyScale.z);
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            _pixels = new Color32[width * height];
        }
        public TextureFormat format { get; }
        public int ApplyCount { get; private set; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are clamped whatever wrapMode says; Unity repeats them when the
        /// mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixelData(byte[] data, int mipLevel)
        {
            // Reads four bytes per pixel in RGBA order whatever the format, and ignores mipLevel.
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        /// <summary>
        /// Only counts calls; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() => ApplyCount++;
        public void Apply(bool updateMipmaps) => Apply();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => Apply();
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; return true; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Set by hand here; Unity finds the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas => GetComponentInParentCanvas();
        private Canvas GetComponentInParentCanvas()
        {
            Canvas top = this;
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.gameObject.GetComponent<Canvas>();
                if (c != null) top = c;
            }
            return top;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        public Color Color { get; private set; } = Color.white;
        public void SetColor(Color c) => Color = c;
        public Color GetColor() => Color;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine
{
    /// <summary>
    /// A rect in its parent's space. Sizes come from anchors and sizeDelta only (no layout pass);
    /// a rect without a RectTransform parent sits in screen space, origin bottom-left.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D { get => anchoredPosition; set => anchoredPosition = value; }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            anchoredPosition = other.localPosition;
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The pivot's place in the parent's space (relative to the parent's pivot).</summary>
        private Vector2 PivotInParent
        {
            get
            {
                Rect pr = ParentRect;
                var anchorRef = new Vector2(
                    pr.x + pr.width * Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x),
                    pr.y + pr.height * Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
                return anchorRef + anchoredPosition;
            }
        }

        public override Vector3 position
        {
            get
            {
                if (parent is RectTransform p)
                {
                    Vector3 s = p.lossyScale;
                    Vector2 local = PivotInParent;
                    return p.position + new Vector3(local.x * s.x, local.y * s.y, 0f);
                }
                return PivotInParent;
            }
            // Setting position does nothing here; Unity moves the rect.
            set { }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - pr.width * (anchorMax.x - anchorMin.x), sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - pr.height * (anchorMax.y - anchorMin.y));
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            corners[0] = p + new Vector3(r.xMin * s.x, r.yMin * s.y, 0f);
            corners[1] = p + new Vector3(r.xMin * s.x, r.yMax * s.y, 0f);
            corners[2] = p + new Vector3(r.xMax * s.x, r.yMax * s.y, 0f);
            corners[3] = p + new Vector3(r.xMax * s.x, r.yMin * s.y, 0f);
        }

        /// <summary>Stand-in helper: the screen point of a normalized place inside this rect (0..1 each way).</summary>
        public Vector2 ScreenPointAt(Vector2 normalized)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            return new Vector2(p.x + (r.x + r.width * normalized.x) * s.x, p.y + (r.y + r.height * normalized.y) * s.y);
        }

        public enum Axis { Horizontal, Vertical }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.position, s = rect.lossyScale;
            // The camera is ignored and the result is always true; Unity returns false when the
            // point cannot be projected onto the rect's plane. The local point is measured from
            // the pivot and divided by scale, with a zero scale treated as 1.
            localPoint = new Vector2((screenPoint.x - p.x) / (s.x == 0f ? 1f : s.x), (screenPoint.y - p.y) / (s.y == 0f ? 1f : s.y));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
    }

    /// <summary>
    /// Stand-in for Unity's player loop: the host calls Run once per frame. It advances Time,
    /// starts and updates every enabled behaviour on an active object, steps coroutines, then
    /// clears the keys pressed or released for this frame.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();

        public static void Run()
        {
            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
            var behaviours = GameObject.Live.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<Behaviour>()).ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (b.Destroyed || !b.isActiveAndEnabled || b.Started) continue;
                b.Started = true;
                b.Send("Start");
            }
            foreach (Behaviour b in behaviours)
                if (!b.Destroyed && b.isActiveAndEnabled) b.Send("Update");
            foreach (Behaviour b in behaviours)
                if (!b.Destroyed && b.isActiveAndEnabled) b.Send("LateUpdate");
            // Coroutines step after LateUpdate and keep running while the owner's object is
            // inactive; Unity resumes yield-null routines between Update and LateUpdate and stops
            // a behaviour's coroutines when its GameObject is deactivated.
            foreach (var c in Coroutines.ToArray())
                if (c.Owner.Destroyed || !c.Routine.MoveNext()) Coroutines.Remove(c);
            Input.Down.Clear();
            Input.Up.Clear();
        }

        /// <summary>Presses a key (or mouse button as KeyCode.Mouse0..2) for the next frame.</summary>
        public static void Press(KeyCode key)
        {
            if (Input.Held.Add(key)) Input.Down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (Input.Held.Remove(key)) Input.Up.Add(key);
        }
    }
}
