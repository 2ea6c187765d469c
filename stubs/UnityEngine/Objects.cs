// Stand-in for UnityEngine (plain engine stand-in; Unity cannot be had here): Object (registry, Destroy, Instantiate deep clone), GameObject, Component, Behaviour, ScriptableObject, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    /// <summary>
    /// Keeps a registry of live objects with Unity-style null checks and deferred or immediate
    /// destruction. GameObjects own a component list with the Transform first, and activation
    /// cascades down the transform tree. Instantiate clones a whole hierarchy into a map from
    /// originals to copies, then copies fields through that map so references inside the hierarchy
    /// point at the clones.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        static int s_next;
        static readonly List<Object> s_live = new List<Object>();
        static int s_dead;
        internal readonly int m_id;
        internal bool m_destroyed, m_pendingDestroy;
        string m_name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { m_id = ++s_next; s_live.Add(this); }

        public string name
        {
            get { return this is Component c && (object)c.m_gameObject != null ? c.m_gameObject.m_name0 : m_name; }
            set { if (this is Component c && (object)c.m_gameObject != null) c.m_gameObject.m_name0 = value; else m_name = value ?? ""; }
        }
        internal string m_name0 { get { return m_name; } set { m_name = value ?? ""; } }
        public int GetInstanceID() { return m_id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return m_id; }

        static bool IsNull(Object o) { return (object)o == null || o.m_destroyed; }
        public static bool operator ==(Object x, Object y) { bool xn = IsNull(x), yn = IsNull(y); return xn || yn ? xn && yn : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        // Stand-in only: every live (not destroyed) object in creation order.
        public static List<Object> AllLive
        {
            get
            {
                if (s_dead > 64 && s_dead > s_live.Count / 2) { s_live.RemoveAll(o => o.m_destroyed); s_dead = 0; }
                List<Object> r = new List<Object>(s_live.Count);
                foreach (Object o in s_live) if (!o.m_destroyed) r.Add(o);
                return r;
            }
        }
        internal static void ResetRegistry() { s_live.Clear(); s_dead = 0; s_next = 0; }
        internal void MarkDestroyed() { if (!m_destroyed) { m_destroyed = true; s_dead++; } }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj.m_pendingDestroy) return;
            if (t > 0f) { Engine.s_timedDestroy.Add(new KeyValuePair<float, Object>(Time.time + t, obj)); return; }
            obj.m_pendingDestroy = true;
            Engine.s_pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { DestroyNow(obj); }
        /// <summary>
        /// The flag is ignored here, unlike Unity, which refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object out of the scene so it
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform here takes its whole GameObject down with it, unlike Unity, which
            // refuses to destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform tr) tr.m_gameObject.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        public static T FindObjectOfType<T>() where T : Object { T[] all = FindObjectsOfType<T>(); return all.Length > 0 ? all[0] : null; }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { T[] all = FindObjectsOfType<T>(includeInactive); return all.Length > 0 ? all[0] : null; }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> r = new List<T>();
            foreach (Object o in AllLive)
                if (o is T t && (includeInactive || !(o is Component c) || c.m_gameObject.activeInHierarchy) && (!(o is GameObject g) || includeInactive || g.activeInHierarchy)) r.Add(t);
            return r.ToArray();
        }
        public static Object FindObjectOfType(Type type) { foreach (Object o in FindObjectsOfType(type)) return o; return null; }
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> r = new List<Object>();
            foreach (Object o in AllLive) if (type.IsInstanceOfType(o) && (!(o is Component c) || c.m_gameObject.activeInHierarchy) && (!(o is GameObject g) || g.activeInHierarchy)) r.Add(o);
            return r.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, true); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Clone(original, parent, worldPositionStays); }

        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is GameObject g ? g : original is Component c ? c.m_gameObject : null;
            if (src == null)
            {
                Object copy = original.CloneAsset();
                copy.m_name0 = original.m_name0 + "(Clone)";
                return copy;
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<Component> sources = new List<Component>();
            GameObject root = src.CloneTree(map, sources);
            root.m_name0 = src.m_name0 + "(Clone)";
            foreach (Component s in sources) CopyFields(s, (Component)map[s], map);
            Transform rt = root.transform;
            Vector3 pos = src.transform.position, scale = src.transform.lossyScale;
            if (parent != null) rt.SetParentQuiet(parent, false);
            if (worldStays) { rt.localScale = parent == null ? scale : Div(scale, parent.lossyScale); rt.position = pos; }
            if (root.activeInHierarchy) root.HierarchyActivated(true);
            return map[original] as Object;
        }

        internal static Vector3 Div(Vector3 a, Vector3 b) { return new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z); }

        internal virtual Object CloneAsset()
        {
            // MemberwiseClone is shallow, so lists, arrays and other reference fields stay shared
            // with the original, unlike Unity, where the copy of an asset gets its own serialized
            // data.
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField("m_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++s_next);
            s_live.Add(copy);
            return copy;
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();
        static List<FieldInfo> CopyableFields(Type type)
        {
            if (s_fields.TryGetValue(type, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            // Every non-readonly instance field not marked NonSerialized is copied, private ones
            // without SerializeField included, unlike Unity, which copies only serialized fields
            // and leaves the rest at their initial values.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly) list.Add(f);
            s_fields[type] = list;
            return list;
        }

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Transform) return;
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
            foreach (FieldInfo f in CopyableFields(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (map.TryGetValue(v, out object seen)) return seen;
            if (v is Events.UnityEventBase ev)
            {
                Events.UnityEventBase copy = ev.CloneEvent();
                map[v] = copy;
                foreach (Events.UnityEventBase.PersistentCall p in copy.persistent) if ((object)p.Target != null && map.TryGetValue(p.Target, out object pt)) p.Target = (Object)pt;
                return copy;
            }
            if (t.IsArray)
            {
                Array a = (Array)v, r = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = r;
                for (int i = 0; i < a.Length; i++) r.SetValue(Remap(a.GetValue(i), map), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList a = (IList)v, r = (IList)Activator.CreateInstance(t);
                map[v] = r;
                foreach (object e in a) r.Add(Remap(e, map));
                return r;
            }
            string ns = t.Namespace ?? "";
            bool engine = ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro");
            // System types such as Dictionary are returned as is, so the clone shares them with
            // the original, unlike Unity, which does not copy a dictionary field and leaves the
            // clone its own initial value.
            if (ns.StartsWith("System") || !(engine || (t.Attributes & TypeAttributes.Serializable) != 0) || t.IsGenericType) return v;
            object c = s_memberwise.Invoke(v, null);
            if (!t.IsValueType) map[v] = c;
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly) f.SetValue(c, Remap(f.GetValue(v), map));
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        /// <summary>
        /// Only constructs the object, unlike Unity, which also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Activator.CreateInstance(type, true); }
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject s_constructing;
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        public int layer { get; set; }
        /// <summary>
        /// Tag and layer take any value here, unlike Unity, which rejects a tag not defined in the
        /// project and a layer outside 0 to 31.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            m_name0 = name;
            bool rect = false;
            foreach (Type t in components) if (typeof(RectTransform).IsAssignableFrom(t) || NeedsRect(t)) rect = true;
            CreateComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        GameObject(string name, Type transformType) { m_name0 = name; CreateComponent(transformType); }

        static bool NeedsRect(Type t)
        {
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 == typeof(RectTransform) || r.m_Type1 == typeof(RectTransform) || r.m_Type2 == typeof(RectTransform)) return true;
            return false;
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy { get { for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf || t.m_gameObject.m_destroyed) return false; return !m_destroyed; } }
        public bool isStatic { get; set; }

        Component CreateComponent(Type type)
        {
            GameObject prev = s_constructing;
            s_constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_constructing = prev; }
            c.m_gameObject = this;
            if (c is Transform t) { m_transform = t; m_components.Insert(0, t); }
            else m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform();
                return componentType.IsInstanceOfType(m_transform) ? m_transform : null;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null) return null;
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null && !need.IsAbstract) AddComponent(need);
            Component c = CreateComponent(componentType);
            if (activeInHierarchy) c.Activated(true);
            return c;
        }

        void ReplaceTransform()
        {
            Transform old = m_transform;
            m_components.Remove(old);
            RectTransform rt = (RectTransform)CreateComponent(typeof(RectTransform));
            rt.m_parent = old.m_parent;
            rt.m_localPosition = old.m_localPosition; rt.m_localScale = old.m_localScale;
            rt.m_anchoredPosition = old.m_localPosition;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (Transform ch in old.m_children) { ch.m_parent = rt; rt.m_children.Add(ch); }
            old.m_children.Clear();
            old.MarkDestroyed();
        }

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t; return default(T); }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in m_components) if (c.GetType().Name == type && !c.m_destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { List<T> r = new List<T>(); foreach (Component c in m_components) if (c is T t && !c.m_destroyed) r.Add(t); return r.ToArray(); }
        public Component[] GetComponents(Type type) { List<Component> r = new List<Component>(); foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) r.Add(c); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { T[] all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default(T); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { Component[] all = GetComponentsInChildren(type, includeInactive); return all.Length > 0 ? all[0] : null; }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { List<T> r = new List<T>(); Collect(typeof(T), includeInactive, r); return r.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); Collect(typeof(T), false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(typeof(T), includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { List<Component> r = new List<Component>(); Collect(type, includeInactive, r); return r.ToArray(); }
        void Collect<T>(Type type, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) into.Add((T)(object)c);
            foreach (Transform ch in m_transform.m_children.ToArray()) if (includeInactive || ch.m_gameObject.m_activeSelf) ch.m_gameObject.Collect(type, includeInactive, into);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) { T c = t.m_gameObject.GetComponent<T>(); if (c != null) return c; }
            return default(T);
        }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) { Component c = t.m_gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> r = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent) if (includeInactive || t.m_gameObject.activeInHierarchy) r.AddRange(t.m_gameObject.GetComponents<T>());
            return r.ToArray();
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) HierarchyActivated(!was);
        }

        internal void HierarchyActivated(bool active)
        {
            foreach (Component c in m_components.ToArray()) if (!c.m_destroyed && c.m_gameObject == this) c.Activated(active);
            foreach (Transform ch in m_transform.m_children.ToArray()) if (ch.m_gameObject.m_activeSelf && !ch.m_destroyed) ch.m_gameObject.HierarchyActivated(active);
        }

        public bool CompareTag(string t) { return tag == t; }
        public static GameObject Find(string name)
        {
            foreach (Object o in AllLive)
                if (o is GameObject g && g.activeInHierarchy && (name.Contains("/") ? PathOf(g.m_transform).EndsWith(name.TrimStart('/')) && (!name.StartsWith("/") || PathOf(g.m_transform) == name.TrimStart('/')) : g.m_name0 == name)) return g;
            return null;
        }
        static string PathOf(Transform t) { return t.m_parent == null ? t.m_gameObject.m_name0 : PathOf(t.m_parent) + "/" + t.m_gameObject.m_name0; }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) HierarchyActivated(false);
            if (m_transform.m_parent != null) { m_transform.m_parent.m_children.Remove(m_transform); m_transform.m_parent = null; }
            DestroyRecursive();
        }
        void DestroyRecursive()
        {
            foreach (Transform ch in m_transform.m_children.ToArray()) ch.m_gameObject.DestroyRecursive();
            foreach (Component c in m_components.ToArray()) if (!c.m_destroyed) { if (c is MonoBehaviour mb) mb.Destroyed(); c.MarkDestroyed(); }
            MarkDestroyed();
        }

        internal GameObject CloneTree(Dictionary<object, object> map, List<Component> sources)
        {
            GameObject go = new GameObject(m_name0, m_transform.GetType());
            go.m_activeSelf = m_activeSelf; go.layer = layer; go.tag = tag; go.hideFlags = hideFlags;
            map[this] = go; map[m_transform] = go.m_transform;
            go.m_transform.CopyLocal(m_transform);
            foreach (Component c in m_components)
                if (!(c is Transform) && !c.m_destroyed) { Component n = go.CreateComponent(c.GetType()); map[c] = n; sources.Add(c); }
            foreach (Transform ch in m_transform.m_children)
            {
                if (ch.m_destroyed) continue;
                GameObject cg = ch.m_gameObject.CloneTree(map, sources);
                cg.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cg.m_transform);
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        protected Component() { m_gameObject = GameObject.s_constructing; }
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject?.m_transform; } }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string t) { return m_gameObject.tag == t; }

        internal virtual void Activated(bool active) { }
        internal void DestroyComponent()
        {
            if (m_gameObject.activeInHierarchy) Activated(false);
            if (this is MonoBehaviour mb) mb.Destroyed();
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return m_gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public void GetComponents<T>(List<T> results) { m_gameObject.GetComponents(results); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return m_gameObject.GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return m_gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { m_gameObject.GetComponentsInChildren(results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gameObject.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type) { return m_gameObject.GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return m_gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return m_gameObject.GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive) { return m_gameObject.GetComponentInParent(type, includeInactive); }
        public T[] GetComponentsInParent<T>() { return m_gameObject.GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return m_gameObject.GetComponentsInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy) EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy; } }
        internal virtual void EnabledChanged(bool value) { }
    }
}
