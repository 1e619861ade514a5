// Stands in for what Unity's UnityEngine.UI.InputField and TextMeshPro's TMPro.TMP_InputField share: an editable text (limited, validated and
// masked by its content type) shown through its text component and placeholder, focused by click, select or ActivateInputField, typed into from
// Input.inputString while focused (Backspace deletes, Enter submits a single line, Escape cancels), firing onValueChanged, onSubmit, onEndEdit,
// onSelect and onDeselect.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class EditableText<TLabel> : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler, ILayoutElement, IScrollHandler
        where TLabel : Graphic, ILayoutElement
    {
        // Puts the shown text on the label, whichever kind of text it is.
        protected abstract void Show(TLabel label, string text);

        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;
        [NonSerialized] private string m_OriginalText = string.Empty;
        private TLabel m_TextComponent;
        private Graphic m_Placeholder;
        private ContentType m_ContentType = ContentType.Standard;
        private int m_CharacterLimit;
        [NonSerialized] private int m_CaretPosition, m_AnchorPosition;
        [NonSerialized] private bool m_HasFocus;

        public TLabel textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public float scrollSensitivity { get; set; } = 1f;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }

        /// <summary>
        /// These caret settings are only stored: this stub draws no caret or selection highlight,
        /// unlike Unity's fields.
        /// </summary>
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool shouldActivateOnSelect { get; set; } = true;
        /// <summary>
        /// Unity switches contentType to Custom when inputType or characterValidation is set, and
        /// when lineType is set from Standard or Autocorrected; these plain properties leave
        /// contentType as it was.
        /// </summary>
        public LineType lineType { get; set; } = LineType.SingleLine;
        public InputType inputType { get; set; } = InputType.Standard;
        public CharacterValidation characterValidation { get; set; } = CharacterValidation.None;
        public bool isFocused => m_HasFocus;
        [field: NonSerialized] public bool wasCanceled { get; private set; }

        // A content type brings its line type, input type and validation, as in TextMeshPro.
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.Standard: inputType = InputType.Standard; characterValidation = CharacterValidation.None; break;
                    case ContentType.Autocorrected: inputType = InputType.AutoCorrect; characterValidation = CharacterValidation.None; break;
                    case ContentType.IntegerNumber: lineType = LineType.SingleLine; inputType = InputType.Standard; characterValidation = CharacterValidation.Integer; break;
                    case ContentType.DecimalNumber: lineType = LineType.SingleLine; inputType = InputType.Standard; characterValidation = CharacterValidation.Decimal; break;
                    case ContentType.Alphanumeric: lineType = LineType.SingleLine; inputType = InputType.Standard; characterValidation = CharacterValidation.Alphanumeric; break;
                    case ContentType.Name: lineType = LineType.SingleLine; inputType = InputType.Standard; characterValidation = CharacterValidation.Name; break;
                    case ContentType.EmailAddress: lineType = LineType.SingleLine; inputType = InputType.Standard; characterValidation = CharacterValidation.EmailAddress; break;
                    case ContentType.Password: lineType = LineType.SingleLine; inputType = InputType.Password; characterValidation = CharacterValidation.None; break;
                    case ContentType.Pin: lineType = LineType.SingleLine; inputType = InputType.Password; characterValidation = CharacterValidation.Digit; break;
                }
                UpdateLabel();
            }
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text.Substring(0, m_CharacterLimit), true);
            }
        }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected virtual void SetText(string value, bool sendCallback = true)
        {
            string v = value ?? string.Empty;
            v = v.Replace("\0", string.Empty);
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
            if (m_Text == v) return;
            m_Text = v;
            m_CaretPosition = Math.Min(m_CaretPosition, m_Text.Length);
            m_AnchorPosition = Math.Min(m_AnchorPosition, m_Text.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        public int caretPosition { get => m_CaretPosition; set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); m_AnchorPosition = m_CaretPosition; } }

        // Shows the text (masked for passwords) on the text component and the placeholder only while the text is empty.
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
                Show(m_TextComponent, inputType == InputType.Password ? new string('*', m_Text.Length) : m_Text);
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            if (m_HasFocus) DeactivateInputField();
            base.OnDisable();
        }

        // Focuses the field: it takes typing until deactivated; the event system selects it.
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (m_HasFocus) return;
            // Unity only flags the field here and takes focus at its next LateUpdate; this stub
            // focuses at once, so isFocused is true straight after the call.
            m_HasFocus = true;
            wasCanceled = false;
            m_OriginalText = m_Text;
            if (onFocusSelectAll) { m_AnchorPosition = 0; m_CaretPosition = m_Text.Length; }
            else { m_CaretPosition = m_AnchorPosition = m_Text.Length; }
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }

        // Ends editing: Escape may have put the old text back; onEndEdit gets the text.
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_HasFocus) return;
            m_HasFocus = false;
            if (wasCanceled && restoreOriginalTextOnEscape) text = m_OriginalText;
            m_AnchorPosition = m_CaretPosition;
            onEndEdit.Invoke(m_Text);
            if (clearSelection)
            {
                var es = EventSystem.current;
                if (es != null && es.currentSelectedGameObject == gameObject && !es.alreadySelecting) es.SetSelectedGameObject(null);
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            if (shouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Unity also places the caret at the click point and drags a selection through
            // OnPointerDown and OnDrag; this stub has neither, so a click leaves the caret where
            // focusing put it.
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!m_HasFocus) ActivateInputField();
        }

        public virtual void OnCancel(BaseEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData)
        {
            if (verticalScrollbar != null) verticalScrollbar.value = Mathf.Clamp01(verticalScrollbar.value + eventData.scrollDelta.y * scrollSensitivity * 0.01f);
        }

        // While focused, what was typed this frame (Input.inputString) goes in; Enter and Escape end the editing.
        protected virtual void LateUpdate()
        {
            if (!m_HasFocus) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                wasCanceled = true;
                DeactivateInputField();
                return;
            }
            // Unity's fields read keyboard events and so also move the caret with the arrow keys,
            // delete forward and copy or paste; this stub handles only typed characters,
            // Backspace, Enter and Escape.
            string typed = Input.inputString;
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (!string.IsNullOrEmpty(typed)) Append(typed, ref enter);
            if (enter && m_HasFocus && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }

        private void Append(string typed, ref bool enter)
        {
            if (readOnly) return;
            foreach (char c in typed)
            {
                if (c == '\b') { Backspace(); continue; }
                if (c == '\n' || c == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) Insert('\n');
                    else enter = true;
                    continue;
                }
                if (c < ' ' && c != '\t') continue;
                char v = Validate(m_Text, m_CaretPosition, c);
                if (v != '\0') Insert(v);
            }
        }

        private void DeleteSelection()
        {
            int a = Math.Min(m_AnchorPosition, m_CaretPosition), b = Math.Max(m_AnchorPosition, m_CaretPosition);
            if (a == b) return;
            m_CaretPosition = m_AnchorPosition = a;
            SetText(m_Text.Remove(a, b - a), true);
        }

        private void Backspace()
        {
            if (m_AnchorPosition != m_CaretPosition) { DeleteSelection(); return; }
            if (m_CaretPosition <= 0) return;
            int at = m_CaretPosition - 1;
            m_CaretPosition = m_AnchorPosition = at;
            SetText(m_Text.Remove(at, 1), true);
        }

        private void Insert(char c)
        {
            DeleteSelection();
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            int at = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_CaretPosition = m_AnchorPosition = at + 1;
            SetText(m_Text.Insert(at, c.ToString()), true);
        }

        // Whether a typed character may go in at pos under the field's validation (the custom validator first); '\0' refuses it.
        protected char Validate(string text, int pos, char ch)
        {
            if (onValidateInput != null) return onValidateInput(text, pos, ch);
            switch (characterValidation)
            {
                // char.IsDigit here, and char.IsLetterOrDigit for Alphanumeric, also pass
                // non-ASCII digits and letters; Unity's validators test only the ASCII ranges.
                case CharacterValidation.Digit: return char.IsDigit(ch) ? ch : '\0';
                case CharacterValidation.Integer:
                    if (char.IsDigit(ch)) return ch;
                    return ch == '-' && pos == 0 && !text.Contains("-") ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch)) return ch;
                    if (ch == '-' && pos == 0 && !text.Contains("-")) return ch;
                    return (ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",") ? ch : '\0';
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch) ? ch : '\0';
                // Unity's Name validation also capitalises the first letter of each word, lowers
                // the rest and refuses doubled spaces; this stub only filters the characters.
                case CharacterValidation.Name: return char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-' ? ch : '\0';
                // Unity also lets only one '@' in and refuses a '.' right after another '.'; this
                // stub checks only the character set.
                case CharacterValidation.EmailAddress: return char.IsLetterOrDigit(ch) || "@._-+!#$%&'*/=?^`{|}~".IndexOf(ch) >= 0 ? ch : '\0';
                default: return ch;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => m_TextComponent != null ? m_TextComponent.preferredWidth : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => m_TextComponent != null ? m_TextComponent.preferredHeight : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 1;
    }
}
