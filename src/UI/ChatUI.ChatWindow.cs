/*
 * Chat window logic for cleaning icon tags in message text, sizing message bubbles, capping the
 * transcript, capturing message templates, per-frame polling, streamed rendering, and chat input
 * handling. Tick is the per-frame driver. It handles Escape and focus, and it drains two flags
 * that other code only sets: _submitPending (consumed by SubmitPendingInput) and _dirty (consumed
 * by Render). TrimHistory, RemoveOldestLine and RemoveItemsUnder keep _lines, _items, _toolBlocks
 * and _turns consistent as rows are destroyed. They also keep _streamItem pointing at the same
 * item or at -1. Input key handling has two paths: OnInputNewLine for Enter-based chords, and
 * PollKeyBindings plus ValidateInputChar for other chords.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DallaTor.Common.Text;
using DallaTor.Game;
using DallaTor.Input;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Rewrites icon tags into the form "\tag;" or "\tag-;", where the tag is 1 to 6 ASCII
        /// letters or digits. A tab-prefixed tag in the valid set is rewritten. A bare tag at a
        /// word start is also rewritten, but only when the string contains a backslash or tab
        /// somewhere. Example with "hp" valid: "x\thp;" becomes "x \hp;". A space is added because
        /// 'x' is not whitespace. A backslash or tab prefix followed by an unknown tag is deleted
        /// along with its ';'. Bare unknown tags stay as they are.
        /// </summary>
        private static string SanitizeIconTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // 没有反斜杠、没有制表符时直接退出，不为普通对话创建新字符串。
            if (s.IndexOf('\\') < 0 && s.IndexOf('\t') < 0) return s;
            var valid = GetValidIconTags();
            // With no known tag set, validity can't be checked, so only tab-prefixed tags are
            // promoted and nothing is deleted.
            if (valid == null || valid.Count == 0) return PromoteTabIconTags(s);

            // build stays null until the first rewrite, and copy marks the end of the span already
            // appended, so unchanged text is copied in whole runs.
            StringBuilder? build = null;
            var copy = 0;
            var i = 0;
            while (i < s.Length)
            {
                var prefix = s[i] == '\\' || s[i] == '\t';
                var start = i;
                if (prefix)
                {
                    start++;
                    // For a tab prefix, spaces and tabs between the tab and the tag are skipped
                    // and later dropped from the output.
                    if (s[i] == '\t') while (start < s.Length && (s[start] == ' ' || s[start] == '\t')) start++;
                }
                else if (!IsIconTagChar(s[i]) || i > 0 && !char.IsWhiteSpace(s[i - 1]))
                {
                    i++;
                    continue;
                }
                var end = start;
                while (end < s.Length && end - start < 6 && IsIconTagChar(s[end])) end++;
                if (end == start) { i++; continue; }
                // A '-' right after the tag is kept as part of the output but not as part of the
                // looked-up name. flipMark marks where the name ends.
                var flip = end < s.Length && s[end] == '-';
                var flipMark = end;
                if (flip) end++;
                // Without a closing ';' this is not a tag. Only one character is consumed, so
                // scanning resumes inside the run.
                if (end >= s.Length || s[end] != ';') { i++; continue; }

                var tag = s.Substring(start, flipMark - start);
                var isValid = valid.Contains(tag);
                // 已是合法写法的标签原样保留。
                if (prefix && s[i] == '\\' && isValid)
                {
                    i = end + 1;
                    continue;
                }
                if (!isValid)
                {
                    // Unknown bare words that merely look like tags are skipped. Unknown prefixed
                    // ones are cut out by advancing copy past the ';' without appending them.
                    if (!prefix) { i = end + 1; continue; }
                    build ??= new StringBuilder(s.Length);
                    build.Append(s, copy, i - copy);
                    copy = end + 1;
                    i = end + 1;
                    continue;
                }

                build ??= new StringBuilder(s.Length + 8);
                build.Append(s, copy, i - copy);
                if (i > 0 && !char.IsWhiteSpace(s[i - 1])) build.Append(' ');
                build.Append('\\');
                build.Append(s, start, flipMark - start);
                if (flip) build.Append('-');
                build.Append(';');
                copy = end + 1;
                i = end + 1;
            }
            // If nothing was rewritten, the original instance is returned with no allocation.
            if (build == null) return s;
            build.Append(s, copy, s.Length - copy);
            return build.ToString();
        }

        /// <summary>
        /// Converts every tab-prefixed tag shape to backslash form without checking it against any
        /// set. Example: "a\t xy-;" becomes "a \xy-;".
        /// </summary>
        private static string PromoteTabIconTags(string s)
        {
            if (s.IndexOf('\t') < 0) return s;
            StringBuilder? build = null;
            var copy = 0;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] != '\t') continue;
                var start = i + 1;
                while (start < s.Length && (s[start] == ' ' || s[start] == '\t')) start++;
                var end = start;
                while (end < s.Length && end - start < 6 && IsIconTagChar(s[end])) end++;
                if (end == start) continue;
                var flip = end < s.Length && s[end] == '-';
                var flipMark = end;
                if (flip) end++;
                if (end >= s.Length || s[end] != ';') continue;
                build ??= new StringBuilder(s.Length + 8);
                build.Append(s, copy, i - copy);
                if (i > 0 && !char.IsWhiteSpace(s[i - 1])) build.Append(' ');
                build.Append('\\');
                build.Append(s, start, flipMark - start);
                if (flip) build.Append('-');
                build.Append(';');
                copy = end + 1;
                // i is set to the ';' index, and the loop's i++ then moves past it.
                i = end;
            }
            if (build == null) return s;
            build.Append(s, copy, s.Length - copy);
            return build.ToString();
        }

        private static bool IsIconTagChar(char c)
        {
            // Only ASCII letters and digits count, so accented or CJK characters never form a tag.
            return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9';
        }

        // ── 气泡 ──

        private void FitBubbleWidth(GameObject go, string text)
        {
            // Each missing part (object, "bubble" child, LayoutElement) silently leaves the width
            // unchanged.
            if (go == null) return;
            var bubble = FindNamed(go.transform, "bubble");
            if (bubble == null) return;
            var layout = bubble.GetComponent<LayoutElement>();
            if (layout == null) return;
            var w = EstimateTextWidth(text, _fontSize);
            // 24 is added as padding to the text estimate. A bubble that would overflow is pinned
            // to MaxBubbleWidth so it wraps. Otherwise -1 lets Unity's layout ignore the preferred
            // width and size the bubble to its content.
            layout.preferredWidth = w + 24f > MaxBubbleWidth
                ? MaxBubbleWidth
                : -1f;
        }

        /// <summary>
        /// Rough width of the widest line. Characters above U+2E80 count a full fontSize and other
        /// characters count 0.55 of it. At fontSize 20, "ab\n中文" gives 22 then 40, so the result is
        /// 40.
        /// </summary>
        private static float EstimateTextWidth(string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float max = 0f, cur = 0f;
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (c == '\n')
                {
                    if (cur > max) max = cur;
                    cur = 0f;
                    i++;
                    continue;
                }
                // A recognized icon tag counts as one glyph, and the index jumps to the end
                // reported by TryReadIconTag.
                if (TryReadIconTag(text, i, out int next))
                {
                    cur += fontSize; // 图标固定占一个字宽
                    i = next;
                    continue;
                }
                cur += c > 0x2E80 ? fontSize : fontSize * 0.55f;
                i++;
            }
            // The last line is never followed by '\n', so it is compared here.
            return max > cur ? max : cur;
        }

        private static int CountWideChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            // Uses the same U+2E80 threshold as EstimateTextWidth.
            foreach (var c in text) if (c > 0x2E80) n++;
            return n;
        }

        private static Transform? FindNamed(Transform? root, string name)
        {
            if (root == null) return null;
            // The search includes root itself and inactive children, and the first match in
            // GetComponentsInChildren order is returned.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == name) return t;
            return null;
        }

        // ── 容量控制 ──

        private void TrimHistory()
        {
            // 流式输出期间不删除任何行。
            while (_streamItem < 0 && _lines.Count > _maxLines) RemoveOldestLine();
            // Totals are recomputed rather than kept running, because one RemoveOldestLine can
            // drop several lines.
            var chars = 0;
            foreach (var line in _lines) chars += LineCharCount(line);
            // 数量上限挡不住极长的单条消息，再按总字符量裁剪。
            while (_streamItem < 0 && chars > MaxTranscriptChars && _lines.Count > 0)
            {
                // After each removal the total is recounted from scratch. Both trim loops stop as
                // soon as a stream is in progress (_streamItem >= 0).
                RemoveOldestLine();
                chars = 0;
                foreach (var line in _lines) chars += LineCharCount(line);
            }
            // 已没有对应行的轮次从索引中移除。
            PruneIndexTurns();
        }

        private void PruneIndexTurns()
        {
            if (_turns.Count == 0) return;
            var changed = false;
            // Iterates backwards so RemoveAt never shifts entries that have not been checked yet.
            for (var i = _turns.Count - 1; i >= 0; i--)
            {
                var t = _turns[i];
                var alive = false;
                foreach (var line in _lines) if (line.TurnId == t.Id) { alive = true; break; }
                if (alive) continue;
                if (t.Row != null) Object.Destroy(t.Row);
                _turns.RemoveAt(i);
                changed = true;
            }
            // Selection and the empty-state display are refreshed only when a turn was actually
            // removed.
            if (!changed) return;
            RefreshIndexSelection();
            RefreshIndexEmpty();
        }

        // 一行的字符量：正文加上思考、步骤和卡片描述。
        private static int LineCharCount(Line line)
        {
            // Null lists, null entries and empty strings add nothing.
            var n = line.Text != null ? line.Text.Length : 0;
            var th = line.Thinking;
            if (th != null)
            {
                for (int i = 0; i < th.Count; i++)
                {
                    var item = th[i].Text;
                    if (!string.IsNullOrEmpty(item)) n += item.Length;
                }
            }
            var steps = line.Steps;
            if (steps != null)
            {
                for (int i = 0; i < steps.Count; i++)
                {
                    var s = steps[i];
                    if (s == null) continue;
                    if (!string.IsNullOrEmpty(s.Text)) n += s.Text.Length;
                    if (!string.IsNullOrEmpty(s.Detail)) n += s.Detail.Length;
                }
            }
            var cards = line.Cards;
            if (cards != null)
            {
                for (int i = 0; i < cards.Count; i++)
                {
                    var c = cards[i];
                    if (c != null && !string.IsNullOrEmpty(c.Description)) n += c.Description.Length;
                }
            }
            return n;
        }

        private void RemoveOldestLine()
        {
            if (_lines.Count == 0) return;
            var first = _lines[0];
            if (first.Block != null) ForgetBlock(first.Block);
            // 属于这条回复的后代行一并移除。
            if (first.Kind == LineKind.Assistant && first.Go != null)
            {
                var pref = first.Go.transform;
                // Goes backwards down to index 1, so index 0 keeps pointing at first while later
                // lines nested under its object are removed.
                for (int i = _lines.Count - 1; i >= 1; i--)
                {
                    var t = _lines[i];
                    if (t.Go == null) continue;
                    if (t.Go == first.Go || t.Go.transform.IsChildOf(pref))
                    {
                        if (t.Block != null) ForgetBlock(t.Block);
                        _lines.RemoveAt(i);
                    }
                }
            }
            // Items, tool blocks and links referring to the object are dropped before the object
            // is destroyed, so no list keeps a reference to it.
            RemoveItemsUnder(first.Go);
            // 销毁前释放其下的链接。
            ReleaseLinksUnder(first.Go);
            if (first.Go != null) Object.Destroy(first.Go);
            _lines.RemoveAt(0);
        }

        private void RemoveItemsUnder(GameObject? go)
        {
            if (go == null) return;
            var pref = go.transform;
            // Keys are collected first because a Dictionary can't be changed while it is
            // enumerated. Tool blocks whose object is already gone are dropped too.
            var gone = new List<string>();
            foreach (var kv in _toolBlocks)
            {
                var o = kv.Value != null ? kv.Value.Go : null;
                if (o == null || o == go || o.transform.IsChildOf(pref)) gone.Add(kv.Key);
            }
            foreach (var k in gone) _toolBlocks.Remove(k);
            // Backwards removal keeps lower indices valid. _streamItem is shifted down for each
            // removed item before it, so it keeps pointing at the same item.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                var o = _items[i].Go;
                if (o == null)
                {
                    _items.RemoveAt(i);
                    if (_streamItem > i) _streamItem--;
                    continue;
                }
                // 被移除的回复连同其思考块引用一起丢掉。
                if (o == go || o.transform.IsChildOf(pref))
                {
                    var reply = _items[i].Reply;
                    if (reply != null)
                        for (int j = reply.ThinkingBlocks.Count - 1; j >= 0; j--)
                            RemoveBlockReference(reply.ThinkingBlocks[j]);
                    _items.RemoveAt(i);
                    // If the streaming item itself is removed, streaming is marked as having no
                    // target.
                    if (_streamItem == i) _streamItem = -1;
                    else if (_streamItem > i) _streamItem--;
                }
            }
        }

        // ── 模板 ──

        // 捕获 example-user*、example-assistant*、example-reply 作为模板并隐藏，其余 example-* 样例销毁。
        private void CaptureTemplates(RectTransform content)
        {
            if (content == null) return;
            var templates = new List<GameObject>();
            foreach (Transform child in content)
            {
                var n = child.name;
                // Every "example-" child is collected. Those not chosen as templates are destroyed
                // after the loop.
                if (n == null || !n.StartsWith("example-")) continue;
                templates.Add(child.gameObject);
                if (n == "example-reply") { _replyTemplate = child as RectTransform; continue; }
                // 用户模板优先取气泡不限宽度的样例。
                if (_userTemplate == null && n.StartsWith("example-user"))
                {
                    var b = FindNamed(child, "bubble");
                    var le = b != null ? b.GetComponent<LayoutElement>() : null;
                    // A user sample counts as unbounded when its bubble has no LayoutElement or a
                    // preferredWidth of 0 or less. The continue means a user-named child is never
                    // considered as an assistant template.
                    if (le == null || le.preferredWidth <= 0f) _userTemplate = child as RectTransform;
                    continue;
                }
                if (_assistantTemplate == null && n.StartsWith("example-assistant"))
                {
                    _assistantTemplate = child as RectTransform;
                }
            }
            // 没有不限宽的用户样例时退回第一个 example-user。
            if (_userTemplate == null)
                foreach (var t in templates)
                    if (t.name.StartsWith("example-user")) { _userTemplate = t.transform as RectTransform; break; }

            foreach (var t in templates)
            {
                if (_userTemplate != null && t.transform == _userTemplate) continue;
                if (_assistantTemplate != null && t.transform == _assistantTemplate) continue;
                if (_replyTemplate != null && t.transform == _replyTemplate) continue;
                // Object.Destroy runs at the end of the frame, so the samples are gone before the
                // next layout pass.
                Object.Destroy(t);
            }
            // Templates are kept but hidden, so they can be cloned without showing up in the
            // transcript.
            if (_userTemplate != null) _userTemplate.gameObject.SetActive(false);
            if (_assistantTemplate != null) _assistantTemplate.gameObject.SetActive(false);
            if (_replyTemplate != null) _replyTemplate.gameObject.SetActive(false);
            // The assistant entry reports the reply template when one was captured, and otherwise
            // the assistant template.
            Plugin.Log.LogInfo($"[UI] 消息模板：用户={(_userTemplate != null ? _userTemplate.name : "无")}，助手={(_replyTemplate != null ? _replyTemplate.name : _assistantTemplate != null ? _assistantTemplate.name : "无")}");
        }

        // ── 生命周期与每帧轮询 ──

        public void Destroy()
        {
            if (_root != null)
            {
                // Exceptions from destroying the root are swallowed, so Reset always runs.
                try { Object.Destroy(_root); } catch { }
            }
            Reset();
        }

        public void Tick()
        {
            if (_root == null) return;
            // A canvas scale change re-applies host scale and layer. Max(0.01) keeps a zero scale
            // from being stored.
            if (_hostCanvas != null && !Mathf.Approximately(Mathf.Max(0.01f, _hostCanvas.scaleFactor), _canvasScale))
                ApplyHostScaleAndLayer();
            // Every 60 frames the native tip layer is checked, even while the view is hidden.
            if (++_tipLayerTick % 60 == 0) NativeTipLayer.Ensure(GameRefs.UiRoot);
            if (!ViewVisible) return;
            // 每 30 秒刷新一次会话时间显示。
            if (IsOpen && UnityEngine.Time.realtimeSinceStartup >= _nextTimeRefreshAt)
            {
                _nextTimeRefreshAt = UnityEngine.Time.realtimeSinceStartup + 30f;
                RefreshConversationTimes();
            }
            if (IsOpen && AskShowing)
            {
                // Escape priority: the ask panel first, then the slash menu, then closing the
                // window. Each branch consumes Escape and returns, so one press does one thing.
                if (VFInput.escape) { VFInput.UseEscape(); _escapeUsedFrame = Time.frameCount; _askPanel.SkipCurrent(); return; }
                // While the ask panel is up, the chat input does not try to take focus.
                _wantInputFocus = false;
            }
            // Esc 先关闭斜杠菜单
            if (IsOpen && _toolMenuOpen && VFInput.escape) { VFInput.UseEscape(); _escapeUsedFrame = Time.frameCount; HideToolMenu(); if (_input != null && _input.text == "/") SetInputText(string.Empty, 0); return; }
            if (IsOpen && _toolMenuOpen)
            {
                if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow)) MoveToolSelection(1);
                if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow)) MoveToolSelection(-1);
            }
            if (IsOpen && VFInput.escape) { VFInput.UseEscape(); SetOpen(false); return; }
            ModelSettingsTab.Watch();
            if (IsOpen) GameRefs.SetTextInputActive(true);
            if (IsOpen) EnsureThinkingComboText();
            // 编辑标题时输入框不抢焦点。
            if (TitleEditing) { _wantInputFocus = false; if (_input != null) _input.m_ShouldActivateNextUpdate = false; }
            // Return focuses the input unless a title edit ended on this same frame, recorded in
            // _titleEditEndFrame.
            if (IsOpen && !AskShowing && !InputFocused && !TitleEditing && Time.frameCount != _titleEditEndFrame && UnityEngine.Input.GetKeyDown(KeyCode.Return)) FocusInput();
            if (IsOpen && !AskShowing && _wantInputFocus && !TitleEditing && _input != null && !_input.isFocused) ApplyFocus();
            // 聚焦期间记录选区；首次聚焦时定位光标。
            if (IsOpen && _input != null && _input.isFocused) { SnapshotInputSelection(); if (!_caretPrimed) PrimeInputCaret(); }
            else _caretPrimed = false;
            var focused = _input != null && _input.isFocused;
            // The block below runs only when focus changes, not every frame.
            if (focused != _lastInputFocused)
            {
                _lastInputFocused = focused;
                // On gaining focus with an empty field, the saved draft is restored once it is
                // armed, and the caret is placed at its end.
                if (focused && _input != null && _draftRestoreArmed && _draftInput != null && string.IsNullOrEmpty(_input.text))
                {
                    _input.text = _draftInput;
                    _input.caretPosition = _input.text.Length;
                    _input.CalculateColorText(false);
                    _input.ForceLabelUpdate();
                }
                // 诊断：对比着色文本与实际绘制的 textComponent。
                var color = InputColorTextField != null ? InputColorTextField.GetValue(_input) as string : null;
                Plugin.Log.LogInfo($"[输入] focused={focused} text={(_input != null ? _input.text.Length : -1)} " +
                    $"colorText={(color != null ? color.Length : -1)} " +
                    $"comp={(_input != null && _input.textComponent != null ? _input.textComponent.text.Length : -1)} " +
                    $"draft={(_draftInput != null ? _draftInput.Length : -1)}");
                // When the field gains focus and has text, the text material is rebound. If there
                // is no colored text yet, it is regenerated.
                if (focused && _input != null && !string.IsNullOrEmpty(_input.text))
                {
                    RebindInputTextMaterial(_input.textComponent, "聚焦");
                    if (string.IsNullOrEmpty(color))
                    {
                        _input.CalculateColorText(false);
                        _input.ForceLabelUpdate();
                    }
                }
            }
            // Icon mappings are checked every 30 frames while open.
            if (IsOpen && ++_iconMapTick % 30 == 0) EnsureIconMappings();   // 每 30 帧一次
            if (IsOpen) UpdateInputAreaIfNeeded();
            if (IsOpen) SyncIndexTurnToScroll();
            if (IsOpen) PollKeyBindings();
            // Submission is deferred here from the input callbacks and runs at most once per
            // frame.
            if (_submitPending) { _submitPending = false; SubmitPendingInput(); }
            if (_dirty)
            {
                _dirty = false;
                // The flag is read before Render, because Render clears _suppressAutoScrollOnce.
                var suppress = _suppressAutoScrollOnce;
                Render();
                // After a render, the view sticks to the bottom for at least two more frames so
                // later layout growth stays in view.
                if (!suppress) _scrollBottomFrames = Mathf.Max(_scrollBottomFrames, 2);
            }
            // 需要时连续几帧贴底。
            if (_scrollBottomFrames > 0) { _scrollBottomFrames--; ScrollToBottom(); }
            if (IsOpen) EnsureInputCharColorHeadroom();
            // A change in input text re-arms caret priming on the next focused frame.
            if (IsOpen && _input != null && _input.text != _lastInputText)
            {
                _lastInputText = _input.text;
                _caretPrimed = false;
                // 首次出现输入文本时重新绑定一次文本材质。
                if (!string.IsNullOrEmpty(_input.text) && !_textMaterialRebound)
                {
                    _textMaterialRebound = true;
                    RebindInputTextMaterial(_input.textComponent, "首次输入");
                }
            }
        }

        // ── 渲染 ──

        private void Render()
        {
            if (_streamItem >= 0 && _streamItem < _items.Count)
            {
                var it = _items[_streamItem];
                // 流文本长度未变时不重复渲染。
                if (_stream.Length != _lastStreamRenderLength)
                {
                    _lastStreamRenderLength = _stream.Length;
                    // Streamed text goes into the reply body when the item has a reply, and
                    // otherwise into its label.
                    var target = it.Reply != null ? it.Reply.Body : it.Label;
                    if (target != null) ApplyRichText(target, _stream.ToString(),
                        RichOptions14, RichTextProfile.Body);
                }
            }
            RenderThinking();   // 可展开段落随文本流入而撑高
            // A one-shot suppression skips the scroll and clears itself.
            if (_suppressAutoScrollOnce) { _suppressAutoScrollOnce = false; return; }
            ScrollToBottom();
        }

        private void ScrollToBottom()
        {
            if (_scroll == null) return;
            // In a Unity ScrollRect, a vertical normalized position of 0 is the bottom.
            _scroll.verticalNormalizedPosition = 0f;
        }

        private void ScrollToBottomAfterContentChange()
        {
            if (_scroll == null) return;
            // Layout is rebuilt first so the bottom is measured against the new content. Tick then
            // repeats the scroll for two frames.
            RebuildLayout();
            ScrollToBottom();
            _scrollBottomFrames = 2;
        }

        // ── 输入 ──

        private void OnInputNewLine(string text, int newlineIndex)
        {
            // With the slash menu open, Enter picks the highlighted tool. The newline the field
            // just inserted is removed first.
            if (_toolMenuOpen)
            {
                var current = _input != null ? (_input.text ?? text ?? string.Empty) : text ?? string.Empty;
                if (newlineIndex >= 0 && newlineIndex < current.Length)
                {
                    current = current.Remove(newlineIndex, 1);
                    SetInputText(current, Mathf.Min(newlineIndex, current.Length));
                }
                // If no tools are visible, the menu closes and the text is sent on the next Tick.
                if (_toolVisible.Count == 0) HideToolMenu();
                else { SelectHighlightedTool(); return; }
                _submitPending = true;
                return;
            }
            // IME 组字期间的 Enter 是确认候选
            if (_input != null && !string.IsNullOrEmpty(_input.compositionString)) return;
            // Only the modifiers held with Return decide between a newline with checkbox
            // continuation and a send.
            var chord = KeyChordInput.CurrentChord(KeyCode.Return);
            if (chord.Equals(_newlineChord)) ApplyCheckboxContinuation(newlineIndex);
            else if (chord.Equals(_sendChord)) _submitPending = true;
        }

        // 复选框自动续写：当前行以 [-] 或 [+] 打头时，换行后补上 [-] 前缀。
        private void ApplyCheckboxContinuation(int newlineIndex)
        {
            try
            {
                // newlineIndex must be the index of the newline just inserted. At index 0 there is
                // no previous line to continue.
                if (_input == null || newlineIndex <= 0) return;
                var text = _input.text;
                if (string.IsNullOrEmpty(text)) return;
                // Example: text "[+] buy\n" with newlineIndex 7 gives lineStart 0. '[', '+' and
                // ']' match, so the caret moves to 8, "[-]" is inserted, and the caret ends at 11.
                int lineStart = text.LastIndexOf('\n', newlineIndex - 1) + 1;
                // The line must hold at least three characters before the newline, so the bracket
                // checks can't read past it.
                if (lineStart + "[-]".Length > newlineIndex) return;
                if (text[lineStart] != '[' || text[lineStart + 2] != ']') return;
                if (text[lineStart + 1] != '-' && text[lineStart + 1] != '+') return;
                // The caret is placed right after the newline so the appended prefix lands at the
                // start of the new line.
                _input.selectionFocusPosition = _input.selectionAnchorPosition = newlineIndex + 1;
                _input.Append("[-]");
                _input.selectionFocusPosition = _input.selectionAnchorPosition = newlineIndex + 1 + "[-]".Length;
                _input.CalculateColorText(true);
                _input.ForceLabelUpdate();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"自动续写复选框失败：{ex.Message}"); }
        }

        // 按发送/换行绑定轮询。onValidateInput 只会收到字符，Ctrl+Enter 这类不产生字符的
        // 组合由这里接手。
        private void PollKeyBindings()
        {
            // Bindings act only while the chat input has focus and no ask panel is shown.
            if (_input == null || !_input.isFocused || AskShowing) return;
            // 编辑标题或斜杠菜单打开时不处理聊天绑定。
            if (TitleEditing || _toolMenuOpen) return;
            // IME 组字期间绑定键交给 IME（候选确认 / 取消）
            if (!string.IsNullOrEmpty(_input.compositionString)) return;
            // Send is checked before newline, so if both use the same chord, sending wins.
            if (TryPollChord(_sendChord, KeyCode.Return)) { _submitPending = true; return; }
            if (TryPollChord(_newlineChord, KeyCode.Return)) InsertNewlineAtCaret();
        }

        // excludedKey 由 OnInputNewLine 处理，这里跳过。
        private static bool TryPollChord(KeyChord chord, KeyCode excludedKey)
        {
            if (chord.IsNone) return false;
            if (!KeyChordInput.TryResolve(chord, out var key)) return false;
            // Chords whose key is Return are skipped, because OnInputNewLine already handles them.
            // Skipping them avoids acting twice.
            if (key == excludedKey) return false;
            return KeyChordInput.IsPressedThisFrame(chord);
        }

        private void InsertNewlineAtCaret()
        {
            try
            {
                // The selection saved in Tick is restored first, so the newline goes where the
                // user left the caret.
                RestoreInputSelection();
                _input.InsertGeneralString("\n", false);
                // After the insert, the caret sits right after the newline, so caret - 1 is the
                // newline index that ApplyCheckboxContinuation expects.
                int caret = Mathf.Clamp(_input.caretPosition - 1, 0,
                    Mathf.Max(0, (_input.text?.Length ?? 1) - 1));
                ApplyCheckboxContinuation(caret);
                _input.ForceLabelUpdate();
                RestoreInputFocus();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"按绑定键换行失败：{ex.Message}"); }
        }

        // 拦截与发送/换行绑定对应的可打印字符，避免它们被写进输入框。
        private char ValidateInputChar(string current, int charIndex, char addedChar)
        {
            // 先交给原有的校验器。
            var prev = _previousInputValidator;
            if (prev != null)
            {
                // If the earlier validator rejects the character ('\0') or replaces it, its result
                // is final.
                var first = prev(current, charIndex, addedChar);
                if (first == '\0' || first != addedChar) return first;
            }
            // IME 组字期间原样放行
            if (_input != null && !string.IsNullOrEmpty(_input.compositionString)) return addedChar;
            // A printable character that matches a bound chord pressed this frame is rejected with
            // '\0', so it never reaches the text.
            if (_sendChord.TryGetTypedChar(out var send) && send == addedChar &&
                KeyChordInput.IsPressedThisFrame(_sendChord)) return '\0';
            if (_newlineChord.TryGetTypedChar(out var newline) && newline == addedChar &&
                KeyChordInput.IsPressedThisFrame(_newlineChord)) return '\0';
            return addedChar;
        }

        private void InstallInputKeyBindings()
        {
            if (_input == null) return;
            // The existing validator is kept, and ValidateInputChar calls it first.
            _previousInputValidator = _input.onValidateInput;
            _input.onValidateInput = ValidateInputChar;
        }

        public void ApplyKeyBindings(KeyChord send, KeyChord newline)
        {
            _sendChord = send;
            _newlineChord = newline;
        }

        private void SubmitPendingInput()
        {
            if (_input == null) return;
            // Whitespace-only input counts as empty. The field and the draft are cleared even
            // then, but nothing is sent.
            var text = (_input.text ?? string.Empty).Trim();
            HideToolMenu();
            _input.text = string.Empty;
            // 发送后清空草稿。
            _draftInput = null;
            _draftRestoreArmed = false;
            if (text.Length == 0) return;
            // The field is deactivated before listeners run. Listener exceptions are logged and
            // not rethrown.
            _input.DeactivateInputField(true);
            try { Submitted?.Invoke(text); }
            catch (Exception ex) { Plugin.Log.LogError($"提交失败：{ex}"); }
        }

        public void SetBusy(bool busy)
        {
            _busy = busy;
            RefreshSendButtons();
        }

        // ── 自动长高 ──

        // 沿输入框的父链找到滚动内容、滚动区和外层布局元素。
        private void BindInputArea(InputField input)
        {
            if (input == null) return;
            // Expected chain: input, text area, scroll content, viewport, the ScrollRect object,
            // an outer rect, and a holder whose LayoutElement sets the area height.
            var textArea = (input.transform as RectTransform)?.parent as RectTransform;
            _inputScrollContent = textArea?.parent as RectTransform;
            var scrollRt = _inputScrollContent?.parent as RectTransform;
            _inputScroll = scrollRt?.parent != null ? scrollRt.parent.GetComponent<ScrollRect>() : null;
            var outer = _inputScroll != null ? _inputScroll.transform.parent as RectTransform : null;
            var holder = outer?.parent as RectTransform;
            _inputAreaLayout = holder != null ? holder.GetComponent<LayoutElement>() : null;
            _inputTextRect = input.textComponent != null ? input.textComponent.rectTransform : null;
            // If any link is missing, the area keeps a fixed height and only a log line is
            // written.
            if (_inputAreaLayout == null || _inputScrollContent == null || _inputTextRect == null)
            {
                Plugin.Log.LogInfo("[UI] 输入区节点没找齐，长文本不会自动撑高。");
                return;
            }
            _inputAreaLayout.minHeight = InputAreaMinHeight;
            UpdateInputAreaHeight(false);
        }

        // 文本长度或宽度变化时重算输入区高度，之后再补刷两帧。
        private void UpdateInputAreaIfNeeded()
        {
            if (_input == null || _inputAreaLayout == null) return;
            var text = _input.text; var len = text != null ? text.Length : 0;
            var width = _inputTextRect != null ? _inputTextRect.rect.width : 0f;
            // A change in length or in text width, for example after a resize, triggers a
            // recalculation.
            var grew = len != _lastInputLength || !Mathf.Approximately(width, _lastInputWidth);
            if (!grew && _inputAreaRefreshFrames <= 0) return;
            _lastInputLength = len; _lastInputWidth = width;
            // A change sets two follow-up frames. Those frames recalculate with grew false while
            // the counter goes from 2 to 1 to 0, so layout that settles late is still picked up.
            if (grew) _inputAreaRefreshFrames = 2; else _inputAreaRefreshFrames--;
            UpdateInputAreaHeight(grew);
        }
    }
}
