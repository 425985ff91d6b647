/*
 * Manages the chat window's history, per-frame input handling and input toolbar. When the oldest
 * line is dropped, the tool blocks, items and thinking-block references under its GameObject go
 * with it, and the `_streamItem` index is kept pointing at the same item. `CaptureTemplates` keeps
 * one user, assistant and reply template from the prefab's `example-*` children and destroys the
 * rest. `Tick` runs every frame and does the real work of the event handlers: an Enter press only
 * sets `_submitPending`, and `Tick` later calls `SubmitPendingInput`, which raises `KeySubmitted`
 * or `Submitted`. `_dirty` is turned into one `Render` plus a few frames of scroll-to-bottom, and
 * `_wantInputFocus` makes `Tick` retry `ApplyFocus`. The toolbar buttons open the game's icon and
 * colour pickers above the window, insert the result into `_input`, and then restore focus.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DallaTor.Game;
using DallaTor.I18n;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Removes `_lines[0]`. If it is a block line with a GameObject, every later line whose
        /// object is that object or nested under it is removed too. For example, [A block, B under
        /// A, C elsewhere] becomes [C]. Owned tool blocks and items are purged next, and then the
        /// object is destroyed.
        /// </summary>
        private void RemoveOldestLine()
        {
            // An empty history is a no-op.
            if (_lines.Count == 0) return;
            Line removed = _lines[0];
            if (removed.Block != null)
            {
                ForgetBlock(removed.Block);
            }
            if (removed.Kind == LineKind.Block && removed.Go != null)
            {
                Transform removedRoot = removed.Go.transform;
                // Walks backwards so `RemoveAt` never shifts an index not yet visited. It stops at
                // 1 because index 0 is the removed line itself, which is taken out last by the
                // final `RemoveAt(0)`.
                for (int i = _lines.Count - 1; i >= 1; i--)
                {
                    Line child = _lines[i];
                    if (child.Go == null)
                    {
                        continue;
                    }
                    // A line counts as inside if it shares the removed object or its transform is
                    // a descendant of it.
                    bool inside = child.Go == removed.Go || child.Go.transform.IsChildOf(removedRoot);
                    if (!inside)
                    {
                        continue;
                    }
                    if (child.Block != null)
                    {
                        ForgetBlock(child.Block);
                    }
                    _lines.RemoveAt(i);
                }
            }
            // Runs before `Destroy`, while the hierarchy is still in place, so the `IsChildOf`
            // tests in `RemoveItemsUnder` can find the descendants.
            RemoveItemsUnder(removed.Go);
            if (removed.Go != null)
            {
                UnityEngine.Object.Destroy(removed.Go);
            }
            _lines.RemoveAt(0);
        }

        /// <summary>
        /// Purges state tied to a GameObject subtree in two steps. First, `_toolBlocks` entries
        /// whose block is null, has no object, or sits at or under `go` are collected, then removed
        /// after the loop, because a Dictionary cannot change while it is being enumerated. Second,
        /// `_items` is walked backwards, dropping matching items and any item whose object is
        /// already gone. `_streamItem` is decremented when an earlier index is removed and set to
        /// -1 when the streaming item itself goes. For example, with `_streamItem` 5, removing item
        /// 2 makes it 4.
        /// </summary>
        private void RemoveItemsUnder(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            Transform removedRoot = go.transform;
            var staleToolIds = new List<string>();
            foreach (KeyValuePair<string, Block> pair in _toolBlocks)
            {
                GameObject blockGo = pair.Value != null ? pair.Value.Go : null;
                // Unity's overloaded `==` reports destroyed objects as null, so entries whose
                // block object was already destroyed are also treated as stale.
                if (blockGo == null || blockGo == go || blockGo.transform.IsChildOf(removedRoot))
                {
                    staleToolIds.Add(pair.Key);
                }
            }
            foreach (string id in staleToolIds)
            {
                _toolBlocks.Remove(id);
            }

            for (int i = _items.Count - 1; i >= 0; i--)
            {
                GameObject itemGo = _items[i].Go;
                // Items whose object is already gone are dropped whatever subtree is being
                // removed, so one call also clears leftovers.
                if (itemGo == null)
                {
                    _items.RemoveAt(i);
                    if (_streamItem > i)
                    {
                        _streamItem--;
                    }
                    continue;
                }
                if (itemGo == go || itemGo.transform.IsChildOf(removedRoot))
                {
                    // 同步把 Item 一并丢掉，并释放它引用的思考块。
                    ReplyView roundView = _items[i].Reply;
                    if (roundView != null)
                    {
                        // Each thinking block the reply view holds is released before the item is
                        // dropped, back to front.
                        for (int tb = roundView.ThinkingBlocks.Count - 1; tb >= 0; tb--)
                        {
                            RemoveBlockReference(roundView.ThinkingBlocks[tb]);
                        }
                    }
                    _items.RemoveAt(i);
                    if (_streamItem == i) { _streamItem = -1; }
                    else if (_streamItem > i) { _streamItem--; }
                }
            }
        }

        /// <summary>
        /// Reads the direct children of `content` named `example-*`. An exact `example-reply`
        /// becomes the reply template, and a later duplicate would replace it. User and assistant
        /// templates are only assigned while still null, so the first match in child order wins.
        /// Every other `example-*` child is destroyed, and the kept templates are deactivated so
        /// they stay hidden but can still be cloned. With no content, nothing changes.
        /// </summary>
        private void CaptureTemplates(RectTransform content)
        {
            if (content == null) return;
            // 先收集 example-* 再统一 Destroy，避免迭代时改父子关系。
            var examples = new List<GameObject>();
            foreach (Transform child in content)
            {
                // Children outside the `example-` prefix are ignored and never destroyed.
                if (child.name == null || !child.name.StartsWith("example-"))
                    continue;
                examples.Add(child.gameObject);
                if (child.name == "example-reply")
                    _replyTemplate = child as RectTransform;
                else if (_userTemplate == null && child.name.StartsWith("example-user"))
                {
                    // 跳过 bubble 的 LayoutElement.preferredWidth 固定为正值的那条变体：
                    // 当成模板会让每条消息都被框死成固定宽度。
                    Transform bubble = FindNamed(child, "bubble");
                    var le = bubble != null ? bubble.GetComponent<LayoutElement>() : null;
                    // Unity's `LayoutElement` uses a negative `preferredWidth` for unset, so a
                    // bubble with no `LayoutElement` or a non-positive width is acceptable.
                    if (le == null || le.preferredWidth <= 0f)
                        _userTemplate = child as RectTransform;
                }
                else if (_assistantTemplate == null && child.name.StartsWith("example-assistant"))
                    _assistantTemplate = child as RectTransform;
            }
            // If every user variant had a fixed bubble width, the first `example-user` child is
            // taken anyway rather than having no user template.
            if (_userTemplate == null)
            {
                foreach (GameObject c in examples)
                {
                    if (c.name.StartsWith("example-user"))
                    {
                        _userTemplate = c.transform as RectTransform;
                        break;
                    }
                }
            }
            // The templates are compared by transform so they survive. Collecting first and
            // destroying afterwards avoids changing the children of `content` while iterating
            // them.
            foreach (GameObject c in examples)
            {
                if (_userTemplate != null && c.transform == _userTemplate) continue;
                if (_assistantTemplate != null && c.transform == _assistantTemplate) continue;
                if (_replyTemplate != null && c.transform == _replyTemplate) continue;
                UnityEngine.Object.Destroy(c);
            }
            // Deactivated so the templates never render as messages themselves.
            if (_userTemplate != null) _userTemplate.gameObject.SetActive(false);
            if (_assistantTemplate != null) _assistantTemplate.gameObject.SetActive(false);
            if (_replyTemplate != null) _replyTemplate.gameObject.SetActive(false);
            // For the assistant side the reply template is reported first, with the assistant
            // template as the fallback; "none" means plain text is used.
            Plugin.Log.LogInfo($"[UI] 消息模板：用户={(_userTemplate != null ? _userTemplate.name : "无（退化为裸文本）")}，助手={(_replyTemplate != null ? _replyTemplate.name : _assistantTemplate != null ? _assistantTemplate.name : "无（退化为裸文本）")}");
        }

        // ---------- 生命周期 ----------

        /// <summary>插件要卸载时整体销毁这个窗口。</summary>
        public void Destroy()
        {
            // Any exception from destroying the root is swallowed so that `Reset` below is still
            // reached.
            if (_root != null)
            {
                try { UnityEngine.Object.Destroy(_root); } catch { }
            }
            Reset();
        }

        // ---------- Tick / 输入 ----------

        public void Tick()
        {
            // Without a built root nothing runs. After this, the order matters: scale and
            // tip-layer upkeep run even while hidden, and the input work only runs while visible.
            if (_root == null) return;
            // 宿主画布 scaleFactor 变化后跟着重算一次。
            if (_hostCanvas != null && !Mathf.Approximately(Mathf.Max(0.01f, _hostCanvas.scaleFactor), _canvasScale))
                ApplyHostScaleAndLayer();
            // `_tipLayerTick` is pre-incremented on every tick with a root, so
            // `NativeTipLayer.Ensure` runs on the 60th, 120th and later ticks.
            if ((++_tipLayerTick % 60) == 0)
                NativeTipLayer.Ensure(GameRefs.UiRoot);
            // 不可见时只停绘制。
            if (!ViewVisible) return;

            // 打开时按 ESC 关窗（录 API Key 时除外），并吃掉这次 ESC。
            if (IsOpen && !_keyEntryMode && VFInput.escape)
            {
                // The escape is consumed so the game does not also react to it, and the return
                // skips the rest of this frame's work.
                VFInput.UseEscape();
                SetOpen(false);
                return;
            }

            // 镜像「模型页」的下拉（得靠轮询）。
            ModelSettingsTab.Watch();

            // 打开时每帧续写「正在文字输入」，让游戏别把按键当作操作。
            if (IsOpen) { GameRefs.SetTextInputActive(true); }

            // Both combo texts are re-checked every open frame.
            if (IsOpen) { EnsureThinkingComboText(); }
            if (IsOpen) { EnsureModelComboText(); }

            // 没焦点时按回车：把焦点抢回输入框。
            if (IsOpen && !InputFocused && Input.GetKeyDown(KeyCode.Return))
            {
                // Return while the input is unfocused only takes the focus back; it does not
                // submit.
                FocusInput();
            }

            // 需要焦点但被别处拿走了：每帧再争。
            if (IsOpen && _wantInputFocus && _input != null && !_input.isFocused)
            {
                // Retried every frame until the input reports focus, because other UI can take
                // focus away after a single attempt.
                ApplyFocus();
            }

            // 输入框获得焦点后收一次光标。
            if (IsOpen && _input != null && _input.isFocused)
            {
                // `_caretPrimed` is cleared whenever focus is lost or the text changes, so
                // `PrimeInputCaret` runs once per focus gain or edit.
                if (!_caretPrimed)
                {
                    PrimeInputCaret();
                }
            }
            else
            {
                _caretPrimed = false;
            }

            // Because of `&&`, `_iconMapTick` only advances while open, so the mappings are
            // checked every 30th open frame.
            if (IsOpen && (++_iconMapTick % 30) == 0)
                EnsureIconMappings();

            // 发送交给输入框收尾之后执行。
            if (_submitPending)
            {
                // The flag is cleared before submitting, so one Enter press yields at most one
                // submission even if the handler fails.
                _submitPending = false;
                SubmitPendingInput();
            }

            // 文本改动合批，一帧刷新一次。
            if (_dirty)
            {
                _dirty = false;
                // Read before `Render`, which clears `_suppressAutoScrollOnce`. When suppression
                // was set, no extra scroll frames are queued. Otherwise at least two follow-up
                // frames scroll to the bottom, and `Max` keeps a larger pending count.
                bool keepBottom = _suppressAutoScrollOnce;
                Render();
                if (!keepBottom) _scrollBottomFrames = Mathf.Max(_scrollBottomFrames, 2);
            }

            if (_scrollBottomFrames > 0)
            {
                // Decrements and then scrolls, so a count of 2 scrolls on this frame and the next.
                --_scrollBottomFrames;
                ScrollToBottom();
            }

            // Runs after rendering on every open frame.
            if (IsOpen) { EnsureInputCharColorHeadroom(); }

            // 文本变了：重新收光标；首次输入时补绑一次文字材质。
            if (IsOpen && _input != null && _input.text != _lastInputText)
            {
                // A text change is detected by comparing with the last seen text. The material
                // rebind happens only for the first non-empty text, because `_textMaterialRebound`
                // is never cleared here.
                _lastInputText = _input.text;
                _caretPrimed = false;
                if (!string.IsNullOrEmpty(_input.text) && !_textMaterialRebound)
                {
                    _textMaterialRebound = true;
                    RebindInputTextMaterial(_input.textComponent, "首次输入");
                }
            }
        }

        /// <summary>
        /// Writes the sanitized stream buffer into the label of the streaming item. The bounds
        /// check covers `_streamItem` being -1 or stale after removals. Then it either consumes the
        /// one-shot scroll suppression or scrolls to the bottom.
        /// </summary>
        private void Render()
        {
            if (_streamItem >= 0 && _streamItem < _items.Count)
            {
                Item cur = _items[_streamItem];
                if (cur.Label != null) cur.Label.text = SanitizeRichText(_stream.ToString());
            }

            if (_suppressAutoScrollOnce)
            {
                _suppressAutoScrollOnce = false;
                return;
            }
            ScrollToBottom();
        }


        private void ScrollToBottom()
        {
            if (_scroll == null)
            {
                return;
            }
            // For a ScrollRect, a vertical normalized position of 0 is the bottom of the content.
            _scroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// 内容高度变化后重建一次布局再把滚动条拉到底，之后再补两帧滚到底（布局有时要两帧才落定）。
        /// </summary>
        private void ScrollToBottomAfterContentChange()
        {
            if (_scroll == null)
            {
                return;
            }
            // The layout is rebuilt first so the scroll position is computed against the new
            // content height.
            RebuildLayout();
            ScrollToBottom();
            _scrollBottomFrames = 2;
        }

        // ---------- 自定义 API Key 输入框 ----------

        /// <summary>切到「输入 API Key」模式：激活输入框、密码显示、换占位提示。没 key 时会弹这个。</summary>
        public void EnterKeyEntry(string? reason)
        {
            // Without an input field, key mode cannot be entered at all.
            if (_input == null)
            {
                return;
            }
            // Captured before the flag is set, so the prompt is appended only when switching into
            // key mode. Repeat calls only clear the field and reset the status and focus.
            bool entering = !_keyEntryMode;
            _keyEntryMode = true;
            _input.contentType = InputField.ContentType.Password;
            _input.characterLimit = 0; // 取消字符限制，key 要完整粘下来
            // Any half-typed chat text is discarded so it is not submitted as a key.
            _input.text = string.Empty;
            if (_input.placeholder is Text ph)
            {
                ph.text = Strings.Get("key.placeholder");
            }
            if (entering)
            {
                // A non-empty reason goes on its own line above the standard key prompt.
                string msg = string.IsNullOrEmpty(reason)
                    ? Strings.Get("key.prompt")
                    : $"{reason}\n{Strings.Get("key.prompt")}";
                AppendSystem(msg);
            }
            SetStatus(Strings.Get("status.needkey"), _textDim);
            FocusInput();
        }

        /// <summary>退出 key 模式（恢复普通输入框）。</summary>
        public void ExitKeyEntry()
        {
            if (_input == null)
            {
                return;
            }
            // Calling this outside key mode does nothing, so the "key saved" system line appears
            // only once per key entry.
            if (!_keyEntryMode)
            {
                return;
            }
            _keyEntryMode = false;
            _input.contentType = InputField.ContentType.Standard;
            _input.text = string.Empty;
            if (_input.placeholder is Text ph)
            {
                // The placeholder text captured from the prefab is restored if present; otherwise
                // the localized default is used.
                ph.text = _authoredPlaceholder ?? Strings.Get("input.placeholder");
            }
            AppendSystem(Strings.Get("key.saved"));
        }

        // ---------- 输入框提交 ----------

        /// <summary>回车处理：没按住换行修饰键 ⇒ 延后发送；按住时只换行，
        /// 若上一行以复选框「[-]」/「[+]」开头，就在新行行首补一个「[-]」。</summary>
        private void OnInputNewLine(string text, int newlineIndex)
        {
            // 只有 Ctrl/Cmd+Enter 才换行，其余回车都是发送。
            bool newlineModifierHeld = IsNewlineModifierHeld();
            // Without Ctrl or Command held, the Enter press only requests a submit, which `Tick`
            // performs on a later frame.
            if (!newlineModifierHeld)
            {
                _submitPending = true;
                return;
            }

            try
            {
                // A newline at index 0 has no previous line to inspect.
                if (_input == null || newlineIndex <= 0)
                {
                    return;
                }
                string cur = _input.text;
                if (string.IsNullOrEmpty(cur))
                {
                    return;
                }
                // This is the index just after the previous newline, or 0 when there is none,
                // because `LastIndexOf` returns -1. For "[-] buy\n" with `newlineIndex` 7,
                // `lineStart` is 0.
                int lineStart = cur.LastIndexOf('\n', newlineIndex - 1) + 1;
                // The previous line needs at least three characters for a `[x]` prefix before the
                // newline.
                if (lineStart + 3 > newlineIndex)
                {
                    return;
                }
                if (cur[lineStart] != '[' || cur[lineStart + 2] != ']')
                {
                    return;
                }
                if (cur[lineStart + 1] != '-' && cur[lineStart + 1] != '+')
                {
                    return;
                }
                // The caret is placed just after the newline so `Append` writes at the start of
                // the new line. It is then moved past the three inserted characters: in the
                // example, from 8 to 11.
                _input.selectionFocusPosition = _input.selectionAnchorPosition = newlineIndex + 1;
                _input.Append("[-]");
                _input.selectionFocusPosition = _input.selectionAnchorPosition = newlineIndex + 1 + "[-]".Length;
                // Recomputes colours and refreshes the label so the inserted text is shown at
                // once.
                _input.CalculateColorText(true);
                _input.ForceLabelUpdate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("自动续写复选框失败：" + e.Message);
            }
        }

        /// <summary>
        /// Ctrl or Command on either side of the keyboard counts as the newline modifier.
        /// </summary>
        private static bool IsNewlineModifierHeld()
        {
            return Input.GetKey(KeyCode.LeftControl)
                || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftCommand)
                || Input.GetKey(KeyCode.RightCommand);
        }

        private void SubmitPendingInput()
        {
            if (_input == null)
            {
                return;
            }
            // The text is trimmed, so leading or trailing whitespace never reaches either event,
            // API keys included.
            string raw = _input.text;
            string text = raw != null ? raw.Trim() : string.Empty;
            // 先清空，再 DeactivateInputField 收焦点。
            _input.text = string.Empty;
            // Whitespace-only input just clears the box and keeps focus, because deactivation is
            // skipped.
            if (text.Length == 0)
            {
                return;
            }

            // Focus is released only for a real submission.
            _input.DeactivateInputField(true);

            try
            {
                // Key mode routes the text to `KeySubmitted` instead of the chat. Exceptions from
                // either handler are logged here rather than escaping into `Tick`.
                if (_keyEntryMode)
                {
                    KeySubmitted?.Invoke(text);
                }
                else
                {
                    Submitted?.Invoke(text);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"提交失败：{e}");
            }
        }
        // ---------- 设置按钮 ----------

        /// <summary>把预制件里的设置按钮接到「打开游戏设置窗口 · 模型页」。</summary>
        private void WireSettingsButton(RectTransform panel)
        {
            // Looks for a setting button or a menu button at several candidate paths relative to
            // the panel.
            Transform btn = FindNode(panel,
                "panel-bg/btn-box/setting-wnd-btn", "btn-box/setting-wnd-btn", "setting-wnd-btn",
                "panel-bg/btn-box/menu-wnd-btn",    "btn-box/menu-wnd-btn",    "menu-wnd-btn");
            if (btn == null)
            {
                Plugin.Log.LogWarning("prefab 里没有设置按钮（setting-wnd-btn / menu-wnd-btn）。");
                return;
            }

            // 设置按钮上遗留的 UIGenericMenuButton 只会带来空菜单和假提示，摘掉。
            Component stale = btn.GetComponent("UIGenericMenuButton");
            if (stale != null)
            {
                UnityEngine.Object.Destroy(stale);
                Plugin.Log.LogInfo("[设置] 已摘掉设置按钮上遗留的 UIGenericMenuButton（空菜单 + 假提示）。");
            }

            // The game's `UIButton` is preferred and is searched in children including inactive
            // ones. The return stops a Unity Button listener from also being added.
            var uiButton = btn.GetComponentInChildren<UIButton>(true);
            if (uiButton != null)
            {
                uiButton.onClick += _ => OnSettingsButtonClicked();
                SetSettingsTip(uiButton);
                Plugin.Log.LogInfo($"[设置] 设置按钮已接到 UIButton（{uiButton.name}），点击 → 设置 · 模型页。");
                return;
            }

            // Fallback path. If there is no Unity Button either, a fully transparent
            // raycast-target Image is added as the Button's graphic so the node can receive
            // clicks.
            var unity = btn.GetComponent<Button>();
            if (unity == null)
            {
                var img = btn.gameObject.GetComponent<Image>();
                if (img == null)
                {
                    img = btn.gameObject.AddComponent<Image>();
                }
                img.color = new Color(0f, 0f, 0f, 0f);
                img.raycastTarget = true;
                unity = btn.gameObject.AddComponent<Button>();
                unity.targetGraphic = img;
                Plugin.Log.LogInfo("[设置] 设置按钮没有 Button/UIButton，已在运行期补上透明命中层。");
            }

            unity.onClick.AddListener(OnSettingsButtonClicked);
            Plugin.Log.LogInfo("[设置] 设置按钮已接到 Unity Button，点击 → 设置 · 模型页。");
        }

        /// <summary>给设置按钮接上明细 tip（游戏的 tips 机制）。复用预制件
        /// 预填的 corner，没有才给 9。</summary>
        private static void SetSettingsTip(UIButton button)
        {
            try
            {
                // The tip settings are edited and then assigned back before `UpdateTip`, so the
                // button picks up the new title and text.
                UIButton.TipSettings tips = button.tips;
                tips.tipTitle = Strings.Get("settings.tip.title");
                tips.tipText = Strings.Get("settings.tip.text");
                // A corner of 0 is treated as unset; any prefab-provided corner is kept.
                if (tips.corner == 0)
                {
                    tips.corner = 9;
                }
                button.tips = tips;
                button.UpdateTip();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[设置] 设置按钮提示文案写入失败：{e.Message}");
            }
        }

        private void OnSettingsButtonClicked()
        {
            try
            {
                UIRoot uiRoot = GameRefs.UiRoot;
                UIOptionWindow win = uiRoot != null ? uiRoot.optionWindow : null;
                // Without the game's option window, nothing is closed or opened.
                if (win == null)
                {
                    Plugin.Log.LogWarning("[设置] 拿不到游戏设置窗口 UIOptionWindow。");
                    return;
                }

                // 先收掉自己，再开游戏设置窗。
                if (IsOpen)
                {
                    // The chat window closes before the option window opens.
                    SetOpen(false);
                }

                // The option window is opened first, and then `ModelSettingsTab.Open` switches it
                // to the model tab.
                uiRoot.OpenOptionWindow();
                ModelSettingsTab.Open(win);
                Plugin.Log.LogInfo("[设置] 已打开游戏设置窗口并切到「模型」页签。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[设置] 打开设置窗口失败：{e.Message}");
            }
        }

        // ---------- 布局操作 ----------

        private void OnCloseButtonClicked()
        {
            // Closes the window through the same `SetOpen(false)` path that Escape uses.
            SetOpen(false);
        }

        /// <summary>接上输入区工具条：插入图标 / 复选框 / 文字颜色。
        /// 缺哪个按钮就只接存在的那几个。</summary>
        private void WireInputToolbar(RectTransform panel)
        {
            Button? icon = FindComponent<Button>(panel,
                "input/editor/tool-bar/icons/icon-select-btn", "tool-bar/icons/icon-select-btn", "icon-select-btn");
            Button? sub = FindComponent<Button>(panel,
                "input/editor/tool-bar/icons/checkbox-btn", "tool-bar/icons/checkbox-btn", "checkbox-btn");
            Button? color = FindComponent<Button>(panel,
                "input/editor/tool-bar/icons/text-color-btn", "tool-bar/icons/text-color-btn", "text-color-btn");

            // The icon and colour buttons are stored because `PickerPosition` anchors their popups
            // to them; the checkbox button opens no picker.
            _iconToolButton = icon;
            _colorToolButton = color;

            if (icon != null) icon.onClick.AddListener(OnInsertIconClicked);
            if (sub != null) sub.onClick.AddListener(OnInsertCheckBoxClicked);
            if (color != null) color.onClick.AddListener(OnPickTextColorClicked);

            // A missing button only skips that button's listener; the others still work.
            if (icon == null || sub == null || color == null)
            {
                Plugin.Log.LogWarning($"输入工具条不完整（图标={icon != null} 复选框={sub != null} 颜色={color != null}），只接上存在的按钮。");
                return;
            }

            Plugin.Log.LogInfo("[UI] 已接上输入工具条：插入图标 / 复选框 / 文字颜色。");
        }

        /// <summary>工具按钮插入后焦点交还输入框。</summary>
        private void RestoreInputFocus()
        {
            if (_input == null)
            {
                return;
            }
            // 重新挂上「持续抢回输入框」，并立刻同步一次 UGUI 选中态。
            _wantInputFocus = true;
            // Besides setting `_wantInputFocus` for `Tick`'s per-frame retry, the UGUI selection
            // is switched to the input right away if something else holds it.
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != _input.gameObject)
            {
                es.SetSelectedGameObject(_input.gameObject);
            }
        }

        /// <summary>往输入框插入一个复选框标签。</summary>
        private void OnInsertCheckBoxClicked()
        {
            if (_input == null)
            {
                return;
            }
            try
            {
                // The text before insertion is kept only for the log line below.
                string before = _input.text ?? string.Empty;
                _input.InsertCheckBox();
                _input.ForceLabelUpdate();
                RestoreInputFocus();
                // Logs the text before and after, the caret, the focus state and the rendered text
                // so insertion problems can be traced.
                Plugin.Log.LogInfo($"[工具条] 复选框：'{before}' → '{_input.text}' caret={_input.caretPosition} 焦点={_input.isFocused} 显示文本='{(_input.textComponent != null ? _input.textComponent.text : "null")}'");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("插入复选框失败：" + e.Message);
            }
        }

        /// <summary>「插入图标」：弹游戏自己的信号图标选择器，用户点哪个图标就往输入框插哪个标签。
        /// 已打开时再点就关掉。</summary>
        private void OnInsertIconClicked()
        {
            if (_input == null)
            {
                return;
            }
            try
            {
                // A second click while the picker is open closes it instead of reopening it.
                if (UISignalTagPicker.isOpened)
                {
                    UISignalTagPicker.Close();
                    return;
                }
                RectTransform? pickerTrans = UISignalTagPicker._PickerTrans;
                // The picker canvas is raised before `Popup` so it appears above the chat window.
                BoostPickerAboveWindow(pickerTrans, "图标");
                Vector2 pos = PickerPosition(_iconToolButton, pickerTrans);
                UISignalTagPicker.Popup(pos, signalId =>
                {
                    // A signal id of 0 inserts nothing. `_input` is checked again because the
                    // callback can run after the window is torn down.
                    if (signalId == 0 || _input == null)
                    {
                        return;
                    }
                    // A signal without an icon tag is ignored.
                    string tag = LDB.signals.IconTag(signalId, false);
                    if (string.IsNullOrEmpty(tag))
                    {
                        return;
                    }
                    string before = _input.text ?? string.Empty;
                    _input.InsertGeneralString(tag, true);
                    _input.ForceLabelUpdate();
                    RestoreInputFocus();
                    Plugin.Log.LogInfo($"[工具条] 图标：tag='{tag}' '{before}' → '{_input.text}'");
                });
                // The picker state is logged after `Popup` so the log shows where it actually
                // landed.
                LogPickerState("图标", pickerTrans, pos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("打开图标选择器失败：" + e.Message);
            }
        }

        /// <summary>「文字颜色」：弹游戏自己的取色器。
        /// 点色块 → OnColorChange(idx, false)；点透明格 → OnColorChange(alpha, true)。</summary>
        private void OnPickTextColorClicked()
        {
            if (_input == null)
            {
                return;
            }
            try
            {
                // Like the icon button, this toggles: a second click closes the open colour
                // picker.
                if (UISimpleColorPicker.isOpened)
                {
                    UISimpleColorPicker.Close();
                    return;
                }
                // Either the root or the game UI may be missing, in which case no picker transform
                // is available for boosting or positioning.
                UISimpleColorPicker? picker = UIRoot.instance != null && UIRoot.instance.uiGame != null
                    ? UIRoot.instance.uiGame.simpleColorPicker
                    : null;
                RectTransform? pickerTrans = picker != null ? picker.pickerTrans : null;
                BoostPickerAboveWindow(pickerTrans, "颜色");
                Vector2 pos = PickerPosition(_colorToolButton, pickerTrans);
                // The picker opens with `GetBrushColor`. The first callback receives a palette
                // index and the second an alpha value, and both forward to `OnColorChange` with
                // the matching flag and then restore focus.
                UISimpleColorPicker.Popup(pos, GetBrushColor(),
                    idx =>
                    {
                        if (_input != null)
                        {
                            _input.OnColorChange(idx, false);
                            RestoreInputFocus();
                        }
                    },
                    alpha =>
                    {
                        if (_input != null)
                        {
                            _input.OnColorChange(alpha, true);
                            RestoreInputFocus();
                        }
                    });
                LogPickerState("颜色", pickerTrans, pos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("打开取色器失败：" + e.Message);
            }
        }

        /// <summary>把选择器画布提到聊天窗之上（排序 30001，聊天窗为 30000）。</summary>
        private static void BoostPickerAboveWindow(RectTransform? pickerTrans, string label)
        {
            if (pickerTrans == null)
            {
                Plugin.Log.LogWarning($"[{label}] 拿不到选择器 RectTransform，无法提升画布层级。");
                return;
            }
            try
            {
                // The boost component is added once and reused on later opens.
                PickerCanvasBoost boost = pickerTrans.GetComponent<PickerCanvasBoost>();
                if (boost == null) { boost = pickerTrans.gameObject.AddComponent<PickerCanvasBoost>(); }
                boost.Apply(30001);
                // The parent's canvas order is read only for the log, to compare with the raised
                // value.
                Canvas? pickerCanvas = pickerTrans.parent != null
                    ? pickerTrans.parent.GetComponentInParent<Canvas>() : null;
                Plugin.Log.LogInfo($"[{label}] 选择器画布 → 30001（聊天窗 30000；原画布 {(pickerCanvas != null ? pickerCanvas.sortingOrder.ToString() : "?")}）");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[{label}] 提升选择器画布失败：{e.Message}");
            }
        }

        private void LogPickerState(string label, RectTransform? pickerTrans, Vector2 pos)
        {
            try
            {
                UIGame? uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                ManualBehaviour? picker = null;
                if (uiGame != null)
                {
                    // The label string decides which game picker is inspected.
                    picker = label == "图标" ? (ManualBehaviour)uiGame.signalTagPicker : uiGame.simpleColorPicker;
                }
                Canvas? pickerCanvas = pickerTrans != null ? pickerTrans.GetComponent<Canvas>() : null;
                Vector3[] corners = new Vector3[4];
                if (pickerTrans != null)
                {
                    pickerTrans.GetWorldCorners(corners);
                }
                Camera? camera = _hostCanvas != null ? _hostCanvas.worldCamera : null;
                // Unity's `GetWorldCorners` starts at the bottom-left corner. Without a host
                // camera, the world point is logged as-is. If the transform is missing, the
                // corners stay at zero.
                Vector2 topLeft = camera != null ? RectTransformUtility.WorldToScreenPoint(camera, corners[0]) : (Vector2)corners[0];
                Plugin.Log.LogInfo($"[{label}] 选择器状态：picker={picker != null} "
                    + $"inited={(picker != null && picker.inited)} active={(picker != null && picker.active)} "
                    + $"pos=({pos.x:0}, {pos.y:0}) 画布单位/像素={_canvasScale:0.###} "
                    + $"屏幕左上=({topLeft.x:0}, {topLeft.y:0}) "
                    + $"canvas={(pickerCanvas != null ? pickerCanvas.sortingOrder.ToString() : "null")} "
                    + $"override={(pickerCanvas != null && pickerCanvas.overrideSorting)} "
                    + $"宿主={(_hostCanvas != null ? $"嵌套 {_hostCanvas.sortingOrder}" : "兜底 Overlay")}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[{label}] 读取选择器状态失败：{e.Message}");
            }
        }
        /// <summary>计算选择器左上角在<b>面板局部坐标</b>里的位置（游戏 Popup 会把它当局部读）。
        /// 默认放按钮左侧，放不下就放右侧；上下按面板边界夹紧，避免出框。</summary>
        private Vector2 PickerPosition(Button? button, RectTransform? pickerTrans)
        {
            // Returned when the button or picker is missing, when the picker has no RectTransform
            // parent, or when anything throws.
            Vector2 fallback = new Vector2(-206f, 194f);
            if (button == null || pickerTrans == null)
            {
                return fallback;
            }
            try
            {
                RectTransform? panel = pickerTrans.parent as RectTransform;
                RectTransform? btnRect = button.transform as RectTransform;
                if (panel == null || btnRect == null)
                {
                    return fallback;
                }

                float pw = pickerTrans.rect.width;
                float ph = pickerTrans.rect.height;
                float halfPw = panel.rect.width * 0.5f;
                float halfPh = panel.rect.height * 0.5f;
                // Turns the panel's pivot-relative coordinates into center-relative ones. For a
                // pivot of (0,1) on an 800×600 panel, the offset is (400,-300), so the pivot point
                // maps to (-400,300).
                Vector2 pivotOffset = new Vector2(
                    (0.5f - panel.pivot.x) * panel.rect.width,
                    (0.5f - panel.pivot.y) * panel.rect.height);
                // The picker width is scaled by `_canvasScale`, floored at 0.01, before being used
                // as an offset in the button's local space.
                float rs = Mathf.Max(0.01f, _canvasScale);
                float scaledW = pw * rs;

                // 按钮左边
                Vector3 edge = btnRect.TransformPoint(new Vector3(-scaledW - 2f, 0f, 0f));
                Vector2 local = (Vector2)panel.InverseTransformPoint(edge) - pivotOffset;
                if (local.x < -halfPw)
                {
                    edge = btnRect.TransformPoint(new Vector3(btnRect.rect.width + 2f, 0f, 0f));
                    local = (Vector2)panel.InverseTransformPoint(edge) - pivotOffset;
                }

                // 顶边 = 按钮高度 + 选择器高度；超出面板上沿时改按按钮位置，再上下夹紧。
                float top = local.y + ph;
                float topLimit = halfPh - 8f;
                if (top > topLimit)
                {
                    top = local.y;
                }
                // The lower bound keeps the picker's full height inside the panel. The upper clamp
                // is applied last, so it wins when the panel is shorter than the picker.
                float bottomLimit = -halfPh + ph;
                if (top < bottomLimit)
                {
                    top = bottomLimit;
                }
                if (top > topLimit)
                {
                    top = topLimit;
                }

                // x is kept 8 units inside each side edge, and both coordinates are rounded to
                // whole units.
                return new Vector2(
                    Mathf.Round(Mathf.Clamp(local.x, -halfPw + 8f, halfPw - 8f)),
                    Mathf.Round(top));
            }
            catch
            {
                return fallback;
            }
        }
        /// <summary>取色器里显示的初始笔刷色：有选区 ⇒ -2；
        /// m_BrushColor 小于 -1 ⇒ 用光标前一个字符的颜色；其余原样返回。</summary>
        private short GetBrushColor()
        {
            InputField? inputField = _input;
            if (inputField == null)
            {
                return -1;
            }
            // A non-empty selection always reports -2, whatever colours the selected characters
            // have.
            if (inputField.selectionAnchorPosition != inputField.selectionFocusPosition)
            {
                return -2;
            }
            // A brush colour of -1 or above is returned unchanged.
            if (inputField.m_BrushColor >= -1)
            {
                return inputField.m_BrushColor;
            }
            // The character before the caret is used only when the caret is between 1 and the
            // array length. For example, caret 3 reads index 2, and a stored value below -1 comes
            // back as -1.
            if (inputField.m_CharColors != null && inputField.caretPosition > 0 && inputField.caretPosition <= inputField.m_CharColors.Length)
            {
                return (short)Mathf.Max((int)inputField.m_CharColors[inputField.caretPosition - 1], -1);
            }
            return -1;
        }
    }
}
