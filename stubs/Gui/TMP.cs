// Stand-in for TextMesh Pro (plain engine stand-in; Unity cannot be had here): TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset and their enums.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        private float m_fontSize = 36f;
        public TMP_FontAsset font;
        public Material fontSharedMaterial, fontMaterial;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing, richText = true, isRightToLeftText, parseCtrlCharacters = true;
        public float fontSizeMin = 18f, fontSizeMax = 72f, characterSpacing, lineSpacing, wordSpacing;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public Vector4 margin;
        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public void SetText(string sourceText) { text = sourceText; }

        // The size the text is drawn at: auto sizing shrinks it (down to fontSizeMin) until the text fits its rect.
        internal float DrawnFontSize
        {
            get
            {
                if (!enableAutoSizing) return m_fontSize;
                float size = fontSizeMax;
                RectTransform rt = rectTransform;
                if (rt == null) return size;
                Vector2 fit = Measure(m_text, 1f);
                Rect r = rt.rect;
                if (fit.x > 0f && r.width > 0f) size = Mathf.Min(size, r.width / fit.x);
                if (fit.y > 0f && r.height > 0f) size = Mathf.Min(size, r.height / fit.y);
                return Mathf.Max(fontSizeMin, Mathf.Floor(size * 10f) / 10f);
            }
        }
        // Deterministic measure of the stand-in: each character 0.55 em, each line 1.25 em (as GUIStyle).
        internal Vector2 Measure(string value, float size)
        {
            string[] lines = GUIStyle.Plain(value, richText).Replace("\r", "").Split('\n');
            int longest = 0; foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * GUIStyle.CharWidth * size, lines.Length * GUIStyle.LineHeight * size);
        }
        public float preferredWidth => GetPreferredValues(m_text).x;
        public float preferredHeight => GetPreferredValues(m_text).y;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);
        public Vector2 GetPreferredValues(string text) => Measure(text, enableAutoSizing ? fontSizeMax : m_fontSize) + new Vector2(margin.x + margin.z, margin.y + margin.w);
        /// <summary>
        /// Width and height are ignored here, so the text is not wrapped to the given box as
        /// TextMesh Pro would do.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => GetPreferredValues(text);
        public Vector2 GetRenderedValues() => Measure(m_text, DrawnFontSize);
        /// <summary>
        /// The body is empty here, while TextMesh Pro rebuilds the mesh and text info at once.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        private string m_Text = "";
        private bool focused;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public bool readOnly;
        public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SelectionEvent onSelect = new SelectionEvent(), onDeselect = new SelectionEvent();
        public int caretPosition, selectionAnchorPosition, selectionFocusPosition, stringPosition;
        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_Text) return;
                m_Text = v;
                caretPosition = Mathf.Min(caretPosition, v.Length);
                if (textComponent != null) textComponent.text = v;
                if (placeholder != null) placeholder.enabled = v.Length == 0;
                onValueChanged.Invoke(v);
            }
        }
        public void SetTextWithoutNotify(string value) { m_Text = value ?? ""; if (textComponent != null) textComponent.text = m_Text; }
        public bool isFocused => focused && isActiveAndEnabled;
        public void ActivateInputField() { focused = true; Select(); onSelect.Invoke(m_Text); }
        public void DeactivateInputField(bool clearSelection = false) { if (!focused) return; focused = false; onEndEdit.Invoke(m_Text); onDeselect.Invoke(m_Text); }
        public override void Select() { base.Select(); focused = true; }
        /// <summary>
        /// shift is ignored and only the caret moves; TextMesh Pro extends the selection with shift
        /// and otherwise collapses it at the end.
        /// </summary>
        public void MoveTextEnd(bool shift) { caretPosition = m_Text.Length; }
    }
}
