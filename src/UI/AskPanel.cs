/*
 * Runs a paged question dialog on a prebuilt Unity UI tree: Bind finds the nodes under the choose
 * root and wires their events, Show loads a list of questions, and each question shows up to four
 * option rows plus an optional free-text row. The answers the user picks for the question on
 * screen are held in _selectedOptions and _customSelected, and SaveCurrent copies them into the
 * per-question QuestionState when the user moves on. After the last question a review summary
 * appears, and Complete turns all states into AskAnswer objects for the Completed event.
 * ShowConfirmation reuses the same widgets for an agree/reject prompt that reports through
 * ConfirmationChosen. Update adds keyboard control: Enter submits, digit keys pick rows, and IME
 * composition is respected.
 */
using System;
using System.Collections.Generic;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI {
    /// <summary>
    /// Must be bound once with Bind before Show or ShowConfirmation does anything; while hidden,
    /// the GameObject is inactive.
    /// </summary>
    internal sealed class AskPanel : MonoBehaviour {
        /// <summary>
        /// Raised after Hide, with one AskAnswer per question in question order.
        /// </summary>
        public event Action<List<AskAnswer>> Completed;
        /// <summary>
        /// Raised by Cancel outside confirmation mode, after the panel is hidden.
        /// </summary>
        public event Action Cancelled;
        /// <summary>
        /// Carries true for agree and false for reject or cancel; the panel is already hidden when
        /// it fires.
        /// </summary>
        public event Action<bool> ConfirmationChosen;

        // ── 选项控件 ─────────────────────────────────────────────────────────
        private sealed class OptionRow {
            /// <summary>
            /// Widgets of one answer-option-N slot; Number, Label and Checkbox may be null, but
            /// Bind rejects a slot without a Toggle.
            /// </summary>
            public GameObject Go;
            public Text Number;
            public Text Label;
            public Toggle Toggle;
            public Image Checkbox;
        }

        /// <summary>
        /// Always holds four rows after a successful Bind, and row i shows option i of the current
        /// question.
        /// </summary>
        private readonly List<OptionRow> _rows = new List<OptionRow>(4);
        private Text _questionText;
        private Text _numberText;
        private RectTransform _optionRoot;

        // ── 自定义文本行（复用 answer-input 节点）─────────
        private const int Unset = -2;
        /// <summary>
        /// Marks the free-text answer in AskAnswer.OptionIndexes, next to real option indexes 0 to
        /// 3.
        /// </summary>
        private const int Custom = -1;

        /// <summary>
        /// The answer-input node, used for the free-text answer; its number label, field, checkbox
        /// and toggle follow.
        /// </summary>
        private RectTransform _customRow;
        private Text _customNumber;
        private InputField _customInput;
        private Image _customCheckbox;
        private Toggle _customToggle;
        private Text _submitLabel;
        private Button _submitButton;
        private Button _skipButton;
        private Button _backButton;
        private Button _rejectButton;
        private Text _rejectLabel;
        private RectTransform _skipRect;
        private RectTransform _backRect;
        /// <summary>
        /// Original anchored position of the skip button, captured in Bind so PositionSkip can move
        /// it back.
        /// </summary>
        private Vector2 _skipHomePosition;

        // ── 审阅/确认态复用 explain ──────────────
        private GameObject _explainRoot;
        /// <summary>
        /// Text and scroll view inside the explain node, shared by the review summary and the
        /// confirmation details.
        /// </summary>
        private Text _explainText;
        private ScrollRect _explainScroll;
        /// <summary>
        /// Shared by the rows only in single-select mode; Bind sets allowSwitchOff so every row can
        /// be off at once.
        /// </summary>
        private ToggleGroup _toggleGroup;

        /// <summary>
        /// Set at the end of Bind; a second Bind call returns true at once without wiring listeners
        /// again.
        /// </summary>
        private bool _bound;
        private bool _showing;
        /// <summary>
        /// Raised while code sets a toggle or the field text, so OnOptionChanged, OnCustomChanged
        /// and OnCustomToggleChanged ignore changes the code made itself.
        /// </summary>
        private bool _suppressToggle;
        private bool _suppressCustom;
        private bool _suppressCustomToggle;
        /// <summary>
        /// True if the IME was composing on the previous frame while the field had focus; Update
        /// uses it so the Enter that commits a composition does not also submit.
        /// </summary>
        private bool _imeWasComposing;
        /// <summary>
        /// Validator already on the field when Bind replaced it; ValidateCustomChar calls it first.
        /// </summary>
        private UnityEngine.UI.InputField.OnValidateInput _previousCustomValidator;

        /// <summary>
        /// Working state of the question on screen; ApplyQuestion rebuilds it from QuestionState
        /// and SaveCurrent writes it back.
        /// </summary>
        private bool _multiSelect;
        private bool _customSelected;
        /// <summary>
        /// At most one of review and confirm mode is true, and every entry point sets both flags
        /// explicitly.
        /// </summary>
        private bool _reviewMode;
        private bool _confirmMode;
        private int _index;

        /// <summary>
        /// Show stores the caller's list reference as is; _states is rebuilt so entry i always
        /// matches question i.
        /// </summary>
        private List<AskQuestion> _questions = new List<AskQuestion>();
        private readonly List<QuestionState> _states = new List<QuestionState>();
        /// <summary>
        /// Indexes of the rows ticked on the current question; ClearToggles empties it, and
        /// SetToggle does not touch it.
        /// </summary>
        private readonly HashSet<int> _selectedOptions = new HashSet<int>();

        /// <summary>
        /// Saved answer of one question; Custom keeps the trimmed text even when CustomSelected is
        /// false, so the text comes back on return.
        /// </summary>
        private sealed class QuestionState {
            public readonly HashSet<int> Selected = new HashSet<int>();
            public string Custom = string.Empty;
            public bool CustomSelected;
            public bool Skipped;
        }

        /// <summary>
        /// Read-only views of the panel state for callers.
        /// </summary>
        public bool IsConfirming => _confirmMode;
        public bool IsShowing => _showing;
        public int CurrentIndex => _index;
        public int QuestionCount => _questions.Count;

        /// <summary>
        /// Resolves every node by a fixed child path under chooseRoot and returns false, logging a
        /// warning, if a required one is missing. The question text, the answer group, all four
        /// option toggles and a complete answer-input row are required. The buttons, the count
        /// label and the explain area are optional, and each later use checks for null.
        /// </summary>
        public bool Bind(Transform chooseRoot) {
            if (_bound) {
                return true;
            }
            if (chooseRoot == null) {
                return false;
            }
            // Paths are relative to chooseRoot; FindText returns null for a missing node instead
            // of throwing.
            _questionText = FindText(chooseRoot, "voting-device/question/text");
            _numberText = FindText(chooseRoot, "voting-device/question/count");
            _optionRoot = chooseRoot.Find("voting-device/answer-grop") as RectTransform;
            if (_questionText == null || _optionRoot == null) {
                Plugin.Log.LogWarning("[ask] choose 缺少 question/text 或 answer-grop");
                return false;
            }
            _toggleGroup = _optionRoot.GetComponent<ToggleGroup>();
            if (_toggleGroup != null) {
                _toggleGroup.allowSwitchOff = true;
            }

            _rows.Clear();
            // Slots are named answer-option-1 to answer-option-4, so the row index is i - 1.
            for (int i = 1; i <= 4; i++) {
                Transform slot = _optionRoot.Find("answer-option-" + i);
                RectTransform optionRect = slot as RectTransform;
                if (optionRect == null) {
                    Plugin.Log.LogWarning("[ask] 缺少 answer-option-" + i);
                    return false;
                }
                Transform hit = slot.Find("hit");
                Transform check = slot.Find("checkbox");
                var row = new OptionRow {
                    Go = optionRect.gameObject,
                    Number = FindText(optionRect, "number"),
                    Label = FindText(optionRect, "label"),
                    Toggle = hit != null ? hit.GetComponent<Toggle>() : null,
                    Checkbox = check != null ? check.GetComponent<Image>() : null,
                };
                if (row.Toggle == null) {
                    Plugin.Log.LogWarning("[ask] answer-option-" + i + " 缺少 Toggle");
                    return false;
                }
                // A separate local per pass keeps each listener tied to its own row index.
                int index = i - 1;
                row.Toggle.onValueChanged.AddListener(on => OnOptionChanged(index, on));
                _rows.Add(row);
            }

            _customRow = _optionRoot.Find("answer-input") as RectTransform;
            if (_customRow == null) {
                Plugin.Log.LogWarning("[ask] 缺少 answer-input");
                return false;
            }
            _customNumber = FindText(_customRow, "number");
            Transform field = _customRow.Find("input");
            _customInput = field != null ? field.GetComponent<InputField>() : null;
            Transform customHit = _customRow.Find("hit");
            Transform customCheck = _customRow.Find("checkbox");
            _customCheckbox = customCheck != null ? customCheck.GetComponent<Image>() : null;
            _customToggle = customHit != null ? customHit.GetComponent<Toggle>() : null;
            // The custom row must have a Toggle and a UIToggle on hit and a selected-bg child; a
            // Bind failure here leaves the option listeners already attached.
            if (_customToggle == null
                || customHit.GetComponent<UIToggle>() == null
                || _customRow.Find("selected-bg") == null) {
                Plugin.Log.LogWarning("[ask] answer-input 缺少 hit/Toggle/UIToggle/selected-bg");
                return false;
            }
            // Only a multi-line field passes Enter through validation instead of ending the edit;
            // ValidateCustomChar then drops the newline, and Update turns Enter into
            // SubmitCurrent.
            if (_customInput == null
                || _customInput.lineType != InputField.LineType.MultiLineNewline) {
                Plugin.Log.LogWarning("[ask] answer-input/input 必须是 MultiLineNewline 的 InputField");
                return false;
            }
            _customToggle.onValueChanged.AddListener(OnCustomToggleChanged);
            _customInput.onValueChanged.AddListener(OnCustomChanged);
            // The old validator is saved before replacement so ValidateCustomChar can chain to it.
            _previousCustomValidator = _customInput.onValidateInput;
            _customInput.onValidateInput = ValidateCustomChar;

            _submitButton = FindButton(chooseRoot, "voting-device/btn-grop/agree-button");
            _skipButton = FindButton(chooseRoot, "voting-device/btn-grop/skip-button");
            _backButton = FindButton(chooseRoot, "voting-device/btn-grop/return-button");
            _rejectButton = FindButton(chooseRoot, "voting-device/btn-grop/reject-button");
            _submitLabel = FindText(chooseRoot, "voting-device/btn-grop/agree-button/text");
            _rejectLabel = FindText(chooseRoot, "voting-device/btn-grop/reject-button/text");
            // The back button rect is used only as the target position for the skip button on the
            // first question.
            _skipRect = _skipButton != null ? _skipButton.transform as RectTransform : null;
            _backRect = _backButton != null ? _backButton.transform as RectTransform : null;
            if (_skipRect != null) {
                _skipHomePosition = _skipRect.anchoredPosition;
            }
            // Without an explain node, or its scroll-view text, ShowReview calls Complete
            // directly, and confirmation shows only the title.
            _explainRoot = chooseRoot.Find("voting-device/explain") != null
                ? chooseRoot.Find("voting-device/explain").gameObject : null;
            Transform scroll = chooseRoot.Find("voting-device/explain/scroll-view");
            if (scroll != null) {
                _explainScroll = scroll.GetComponent<ScrollRect>();
                Transform content = scroll.Find("viewport/content");
                _explainText = content != null ? content.GetComponent<Text>() : null;
            }
            if (_submitButton != null) {
                _submitButton.onClick.AddListener(SubmitCurrent);
            }
            if (_skipButton != null) {
                _skipButton.onClick.AddListener(SkipCurrent);
            }
            if (_backButton != null) {
                _backButton.onClick.AddListener(Back);
            }
            if (_rejectButton != null) {
                _rejectButton.onClick.AddListener(RejectCurrent);
            }
            _bound = true;
            // Hide needs _optionRoot, so it can only run after the lookups above succeeded; it
            // leaves the panel inactive and reset.
            Hide();
            return true;
        }

        /// <summary>
        /// Ignores null or empty lists and keeps any previous session in that case. Otherwise it
        /// resets every answer and opens question 0 without focusing the text field.
        /// </summary>
        public void Show(List<AskQuestion> questions) {
            if (!_bound) {
                Plugin.Log.LogWarning("[ask] AskPanel 尚未绑定");
                return;
            }
            if (questions == null || questions.Count == 0) {
                return;
            }
            // Later changes the caller makes to this list are seen by the panel, since it is not
            // copied.
            _questions = questions;
            _states.Clear();
            for (int i = 0; i < _questions.Count; i++) {
                _states.Add(new QuestionState());
            }
            _index = 0;
            _reviewMode = false;
            _confirmMode = false;
            _showing = true;
            gameObject.SetActive(true);
            if (_customInput != null) {
                ChatWindow.RebindInputTextMaterial(_customInput.textComponent, "作答面板");
            }
            ApplyQuestion(0, false);
        }

        /// <summary>
        /// Clears the working selection and the mode flags and restores the default layout, but
        /// leaves _questions and _states as they are until the next Show.
        /// </summary>
        public void Hide() {
            if (_customInput != null) {
                // The field is deactivated first so it does not keep keyboard focus while the
                // panel is inactive.
                _customInput.DeactivateInputField(true);
            }
            _showing = false;
            _reviewMode = false;
            _confirmMode = false;
            _imeWasComposing = false;
            _selectedOptions.Clear();
            _customSelected = false;
            UpdateCustomCheckbox();
            if (_explainRoot != null) {
                _explainRoot.SetActive(false);
            }
            // The option area and the skip button are made visible again because review and
            // confirmation hide them.
            _optionRoot.gameObject.SetActive(true);
            if (_skipButton != null) {
                _skipButton.gameObject.SetActive(true);
            }
            if (_rejectButton != null) {
                _rejectButton.gameObject.SetActive(false);
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing when hidden. In confirmation mode it reports a reject through
        /// ConfirmationChosen(false) instead of raising Cancelled.
        /// </summary>
        public void Cancel() {
            if (!_showing) {
                return;
            }
            if (_confirmMode) {
                _confirmMode = false;
                Hide();
                ConfirmationChosen?.Invoke(false);
                return;
            }
            Hide();
            Cancelled?.Invoke();
        }

        /// <summary>
        /// The agree button and Enter lead here. It confirms in confirmation mode, finishes from
        /// review, and otherwise validates the current question, saves it and moves on. Nothing
        /// chosen, or custom ticked with empty text and no options, focuses the field instead.
        /// Example: option 2 ticked, custom ticked with only spaces: the custom tick is dropped and
        /// option 2 is saved.
        /// </summary>
        public void SubmitCurrent() {
            if (!_showing) {
                return;
            }
            if (_confirmMode) {
                Confirm(true);
                return;
            }
            // 审阅态的 agree 是"提交回答"，不能再把审阅文本存回当前题或跳走。
            if (_reviewMode) {
                Complete();
                return;
            }
            QuestionState state = _states[_index];
            // The length test uses the trimmed text, so whitespace alone does not count as an
            // answer.
            string custom = _customInput != null ? (_customInput.text ?? string.Empty).Trim() : string.Empty;
            bool hasCustom = custom.Length > 0;
            if (_selectedOptions.Count == 0 && !_customSelected) {
                // With nothing chosen and no custom row, the click does nothing, so a question
                // without options and without custom text can only be skipped.
                if (_questions[_index].AllowCustom) {
                    FocusCustom();
                }
                return;
            }
            if (_customSelected && !hasCustom) {
                if (_selectedOptions.Count == 0) {
                    FocusCustom();
                    return;
                }
                _customSelected = false;
                UpdateCustomCheckbox();
            }
            SaveCurrent();
            // On the last question the review follows (or Complete, when there is no explain area)
            // instead of another question.
            if (_index < _questions.Count - 1) {
                _index++;
                ApplyQuestion(_index, true);
                return;
            }
            ShowReview();
        }

        /// <summary>
        /// Skip throws away the current selection without SaveCurrent and marks the question
        /// skipped. In review mode the same call acts as Back, and in confirmation mode as reject.
        /// </summary>
        public void SkipCurrent() {
            if (!_showing) {
                return;
            }
            if (_confirmMode) {
                Confirm(false);
                return;
            }
            if (_reviewMode) {
                Back();
                return;
            }
            QuestionState state = _states[_index];
            state.Skipped = true;
            state.Selected.Clear();
            state.Custom = string.Empty;
            state.CustomSelected = false;
            if (_index < _questions.Count - 1) {
                _index++;
                ApplyQuestion(_index, true);
                return;
            }
            ShowReview();
        }

        /// <summary>
        /// From review it reopens the last question. Elsewhere it saves the current answers and
        /// steps back one question, and it does nothing on question 0 or during confirmation.
        /// </summary>
        public void Back() {
            if (!_showing || _confirmMode) {
                return;
            }
            if (_reviewMode) {
                _reviewMode = false;
                _index = _questions.Count - 1;
                ApplyQuestion(_index, true);
                return;
            }
            if (_index <= 0) {
                return;
            }
            SaveCurrent();
            _index--;
            ApplyQuestion(_index, true);
        }

        /// <summary>
        /// Redraws the panel for question index from its saved state. Order matters: toggles are
        /// cleared before the saved indexes are restored, and both the restore and the text update
        /// run with events suppressed, so no change handler fires and a single-select restore never
        /// auto-advances.
        /// </summary>
        private void ApplyQuestion(int index, bool restoreFocus) {
            AskQuestion question = _questions[index];
            QuestionState state = _states[index];
            _index = index;
            _reviewMode = false;
            _confirmMode = false;
            _multiSelect = question.MultiSelect;
            if (_explainRoot != null) {
                _explainRoot.SetActive(false);
            }
            _optionRoot.gameObject.SetActive(true);
            if (_skipButton != null) {
                _skipButton.gameObject.SetActive(true);
            }
            if (_rejectButton != null) {
                _rejectButton.gameObject.SetActive(false);
            }

            _questionText.text = question.Prompt ?? string.Empty;
            if (_numberText != null) {
                _numberText.text = (index + 1) + " / " + _questions.Count;
            }
            if (_submitLabel != null) {
                _submitLabel.text = Strings.Get("ask.next");
            }
            // Only four rows exist. Example: 6 options show rows 1 to 4, and the custom row is
            // numbered 5.
            int count = Mathf.Min(question.Options.Count, 4);
            ConfigureMultiSelectVisuals(count);
            ClearToggles();
            for (int i = 0; i < _rows.Count; i++) {
                OptionRow row = _rows[i];
                bool show = i < count;
                row.Go.SetActive(show);
                if (show) {
                    if (row.Number != null) {
                        row.Number.text = (i + 1).ToString();
                    }
                    if (row.Label != null) {
                        row.Label.text = AskOptionText.Compose(question.Options[i]);
                    }
                }
            }
            bool allowCustom = question.AllowCustom;
            _customRow.gameObject.SetActive(allowCustom);
            if (_customNumber != null) {
                // The custom row's number is one past the last shown option, matching the digit
                // Update maps to FocusCustom; a question with 4 or more options has no digit that
                // reaches it.
                _customNumber.text = allowCustom ? (count + 1).ToString() : "0";
            }
            if (_customInput != null) {
                ChatWindow.SeedInputCharColors(_customInput, "作答", 512);
                SetCustomText(state.Custom);
                // The saved text is shown without focus; only restoreFocus below, or user input,
                // activates the field.
                _customInput.DeactivateInputField(true);
            }
            _imeWasComposing = false;
            // A saved custom choice is ignored when the question does not allow custom text.
            _customSelected = state.CustomSelected && allowCustom;
            UpdateCustomCheckbox();
            foreach (int i in state.Selected) {
                // Saved indexes outside the shown rows are not restored to _selectedOptions, so
                // the next SaveCurrent drops them.
                if (i >= 0 && i < count) {
                    _selectedOptions.Add(i);
                    SetToggle(i, true);
                }
            }
            if (_backButton != null) {
                _backButton.gameObject.SetActive(index > 0);
            }
            // 首题没有"上一步"时，skip 挪到 back 的位置；其余题回原位。
            PositionSkip(index == 0);
            // Rows were just shown or hidden, so the layout is rebuilt now so it is right this
            // frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_optionRoot);
            Canvas.ForceUpdateCanvases();
            // Show passes false, so the field is focused only when moving between questions onto a
            // saved custom answer.
            if (restoreFocus && _customSelected) {
                FocusCustom();
            }
        }

        /// <summary>
        /// Puts skip at the back button's position when middle is true and that rect exists;
        /// otherwise it returns skip to the position saved in Bind.
        /// </summary>
        private void PositionSkip(bool middle) {
            if (_skipRect == null) {
                return;
            }
            if (middle && _backRect != null) {
                _skipRect.anchoredPosition = _backRect.anchoredPosition;
                return;
            }
            _skipRect.anchoredPosition = _skipHomePosition;
        }

        /// <summary>
        /// In multi-select each toggle leaves the group and works on its own, and the checkboxes
        /// are shown. In single-select all toggles, custom included, share _toggleGroup, so turning
        /// one on turns the others off.
        /// </summary>
        private void ConfigureMultiSelectVisuals(int optionCount) {
            for (int i = 0; i < _rows.Count; i++) {
                OptionRow row = _rows[i];
                if (row.Checkbox != null) {
                    row.Checkbox.gameObject.SetActive(_multiSelect);
                }
                if (row.Toggle != null) {
                    row.Toggle.group = _multiSelect ? null : _toggleGroup;
                }
            }
            if (_customCheckbox != null) {
                _customCheckbox.gameObject.SetActive(_multiSelect);
            }
            if (_customToggle != null) {
                _customToggle.group = _multiSelect ? null : _toggleGroup;
            }
        }

        /// <summary>
        /// Switches to the read-only summary: the option area and the skip button are hidden and
        /// agree becomes submit. Back stays only when there is more than one question, and it leads
        /// back to the last question.
        /// </summary>
        private void ShowReview() {
            if (_explainRoot == null || _explainText == null) {
                Complete();
                return;
            }
            _reviewMode = true;
            _confirmMode = false;
            _optionRoot.gameObject.SetActive(false);
            _explainRoot.SetActive(true);
            _questionText.text = Strings.Get("ask.review.title");
            if (_numberText != null) {
                _numberText.text = Strings.Get("confirm.step");
            }
            if (_submitLabel != null) {
                _submitLabel.text = Strings.Get("ask.submit");
            }
            if (_submitButton != null) {
                _submitButton.gameObject.SetActive(true);
            }
            if (_skipButton != null) {
                _skipButton.gameObject.SetActive(false);
            }
            if (_rejectButton != null) {
                _rejectButton.gameObject.SetActive(false);
            }
            if (_backButton != null) {
                _backButton.gameObject.SetActive(_questions.Count > 1);
            }
            _explainText.text = BuildReviewText();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_explainText.rectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_explainRoot.transform as RectTransform);
            Canvas.ForceUpdateCanvases();
            // In a ScrollRect, a vertical position of 1 is the top, so a long summary starts at
            // its first line.
            if (_explainScroll != null) {
                _explainScroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>强制执行确认接口：agree / reject。</summary>
        public void ShowConfirmation(string title, string details) {
            if (!_bound) {
                return;
            }
            _reviewMode = false;
            // In this mode SubmitCurrent and Enter agree, while SkipCurrent, RejectCurrent and
            // Cancel reject; Back and the digit keys do nothing. _questions and _states are left
            // alone.
            _confirmMode = true;
            _showing = true;
            gameObject.SetActive(true);
            _optionRoot.gameObject.SetActive(false);
            if (_explainRoot != null) {
                _explainRoot.SetActive(true);
            }
            _questionText.text = title ?? string.Empty;
            if (_numberText != null) {
                _numberText.text = Strings.Get("confirm.step");
            }
            if (_explainText != null) {
                _explainText.text = details ?? string.Empty;
            }
            if (_submitLabel != null) {
                _submitLabel.text = Strings.Get("confirm.agree");
            }
            if (_submitButton != null) {
                _submitButton.gameObject.SetActive(true);
            }
            if (_rejectLabel != null) {
                _rejectLabel.text = Strings.Get("confirm.reject");
            }
            if (_backButton != null) {
                _backButton.gameObject.SetActive(false);
            }
            if (_rejectButton != null) {
                _rejectButton.gameObject.SetActive(true);
            }
            if (_skipButton != null) {
                _skipButton.gameObject.SetActive(false);
            }
            if (_explainText != null) {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_explainText.rectTransform);
            }
            if (_explainRoot != null) {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_explainRoot.transform as RectTransform);
            }
            Canvas.ForceUpdateCanvases();
            if (_explainScroll != null) {
                _explainScroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Builds one line per question in the form "2. prompt  →  A、B", with options in ascending
        /// index order and the custom text last. A question that is skipped, or that has no valid
        /// pick and no non-empty custom text, shows the ask.review.skip string.
        /// </summary>
        private string BuildReviewText() {
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < _questions.Count; i++) {
                AskQuestion question = _questions[i];
                QuestionState state = _states[i];
                if (i > 0) {
                    builder.Append('\n');
                }
                builder.Append(i + 1).Append(". ").Append(question.Prompt ?? string.Empty).Append("  →  ");
                var parts = new List<string>();
                var ordered = new List<int>(state.Selected);
                ordered.Sort();
                foreach (int selected in ordered) {
                    if (selected >= 0 && selected < question.Options.Count) {
                        parts.Add(question.Options[selected].Label);
                    }
                }
                if (state.CustomSelected && !string.IsNullOrEmpty(state.Custom)) {
                    parts.Add(state.Custom);
                }
                if (state.Skipped || parts.Count == 0) {
                    builder.Append(Strings.Get("ask.review.skip"));
                } else {
                    builder.Append(string.Join("、", parts.ToArray()));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Runs only in confirmation mode, where the reject button is visible.
        /// </summary>
        private void RejectCurrent() {
            if (_confirmMode) {
                Confirm(false);
            }
        }

        /// <summary>
        /// The flag is cleared first and checked on entry, so one prompt reports a choice once even
        /// if another input arrives in the same frame.
        /// </summary>
        private void Confirm(bool accepted) {
            if (!_confirmMode) {
                return;
            }
            _confirmMode = false;
            Hide();
            ConfirmationChosen?.Invoke(accepted);
        }

        /// <summary>
        /// Copies the working selection and the trimmed field text into the current state. Skipped
        /// is cleared only when something is chosen, so a skipped question revisited and left empty
        /// stays skipped.
        /// </summary>
        private void SaveCurrent() {
            if (_index < 0 || _index >= _states.Count) {
                return;
            }
            QuestionState state = _states[_index];
            state.Selected.Clear();
            foreach (int selected in _selectedOptions) {
                state.Selected.Add(selected);
            }
            state.Custom = _customInput != null ? (_customInput.text ?? string.Empty).Trim() : string.Empty;
            state.CustomSelected = _customSelected;
            if (state.Selected.Count > 0 || state.CustomSelected) {
                state.Skipped = false;
            }
        }

        /// <summary>
        /// Turns every state into an AskAnswer, ignoring saved indexes outside the option list.
        /// Example: options 2 and 0 plus custom "x" give Answers [opt0, opt2, x], OptionIndexes [0,
        /// 2, -1], Custom true, and Answer joined with "、". OptionIndex is the single index only
        /// when there is exactly one answer; a lone custom answer gives Custom (-1).
        /// </summary>
        private void Complete() {
            var result = new List<AskAnswer>(_questions.Count);
            for (int i = 0; i < _questions.Count; i++) {
                AskQuestion question = _questions[i];
                QuestionState state = _states[i];
                var answer = new AskAnswer { Index = i, Prompt = question.Prompt, Skipped = state.Skipped };
                var ordered = new List<int>(state.Selected);
                ordered.Sort();
                foreach (int selected in ordered) {
                    if (selected >= 0 && selected < question.Options.Count) {
                        string label = question.Options[selected].Label;
                        answer.Answers.Add(label);
                        answer.OptionIndexes.Add(selected);
                    }
                }
                if (state.CustomSelected && !string.IsNullOrEmpty(state.Custom)) {
                    answer.Answers.Add(state.Custom);
                    answer.OptionIndexes.Add(Custom);
                    answer.Custom = true;
                }
                // A question with no answers counts as skipped even if it was never skipped
                // explicitly, and its Answer and OptionIndex stay at their defaults.
                answer.Skipped = answer.Skipped || answer.Answers.Count == 0;
                if (!answer.Skipped) {
                    answer.Answer = string.Join("、", answer.Answers.ToArray());
                    answer.OptionIndex = answer.Answers.Count == 1 ? answer.OptionIndexes[0] : -1;
                }
                result.Add(answer);
            }
            // Hidden before the event, so a handler can call Show again at once.
            Hide();
            Completed?.Invoke(result);
        }

        // ── 事件 ─────────────────────────────────────────────────────────────
        private void OnOptionChanged(int index, bool isOn) {
            // Handles user toggling of option rows. In multi-select it only adds or removes the
            // index; in single-select a new pick clears the other rows and the custom text, then
            // may auto-advance.
            if (_suppressToggle || !_showing) {
                return;
            }
            if (_multiSelect) {
                if (isOn) {
                    _selectedOptions.Add(index);
                } else {
                    _selectedOptions.Remove(index);
                }
                return;
            }
            if (isOn) {
                _selectedOptions.Clear();
                _selectedOptions.Add(index);
                for (int i = 0; i < _rows.Count; i++) {
                    if (i != index) {
                        // These assignments are not suppressed, so each turned-off row calls back
                        // here with false and only removes its own index.
                        _rows[i].Toggle.isOn = false;
                    }
                }
                if (_customInput != null) {
                    SetCustomText(string.Empty);
                    _customInput.DeactivateInputField(true);
                }
                _customSelected = false;
                UpdateCustomCheckbox();
                AdvanceAfterPick();
            } else {
                _selectedOptions.Remove(index);
            }
        }

        /// <summary>
        /// Submits the current question right after a single-select pick, but only when AskPickRule
        /// allows it for this question count, mode and review availability, and only while an
        /// ordinary question is shown.
        /// </summary>
        private void AdvanceAfterPick() {
            bool hasReview = _explainRoot != null && _explainText != null;
            if (!AskPickRule.AdvancesOnPick(_questions.Count, _multiSelect, hasReview)) {
                return;
            }
            if (!_showing || _confirmMode || _reviewMode) {
                return;
            }
            SubmitCurrent();
        }

        /// <summary>
        /// Typing marks the custom answer as chosen and, in single-select, clears the option rows;
        /// clearing the text unticks it. Changes made through SetCustomText are ignored.
        /// </summary>
        private void OnCustomChanged(string value) {
            if (!_showing || _suppressCustom || _confirmMode || _reviewMode) {
                return;
            }
            _customSelected = !string.IsNullOrEmpty(value);
            UpdateCustomCheckbox();
            if (!_customSelected) {
                return;
            }
            if (!_multiSelect) {
                ClearToggles();
            }
        }

        /// <summary>
        /// Unticking the custom row keeps its text, which SaveCurrent still stores but Complete
        /// ignores; ticking it clears single-select options and focuses the field.
        /// </summary>
        private void OnCustomToggleChanged(bool isOn) {
            if (_suppressCustomToggle || !_showing || _confirmMode || _reviewMode) {
                return;
            }
            _customSelected = isOn;
            if (!isOn) {
                return;
            }
            if (!_multiSelect) {
                ClearToggles();
            }
            FocusCustom();
        }

        /// <summary>
        /// Runs each frame while shown. While the field has focus it marks the custom answer as
        /// chosen, and Enter submits only if the IME was not composing this frame or the one
        /// before. Example: composition is active on frame N, and on frame N+1 the Enter commits
        /// it; the flag from N blocks that submit.
        /// </summary>
        private void Update() {
            if (!_showing) {
                return;
            }
            if (_customInput != null && _customInput.isFocused) {
                if (!_customSelected) {
                    _customSelected = true;
                    UpdateCustomCheckbox();
                }
                if (!_multiSelect && _selectedOptions.Count > 0) {
                    ClearToggles();
                }
                bool composing = !string.IsNullOrEmpty(_customInput.compositionString);
                if (EnterDown() && !composing && !_imeWasComposing) {
                    SubmitCurrent();
                } else {
                    _imeWasComposing = composing;
                }
                return;
            }
            _imeWasComposing = false;
            // Without field focus, Enter goes to SubmitCurrent in every mode, so it also agrees to
            // a confirmation and submits a review.
            if (EnterDown()) {
                SubmitCurrent();
                return;
            }
            if (_confirmMode || _reviewMode || _questions == null || _questions.Count == 0) {
                return;
            }
            if (_index < 0 || _index >= _questions.Count) {
                return;
            }
            int optionCount = _questions[_index].Options.Count;
            // Only the lowest pressed digit counts; a digit past the options and the custom slot
            // ends the scan.
            for (int digit = 1; digit <= 4; digit++) {
                if (!DigitDown(digit)) {
                    continue;
                }
                if (digit <= optionCount) {
                    SelectOption(digit - 1);
                    return;
                }
                if (digit == optionCount + 1 && _questions[_index].AllowCustom) {
                    FocusCustom();
                    return;
                }
                break;
            }
        }

        /// <summary>
        /// A keyboard pick. In multi-select it flips the row's toggle without suppression, so
        /// OnOptionChanged updates the set; in single-select it sets everything directly, clears
        /// the custom answer, and may auto-advance.
        /// </summary>
        private void SelectOption(int index) {
            if (index < 0 || index >= _questions[_index].Options.Count) {
                return;
            }
            if (_multiSelect) {
                OptionRow row = _rows[index];
                row.Toggle.isOn = !row.Toggle.isOn;
            } else {
                ClearToggles();
                SetToggle(index, true);
                _selectedOptions.Add(index);
                SetCustomText(string.Empty);
                _customSelected = false;
                UpdateCustomCheckbox();
            }
            if (_customInput != null) {
                _customInput.DeactivateInputField(true);
            }
            if (!_multiSelect) {
                AdvanceAfterPick();
            }
        }

        /// <summary>
        /// Replaces the field text with change events suppressed and puts the caret and selection
        /// at the end. The finally block resets the flag even if an assignment throws, and any
        /// exception from the colour recalculation is ignored.
        /// </summary>
        private void SetCustomText(string value) {
            if (_customInput == null) {
                return;
            }
            _suppressCustom = true;
            try {
                _customInput.text = value ?? string.Empty;
                int length = _customInput.text != null ? _customInput.text.Length : 0;
                _customInput.caretPosition = length;
                _customInput.selectionAnchorPosition = length;
                _customInput.selectionFocusPosition = length;
                try { _customInput.CalculateColorText(true); } catch { }
                _customInput.ForceLabelUpdate();
            } finally {
                _suppressCustom = false;
            }
        }

        /// <summary>
        /// Marks the custom answer chosen, clears single-select options, and gives the field both
        /// EventSystem selection and input activation.
        /// </summary>
        private void FocusCustom() {
            if (_customInput == null) {
                return;
            }
            if (!_multiSelect) {
                ClearToggles();
            }
            _customSelected = true;
            _imeWasComposing = false;
            UpdateCustomCheckbox();
            EventSystem current = EventSystem.current;
            if (current != null) {
                current.SetSelectedGameObject(_customInput.gameObject);
            }
            _customInput.ActivateInputField();
            _customInput.Select();
        }

        /// <summary>
        /// Turns every row off without firing OnOptionChanged and empties the working set.
        /// </summary>
        private void ClearToggles() {
            _suppressToggle = true;
            try {
                for (int i = 0; i < _rows.Count; i++) {
                    _rows[i].Toggle.isOn = false;
                }
                _selectedOptions.Clear();
            } finally {
                _suppressToggle = false;
            }
        }

        /// <summary>
        /// Changes only the visible toggle; callers add the index to _selectedOptions themselves.
        /// </summary>
        private void SetToggle(int index, bool on) {
            if (index < 0 || index >= _rows.Count) {
                return;
            }
            _suppressToggle = true;
            try {
                _rows[index].Toggle.isOn = on;
            } finally {
                _suppressToggle = false;
            }
        }

        /// <summary>
        /// Keeps the custom toggle in step with _customSelected, returning early when they already
        /// match so no change event fires.
        /// </summary>
        private void UpdateCustomCheckbox() {
            if (_customToggle == null || _customToggle.isOn == _customSelected) {
                return;
            }
            _suppressCustomToggle = true;
            try {
                _customToggle.isOn = _customSelected;
            } finally {
                _suppressCustomToggle = false;
            }
        }

        /// <summary>
        /// The previous validator has the first say: if it drops the character (returns '\0') or
        /// changes it, its result is used. Otherwise newline, carriage return and tab return '\0',
        /// which the InputField treats as rejected, so the answer stays on one logical line.
        /// </summary>
        private char ValidateCustomChar(string current, int charIndex, char added) {
            if (_previousCustomValidator != null) {
                char modified = _previousCustomValidator(current, charIndex, added);
                if (modified == '\0' || modified != added) {
                    return modified;
                }
            }
            return added == '\n' || added == '\r' || added == '\t' ? '\0' : added;
        }

        /// <summary>
        /// GetKeyDown is true only on the frame the key goes down, so holding Enter submits once.
        /// </summary>
        private static bool EnterDown() {
            return UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter);
        }

        /// <summary>
        /// Relies on Alpha0 to Alpha9 and Keypad0 to Keypad9 being consecutive in KeyCode; digit 3
        /// checks Alpha3 and Keypad3.
        /// </summary>
        private static bool DigitDown(int digit) {
            return UnityEngine.Input.GetKeyDown(KeyCode.Alpha0 + digit) || UnityEngine.Input.GetKeyDown(KeyCode.Keypad0 + digit);
        }

        /// <summary>
        /// Returns null when the path or the Text component is missing, for the callers' null
        /// checks.
        /// </summary>
        private static Text FindText(Transform root, string path) {
            Transform t = root.Find(path);
            return t != null ? t.GetComponent<Text>() : null;
        }

        /// <summary>
        /// Like FindText, but for Button; a missing button makes that action unavailable.
        /// </summary>
        private static Button FindButton(Transform root, string path) {
            Transform t = root.Find(path);
            return t != null ? t.GetComponent<Button>() : null;
        }
    }
}
