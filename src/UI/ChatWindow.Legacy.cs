/*
 * Builds the chat window's Unity UI and connects its parts. Create reads sizing and behaviour
 * settings from config and makes a canvas, nested under the host's overlay canvas when one can be
 * read. It then tries to wire an instantiated window prefab by looking up nodes by path, and
 * builds the panel in code if that fails. Both routes fill the same component fields, which the
 * later steps read: host scaling, the chat index, text materials, the transcript rebuild and the
 * status line. The window then starts hidden. The focus helpers drive the input field through the
 * EventSystem, and Reset drops every reference so that Create can build again.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Protocol;
using DallaTor.Config;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TextIconMapping = UnityEngine.UI.Youthcat.TextIconMapping;

namespace DallaTor.UI;

/// <summary>
/// Native in-game chat window.
///
/// Layout (top→bottom): header (title, status) · transcript (inside a <see cref="ScrollRect"/>) ·
/// input row. Built from the window prefab when possible, otherwise in code.
/// </summary>
internal sealed partial class ChatWindow
{
    private const int MaxTranscriptChars = 120000;
    /// <summary>
    /// Besides limiting bubble width, BuildHeader reuses this value as one of the title label's
    /// Stretch insets.
    /// </summary>
    private const float MaxBubbleWidth = 260f;
    private const float BubblePaddingX = 12f;
    /// <summary>
    /// When the configured panel size equals both defaults exactly, ApplyPanelPlacement keeps the
    /// prefab's authored size instead.
    /// </summary>
    private const float DefaultPanelWidth = 780f;
    private const float DefaultPanelHeight = 520f;

    private GameObject? _root;
    private Canvas? _canvas;
    private Canvas? _hostCanvas;
    /// <summary>
    /// True only after TryWireFromPrefab succeeds; BuildUiInCode sets it false.
    /// </summary>
    private bool _fromPrefab;
    private RectTransform? _panel;
    private RectTransform? _content;
    private Image? _panelImage;
    private Image? _frameImage;
    private Image? _glassImage;
    private Image? _headerImage;
    private Image? _inputImage;
    private Text? _statusText;
    private Text? _titleText;
    /// <summary>
    /// True when the prefab title already had text; the font and size pass in TryWireFromPrefab
    /// then leaves that label untouched.
    /// </summary>
    private bool _titleFromPrefab;
    private Text? _transcript;
    private ScrollRect? _scroll;
    private InputField? _input;
    private ScrollRect? _inputScrollRect;
    private RectTransform? _inputViewport;
    private RectTransform? _inputContent;
    /// <summary>
    /// Set by PrimeInputCaret only once the caret reads back as visible; FocusInput and BlurInput
    /// clear it so priming runs again.
    /// </summary>
    private bool _caretPrimed;
    private int _iconMapTick;
    private bool _iconMapReady;
    private Block? _thinking;
    private UIComboBox? _thinkingCombo;
    private bool _suppressThinkingLevelEvent;
    private UIComboBox? _modelCombo;
    private bool _suppressModelEvent;
    private ConfigState? _pendingModelState;
    private int _itemSeq;
    private RectTransform? _userTemplate;
    private RectTransform? _assistantTemplate;
    private RectTransform? _replyTemplate;
    private RectTransform? _chatIndex;
    private RectTransform? _chatIndexContent;
    private RectTransform? _chatIndexTemplate;
    private ScrollRect? _chatIndexScroll;
    private Text? _chatIndexTitle;
    private Text? _chatIndexEmpty;
    private int _nextTurnId;
    private int _currentTurnId;
    private int _focusedTurnId;
    private bool _awaitingResponse;
    private Font? _bodyFont;
    /// <summary>
    /// Placeholder text captured from the prefab's "Placeholder" child, if there is one.
    /// </summary>
    private string? _authoredPlaceholder;
    private bool _dirty;
    private bool _suppressAutoScrollOnce;
    private int _scrollBottomFrames;
    private int _fontSize;
    private int _maxLines;
    private int _tipLayerTick;
    private bool _savedInputing;
    private bool _autoFocusInput;
    private bool _wantInputFocus;
    private bool _keyEntryMode;
    private bool _submitPending;
    private bool _textMaterialRebound;
    private string? _lastInputText;
    /// <summary>
    /// Static, so it is shared by every instance and Reset does not clear it.
    /// </summary>
    private static TextIconMapping? _iconTagSource;
    private static HashSet<string>? _iconTags;
    private Button? _iconToolButton;
    private Button? _colorToolButton;

    /// <summary>
    /// Uses activeSelf, so a shown root still counts as visible when a parent object is inactive.
    /// </summary>
    private bool ViewVisible => _root != null && _root.activeSelf;

    public event Action<string, string>? ModelSelectionChanged;

    public string SelectedProvider => _modelProvider;

    public string SelectedModel => _modelId;

    public bool WantsInputSuppressed => IsOpen;

    public bool InputFocused => _input != null && _input.isFocused;

    /// <summary>
    /// Records the wish for focus and re-arms caret priming before selecting the field; does
    /// nothing before the input exists.
    /// </summary>
    public void FocusInput()
    {
        if (_input == null)
        {
            return;
        }

        _wantInputFocus = true;
        _caretPrimed = false;
        ApplyFocus();
    }

    /// <summary>
    /// Deactivates the field, then clears the EventSystem selection only if the input holds it, so
    /// another selected control is not deselected.
    /// </summary>
    public void BlurInput()
    {
        if (_input == null)
        {
            return;
        }

        _wantInputFocus = false;
        _caretPrimed = false;
        _input.DeactivateInputField(true);
        EventSystem? es = EventSystem.current;
        if (es != null && es.currentSelectedGameObject == _input.gameObject)
        {
            es.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Works through reflected input-field members, each null-checked, so an unavailable member
    /// only skips its step. It keeps the caret at least 2 wide with a steady blink, restores a
    /// missing caret material, and forces a redraw when the caret is hidden. Exceptions are logged
    /// as warnings and not rethrown.
    /// </summary>
    private void PrimeInputCaret()
    {
        if (_input == null || !_input.isFocused)
        {
            return;
        }

        try
        {
            // If the field reports that input is not allowed yet, nothing is changed and
            // _caretPrimed stays false.
            if (InputAllowInputField != null && InputAllowInputField.GetValue(_input) is bool allowInput && !allowInput)
            {
                return;
            }

            if (_input.caretWidth < 2)
            {
                _input.caretWidth = 2;
            }

            _input.caretBlinkRate = 0f;

            var caretRenderer = InputCaretRendererField?.GetValue(_input) as CanvasRenderer;
            if (caretRenderer != null && caretRenderer.GetMaterial() == null)
            {
                InputUpdateCaretMaterialMethod?.Invoke(_input, null);
            }

            bool caretVisible = InputCaretVisibleField?.GetValue(_input) is bool visibleBefore && visibleBefore;
            if (!caretVisible)
            {
                InputSetCaretVisibleMethod?.Invoke(_input, null);
                InputMarkGeometryDirtyMethod?.Invoke(_input, null);
                _input.ForceLabelUpdate();
            }

            // Visibility is read again after the forced update, so a redraw that did not take
            // leaves _caretPrimed false.
            if (InputCaretVisibleField?.GetValue(_input) is bool visibleAfter && visibleAfter)
            {
                _caretPrimed = true;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("补输入光标失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Selects the input in the EventSystem only when it is not already selected, then activates
    /// it; failures are logged and not thrown.
    /// </summary>
    private void ApplyFocus()
    {
        if (_input == null)
        {
            return;
        }

        try
        {
            EventSystem? es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != _input.gameObject)
            {
                es.SetSelectedGameObject(_input.gameObject);
            }

            _input.ActivateInputField();
            _input.Select();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("聚焦输入框失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Diagnostic text, for example "want=True isFocused=False interactable=True
    /// eventSystem=EventSystem selected=null".
    /// </summary>
    public string DescribeFocus()
    {
        EventSystem? es = EventSystem.current;
        string selected = es != null && es.currentSelectedGameObject != null
            ? es.currentSelectedGameObject.name
            : "null";
        return $"want={_wantInputFocus} isFocused={_input != null && _input.isFocused} "
            + $"interactable={_input != null && _input.interactable} "
            + "eventSystem=" + (es != null ? es.name : "NULL")
            + " selected=" + selected;
    }

    public event Action<string>? Submitted;

    public event Action<BlueprintCardInfo, BlueprintCardAction>? BlueprintCardActionRequested;

    public event Action<string>? KeySubmitted;

    public bool KeyEntryMode => _keyEntryMode;

    public bool IsOpen { get; private set; }

    public bool Alive => _root != null;

    /// <summary>
    /// Same test as Alive; both only mean the root GameObject reference is set.
    /// </summary>
    public bool Created => _root != null;

    /// <summary>
    /// Drops references without destroying any GameObject and clears transcript buffers, turn
    /// counters and the open state. Because _root becomes null, the next Create builds a new window
    /// instead of returning early.
    /// </summary>
    public void Reset()
    {
        _root = null;
        _canvas = null;
        _hostCanvas = null;
        _canvasScale = 1f;
        _panel = null;
        _content = null;
        _statusText = null;
        _titleText = null;
        _titleFromPrefab = false;
        _transcript = null;
        _scroll = null;
        _input = null;
        _fromPrefab = false;
        _lines.Clear();
        _items.Clear();
        _toolBlocks.Clear();
        _thinking = null;
        _thinkingText.Length = 0;
        _thinkingCombo = null;
        _suppressThinkingLevelEvent = false;
        _stream.Length = 0;
        _streamItem = -1;
        _scrollBottomFrames = 0;
        _userTemplate = null;
        _assistantTemplate = null;
        _replyTemplate = null;
        _chatIndex = null;
        _chatIndexContent = null;
        _chatIndexTemplate = null;
        _chatIndexScroll = null;
        _chatIndexTitle = null;
        _chatIndexEmpty = null;
        _turns.Clear();
        _nextTurnId = 0;
        _currentTurnId = 0;
        _focusedTurnId = 0;
        _bodyFont = null;
        _authoredPlaceholder = null;
        _dirty = false;
        IsOpen = false;
        _wantInputFocus = false;
    }

    /// <summary>
    /// Returns at once if a window already exists. The config values are read before any UI is
    /// built, because both build paths size their labels from _fontSize.
    /// </summary>
    public void Create(UIRoot uiRoot, Font? font, PluginConfig config)
    {
        if (_root != null)
        {
            return;
        }

        // Example: base 14 with FontScale 1.2 gives RoundToInt(16.8) = 17; FontScale 0.3 is
        // clamped to 0.5, giving 7.
        int baseFontSize = UiStyle.Current.HasText ? UiStyle.Current.BaseFontSize : 14;
        _fontSize = Mathf.RoundToInt(baseFontSize * Mathf.Max(0.5f, config.FontScale));
        _maxLines = Mathf.Max(50, config.MaxTranscriptLines);
        _autoFocusInput = config.AutoFocusInput;
        // An invalid configured level falls back to "high"; a valid one is stored in lower case.
        _thinkingLevel = PluginConfig.IsValidThinkingLevel(config.ThinkingLevel)
            ? config.ThinkingLevel.ToLowerInvariant()
            : "high";
        _bodyFont = font;

        UiFactory.EnsureEventSystem();
        var rootRt = CreateCanvas(uiRoot);
        _root = rootRt.gameObject;
        NativeTipLayer.Ensure(uiRoot);

        // The prefab is instantiated under the new root; it is destroyed only when it exists but
        // fails wiring, and a null instance goes straight to the code build.
        GameObject? prefabPanel = WindowPrefab.Instantiate(rootRt);
        if (prefabPanel != null && TryWireFromPrefab(prefabPanel, config, font))
        {
            Plugin.Log.LogInfo("[UI] 窗口来自 prefab（" + WindowPrefab.Status + "）");
        }
        else
        {
            if (prefabPanel != null)
            {
                UnityEngine.Object.Destroy(prefabPanel);
                Plugin.Log.LogWarning("[UI] prefab 结构不完整，回退到代码构建");
            }

            BuildUiInCode(rootRt, config, font);
        }

        // These steps need _panel and the other wired fields, so they run only after one of the
        // two build paths has finished.
        ApplyHostScaleAndLayer();
        EnsureChatIndex();
        ApplySoftTextMaterials();
        RebuildTranscript();
        SetStatus(Strings.Get("status.disconnected"), _textDim);
        // The window starts hidden until it is opened.
        _root.SetActive(false);
    }

    /// <summary>
    /// Any exception while reading the overlay canvas is swallowed and treated as having no host
    /// canvas.
    /// </summary>
    private RectTransform CreateCanvas(UIRoot uiRoot)
    {
        Canvas? hostCanvas = null;
        try
        {
            if (uiRoot != null)
            {
                hostCanvas = uiRoot.overlayCanvas;
            }
        }
        catch
        {
        }

        var rootRt = UiFactory.Node("DallaTorCanvas", hostCanvas != null ? hostCanvas.transform : null);
        var canvas = rootRt.gameObject.AddComponent<Canvas>();
        _canvas = canvas;
        if (hostCanvas != null)
        {
            // Stretches the root to fill the host canvas with zero offsets and unit scale.
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.pivot = new Vector2(0.5f, 0.5f);
            rootRt.anchoredPosition = Vector2.zero;
            rootRt.sizeDelta = Vector2.zero;
            rootRt.localScale = Vector3.one;
            // Sorting is overridden at 30000 so the window draws above the host's other UI.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            canvas.additionalShaderChannels = hostCanvas.additionalShaderChannels;
            _hostCanvas = hostCanvas;
            // Clamped to at least 0.01 because ApplyHostScaleAndLayer divides by it.
            _canvasScale = Mathf.Max(0.01f, hostCanvas.scaleFactor);
            rootRt.gameObject.layer = hostCanvas.gameObject.layer;
        }
        else
        {
            // Without a host, the canvas is top-level and kept across scene loads, with its own
            // scaler copied from uiRoot.
            Plugin.Log.LogWarning("[UI] 拿不到游戏的 Overlay Canvas，退回顶层 Overlay 画布。");
            UnityEngine.Object.DontDestroyOnLoad(rootRt.gameObject);
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            CopyScalerSettings(rootRt.gameObject.AddComponent<CanvasScaler>(), uiRoot);
            _canvasScale = 1f;
        }

        // A GraphicRaycaster is needed for the canvas to receive clicks and drags.
        rootRt.gameObject.AddComponent<GraphicRaycaster>();
        return rootRt;
    }

    /// <summary>
    /// Counter-scales the panel by the host's current scale factor (for example, 1.5 gives a local
    /// scale of 0.667) and moves every object under the root onto the host canvas's layer. Without
    /// a host, the scale is reset to 1.
    /// </summary>
    private void ApplyHostScaleAndLayer()
    {
        if (_root == null || _panel == null)
        {
            return;
        }

        if (_hostCanvas != null)
        {
            _canvasScale = Mathf.Max(0.01f, _hostCanvas.scaleFactor);
            _panel.localScale = new Vector3(1f / _canvasScale, 1f / _canvasScale, 1f);
            SetLayerRecursively(_root.transform, _hostCanvas.gameObject.layer);
            return;
        }

        _canvasScale = 1f;
        _panel.localScale = Vector3.one;
    }

    /// <summary>
    /// Depth-first, so the given transform and all of its descendants get the layer.
    /// </summary>
    private static void SetLayerRecursively(Transform t, int layer)
    {
        if (t == null)
        {
            return;
        }

        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++)
        {
            SetLayerRecursively(t.GetChild(i), layer);
        }
    }

    /// <summary>
    /// Frame and Glass cover the whole panel as overlay images with raycasting off, so clicks reach
    /// the panel. The header, transcript and input bar are then built in that order.
    /// </summary>
    private void BuildUiInCode(RectTransform rootRt, PluginConfig config, Font? font)
    {
        _fromPrefab = false;
        _panel = UiFactory.Node("Panel", rootRt);
        ApplyPanelPlacement(_panel, config, false);
        _panelImage = UiFactory.AddPanel(_panel, DefaultPanelBg);

        var frame = UiFactory.Node("Frame", _panel);
        UiFactory.Stretch(frame, 0f, 0f, 0f, 0f);
        _frameImage = frame.gameObject.AddComponent<Image>();
        _frameImage.raycastTarget = false;

        var glass = UiFactory.Node("Glass", _panel);
        UiFactory.Stretch(glass, 0f, 0f, 0f, 0f);
        _glassImage = glass.gameObject.AddComponent<Image>();
        _glassImage.raycastTarget = false;

        _panel.gameObject.AddComponent<ClickToFocus>().Target = this;
        BuildHeader(font);
        BuildTranscript(font);
        BuildInputBar(font);
    }

    /// <summary>
    /// Each lookup tries its candidate paths in order, so both the prefab's naming and the older
    /// naming are accepted. The panel background, frame, glass, input and transcript content are
    /// required; when one is absent it returns false and Create destroys the prefab. The remaining
    /// controls are optional and only logged when absent.
    /// </summary>
    private bool TryWireFromPrefab(GameObject panelGo, PluginConfig config, Font? font)
    {
        var panel = panelGo.GetComponent<RectTransform>();
        if (panel == null)
        {
            return false;
        }

        // Falls back to the Image on the prefab root when no "panel-bg" child is found.
        Image? panelBg = FindImage(panel, "panel-bg");
        if (panelBg == null)
        {
            panelBg = panelGo.GetComponent<Image>();
        }

        Image? frame = FindImage(panel, "panel-bg/border", "border", "Frame");
        Image? glass = FindImage(panel, "panel-bg/glass", "glass", "Glass");
        Image? header = FindImage(panel, "Header");
        Text? status = FindText(panel, "Header/Status", "Header/title-status", "panel-bg/status-text", "status-text", "Status");
        // FindComponent also falls back to any ScrollRect under the panel, including inactive
        // ones.
        ScrollRect? scroll = FindComponent<ScrollRect>(panel, "output/scroll-view", "Scroll", "scroll-view", "transcript");
        var content = FindNode(panel,
            "output/scroll-view/viewport/content", "Scroll/Viewport/Content", "Viewport/Content", "Content",
            "transcript/Viewport/Content", "transcript/content", "content") as RectTransform;
        // The transcript Text sits on the content node itself and may be null.
        Text? transcript = content != null ? content.GetComponent<Text>() : null;
        Transform? inputNode = FindNode(panel,
            "input/editor/scroll-view/viewport/content/InputField/input",
            "editor/scroll-view/viewport/content/InputField/input",
            "InputBar/Input", "input", "InputBar", "input-bar", "Input");
        InputField? input = inputNode != null ? inputNode.GetComponent<InputField>() : null;

        // Fallback: the first active InputField that is not under a "tool-bar" node, so a toolbar
        // field is not taken as the main input.
        if (input == null)
        {
            foreach (var candidate in panel.GetComponentsInChildren<InputField>(true))
            {
                if (candidate.gameObject.activeInHierarchy && !IsInsideToolbar(candidate.transform, panel))
                {
                    input = candidate;
                    break;
                }
            }
        }

        Image? inputImage = input != null ? input.GetComponent<Image>() : null;

        // The input's own scroll view is recorded only when both its viewport and its content
        // children exist.
        var inputScroll = FindNode(panel, "input/editor/scroll-view", "editor/scroll-view") as RectTransform;
        if (inputScroll != null)
        {
            var inputViewport = inputScroll.Find("viewport") as RectTransform;
            var inputContent = inputViewport != null ? inputViewport.Find("content") as RectTransform : null;
            if (inputViewport != null && inputContent != null)
            {
                _inputScrollRect = inputScroll.GetComponent<ScrollRect>();
                _inputViewport = inputViewport;
                _inputContent = inputContent;
            }
        }

        if (panelBg == null || frame == null || glass == null || input == null)
        {
            Plugin.Log.LogWarning(
                $"[UI] prefab 缺少必需节点：panel={panelBg != null} frame={frame != null} "
                + $"glass={glass != null} input={input != null}");
            return false;
        }

        if (content == null)
        {
            Plugin.Log.LogWarning("[UI] prefab 缺少正文容器 output/scroll-view/viewport/content");
            return false;
        }

        // When no ScrollRect was found by path, the one nearest above the content is used.
        if (scroll == null)
        {
            scroll = content.GetComponentInParent<ScrollRect>();
        }

        _fromPrefab = true;
        _panel = panel;
        _panelImage = panelBg;
        _frameImage = frame;
        _glassImage = glass;
        _headerImage = header;
        _statusText = status;
        _scroll = scroll;
        _content = content;
        _transcript = transcript;
        _input = input;
        _inputImage = inputImage;
        // Message templates are captured from the content before placement and wiring continue.
        CaptureTemplates(content);
        ApplyPanelPlacement(_panel, config, true);

        Button? closeButton = FindComponent<Button>(panel,
            "panel-bg/btn-box/close-wnd-btn", "btn-box/close-wnd-btn", "close-wnd-btn");
        if (closeButton != null)
        {
            closeButton.onClick.AddListener(OnCloseButtonClicked);
            // The lookup is by type name, so it depends on a component registered as "UIButton".
            if (closeButton.GetComponent("UIButton") == null)
            {
                Plugin.Log.LogWarning("关闭按钮缺少原生 UIButton，悬停/音效不可用");
            }
        }
        else
        {
            Plugin.Log.LogWarning("prefab 里没有关闭按钮（panel-bg/btn-box/close-wnd-btn），只能按 R 关窗。");
        }

        WireSettingsButton(panel);

        Transform? sendNode = FindNode(panel,
            "input/editor/tool-bar/send-button", "tool-bar/send-button", "send-button", "SendButton");
        Button? sendButton = sendNode != null ? sendNode.GetComponent<Button>() : null;
        if (sendButton != null)
        {
            sendButton.onClick.AddListener(SubmitPendingInput);
        }
        else
        {
            Plugin.Log.LogInfo("prefab 里没有发送按钮，改用 Enter 发送（Ctrl+Enter 换行）。");
        }

        WireInputToolbar(panel);
        WireThinkingLevelCombo(panel);
        WireModelCombo(panel);

        var drag = panelGo.GetComponent<UIWindowDrag>();
        // A drag component with no screen rect gets the parent canvas's rect, or the panel itself
        // when there is no parent canvas.
        if (drag != null && drag.screenRect == null)
        {
            var parentCanvas = panelGo.GetComponentInParent<Canvas>();
            drag.screenRect = parentCanvas != null ? parentCanvas.transform as RectTransform : panel;
            Plugin.Log.LogInfo("[UI] 已补上 UIWindowDrag.screenRect（窗口可拖拽，且不再抛 NRE）。");
        }

        SeedInputCharColors(input, "建窗");
        RebindInputTextMaterial(input.textComponent, "建窗");
        // The transcript shares the input's icon mapping and enables rich text, so icon tags
        // render the same way in both.
        if (_transcript != null && _input.textComponent != null)
        {
            _transcript.iconMapping = _input.textComponent.iconMapping;
            _transcript.supportRichText = true;
        }

        _input.onEndEdit.AddListener(OnInputEndEdit);
        _input.OnNewLine += OnInputNewLine;
        _panel.gameObject.AddComponent<ClickToFocus>().Target = this;

        Text? title = FindText(panel, "Header/Title", "Header/title-text", "panel-bg/title-text", "title-text");
        // An authored title is kept as is; an empty title is filled from the localized "title"
        // string.
        bool titleAuthored = title != null && !string.IsNullOrEmpty(title.text);
        if (title != null && !titleAuthored)
        {
            title.text = Strings.Get("title");
        }

        _titleText = title;
        _titleFromPrefab = titleAuthored;

        Transform? placeholderNode = input.transform.Find("Placeholder");
        if (placeholderNode != null)
        {
            var placeholderLabel = placeholderNode.GetComponent<Text>();
            if (placeholderLabel != null)
            {
                _authoredPlaceholder = placeholderLabel.text;
            }
        }

        float fontScale = Mathf.Max(0.5f, config.FontScale);
        _bodyFont = font;
        // Covers every Text, inactive ones included, except an authored title. Example with
        // FontScale 1.5: size 14 becomes 21; with 0.5, size 10 becomes 5 and is clamped to 8.
        foreach (var label in panelGo.GetComponentsInChildren<Text>(true))
        {
            if (_titleFromPrefab && ReferenceEquals(label, _titleText))
            {
                continue;
            }

            if (font != null)
            {
                label.font = font;
            }

            if (!Mathf.Approximately(fontScale, 1f))
            {
                label.fontSize = Mathf.Max(8, Mathf.RoundToInt(label.fontSize * fontScale));
            }
        }

        // ApplyBodyFont runs after the general pass, so its settings take precedence for the input
        // text and placeholder.
        Text? inputText = _input != null ? _input.textComponent : null;
        if (inputText != null)
        {
            ApplyBodyFont(inputText);
        }

        if (_input != null && _input.placeholder is Text placeholderText)
        {
            ApplyBodyFont(placeholderText);
        }

        Plugin.Log.LogInfo("[UI] 正文字体 = " + (font != null ? font.name : "null")
            + "（来源 " + FontProvider.Source
            + (string.IsNullOrEmpty(FontProvider.Detail) ? "" : "；" + FontProvider.Detail)
            + "），输入框与正文共用。");
        return true;
    }

    /// <summary>
    /// Walks up from the node, stopping before the panel, and reports whether any ancestor is named
    /// "tool-bar".
    /// </summary>
    private static bool IsInsideToolbar(Transform node, RectTransform panel)
    {
        for (Transform current = node; current != null && current != panel; current = current.parent)
        {
            if (current.name == "tool-bar")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Paths are relative Transform.Find paths; the first one that matches wins, empty entries are
    /// skipped, and null means none matched.
    /// </summary>
    private static Transform? FindNode(RectTransform root, params string[] paths)
    {
        foreach (string path in paths)
        {
            if (string.IsNullOrEmpty(path))
            {
                continue;
            }

            Transform found = root.Find(path);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static Image? FindImage(RectTransform root, params string[] paths)
    {
        Transform? node = FindNode(root, paths);
        return node != null ? node.GetComponent<Image>() : null;
    }

    private static Text? FindText(RectTransform root, params string[] paths)
    {
        Transform? node = FindNode(root, paths);
        return node != null ? node.GetComponent<Text>() : null;
    }

    /// <summary>
    /// The child-wide search runs only when no path matches; a matched node without a T returns
    /// null.
    /// </summary>
    private static T FindComponent<T>(RectTransform root, params string[] paths) where T : Component
    {
        Transform? node = FindNode(root, paths);
        if (node != null)
        {
            return node.GetComponent<T>();
        }

        return root.GetComponentInChildren<T>(true);
    }

    /// <summary>
    /// A null PositionMode means "center". "bottomRight" is matched after trimming and ignoring
    /// case, and places the panel 24 units in from the bottom-right corner; any other value centers
    /// it. An authored size is used only when both of its sides exceed 1.
    /// </summary>
    private static void ApplyPanelPlacement(RectTransform panel, PluginConfig config, bool keepAuthoredSize = false)
    {
        var size = new Vector2(config.PanelWidth, config.PanelHeight);
        string mode = (config.PositionMode ?? "center").Trim();
        if (keepAuthoredSize
            && Mathf.Approximately(config.PanelWidth, DefaultPanelWidth)
            && Mathf.Approximately(config.PanelHeight, DefaultPanelHeight))
        {
            Vector2 authored = panel.sizeDelta;
            if (authored.x > 1f && authored.y > 1f)
            {
                size = authored;
                Plugin.Log.LogInfo(string.Format("[UI] 使用 prefab 里的窗口尺寸 {0:0}x{1:0}（配置未自定义）。", authored.x, authored.y));
            }
        }

        if (string.Equals(mode, "bottomRight", StringComparison.OrdinalIgnoreCase))
        {
            UiFactory.AnchoredTo(panel, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), size);
            return;
        }

        UiFactory.AnchoredTo(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);
    }

    /// <summary>
    /// Builds a 34-unit top bar: the title label is two points larger than the body font and the
    /// status label one point smaller. The status text stays empty until SetStatus runs.
    /// </summary>
    private void BuildHeader(Font? font)
    {
        var header = UiFactory.Node("Header", _panel);
        UiFactory.TopBar(header, 34f);
        _headerImage = UiFactory.AddPanel(header, DefaultHeaderBg);

        var title = UiFactory.Node("Title", header);
        UiFactory.Stretch(title, BubblePaddingX, 0f, MaxBubbleWidth, 0f);
        UiFactory.AddLabel(title, font!, _fontSize + 2, _accent, TextAnchor.MiddleLeft, true).text = Strings.Get("title");

        var status = UiFactory.Node("Status", header);
        UiFactory.Stretch(status, 200f, 0f, BubblePaddingX, 0f);
        _statusText = UiFactory.AddLabel(status, font!, _fontSize - 1, _textDim, TextAnchor.MiddleRight, true);
        _statusText.text = string.Empty;
    }

    /// <summary>
    /// The code-built route passes false as CreateTranscript's flag.
    /// </summary>
    private void BuildTranscript(Font? font)
    {
        CreateTranscript(_panel!, font, false);
    }
}
