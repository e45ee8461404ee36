/*
 * Stand-in for TextMeshPro (TMPro): text components keep their text and style, input fields keep
 * their text and fire onValueChanged / onEndEdit / onSubmit. No glyphs are made or drawn.
 */
using System.Collections.Generic;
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
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public Material material { get; set; } = new Material();
        public Texture2D atlasTexture { get; set; } = new Texture2D(1, 1);

        /// <summary>
        /// The stub only checks that the file exists and names the asset after it, with no glyphs
        /// or atlas built, unlike TextMeshPro, which rasterises the font.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight) =>
            System.IO.File.Exists(fontFilePath) ? new TMP_FontAsset { name = System.IO.Path.GetFileNameWithoutExtension(fontFilePath) } : null;

        public static TMP_FontAsset CreateFontAsset(Font font) => font != null ? new TMP_FontAsset { name = font.name } : null;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "Default" };
    }

    public class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;
        public virtual string text { get => _text; set => _text = value ?? string.Empty; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; } = 99999;
        /// <summary>
        /// Both sizes are rough estimates from font size, line breaks and character count, not the
        /// glyph-measured sizes TextMeshPro gives; for example, 36 pt text with one line break
        /// gives 36 × 1.2 × 2 = 86.4.
        /// </summary>
        public float preferredHeight => fontSize * 1.2f * (1 + CountLines());
        public float preferredWidth => fontSize * 0.55f * _text.Length;
        private int CountLines() { int n = 0; foreach (char c in _text) if (c == '\n') n++; return n; }
        /// <summary>
        /// This does nothing here; TextMeshPro regenerates the text mesh and layout.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void SetText(string value) => text = value;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? string.Empty;
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? string.Empty;
            if (textComponent != null) textComponent.text = _text;
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        public bool richText { get; set; }
        /// <summary>
        /// Focus is set at once in this stub; TextMeshPro activates the field on its next update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() { isFocused = false; onEndEdit.Invoke(_text); }
    }
}
