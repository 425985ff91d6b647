/*
 * Builds the chat window's behaviour on top of a prefab whose layout is fixed. TryWireFromPrefab
 * finds each needed node by trying a list of candidate paths, checks that the required ones exist,
 * and only then stores them in fields. It then hooks up the buttons, input events, fonts and text
 * materials. SetOpen and ApplyOpenState show or hide the root and take over or give back the
 * game's text-input state. While the window is closed they keep the unsent input as a draft. The
 * Append methods feed AddMessage and AddTurn while tracking the current turn id and whether a
 * reply is still awaited. ApplyStyle and SetOpen do nothing while _root is null.
 */
using System;
using System.Text;
using DallaTor.Common.Protocol;
using DallaTor.Config;
using DallaTor.Game;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace DallaTor.UI
{
    /// <summary>
    /// AI 聊天窗口。布局与外观由 mod 包内的 prefab 定义，代码只负责
    /// 实例化、按钮行为、打字机与数据交互。
    /// </summary>
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Returns false, leaving every field untouched, when the panel RectTransform, background
        /// image, frame, glass, input field or content container is missing. Status text, scroll
        /// view, transcript Text, title and the buttons are optional. Only after all checks pass
        /// are fields assigned and listeners added, so a false result leaves nothing half-wired.
        /// </summary>
        private bool TryWireFromPrefab(GameObject panelGo, PluginConfig config, Font font)
        {
            RectTransform panel = panelGo.GetComponent<RectTransform>();
            if (panel == null)
            {
                return false;
            }

            // The background may be a child named "panel-bg" or, failing that, the panel object
            // itself.
            Image panelImage = FindImage(panel, "panel-bg");
            if (panelImage == null)
            {
                panelImage = panelGo.GetComponent<Image>();
            }
            // Each finder tries its paths in order and the first path that resolves wins, so older
            // and newer prefab layouts can both be served.
            Image frame = FindImage(panel, "panel-bg/border", "border", "Frame");
            Image glass = FindImage(panel, "panel-bg/glass", "glass", "Glass");
            Text status = FindText(panel, "Header/Status", "Header/title-status", "panel-bg/status-text", "status-text", "Status");
            // If none of these paths resolves, FindComponent falls back to the first ScrollRect
            // anywhere under the panel, inactive children included.
            ScrollRect scroll = FindComponent<ScrollRect>(panel, "content-column/output/scroll-view", "output/scroll-view", "Scroll", "scroll-view", "transcript");
            Transform contentNode = FindNode(panel, "content-column/output/scroll-view/viewport/content", "output/scroll-view/viewport/content", "Scroll/Viewport/Content", "Viewport/Content", "Content", "transcript/Viewport/Content", "transcript/content", "content");
            RectTransform content = contentNode as RectTransform;
            // The transcript Text is optional; it stays null when the content node carries no Text
            // component.
            Text transcript = content != null ? content.GetComponent<Text>() : null;
            Transform inputNode = FindNode(panel, "content-column/input/editor/scroll-view/viewport/content/InputField/input", "input/editor/scroll-view/viewport/content/InputField/input", "editor/scroll-view/viewport/content/InputField/input", "InputBar/Input", "input", "InputBar", "input-bar", "Input");
            InputField input = inputNode != null ? inputNode.GetComponent<InputField>() : null;
            // The fallback scan takes the first InputField that is active in the hierarchy and not
            // under a "tool-bar" node, because toolbar fields are not the chat editor.
            if (input == null)
            {
                InputField[] scanAll = panel.GetComponentsInChildren<InputField>(true);
                for (int scan = 0; scan < scanAll.Length; scan++)
                {
                    InputField candidate = scanAll[scan];
                    if (!candidate.gameObject.activeInHierarchy || IsInsideToolbar(candidate.transform, panel))
                    {
                        continue;
                    }
                    input = candidate;
                    break;
                }
            }

            // All four names are logged together, so one warning shows every missing piece at
            // once.
            if (panelImage == null || frame == null || glass == null || input == null)
            {
                Plugin.Log.LogWarning("[UI] prefab 缺少必需节点："
                    + $"panel={panelImage != null} frame={frame != null} "
                    + $"glass={glass != null} input={input != null}");
                return false;
            }

            // 正文必须在同一套 RectTransform 上：代码布局 + Youthcat 的 VerticalLayoutGroup。
            if (content == null)
            {
                Plugin.Log.LogWarning("[UI] prefab 缺少正文容器 output/scroll-view/viewport/content");
                return false;
            }
            // The scroll view may still be null after this lookup; later code must tolerate a
            // window without a ScrollRect.
            if (scroll == null)
            {
                scroll = content.GetComponentInParent<ScrollRect>();
            }

            _panel = panel;
            _statusText = status;
            _scroll = scroll;
            _content = content;
            _transcript = transcript;

            _input = input;
            if (_input != null)
            {
                // 退出/转移焦点用 Escape 自己的语义，不能借用 InputField「取消编辑」
                _input.escapeCancel = false;
            }
            BindInputArea(input);

            CaptureTemplates(content);
            // Passing keepAuthoredSize true keeps the prefab's own size unless the config width or
            // height has been changed from the defaults.
            ApplyPanelPlacement(_panel, config, keepAuthoredSize: true);

            Button closeButton = FindComponent<Button>(panel, "panel-bg/btn-box/close-wnd-btn", "btn-box/close-wnd-btn", "close-wnd-btn");
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonClicked);
                // The check looks up the component by its type name and only logs; the close
                // listener is already attached either way.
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

            Transform sendNode = FindNode(panel, "input/editor/tool-bar/send-button", "tool-bar/send-button", "send-button", "SendButton");
            _sendButton = sendNode != null ? sendNode.GetComponent<Button>() : null;
            if (_sendButton != null)
            {
                // Without a send button the log message below says Enter is the way to send.
                _sendButton.onClick.AddListener(SubmitPendingInput);
            }
            else
            {
                Plugin.Log.LogInfo("prefab 里没有发送按钮，改用 Enter 发送（Ctrl+Enter 换行）。");
            }
            Transform breakNode = FindNode(panel, "input/editor/tool-bar/break-button", "tool-bar/break-button", "break-button", "BreakButton");
            _breakButton = breakNode != null ? breakNode.GetComponent<Button>() : null;
            if (_breakButton != null)
            {
                _breakButton.onClick.AddListener(OnBreakClicked);
                // The break button starts hidden, so it does not appear before a reply is in
                // progress.
                _breakButton.gameObject.SetActive(false);
            }
            else
            {
                Plugin.Log.LogInfo("prefab 里没有中断按钮，AI 回答期间无法一键停止。");
            }

            if (input != null)
            {
                // Every text change re-evaluates the send and break buttons; the direct call below
                // sets their initial state for an empty field.
                input.onValueChanged.AddListener(_ => RefreshSendButtons());
            }
            RefreshSendButtons();
            WireInputToolbar(panel);
            WireToolMenu(panel);
            WireBottomLayout(panel);
            WireAskPanel(panel);
            WireThinkingLevelCombo(panel);
            WirePermissionLevelCombo(panel);

            // UIWindowDrag 缺 screenRect 时补上父 Canvas（否则拖拽会抛 NRE）。
            UIWindowDrag drag = panelGo.GetComponent<UIWindowDrag>();
            // The drag component gets the parent Canvas rect, or the panel itself when no Canvas
            // is found, so dragging has bounds to clamp against.
            if (drag != null && drag.screenRect == null)
            {
                Canvas parentCanvas = panelGo.GetComponentInParent<Canvas>();
                drag.screenRect = parentCanvas != null ? parentCanvas.transform as RectTransform : panel;
                Plugin.Log.LogInfo("[UI] 已补上 UIWindowDrag.screenRect（窗口可拖拽，且不再抛 NRE）。");
            }

            // 预分配输入框的逐字符颜色表，新键入的字符才读得到色槽。
            SeedInputCharColors(input, "建窗", 0);

            RebindInputTextMaterial(input.textComponent, "建窗");
            // _input is known to be non-null here because of the required-node check above.
            if (_transcript != null && _input.textComponent != null)
            {
                // 复用输入框已绑好的 emoji/sprite 映射，代码建窗兜底正文也能显示图标
                _transcript.iconMapping = _input.textComponent.iconMapping;
                _transcript.supportRichText = true;
            }

            // Editing listeners are attached after the colour table and material are in place, so
            // the first keystroke already sees them.
            _input.onEndEdit.AddListener(OnInputEndEdit);
            _input.onValueChanged.AddListener(OnInputValueChanged);
            _input.OnNewLine += OnInputNewLine;
            InstallInputKeyBindings();

            // 点标题/消息区把焦点还给输入框（InputField 对失焦自动恢复的支持不稳）
            panelGo.AddComponent<ClickToFocus>().Target = this;

            // 标题文字：prefab 自带就尊重；否则代码补本地化标题。
            Text titleText = FindText(panel, "Header/Title", "Header/title-text", "panel-bg/title-text", "title-text");
            // A title that already has text in the prefab counts as authored. It is kept as it is
            // and skipped by the font loop below and by ApplyStyle later; an empty title gets the
            // localized string.
            bool fromPrefab = titleText != null && !string.IsNullOrEmpty(titleText.text);
            if (titleText != null && !fromPrefab)
            {
                titleText.text = Strings.Get("title");
            }
            _titleText = titleText;
            _titleFromPrefab = fromPrefab;

            // The scale is clamped to at least 0.5, and scaled sizes never drop below 8. Example:
            // size 14 at scale 0.5 gives 7, which is raised to 8; size 16 at scale 1.25 gives 20.
            float fontScale = Mathf.Max(0.5f, config.FontScale);
            _bodyFont = font;
            Text[] texts = panelGo.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (fromPrefab && ReferenceEquals(texts[i], _titleText))
                {
                    continue;
                }
                if (font != null)
                {
                    texts[i].font = font;
                }
                // When the scale is about 1, font sizes are left exactly as authored, with no
                // rounding.
                if (!Mathf.Approximately(fontScale, 1f))
                {
                    texts[i].fontSize = Mathf.Max(8, Mathf.RoundToInt(texts[i].fontSize * fontScale));
                }
            }

            // The input text and its placeholder also go through ApplyBodyFont, on top of the
            // plain font swap in the loop above.
            Text inputText = _input != null ? _input.textComponent : null;
            if (inputText != null)
            {
                ApplyBodyFont(inputText);
            }
            if (_input != null && _input.placeholder is Text holder)
            {
                ApplyBodyFont(holder);
            }

            Plugin.Log.LogInfo("[UI] 正文字体 = " + (font != null ? font.name : "null")
                + "（来源 " + FontProvider.Source
                + (string.IsNullOrEmpty(FontProvider.Detail) ? "" : "；" + FontProvider.Detail)
                + "），输入框与正文共用。");
            return true;
        }

        /// <summary>节点是否属于工具栏（工具栏内的 InputField 不是对话框）。</summary>
        private static bool IsInsideToolbar(Transform node, RectTransform panel)
        {
            // Walks up from the node itself toward the panel, excluding the panel. A node outside
            // the panel is checked all the way to the scene root.
            for (Transform cur = node; cur != null && cur != panel; cur = cur.parent)
            {
                if (cur.name == "tool-bar")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses Transform.Find with relative slash paths and skips null or empty entries. A path
        /// starting with "input/" or "output/" that misses is retried under "content-column/". For
        /// example, "output/scroll-view" becomes "content-column/output/scroll-view". Returns null
        /// when no path resolves.
        /// </summary>
        private static Transform FindNode(RectTransform root, params string[] paths)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }
                Transform node = root.Find(path);
                if (node == null && (path.StartsWith("input/", StringComparison.Ordinal) || path.StartsWith("output/", StringComparison.Ordinal)))
                {
                    node = root.Find("content-column/" + path);
                }
                if (node != null)
                {
                    return node;
                }
            }
            return null;
        }

        private static Image FindImage(RectTransform root, params string[] paths)
        {
            Transform node = FindNode(root, paths);
            return node != null ? node.GetComponent<Image>() : null;
        }

        private static Text FindText(RectTransform root, params string[] paths)
        {
            Transform node = FindNode(root, paths);
            return node != null ? node.GetComponent<Text>() : null;
        }

        /// <summary>
        /// The child-wide fallback applies only when no path resolves. If a path hits a node that
        /// lacks T, the result is null and no fallback happens.
        /// </summary>
        private static T FindComponent<T>(RectTransform root, params string[] paths) where T : Component
        {
            Transform node = FindNode(root, paths);
            return node != null ? node.GetComponent<T>() : root.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// The size comes from the config. With keepAuthoredSize, and when both configured values
        /// equal the defaults, the prefab's sizeDelta is used instead, provided both of its axes
        /// exceed 1. A null position mode counts as "center".
        /// </summary>
        private static void ApplyPanelPlacement(RectTransform panel, PluginConfig config, bool keepAuthoredSize = false)
        {
            Vector2 size = new Vector2(config.PanelWidth, config.PanelHeight);
            string positionMode = (config.PositionMode ?? "center").Trim();
            if (keepAuthoredSize
                && Mathf.Approximately(config.PanelWidth, DefaultPanelWidth)
                && Mathf.Approximately(config.PanelHeight, DefaultPanelHeight))
            {
                Vector2 authored = panel.sizeDelta;
                if (authored.x > 1f && authored.y > 1f)
                {
                    size = authored;
                    Plugin.Log.LogInfo($"[UI] 使用 prefab 里的窗口尺寸 {authored.x:0}x{authored.y:0}（配置未自定义）。");
                }
            }

            // "bottomRight" is matched without regard to case and places the panel at the (1,0)
            // corner with a (-24, 24) offset. Any other mode centres it.
            if (string.Equals(positionMode, "bottomRight", StringComparison.OrdinalIgnoreCase))
            {
                UiFactory.AnchoredTo(panel, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), size);
            }
            else
            {
                UiFactory.AnchoredTo(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);
            }
        }

        /// <summary>Apply the active UI style.</summary>
        public void ApplyStyle(UiStyle style)
        {
            if (style == null || _root == null)
            {
                return;
            }
            if (style.HasText)
            {
                _textMain = style.TextMain;
                _textDim = style.TextDim;
                _accent = style.Accent;
            }
            if (style.Font != null)
            {
                // OnOpen 会按 _bodyFont 重刷正文/输入框字体；换肤时必须一并更新。
                _bodyFont = style.Font;
            }
            // 中文必须走 Hei SDF（TextMaterial）；不能只改 font.material（CJK 字库的 material 常是 ASCII 图集）。
            ApplySoftTextMaterials();
            if (style.Font != null)
            {
                Text[] texts = _root.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    // prefab 标题保持原样
                    if (_titleFromPrefab && ReferenceEquals(texts[i], _titleText))
                    {
                        continue;
                    }
                    // Every Text under the root, including inactive ones, gets the body font
                    // except a prefab-authored title.
                    ApplyBodyFont(texts[i]);
                }
            }
            TextIconMapping iconMapping = TryGetPreferredIconMapping();

            // 代码建的消息节点：颜色按块类型重着色
            for (int i = 0; i < _items.Count; i++)
            {
                Item item = _items[i];
                if (item.Label == null)
                {
                    continue;
                }
                // System lines get the dim colour and code-built assistant lines the main colour.
                // User lines and prefab-built assistant lines keep their colour. Every label with
                // a Label gets the current icon mapping.
                if (item.Kind == LineKind.System)
                {
                    item.Label.color = _textDim;
                }
                else if (item.Kind == LineKind.Assistant && !item.FromPrefab)
                {
                    item.Label.color = _textMain;
                }
                AssignIconMapping(item.Label, iconMapping, true);
            }
            if (_statusText != null)
            {
                _statusText.color = _textDim;
            }
            if (_chatIndexEmpty != null)
            {
                _chatIndexEmpty.color = _textDim;
            }
            RefreshIndexSelection();
        }

        /// <summary>
        /// Opening is refused outside a game. On close, a showing Ask panel is cancelled and the
        /// input text is saved as a draft before the root is deactivated. The close also hides the
        /// tool menu and clears the focus request and the material-rebound flag.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (_root == null)
            {
                return;
            }

            if (open && !GameRefs.IsInGame)
            {
                Plugin.Log.LogInfo("[UI] 不在游戏内，拒绝打开聊天窗");
                return;
            }
            // 关窗时 Ask 还在展示 = 放弃本次提问
            if (!open && _askPanel != null && _askPanel.IsShowing)
            {
                _askPanel.Cancel();
            }
            // 关窗瞬间把输入框内容存为草稿，重开时恢复
            if (!open && _input != null)
            {
                _draftInput = _input.text;
                _draftRestoreArmed = false;
            }
            IsOpen = open;
            _root.SetActive(open);
            if (!open)
            {
                _wantInputFocus = false;
                _textMaterialRebound = false;
                HideToolMenu();
            }

            // ApplyOpenState sets IsOpen again and does the keyboard capture or release. The
            // refresh calls below run only when opening.
            ApplyOpenState(open);
            if (open)
            {
                EnsureIconMappings();
                RefreshLinkCardInfos();
                BindTitleIconButton();
                RefreshConversationTimes();
            }
        }

        /// <summary>
        /// 给 InputField 的逐字符颜色表装上游戏调色板，并把所有色槽重置为默认色（-1）。
        /// 预分配至少 max(文字长度, minChars) + 128 槽（不少于 256），
        /// minChars 用于即将批量插入的字符数。
        /// </summary>
        internal static void SeedInputCharColors(InputField f, string why, int minChars = 0)
        {
            if (f == null)
            {
                return;
            }
            try
            {
                Color[] mapping = Configs.builtin.colorPaletteText;
                if (mapping != null && mapping.Length > 0)
                {
                    f.m_CharColorsMapping = mapping;
                }
                int len = f.text != null ? f.text.Length : 0;
                int needed = Mathf.Max(256, Mathf.Max(len, minChars) + 128);
                short[] cc = f.m_CharColors;
                if (cc == null || cc.Length < needed)
                {
                    cc = new short[needed];
                }
                for (int i = 0; i < cc.Length; i++)
                {
                    cc[i] = -1;
                }
                f.m_CharColors = cc;
                Plugin.Log.LogInfo($"[UI] 输入框逐字符颜色已重置为默认色（{cc.Length} 槽，{why}）。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("输入框颜色表重置失败：" + e.Message);
            }
        }

        /// <summary>
        /// 重新绑一次 Text 渲染材质：先 SetMaterialDirty 让 Unity 由 font 重新派发材质，
        /// 再把 materialForRendering 写入 CanvasRenderer。
        /// </summary>
        internal static void RebindInputTextMaterial(Text t, string why)
        {
            if (t == null)
            {
                return;
            }
            try
            {
                t.SetMaterialDirty();
                CanvasRenderer cr = t.canvasRenderer;
                if (cr != null)
                {
                    // Hei SDF 材质重绑。
                    Material m = t.materialForRendering;
                    if (m != null)
                    {
                        cr.materialCount = 1;
                        cr.SetMaterial(m, 0);
                        cr.SetTexture(t.mainTexture);
                    }
                }
                Canvas.ForceUpdateCanvases();
                Plugin.Log.LogInfo("[UI] 输入框 Text 材质已重新绑定（" + why + "；mat="
                    + (t.materialForRendering != null ? t.materialForRendering.name : "null") + "）");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("输入框 Text 材质重绑失败：" + e.Message);
            }
        }

        /// <summary>
        /// 键入前确保 m_CharColors 至少有 文字长度 + 128 槽（不少于 256）；已有的色槽原样保留。
        /// </summary>
        private void EnsureInputCharColorHeadroom()
        {
            InputField f = _input;
            if (f == null)
            {
                return;
            }
            const int headroom = 128;
            int needed = (f.text != null ? f.text.Length : 0) + headroom;
            short[] cc = f.m_CharColors;
            if (cc != null && cc.Length >= needed)
            {
                return; // 已有足够槽位
            }
            try
            {
                int upper = Mathf.Max(256, needed);
                short[] fresh = new short[upper];
                for (int i = 0; i < upper; i++)
                {
                    fresh[i] = -1;
                }
                if (cc != null)
                {
                    Array.Copy(cc, fresh, Mathf.Min(cc.Length, upper));
                }
                f.m_CharColors = fresh;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("输入框颜色表扩容失败：" + e.Message);
            }
        }

        /// <summary>开窗：接住原生键盘（否则数字键/WASD 的游戏绑定会照常生效）。</summary>
        private void ApplyOpenState(bool open)
        {
            IsOpen = open;
            if (!open)
            {
                _wantInputFocus = false;
            }

            if (open)
            {
                _savedInputing = GameRefs.SetTextInputActive(true);
                UiFactory.EnsureEventSystem();
                // 重开恢复草稿：文字灌进去后光标放在末尾。
                SeedInputCharColors(_input, "开窗", _draftInput != null ? _draftInput.Length : 0);
                if (_input != null && _draftInput != null)
                {
                    _input.text = _draftInput;
                    _input.caretPosition = _input.text.Length;
                    _input.ForceLabelUpdate();
                    // Restore is armed only for a non-empty draft.
                    _draftRestoreArmed = !string.IsNullOrEmpty(_draftInput);
                }
                if (_input != null)
                {
                    RebindInputTextMaterial(_input.textComponent, "开窗");
                }
                // Auto-focus is skipped while an Ask prompt is showing, so the prompt keeps the
                // keyboard.
                if (_autoFocusInput && !AskShowing)
                {
                    FocusInput();
                }
                EnsureThinkingComboText();
                EnsurePermissionComboText();
                RebuildBottomLayout();
                ScrollToBottomAfterContentChange();
                return;
            }

            // On close, game pickers are shut and the field is deactivated before the saved
            // text-input state is restored.
            ClosePickers();
            if (_input != null)
            {
                _input.DeactivateInputField(true);
            }
            GameRefs.SetTextInputActive(_savedInputing);
        }

        /// <summary>关窗时顺手收掉游戏的图标/颜色选择器。</summary>
        private static void ClosePickers()
        {
            try
            {
                if (UISignalTagPicker.isOpened)
                {
                    UISignalTagPicker.Close();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("关闭图标选择器失败：" + e.Message);
            }
            try
            {
                if (UISimpleColorPicker.isOpened)
                {
                    UISimpleColorPicker.Close();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("关闭取色器失败：" + e.Message);
            }
        }

        /// <summary>
        /// Copies scaling mode, reference resolution, match settings and pixels per unit from the
        /// game's overlay canvas, or from the top overlay canvas when the first has no scaler. When
        /// neither has one, the target keeps Unity defaults and the source name stays unchanged.
        /// </summary>
        private static void CopyScalerSettings(CanvasScaler target, UIRoot uiRoot)
        {
            try
            {
                CanvasScaler source = null;
                if (uiRoot.overlayCanvas != null)
                {
                    source = uiRoot.overlayCanvas.GetComponent<CanvasScaler>();
                }
                if (source == null && uiRoot.overlayCanvasTop != null)
                {
                    source = uiRoot.overlayCanvasTop.GetComponent<CanvasScaler>();
                }
                if (source == null)
                {
                    Plugin.Log.LogWarning("未找到游戏的 CanvasScaler，界面缩放将使用 Unity 默认值。");
                    return;
                }
                target.uiScaleMode = source.uiScaleMode;
                target.referenceResolution = source.referenceResolution;
                target.screenMatchMode = source.screenMatchMode;
                target.matchWidthOrHeight = source.matchWidthOrHeight;
                target.referencePixelsPerUnit = source.referencePixelsPerUnit;
                _scalerSource = source.gameObject.name;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("复制 CanvasScaler 失败：" + e.Message);
            }
        }

        /// <summary>
        /// Holds the name of the GameObject whose scaler was copied; it stays null until a copy
        /// succeeds.
        /// </summary>
        public static string ScalerSource { get { return _scalerSource; } }

        /// <summary>诊断用：说明根节点为什么可见/不可见（开窗后若仍不显示，看日志这一行）。</summary>
        public string DescribeVisibility()
        {
            if (_root == null)
            {
                return "root=null";
            }
            StringBuilder sb = new StringBuilder(200);
            sb.Append("activeSelf=").Append(_root.activeSelf);
            sb.Append(" activeInHierarchy=").Append(_root.activeInHierarchy);
            Transform p = _root.transform.parent;
            for (int depth = 0; p != null && depth < 6; p = p.parent, depth++)
            {
                sb.Append(" < ").Append(p.name).Append("[active=").Append(p.gameObject.activeInHierarchy);
                Canvas pc = p.GetComponent<Canvas>();
                if (pc != null)
                {
                    sb.Append(" canvas.enabled=").Append(pc.enabled).Append(" order=").Append(pc.sortingOrder)
                        .Append(" scale=").Append(pc.scaleFactor.ToString("0.##"));
                }
                CanvasGroup cg = p.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    sb.Append(" group.alpha=").Append(cg.alpha.ToString("0.##"))
                        .Append(" interactable=").Append(cg.interactable);
                }
                sb.Append(']');
            }
            Canvas self = _root.GetComponent<Canvas>();
            if (self != null)
            {
                sb.Append(" canvasPixelRect=").Append(self.pixelRect.width.ToString("0"))
                    .Append('x').Append(self.pixelRect.height.ToString("0"));
                sb.Append(" canvasScaleFactor=").Append(self.scaleFactor.ToString("0.##"));
                sb.Append(" canvasSorting=").Append(self.sortingOrder);
            }
            RectTransform selfRect = _root.GetComponent<RectTransform>();
            if (selfRect != null)
            {
                sb.Append(" canvasRect=").Append(selfRect.rect.width.ToString("0"))
                    .Append('x').Append(selfRect.rect.height.ToString("0"));
                sb.Append(" canvasPivot=").Append(selfRect.pivot);
            }
            sb.Append(" screen=").Append(Screen.width).Append('x').Append(Screen.height);
            if (_panel != null)
            {
                sb.Append(" panelRect=").Append(_panel.rect.width.ToString("0"))
                    .Append('x').Append(_panel.rect.height.ToString("0"));
                sb.Append(" panelAnchored=").Append(_panel.anchoredPosition);
                Vector3[] corners = new Vector3[4];
                _panel.GetWorldCorners(corners);
                // Corner 0 is bottom-left and corner 2 is top-right in GetWorldCorners order.
                sb.Append(" panelWorldBL=").Append(corners[0].x.ToString("0"))
                    .Append(',').Append(corners[0].y.ToString("0"));
                sb.Append(" TR=").Append(corners[2].x.ToString("0"))
                    .Append(',').Append(corners[2].y.ToString("0"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null text clears the status line. Without a colour it falls back to the current dim
        /// colour.
        /// </summary>
        public void SetStatus(string text, Color? color = null)
        {
            if (_statusText == null)
            {
                return;
            }
            _statusText.text = text ?? string.Empty;
            _statusText.color = color ?? _textDim;
        }

        /// <summary>追加一条 AI 消息；speaker 为空=无前缀。</summary>
        public void AppendLine(string speaker, string text, string gameTime = null)
        {
            if (text == null)
            {
                return;
            }
            string prefix = string.IsNullOrEmpty(speaker)
                ? string.Empty
                : "<color=#" + ColorUtility.ToHtmlStringRGB(_accent) + ">" + Escape(speaker) + "</color>  ";
            AddMessage(LineKind.Assistant, prefix + text, gameTime);
            _awaitingResponse = false;
        }

        /// <summary>请求撤回某条消息。</summary>
        public event Action<string, long> WithdrawRequested;
        /// <summary>点「新建会话」。</summary>
        public event Action ConversationCreateRequested;
        /// <summary>请求中断当前回答。</summary>
        public event Action BreakRequested;
        /// <summary>请求切换到指定会话。</summary>
        public event Action<string> ConversationSwitchRequested;
        /// <summary>请求删除会话。</summary>
        public event Action<string> ConversationDeleteRequested;
        /// <summary>请求重命名会话。</summary>
        public event Action<string, string> ConversationRenameRequested;
        /// <summary>请求置顶/取消置顶会话。</summary>
        public event Action<string, bool> ConversationPinRequested;
        /// <summary>请求撤销压缩摘要。</summary>
        public event Action<string> CompactionUndoRequested;
        /// <summary>请求重新生成某一轮的回复。</summary>
        public event Action<string, long> RegenerateRequested;

        public void AppendUser(string text, long timestampMs = 0, string gameTime = null)
        {
            AppendUserInternal(text, timestampMs, gameTime, true);
        }

        /// <summary>历史回放用：不再写索引记录。</summary>
        public void AppendHistoryUser(string text, long timestampMs = 0, string gameTime = null)
        {
            AppendUserInternal(text, timestampMs, gameTime, false);
        }

        /// <summary>
        /// Any leftover thinking line is ended first. Each user message starts a new turn: the id
        /// is pre-incremented, so the first turn is 1. The waiting flag is set before the line and
        /// turn record are added. The flag passed through decides whether AddTurn writes an index
        /// record; history replay passes false.
        /// </summary>
        private void AppendUserInternal(string text, long timestampMs, string gameTime, bool addIndexRecord)
        {
            if (text == null)
            {
                return;
            }

            // 上一轮的思考中行可能还挂着，新一轮开始前先收掉，避免两行"思考中…"堆叠
            if (_thinking != null)
            {
                EndThinking(false);
            }
            _currentTurnId = ++_nextTurnId;
            _awaitingResponse = true;
            AddMessage(LineKind.User, text, gameTime);
            AddTurn(_currentTurnId, text, timestampMs, false, null, 0, 0, addIndexRecord);
        }

        public void AppendSystem(string text)
        {
            if (text == null)
            {
                return;
            }

            // A system line also ends the wait for a reply.
            AddMessage(LineKind.System, text, null);
            _awaitingResponse = false;
        }

        public void AppendCompaction(HistoryMessageInfo message)
        {
            if (message == null)
            {
                return;
            }
            AppendCompaction(message.Text, message.GameTime, message.Timestamp, message.CompactionId, message.TokensBefore, message.EstimatedTokensAfter);
        }

        /// <summary>
        /// An empty summary is replaced with a localized placeholder, and an open stream is ended
        /// first. The compaction takes its own new turn id. It is shown as a user-style title line,
        /// prefixed with the game time when one is given, followed by an assistant line holding the
        /// summary. Afterwards the previous turn id and waiting flag are restored.
        /// </summary>
        public void AppendCompaction(string summary, string gameTime, long timestampMs, string compactionId, int tokensBefore = 0, int estimatedTokensAfter = 0)
        {
            if (string.IsNullOrEmpty(summary))
            {
                summary = Strings.Get("chat.compaction.empty");
            }
            if (_streamItem >= 0)
            {
                EndStream();
            }

            int preservedTurnId = _currentTurnId;
            bool preservedAwaiting = _awaitingResponse;
            // The compaction is moved ahead of the pending turn only when a reply is awaited and
            // that turn has no assistant text yet. That keeps the user's question directly above
            // its future reply.
            bool insertBeforePendingTurn = preservedAwaiting && preservedTurnId != 0 && !HasAssistantContent(preservedTurnId);
            string displayTitle = Strings.Get("chat.compaction.label");
            string time = string.IsNullOrEmpty(gameTime) ? displayTitle : "[" + gameTime + "] " + displayTitle;

            _currentTurnId = ++_nextTurnId;
            _awaitingResponse = false;
            AddMessage(LineKind.User, time, null);
            AddTurn(_currentTurnId, time, timestampMs, true, compactionId, tokensBefore, estimatedTokensAfter, false);
            AddMessage(LineKind.Assistant, summary, null);

            // Example: turn 5 is awaiting a reply, so the compaction becomes turn 6 and is moved
            // before turn 5. The current turn then goes back to 5.
            if (insertBeforePendingTurn)
            {
                MoveCompactionBeforeTurn(_currentTurnId, preservedTurnId);
            }
            // When no turn was current (id 0), the compaction's id becomes the current turn.
            _currentTurnId = preservedTurnId != 0 ? preservedTurnId : _currentTurnId;
            _awaitingResponse = preservedAwaiting;
            UpdateReplyActionAvailability();
            _dirty = true;
            ScrollToBottom();
        }

        /// <summary>
        /// Scans every stored line and returns true at the first assistant line of that turn with
        /// non-empty text.
        /// </summary>
        private bool HasAssistantContent(int turnId)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                Line line = _lines[i];
                if (line.TurnId == turnId && line.Kind == LineKind.Assistant && !string.IsNullOrEmpty(line.Text))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
