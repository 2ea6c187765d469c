// Stand-in for UnityEngine (plain engine stand-in; Unity cannot be had here): Transform, RectTransform (Unity's rect rules), Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Transforms form a parent/child tree whose world position and scale are composed recursively
    /// from each parent, with no rotation; a RectTransform places itself from anchors, pivot and
    /// size delta inside its parent's rect, and one holding the outermost live screen-space overlay
    /// Canvas is pinned to the screen instead.
    /// </summary>
    public enum Space { World, Self }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        protected Transform() { }

        public virtual Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        // No rotation here: a world point is scale * local + offset.
        internal void World(out Vector3 scale, out Vector3 offset)
        {
            if (IsRootOverlay) { scale = Vector3.one; offset = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); return; }
            Vector3 lp = localPosition;
            if (m_parent == null) { scale = m_localScale; offset = lp; return; }
            m_parent.World(out Vector3 ps, out Vector3 pt);
            scale = Vector3.Scale(ps, m_localScale); offset = Vector3.Scale(ps, lp) + pt;
        }
        public Matrix4x4 localToWorldMatrix { get { World(out Vector3 s, out Vector3 t); return Matrix4x4.TRS(t, s); } }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { World(out Vector3 s, out Vector3 t); return t; }
            set { localPosition = m_parent == null || IsRootOverlay ? value : m_parent.InverseTransformPoint(value); }
        }
        public Vector3 lossyScale { get { World(out Vector3 s, out Vector3 t); return s; } }
        internal virtual bool IsRootOverlay { get { return false; } }

        public Vector3 TransformPoint(Vector3 p) { World(out Vector3 s, out Vector3 t); return Vector3.Scale(s, p) + t; }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p) { World(out Vector3 s, out Vector3 t); return Object.Div(p - t, s); }
        public Vector3 TransformVector(Vector3 v) { World(out Vector3 s, out Vector3 t); return Vector3.Scale(s, v); }
        public Vector3 InverseTransformVector(Vector3 v) { World(out Vector3 s, out Vector3 t); return Object.Div(v, s); }
        public void Translate(Vector3 v) { localPosition += v; }

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }
        /// <summary>
        /// A root always reports 0 and SetSiblingIndex does nothing on a root, unlike Unity, which
        /// orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() { return m_parent == null ? 0 : m_parent.m_children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            List<Transform> l = m_parent.m_children;
            l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true; return false; }
        public void DetachChildren() { foreach (Transform c in m_children.ToArray()) c.SetParent(null); }
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.m_gameObject.m_name0 == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string n) { return Find(n); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.m_destroyed) p = null;
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make " + name + " a child of its own descendant"); return; }
            bool was = m_gameObject.activeInHierarchy;
            SetParentQuiet(p, worldPositionStays);
            bool now = m_gameObject.activeInHierarchy;
            if (was != now) m_gameObject.HierarchyActivated(now);
        }
        internal void SetParentQuiet(Transform p, bool worldPositionStays)
        {
            Vector3 wp = worldPositionStays ? position : default(Vector3), ls = worldPositionStays ? lossyScale : default(Vector3);
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (!worldPositionStays) return;
            localScale = p == null ? ls : Object.Div(ls, p.lossyScale);
            position = wp;
        }

        internal virtual void CopyLocal(Transform src) { m_localPosition = src.m_localPosition; m_localScale = src.m_localScale; }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f), m_anchoredPosition;
        internal Canvas m_canvas;

        public Vector2 anchorMin { get { return Driven ? Vector2.zero : m_anchorMin; } set { m_anchorMin = value; } }
        public Vector2 anchorMax { get { return Driven ? Vector2.zero : m_anchorMax; } set { m_anchorMax = value; } }
        public Vector2 pivot { get { return Driven ? new Vector2(0.5f, 0.5f) : m_pivot; } set { m_pivot = value; } }
        public Vector2 sizeDelta { get { return Driven ? new Vector2(Screen.width, Screen.height) : m_sizeDelta; } set { m_sizeDelta = value; } }
        public Vector2 anchoredPosition { get { return Driven ? new Vector2(Screen.width / 2f, Screen.height / 2f) : m_anchoredPosition; } set { m_anchoredPosition = value; } }
        public Vector3 anchoredPosition3D { get { Vector2 a = anchoredPosition; return new Vector3(a.x, a.y, m_localPosition.z); } set { m_anchoredPosition = value; m_localPosition.z = value.z; } }
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { Vector2 o = value - offsetMin; m_sizeDelta -= o; m_anchoredPosition += Vector2.Scale(o, Vector2.one - m_pivot); }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { Vector2 o = value - offsetMax; m_sizeDelta += o; m_anchoredPosition += Vector2.Scale(o, m_pivot); }
        }

        bool Driven { get { return IsRootOverlay; } }
        internal override bool IsRootOverlay
        {
            get
            {
                if ((object)m_canvas == null || m_canvas.m_destroyed || m_canvas.renderMode != RenderMode.ScreenSpaceOverlay) return false;
                for (Transform t = m_parent; t != null; t = t.m_parent) if (t is RectTransform r && (object)r.m_canvas != null && !r.m_canvas.m_destroyed) return false;
                return true;
            }
        }

        Rect ParentRect { get { return m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); } }
        public Rect rect
        {
            get
            {
                if (Driven) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Vector2 ps = ParentRect.size, size = Vector2.Scale(ps, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return p.min + Vector2.Scale(p.size, m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot));
            }
        }
        public override Vector3 localPosition
        {
            get
            {
                if (Driven) return m_parent == null ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0f) : m_parent.InverseTransformPoint(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
                Vector2 p = AnchorReference + m_anchoredPosition;
                return new Vector3(p.x, p.y, m_localPosition.z);
            }
            set
            {
                if (Driven) return;
                m_anchoredPosition = (Vector2)value - AnchorReference;
                m_localPosition.z = value.z;
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f); fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f); fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            World(out Vector3 s, out Vector3 t);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = Vector3.Scale(s, fourCornersArray[i]) + t;
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_sizeDelta;
            sd[i] = size - ParentRect.size[i] * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            Vector2 v = m_anchorMin; v[axis] = a; m_anchorMin = v;
            v = m_anchorMax; v[axis] = a; m_anchorMax = v;
            Vector2 sd = m_sizeDelta; sd[axis] = size; m_sizeDelta = sd;
            Vector2 ap = m_anchoredPosition; ap[axis] = end ? -inset - size * (1f - m_pivot[axis]) : inset + size * m_pivot[axis]; m_anchoredPosition = ap;
        }
        /// <summary>
        /// Empty here, while Unity recalculates the rect; in this stub rect and position are
        /// already computed on each read.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (src is RectTransform r) { m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_pivot = r.m_pivot; m_sizeDelta = r.m_sizeDelta; m_anchoredPosition = r.m_anchoredPosition; }
        }
    }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public static event WillRenderCanvases willRenderCanvases;
        public delegate void WillRenderCanvases();
        internal static void FireWillRender() { willRenderCanvases?.Invoke(); }
        internal static void ClearWillRender() { willRenderCanvases = null; }

        public Canvas() { if (m_gameObject != null && m_gameObject.m_transform is RectTransform r) r.m_canvas = this; }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        /// <summary>
        /// Always 1 and the setter is ignored, whereas in Unity the value can be set or driven by a
        /// canvas scaler.
        /// </summary>
        public float scaleFactor { get { return 1f; } set { } }
        public bool isRootCanvas { get { return m_gameObject.m_transform.m_parent == null || m_gameObject.m_transform.m_parent.GetComponentInParent<Canvas>(true) == null; } }
        public Canvas rootCanvas { get { Canvas r = this; for (Transform t = m_gameObject.m_transform.m_parent; t != null; t = t.m_parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) r = c; } return r; } }
        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }
        public int renderOrder { get { return sortingOrder; } }
        /// <summary>
        /// Does nothing here, unlike Unity, which brings every canvas's layout and geometry up to
        /// date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        public void SetAlpha(float alpha) { m_alpha = alpha; }
        public float GetAlpha() { return m_alpha; }
        float m_alpha = 1f;
        public void SetColor(Color color) { m_color = color; }
        public Color GetColor() { return m_color; }
        Color m_color = Color.white;
        /// <summary>
        /// Empty here, while Unity removes the renderer's geometry.
        /// </summary>
        public void Clear() { }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint); }
        /// <summary>
        /// The camera is ignored: the screen point is taken as the world point at the rect's depth,
        /// which Unity does only when no camera is given.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 w)) return false;
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return RectangleContainsScreenPoint(rect, screenPoint, null); }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 p) && rect.rect.Contains(p);
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) { return CalculateRelativeRectTransformBounds(trans, trans); }
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (Vector3 c in corners) { Vector3 p = root.InverseTransformPoint(c); min = Vector3.Min(p, min); max = Vector3.Max(p, max); }
            }
            Bounds b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            return b;
        }
        /// <summary>
        /// Both return their input unchanged, while Unity snaps to the pixel grid when the canvas
        /// is pixel perfect.
        /// </summary>
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) { return point; }
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) { return rectTransform.rect; }
    }
}
