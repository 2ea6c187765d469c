// Stand-in for UnityEngine.Events (plain engine stand-in; Unity cannot be had here): UnityEvent, UnityEvent<T>, UnityAction, persistent calls by method name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        internal sealed class PersistentCall { public Object Target; public string Method; public UnityEventCallState State = UnityEventCallState.RuntimeOnly; }
        internal List<PersistentCall> persistent = new List<PersistentCall>();

        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].Method;
        public Object GetPersistentTarget(int index) => persistent[index].Target;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { persistent[index].State = state; }

        // Stand-in only (the Unity editor does this when a scene is authored): a call stored by target and method name.
        public void AddPersistentCall(Object target, string methodName) { persistent.Add(new PersistentCall { Target = target, Method = methodName }); }

        internal void InvokePersistent(object[] args)
        {
            foreach (PersistentCall call in persistent.ToArray())
            {
                if (call.State == UnityEventCallState.Off || call.Target == null) continue;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo method = null;
                // Unlike Unity, whose persistent calls can also carry a stored argument or take
                // none, here a method is found by name and parameter count only and must take
                // exactly the arguments the event was invoked with.
                for (Type t = call.Target.GetType(); t != null && method == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(flags | BindingFlags.DeclaredOnly))
                        if (m.Name == call.Method && m.GetParameters().Length == args.Length) { method = m; break; }
                if (method == null) throw new MissingMethodException(call.Target.GetType().Name, call.Method);
                try { method.Invoke(method.IsStatic ? null : call.Target, args); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
        }

        // Instantiate copies serialized events: persistent calls travel with the copy, runtime listeners do not.
        internal virtual UnityEventBase CloneEvent()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.persistent = new List<PersistentCall>();
            foreach (PersistentCall p in persistent) copy.persistent.Add(new PersistentCall { Target = p.Target, Method = p.Method, State = p.State });
            copy.ClearRuntime();
            return copy;
        }
        internal abstract void ClearRuntime();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (UnityAction a in listeners.ToArray()) a();
        }
        internal override void ClearRuntime() { listeners = new List<UnityAction>(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0);
        }
        internal override void ClearRuntime() { listeners = new List<UnityAction<T0>>(); }
    }
}
