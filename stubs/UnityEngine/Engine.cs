// Stand-in only (no Unity counterpart; Unity cannot be had here): the host's handle on the plain engine: the frame loop, input queues, reset.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 30f;

        public struct Mouse { public EventType Type; public Vector2 Position; public int Button; }
        // Queued mouse events in GUI coordinates (top-left, y down); the next frame's OnGUI pass (GUIPass) delivers them, to IMGUI and to uGUI buttons, and clears the queue.
        public static readonly List<Mouse> MouseQueue = new List<Mouse>();

        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static readonly List<KeyValuePair<float, Object>> s_timedDestroy = new List<KeyValuePair<float, Object>>();
        public static bool InFrame { get; private set; }

        public static void Reset()
        {
            foreach (Object o in Object.AllLive) if (o is GameObject g && g.m_transform.m_parent == null) Object.DestroyNow(g);
            foreach (Object o in Object.AllLive) Object.DestroyNow(o);
            Object.ResetRegistry();
            s_behaviours.Clear(); s_coroutines.Clear(); s_pendingDestroy.Clear(); s_timedDestroy.Clear();
            MouseQueue.Clear();
            Time.Reset(); Input.Reset(); Random.Reset();
            Canvas.ClearWillRender();
            AudioSource.Played.Clear(); AudioSource.s_taken = 0;
            Texture2D.ResetDefaults();
            GUIPass.Reset();
        }

        /// <summary>
        /// For example, 1 s gives ceil(30 − 0.0001) = 30 frames; the small subtraction stops float
        /// rounding from adding a 31st frame.
        /// </summary>
        public static void RunSeconds(float seconds) { RunFrames(Mathf.CeilToInt(seconds / FrameTime - 0.0001f)); }
        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void PressKey(KeyCode key) { Input.s_queued.Add(key); }
        public static void Click(float x, float y, int button = 0)
        {
            Input.s_mouse = new Vector3(x, Screen.height - y, 0f);
            Input.s_queued.Add(KeyCode.Mouse0 + button);
            MouseQueue.Add(new Mouse { Type = EventType.MouseDown, Position = new Vector2(x, y), Button = button });
            MouseQueue.Add(new Mouse { Type = EventType.MouseUp, Position = new Vector2(x, y), Button = button });
        }
        public static void Drag(float x1, float y1, float x2, float y2, int button = 0)
        {
            const int steps = 8;
            Input.s_mouse = new Vector3(x2, Screen.height - y2, 0f);
            MouseQueue.Add(new Mouse { Type = EventType.MouseDown, Position = new Vector2(x1, y1), Button = button });
            for (int i = 1; i <= steps; i++)
                MouseQueue.Add(new Mouse { Type = EventType.MouseDrag, Position = Vector2.LerpUnclamped(new Vector2(x1, y1), new Vector2(x2, y2), (float)i / steps), Button = button });
            MouseQueue.Add(new Mouse { Type = EventType.MouseUp, Position = new Vector2(x2, y2), Button = button });
        }
        public static List<string> Seen() { return Sight.Lines(); }

        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static int OrderOf(Type t)
        {
            if (s_order.TryGetValue(t, out int o)) return o;
            DefaultExecutionOrder a = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            return s_order[t] = a == null ? 0 : a.order;
        }

        /// <summary>
        /// One fixed step of game time, 1/30 s. FixedUpdate is never sent, unlike Unity's player
        /// loop.
        /// </summary>
        static void Frame()
        {
            InFrame = true;
            try
            {
                FlushDestroy();
                Time.Advance(FrameTime);
                for (int i = s_timedDestroy.Count - 1; i >= 0; i--)
                    if (s_timedDestroy[i].Key <= Time.time) { Object.Destroy(s_timedDestroy[i].Value); s_timedDestroy.RemoveAt(i); }
                FlushDestroy();
                Input.BeginFrame();
                s_behaviours.RemoveAll(b => b.m_destroyed);
                List<MonoBehaviour> list = new List<MonoBehaviour>(s_behaviours);
                // Equal execution orders fall back to creation order (m_id), so runs repeat
                // exactly. Unity leaves the order of equal-priority scripts unspecified.
                list.Sort((a, b) => { int c = OrderOf(a.GetType()).CompareTo(OrderOf(b.GetType())); return c != 0 ? c : a.m_id.CompareTo(b.m_id); });
                foreach (MonoBehaviour b in list)
                    if (b.isActiveAndEnabled && b.m_awoken && !b.m_started) { b.m_started = true; b.Send("Start"); }
                foreach (MonoBehaviour b in list) if (b.m_started && b.isActiveAndEnabled) b.Send("Update");
                FlushDestroy();
                foreach (Coroutine c in s_coroutines.ToArray())
                    if (!c.m_done && !c.m_owner.m_destroyed && c.m_owner.m_gameObject.activeInHierarchy) c.Step();
                s_coroutines.RemoveAll(c => c.m_done);
                FlushDestroy();
                foreach (MonoBehaviour b in list) if (b.m_started && b.isActiveAndEnabled) b.Send("LateUpdate");
                FlushDestroy();
                try { Canvas.FireWillRender(); } catch (Exception e) { Debug.LogException(e); }
                FlushDestroy();
                List<MonoBehaviour> gui = new List<MonoBehaviour>();
                foreach (MonoBehaviour b in list) if (b.isActiveAndEnabled && b.Has("OnGUI")) gui.Add(b);
                GUIPass.Run(gui);
                FlushDestroy();
            }
            finally { InFrame = false; }
        }

        internal static void FlushDestroy()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] now = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in now) { o.m_pendingDestroy = false; Object.DestroyNow(o); }
            }
        }
    }
}
