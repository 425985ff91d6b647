/*
 * Manages the bottom half of the chat window: it sizes the growing input box, swaps the send and
 * break buttons, wires prefab buttons found by path, lends the input slot to the ask/confirm
 * panel, and runs the slash tool menu. Callers supply tool data through SetToolCatalog or
 * ClearToolCatalog. Typing a leading "/" token reaches OnInputValueChanged, which parses it with
 * TryLeadingSlashToken, stores the filter and shows the menu. RefreshToolMenu then filters the
 * catalog into _toolVisible and fills pooled rows. SelectTool writes "/name " back through
 * SetInputText, which sets _suppressToolMenuEvents so its own write does not reopen the menu.
 * WireBottomLayout must run before WireAskPanel, because WireAskPanel reads _chooseRoot.
 */
using System;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Grows the input area with its text, between InputAreaMinHeight and InputAreaMaxHeight.
        /// Any text taller than the visible gray frame becomes extra height on the scroll content,
        /// so the overflow can be scrolled instead of clipped.
        /// </summary>
        private void UpdateInputAreaHeight(bool scrollToCaret)
        {
            if (_input == null || _inputAreaLayout == null || _inputTextRect == null) return;
            Text t = _input.textComponent;
            if (t == null) return;

            float textH = t.preferredHeight;
            // A measured height of zero or less is treated as not ready, and the current sizes are
            // left as they are.
            if (textH <= 0f) return;

            // Example with padding P: a text height of 40 gives 40+P if that falls inside the
            // range. A very tall text is capped at InputAreaMaxHeight.
            float desired = Mathf.Clamp(textH + InputAreaPadding, InputAreaMinHeight, InputAreaMaxHeight);
            // The height is written only when it changes, so repeated calls with the same text do
            // not mark the layout dirty again.
            if (!Mathf.Approximately(_inputAreaLayout.preferredHeight, desired))
                _inputAreaLayout.preferredHeight = desired;

            // The scroll content's parent is used as the visible frame. Its current rect height is
            // the baseline for the overflow.
            RectTransform grayFrame = _inputScrollContent.parent as RectTransform;
            if (grayFrame == null) return;

            float frameH = grayFrame.rect.height;
            // Example: with a text height of 200, padding P and a frame height of 120, extra is
            // max(200+P, 120) - 120 = 80+P. Text shorter than the frame gives 0.
            float extra = Mathf.Max(textH + InputAreaPadding, frameH) - frameH;
            if (!Mathf.Approximately(_inputScrollContent.sizeDelta.y, extra))
                _inputScrollContent.sizeDelta = new Vector2(_inputScrollContent.sizeDelta.x, extra);

            // With the caret at the end of the text, keep the scroll view at the bottom.
            if (scrollToCaret && _inputScroll != null)
            {
                // Null text counts as length 0, so any caret position of 0 or more counts as being
                // at the end.
                int textLength = _input.text != null ? _input.text.Length : 0;
                if (_input.caretPosition >= textLength)
                    _inputScroll.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Text made only of whitespace counts as no draft, so it never switches the buttons back
        /// to send.
        /// </summary>
        private bool HasPendingInput()
        {
            if (_input == null) return false;
            string s = _input.text;
            return s != null && s.Trim().Length > 0;
        }

        private void RefreshSendButtons()
        {
            bool hasDraft = HasPendingInput();
            if (_sendButton != null)
            {
                // The two flags are exact opposites. Idle shows send. Busy with no draft shows
                // break. Busy with a draft shows send again, so a new message can be queued. When
                // both buttons exist, exactly one is visible.
                bool sendShouldShow = !_busy || hasDraft;
                if (_sendButton.gameObject.activeSelf != sendShouldShow)
                    _sendButton.gameObject.SetActive(sendShouldShow);
            }
            if (_breakButton != null)
            {
                bool breakShouldShow = _busy && !hasDraft;
                if (_breakButton.gameObject.activeSelf != breakShouldShow)
                    _breakButton.gameObject.SetActive(breakShouldShow);
            }
        }

        private void OnBreakClicked()
        {
            // An exception thrown by a subscriber is logged as a warning and goes no further than
            // the click handler.
            try { BreakRequested?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("[UI] 中断请求失败：" + e.Message); }
        }

        private void WireSettingsButton(RectTransform panel)
        {
            // Candidate paths run from the full path down to the bare name. Settings-button names
            // come first, and menu-button names serve as a fallback.
            var t = FindNode(panel, new[]
            {
                "panel-bg/btn-box/setting-wnd-btn",
                "btn-box/setting-wnd-btn",
                "setting-wnd-btn",
                "panel-bg/btn-box/menu-wnd-btn",
                "btn-box/menu-wnd-btn",
                "menu-wnd-btn"
            });
            if (t == null)
            {
                Plugin.Log.LogWarning("prefab 里没有设置按钮（setting-wnd-btn / menu-wnd-btn）。");
                return;
            }

            // prefab 上可能遗留一个 UIGenericMenuButton，点击会弹出空菜单和多余的
            // 提示，与下面接上的点击抢同一次点击，这里把它摘掉。
            UnityEngine.Component stale = t.GetComponent("UIGenericMenuButton");
            if (stale != null)
            {
                // Destroy is deferred by Unity until the end of the frame, so the component is
                // still present for the rest of this call.
                UnityEngine.Object.Destroy(stale);
                Plugin.Log.LogInfo("[设置] 已摘掉设置按钮上遗留的 UIGenericMenuButton（空菜单 + 假提示）。");
            }

            // UIButton is the game's own prefab component, so its hover tip is
            // handled by the game itself.
            UIButton ui = t.GetComponentInChildren<UIButton>(true);
            // The search includes inactive children. When a UIButton is found, the method returns
            // early, so no Unity Button is wired as well and a click runs only one handler.
            if (ui != null)
            {
                // The integer the UIButton passes is ignored; every click opens the same settings
                // page.
                ui.onClick += delegate(int _) { OnSettingsButtonClicked(); };
                SetSettingsTip(ui);
                Plugin.Log.LogInfo("[设置] 设置按钮已接到 UIButton（" + ui.name + "），点击 → 设置 · 模型页。");
                return;
            }

            Button b = t.GetComponent<Button>();
            // Without any button component, a fully transparent Image is added with raycastTarget
            // on. It still receives pointer hits and serves as the added Button's target graphic.
            if (b == null)
            {
                Image img = t.gameObject.GetComponent<Image>();
                if (img == null)
                {
                    img = t.gameObject.AddComponent<Image>();
                }
                img.color = new Color(0f, 0f, 0f, 0f);
                img.raycastTarget = true;
                b = t.gameObject.AddComponent<Button>();
                b.targetGraphic = img;
                Plugin.Log.LogInfo("[设置] 设置按钮没有 Button/UIButton，已在运行期补上透明命中层。");
            }
            b.onClick.AddListener(OnSettingsButtonClicked);
            Plugin.Log.LogInfo("[设置] 设置按钮已接到 Unity Button，点击 → 设置 · 模型页。");
        }

        private static void SetSettingsTip(UIButton button)
        {
            try
            {
                // The tip settings are read, edited and assigned back to the button before
                // UpdateTip is called to apply them.
                UIButton.TipSettings tip = button.tips;
                tip.tipTitle = Strings.Get("settings.tip.title");
                tip.tipText = Strings.Get("settings.tip.text");
                // A zero corner is replaced by 9; any other corner value already set on the prefab
                // is kept.
                if (tip.corner == 0)
                {
                    tip.corner = 9;
                }
                button.tips = tip;
                button.UpdateTip();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[设置] 设置按钮提示文案写入失败：" + e.Message);
            }
        }

        private void OnSettingsButtonClicked()
        {
            try
            {
                // If the UI root or its option window is missing, the method logs a warning and
                // stops without opening anything.
                UIRoot root = Game.GameRefs.UiRoot;
                UIOptionWindow optionWindow = root != null ? root.optionWindow : null;
                if (optionWindow == null)
                {
                    Plugin.Log.LogWarning("[设置] 拿不到游戏设置窗口 UIOptionWindow。");
                    return;
                }

                // The chat window is closed first. The option window is opened before
                // ModelSettingsTab.Open switches it to the model tab. Any exception on this path
                // is logged instead of being thrown into the click.
                if (IsOpen) SetOpen(false);
                root.OpenOptionWindow();
                ModelSettingsTab.Open(optionWindow);
                Plugin.Log.LogInfo("[设置] 已打开游戏设置窗口并切到「模型」页签。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[设置] 打开设置窗口失败：" + e.Message);
            }
        }

        private void OnCloseButtonClicked()
        {
            SetOpen(false);
        }

        // --- 输入工具条（图标 / 复选框 / 文字颜色）---------------------------------

        private void WireInputToolbar(RectTransform panel)
        {
            // Each toolbar button is wired on its own. A missing button only produces the warning
            // that lists which ones were found, and the ones present still work.
            Button icon = FindComponent<Button>(panel, new[]
            {
                "input/editor/tool-bar/icons/icon-select-btn",
                "tool-bar/icons/icon-select-btn",
                "icon-select-btn"
            });
            Button box = FindComponent<Button>(panel, new[]
            {
                "input/editor/tool-bar/icons/checkbox-btn",
                "tool-bar/icons/checkbox-btn",
                "checkbox-btn"
            });
            Button color = FindComponent<Button>(panel, new[]
            {
                "input/editor/tool-bar/icons/text-color-btn",
                "tool-bar/icons/text-color-btn",
                "text-color-btn"
            });

            if (icon != null) icon.onClick.AddListener(OnInsertIconClicked);
            if (box != null) box.onClick.AddListener(OnInsertCheckBoxClicked);
            if (color != null) color.onClick.AddListener(OnPickTextColorClicked);

            if (icon == null || box == null || color == null)
            {
                Plugin.Log.LogWarning("输入工具条不完整（图标=" + (icon != null) +
                    " 复选框=" + (box != null) + " 颜色=" + (color != null) + "），只接上存在的按钮。");
                return;
            }
            Plugin.Log.LogInfo("[UI] 已接上输入工具条：插入图标 / 复选框 / 文字颜色。");
        }

        // --- `/` 即时工具列表 -------------------------------------------------
        // 由 tool-btn 或在输入框开头输入 / 打开；选中后把命令写进输入框。

        private void WireToolMenu(RectTransform panel)
        {
            // Finds the tool button and the tool menu, caches the menu's parts, hides the row
            // template and leaves the menu closed.
            Transform toolBtn = FindNode(panel, new[]
            {
                "input/editor/tool-bar/icons/tool-btn",
                "tool-bar/icons/tool-btn",
                "tool-btn"
            });
            _toolButton = toolBtn != null ? toolBtn.GetComponent<Button>() : null;
            if (_toolButton != null)
            {
                _toolButton.onClick.AddListener(ToggleToolMenu);
            }
            else
            {
                Plugin.Log.LogWarning("[工具] prefab 里没有 tool-btn，无法打开工具列表。");
            }

            // Without the menu, a tool button found above stays wired, but ToggleToolMenu returns
            // at once because _toolMenu is null.
            _toolMenu = FindNode(panel, new[] { "input/tool-menu", "tool-menu" }) as RectTransform;
            if (_toolMenu == null)
            {
                Plugin.Log.LogWarning("[工具] prefab 里没有 input/tool-menu；点击 / 不会出现工具列表。");
                return;
            }

            RectTransform scroll = _toolMenu.Find("scroll-view") as RectTransform;
            _toolScroll = scroll != null ? scroll.GetComponent<ScrollRect>() : null;
            // The scrollbar object is cached only so RefreshToolMenu can hide it when there is at
            // most one row.
            _toolScrollbar = scroll != null && scroll.Find("Scrollbar Vertical") != null
                ? scroll.Find("Scrollbar Vertical").gameObject
                : null;
            _toolContent = scroll != null ? scroll.Find("viewport/content") as RectTransform : null;
            _toolRowTemplate = _toolContent != null ? _toolContent.Find("tool-row-template") as RectTransform : null;
            _toolMenuEmpty = FindText(_toolMenu, new[] { "scroll-view/empty", "empty" });
            _toolMenuHint = FindText(_toolMenu, new[] { "header/hint" });
            _toolMenuFooter = FindText(_toolMenu, new[] { "footer" });
            if (_toolMenuHint != null) _toolMenuHint.text = Strings.Get("tool.menu.hint");
            if (_toolMenuFooter != null) _toolMenuFooter.text = Strings.Get("tool.menu.footer");

            // The template is only cloned, never shown. EnsureToolRows activates each clone it
            // makes.
            if (_toolRowTemplate != null) _toolRowTemplate.gameObject.SetActive(false);
            _toolMenu.gameObject.SetActive(false);
            _toolMenuOpen = false;
            // With an incomplete structure the menu stays closed. RefreshToolMenu returns early
            // while the template or content is missing.
            if (_toolRowTemplate == null || _toolContent == null || _toolScroll == null)
            {
                Plugin.Log.LogWarning("[工具] 工具列表结构不完整（row=" + (_toolRowTemplate != null) +
                    " content=" + (_toolContent != null) + " scroll=" + (_toolScroll != null) + "）。");
                return;
            }
            Plugin.Log.LogInfo("[UI] 已接上工具列表（tool-btn / 输入 /）。");
        }

        private void WireBottomLayout(RectTransform panel)
        {
            // The parent of output becomes the column that RebuildBottomLayout refreshes. The
            // input starts visible and the choose panel starts hidden.
            _outputRoot = FindNode(panel, new[] { "content-column/output", "output" }) as RectTransform;
            _inputRoot = FindNode(panel, new[] { "content-column/input", "input" }) as RectTransform;
            _chooseRoot = FindNode(panel, new[] { "content-column/choose", "choose" }) as RectTransform;
            _bottomColumn = _outputRoot != null ? _outputRoot.parent as RectTransform : null;
            if (_inputRoot != null) _inputRoot.gameObject.SetActive(true);
            if (_chooseRoot != null) _chooseRoot.gameObject.SetActive(false);
            RebuildBottomLayout();
        }

        // The choice panel owns the bottom input-area slot while it is showing:
        // hide the input frame, show the ask/confirm panel, and hand focus away.
        // Ending a temporary panel restores the input.
        private void WireAskPanel(RectTransform panel)
        {
            // Reuses an AskPanel already on choose or adds one. If Bind fails, _askPanel stays
            // unset, and ShowAsk and ShowConfirmation then return false.
            if (_chooseRoot == null)
            {
                Plugin.Log.LogInfo("[ask] prefab 没有 choose，作答面板不可用。");
                return;
            }
            AskPanel ap = _chooseRoot.GetComponent<AskPanel>();
            if (ap == null) ap = _chooseRoot.gameObject.AddComponent<AskPanel>();
            if (!ap.Bind(_chooseRoot))
            {
                Plugin.Log.LogWarning("[ask] choose/answer-grop 结构不完整，作答面板不可用。");
                _chooseRoot.gameObject.SetActive(false);
                return;
            }
            // These handlers restore the input slot before passing each outcome on to this
            // window's own events.
            ap.Completed += OnAskCompleted;
            ap.Cancelled += OnAskCancelled;
            ap.ConfirmationChosen += OnConfirmationChosen;
            _askPanel = ap;
            _chooseRoot.gameObject.SetActive(false);
        }

        public bool ShowAsk(System.Collections.Generic.List<AskQuestion> questions)
        {
            // Returns false for null or empty questions, or while a question or confirmation is
            // already showing.
            if (_askPanel == null || questions == null || questions.Count == 0) return false;
            if (_askPanel.IsShowing) return false;
            // Opening the window can fail, so IsOpen is checked again before anything is shown.
            if (!IsOpen) SetOpen(true);
            if (!IsOpen) return false;
            // The tool menu is closed, the focus request set by RestoreInputFocus is cleared and
            // the input is blurred. Then the panel takes over the input's slot.
            HideToolMenu();
            _wantInputFocus = false;
            BlurInput();
            _askPanel.Show(questions);
            BeginBottomReplacement(_chooseRoot);
            return true;
        }

        public void HideAsk()
        {
            // Hides the panel and restores the input even when no panel is bound.
            if (_askPanel != null) _askPanel.Hide();
            EndBottomReplacement();
        }

        public void CancelAsk()
        {
            // Only cancels a panel that is showing. The input slot comes back through
            // OnAskCancelled when the panel raises Cancelled.
            if (_askPanel != null && _askPanel.IsShowing) _askPanel.Cancel();
        }

        // A user-confirmation request. Returns false when it cannot be shown,
        // so the caller can refuse rather than block forever.
        public bool ShowConfirmation(string title, string details)
        {
            // Shares the ask panel, so it is refused while a question or another confirmation is
            // up.
            if (_askPanel == null || _askPanel.IsShowing) return false;
            if (!IsOpen) SetOpen(true);
            if (!IsOpen) return false;
            HideToolMenu();
            _wantInputFocus = false;
            BlurInput();
            _askPanel.ShowConfirmation(title, details);
            BeginBottomReplacement(_chooseRoot);
            return true;
        }

        public bool ConfirmationShowing
        {
            // True only while the panel is in its confirmation mode, not while it shows ordinary
            // questions.
            get { return _askPanel != null && _askPanel.IsConfirming; }
        }

        private void BeginBottomReplacement(RectTransform panel)
        {
            // Hides the input and shows the given panel in its place. The panel is remembered so
            // EndBottomReplacement can hide it again.
            if (panel == null) return;
            if (_inputRoot != null) _inputRoot.gameObject.SetActive(false);
            _bottomReplacement = panel;
            panel.gameObject.SetActive(true);
            RebuildBottomLayout();
        }

        private void EndBottomReplacement()
        {
            // Safe to call when nothing is replacing the input; it still shows the input and
            // rebuilds the layout.
            if (_bottomReplacement != null) _bottomReplacement.gameObject.SetActive(false);
            _bottomReplacement = null;
            if (_inputRoot != null) _inputRoot.gameObject.SetActive(true);
            RebuildBottomLayout();
        }

        private void RebuildBottomLayout()
        {
            // The rebuild is skipped while the column is inactive. ForceUpdateCanvases then
            // applies the new sizes in the same frame.
            if (_bottomColumn == null || !_bottomColumn.gameObject.activeInHierarchy) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_bottomColumn);
            Canvas.ForceUpdateCanvases();
        }

        private void OnAskCompleted(System.Collections.Generic.List<AskAnswer> answers)
        {
            // The input is restored before AskCompleted fires, so subscribers see the normal
            // bottom layout.
            EndBottomReplacement();
            if (AskCompleted != null) AskCompleted(answers);
        }

        private void OnAskCancelled() { EndBottomReplacement(); if (AskCancelled != null) AskCancelled(); }
        private void OnConfirmationChosen(bool accepted) { EndBottomReplacement(); if (ConfirmationChosen != null) ConfirmationChosen(accepted); }

        // 清空工具目录（不影响菜单开关）：目录变成空、未就绪，菜单若开着重绘成
        // “加载中…”。
        public void ClearToolCatalog()
        {
            // Marks the catalog as not loaded, so an open menu redraws with the loading text
            // instead of the empty text.
            _toolCatalog.Clear();
            _toolCatalogLoaded = false;
            if (_toolMenuOpen) RefreshToolMenu();
        }

        public void SetToolCatalog(System.Collections.Generic.IEnumerable<ToolMenuItem> items)
        {
            // Entries that are null or have no name are skipped. A missing label is filled from
            // ToolNames on the passed item itself.
            _toolCatalog.Clear();
            if (items != null)
            {
                foreach (ToolMenuItem item in items)
                {
                    if (item == null || string.IsNullOrEmpty(item.Name)) continue;
                    if (string.IsNullOrEmpty(item.Label)) item.Label = ToolNames.Label(item.Name);
                    _toolCatalog.Add(item);
                }
            }
            // An empty list still counts as loaded, so the menu shows the empty text rather than
            // the loading text.
            _toolCatalogLoaded = true;
            if (_toolMenuOpen) RefreshToolMenu();
            else if (_toolMenuEmpty != null && _toolCatalog.Count == 0) _toolMenuEmpty.text = Strings.Get("tool.menu.empty");
        }

        internal System.Collections.Generic.List<ToolMenuItem> GetToolCatalog()
        {
            // Returns a new list holding the same item objects, so callers cannot add to or remove
            // from the catalog.
            return new System.Collections.Generic.List<ToolMenuItem>(_toolCatalog);
        }

        // Infer the current invocation without opening the visual menu or
        // mutating the draft.
        public string GetRequiredTool(string text)
        {
            // Example: "/search foo" gives the token "search" with tokenEnd 7, where a space
            // follows. A catalog entry whose name or label equals the token, ignoring case, makes
            // this return that entry's Name. A lone "/" gives an empty token and returns null.
            string token;
            int tokenEnd;
            if (!TryLeadingSlashToken(text, out token, out tokenEnd)) return null;
            if (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd])) return null;
            if (string.IsNullOrEmpty(token)) return null;

            for (int i = 0; i < _toolCatalog.Count; i++)
            {
                ToolMenuItem item = _toolCatalog[i];
                if (string.Equals(item.Name, token, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Label, token, StringComparison.OrdinalIgnoreCase))
                    return item.Name;
            }
            return null;
        }

        private void ToggleToolMenu()
        {
            // Closing removes a lone "/", the same text that opening inserts into an empty input.
            if (_toolMenu == null) return;
            if (_toolMenuOpen)
            {
                HideToolMenu();
                if (_input != null && _input.text == "/") SetInputText(string.Empty, 0);
                return;
            }

            string current = _input != null ? (_input.text ?? string.Empty) : string.Empty;
            // On empty input "/" is inserted with the caret at 1. SetInputText suppresses the
            // change event, so the menu is shown explicitly below.
            if (current.Length == 0)
            {
                SetInputText("/", 1);
                _toolFilter = string.Empty;
            }
            else
            {
                string token;
                int tokenEnd;
                // The filter is the token only when the whole text is the token. For example "/se"
                // gives the filter "se", while "/se x" gives an empty filter.
                if (TryLeadingSlashToken(current, out token, out tokenEnd) && tokenEnd == current.Length)
                    _toolFilter = token;
                else
                    _toolFilter = string.Empty;
            }
            _toolSelected = 0;
            ShowToolMenu();
            // Keeps typing in the input, so further keys edit the filter.
            FocusInput();
        }

        private void OnInputValueChanged(string value)
        {
            // A manual edit away from the armed draft ends the draft state.
            if (_draftRestoreArmed && value != _draftInput) _draftRestoreArmed = false;

            // Ignores writes made through SetInputText, and any edits while the window is closed.
            if (_suppressToolMenuEvents || !IsOpen) return;
            string current = value ?? string.Empty;
            string token;
            int tokenEnd;
            // Example: "/w" opens the menu filtered by "w" with the first row selected. "/w "
            // fails the end check, so an open menu closes.
            if (TryLeadingSlashToken(current, out token, out tokenEnd) && tokenEnd == current.Length)
            {
                _toolFilter = token;
                _toolSelected = 0;
                ShowToolMenu();
            }
            else if (_toolMenuOpen)
            {
                HideToolMenu();
            }
        }

        /// <summary>
        /// Skips only spaces and tabs before the slash. The token runs from just after the slash to
        /// the first whitespace. Example: in "  /find x" the slash is at 2, end stops at 7, the
        /// token is "find" and tokenEnd is 7.
        /// </summary>
        private static bool TryLeadingSlashToken(string text, out string token, out int tokenEnd)
        {
            token = null;
            tokenEnd = -1;
            if (string.IsNullOrEmpty(text)) return false;
            int i = 0;
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
            if (i >= text.Length || text[i] != '/') return false;
            int end = i + 1;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            token = text.Substring(i + 1, end - i - 1);
            tokenEnd = end;
            return true;
        }

        private void ShowToolMenu()
        {
            // Refuses while the window is closed. SetAsLastSibling draws the menu above its
            // siblings.
            if (_toolMenu == null || !IsOpen) return;
            _toolMenuOpen = true;
            _toolMenu.gameObject.SetActive(true);
            _toolMenu.SetAsLastSibling();
            RefreshToolMenu();
        }

        private void HideToolMenu()
        {
            _toolMenuOpen = false;
            if (_toolMenu != null) _toolMenu.gameObject.SetActive(false);
        }

        private void RefreshToolMenu()
        {
            // Rebuilds the visible list from the catalog and filter, then reuses pooled rows. Rows
            // beyond the match count are deactivated, not destroyed.
            if (_toolContent == null || _toolRowTemplate == null) return;
            _toolVisible.Clear();
            for (int i = 0; i < _toolCatalog.Count; i++)
            {
                ToolMenuItem item = _toolCatalog[i];
                if (item.Matches(_toolFilter)) _toolVisible.Add(item);
            }
            int count = _toolVisible.Count;
            EnsureToolRows(count);
            for (int i = 0; i < _toolRows.Count; i++)
            {
                ToolRowView row = _toolRows[i];
                bool used = i < count;
                row.Go.SetActive(used);
                if (!used) continue;
                ToolMenuItem item = _toolVisible[i];
                if (row.Label != null) row.Label.text = item.Label ?? ToolNames.Label(item.Name);
                if (row.Command != null)
                    row.Command.text = "/" + item.Name;
                if (row.Description != null) row.Description.text = string.IsNullOrEmpty(item.Description) ? item.Name : item.Description;
                // Each click listener captures its own copy of the name. Old listeners are removed
                // first, because the pooled rows are reused on every refresh.
                string toolName = item.Name;
                row.Button.onClick.RemoveAllListeners();
                row.Button.onClick.AddListener(() => SelectTool(toolName));
            }
            // Clamps the selection to the new count. For example, a selection of 5 with 3 matches
            // becomes 2, and no matches gives -1.
            if (_toolSelected >= count) _toolSelected = Mathf.Max(0, count - 1);
            if (count == 0) _toolSelected = -1;

            if (_toolMenuEmpty != null)
            {
                // Shows the empty text once the catalog is loaded and the loading text before
                // that.
                _toolMenuEmpty.text = _toolCatalogLoaded ? Strings.Get("tool.menu.empty") : Strings.Get("tool.menu.loading");
                _toolMenuEmpty.gameObject.SetActive(count == 0);
            }
            if (_toolScrollbar != null) _toolScrollbar.SetActive(count > 1);
            if (_toolContent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_toolContent);
            UpdateToolSelection(true);
        }

        private void EnsureToolRows(int count)
        {
            // The pool only grows; clones are placed under the content and kept for later
            // refreshes.
            while (_toolRows.Count < count)
            {
                GameObject go = UnityEngine.Object.Instantiate(_toolRowTemplate.gameObject, _toolContent);
                go.name = "tool-row";
                go.SetActive(true);
                RectTransform rt = go.transform as RectTransform;
                if (rt != null) rt.localScale = Vector3.one;

                ToolRowView row = new ToolRowView();
                row.Go = go;
                row.Button = go.GetComponent<Button>();
                row.Bg = go.transform.Find("bg") != null ? go.transform.Find("bg").GetComponent<Image>() : null;
                row.Label = go.transform.Find("label") != null ? go.transform.Find("label").GetComponent<Text>() : null;
                row.Command = go.transform.Find("command") != null ? go.transform.Find("command").GetComponent<Text>() : null;
                row.Description = go.transform.Find("description") != null ? go.transform.Find("description").GetComponent<Text>() : null;
                // A template without a Button gets one with a color tint on its bg image, so the
                // selection colors below still apply.
                if (row.Button == null)
                {
                    row.Button = go.AddComponent<Button>();
                    row.Button.transition = Selectable.Transition.ColorTint;
                    if (row.Bg != null) row.Button.targetGraphic = row.Bg;
                }
                _toolRows.Add(row);
            }
        }

        private void UpdateToolSelection(bool scrollToSelected)
        {
            // Every row's colors are rewritten on each call. Only the selected row gets the tinted
            // normal color; the others get an almost transparent one.
            for (int i = 0; i < _toolRows.Count; i++)
            {
                ToolRowView row = _toolRows[i];
                if (row.Button == null) continue;
                ColorBlock cb = row.Button.colors;
                cb.fadeDuration = 0.06f;
                cb.highlightedColor = new Color(0.353f, 0.749f, 1f, 0.28f);
                cb.pressedColor = new Color(0.353f, 0.749f, 1f, 0.38f);
                cb.selectedColor = new Color(0.353f, 0.749f, 1f, 0.22f);
                cb.normalColor = i == _toolSelected
                    ? new Color(0.353f, 0.749f, 1f, 0.22f)
                    : new Color(1f, 1f, 1f, 0.015f);
                row.Button.colors = cb;
            }
            if (scrollToSelected && _toolScroll != null && _toolVisible.Count > 0 && _toolSelected >= 0)
            {
                // Maps the selection onto the scroll range, where 1 is the top. With 5 rows, index
                // 0 gives 1, index 2 gives 0.5 and index 4 gives 0.
                float v = _toolVisible.Count <= 1 ? 1f : 1f - (float)_toolSelected / (float)(_toolVisible.Count - 1);
                _toolScroll.verticalNormalizedPosition = Mathf.Clamp01(v);
            }
        }

        private void MoveToolSelection(int delta)
        {
            if (!_toolMenuOpen || _toolVisible.Count == 0) return;
            // Wraps around. With 4 rows, a selection of 0 and a delta of -1 gives (0 - 1 + 4) % 4
            // = 3.
            _toolSelected = (_toolSelected + delta + _toolVisible.Count) % _toolVisible.Count;
            UpdateToolSelection(true);
        }

        private void SelectHighlightedTool()
        {
            // Does nothing when no row is selected (-1).
            if (_toolSelected >= 0 && _toolSelected < _toolVisible.Count)
                SelectTool(_toolVisible[_toolSelected].Name);
        }

        private void SelectTool(string name)
        {
            // Replaces any leading slash token and keeps the rest of the text. Example: "/se
            // hello" becomes "/search hello", and "hello" becomes "/search hello". The caret goes
            // to the end.
            if (_input == null || string.IsNullOrEmpty(name)) return;
            string prefix = "/" + name + " ";
            string current = _input.text ?? string.Empty;
            string next;
            int slashTokenEnd;
            string ignored;
            if (TryLeadingSlashToken(current, out ignored, out slashTokenEnd))
            {
                string rest = slashTokenEnd < current.Length ? current.Substring(slashTokenEnd).TrimStart() : string.Empty;
                next = prefix + rest;
            }
            else
            {
                next = prefix + current.TrimStart();
            }

            SetInputText(next, next.Length);
            HideToolMenu();
            FocusInput();
            Plugin.Log.LogInfo("[工具] 已插入命令 " + prefix.TrimEnd() + "（" + Strings.Get("tool.menu.required", ToolNames.Label(name)) + "）");
        }

        private void SetInputText(string value, int caret)
        {
            if (_input == null) return;
            // The flag stops OnInputValueChanged from reacting to this write. It is reset in
            // finally, even if setting the text throws.
            _suppressToolMenuEvents = true;
            try
            {
                _input.text = value ?? string.Empty;
                // The caret is clamped to the text length. Anchor and focus are set to the same
                // point, so no text is left selected.
                int p = Mathf.Clamp(caret, 0, _input.text != null ? _input.text.Length : 0);
                _input.caretPosition = p;
                _input.selectionAnchorPosition = p;
                _input.selectionFocusPosition = p;
                // Failures from CalculateColorText are ignored, so the label update still runs.
                try { _input.CalculateColorText(true); } catch { }
                _input.ForceLabelUpdate();
            }
            finally
            {
                _suppressToolMenuEvents = false;
            }
        }

        // --- 输入框焦点 -------------------------------------------------------
        // 标记需要输入焦点，并通过 EventSystem 选中输入框。
        private void RestoreInputFocus()
        {
            // Records that the input wants focus, and only selects the input through the
            // EventSystem when it is not already selected.
            if (_input == null) return;
            _wantInputFocus = true;
            EventSystem es = EventSystem.current;
            GameObject inputGo = _input.gameObject;
            if (es != null && es.currentSelectedGameObject != inputGo)
                es.SetSelectedGameObject(inputGo);
        }
    }
}
