// Stand-in for Unity's OnGUI event loop and uGUI pointer clicks (plain engine stand-in; Unity cannot be had here): the frame's GUI pass.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class GUIPass
    {
        internal struct Drawn { public string Kind, Text; public Rect Screen; public Color Color; public int Depth; public Texture Texture; }
        internal static readonly List<Drawn> Draws = new List<Drawn>();
        internal static bool Recording;
        internal static int DrawDepth; internal static bool Drew;
        static readonly Dictionary<Type, MethodInfo> onGui = new Dictionary<Type, MethodInfo>();
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        static readonly Dictionary<MonoBehaviour, int> ids = new Dictionary<MonoBehaviour, int>();
        static Button pressed;

        internal static MethodInfo OnGUIOf(Type type)
        {
            MethodInfo m;
            if (onGui.TryGetValue(type, out m)) return m;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return onGui[type] = m;
        }

        internal static void Reset()
        {
            Draws.Clear(); depths.Clear(); ids.Clear(); pressed = null; Recording = false;
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            GUI.ResetState(); GUI.skin = null;
            Event.current = new Event { type = EventType.Ignore };
        }

        internal static void Run(List<MonoBehaviour> behaviours)
        {
            Graphic.RebuildDirty();
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours) if (b != null && OnGUIOf(b.GetType()) != null) { list.Add(b); if (!ids.ContainsKey(b)) ids[b] = ids.Count + 1; }
            int Depth(MonoBehaviour b) { int d; return depths.TryGetValue(b, out d) ? d : 0; }
            // Lower depth is on top: it gets input first and is painted last.
            var input = new List<MonoBehaviour>(list);
            Sort(input, (a, b) => Depth(a).CompareTo(Depth(b)));
            var paint = new List<MonoBehaviour>(list);
            Sort(paint, (a, b) => Depth(b).CompareTo(Depth(a)));

            // Unlike Unity, which sends a Layout event before each other event, one Layout pass
            // here precedes all of the frame's queued mouse events and the Repaint, and no
            // keyboard events are sent at all.
            Send(input, new Event { type = EventType.Layout }, false);
            var queue = new List<Engine.Mouse>(Engine.MouseQueue);
            Engine.MouseQueue.Clear();
            Vector2 last = Vector2.zero;
            foreach (Engine.Mouse m in queue)
            {
                if (m.Type == EventType.MouseDown) pressed = Sight.ButtonAt(m.Position);
                else if (m.Type == EventType.MouseUp)
                {
                    Button up = Sight.ButtonAt(m.Position);
                    if (up != null && up == pressed) up.Press();
                    pressed = null;
                }
                var e = new Event { type = m.Type, button = m.Button, screenMouse = m.Position, delta = m.Type == EventType.MouseDrag ? m.Position - last : Vector2.zero, clickCount = 1 };
                last = m.Position;
                Send(input, e, false);
            }
            Draws.Clear();
            Send(paint, new Event { type = EventType.Repaint, screenMouse = last }, true);
            Event.current = new Event { type = EventType.Ignore, screenMouse = last };
            GUI.ResetState();
        }

        static void Sort(List<MonoBehaviour> list, Comparison<MonoBehaviour> by)
        {
            var order = new Dictionary<MonoBehaviour, int>();
            for (int i = 0; i < list.Count; i++) order[list[i]] = i;
            list.Sort((a, b) => { int c = by(a, b); return c != 0 ? c : order[a].CompareTo(order[b]); });
        }

        static void Send(List<MonoBehaviour> list, Event e, bool repaint)
        {
            foreach (MonoBehaviour b in list)
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                GUI.ResetState();
                GUIUtility.controlBase = ids[b] * 100000; GUIUtility.nextControlId = 1;
                Event.current = e;
                Recording = repaint; Drew = false;
                try { OnGUIOf(b.GetType()).Invoke(b, null); }
                catch (TargetInvocationException x) when (x.InnerException is ExitGUIException) { }
                catch (TargetInvocationException x) { Debug.LogException(x.InnerException ?? x); }
                finally { Recording = false; }
                if (repaint) depths[b] = Drew ? DrawDepth : GUI.depth;
            }
        }
    }
}
