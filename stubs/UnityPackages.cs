/*
 * Stand-ins for Unity's SceneManagement, Unity.Mathematics and Unity.Collections: scenes that the
 * host loads and unloads (with sceneLoaded / sceneUnloaded), float3 / quaternion maths, and a
 * NativeArray that holds a managed copy of its bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool isLoaded => SceneManager.Loaded.Contains(name);
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        internal static readonly List<string> Loaded = new List<string>();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static int sceneCount => Loaded.Count;
        /// <summary>
        /// The active scene is the last one loaded, even after an Additive load, which in Unity
        /// leaves the active scene unchanged.
        /// </summary>
        public static Scene GetActiveScene() => new Scene(Loaded.LastOrDefault() ?? string.Empty);

        /// <summary>Loads a scene by name; Single unloads the ones before it, as the engine does.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (string old in Loaded.ToArray()) UnloadScene(old);
            Loaded.Add(sceneName);
            // The scene is added and sceneLoaded fires synchronously inside this call, whereas
            // Unity finishes LoadScene in the next frame.
            sceneLoaded?.Invoke(new Scene(sceneName), mode);
        }

        public static void UnloadScene(string sceneName)
        {
            if (!Loaded.Remove(sceneName)) return;
            sceneUnloaded?.Invoke(new Scene(sceneName));
        }
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public override string ToString() => $"float3({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);
        public static quaternion RotateY(float angle) => new quaternion(0f, (float)Math.Sin(angle * 0.5), 0f, (float)Math.Cos(angle * 0.5));
    }

    public static class math
    {
        public static float3 min(float3 a, float3 b) => new float3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float radians(float degrees) => degrees * (float)(Math.PI / 180.0);

        /// <summary>Rotates v by the unit quaternion q.</summary>
        public static float3 mul(quaternion q, float3 v)
        {
            float4 r = q.value;
            float3 u = new float3(r.x, r.y, r.z);
            float3 t = cross(u, v) * 2f;
            return v + t * r.w + cross(u, t);
        }

        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;
        /// <summary>
        /// The allocator is ignored and the data is a managed copy of the array, while Unity
        /// allocates native memory with it.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { _items = (T[])array.Clone(); }
        public bool IsCreated => _items != null;
        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        public void Dispose() => _items = null;
    }
}
