// Stand-in for UnityEngine (plain engine stand-in; Unity cannot be had here): Time, Screen, Input, Application, Resources, Debug, Random, Camera, Collider, Animator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Static engine services and a few components run off internal state that other code pushes
    /// in: Time.Advance and Input.BeginFrame step the clock and keys one frame, the Reset methods
    /// restore per-world defaults, and every constructed Camera joins a list that main and
    /// allCameras filter.
    /// </summary>
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public static class Time
    {
        internal static int s_frame;
        internal static float s_time, s_unscaled, s_delta, s_unscaledDelta;
        public static int frameCount { get { return s_frame; } }
        public static float time { get { return s_time; } }
        public static float timeSinceLevelLoad { get { return s_time; } }
        public static float unscaledTime { get { return s_unscaled; } }
        public static float realtimeSinceStartup { get { return s_unscaled; } }
        public static double timeAsDouble { get { return s_time; } }
        public static double unscaledTimeAsDouble { get { return s_unscaled; } }
        public static double realtimeSinceStartupAsDouble { get { return s_unscaled; } }
        public static float deltaTime { get { return s_delta; } }
        public static float unscaledDeltaTime { get { return s_unscaledDelta; } }
        public static float smoothDeltaTime { get { return s_delta; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get { return s_time; } }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;

        /// <summary>
        /// Unlike Unity, deltaTime here is never clamped to maximumDeltaTime, and
        /// timeSinceLevelLoad, fixedTime and smoothDeltaTime simply repeat time or deltaTime.
        /// </summary>
        internal static void Advance(float dt)
        {
            s_frame++;
            s_unscaledDelta = dt; s_delta = dt * timeScale;
            s_unscaled += dt; s_time += s_delta;
        }
        // A new world in the same process: the clock and frame count go on, as in Unity.
        internal static void Reset() { s_delta = s_unscaledDelta = 0f; timeScale = 1f; fixedDeltaTime = 0.02f; }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
        public static float dpi { get { return 96f; } }
        public static bool fullScreen { get; set; } = true;
        public static Rect safeArea { get { return new Rect(0f, 0f, width, height); } }
    }

    public static class Input
    {
        internal static readonly List<KeyCode> s_queued = new List<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static Vector3 s_mouse = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKey(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static bool anyKey { get { return s_down.Count > 0; } }
        public static bool anyKeyDown { get { return s_down.Count > 0; } }
        public static Vector3 mousePosition { get { return s_mouse; } }
        public static Vector2 mouseScrollDelta { get { return Vector2.zero; } }

        /// <summary>
        /// A key queued before this call reads as both held and just pressed for exactly one frame,
        /// then as released the next; unlike Unity, GetKey and GetKeyDown never differ and no key
        /// stays held.
        /// </summary>
        internal static void BeginFrame()
        {
            s_up.Clear();
            foreach (KeyCode k in s_down) s_up.Add(k);
            s_down.Clear();
            foreach (KeyCode k in s_queued) { s_down.Add(k); s_up.Remove(k); }
            s_queued.Clear();
        }
        internal static void Reset() { s_queued.Clear(); s_down.Clear(); s_up.Clear(); s_mouse = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); }
    }

    public static class Application
    {
        public static bool isFocused { get { return true; } }
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isBatchMode { get { return false; } }
        public static bool runInBackground { get; set; } = true;
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static string version { get { return "0.221.4"; } }
        public static string unityVersion { get { return "2022.3.50f1"; } }
        public static string productName { get { return "Valheim"; } }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { List<T> r = new List<T>(); foreach (Object o in Object.AllLive) if (o is T t) r.Add(t); return r.ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { List<Object> r = new List<Object>(); foreach (Object o in Object.AllLive) if (type.IsInstanceOfType(o)) r.Add(o); return r.ToArray(); }
    }

    public static class Debug
    {
        // Stand-in only: where Unity log lines go; the BepInEx stand-in may route them to its logger (null = Console).
        public static Action<LogType, string> LogHook;
        static void Write(LogType type, string message)
        {
            if (LogHook != null) { LogHook(type, message); return; }
            string level = type == LogType.Log ? "Info" : type == LogType.Warning ? "Warning" : "Error";
            Console.WriteLine("[" + level + ": Unity Log] " + message);
        }
        public static bool isDebugBuild { get { return false; } }
        public static void Log(object message) { Write(LogType.Log, message?.ToString() ?? "Null"); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message?.ToString() ?? "Null"); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message?.ToString() ?? "Null"); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        /// <summary>
        /// Stack lines from System.Reflection and InvokeStub_ frames are dropped before writing,
        /// which Unity does not do.
        /// </summary>
        public static void LogException(Exception exception)
        {
            List<string> lines = new List<string>();
            foreach (string l in exception.ToString().Split('\n'))
                if (!l.TrimStart().StartsWith("at System.Reflection.") && !l.TrimStart().StartsWith("at InvokeStub_")) lines.Add(l.TrimEnd('\r'));
            Write(LogType.Exception, string.Join("\n", lines));
        }
        public static void LogException(Exception exception, Object context) { LogException(exception); }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run repeat the same sequence, whereas Unity seeds its
        /// generator differently at startup.
        /// </summary>
        static System.Random s_rng = new System.Random(12345);
        public static void InitState(int seed) { s_rng = new System.Random(seed); }
        internal static void Reset() { s_rng = new System.Random(12345); }
        public static float value { get { return (float)s_rng.NextDouble(); } }
        /// <summary>
        /// NextDouble never returns 1, so unlike Unity's float Range this never yields the maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive); }
        public static int Range(int minInclusive, int maxExclusive) { return maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive); }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }
        public float aspect { get { return (float)Screen.width / Screen.height; } }

        // The first enabled camera tagged "MainCamera" (the game stand-in places a plain fixed one); a plain perspective projection from its transform.
        static readonly List<Camera> s_all = new List<Camera>();
        public Camera() { s_all.Add(this); }
        public static Camera main { get { s_all.RemoveAll(c => c.m_destroyed); foreach (Camera c in s_all) if (c.isActiveAndEnabled && c.m_gameObject.tag == "MainCamera") return c; return null; } }
        /// <summary>
        /// Always null here, while Unity sets it during a camera's rendering.
        /// </summary>
        public static Camera current { get { return null; } }
        public static Camera[] allCameras { get { s_all.RemoveAll(c => c.m_destroyed); return s_all.FindAll(c => c.isActiveAndEnabled).ToArray(); } }

        /// <summary>
        /// Only the transform's position and scale are used, with no rotation, so the camera always
        /// looks along its local +z.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformPoint(position);
            if (orthographic) return new Vector3(0.5f + l.x / (orthographicSize * aspect) / 2f, 0.5f + l.y / orthographicSize / 2f, l.z);
            float t = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f), z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(0.5f + l.x / (z * t * aspect) / 2f, 0.5f + l.y / (z * t) / 2f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { Vector3 v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        /// <summary>
        /// A zero-size box at the center here, where Unity gives the shape's real world bounds.
        /// </summary>
        public virtual Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.zero); } }
        public virtual Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
    }
    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        float R { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = Vector3.zero; axis[direction] = Mathf.Max(0f, height / 2f - radius);
            a = transform.TransformPoint(center - axis); b = transform.TransformPoint(center + axis);
        }
        public override Bounds bounds { get { Segment(out Vector3 a, out Vector3 b); Bounds r = new Bounds(a, Vector3.one * 2f * R); r.Encapsulate(new Bounds(b, Vector3.one * 2f * R)); return r; } }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a; float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 q = a + ab * t, d = p - q;
            return d.magnitude <= R ? p : q + d.normalized * R;
        }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        public void SetTrigger(string name) { m_params[name] = true; }
        public void ResetTrigger(string name) { m_params.Remove(name); }
        public void SetBool(string name, bool value) { m_params[name] = value; }
        public bool GetBool(string name) { return m_params.TryGetValue(name, out object v) && v is bool b && b; }
        public void SetFloat(string name, float value) { m_params[name] = value; }
        public float GetFloat(string name) { return m_params.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public void SetInteger(string name, int value) { m_params[name] = value; }
        public int GetInteger(string name) { return m_params.TryGetValue(name, out object v) && v is int i ? i : 0; }
        /// <summary>
        /// These values do not match the hashes Unity's StringToHash produces.
        /// </summary>
        public static int StringToHash(string name) { return name.GetHashCode(); }
    }
}
