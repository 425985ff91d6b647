/*
 * Builds and runs the chat window's fallback layout, a clipped vertical transcript over a
 * single-line input bar, and keeps that window in step with the game. CreateTranscript and
 * BuildInputBar create the shared _scroll, _content and _input objects. ApplyStyle, SetOpen and
 * ApplyOpenState later restyle, show and hide those objects, and SetOpen also reseeds the input's
 * per-character color table and rebinds its text material. AppendUser opens a turn whose id tags
 * the messages and blueprint cards that follow. Those cards go into the latest reply block when
 * one exists and otherwise become rows of their own, and are always recorded in _lines before
 * TrimHistory runs and _dirty is set.
 */
using DallaTor.Common.Protocol;
using DallaTor.Game;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using DallaTor.I18n;

namespace DallaTor.UI
{
    /// <summary>
    /// AI 窗口：顶栏 + 滚动消息列表 + 输入框。
    /// </summary>
    internal sealed partial class ChatWindow
    {
        /// <summary>兜底路径的消息滚动区：Scroll → Viewport → Content（纵向排列、高度随内容）。</summary>
        private void CreateTranscript(RectTransform parent, Font font, bool autoFit)
        {
            // With autoFit the first Stretch call sets 64 and 110 as fallback margins, the same
            // values AutoFitTranscript uses by default. That method then replaces only the
            // vertical offsets, so the horizontal ones set here remain, and if it throws these
            // margins stay in place.
            var scrollRt = UiFactory.Node("Scroll", parent);
            if (autoFit)
            {
                UiFactory.Stretch(scrollRt, 20f, 64f, 20f, 110f);
                AutoFitTranscript(scrollRt, parent);
            }
            else
            {
                UiFactory.Stretch(scrollRt, 8f, 40f, 8f, 44f);
            }
            // The view scrolls vertically only, and Clamped stops the content from being dragged
            // past its first or last message.
            _scroll = scrollRt.gameObject.AddComponent<ScrollRect>();
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 30f;

            var viewport = UiFactory.Node("Viewport", scrollRt);
            UiFactory.Stretch(viewport, 0f, 0f, 0f, 0f);
            // RectMask2D clips any message that lies outside the viewport's rectangle.
            viewport.gameObject.AddComponent<RectMask2D>();
            // 透明底图：让滚轮/拖动在空白处也能命中
            var hit = viewport.gameObject.AddComponent<Image>();
            // The image has zero alpha, so it draws nothing, but as a raycast target it still
            // catches wheel and drag input.
            hit.color = new Color(0f, 0f, 0f, 0f);
            hit.raycastTarget = true;

            _content = UiFactory.Node("Content", viewport);
            // Content spans the viewport's width and hangs from its top edge with a top pivot, so
            // a taller list grows downward. With stretched horizontal anchors, the sizeDelta x of
            // -20 makes it 20 units narrower than the viewport, and it starts 4 units below the
            // top. The height of 100 is only a seed, because the ContentSizeFitter replaces it.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = new Vector2(0f, -4f);
            _content.sizeDelta = new Vector2(-20f, 100f);
            var layout = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            // Children are forced to the full width but keep their preferred height, so each
            // message is as tall as its text, with 8 units between messages.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 8f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            var fitter = _content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Fitting the height to the preferred size makes Content exactly as tall as its
            // stacked messages, and that height is what the ScrollRect scrolls through.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scroll.viewport = viewport;
            _scroll.content = _content;
        }

        /// <summary>让正文区上沿贴住标题下方、下沿贴住输入框上方；量不出合理高度时退回固定边距。</summary>
        private static void AutoFitTranscript(RectTransform scrollRt, RectTransform panel)
        {
            try
            {
                // Canvases are rebuilt first so that the panel, title and input rectangles
                // measured below reflect the current layout rather than stale values.
                Canvas.ForceUpdateCanvases();
                float panelTop = panel.rect.yMax;
                float panelBottom = panel.rect.yMin;
                // The defaults, in panel-local coordinates, are 64 units below the panel top and
                // 110 above its bottom.
                float top = panelTop - 64f;
                float bottom = panelBottom + 110f;
                foreach (var t in panel.GetComponentsInChildren<Text>(true))
                {
                    // The first Text, inactive ones included, whose object name contains "title"
                    // in any letter case sets the top edge at 8 units below that text's lower
                    // bound.
                    if (t.gameObject.name.ToLowerInvariant().IndexOf("title") >= 0)
                    {
                        top = RectTransformUtility.CalculateRelativeRectTransformBounds(panel, t.rectTransform).min.y - 8f;
                        break;
                    }
                }
                var input = panel.GetComponentInChildren<InputField>(true);
                if (input != null)
                {
                    // The first InputField found sets the bottom edge at 8 units above its upper
                    // bound.
                    bottom = RectTransformUtility.CalculateRelativeRectTransformBounds(panel, input.transform as RectTransform).max.y + 8f;
                }
                // A band under 40 units means the measurement failed, so both defaults come back.
                // Example: panel yMax 300 and yMin -300, title bottom at 250 so top is 242, input
                // top at 230 so bottom is 238. That leaves 4 units, so top becomes 236 and bottom
                // becomes -190.
                if (top - bottom < 40f)
                {
                    top = panelTop - 64f;
                    bottom = panelBottom + 110f;
                }
                // The edges become distances from the panel's top and bottom, and the x offsets
                // are kept. Example: panelTop 300 and top 242 give offsetMax.y = -58; panelBottom
                // -300 and bottom -192 give offsetMin.y = 108.
                scrollRt.offsetMax = new Vector2(scrollRt.offsetMax.x, -(panelTop - top));
                scrollRt.offsetMin = new Vector2(scrollRt.offsetMin.x, bottom - panelBottom);
                Plugin.Log.LogInfo($"[UI] 正文区自动贴合：高 {scrollRt.rect.height:0}px。");
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the margins set earlier by Stretch stay in
                // place.
                Plugin.Log.LogWarning("正文区自动贴合失败，使用兜底边距：" + ex.Message);
            }
        }

        /// <summary>兜底路径的底部输入栏：单行输入框 + 占位提示。</summary>
        private void BuildInputBar(Font font)
        {
            // The bar hangs from _panel rather than from a parent argument, and it is 38 units
            // tall.
            var bar = UiFactory.Node("InputBar", _panel);
            UiFactory.BottomBar(bar, 38f);
            var inputRt = UiFactory.Node("Input", bar);
            UiFactory.Stretch(inputRt, 8f, 3f, 8f, 5f);
            // _inputImage is kept so that ApplyStyle can restyle it later, and it also serves as
            // the input's target graphic.
            _inputImage = UiFactory.AddPanel(inputRt, DefaultInputBg);
            var bg = _inputImage;

            var textRt = UiFactory.Node("Text", inputRt);
            UiFactory.Stretch(textRt, 8f, 0f, 8f, 0f);
            var text = UiFactory.AddLabel(textRt, font, _fontSize, _textMain, TextAnchor.MiddleLeft, true);
            // With rich text off, typed angle-bracket tags show as literal text. Horizontal
            // overflow keeps a long single line from wrapping.
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;

            var placeholderRt = UiFactory.Node("Placeholder", inputRt);
            UiFactory.Stretch(placeholderRt, 8f, 0f, 8f, 0f);
            var placeholder = UiFactory.AddLabel(placeholderRt, font, _fontSize, _textDim, TextAnchor.MiddleLeft, true);
            placeholder.supportRichText = false;
            placeholder.horizontalOverflow = HorizontalWrapMode.Overflow;
            placeholder.text = Strings.Get("input.placeholder");
            // The localized placeholder text is saved in _authoredPlaceholder.
            _authoredPlaceholder = placeholder.text;

            // The InputField is added only after its text and placeholder children exist, so both
            // can be wired in straight away.
            _input = inputRt.gameObject.AddComponent<InputField>();
            _input.textComponent = text;
            _input.placeholder = placeholder;
            _input.targetGraphic = bg;
            _input.lineType = InputField.LineType.SingleLine;
            // Input is capped at 2000 characters, and OnInputEndEdit runs when editing ends.
            _input.characterLimit = 2000;
            _input.onEndEdit.AddListener(OnInputEndEdit);
        }

        public void ApplyStyle(UiStyle style)
        {
            // A null style, or a window whose root has not been built, makes the call a no-op.
            if (style == null || _root == null) return;

            // 先同步配色字段（文本颜色）——后续分支会读 _textMain / _textDim，
            // 必须是新外观的颜色而不是开窗时的旧值。
            if (style.HasText)
            {
                _textMain = style.TextMain;
                _textDim = style.TextDim;
                _accent = style.Accent;
            }
            // _bodyFont changes only when the style carries a font; otherwise the earlier font
            // stays.
            if (style.Font != null) _bodyFont = style.Font;
            ApplySoftTextMaterials();
            if (style.Font != null)
            {
                // 正文字体套用到全部 Text，来自覆盖的标题除外。
                foreach (var t in _root.GetComponentsInChildren<Text>(true))
                {
                    // A title that comes from the prefab keeps its own font.
                    if (_titleFromPrefab && t == _titleText) continue;
                    ApplyBodyFont(t);
                }
            }

            // 自绘正文条目的字色随新配色刷新。覆盖实例的正文外观由覆盖素材提供，
            // 只有真的新建了 Text 的兜底路径（FromPrefab 为假）才跟随配色重刷。
            var pm = TryGetPreferredIconMapping();
            // System lines take the dim color. User lines take the main color only when they were
            // built by the fallback path. Other kinds keep their color. Every item that has a
            // label gets the preferred icon mapping.
            foreach (var it in _items)
            {
                if (it.Label == null) continue;
                if (it.Kind == LineKind.System) it.Label.color = _textDim;
                else if (it.Kind == LineKind.User && !it.FromPrefab) it.Label.color = _textMain;
                AssignIconMapping(it.Label, pm);
            }

            // The status text and chat index colors are refreshed on both paths, before the early
            // return for prefab instances.
            if (_statusText != null) _statusText.color = _textDim;
            if (_chatIndexTitle != null) _chatIndexTitle.color = _accent;
            if (_chatIndexEmpty != null) _chatIndexEmpty.color = _textDim;
            RefreshIndexSelection();

            if (_fromPrefab) return; // 覆盖实例结构完整，已自带与正文一致的样式与配色

            // ---- 兜底路径：样式从头绘制，文字颜色统一重刷。 ----
            if (_panelImage != null) style.ApplyPanel(_panelImage);
            // Each image is restyled only if it exists, so a partly built fallback window does not
            // throw here.
            if (_frameImage != null) style.ApplyFrame(_frameImage);
            if (_glassImage != null) style.ApplyGlass(_glassImage);
            if (_headerImage != null) UiStyle.ApplyHeader(_headerImage);
            if (_inputImage != null) style.ApplyInput(_inputImage);
            // Every Text except the transcript and status text is recolored. Objects named exactly
            // "Placeholder", such as the one BuildInputBar creates, get the dim color, and all
            // others get the main color.
            foreach (var t in _root.GetComponentsInChildren<Text>(true))
            {
                if (t == null || t == _transcript || t == _statusText) continue;
                t.color = t.gameObject.name == "Placeholder" ? _textDim : _textMain;
            }
        }

        public void SetOpen(bool open)
        {
            // Before the root exists the call does nothing, whether opening or closing.
            if (_root == null) return;
            if (open && !GameRefs.IsInGame)
            {
                // UI 只应在游戏本局存在时出现，菜单/游戏间隙硬拦。
                Plugin.Log.LogInfo("[UI] 不在游戏内，拒绝打开聊天窗");
                return;
            }
            // The flag and the root's active state change before ApplyOpenState runs, so that
            // method already sees the window shown or hidden.
            IsOpen = open;
            _root.SetActive(open);
            if (!open)
            {
                // Closing clears the pending focus request and the _textMaterialRebound flag, so
                // the next open starts from a reset state.
                _wantInputFocus = false;
                _textMaterialRebound = false;
            }
            ApplyOpenState(open);
            if (open)
            {
                // Icon mappings are ensured only on open, after the open state has been applied.
                EnsureIconMappings();
            }
        }

        /// <summary>把输入框的逐字符颜色表重置为默认色（-1），并确保容量足够。</summary>
        private static void SeedInputCharColors(InputField f, string why)
        {
            if (f == null) return;
            try
            {
                // The palette from Configs replaces the mapping only when it is non-empty;
                // otherwise the field's existing mapping stays.
                var palette = Configs.builtin.colorPaletteText;
                if (palette != null && palette.Length != 0) f.m_CharColorsMapping = palette;
                // The table holds the text plus 128 spare slots and never fewer than 256. A
                // 300-character text gives 428, and empty text gives 256.
                int size = Mathf.Max(256, (f.text != null ? f.text.Length : 0) + 128);
                var colors = f.m_CharColors;
                // An existing array that is already large enough is reused, but every slot in it
                // is reset to -1, so any earlier per-character colors are lost.
                if (colors == null || colors.Length < size) colors = new short[size];
                for (int i = 0; i < colors.Length; i++) colors[i] = -1;
                f.m_CharColors = colors;
                Plugin.Log.LogInfo($"[UI] 输入框逐字符颜色已重置为默认色（{colors.Length} 槽，{why}）。");
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, so opening the window carries on.
                Plugin.Log.LogWarning("输入框颜色表重置失败：" + ex.Message);
            }
        }

        /// <summary>强制重新绑定输入框 Text 的渲染材质与贴图。</summary>
        private static void RebindInputTextMaterial(Text t, string why)
        {
            if (t == null) return;
            try
            {
                // The material is marked dirty first. If a rendering material resolves, it is
                // pushed straight into slot 0 of the CanvasRenderer together with the text's main
                // texture.
                t.SetMaterialDirty();
                var cr = t.canvasRenderer;
                if (cr != null)
                {
                    var mat = t.materialForRendering;
                    if (mat != null)
                    {
                        cr.materialCount = 1;
                        cr.SetMaterial(mat, 0);
                        cr.SetTexture(t.mainTexture);
                    }
                }
                // The forced canvas update applies the rebinding now rather than at the next
                // layout pass. The log then reports the material name, or "null".
                Canvas.ForceUpdateCanvases();
                Plugin.Log.LogInfo("[UI] 输入框 Text 材质已重新绑定（" + why + "；mat=" + (t.materialForRendering != null ? t.materialForRendering.name : "null") + "）");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("输入框 Text 材质重绑失败：" + ex.Message);
            }
        }

        /// <summary>逐字符颜色表不够长时扩容，保留已有内容，新槽位为默认色。</summary>
        private void EnsureInputCharColorHeadroom()
        {
            var input = _input;
            if (input == null) return;
            // Headroom is the text length plus 128, and the method returns early when the table
            // already has that many slots.
            int need = (input.text != null ? input.text.Length : 0) + 128;
            var colors = input.m_CharColors;
            if (colors != null && colors.Length >= need) return;
            try
            {
                // Unlike SeedInputCharColors, this keeps the colors already in the table. Example:
                // 200 characters and a 256-slot table need 328 slots, so a new 328-slot array is
                // filled with -1 and the old 256 entries are copied to its front.
                int size = Mathf.Max(256, need);
                var grown = new short[size];
                for (int i = 0; i < size; i++) grown[i] = -1;
                if (colors != null) Array.Copy(colors, grown, Mathf.Min(colors.Length, size));
                input.m_CharColors = grown;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("输入框颜色表扩容失败：" + ex.Message);
            }
        }

        /// <summary>开窗：接管文本输入、准备输入框并滚到底；关窗：关掉选择器、清空输入并还原游戏的输入状态。</summary>
        private void ApplyOpenState(bool open)
        {
            IsOpen = open;
            if (!open) _wantInputFocus = false;
            if (open)
            {
                // The call returns the game's previous text-input state. That value is stored in
                // _savedInputing and restored when the window closes, so the restore relies on an
                // earlier open having saved it.
                _savedInputing = GameRefs.SetTextInputActive(true);
                // The event system is ensured before focusing, so clicks and typing can reach the
                // input field.
                UiFactory.EnsureEventSystem();
                // On every open, the input's color table is reseeded and its text material
                // rebound, in that order.
                SeedInputCharColors(_input, "开窗");
                if (_input != null) RebindInputTextMaterial(_input.textComponent, "开窗");
                // Focus is taken only when auto-focus is on or key entry mode is active.
                if (_autoFocusInput || _keyEntryMode) FocusInput();
                EnsureThinkingComboText();
                EnsureModelComboText();
                ScrollToBottomAfterContentChange();
                return;
            }
            // On close, the pickers shut, editing stops and the text is cleared, all before the
            // game's input state is handed back.
            ClosePickers();
            if (_input != null)
            {
                _input.DeactivateInputField(true);
                _input.text = string.Empty;
            }
            GameRefs.SetTextInputActive(_savedInputing);
        }

        private static void ClosePickers()
        {
            try
            {
                // Each picker is closed in its own try block, so a failure to close one does not
                // stop the other.
                if (UISignalTagPicker.isOpened) UISignalTagPicker.Close();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("关闭图标选择器失败：" + ex.Message);
            }
            try
            {
                if (UISimpleColorPicker.isOpened) UISimpleColorPicker.Close();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("关闭取色器失败：" + ex.Message);
            }
        }

        /// <summary>照抄游戏 overlay Canvas 的缩放设置，使本窗口与游戏界面同比例。</summary>
        private static void CopyScalerSettings(CanvasScaler target, UIRoot uiRoot)
        {
            try
            {
                CanvasScaler source = null;
                // The scaler of overlayCanvas is used first, and that of overlayCanvasTop only if
                // the first yields none.
                if (uiRoot.overlayCanvas != null) source = uiRoot.overlayCanvas.GetComponent<CanvasScaler>();
                if (source == null && uiRoot.overlayCanvasTop != null) source = uiRoot.overlayCanvasTop.GetComponent<CanvasScaler>();
                if (source == null)
                {
                    Plugin.Log.LogWarning("未找到游戏的 CanvasScaler，界面缩放将使用 Unity 默认值。");
                    // When neither canvas has a scaler, the target keeps its current settings and
                    // _scalerSource is left as it was.
                    return;
                }
                // Mode, reference resolution, match mode, match weight and pixels per unit are all
                // copied, and the source object's name is recorded for ScalerSource.
                target.uiScaleMode = source.uiScaleMode;
                target.referenceResolution = source.referenceResolution;
                target.screenMatchMode = source.screenMatchMode;
                target.matchWidthOrHeight = source.matchWidthOrHeight;
                target.referencePixelsPerUnit = source.referencePixelsPerUnit;
                _scalerSource = source.gameObject.name;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("复制 CanvasScaler 失败：" + ex.Message);
            }
        }

        /// <summary>缩放设置抄自哪个游戏对象（诊断用）。</summary>
        public static string ScalerSource => _scalerSource;

        /// <summary>诊断用：整窗不可见时，日志里要分得清是自身未激活、父链被关，还是布局跑出了屏幕。</summary>
        public string DescribeVisibility()
        {
            // The result is a single line of key=value pairs, or "root=null" when the window was
            // never built.
            if (_root == null) return "root=null";
            var sb = new StringBuilder(200);
            sb.Append("activeSelf=").Append(_root.activeSelf);
            sb.Append(" activeInHierarchy=").Append(_root.activeInHierarchy);
            // 关键：整棵父链上所有 Canvas 的 enabled——Canvas.enabled=false 会让整个 AI 窗不被绘制，
            // 而这种情况 activeSelf/activeInHierarchy 全是 true。
            var t = _root.transform.parent;
            // At most six ancestors are listed, nearest first. For each one the line shows its
            // activeInHierarchy state, any Canvas's enabled flag, sorting order and scale, and any
            // CanvasGroup's alpha and interactable flag.
            for (int i = 0; t != null && i < 6; t = t.parent, i++)
            {
                sb.Append(" < ").Append(t.name).Append("[active=").Append(t.gameObject.activeInHierarchy);
                var c = t.GetComponent<Canvas>();
                if (c != null) sb.Append(" canvas.enabled=").Append(c.enabled).Append(" order=").Append(c.sortingOrder).Append(" scale=").Append(c.scaleFactor.ToString("0.##"));
                var g = t.GetComponent<CanvasGroup>();
                if (g != null) sb.Append(" group.alpha=").Append(g.alpha.ToString("0.##")).Append(" interactable=").Append(g.interactable);
                sb.Append(']');
            }
            // The root's own canvas and rect come next, followed by the screen size in pixels.
            var canvas = _root.GetComponent<Canvas>();
            if (canvas != null)
            {
                sb.Append(" canvasPixelRect=").Append(canvas.pixelRect.width.ToString("0")).Append('x').Append(canvas.pixelRect.height.ToString("0"));
                sb.Append(" canvasScaleFactor=").Append(canvas.scaleFactor.ToString("0.##"));
                sb.Append(" canvasSorting=").Append(canvas.sortingOrder);
            }

            var cr = _root.GetComponent<RectTransform>();
            if (cr != null)
            {
                sb.Append(" canvasRect=").Append(cr.rect.width.ToString("0")).Append('x').Append(cr.rect.height.ToString("0"));
                sb.Append(" canvasPivot=").Append(cr.pivot);
            }
            sb.Append(" screen=").Append(Screen.width).Append('x').Append(Screen.height);
            if (_panel != null)
            {
                sb.Append(" panelRect=").Append(_panel.rect.width.ToString("0")).Append('x').Append(_panel.rect.height.ToString("0"));
                sb.Append(" panelAnchored=").Append(_panel.anchoredPosition);
                var corners = new Vector3[4];
                _panel.GetWorldCorners(corners); // BL TL TR BR
                // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
                // order, so indices 0 and 2 give the panel's opposite corners.
                sb.Append(" panelWorldBL=").Append(corners[0].x.ToString("0")).Append(',').Append(corners[0].y.ToString("0"));
                sb.Append(" TR=").Append(corners[2].x.ToString("0")).Append(',').Append(corners[2].y.ToString("0"));
            }
            return sb.ToString();
        }

        public void SetStatus(string text, Color? color = null)
        {
            if (_statusText == null) return;
            // A null text shows as empty, and a null color falls back to the current dim color.
            _statusText.text = text ?? string.Empty;
            _statusText.color = color ?? _textDim;
        }

        public void AppendLine(string speaker, string text, string gameTime = null)
        {
            // A null text is ignored and leaves _awaitingResponse unchanged.
            if (text == null) return;
            // 发言者用强调色显示，后接两个空格
            var prefix = string.IsNullOrEmpty(speaker) ? string.Empty
                : "<color=#" + ColorUtility.ToHtmlStringRGB(_accent) + ">" + Escape(speaker) + "</color>  ";
            // The accent color is written as RGB hex without alpha, and only the speaker goes
            // through Escape; the message text is appended as it is. Example: speaker "AI" with a
            // pure red accent gives "<color=#FF0000>AI</color>  " before the text.
            AddMessage(LineKind.Assistant, prefix + text, gameTime);
            _awaitingResponse = false;
        }

        public event Action<string, long> TurnDeleted;
        public event Action<string, long> RegenerateRequested;

        /// <summary>开始一个新的玩家/助手交换块；之后的助手文字和流片段都归入这个块。</summary>
        public void AppendUser(string text, long timestampMs = 0, string gameTime = null)
        {
            // A null text adds nothing and starts no turn.
            if (text == null) return;
            // 先结束正在显示的思考，免得它落进新块里
            if (_thinking != null) EndThinking(false);
            // Each call takes an id one higher than the previous one. Later assistant lines and
            // cards carry that id through _currentTurnId.
            _currentTurnId = ++_nextTurnId;
            _awaitingResponse = true;
            // The message row is added before the turn entry, and both use the same text.
            AddMessage(LineKind.User, text, gameTime);
            AddTurn(_currentTurnId, text, timestampMs);
        }

        /// <summary>系统提示（只显示在历史里，不作为对话发送）。</summary>
        public void AppendSystem(string text)
        {
            if (text == null) return;
            // The line is added and any pending response state is cleared, as AppendLine does.
            AddMessage(LineKind.System, text);
            _awaitingResponse = false;
        }

        /// <summary>在模型回复末尾追加一张器械卡片，使其成为该回复 UI 块的一部分。</summary>
        public void AppendBlueprintCard(BlueprintCardInfo card)
        {
            if (card == null) return;
            // Protocol push carries no timestamps: show the import date locally.
            if (string.IsNullOrEmpty(card.CreatedAt)) card.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd");
            // Before the transcript exists, only a Blueprint line without a GameObject is
            // recorded, and the history is marked dirty.
            if (_content == null)
            {
                _lines.Add(new Line { Kind = LineKind.Blueprint, Text = card.DisplayTitle, TurnId = _currentTurnId, Cards = new List<BlueprintCardInfo>{ card } });
                TrimHistory();
                _dirty = true;
                return;
            }
            // Put the card inside the active/latest Reply block, next to the model text.
            if (_replyTemplate != null)
            {
                // The reply item counts only if its index is in range, it has a reply view, and
                // AddCard actually builds the card.
                var replyIndex = FindReplyItemForCard();
                if (replyIndex >= 0 && replyIndex < _items.Count && _items[replyIndex].Reply != null
                    && AddCard(_items[replyIndex].Reply, card) != null)
                {
                    // Only release the stream target once the reply is finished and nothing is pending.
                    if (_streamItem == replyIndex && _stream.Length == 0 && !_awaitingResponse && _thinking == null)
                        _streamItem = -1;
                    // If a history line owns the reply's GameObject, that entry is read, its Cards
                    // list is extended, and it is stored back at the same index.
                    var goIdx = FindLineIndex(_items[replyIndex].Go);
                    if (goIdx >= 0)
                    {
                        var ln = _lines[goIdx];
                        if (ln.Cards == null) ln.Cards = new List<BlueprintCardInfo>();
                        ln.Cards.Add(card); _lines[goIdx] = ln;
                    }
                    else _lines.Add(new Line { Kind = LineKind.Assistant, Text = string.Empty, TurnId = _currentTurnId, Go = _items[replyIndex].Go, Cards = new List<BlueprintCardInfo>{ card }, Time = GameClock() });
                    TrimHistory();
                    _dirty = true;
                    ScrollToBottomAfterContentChange();
                    return;
                }
            }
            // Without a reply template, or when the reply path fails, the card becomes a row of
            // its own under _content.
            var go = CreateBlueprintCard(card);
            if (go == null) return; // 卡片没建成——不进 _lines，避免重建时刷出一个空箱子
            // 不占用 _stream/_streamItem。
            _lines.Add(new Line { Kind = LineKind.Blueprint, Text = card.DisplayTitle, TurnId = _currentTurnId, Go = go, Cards = new List<BlueprintCardInfo>{ card } });
            TrimHistory();
            _dirty = true;
            ScrollToBottomAfterContentChange();
        }

        private CardView AddCard(ReplyView reply, BlueprintCardInfo card)
        {
            // A missing reply, card template, card container or card makes the method return null
            // and build nothing.
            if (reply == null || reply.CardTemplate == null || reply.BlueprintCards == null || card == null) return null;
            // Clones are named with a running sequence number so that each card object stays
            // distinct.
            var cardGo = UnityEngine.Object.Instantiate(reply.CardTemplate.gameObject, reply.BlueprintCards, false);
            cardGo.name = "blueprint-card-" + (++_itemSeq);
            cardGo.SetActive(true);
            var view = BindCardView(cardGo);
            // When binding fails, the clone is destroyed so that no unbound card remains in the
            // container.
            if (view == null) { UnityEngine.Object.Destroy(cardGo); return null; }
            // The container is shown only once at least one card has bound successfully.
            reply.BlueprintCards.gameObject.SetActive(true);
            // The card is set after binding, so the button handlers, which read view.Card when
            // clicked, see this card.
            view.Card = card;
            ApplyCard(view, card);
            reply.CardViews.Add(view);
            return view;
        }

        private void AddCards(ReplyView reply, List<BlueprintCardInfo> cards)
        {
            if (reply == null || cards == null) return;
            // Null entries are skipped, and a card that fails to build is dropped without stopping
            // the rest.
            for (int i = 0; i < cards.Count; i++) if (cards[i] != null) AddCard(reply, cards[i]);
        }

        private CardView BindCardView(GameObject go)
        {
            if (go == null) return null;
            var root = go.transform;
            var view = new CardView { Go = go };

            // Each child is looked up by path and is optional, so a missing node leaves its field
            // null instead of throwing.
            var thumb = root.Find("thumb");
            if (thumb != null)
            {
                var icon = thumb.Find("icon");
                view.ThumbIconRoot = icon != null ? icon.gameObject : null;
                view.ThumbIcon = icon != null ? icon.GetComponent<Image>() : null;
                var fallback = thumb.Find("fallback");
                view.ThumbFallback = fallback != null ? fallback.gameObject : null;
                view.ThumbLabel = FindChildText(thumb, "label");
            }
            view.Name = FindChildText(root, "content/name");
            view.Description = FindChildText(root, "content/desc-mask/description");
            view.Meta = FindChildText(root, "content/meta");
            view.CardButton = go.GetComponent<Button>();
            if (view.CardButton != null)
            {
                // Runtime listeners that the clone may carry are cleared before each button's own
                // handler is added, so a click triggers only this card's action.
                view.CardButton.onClick.RemoveAllListeners();
                view.CardButton.onClick.AddListener(() => RequestCardAction(view.Card, BlueprintCardAction.Inspect));
            }

            // The use and view buttons are looked for directly under content first, then under
            // content/actions.
            var use = root.Find("content/use");
            if (use == null) use = root.Find("content/actions/use");
            if (use != null)
            {
                view.UseButton = use.GetComponent<Button>();
                view.UseLabel = FindChildText(use, "label");
            }
            var view2 = root.Find("content/view");
            if (view2 == null) view2 = root.Find("content/actions/view");
            if (view2 != null)
            {
                view.ViewButton = view2.GetComponent<Button>();
                view.ViewLabel = FindChildText(view2, "label");
            }
            // The body click and the view button both request Inspect, while the use button
            // requests Paste.
            if (view.ViewLabel != null) view.ViewLabel.text = Strings.Get("blueprint.card.view");
            if (view.UseLabel != null) view.UseLabel.text = Strings.Get("blueprint.card.paste");
            if (view.ViewButton != null)
            {
                view.ViewButton.onClick.RemoveAllListeners();
                view.ViewButton.onClick.AddListener(() => RequestCardAction(view.Card, BlueprintCardAction.Inspect));
            }
            if (view.UseButton != null)
            {
                view.UseButton.onClick.RemoveAllListeners();
                view.UseButton.onClick.AddListener(() => RequestCardAction(view.Card, BlueprintCardAction.Paste));
            }
            return view;
        }

        /// <summary>蓝图卡片：独立成行的卡片；创建失败时把半成品拆掉。</summary>
        private GameObject CreateBlueprintCard(BlueprintCardInfo card)
        {
            if (_content == null || card == null) return null;
            // The child count is recorded before building, so that only objects added by this
            // attempt are removed on failure.
            int mark = _content.childCount;
            try { return BuildBlueprintCard(card); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[UI] 蓝图卡片创建失败（{card.FileName}）：{ex}");
                // 刚开始建的子树先拆回去，免得残留成另一个条目
                for (int c = _content.childCount - 1; c >= mark; c--)
                {
                    var child = _content.GetChild(c);
                    if (child != null) UnityEngine.Object.Destroy(child.gameObject);
                }
                return null;
            }
        }
    }
}
