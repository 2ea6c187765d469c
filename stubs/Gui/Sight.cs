// Stand-in only (no Unity counterpart): "what a person would see" after the last frame, read from the IMGUI draws, the visible uGUI graphics and the sounds played.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Sight
    {
        sealed class Item { public string Kind, Name, Text, Extra; public Rect Rect; public Color Color; public Graphic Graphic; }

        public static List<string> Lines()
        {
            var items = new List<Item>();
            var draws = new List<GUIPass.Drawn>(GUIPass.Draws);
            // IMGUI: higher GUI.depth is painted first (behind).
            var order = new Dictionary<int, int>();
            for (int i = 0; i < draws.Count; i++) order[i] = i;
            var idx = new List<int>(order.Keys);
            idx.Sort((a, b) => { int c = draws[b].Depth.CompareTo(draws[a].Depth); return c != 0 ? c : a.CompareTo(b); });
            foreach (int i in idx)
            {
                GUIPass.Drawn d = draws[i];
                items.Add(new Item { Kind = d.Kind, Text = d.Kind == "texture" ? null : d.Text, Name = d.Kind == "texture" ? d.Text : null, Rect = d.Screen, Color = d.Color });
            }
            foreach (Shown s in Visible())
            {
                Graphic g = s.Graphic;
                var item = new Item { Graphic = g, Name = g.name, Rect = s.Rect, Color = s.Color };
                if (g is TMP_Text t)
                {
                    item.Kind = "text"; item.Text = GUIStyle.Plain(t.text, t.richText);
                    item.Extra = "size " + Num(t.DrawnFontSize);
                }
                else if (g is Image im)
                {
                    item.Kind = "image";
                    Sprite sp = im.overrideSprite ?? im.sprite;
                    var sb = new StringBuilder();
                    if (sp != null && !string.IsNullOrEmpty(sp.name)) sb.Append("sprite \"").Append(sp.name).Append("\"");
                    if (im.type == Image.Type.Filled) sb.Append(sb.Length > 0 ? " " : "").Append("fill ").Append(im.fillAmount.ToString("0.00", CultureInfo.InvariantCulture));
                    item.Extra = sb.ToString();
                }
                else if (g is RawImage raw) { item.Kind = "image"; item.Extra = raw.texture == null || string.IsNullOrEmpty(raw.texture.name) ? "" : "texture \"" + raw.texture.name + "\""; }
                else { item.Kind = "graphic"; item.Extra = g.GetType().Name + " " + g.builtTriangles / 2 + " quads"; }
                items.Add(item);
            }
            var lines = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                if (it.Text != null && ShadowOfLater(items, i)) continue;
                var sb = new StringBuilder();
                sb.Append(it.Kind.PadRight(8));
                if (it.Name != null) sb.Append('[').Append(it.Name).Append("] ");
                if (it.Text != null) sb.Append('"').Append(it.Text.Replace("\n", "\\n")).Append("\" ");
                if (!string.IsNullOrEmpty(it.Extra)) sb.Append(it.Extra).Append(' ');
                sb.Append("@(").Append(Num(it.Rect.x)).Append(',').Append(Num(it.Rect.y)).Append(' ').Append(Num(it.Rect.width)).Append('x').Append(Num(it.Rect.height)).Append(") ");
                sb.Append(Hex(it.Color));
                lines.Add(sb.ToString());
            }
            foreach (string sound in AudioSource.TakePlayed()) lines.Add("sound   \"" + sound + "\"");
            return lines;
        }

        // A text drawn again by a later item with the same text, size and a place at most 3 px away is its shadow or outline copy.
        static bool ShadowOfLater(List<Item> items, int i)
        {
            Item a = items[i];
            for (int j = i + 1; j < items.Count; j++)
            {
                Item b = items[j];
                if (b.Text == a.Text && Mathf.Abs(b.Rect.x - a.Rect.x) <= 3f && Mathf.Abs(b.Rect.y - a.Rect.y) <= 3f
                    && Mathf.Abs(b.Rect.width - a.Rect.width) <= 1f && Mathf.Abs(b.Rect.height - a.Rect.height) <= 1f) return true;
            }
            return false;
        }

        static string Num(float v) => Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
        internal static string Hex(Color c)
        {
            Color32 k = c;
            return "#" + k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2") + k.a.ToString("X2");
        }

        internal struct Shown { public Graphic Graphic; public Rect Rect; public Color Color; public bool Raycast; }

        // Every graphic a person would see, back to front: canvases by sorting order, then hierarchy order.
        internal static List<Shown> Visible() => Walk(false);

        static List<Shown> Walk(bool raycast)
        {
            Graphic.All.RemoveAll(g => g == null);
            var byTransform = new Dictionary<Transform, List<Graphic>>();
            var roots = new List<Canvas>();
            foreach (Graphic g in Graphic.All)
            {
                List<Graphic> here;
                if (!byTransform.TryGetValue(g.transform, out here)) byTransform[g.transform] = here = new List<Graphic>();
                here.Add(g);
                Canvas root = g.SortingCanvas;
                if (root != null && !roots.Contains(root)) roots.Add(root);
            }
            var rootOrder = new List<Canvas>(roots);
            // Canvases are ordered only by sortingOrder and first appearance, whereas Unity also
            // orders them by sorting layer, and camera-space canvases by their camera.
            rootOrder.Sort((a, b) => { int c = a.sortingOrder.CompareTo(b.sortingOrder); return c != 0 ? c : roots.IndexOf(a).CompareTo(roots.IndexOf(b)); });
            var result = new List<Shown>();
            foreach (Canvas c in rootOrder)
                if (c.enabled && c.gameObject.activeInHierarchy) Visit(c.transform, c, byTransform, result, raycast);
            return result;
        }

        static void Visit(Transform t, Canvas root, Dictionary<Transform, List<Graphic>> byTransform, List<Shown> result, bool raycast)
        {
            if (!t.gameObject.activeSelf) return;
            Canvas nested = t.GetComponent<Canvas>();
            if (nested != null && nested != root && (!nested.enabled || nested.overrideSorting)) return;
            List<Graphic> here;
            if (byTransform.TryGetValue(t, out here))
                foreach (Graphic g in here)
                {
                    Shown s;
                    if (Show(g, raycast, out s)) result.Add(s);
                }
            for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i), root, byTransform, result, raycast);
        }

        static bool Show(Graphic g, bool raycast, out Shown s)
        {
            s = default(Shown);
            if (!g.enabled) return false;
            RectTransform rt = g.rectTransform;
            if (rt == null) return false;
            float alpha = 1f; bool blocks = true;
            for (Transform t = g.transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled) { alpha *= group.alpha; blocks &= group.blocksRaycasts; if (group.ignoreParentGroups) break; }
            }
            Rect r = GuiRect(rt);
            bool clipped = false;
            if (!(g is MaskableGraphic mg) || mg.maskable)
                for (Transform t = g.transform; t != null; t = t.parent)
                {
                    // Both kinds of mask clip to the plain rect of their transform here, while
                    // Unity's Mask clips to its graphic's shape and RectMask2D also applies its
                    // padding.
                    if (t.GetComponent<RectMask2D>() == null && t.GetComponent<Mask>() == null || !(t is RectTransform mask)) continue;
                    Rect m = GuiRect(mask);
                    r = Rect.MinMaxRect(Mathf.Max(r.xMin, m.xMin), Mathf.Max(r.yMin, m.yMin), Mathf.Min(r.xMax, m.xMax), Mathf.Min(r.yMax, m.yMax));
                    clipped |= r.width <= 0f || r.height <= 0f;
                }
            CanvasRenderer cr = g.GetComponent<CanvasRenderer>();
            if (cr != null) alpha *= cr.GetAlpha();
            Color c = g is Image || g is RawImage || g is TMP_Text ? g.color : g.builtColor; c.a *= alpha;
            s = new Shown { Graphic = g, Rect = r, Color = c, Raycast = g.raycastTarget && blocks };
            if (raycast) return s.Raycast && !clipped && r.width > 0f && r.height > 0f;
            if (alpha <= 0.001f || c.a <= 0.001f) return false;
            if (clipped || r.xMin >= Screen.width || r.yMin >= Screen.height || r.xMax <= 0f || r.yMax <= 0f) return false;
            if (g is TMP_Text text) return GUIStyle.Plain(text.text, text.richText).Trim().Length > 0;
            if (r.width <= 0f || r.height <= 0f) return false;
            if (g is Image im && im.type == Image.Type.Filled && im.fillAmount <= 0f) return false;
            if (!(g is Image) && !(g is RawImage) && g.builtVerts == 0) return false;
            return true;
        }

        // Screen rect of a RectTransform in GUI coordinates (top-left origin, y down).
        internal static Rect GuiRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float xMin = Mathf.Min(corners[0].x, corners[2].x), xMax = Mathf.Max(corners[0].x, corners[2].x);
            float yMin = Mathf.Min(corners[0].y, corners[2].y), yMax = Mathf.Max(corners[0].y, corners[2].y);
            return new Rect(xMin, Screen.height - yMax, xMax - xMin, yMax - yMin);
        }

        // The Button a pointer at this GUI point would press: the top-most raycast graphic there, then up its parents.
        internal static Button ButtonAt(Vector2 guiPoint)
        {
            List<Shown> hits = Walk(true);
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                if (!hits[i].Rect.Contains(guiPoint)) continue;
                for (Transform t = hits[i].Graphic.transform; t != null; t = t.parent)
                {
                    Button b = t.GetComponent<Button>();
                    if (b != null && b.isActiveAndEnabled) return b;
                }
                return null;
            }
            return null;
        }
    }
}
