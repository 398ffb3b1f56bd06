/*
 * Stand-in for UnityEngine, which exists only inside the game: objects and components, Camera,
 * Light, RenderTexture, Material, Shader, Screen, Time, QualitySettings, Resources, SceneManagement
 * and Mathf, with the members HDRender calls. Engine is the example's handle on the player loop:
 * it runs one frame (Update on each enabled behaviour, then each camera's volume update) and loads
 * a scene. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum LightShadows { None, Hard, Soft }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public class Object
    {
        // Every object not yet destroyed; the Find calls read it.
        internal static readonly List<Object> Live = new();
        private bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() => Live.Add(this);

        private static bool Alive(Object o) => o is not null && !o._destroyed;
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here, OnDestroy included. Unity delays the actual
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            o._destroyed = true;
            Live.Remove(o);
            o.Destroyed();
        }

        internal virtual void Destroyed() => Engine.Call(this, "OnDestroy");

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.scene = SceneManager.Kept;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public Scene scene { get; internal set; } = SceneManager.GetActiveScene();

        public GameObject(string name) => this.name = name;

        // Like Unity, the new component's Awake runs before AddComponent returns.
        public T AddComponent<T>() where T : Component
        {
            // Only Awake runs here. Unity also calls OnEnable on an enabled new component before
            // AddComponent returns.
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal override void Destroyed()
        {
            foreach (var c in Components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void Destroyed()
        {
            gameObject.Components.Remove(this);
            base.Destroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && this != null;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
    }

    public class Light : Behaviour
    {
        public LightShadows shadows = LightShadows.Soft;
    }

    public class RenderTexture : Object
    {
        private int _w, _h;
        private bool _created;

        public RenderTexture(int width, int height, int depth) { _w = width; _h = height; }

        // As in Unity, a created texture must be released before its size changes.
        public int width { get => _w; set { Unlocked(); _w = value; } }
        public int height { get => _h; set { Unlocked(); _h = value; } }
        private void Unlocked()
        {
            if (_created) throw new InvalidOperationException("Setting the size of a created RenderTexture is not supported.");
        }

        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here. Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        public Shader shader;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Only properties already set through SetFloat count here, and an unset one reads as 0.
        /// Unity's HasProperty checks the material's shader.
        /// </summary>
        public bool HasProperty(string prop) => _floats.ContainsKey(prop);
        public float GetFloat(string prop) => _floats.TryGetValue(prop, out float v) ? v : 0f;
        public void SetFloat(string prop, float v) => _floats[prop] = v;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// The new size shows at once here. Unity applies the change when the current frame
        /// finishes.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class QualitySettings
    {
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    /// <summary>The player loop, driven by the example in place of the game.</summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new();

        // Calls a message method such as Awake or Update, private or not, as Unity does.
        internal static void Call(object o, string method)
        {
            Type t = o.GetType();
            if (!_methods.TryGetValue((t, method), out MethodInfo m))
            {
                for (Type k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                _methods[(t, method)] = m;
            }
            m?.Invoke(o, null);
        }

        /// <summary>One frame: Update on each enabled behaviour, then each camera's volume update.</summary>
        public static void Frame(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.frameCount++;
            // Start is never called here. Unity calls it once, before a behaviour's first Update.
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (b.isActiveAndEnabled) Call(b, "Update");
            foreach (var c in Object.Live.OfType<Camera>().ToArray())
                if (c.isActiveAndEnabled) HDCamera.GetOrCreate(c).UpdateVolumeAndPhysicalParameters();
        }

        /// <summary>Destroys the active scene's objects, lets build fill the new one, then raises sceneLoaded.</summary>
        public static void LoadScene(string name, Action build)
        {
            Scene old = SceneManager.GetActiveScene();
            foreach (var go in Object.Live.OfType<GameObject>().ToArray())
                if (go.scene.handle == old.handle) Object.Destroy(go);
            Scene s = SceneManager.Open(name);
            build();
            SceneManager.Loaded(s);
        }

        /// <summary>Destroys every object, kept ones included, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray()) Object.Destroy(o);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static int _handles = 1;
        private static Scene _active = new() { handle = 1, name = "Init" };
        internal static readonly Scene Kept = new() { handle = -1, name = "DontDestroyOnLoad" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        internal static Scene Open(string name) => _active = new Scene { handle = ++_handles, name = name };
        internal static void Loaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
    }
}
