// Stand-in for UnityEngine IMGUI (plain engine stand-in; Unity cannot be had here): GUI, GUIUtility, GUIStyle, GUIStyleState, GUIContent, GUISkin, RectOffset, Event and their enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        /// <summary>
        /// Each read builds a new empty content here, while Unity's none is one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        // Deterministic text measure of the stand-in: each character 0.55 em wide, each line 1.25 em high; font size 0 means 13.
        internal const float CharWidth = 0.55f, LineHeight = 1.25f;
        internal const int DefaultFontSize = 13;

        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; imagePosition = other.imagePosition; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }

        /// <summary>
        /// Each read gives a new default style here, whereas Unity returns one shared instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        internal int EffectiveSize => fontSize > 0 ? fontSize : DefaultFontSize;
        public float lineHeight => LineHeight * EffectiveSize;

        internal static string Plain(string text, bool rich)
        {
            text = text ?? "";
            if (!rich || text.IndexOf('<') < 0) return text;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i + 1 && IsTag(text.Substring(i + 1, close - i - 1))) { i = close; continue; }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
        static bool IsTag(string t)
        {
            t = t.TrimStart('/');
            foreach (string tag in new[] { "b", "i", "color", "size", "material", "quad" }) if (t == tag || t.StartsWith(tag + "=")) return true;
            return false;
        }

        internal Vector2 TextSize(string text, float wrapWidth)
        {
            string[] lines = Plain(text, richText).Replace("\r", "").Split('\n');
            float em = EffectiveSize, width = 0f; int count = 0;
            foreach (string line in lines)
            {
                float w = line.Length * CharWidth * em;
                int rows = 1;
                // Wrapping only divides the line width into rows. For example, 40 characters at
                // size 13 measure 286 px and become 3 rows of 100 px in a 100 px width. Unity
                // breaks at word boundaries using real glyph widths.
                if (wordWrap && wrapWidth > 0f && w > wrapWidth) { rows = Mathf.CeilToInt(w / wrapWidth); w = wrapWidth; }
                width = Mathf.Max(width, w); count += rows;
            }
            return new Vector2(width, count * LineHeight * em);
        }

        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 s = TextSize(content == null ? "" : content.text, 0f);
            // The image width is added beside the text whatever imagePosition says, unlike Unity,
            // which honours ImageAbove, ImageOnly and TextOnly.
            if (content != null && content.image != null) { s.x += content.image.width; s.y = Mathf.Max(s.y, content.image.height); }
            s.x += padding.horizontal; s.y += padding.vertical;
            if (fixedWidth > 0f) s.x = fixedWidth;
            if (fixedHeight > 0f) s.y = fixedHeight;
            return s;
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            return TextSize(content == null ? "" : content.text, width - padding.horizontal).y + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin
    {
        public Font font;
        public GUIStyle box = Make("box", TextAnchor.UpperCenter, 4, 4, 4, 4, new Color(0.8f, 0.8f, 0.8f, 1f), true);
        public GUIStyle button = Make("button", TextAnchor.MiddleCenter, 6, 6, 3, 3, new Color(0.9f, 0.9f, 0.9f, 1f), false);
        public GUIStyle toggle = Make("toggle", TextAnchor.UpperLeft, 15, 0, 3, 0, new Color(0.89f, 0.89f, 0.89f, 1f), false);
        public GUIStyle label = Make("label", TextAnchor.UpperLeft, 2, 2, 1, 2, new Color(0.9f, 0.9f, 0.9f, 1f), true);
        public GUIStyle textField = Make("textfield", TextAnchor.UpperLeft, 3, 3, 3, 3, new Color(0.8f, 0.8f, 0.8f, 1f), false);
        public GUIStyle textArea = Make("textarea", TextAnchor.UpperLeft, 3, 3, 3, 3, new Color(0.9f, 0.9f, 0.9f, 1f), true);
        public GUIStyle window = Make("window", TextAnchor.UpperCenter, 8, 8, 18, 8, new Color(0.9f, 0.9f, 0.9f, 1f), false);
        public GUIStyle horizontalSlider = Make("horizontalslider", TextAnchor.UpperLeft, 0, 0, 0, 0, Color.white, false);
        public GUIStyle verticalSlider = Make("verticalslider", TextAnchor.UpperLeft, 0, 0, 0, 0, Color.white, false);
        public GUIStyle horizontalScrollbar = Make("horizontalscrollbar", TextAnchor.UpperLeft, 0, 0, 0, 0, Color.white, false);
        public GUIStyle verticalScrollbar = Make("verticalscrollbar", TextAnchor.UpperLeft, 0, 0, 0, 0, Color.white, false);
        public GUIStyle scrollView = Make("scrollview", TextAnchor.UpperLeft, 0, 0, 0, 0, Color.white, false);

        static GUIStyle Make(string name, TextAnchor anchor, int l, int r, int t, int b, Color text, bool wrap)
        {
            var s = new GUIStyle { name = name, alignment = anchor, padding = new RectOffset(l, r, t, b), wordWrap = wrap };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
            return s;
        }
        /// <summary>
        /// In this stub an unknown name gives a fresh default style. Unity logs a warning and
        /// returns the skin's error style instead.
        /// </summary>
        public GUIStyle GetStyle(string styleName) { return FindStyle(styleName) ?? new GUIStyle(); }
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in new[] { box, button, toggle, label, textField, textArea, window, horizontalSlider, verticalSlider, horizontalScrollbar, verticalScrollbar, scrollView })
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    public sealed class Event
    {
        public static Event current;
        public EventType type;
        public int button, clickCount;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;
        public bool shift, control, alt, command;
        internal Vector2 screenMouse;
        public Event() { }
        /// <summary>
        /// The modifier flags shift, control, alt and command are not copied here, unlike Unity's
        /// copy constructor, which copies the whole event.
        /// </summary>
        public Event(Event other) { type = other.type; button = other.button; clickCount = other.clickCount; delta = other.delta; keyCode = other.keyCode; character = other.character; screenMouse = other.screenMouse; }
        public Vector2 mousePosition { get => GUIUtility.ScreenToGUIPoint(screenMouse); set => screenMouse = GUIUtility.GUIToScreenPoint(value); }
        public EventType rawType => type;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        /// <summary>
        /// Always the plain type here; Unity's version filters the type by which control holds hot
        /// or keyboard focus.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => type;
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public static class GUIUtility
    {
        public static int hotControl, keyboardControl;
        internal static int nextControlId = 1, controlBase;
        /// <summary>
        /// Focus, hint and rect are ignored: each call returns controlBase plus a running counter,
        /// so an id repeats across passes only if nextControlId is reset between them. Unity keys
        /// ids on the hint to keep them stable.
        /// </summary>
        public static int GetControlID(FocusType focus) => controlBase + nextControlId++;
        public static int GetControlID(int hint, FocusType focus) => controlBase + nextControlId++;
        public static int GetControlID(int hint, FocusType focus, Rect position) => controlBase + nextControlId++;
        // GUI space -> screen: the group/scroll offsets, then GUI.matrix.
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.Apply(GUI.matrix, guiPoint + GUI.ClipOffset);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.Apply(GUI.Inverse(GUI.matrix), screenPoint) - GUI.ClipOffset;
        public static Rect GUIToScreenRect(Rect guiRect) => GUI.ToScreen(guiRect);
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.ClipOffset;
            float r = angle * Mathf.Deg2Rad, cos = Mathf.Cos(r), sin = Mathf.Sin(r);
            GUI.matrix = GUI.Multiply(GUI.Affine(cos, -sin, sin, cos, p.x - cos * p.x + sin * p.y, p.y - sin * p.x - cos * p.y), GUI.matrix);
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.ClipOffset;
            GUI.matrix = GUI.Multiply(GUI.Affine(scale.x, 0f, 0f, scale.y, p.x - scale.x * p.x, p.y - scale.y * p.y), GUI.matrix);
        }
        public static void ExitGUI() { throw new ExitGUIException(); }
    }

    public sealed class ExitGUIException : Exception { }
}
