// Stand-in for UnityEngine.GUI (plain engine stand-in; Unity cannot be had here): immediate-mode controls that record what the Repaint pass draws.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        public static bool enabled = true, changed;
        /// <summary>
        /// Stays empty: unlike Unity, which sets it from the tooltip of the control under the
        /// mouse, no control in this stub ever writes it.
        /// </summary>
        public static string tooltip = "";
        private static GUISkin currentSkin;
        public static GUISkin skin { get => currentSkin ?? (currentSkin = new GUISkin()); set => currentSkin = value; }

        // Group and scroll-view clips, in unmatrixed screen space: the clip rect and where local (0,0) lies.
        internal struct Clip { public Rect Rect; public Vector2 Offset; public Vector2 Scroll; }
        internal static readonly List<Clip> clips = new List<Clip>();
        internal static Vector2 ClipOffset => clips.Count == 0 ? Vector2.zero : clips[clips.Count - 1].Offset;
        static Rect ClipRect => clips.Count == 0 ? new Rect(-1e6f, -1e6f, 2e6f, 2e6f) : clips[clips.Count - 1].Rect;

        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity; depth = 0; enabled = true; changed = false; clips.Clear();
        }

        // 2D affine part of a Matrix4x4 (all GUI.matrix needs).
        internal static Matrix4x4 Affine(float a, float b, float c, float d, float tx, float ty)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = a; m.m01 = b; m.m03 = tx; m.m10 = c; m.m11 = d; m.m13 = ty;
            return m;
        }
        internal static Matrix4x4 Multiply(Matrix4x4 p, Matrix4x4 q) => Affine(
            p.m00 * q.m00 + p.m01 * q.m10, p.m00 * q.m01 + p.m01 * q.m11,
            p.m10 * q.m00 + p.m11 * q.m10, p.m10 * q.m01 + p.m11 * q.m11,
            p.m00 * q.m03 + p.m01 * q.m13 + p.m03, p.m10 * q.m03 + p.m11 * q.m13 + p.m13);
        internal static Matrix4x4 Inverse(Matrix4x4 m)
        {
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (Mathf.Abs(det) < 1e-12f) return Matrix4x4.identity;
            float a = m.m11 / det, b = -m.m01 / det, c = -m.m10 / det, d = m.m00 / det;
            return Affine(a, b, c, d, -(a * m.m03 + b * m.m13), -(c * m.m03 + d * m.m13));
        }
        internal static Vector2 Apply(Matrix4x4 m, Vector2 p) => new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13);
        internal static Rect ToScreen(Rect local)
        {
            Vector2 o = ClipOffset;
            return Bounds(new Rect(local.x + o.x, local.y + o.y, local.width, local.height));
        }
        static Rect Bounds(Rect abs)
        {
            Vector2 a = Apply(matrix, new Vector2(abs.xMin, abs.yMin)), b = Apply(matrix, new Vector2(abs.xMax, abs.yMin)),
                c = Apply(matrix, new Vector2(abs.xMin, abs.yMax)), d = Apply(matrix, new Vector2(abs.xMax, abs.yMax));
            return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
        }
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));

        static Event Current => Event.current ?? (Event.current = new Event { type = EventType.Ignore });
        // True when the mouse of the current event lies in the rect and inside the open groups.
        static bool Hit(Rect position)
        {
            Event e = Current;
            Vector2 local = e.mousePosition;
            return position.Contains(local) && ClipRect.Contains(local + ClipOffset);
        }

        internal static void Record(string kind, Rect position, string text, Color tint, Texture texture)
        {
            if (!GUIPass.Recording || Current.type != EventType.Repaint) return;
            GUIPass.Drew = true; GUIPass.DrawDepth = depth;
            if (tint.a <= 0.001f) return;
            Vector2 o = ClipOffset;
            Rect abs = Intersect(new Rect(position.x + o.x, position.y + o.y, position.width, position.height), ClipRect);
            if (abs.width <= 0f || abs.height <= 0f) return;
            GUIPass.Draws.Add(new GUIPass.Drawn { Kind = kind, Screen = Bounds(abs), Text = text, Color = tint, Depth = depth, Texture = texture });
        }
        static Color TextTint(GUIStyle style) => Mul(Mul(style == null ? Color.black : style.normal.textColor, contentColor), color);
        static Color BackTint => Mul(backgroundColor, color);
        static Color Mul(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        static string Text(GUIContent c) => c == null ? "" : c.text ?? "";

        public static void Label(Rect position, string text) { Label(position, new GUIContent(text), skin.label); }
        public static void Label(Rect position, Texture image) { Label(position, new GUIContent(image), skin.label); }
        public static void Label(Rect position, GUIContent content) { Label(position, content, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (content != null && content.image != null) Record("texture", position, content.image.name, color, content.image);
            string t = GUIStyle.Plain(Text(content), style != null && style.richText);
            if (t.Trim().Length > 0) Record("label", position, t, TextTint(style), null);
        }

        public static void Box(Rect position, string text) { Box(position, new GUIContent(text), skin.box); }
        public static void Box(Rect position, GUIContent content) { Box(position, content, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, new GUIContent(text), style); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("box", position, GUIStyle.Plain(Text(content), style != null && style.richText), BackTint, null); }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0; e.Use();
                        if (Hit(position)) { changed = true; return true; }
                    }
                    break;
                case EventType.Repaint:
                    Record("button", position, GUIStyle.Plain(Text(content), style != null && style.richText), BackTint, null);
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Current;
            if (e.type == EventType.MouseDown && enabled && Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); if (Hit(position)) { changed = true; return !value; } }
            else if (e.type == EventType.Repaint) Record("toggle", position, (value ? "[x] " : "[ ] ") + Text(content), TextTint(style), null);
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true, 0f); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image, scaleMode, alphaBlend, 0f); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null) return;
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                float aspect = imageAspect > 0f ? imageAspect : image.height > 0 ? (float)image.width / image.height : 1f;
                float w = position.width, h = position.height;
                if (w / Mathf.Max(h, 1e-6f) > aspect) w = h * aspect; else h = w / aspect;
                position = new Rect(position.center.x - w * 0.5f, position.center.y - h * 0.5f, w, h);
            }
            Record("texture", position, image.name, color, image);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTextureWithTexCoords(position, image, texCoords, true); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            // texCoords is ignored: unlike Unity, which draws only that part of the image, this
            // stub records the whole texture over position.
            if (image != null) Record("texture", position, image.name, color, image);
        }

        public static void BeginGroup(Rect position)
        {
            Vector2 o = ClipOffset;
            Rect abs = Intersect(new Rect(position.x + o.x, position.y + o.y, position.width, position.height), ClipRect);
            clips.Add(new Clip { Rect = abs, Offset = new Vector2(position.x + o.x, position.y + o.y) });
        }
        public static void EndGroup() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// alwaysShowHorizontal and alwaysShowVertical are ignored and no scrollbar is drawn or
        /// given room, unlike Unity, which shrinks the visible area for the scrollbars it shows.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Event e = Current;
            if (e.type == EventType.ScrollWheel && Hit(position))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Mathf.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            Vector2 o = ClipOffset;
            Rect abs = Intersect(new Rect(position.x + o.x, position.y + o.y, position.width, position.height), ClipRect);
            clips.Add(new Clip { Rect = abs, Offset = new Vector2(position.x + o.x - scrollPosition.x - viewRect.x, position.y + o.y - scrollPosition.y - viewRect.y), Scroll = scrollPosition });
            return scrollPosition;
        }
        public static void EndScrollView() { EndGroup(); }
        /// <summary>
        /// handleScrollWheel is ignored: the wheel is already taken in BeginScrollView whenever the
        /// mouse is over the view, while Unity lets false leave wheel events unhandled.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) { EndGroup(); }
    }
}
