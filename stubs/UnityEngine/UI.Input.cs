// Stand-in for Unity's InputField with the game's additions (per-character colours, icon and
// check-box insertion, the new-line event, Escape handling), which cannot be had here. Focus,
// caret and selection behave as in Unity: ActivateInputField focuses the field on the next
// LateUpdate, DeactivateInputField ends the edit and raises onEndEdit. The host types into the
// focused field with InputField.Type: each character goes through onValidateInput and then
// onValueChanged, as a key press would.
using System;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class InputField : Selectable, ISelectHandler, IDeselectHandler, IPointerClickHandler
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }

        private string m_Text = string.Empty;
        private string m_OriginalText = string.Empty;
        private bool m_AllowInput;
        private bool m_WasCanceled;
        private bool m_CaretVisible;
        private CanvasRenderer m_CachedInputRenderer;
        private int m_CaretPosition;
        private int m_CaretSelectPosition;

        /// <summary>The game's coloured copy of the text that the label draws.</summary>
        public string m_ColorText;
        /// <summary>The game's colour index per character (-1 = default colour).</summary>
        public short[] m_CharColors;
        public Color[] m_CharColorsMapping;
        /// <summary>The game's colour for the next typed characters (below -1 = none).</summary>
        public short m_BrushColor = -2;
        public bool m_ShouldActivateNextUpdate;

        /// <summary>The game's flag: Escape cancels the edit (restores the text) when set.</summary>
        public bool escapeCancel = true;

        /// <summary>The game's event: a new line was inserted at the index of the text.</summary>
        public event Action<string, int> OnNewLine;

        public Text textComponent;
        public Graphic placeholder;
        public OnValidateInput onValidateInput;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public LineType lineType { get; set; } = LineType.SingleLine;
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public Color caretColor { get; set; } = Color.white;
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = Color.white;
        public char asteriskChar { get; set; } = '*';
        public bool shouldHideMobileInput { get; set; }

        /// <summary>The IME composition in progress (the host types none).</summary>
        public string compositionString { get { return string.Empty; } }

        public bool multiLine { get { return lineType != LineType.SingleLine; } }

        public bool isFocused { get { return m_AllowInput; } }

        public bool wasCanceled { get { return m_WasCanceled; } }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        private void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (m_Text == value) return;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            m_Text = value;
            ClampPositions();
            // The game's coloured text follows the new text, as on typing.
            if (!string.IsNullOrEmpty(m_ColorText)) CalculateColorText(false);
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        public int caretPosition
        {
            get { return m_CaretSelectPosition; }
            set { selectionAnchorPosition = value; selectionFocusPosition = value; }
        }

        public int selectionAnchorPosition
        {
            get { return m_CaretPosition; }
            set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        public int selectionFocusPosition
        {
            get { return m_CaretSelectPosition; }
            set { m_CaretSelectPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        private void ClampPositions()
        {
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_CaretSelectPosition = Mathf.Clamp(m_CaretSelectPosition, 0, m_Text.Length);
        }

        /// <summary>Asks for focus; it is taken on the next LateUpdate, as in Unity.</summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        /// <summary>Ends the edit: the caret hides and onEndEdit gets the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_WasCanceled) SetText(m_OriginalText, true);
            m_CaretVisible = false;
            if (clearSelection) m_CaretPosition = m_CaretSelectPosition;
            UpdateLabel();
            onEndEdit.Invoke(m_Text);
        }

        private void ActivateInputFieldInternal()
        {
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            SetCaretVisible();
            UpdateLabel();
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                m_ShouldActivateNextUpdate = false;
                if (!isFocused) { ActivateInputFieldInternal(); return; }
            }
            if (isFocused && escapeCancel && Input.GetKeyDown(KeyCode.Escape))
            {
                m_WasCanceled = true;
                DeactivateInputField();
            }
            // Keys the field itself handles while focused, as Unity's does in its update.
            if (isFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) Enter();
            if (isFocused && Input.GetKeyDown(KeyCode.Backspace)) Backspace();
        }

        protected virtual void OnDisable() { DeactivateInputField(); }

        public override void Select() { base.Select(); ActivateInputField(); }

        public virtual void OnSelect(BaseEventData eventData) { ActivateInputField(); }

        public virtual void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        private void SetCaretVisible() { if (m_AllowInput) { m_CaretVisible = true; MarkGeometryAsDirty(); } }

        private void UpdateCaretMaterial()
        {
            if (m_CachedInputRenderer == null && textComponent != null) m_CachedInputRenderer = textComponent.canvasRenderer;
            if (m_CachedInputRenderer != null) m_CachedInputRenderer.SetMaterial(Graphic.defaultGraphicMaterial, 0);
        }

        private void MarkGeometryAsDirty() { }

        public void ForceLabelUpdate() { UpdateLabel(); }

        /// <summary>The label shows the coloured text (or the text), the placeholder only when empty.</summary>
        protected void UpdateLabel()
        {
            if (textComponent != null) textComponent.text = string.IsNullOrEmpty(m_ColorText) ? m_Text : m_ColorText;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        // ---- editing ----

        private void DeleteSelection()
        {
            int start = Math.Min(m_CaretPosition, m_CaretSelectPosition);
            int end = Math.Max(m_CaretPosition, m_CaretSelectPosition);
            if (start == end) return;
            m_Text = m_Text.Remove(start, end - start);
            RemoveColors(start, end - start);
            m_CaretPosition = m_CaretSelectPosition = start;
        }

        private void InsertRaw(string s)
        {
            DeleteSelection();
            if (characterLimit > 0 && m_Text.Length + s.Length > characterLimit) s = s.Substring(0, Math.Max(0, characterLimit - m_Text.Length));
            if (s.Length == 0) return;
            int at = m_CaretSelectPosition;
            m_Text = m_Text.Insert(at, s);
            InsertColors(at, s.Length);
            m_CaretPosition = m_CaretSelectPosition = at + s.Length;
        }

        private void SendOnValueChangedAndUpdateLabel()
        {
            if (!string.IsNullOrEmpty(m_ColorText)) CalculateColorText(false);
            onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        /// <summary>A typed character: validated, then inserted at the caret (replacing the selection).</summary>
        protected virtual void Append(char input)
        {
            if (readOnly) return;
            if (onValidateInput != null) input = onValidateInput(m_Text, m_CaretSelectPosition, input);
            if (input == '\0') return;
            InsertRaw(input.ToString());
            SendOnValueChangedAndUpdateLabel();
        }

        /// <summary>Typed text: each printable character or line break as a key press.</summary>
        public virtual void Append(string input)
        {
            if (readOnly || input == null) return;
            foreach (char c in input)
                if (c >= ' ' || c == '\t' || c == '\r' || c == '\n') Append(c);
        }

        /// <summary>The game's insertion of a string (an icon tag, a line break) at the caret.</summary>
        public void InsertGeneralString(string str, bool isIcon)
        {
            if (readOnly || string.IsNullOrEmpty(str)) return;
            InsertRaw(str);
            SendOnValueChangedAndUpdateLabel();
        }

        /// <summary>The game's check box: "[-]" at the caret.</summary>
        public void InsertCheckBox() { InsertGeneralString("[-]", false); }

        /// <summary>The game's colour picker: colours the selection, or sets the brush without one.</summary>
        public void OnColorChange(int value, bool isAlpha)
        {
            if (isAlpha) return;
            int start = Math.Min(m_CaretPosition, m_CaretSelectPosition);
            int end = Math.Max(m_CaretPosition, m_CaretSelectPosition);
            if (start == end) { m_BrushColor = (short)value; return; }
            EnsureColors(end);
            for (int i = start; i < end; i++) m_CharColors[i] = (short)value;
            CalculateColorText(true);
        }

        /// <summary>The game's coloured text: runs of coloured characters wrapped in colour tags.</summary>
        public void CalculateColorText(bool updateLabel)
        {
            StringBuilder sb = new StringBuilder(m_Text.Length);
            short open = -1;
            for (int i = 0; i < m_Text.Length; i++)
            {
                short c = m_CharColors != null && i < m_CharColors.Length ? m_CharColors[i] : (short)-1;
                if (c != open)
                {
                    if (open >= 0) sb.Append("</color>");
                    if (c >= 0) sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGBA(PaletteColor(c))).Append('>');
                    open = c;
                }
                sb.Append(m_Text[i]);
            }
            if (open >= 0) sb.Append("</color>");
            m_ColorText = sb.ToString();
            if (updateLabel) UpdateLabel();
        }

        private Color PaletteColor(short index)
        {
            return m_CharColorsMapping != null && index < m_CharColorsMapping.Length ? m_CharColorsMapping[index] : Color.white;
        }

        private void EnsureColors(int length)
        {
            if (m_CharColors != null && m_CharColors.Length >= length) return;
            short[] fresh = new short[Math.Max(length, 16)];
            for (int i = 0; i < fresh.Length; i++) fresh[i] = -1;
            if (m_CharColors != null) Array.Copy(m_CharColors, fresh, m_CharColors.Length);
            m_CharColors = fresh;
        }

        private void InsertColors(int at, int count)
        {
            if (m_CharColors == null) return;
            EnsureColors(m_Text.Length);
            Array.Copy(m_CharColors, at, m_CharColors, at + count, Math.Max(0, m_Text.Length - count - at));
            for (int i = at; i < at + count; i++) m_CharColors[i] = m_BrushColor >= -1 ? m_BrushColor : (short)-1;
        }

        private void RemoveColors(int at, int count)
        {
            if (m_CharColors == null || at >= m_CharColors.Length) return;
            int tail = m_CharColors.Length - at - count;
            if (tail > 0) Array.Copy(m_CharColors, at + count, m_CharColors, at, tail);
            for (int i = Math.Max(at, m_CharColors.Length - count); i < m_CharColors.Length; i++) m_CharColors[i] = -1;
        }

        private void Backspace()
        {
            if (readOnly) return;
            if (m_CaretPosition != m_CaretSelectPosition) DeleteSelection();
            else if (m_CaretSelectPosition > 0)
            {
                int at = m_CaretSelectPosition - 1;
                m_Text = m_Text.Remove(at, 1);
                RemoveColors(at, 1);
                m_CaretPosition = m_CaretSelectPosition = at;
            }
            else return;
            SendOnValueChangedAndUpdateLabel();
        }

        /// <summary>Enter: a single-line field ends the edit; a multi-line one inserts a line break.</summary>
        private void Enter()
        {
            if (lineType != LineType.MultiLineNewline) { DeactivateInputField(); return; }
            if (readOnly) return;
            char c = onValidateInput != null ? onValidateInput(m_Text, m_CaretSelectPosition, '\n') : '\n';
            if (c == '\0') return;
            InsertRaw(c.ToString());
            // The game raises OnNewLine before onValueChanged: its handler sees the break first.
            if (c == '\n') OnNewLine?.Invoke(m_Text, m_CaretSelectPosition - 1);
            SendOnValueChangedAndUpdateLabel();
        }

        /// <summary>The focused field, if any (selected in the current event system and taking input).</summary>
        public static InputField Focused
        {
            get
            {
                EventSystem es = EventSystem.current;
                GameObject go = es != null ? es.currentSelectedGameObject : null;
                InputField f = go != null ? go.GetComponent<InputField>() : null;
                return f != null && f.isFocused ? f : null;
            }
        }

        /// <summary>
        /// Host: types the characters into the focused field as key presses: '\n' or '\r' is
        /// Enter, '\b' is Backspace, any other character is typed. Returns false when no field
        /// has focus.
        /// </summary>
        public static bool Type(string chars)
        {
            InputField f = Focused;
            if (f == null || chars == null) return false;
            foreach (char c in chars)
            {
                if (!f.isFocused) break;
                if (c == '\n' || c == '\r') f.Enter();
                else if (c == '\b') f.Backspace();
                else f.Append(c);
            }
            return true;
        }
    }
}
