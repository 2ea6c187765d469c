// Stand-in for UnityEngine.UI (plain engine stand-in; Unity cannot be had here): Graphic, MaskableGraphic, Image, RawImage, Selectable, Button, Navigation, Shadow/Outline, RectMask2D, Mask, GraphicRaycaster, LayoutGroup, VertexHelper, UIVertex.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255), normal = new Vector3(0f, 0f, -1f) };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> verts = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();
        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = new Vector3(0f, 0f, -1f) }); }
        public void AddVert(UIVertex v) { verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2); AddTriangle(start + 2, start + 3, start);
        }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { verts[i] = vertex; }
    }

    public abstract class Graphic : MonoBehaviour
    {
        // Every Graphic made, in creation order; the stand-in's canvas rebuild and Sight walk it.
        internal static readonly List<Graphic> All = new List<Graphic>();
        internal bool verticesDirty = true;
        internal int builtVerts, builtTriangles;
        internal Color builtColor;
        protected Color m_Color = Color.white;
        public bool raycastTarget = true;

        protected Graphic() { All.Add(this); }
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas { get { for (Transform t = transform; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) return c; } return null; } }
        // The canvas whose sorting order places this graphic: the outermost one, or the first nested one that overrides sorting.
        internal Canvas SortingCanvas { get { Canvas found = null; for (Transform t = transform; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) { found = c; if (c.overrideSorting) break; } } return found; } }
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => null;
        public virtual void SetAllDirty() { SetVerticesDirty(); }
        public virtual void SetVerticesDirty() { verticesDirty = true; }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        /// <summary>
        /// Empty here, and Image does not override it, so Image.SetNativeSize changes nothing,
        /// whereas Unity's Image resizes its rect to the sprite's size.
        /// </summary>
        public virtual void SetNativeSize() { }
        public virtual void Rebuild(CanvasUpdate executing) { if (executing == CanvasUpdate.PreRender) UpdateGeometry(); }
        /// <summary>
        /// Sets color at once here and ignores duration and timescale. Unity tweens the
        /// CanvasRenderer color over the duration and leaves color unchanged.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { Color c = color; c.a = alpha; color = c; }
        /// <summary>
        /// Also immediate here, and useAlpha is ignored, so the whole target replaces color. Unity
        /// keeps the current alpha when useAlpha is false.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = targetColor; }
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            RectTransform rt = rectTransform;
            if (rt == null) return;
            Rect r = rt.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one); vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.right);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            builtVerts = vh.currentVertCount; builtTriangles = vh.currentIndexCount / 3;
            builtColor = builtVerts > 0 ? (Color)vh.verts[0].color : color;
            verticesDirty = false;
        }
        // Canvas update of the stand-in: rebuild the mesh of every dirty, active Graphic (the frame calls this after Canvas.willRenderCanvases).
        internal static void RebuildDirty()
        {
            All.RemoveAll(g => g == null);
            foreach (Graphic g in All.ToArray())
                if (g.verticesDirty && g.isActiveAndEnabled) g.UpdateGeometry();
        }
    }

    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    /// <summary>
    /// For every type, fill and sprite, only the base one-quad mesh is built here, unlike the
    /// sliced, tiled and filled meshes Unity makes.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        private Sprite m_Sprite;
        private float m_FillAmount = 1f;
        public Sprite overrideSprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true, fillCenter = true, preserveAspect, useSpriteMesh;
        public float pixelsPerUnitMultiplier = 1f, alphaHitTestMinimumThreshold;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public override Texture mainTexture => (overrideSprite ?? m_Sprite) == null ? null : (overrideSprite ?? m_Sprite).texture;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { m_Texture = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public bool wrapAround;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : MonoBehaviour
    {
        private bool m_Interactable = true;
        public Navigation navigation = Navigation.defaultNavigation;
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        internal static Selectable selected;
        // Interactable itself and no enclosing CanvasGroup forbids interaction.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; }
            }
            return true;
        }
        /// <summary>
        /// Here the choice is kept only in a static field; Unity hands it to the EventSystem.
        /// </summary>
        public virtual void Select() { selected = this; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        // What a pointer click on the button does.
        internal void Press()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public abstract class BaseMeshEffect : MonoBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public virtual void ModifyMesh(VertexHelper vh) { }
    }
    /// <summary>
    /// ModifyMesh stays empty, so no offset copies of the vertices are added, unlike Unity's Shadow
    /// and Outline.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }
    public class Outline : Shadow { }

    public class RectMask2D : MonoBehaviour
    {
        public Vector4 padding;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class GraphicRaycaster : MonoBehaviour
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public bool ignoreReversedGraphics = true;
        public BlockingObjects blockingObjects;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }
}
