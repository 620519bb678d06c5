// Stand-in for TextMeshPro (TMPro): font assets, settings, text and input field components, for running the plug-in outside the game. Text is held, not drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    // A named font; the game stand-in creates these for the fonts it "loads".
    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings _instance;
        [SerializeField] private TMP_FontAsset m_defaultFontAsset;
        public static TMP_Settings instance => _instance != null ? _instance : (_instance = ScriptableObject.CreateInstance<TMP_Settings>());
        public static TMP_FontAsset defaultFontAsset => instance.m_defaultFontAsset;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        TMP_FontAsset _font;
        string _text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public bool richText = true;
        public Vector4 margin;
        public virtual string text { get => _text; set => _text = value ?? ""; }
        // A text with no font of its own takes TMP's default font, as when the component wakes in the engine.
        public TMP_FontAsset font { get { if (_font == null) _font = TMP_Settings.defaultFontAsset; return _font; } set => _font = value; }
        public void SetText(string value) { text = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        string _text = "";
        bool _focused;
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType = ContentType.Standard;
        public LineType lineType = LineType.SingleLine;
        public int characterLimit;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public bool isFocused => _focused;
        public string text { get => _text; set => Set(value, true); }
        public void SetTextWithoutNotify(string value) { Set(value, false); }

        void Set(string v, bool notify)
        {
            v = v ?? "";
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (textComponent != null) textComponent.text = v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            if (v == _text) return;
            _text = v;
            if (notify) onValueChanged.Invoke(v);
        }

        public void ActivateInputField()
        {
            if (_focused || !IsActive() || !IsInteractable()) return;
            _focused = true; onSelect.Invoke(_text);
        }

        // Leaving the field ends the edit: onEndEdit carries the text, as when the user clicks away or presses Enter.
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
            onDeselect.Invoke(_text);
        }

        // Enter on a single-line field: submit, then end the edit.
        public void Submit()
        {
            if (!_focused) return;
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        public virtual void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) ActivateInputField(); }
    }
}
