// Stand-in for UnityEngine (plain engine stand-in; Unity cannot be had here): MonoBehaviour, its messages, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives behaviour messages and coroutines. MonoBehaviour sends Awake, OnEnable, OnDisable and
    /// OnDestroy by reflection as its activation and enabled state change. A Coroutine keeps a
    /// stack of nested enumerators, and Step advances it until it yields a wait or finishes; an
    /// exception is logged and ends the coroutine.
    /// </summary>
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_until;
                if (!wait) m_until = -1f;
                return wait;
            }
        }
        public override void Reset() { m_until = -1f; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_until;
        internal bool m_done;

        internal void Step()
        {
            while (!m_done)
            {
                if (m_wait is WaitForSeconds) { if (Time.time < m_until) return; }
                else if (m_wait is Coroutine c) { if (!c.m_done) return; }
                m_wait = null;
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!more) { m_stack.Pop(); if (m_stack.Count == 0) m_done = true; continue; }
                object cur = top.Current;
                if (cur is IEnumerator nested) { m_stack.Push(nested); continue; }
                if (cur is WaitForSeconds w) m_until = Time.time + w.m_Seconds;
                m_wait = cur;
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_onEnabled;

        public MonoBehaviour() { Engine.s_behaviours.Add(this); }

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) { Debug.Log(message); }

        internal override void Activated(bool active)
        {
            if (active)
            {
                if (!m_awoken) { m_awoken = true; Send("Awake"); }
                if (m_enabled && !m_onEnabled && isActiveAndEnabled) { m_onEnabled = true; Send("OnEnable"); }
            }
            else
            {
                if (m_onEnabled) { m_onEnabled = false; Send("OnDisable"); }
                StopAllCoroutines();
            }
        }
        internal override void EnabledChanged(bool value)
        {
            if (!m_awoken) return;
            if (value && !m_onEnabled) { m_onEnabled = true; Send("OnEnable"); }
            else if (!value && m_onEnabled) { m_onEnabled = false; Send("OnDisable"); }
        }
        internal void Destroyed()
        {
            if (m_onEnabled) { m_onEnabled = false; Send("OnDisable"); }
            StopAllCoroutines();
            if (m_awoken) Send("OnDestroy");
        }

        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal static MethodInfo Message(Type type, string name)
        {
            if (!s_messages.TryGetValue(type, out Dictionary<string, MethodInfo> d)) s_messages[type] = d = new Dictionary<string, MethodInfo>();
            if (d.TryGetValue(name, out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            d[name] = m;
            return m;
        }
        internal bool Has(string message) { return Message(GetType(), message) != null; }
        internal void Send(string message)
        {
            MethodInfo m = Message(GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e && message == "Start") StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
        }

        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { m_owner = this, m_routine = routine };
            c.m_stack.Push(routine);
            m_coroutines.Add(c);
            Engine.s_coroutines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Message(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in m_coroutines.ToArray()) if (c.m_routine == routine) StopCoroutine(c); }
        /// <summary>
        /// Stops each coroutine of this behaviour whose routine type name contains
        /// "&lt;methodName&gt;", so routines started from an IEnumerator stop too, unlike Unity,
        /// which stops only coroutines started by name.
        /// </summary>
        public void StopCoroutine(string methodName) { foreach (Coroutine c in m_coroutines.ToArray()) if (c.m_routine != null && c.m_routine.GetType().Name.Contains("<" + methodName + ">")) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }
    }
}
