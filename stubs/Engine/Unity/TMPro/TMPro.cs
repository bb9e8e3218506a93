// Stand-in for TextMesh Pro (TMPro): text components, input field and dropdown hold their values and raise their events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Justified = 520, Midline = 4610, MidlineLeft = 4609, Capline = 8706 }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public partial class TMP_FontAsset : ScriptableObject { }
    public partial class TMP_SpriteAsset : ScriptableObject { }

    public partial class TMP_TextInfo
    {
        public int characterCount, wordCount, lineCount, pageCount;
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [NonSerialized] readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text
        {
            get => m_text;
            set { m_text = value ?? ""; OnTextChanged(); }
        }
        protected virtual void OnTextChanged() { }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(System.Text.StringBuilder sb) => text = sb.ToString();
        /// <summary>
        /// Removes every run from &lt; to &gt;, whether or not TMP knows it as a tag and even with
        /// richText off; TMP keeps unknown tags in the text, and keeps all tags when rich text is
        /// off.
        /// </summary>
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]+>", "");
        /// <summary>TMP's own format: {0} or {0:2} (decimals) per argument.</summary>
        static string Format(string s, params float[] args)
        {
            return System.Text.RegularExpressions.Regex.Replace(s, @"\{(\d)(?::(\d))?\}", m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                if (i >= args.Length) return m.Value;
                return m.Groups[2].Success ? args[i].ToString("F" + m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : args[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
        }

        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Color32 faceColor { get => color; set => color = value; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool isRightToLeftText { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        /// <summary>
        /// Each read recounts the text here; in TMP this returns the data of the last mesh update,
        /// so ForceMeshUpdate has to come first.
        /// </summary>
        public TMP_TextInfo textInfo { get { ForceMeshUpdate(); return m_TextInfo; } }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        /// <summary>
        /// Rendered sizes equal the preferred sizes here, and isTextOverflowing is fixed at false,
        /// whatever the rect or overflowMode; TMP measures the laid-out text.
        /// </summary>
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public bool isTextOverflowing => false;

        /// <summary>Plain text metrics: half the font size per character, lines of 1.2 × font size.</summary>
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);
        public Vector2 GetPreferredValues(string t)
        {
            var lines = (t ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * m_fontSize * 0.5f, lines.Length * m_fontSize * 1.2f);
        }
        /// <summary>
        /// The width and height limits are ignored here, so wrapping never shortens lines or adds
        /// new ones, unlike TMP.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text);
        public Vector2 GetPreferredValues(string t, float width, float height) => GetPreferredValues(t);
        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            string plain = GetParsedText();
            // characterCount is capped by maxVisibleCharacters here, whereas TMP counts every
            // parsed character; pageCount is always 1.
            m_TextInfo.characterCount = Math.Min(plain.Length, maxVisibleCharacters);
            m_TextInfo.wordCount = plain.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            m_TextInfo.lineCount = plain.Length == 0 ? 0 : plain.Split('\n').Length;
            m_TextInfo.pageCount = 1;
        }
        /// <summary>
        /// Both are empty here, since there is no mesh to pad or mark dirty.
        /// </summary>
        public void UpdateMeshPadding() { }
        public void SetAllDirtyText() { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }

    public partial class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Decimal = 3, Alphanumeric = 4, Name = 5, Regex = 6, EmailAddress = 7, CustomValidator = 8 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }
        [Serializable] public class TouchScreenKeyboardEvent : UnityEvent<TouchScreenKeyboard.Status> { }

        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] LineType m_LineType;
        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] TextSelectionEvent m_OnTextSelection = new TextSelectionEvent();
        [SerializeField] TextSelectionEvent m_OnEndTextSelection = new TextSelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] TouchScreenKeyboardEvent m_OnTouchScreenKeyboardStatusChanged = new TouchScreenKeyboardEvent();
        bool m_Focused;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (m_TextComponent != null) m_TextComponent.text = m_ContentType == ContentType.Password ? new string('*', value.Length) : value;
            caretPosition = Math.Min(caretPosition, value.Length);
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = value; }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool richText { get; set; } = true;
        public bool isFocused => m_Focused;
        public bool multiLine => m_LineType != LineType.SingleLine;
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public int caretPosition { get; set; }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public int selectionStringAnchorPosition { get; set; }
        public int selectionStringFocusPosition { get; set; }
        public bool isTextObjectScrollingEnabled { get; set; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public TextSelectionEvent onTextSelection { get => m_OnTextSelection; set => m_OnTextSelection = value; }
        public TextSelectionEvent onEndTextSelection { get => m_OnEndTextSelection; set => m_OnEndTextSelection = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public TouchScreenKeyboardEvent onTouchScreenKeyboardStatusChanged { get => m_OnTouchScreenKeyboardStatusChanged; set => m_OnTouchScreenKeyboardStatusChanged = value; }

        public void ActivateInputField()
        {
            // Focus and onSelect come at once here; TMP only sets a flag in ActivateInputField and
            // activates in its next update, raising onSelect from OnSelect instead.
            if (m_Focused) return;
            m_Focused = true;
            m_OnSelect.Invoke(m_Text);
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
            m_OnDeselect.Invoke(m_Text);
        }
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnSubmit(BaseEventData eventData) => SubmitText();
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        /// <summary>What pressing Enter in a single-line field does: submit, then end the edit.</summary>
        public void SubmitText()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnSubmit.Invoke(m_Text);
            DeactivateInputField();
        }
        /// <summary>
        /// Empty here: the label is set only when the field's text is set.
        /// </summary>
        public void ForceLabelUpdate() { }
        /// <summary>
        /// shift is ignored here, so no selection is extended, and the selection positions are left
        /// as they are.
        /// </summary>
        public void MoveTextEnd(bool shift) { caretPosition = m_Text.Length; }
        public void MoveTextStart(bool shift) { caretPosition = 0; }
        public void SetGlobalPointSize(float size) { pointSize = size; }
    }

    public partial class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            [SerializeField] Color m_Color = Color.white;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
            public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public Color color { get => m_Color; set => m_Color = value; }
        }
        [Serializable] public class OptionDataList { [SerializeField] List<OptionData> m_Options = new List<OptionData>(); public List<OptionData> options { get => m_Options; set => m_Options = value; } }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] TMP_Text m_ItemText;
        [SerializeField] Image m_ItemImage;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public RectTransform template { get => m_Template; set => m_Template = value; }
        public TMP_Text captionText { get => m_CaptionText; set => m_CaptionText = value; }
        public Image captionImage { get => m_CaptionImage; set => m_CaptionImage = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public TMP_Text itemText { get => m_ItemText; set => m_ItemText = value; }
        public Image itemImage { get => m_ItemImage; set => m_ItemImage = value; }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int v, bool sendCallback)
        {
            if (v == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }
        public void RefreshShownValue()
        {
            var data = options.Count > 0 && m_Value >= 0 && m_Value < options.Count ? options[m_Value] : new OptionData();
            if (m_CaptionText != null) m_CaptionText.text = data.text ?? "";
            if (m_CaptionImage != null) { m_CaptionImage.sprite = data.image; m_CaptionImage.enabled = data.image != null; }
        }
        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var o in options) this.options.Add(new OptionData(o)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (var o in options) this.options.Add(new OptionData(o)); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }
        public bool IsExpanded { get; private set; }
        /// <summary>
        /// Only the flag changes here; TMP also builds the option list from the template.
        /// </summary>
        public void Show() { IsExpanded = true; }
        public void Hide() { IsExpanded = false; }
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
    }
}

namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5, NamePhonePad = 6, EmailAddress = 7, Social = 9, Search = 10, DecimalPad = 11 }
    public partial class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }
        /// <summary>
        /// Fixed here: no keyboard is supported or visible and its area is empty, whatever the
        /// platform.
        /// </summary>
        public static bool isSupported => false;
        public static bool visible => false;
        public static bool hideInput { get; set; }
        public static Rect area => Rect.zero;
        public string text { get; set; } = "";
        public bool active { get; set; }
        /// <summary>
        /// status is always Done here, and Open shows nothing, returning an object that only keeps
        /// the text.
        /// </summary>
        public Status status => Status.Done;
        public static TouchScreenKeyboard Open(string text) => new TouchScreenKeyboard { text = text };
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType) => new TouchScreenKeyboard { text = text };
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure) => new TouchScreenKeyboard { text = text };
    }
}
