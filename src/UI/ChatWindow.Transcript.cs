/*
 * Drives the chat transcript. It keeps a list of Line records as the lasting data and a list of
 * Item views built from them, and links each line to its view through a shared GameObject.
 * Messages, streamed text, thinking segments, tool cards and screenshots for one turn all gather
 * in that turn's reply card, which is found by turn id and created on demand by
 * EnsureReplyForTurn. Before the panel exists only lines are recorded, and RebuildTranscript
 * builds their views later; ClearTranscript destroys both. Reply actions appear only when
 * _streamItem, _awaitingResponse and _thinking are all idle, so a stream or thinking segment has
 * to be closed through EndStream or EndThinking to make them available.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Protocol;
using DallaTor.Common.Text;
using DallaTor.Config;
using DallaTor.Game.Tools;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 聊天窗的正文部分：流式回复与思考、工具卡片与截图、正文重建与清空、历史回放、
    /// 思考档位与权限下拉框、游戏内时钟。数据模型见 ChatWindow.Model.cs（TurnEntry / Block /
    /// ReplyView / CardView / Line / Item）。
    /// </summary>
    internal sealed partial class ChatWindow
    {
        // 输入条上的两个下拉框只提供这几档；其余合法档位显示为最接近的一档。
        private static readonly string[] ThinkingComboLevels = { "off", "low", "high", "max" };
        /// <summary>
        /// There is no nearest-level mapping for permissions: any unlisted level is shown as
        /// limited, the middle entry.
        /// </summary>
        private static readonly string[] PermissionComboLevels = { "readonly", "limited", "takeover" };

        // ================================================================
        //  游戏内时钟
        // ================================================================

        /// <summary>
        /// The in-game clock shown beside messages: elapsed game time as hours and minutes, the
        /// hours not wrapped at 24 (for example 90 minutes gives "01:30"). Empty outside a game,
        /// so no reply.time is sent then.
        /// </summary>
        public static string CurrentGameClock()
        {
            try
            {
                if (GameMain.data == null) return string.Empty;
                // Integer division drops any partial second and minute, so the clock only moves on
                // whole minutes.
                long totalMinutes = GameMain.gameTick / GameTickPerSecond / 60L;
                // The "00" format pads but never truncates, so a session past 99 hours shows three
                // hour digits.
                return (totalMinutes / 60L).ToString("00", CultureInfo.InvariantCulture) + ":"
                    + (totalMinutes % 60L).ToString("00", CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>当前游戏 tick；不在游戏内时为 0。</summary>
        public static long CurrentGameTick()
        {
            // Same guard as the clock: 0 when there is no game data or when reading the tick
            // throws.
            try { return GameMain.data != null ? GameMain.gameTick : 0L; }
            catch { return 0L; }
        }

        private string GameClock()
        {
            return CurrentGameClock();
        }

        /// <summary>页脚上的时间文字；没有时间时为空。</summary>
        private static string FormatGameTime(string time)
        {
            return string.IsNullOrEmpty(time) ? string.Empty : Strings.Get("reply.time", time);
        }

        // ================================================================
        //  思考档位 / 权限下拉框
        // ================================================================

        public string ThinkingLevel
        {
            get { return _thinkingLevel; }
        }

        public string PermissionLevel
        {
            get { return _permissionLevel; }
        }

        /// <summary>玩家在下拉框里换了思考档位。</summary>
        public event Action<string> ThinkingLevelChanged;

        /// <summary>玩家在下拉框或设置页里换了权限档位。</summary>
        public event Action<string> PermissionLevelChanged;

        /// <summary>应用外部给定的思考档位（配置、sidecar）；无效值忽略，不触发事件。</summary>
        public void ApplyThinkingLevel(string level)
        {
            if (!PluginConfig.IsValidThinkingLevel(level)) return;
            SetThinkingLevel(level, false);
        }

        /// <summary>应用外部给定的权限档位（配置、sidecar）；无效值忽略，不触发事件。</summary>
        public void ApplyPermissionLevel(string level)
        {
            if (!PluginConfig.IsValidPermissionLevel(level)) return;
            SetPermissionLevel(level, false);
        }

        /// <summary>
        /// 设置页的权限卡片：和在下拉框里选一样，档位真的变了才通知上层（保存并发给 sidecar）。
        /// </summary>
        public void SetPermissionLevelFromSettings(string level)
        {
            if (!PluginConfig.IsValidPermissionLevel(level)) return;
            SetPermissionLevel(level, true);
        }

        private void SetThinkingLevel(string level, bool notify)
        {
            // Lowercased before the comparison, so changed is judged on the lowercased form, and
            // ThinkingComboIndex always receives lowercase text.
            level = level.ToLowerInvariant();
            bool changed = level != _thinkingLevel;
            _thinkingLevel = level;
            // The combo is synced even when the level did not change, which also puts back text
            // the game may have rewritten.
            EnsureThinkingComboText();
            // External applies pass notify false, and choosing the level already set raises no
            // event, so listeners only hear real player changes.
            if (!notify || !changed) return;
            // A listener's exception is logged instead of being thrown back into the combo
            // callback or the settings page.
            try { ThinkingLevelChanged?.Invoke(level); }
            catch (Exception e) { Plugin.Log.LogWarning("[UI] 思考档位通知失败：" + e.Message); }
        }

        private void SetPermissionLevel(string level, bool notify)
        {
            // Same flow as SetThinkingLevel: lowercase, store, sync the combo, then notify only on
            // a real change that was asked to notify.
            level = level.ToLowerInvariant();
            bool changed = level != _permissionLevel;
            _permissionLevel = level;
            EnsurePermissionComboText();
            if (!notify || !changed) return;
            try { PermissionLevelChanged?.Invoke(level); }
            catch (Exception e) { Plugin.Log.LogWarning("[UI] 权限档位通知失败：" + e.Message); }
        }

        private void WireThinkingLevelCombo(RectTransform panel)
        {
            // The paths are tried in the order given, from the full prefab path to the bare name.
            // Without the combo the level can still be set through ApplyThinkingLevel.
            _thinkingCombo = FindCombo(panel, "input/editor/tool-bar/thinking-combo", "tool-bar/thinking-combo", "thinking-combo");
            if (_thinkingCombo == null)
            {
                Plugin.Log.LogInfo("[UI] prefab 里没有 thinking-combo，思考档位只能在配置里改。");
                return;
            }
            FillCombo(_thinkingCombo, ThinkingComboLevels, "thinking.level.");
            // The listener is added after FillCombo, so rebuilding the items cannot reach
            // OnThinkingComboChanged as a player choice.
            _thinkingCombo.onItemIndexChange.AddListener(OnThinkingComboChanged);
            EnsureThinkingComboText();
        }

        private void WirePermissionLevelCombo(RectTransform panel)
        {
            // Same lookup order as the thinking combo; without it, permission changes come only
            // from ApplyPermissionLevel or the settings page.
            _permissionCombo = FindCombo(panel, "input/editor/tool-bar/permission-combo", "tool-bar/permission-combo", "permission-combo");
            if (_permissionCombo == null)
            {
                Plugin.Log.LogInfo("[UI] prefab 里没有 permission-combo，权限只能在设置页改。");
                return;
            }
            FillCombo(_permissionCombo, PermissionComboLevels, "permission.level.");
            _permissionCombo.onItemIndexChange.AddListener(OnPermissionComboChanged);
            EnsurePermissionComboText();
        }

        /// <summary>Only an exact path counts: unlike FindComponent there is no search fallback.</summary>
        private static UIComboBox FindCombo(RectTransform panel, params string[] paths)
        {
            Transform node = FindNode(panel, paths);
            // Null when no path matches or when the node found has no UIComboBox.
            return node != null ? node.GetComponent<UIComboBox>() : null;
        }

        private static void FillCombo(UIComboBox combo, string[] levels, string keyPrefix)
        {
            // Both lists are cleared and refilled together, so item i always shows the label for
            // levels[i] and carries i as its data.
            combo.Items.Clear();
            combo.ItemsData.Clear();
            for (int i = 0; i < levels.Length; i++)
            {
                combo.Items.Add(Strings.Get(keyPrefix + levels[i]));
                combo.ItemsData.Add(i);
            }
            // The labels are already localized, so the game must not translate them again.
            combo.translated = true;
            combo.UpdateItems();
        }

        private void OnThinkingComboChanged()
        {
            // Suppressed while EnsureThinkingComboText writes the index itself, so syncing the
            // display never counts as a player choice.
            if (_suppressThinkingLevelEvent || _thinkingCombo == null) return;
            int index = _thinkingCombo.itemIndex;
            // An index outside the listed levels, such as -1 for no selection, is ignored.
            if (index < 0 || index >= ThinkingComboLevels.Length) return;
            SetThinkingLevel(ThinkingComboLevels[index], true);
        }

        private void OnPermissionComboChanged()
        {
            // Same suppression and range check as the thinking combo.
            if (_suppressPermissionEvent || _permissionCombo == null) return;
            int index = _permissionCombo.itemIndex;
            if (index < 0 || index >= PermissionComboLevels.Length) return;
            SetPermissionLevel(PermissionComboLevels[index], true);
        }

        /// <summary>
        /// Levels the combo does not list show as the nearest one it does: minimal as low, medium
        /// as high, xhigh as max.
        /// </summary>
        private static int ThinkingComboIndex(string level)
        {
            switch (level)
            {
                case "off": return 0;
                case "minimal":
                case "low": return 1;
                case "medium":
                case "high": return 2;
                // The default also catches any unrecognised value, so an unknown level shows as
                // max.
                default: return 3;
            }
        }

        /// <summary>
        /// 每帧调用：游戏的下拉框会在本地化刷新时改写显示文字，这里按当前档位拉回来。
        /// 只在不一致时写入，并压住由此引起的索引变化事件。
        /// </summary>
        private void EnsureThinkingComboText()
        {
            if (_thinkingCombo == null) return;
            // For example a stored level of "minimal" gives index 1 and the label for "low", while
            // _thinkingLevel itself keeps "minimal".
            int index = ThinkingComboIndex(_thinkingLevel);
            string label = Strings.Get("thinking.level." + ThinkingComboLevels[index]);
            if (_thinkingCombo.itemIndex == index && _thinkingCombo.text == label) return;
            _suppressThinkingLevelEvent = true;
            // The finally resets the flag even if a setter throws, so later player choices are
            // still heard.
            try
            {
                _thinkingCombo.itemIndex = index;
                _thinkingCombo.text = label;
            }
            finally { _suppressThinkingLevelEvent = false; }
        }

        private void EnsurePermissionComboText()
        {
            if (_permissionCombo == null) return;
            // Only an exact match counts; permission levels have no nearest-level table.
            int index = Array.IndexOf(PermissionComboLevels, _permissionLevel);
            // An unlisted level shows as limited (index 1); _permissionLevel itself keeps its
            // value.
            if (index < 0) index = 1;
            string label = Strings.Get("permission.level." + PermissionComboLevels[index]);
            if (_permissionCombo.itemIndex == index && _permissionCombo.text == label) return;
            _suppressPermissionEvent = true;
            try
            {
                _permissionCombo.itemIndex = index;
                _permissionCombo.text = label;
            }
            finally { _suppressPermissionEvent = false; }
        }

        // ================================================================
        //  消息与正文
        // ================================================================

        /// <summary>正文里还没有任何一行（欢迎语只在空白时出现）。</summary>
        public bool TranscriptEmpty
        {
            get { return _lines.Count == 0; }
        }

        /// <summary>
        /// Adds one message. Before the panel exists only the line is kept, and RebuildTranscript
        /// builds it later. An assistant message first goes into the reply card of the current
        /// turn that is streaming or still has an empty body, so a turn never shows two replies.
        /// A message of its own (a debug console line) belongs to no turn and never goes into a reply card.
        /// </summary>
        private void AddMessage(LineKind kind, string text, string gameTime = null, bool ownMessage = false)
        {
            // Null text is stored as empty, so later rendering and copy text never see null.
            text = text ?? string.Empty;
            // System lines carry no time; other kinds take the caller's time or, when none is
            // given, the current game clock. Own messages get turn 0, so no turn lookup ever
            // matches them.
            Line entry = new Line
            {
                Kind = kind,
                Text = text,
                TurnId = ownMessage ? 0 : _currentTurnId,
                Time = kind == LineKind.System ? null : (string.IsNullOrEmpty(gameTime) ? GameClock() : gameTime)
            };
            // Panel not built yet: the line is recorded and trimmed like any other, and no view is
            // touched.
            if (_content == null)
            {
                _lines.Add(entry);
                TrimHistory();
                _dirty = true;
                return;
            }

            // Own messages skip the merge. Without a reply template, every assistant message gets
            // its own plain item.
            if (kind == LineKind.Assistant && _replyTemplate != null && !ownMessage)
            {
                int replyIndex = FindReplyItemForText();
                if (replyIndex >= 0)
                {
                    Item existing = _items[replyIndex];
                    // The reply card is reused: its body and footer are redrawn with the full
                    // message, and the new line points at the same GameObject as the old one.
                    RenderReplyBody(existing.Reply, text);
                    ApplyReplyFooter(existing.Reply, text, entry.Time);
                    entry.Go = existing.Go;
                    // The reply's own line is replaced in place, so the thinking segments, cards
                    // and link targets gathered earlier in the turn stay with it.
                    int lineIndex = FindLineIndex(existing.Go);
                    if (lineIndex >= 0)
                    {
                        Line old = _lines[lineIndex];
                        entry.Thinking = old.Thinking;
                        entry.Cards = old.Cards;
                        entry.LinkTargets = old.LinkTargets;
                        entry.Steps = old.Steps;
                        _lines[lineIndex] = entry;
                    }
                    else
                    {
                        // If the reply's line cannot be found, the new line is appended so the
                        // card still has a record.
                        _lines.Add(entry);
                    }
                    // If this card was streaming, the full message takes the place of the streamed
                    // text, so the stream state is dropped here without going through EndStream.
                    if (_streamItem == replyIndex)
                    {
                        _streamItem = -1;
                        _stream.Length = 0;
                    }
                    UpdateReplyActionAvailability();
                    TrimHistory();
                    _dirty = true;
                    return;
                }
            }

            // Items take their turn id from _currentTurnId when created.
            int turnId = _currentTurnId;
            // Switched to the line's turn id so an own message gets an item with turn 0, then
            // restored so the current turn stays the same.
            _currentTurnId = entry.TurnId;
            int index = CreateItem(kind);
            _currentTurnId = turnId;
            // A failed CreateItem still records the line, but without a GameObject.
            if (index >= 0)
            {
                Item item = _items[index];
                entry.Go = item.Go;
                FillItem(index, entry);
            }
            _lines.Add(entry);
            UpdateReplyActionAvailability();
            TrimHistory();
            _dirty = true;
        }

        /// <summary>把一行的文字填进刚建好的条目：回复卡、用户气泡或普通消息。</summary>
        private void FillItem(int index, Line entry)
        {
            Item item = _items[index];
            // Reply cards go through RenderReplyBody and their footer, and skip the bubble sizing
            // used for other items.
            if (item.Reply != null)
            {
                RenderReplyBody(item.Reply, entry.Text);
                ApplyReplyFooter(item.Reply, entry.Text, entry.Time);
                return;
            }
            if (entry.Kind == LineKind.User)
            {
                // The player's text is shown as typed: no markdown, only icon tags.
                ApplyPlainText(item.Label, entry.Text);
                FitBubbleWidth(item.Go, entry.Text);
                ApplyUserFooter(index, entry.Text, entry.Time);
                return;
            }
            // Any other line, such as a system line or an assistant message without a reply card,
            // is shown as rich text in the body style.
            ApplyRichText(item.Label, entry.Text, RichOptions13, RichTextProfile.Body);
            FitBubbleWidth(item.Go, entry.Text);
        }

        /// <summary>
        /// The reply card that assistant text of the current turn goes into: the one streaming, or
        /// else the newest one of the turn whose body is still empty. -1 when there is none.
        /// </summary>
        private int FindReplyItemForText()
        {
            // The streaming card is used only if it is a reply card of the current turn; a
            // leftover index from another turn is passed over.
            if (_streamItem >= 0 && _streamItem < _items.Count && _items[_streamItem].Reply != null
                && _items[_streamItem].TurnId == _currentTurnId)
            {
                return _streamItem;
            }
            // Only the newest reply card of the turn is checked. If its body already has text the
            // loop stops, so an older empty card of the same turn is never picked.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                Item item = _items[i];
                if (item.Reply == null || item.TurnId != _currentTurnId) continue;
                if (item.Reply.Body == null || string.IsNullOrEmpty(item.Reply.Body.text)) return i;
                break;
            }
            return -1;
        }

        /// <summary>本轮已有的回复卡（最新的一张）；没有时为 -1，不新建。</summary>
        private int FindTurnReplyItem(int turnId)
        {
            // Turn ids of 0 or less mean no turn, so own messages and lines from before any turn
            // never match a reply card.
            if (turnId <= 0) return -1;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_items[i].Reply != null && _items[i].TurnId == turnId) return i;
            }
            return -1;
        }

        /// <summary>
        /// The reply card that cards and links of the current turn go into: the turn's newest reply
        /// card, made on the spot while a turn is under way so cards that arrive before any text
        /// still sit inside the reply. -1 outside a turn or without a reply template.
        /// </summary>
        private int FindReplyItemForCard()
        {
            int index = FindTurnReplyItem(_currentTurnId);
            // The lookup result is returned as is when a card exists, when there is no turn, or
            // when there is no template or panel to build one.
            if (index >= 0 || _currentTurnId <= 0 || _replyTemplate == null || _content == null) return index;
            // The index is looked up again after creation, because EnsureReplyForTurn returns the
            // view rather than its position.
            return EnsureReplyForTurn() != null ? FindTurnReplyItem(_currentTurnId) : -1;
        }

        /// <summary>
        /// The current turn's reply card, created when missing. A new card gets an empty assistant
        /// line, so thinking segments, cards and links have a line to be recorded on.
        /// </summary>
        private ReplyView EnsureReplyForTurn()
        {
            if (_content == null || _replyTemplate == null) return null;
            int index = FindTurnReplyItem(_currentTurnId);
            if (index >= 0) return _items[index].Reply;
            index = CreateItem(LineKind.Assistant);
            if (index < 0 || _items[index].Reply == null) return null;
            Item item = _items[index];
            // The placeholder line has empty text and no time until a message, a stream end or a
            // history reply fills it through FindLineIndex.
            _lines.Add(new Line { Kind = LineKind.Assistant, Text = string.Empty, TurnId = _currentTurnId, Go = item.Go });
            return item.Reply;
        }

        /// <summary>Index of the line whose object is go; -1 when none is.</summary>
        private int FindLineIndex(GameObject go)
        {
            // Lines are matched by reference identity, so the lookup does not depend on Unity's
            // overloaded null check for destroyed objects.
            if (ReferenceEquals(go, null)) return -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                if (ReferenceEquals(_lines[i].Go, go)) return i;
            }
            return -1;
        }

        /// <summary>回复卡的页脚：游戏时间、复制内容（去掉格式的纯文本）。</summary>
        private void ApplyReplyFooter(ReplyView reply, string text, string time)
        {
            if (reply == null) return;
            // The copy text is the plain form of the whole reply, kept on the view for the copy
            // action.
            reply.CopyText = ToPlainText(text);
            if (reply.Time != null) reply.Time.text = FormatGameTime(time);
            // An empty reply hides the footer, so a card with only thinking or tool cards shows no
            // time or copy row.
            if (reply.Footer != null) reply.Footer.SetActive(!string.IsNullOrEmpty(text));
        }

        // ================================================================
        //  流式回复
        // ================================================================

        /// <summary>
        /// 开始流式回复：文字流进本轮的回复卡（没有就新建一张）。没有回复模板时退回普通助手消息，
        /// 以说话人作前缀。
        /// </summary>
        public void BeginStream(string speaker)
        {
            if (_content == null) return;
            // Starting a stream discards any unfinished buffer and resets its render marker to -1.
            _stream.Length = 0;
            _lastStreamRenderLength = -1;
            if (_replyTemplate != null)
            {
                ReplyView reply = EnsureReplyForTurn();
                if (reply == null) return;
                // _streamItem points at the turn's newest reply card, which EnsureReplyForTurn has
                // just found or created.
                _streamItem = FindTurnReplyItem(_currentTurnId);
                if (reply.Body != null) reply.Body.gameObject.SetActive(true);
            }
            else
            {
                // Without a reply template, the stream gets its own plain item and line, timed
                // when the stream starts.
                int index = CreateItem(LineKind.Assistant);
                if (index < 0) return;
                _lines.Add(new Line { Kind = LineKind.Assistant, Text = string.Empty, TurnId = _currentTurnId, Go = _items[index].Go, Time = GameClock() });
                _streamItem = index;
                // The speaker prefix becomes part of the streamed text, and so part of the stored
                // line after EndStream.
                if (!string.IsNullOrEmpty(speaker)) _stream.Append(speaker).Append("  ");
            }
            _dirty = true;
        }

        public void AppendStreamDelta(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;
            // A delta with no open stream starts one without a speaker; if that also fails (no
            // panel or no card), the delta is dropped.
            if (_streamItem < 0) BeginStream(null);
            if (_streamItem < 0) return;
            _stream.Append(delta);
            _dirty = true;
        }

        /// <summary>
        /// 流式回复结束：按完整文本重排正文（表格只在这里拆分），补页脚，记入该回复的行。
        /// </summary>
        public void EndStream()
        {
            // A missing or out-of-range stream index only clears the buffer; nothing is rendered
            // or recorded.
            if (_streamItem < 0 || _streamItem >= _items.Count)
            {
                _streamItem = -1;
                _stream.Length = 0;
                return;
            }
            Item item = _items[_streamItem];
            string text = _stream.ToString();
            // The time is taken when the stream ends, replacing the start time given to a
            // template-less stream's line.
            string time = GameClock();
            if (item.Reply != null)
            {
                RenderReplyBody(item.Reply, text);
                ApplyReplyFooter(item.Reply, text, time);
            }
            else
            {
                // Without a reply card, the label is redrawn once as rich text with the whole
                // streamed text.
                ApplyRichText(item.Label, text, RichOptions13, RichTextProfile.Body);
            }
            int lineIndex = FindLineIndex(item.Go);
            if (lineIndex >= 0)
            {
                Line line = _lines[lineIndex];
                line.Text = text;
                line.Time = time;
                _lines[lineIndex] = line;
            }
            _streamItem = -1;
            _stream.Length = 0;
            _lastStreamRenderLength = -1;
            // Ending a stream also ends the wait for a response, so once no thinking segment is
            // open the reply buttons can appear.
            _awaitingResponse = false;
            UpdateReplyActionAvailability();
            TrimHistory();
            _dirty = true;
        }

        /// <summary>一轮结束（状态回到 idle、收到最终回复或出错）：收起加载组，放开回复操作。</summary>
        public void FinishTurn()
        {
            _awaitingResponse = false;
            // Only the turn's newest reply card has its loading group marked done.
            int index = FindTurnReplyItem(_currentTurnId);
            if (index >= 0) MarkLoadingDone(_items[index].Reply);
            UpdateReplyActionAvailability();
            _dirty = true;
        }

        /// <summary>回答被中断：已流出的文字保留，页脚标上「已停止」。</summary>
        public void EndInterrupted()
        {
            // Thinking is closed first with turnDone true, so its text is recorded before the
            // stream is finalised.
            EndThinking(true);
            if (_streamItem >= 0) EndStream();
            int index = FindTurnReplyItem(_currentTurnId);
            if (index >= 0)
            {
                ReplyView reply = _items[index].Reply;
                if (reply.Footer != null) reply.Footer.SetActive(true);
                if (reply.Stopped != null) reply.Stopped.gameObject.SetActive(true);
                // A time already set by EndStream is kept; only an empty time gets the current
                // clock.
                if (reply.Time != null && string.IsNullOrEmpty(reply.Time.text)) reply.Time.text = FormatGameTime(GameClock());
            }
            FinishTurn();
        }

        // ================================================================
        //  思考
        // ================================================================

        public void AppendThinkingDelta(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;
            // The first delta opens a block; if none can be made (no reply card or no thinking
            // root), every delta is dropped.
            if (_thinking == null) BeginThinking();
            if (_thinking == null) return;
            // Beyond the cap only the flag is set; the tail note is added when the block closes.
            int room = ThinkingRenderMaxChars - _thinkingText.Length;
            // With 5 characters of room left, a 10-character delta appends its first 5 and sets
            // the flag; after that, each delta is dropped whole.
            if (room <= 0)
            {
                _thinkingTruncated = true;
                return;
            }
            if (delta.Length > room)
            {
                _thinkingText.Append(delta, 0, room);
                _thinkingTruncated = true;
            }
            else
            {
                _thinkingText.Append(delta);
            }
            _dirty = true;
        }

        private void BeginThinking()
        {
            if (_thinking != null) return;
            // A thinking segment always lives in the turn's reply card, which is created here if
            // needed.
            ReplyView reply = EnsureReplyForTurn();
            Block b = EnsureThinkingBlock(reply);
            if (b == null) return;
            // The block opens expanded, with the streaming title in the accent colour and an empty
            // body; RenderThinking fills the body as text arrives.
            SetBlock(b, Strings.Get("thinking.title.streaming"), string.Empty, string.Empty, true, _accent);
            _thinking = b;
            _thinkingText.Length = 0;
            _thinkingTruncated = false;
            // -1 never equals a text length, so the next RenderThinking always draws, even for an
            // empty buffer.
            _thinkingRenderKey = -1;
            _dirty = true;
        }

        /// <summary>
        /// A thinking block in the reply card's loading group. The template's own block serves the
        /// first segment while no tool card shows; every later segment is a clone at the end of the
        /// tool group, so thinking and tool cards keep the order they arrived in.
        /// </summary>
        private Block EnsureThinkingBlock(ReplyView reply)
        {
            if (reply == null || reply.ThinkingRoot == null) return null;
            Block b;
            // The template's own block is used only for the first segment, and only while no tool
            // card is showing.
            if (reply.ThinkingBlocks.Count == 0 && !HasVisibleChild(reply.Tools))
            {
                b = reply.Thinking;
                // Bound on first use, and bound again if its Block has no GameObject.
                if (b == null || b.Go == null)
                {
                    b = BindReplyBlock(reply.ThinkingRoot.gameObject);
                    reply.Thinking = b;
                }
                reply.ThinkingRoot.gameObject.SetActive(true);
            }
            else
            {
                // Clones go to the end of the tool group, or to the end of the template's parent
                // when the card has no tool group.
                Transform parent = reply.Tools != null ? reply.Tools : reply.ThinkingRoot.parent;
                GameObject clone = UnityEngine.Object.Instantiate(reply.ThinkingRoot.gameObject, parent, false);
                // _itemSeq gives each clone a distinct name.
                clone.name = "thinking-block-" + (++_itemSeq);
                clone.SetActive(true);
                if (reply.Tools != null) reply.Tools.gameObject.SetActive(true);
                clone.transform.SetAsLastSibling();
                b = BindReplyBlock(clone);
            }
            b.Reply = reply;
            reply.ThinkingBlocks.Add(b);
            if (!reply.Blocks.Contains(b)) reply.Blocks.Add(b);
            // Every new thinking block puts the loading group back into the running state.
            ShowReplyLoading(reply);
            return b;
        }

        private static bool HasVisibleChild(RectTransform parent)
        {
            // Only the objects' own active flags are checked, so the answer does not depend on
            // whether the reply itself is shown.
            if (parent == null || !parent.gameObject.activeSelf) return false;
            for (int i = 0; i < parent.childCount; i++)
            {
                if (parent.GetChild(i).gameObject.activeSelf) return true;
            }
            return false;
        }

        /// <summary>
        /// 每帧渲染流入中的思考：只显示最后一段（ThinkingStreamWindow 字），文字长度没变就不重排。
        /// </summary>
        private void RenderThinking()
        {
            if (_thinking == null || _thinking.Body == null) return;
            int key = _thinkingText.Length;
            // The buffer only grows by appends within a segment, so an unchanged length means
            // unchanged text and no redraw.
            if (key == _thinkingRenderKey) return;
            _thinkingRenderKey = key;
            string text = _thinkingText.ToString();
            // Keeps the last ThinkingStreamWindow characters behind an ellipsis, so the visible
            // text stays bounded however long the segment grows.
            if (text.Length > ThinkingStreamWindow) text = "…" + text.Substring(text.Length - ThinkingStreamWindow);
            ApplyPlainText(_thinking.Body, text);
            // The summary follows the last line of the whole buffer after trailing whitespace is
            // dropped, not just the visible window, cut to 48 characters.
            if (_thinking.Summary != null) _thinking.Summary.text = Summarize(LastLine(_thinkingText.ToString()), 48);
            // GrowOnly is on while streaming and is turned off in EndThinking.
            if (_thinking.BodyClip != null) _thinking.BodyClip.GrowOnly = true;
        }

        /// <summary>
        /// 结束当前这段思考：标题换成「思考」，正文收起成摘要，记入回复的行。turnDone 时（一轮结束）
        /// 连同加载组一起标为已完成。
        /// </summary>
        public void EndThinking(bool turnDone)
        {
            Block b = _thinking;
            if (b != null)
            {
                string text = _thinkingText.ToString();
                // The truncation note becomes part of the text that is shown and recorded.
                if (_thinkingTruncated) text += Strings.Get("thinking.truncated");
                if (text.Trim().Length == 0)
                {
                    // A segment that never got text leaves no empty block behind.
                    if (b.Go != null) b.Go.SetActive(false);
                    RemoveBlockReference(b);
                }
                else
                {
                    // The finished segment closes collapsed, in the dim colour, with a
                    // 48-character summary and the full text as its body.
                    SetBlock(b, Strings.Get("thinking.title"), Summarize(text, 48), text, false, _textDim);
                    if (b.BodyClip != null) b.BodyClip.GrowOnly = false;
                    // The full segment text is recorded on the reply's line, so RebuildTranscript
                    // can build the block again.
                    RecordThinkingSegment(b.Reply, text);
                }
                _thinking = null;
                _thinkingText.Length = 0;
                _thinkingTruncated = false;
                _thinkingRenderKey = -1;
            }
            // turnDone settles the turn's loading group even when no segment was open.
            if (turnDone)
            {
                int index = FindTurnReplyItem(_currentTurnId);
                if (index >= 0) MarkLoadingDone(_items[index].Reply);
            }
            UpdateReplyActionAvailability();
            _dirty = true;
        }

        private void RecordThinkingSegment(ReplyView reply, string text)
        {
            if (reply == null) return;
            int lineIndex = FindLineIndex(reply.Go);
            // Nothing is recorded when the reply has no line in _lines.
            if (lineIndex < 0) return;
            Line line = _lines[lineIndex];
            if (line.Thinking == null) line.Thinking = new List<ThinkingSegment>();
            line.Thinking.Add(new ThinkingSegment { Text = text, Summary = Summarize(text, 48) });
            _lines[lineIndex] = line;
        }

        /// <summary>从思考或工具的引用表里拿掉一个块（块所在的对象将被销毁）。</summary>
        private void RemoveBlockReference(Block block)
        {
            if (block == null) return;
            ForgetBlock(block);
            if (block.Reply != null)
            {
                block.Reply.ThinkingBlocks.Remove(block);
                block.Reply.Blocks.Remove(block);
            }
        }

        // ================================================================
        //  加载组（思考与工具卡片的外框）
        // ================================================================

        private void ShowReplyLoading(ReplyView reply)
        {
            if (reply == null || reply.Loading == null) return;
            // Each part is switched on only when it is off, so repeated calls leave active parts
            // alone.
            if (!reply.Loading.gameObject.activeSelf) reply.Loading.gameObject.SetActive(true);
            if (reply.LoadingHeader != null && !reply.LoadingHeader.activeSelf) reply.LoadingHeader.SetActive(true);
            // wasDone is read before the flag is reset, because it decides below whether the group
            // must reopen.
            bool wasDone = reply.LoadingDone;
            reply.LoadingDone = false;
            if (reply.LoadingTitle != null)
            {
                reply.LoadingTitle.text = Strings.Get("loading.running");
                reply.LoadingTitle.color = _accent;
            }
            if (reply.LoadingSpinner != null) reply.LoadingSpinner.gameObject.SetActive(true);
            if (reply.LoadingSpin != null) reply.LoadingSpin.enabled = true;
            if (reply.LoadingChevron != null) reply.LoadingChevron.gameObject.SetActive(false);
            // A group that was closed as done opens again for the new work.
            if (wasDone || !reply.LoadingExpanded) ApplyLoadingExpanded(reply, true);
        }

        /// <summary>加载组标为已完成：转圈停下，换成可点开的箭头，组收起。从没显示过的组不动。</summary>
        private void MarkLoadingDone(ReplyView reply)
        {
            // Returns early for a hidden group or one already done, so repeated calls change
            // nothing.
            if (reply == null || reply.Loading == null || !reply.Loading.gameObject.activeSelf || reply.LoadingDone) return;
            reply.LoadingDone = true;
            if (reply.LoadingTitle != null)
            {
                reply.LoadingTitle.text = Strings.Get("loading.done");
                reply.LoadingTitle.color = _textDim;
            }
            if (reply.LoadingSpin != null) reply.LoadingSpin.enabled = false;
            if (reply.LoadingSpinner != null) reply.LoadingSpinner.gameObject.SetActive(false);
            if (reply.LoadingChevron != null) reply.LoadingChevron.gameObject.SetActive(true);
            ApplyLoadingExpanded(reply, false);
        }

        private void ApplyLoadingExpanded(ReplyView reply, bool expanded)
        {
            reply.LoadingExpanded = expanded;
            // When the content and the group are the same object, only the flag and chevron
            // change; hiding that object would hide the whole group.
            if (reply.LoadingContent != null && reply.LoadingContent != reply.Loading)
            {
                reply.LoadingContent.gameObject.SetActive(expanded);
            }
            if (reply.LoadingChevron != null) reply.LoadingChevron.text = expanded ? "▾" : "▸";
        }

        /// <summary>点加载组的标题：展开或收起其中的思考与工具卡片。</summary>
        private void ToggleLoadingGroup(ReplyView view)
        {
            if (view == null || view.Loading == null) return;
            ApplyLoadingExpanded(view, !view.LoadingExpanded);
            _suppressAutoScrollOnce = true;
            RebuildLayout();
        }

        // ================================================================
        //  块（思考段与工具卡片）
        // ================================================================

        /// <summary>填写一个块的标题、摘要、正文与展开状态。</summary>
        private void SetBlock(Block block, string title, string summary, string body, bool expanded, Color titleColor)
        {
            if (block == null) return;
            if (block.Title != null)
            {
                block.Title.text = title ?? string.Empty;
                block.Title.color = titleColor;
            }
            if (block.Summary != null) block.Summary.text = summary ?? string.Empty;
            // The accent strip takes the title colour at 55% opacity.
            if (block.Accent != null) block.Accent.color = new Color(titleColor.r, titleColor.g, titleColor.b, 0.55f);
            block.RawBody = body ?? string.Empty;
            // Block bodies are plain text, so thinking and tool output are never formatted as
            // markdown.
            if (block.Body != null) ApplyPlainText(block.Body, block.RawBody);
            block.Expanded = expanded;
            ApplyBlockExpanded(block);
        }

        private static void ApplyBlockExpanded(Block block)
        {
            // An expanded block with an empty body still keeps its body hidden; only the chevron
            // shows that it is expanded.
            bool show = block.Expanded && !string.IsNullOrEmpty(block.RawBody);
            GameObject bodyGo = block.BodyClip != null ? block.BodyClip.gameObject : (block.Body != null ? block.Body.gameObject : null);
            if (bodyGo != null && bodyGo.activeSelf != show) bodyGo.SetActive(show);
            if (block.BodyClip != null && show) block.BodyClip.Restart();
            if (block.Chevron != null) block.Chevron.text = block.Expanded ? "▾" : "▸";
        }

        /// <summary>点块的标题：展开或收起正文。</summary>
        private void ToggleBlock(Block block)
        {
            if (block == null) return;
            block.Expanded = !block.Expanded;
            ApplyBlockExpanded(block);
            _suppressAutoScrollOnce = true;
            RebuildLayout();
        }

        /// <summary>在回复卡的工具组末尾克隆一张工具卡片。</summary>
        private Block CreateToolBlock(ReplyView reply)
        {
            if (reply == null || reply.Tools == null || reply.ToolTemplate == null) return null;
            reply.Tools.gameObject.SetActive(true);
            // Cloned from the card's tool template and placed last, so tool cards and thinking
            // clones keep their arrival order.
            GameObject go = UnityEngine.Object.Instantiate(reply.ToolTemplate.gameObject, reply.Tools, false);
            go.name = "tool-" + (++_itemSeq);
            go.SetActive(true);
            go.transform.SetAsLastSibling();
            Block b = BindReplyBlock(go);
            b.Reply = reply;
            reply.Blocks.Add(b);
            ShowReplyLoading(reply);
            return b;
        }

        /// <summary>工具卡片正文：参数与结果两段，缺哪段就省掉哪段。</summary>
        private static string BuildToolBody(string args, string result)
        {
            var parts = new List<string>(2);
            if (!string.IsNullOrEmpty(args)) parts.Add(Strings.Get("tool.args") + "\n" + args);
            if (!string.IsNullOrEmpty(result)) parts.Add(Strings.Get("tool.result") + "\n" + result);
            // For example, args alone give the args heading, a newline and the args; with both
            // parts they are joined by a blank line; with neither the result is empty.
            return string.Join("\n\n", parts.ToArray());
        }

        /// <summary>
        /// One line, at most max characters: line breaks become spaces and a longer text is cut
        /// with "…". For example, a 60-character text at 48 gives 47 characters plus "…".
        /// </summary>
        private static string Summarize(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Carriage returns are removed before newlines become spaces, so "\r\n" turns into a
            // single space.
            string flat = text.Replace("\r", string.Empty).Replace('\n', ' ').Trim();
            return flat.Length <= max ? flat : flat.Substring(0, max - 1) + "…";
        }

        private static string LastLine(string text)
        {
            // Trailing whitespace is trimmed first, so a buffer ending in a newline gives its last
            // line that has text.
            string trimmed = text.TrimEnd();
            int cut = trimmed.LastIndexOf('\n');
            return cut >= 0 ? trimmed.Substring(cut + 1) : trimmed;
        }

        // ================================================================
        //  工具卡片
        // ================================================================

        /// <summary>
        /// 工具开始：每个 call_id 一张卡片，放在本轮回复卡的工具组里；同一 call_id 再次开始时复用
        /// 原卡片，只把状态改回运行中。
        /// </summary>
        public void BeginToolCard(string callId, string name, string argsText = null)
        {
            // Calls without an id, or made before the panel exists, are ignored and leave no card.
            if (string.IsNullOrEmpty(callId) || _content == null) return;
            // A tool call ends the thinking segment before it, so the next one starts a new block.
            if (_thinking != null) EndThinking(false);

            Block existing;
            // A card whose Block has no GameObject is treated as absent, and a new one is made.
            if (_toolBlocks.TryGetValue(callId, out existing) && existing.Go != null)
            {
                existing.Args = argsText;
                // Reusing the card keeps its title and shows the new args with no result yet,
                // collapsed and in the running state.
                SetBlock(existing, existing.Title != null ? existing.Title.text : string.Empty, Strings.Get("tool.running"),
                    BuildToolBody(argsText, null), false, _textDim);
                ShowReplyLoading(existing.Reply);
                return;
            }

            Block b = CreateToolBlock(EnsureReplyForTurn());
            if (b == null)
            {
                Plugin.Log.LogWarning("[UI] prefab 的回复卡缺少 tools/tool-template，工具卡片无法显示");
                return;
            }
            // An empty name falls back to the generic localized tool name in the title.
            SetBlock(b, Strings.Get("tool.title", string.IsNullOrEmpty(name) ? Strings.Get("tool.name") : name),
                Strings.Get("tool.running"), BuildToolBody(argsText, null), false, _textDim);
            b.Args = argsText;
            b.ToolName = name;
            _toolBlocks[callId] = b;
            // Each card gets its own System line holding title and status, with Block linking the
            // line back to the card; being System, it carries no time.
            _lines.Add(new Line
            {
                Kind = LineKind.System,
                Text = (b.Title != null ? b.Title.text : string.Empty) + " " + (b.Summary != null ? b.Summary.text : string.Empty),
                TurnId = _currentTurnId,
                Go = b.Go,
                Block = b
            });
            TrimHistory();
            _dirty = true;
        }

        /// <summary>
        /// 工具结束：卡片显示摘要（最多 64 字）和完整结果；失败的卡片展开并标成警告色。
        /// 没有对应的开始时当场补建一张。
        /// </summary>
        public void FinishToolCard(string callId, string name, bool ok, string summary, string detail = null)
        {
            if (string.IsNullOrEmpty(callId)) return;
            Block b;
            // If the start was missed, a card is made now without args, so its body holds only the
            // result.
            if (!_toolBlocks.TryGetValue(callId, out b) || b.Go == null)
            {
                BeginToolCard(callId, name);
                if (!_toolBlocks.TryGetValue(callId, out b) || b.Go == null) return;
            }
            // With no summary, the status is the localized ok or failed text.
            string shown = string.IsNullOrEmpty(summary) ? Strings.Get(ok ? "tool.ok" : "tool.failed") : summary;
            // Failures open expanded in the warning colour. The result section prefers detail and
            // falls back to the summary.
            SetBlock(b, b.Title != null ? b.Title.text : string.Empty, Summarize(shown, 64),
                BuildToolBody(b.Args, detail ?? summary), !ok, ok ? _textDim : WarnColor);
            int lineIndex = FindLineIndex(b.Go);
            if (lineIndex >= 0)
            {
                Line line = _lines[lineIndex];
                // The card's line text is refreshed to the title plus the new short status.
                line.Text = (b.Title != null ? b.Title.text : string.Empty) + " " + Summarize(shown, 64);
                _lines[lineIndex] = line;
            }
            _dirty = true;
        }

        /// <summary>
        /// 把工具返回的截图挂到工具卡片下方；同一张卡片再来一张图时替换原图。
        /// 卡片不存在或图片无法解码时忽略。
        /// </summary>
        public void AttachToolImage(string callId, byte[] imageBytes)
        {
            if (string.IsNullOrEmpty(callId) || imageBytes == null || imageBytes.Length == 0 || _content == null) return;
            Block b;
            if (!_toolBlocks.TryGetValue(callId, out b) || b.Go == null) return;
            Texture2D tex = null;
            Sprite sprite = null;
            try
            {
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the texture to the decoded image, or returns false for bytes
                // it cannot decode.
                if (!tex.LoadImage(imageBytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    return;
                }
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                // The image node is made once per card: at least 120 high, 220 preferred, aspect
                // kept, and not a click target.
                if (b.ImageRt == null)
                {
                    RectTransform rt = UiFactory.Node("tool-image", b.Go.transform);
                    LayoutElement layout = rt.gameObject.AddComponent<LayoutElement>();
                    layout.minHeight = 120f;
                    layout.preferredHeight = 220f;
                    layout.flexibleHeight = 0f;
                    Image img = rt.gameObject.AddComponent<Image>();
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                    b.ImageRt = rt;
                }
                if (b.ImageOwner == null) b.ImageOwner = b.ImageRt.gameObject.AddComponent<ToolImageSprite>();
                // The owner frees the previous texture and sprite, so a second image for the same
                // call replaces the first in the same slot.
                b.ImageOwner.Adopt(tex, sprite);
                Image current = b.ImageRt.GetComponent<Image>();
                if (current != null) current.sprite = sprite;
                // Cleared once Adopt owns them, so the catch below cannot destroy objects that are
                // now in use.
                tex = null;
                sprite = null;
                _dirty = true;
            }
            catch (Exception ex)
            {
                // A failure before Adopt destroys whatever was created, so the texture and sprite
                // do not outlive the attempt.
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Plugin.Log.LogWarning("[UI] 截图显示失败：" + ex.Message);
            }
        }

        // ================================================================
        //  蓝图卡片
        // ================================================================

        /// <summary>用蓝图信息填写一张卡片：图标、标题、描述、元信息与按钮文字。</summary>
        private void ApplyCard(CardView view, BlueprintCardInfo card)
        {
            if (view == null || card == null) return;
            // Blueprint text is escaped before it is shown; the localized fallback strings are
            // used as they are.
            if (view.Name != null) view.Name.text = Escape(card.DisplayTitle);
            if (view.Description != null)
            {
                view.Description.text = string.IsNullOrEmpty(card.Description)
                    ? Strings.Get("blueprint.card.no_description")
                    : Escape(card.Description);
            }
            if (view.Meta != null)
            {
                string meta = BuildBlueprintMeta(card);
                string created = Strings.Get("blueprint.card.meta.created",
                    string.IsNullOrEmpty(card.CreatedAt) ? Strings.Get("blueprint.card.unknown_date") : card.CreatedAt);
                // The meta text and the created date are joined by " · "; with no meta only the
                // date shows, and an empty CreatedAt uses the unknown-date text.
                view.Meta.text = string.IsNullOrEmpty(meta) ? created : meta + " · " + created;
            }
            if (view.ThumbLabel != null) view.ThumbLabel.text = Strings.Get("blueprint.card.thumb");
            Sprite icon = ResolveBlueprintIcon(card);
            // The icon and the fallback are opposites, so exactly one of them shows; the recipe
            // thumbnail is always hidden here.
            if (view.ThumbIconRoot != null) view.ThumbIconRoot.SetActive(icon != null);
            if (view.ThumbIcon != null) view.ThumbIcon.sprite = icon;
            if (view.ThumbFallback != null) view.ThumbFallback.SetActive(icon == null);
            if (view.ThumbRecipeRoot != null) view.ThumbRecipeRoot.SetActive(false);
            if (view.UseLabel != null) view.UseLabel.text = Strings.Get("blueprint.card.paste");
        }

        // ================================================================
        //  回复操作（重新生成 / 撤回）
        // ================================================================

        /// <summary>
        /// 只有最后一轮的回复卡、且空闲时才显示「重新生成」与「撤回」；压缩卡只能撤回（撤销压缩）。
        /// </summary>
        private void UpdateReplyActionAvailability()
        {
            // Idle means no open stream, no pending response and no open thinking segment.
            bool idle = _streamItem < 0 && !_awaitingResponse && _thinking == null;
            TurnEntry last = _turns.Count > 0 ? _turns[_turns.Count - 1] : null;
            for (int i = 0; i < _items.Count; i++)
            {
                ReplyView reply = _items[i].Reply;
                if (reply == null) continue;
                // Only cards of the last turn get buttons, and only when idle; the buttons on
                // every other card are hidden.
                bool isLast = idle && last != null && reply.TurnId == last.Id;
                // A compaction turn keeps withdraw but never shows regenerate.
                SetButtonShown(reply.Return, isLast && !last.IsCompaction);
                SetButtonShown(reply.Withdraw, isLast);
            }
        }

        private static void SetButtonShown(Button button, bool shown)
        {
            // SetActive is called only when the state actually changes.
            if (button != null && button.gameObject.activeSelf != shown) button.gameObject.SetActive(shown);
        }

        // ================================================================
        //  重建、清空与历史回放
        // ================================================================

        /// <summary>按布局重算正文高度（展开、收起、插图之后）。</summary>
        private void RebuildLayout()
        {
            if (_content == null) return;
            // The layout is rebuilt immediately so sizes read after a toggle or image are current.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// 面板建好后把之前只记了数据的行补建出来（窗口创建前收到的系统行、卡片和回放）。
        /// 同一轮的蓝图行并进该轮的回复卡；没有回复卡时蓝图行自己变成一张只有卡片的回复。
        /// </summary>
        private void RebuildTranscript()
        {
            // Nothing to build before the panel exists or when there are no lines.
            if (_content == null || _lines.Count == 0) return;
            for (int lineIndex = 0; lineIndex < _lines.Count; lineIndex++)
            {
                Line entry = _lines[lineIndex];
                // Items take their turn id from _currentTurnId when created.
                _currentTurnId = entry.TurnId;
                try
                {
                    // Lines that already have a view are skipped, so calling this again only
                    // builds what is missing.
                    if (entry.Go != null) continue;
                    if (entry.Kind == LineKind.Blueprint)
                    {
                        // A blueprint line merges only into a reply card of its own turn that
                        // already exists.
                        int replyIndex = _replyTemplate != null ? FindTurnReplyItem(entry.TurnId) : -1;
                        if (replyIndex >= 0)
                        {
                            // Merged into the turn's reply: the cards move to the reply's line and
                            // this line goes, so the index steps back.
                            Item target = _items[replyIndex];
                            AddCards(target.Reply, entry.Cards);
                            int targetLine = FindLineIndex(target.Go);
                            if (targetLine >= 0)
                            {
                                Line merged = _lines[targetLine];
                                if (merged.Cards == null) merged.Cards = new List<BlueprintCardInfo>();
                                if (entry.Cards != null) merged.Cards.AddRange(entry.Cards);
                                _lines[targetLine] = merged;
                            }
                            _lines.RemoveAt(lineIndex);
                            lineIndex--;
                            continue;
                        }
                        if (_replyTemplate != null)
                        {
                            // With a template but no card for its turn, the blueprint line becomes
                            // an empty assistant line and falls through, building a reply card
                            // that holds only its cards.
                            entry.Kind = LineKind.Assistant;
                            entry.Text = string.Empty;
                            if (string.IsNullOrEmpty(entry.Time)) entry.Time = GameClock();
                        }
                        else
                        {
                            // Without a reply template, only the first card of the line is shown.
                            BlueprintCardInfo first = entry.Cards != null && entry.Cards.Count > 0 ? entry.Cards[0] : null;
                            entry.Go = CreateBlueprintCard(first);
                            _lines[lineIndex] = entry;
                            continue;
                        }
                    }

                    int index = CreateItem(entry.Kind);
                    if (index < 0) continue;
                    Item item = _items[index];
                    entry.Go = item.Go;
                    _lines[lineIndex] = entry;
                    if (item.Reply != null)
                    {
                        // Saved steps already hold the thinking, so they win over the segments.
                        if (entry.Steps != null && entry.Steps.Count > 0) AppendHistorySteps(item.Reply, entry.Steps);
                        else if (entry.Thinking != null) RebuildThinking(item.Reply, entry.Thinking);
                        // History is complete, so its loading group is closed at once.
                        MarkLoadingDone(item.Reply);
                        AddCards(item.Reply, entry.Cards);
                        AddLinkCards(item.Reply, entry.LinkTargets);
                    }
                    FillItem(index, entry);
                    // A user line in a real turn links the turn entry to the newly built bubble.
                    if (entry.Kind == LineKind.User && entry.TurnId > 0) UpdateTurnUserGo(entry.TurnId, entry.Go);
                }
                catch (Exception error)
                {
                    // A failure on one line is logged and the remaining lines are still built.
                    Plugin.Log.LogWarning("[UI] 补建聊天记录第 " + lineIndex + " 条失败（" + entry.Kind + "）：" + error.Message);
                }
            }
            // The loop changed _currentTurnId line by line, so it is set to the last line's turn.
            if (_lines.Count > 0) _currentTurnId = _lines[_lines.Count - 1].TurnId;
            UpdateReplyActionAvailability();
            TrimHistory();
            _dirty = true;
            ScrollToBottom();
        }

        private void RebuildThinking(ReplyView reply, List<ThinkingSegment> segments)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                // Empty segments are skipped, and a missing summary is worked out again from the
                // text.
                if (string.IsNullOrEmpty(segments[i].Text)) continue;
                Block b = EnsureThinkingBlock(reply);
                // A missing thinking root gives no block, which stops the loop.
                if (b == null) return;
                string summary = string.IsNullOrEmpty(segments[i].Summary) ? Summarize(segments[i].Text, 48) : segments[i].Summary;
                SetBlock(b, Strings.Get("thinking.title"), summary, segments[i].Text, false, _textDim);
            }
        }

        /// <summary>
        /// 清空正文（换会话、换存档之前）：销毁所有条目，丢掉流式、思考与工具状态和本窗口的轮次。
        /// 会话列表本身保留。
        /// </summary>
        public void ClearTranscript()
        {
            // A line and its item share one GameObject, so the set keeps it from being destroyed
            // twice.
            var destroyed = new HashSet<GameObject>();
            foreach (Line line in _lines)
            {
                if (line.Go != null && destroyed.Add(line.Go)) ReleaseAndDestroy(line.Go);
            }
            foreach (Item item in _items)
            {
                if (item.Go != null && destroyed.Add(item.Go)) ReleaseAndDestroy(item.Go);
            }
            _lines.Clear();
            _items.Clear();
            _toolBlocks.Clear();
            _linkTargets.Clear();
            _linkHandlers.Clear();
            _thinking = null;
            _thinkingText.Length = 0;
            _thinkingTruncated = false;
            _thinkingRenderKey = -1;
            _stream.Length = 0;
            _streamItem = -1;
            _lastStreamRenderLength = -1;
            _awaitingResponse = false;
            foreach (TurnEntry turn in _turns)
            {
                // Only rows of compaction turns are destroyed here.
                if (turn.Row != null && turn.IsCompaction) UnityEngine.Object.Destroy(turn.Row);
            }
            _turns.Clear();
            _currentTurnId = 0;
            _focusedTurnId = 0;
            RebuildConversationIndex();
            RefreshIndexEmpty();
            _dirty = true;
        }

        private void ReleaseAndDestroy(GameObject go)
        {
            ReleaseLinksUnder(go);
            // Deactivated first: Destroy only takes effect at the end of the frame.
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// 回放一条历史回复：步骤（思考与工具）进加载组，正文与页脚照常显示。缺游戏时间时显示
        /// 「--:--」，因为它不是此刻发生的。
        /// </summary>
        public void AppendHistoryReply(HistoryMessageInfo message)
        {
            if (message == null) return;
            string text = message.Text ?? string.Empty;
            string time = string.IsNullOrEmpty(message.GameTime) ? "--:--" : message.GameTime;
            if (_content == null)
            {
                // Before the panel exists, the message is stored with its steps for
                // RebuildTranscript to replay.
                _lines.Add(new Line { Kind = LineKind.Assistant, Text = text, TurnId = _currentTurnId, Time = time, Steps = message.Steps });
                _awaitingResponse = false;
                TrimHistory();
                _dirty = true;
                return;
            }
            ReplyView reply = EnsureReplyForTurn();
            if (reply == null)
            {
                // Without a reply card, the message falls back to AppendLine with the same text
                // and time.
                AppendLine(null, text, time);
                return;
            }
            // Steps are replayed before the body, and then the loading group closes.
            AppendHistorySteps(reply, message.Steps);
            MarkLoadingDone(reply);
            RenderReplyBody(reply, text);
            ApplyReplyFooter(reply, text, time);
            int lineIndex = FindLineIndex(reply.Go);
            if (lineIndex >= 0)
            {
                Line line = _lines[lineIndex];
                line.Text = text;
                line.Time = time;
                line.Steps = message.Steps;
                _lines[lineIndex] = line;
            }
            // Any stream in progress is dropped, since a history reply is already complete.
            _streamItem = -1;
            _stream.Length = 0;
            _awaitingResponse = false;
            UpdateReplyActionAvailability();
            TrimHistory();
            _dirty = true;
        }

        private void AppendHistorySteps(ReplyView reply, List<HistoryStepInfo> steps)
        {
            if (reply == null || steps == null) return;
            for (int i = 0; i < steps.Count; i++)
            {
                HistoryStepInfo step = steps[i];
                if (step == null) continue;
                // Steps of other kinds, thinking without text and tools without a name are all
                // skipped.
                if (step.Kind == "thinking" && !string.IsNullOrEmpty(step.Text))
                {
                    Block b = EnsureThinkingBlock(reply);
                    if (b != null) SetBlock(b, Strings.Get("thinking.title"), Summarize(step.Text, 48), step.Text, false, _textDim);
                }
                else if (step.Kind == "tool" && !string.IsNullOrEmpty(step.Name))
                {
                    Block b = CreateToolBlock(reply);
                    if (b == null) continue;
                    // The status prefers the saved summary, then the ok or failed text by Ok, and
                    // the running text when Ok is unknown.
                    string status = !string.IsNullOrEmpty(step.Summary) ? step.Summary
                        : step.Ok == false ? Strings.Get("tool.failed")
                        : step.Ok == true ? Strings.Get("tool.ok")
                        : Strings.Get("tool.running");
                    // History cards show the name through ToolNames.Label, while live cards put
                    // the name into the title as given.
                    SetBlock(b, Strings.Get("tool.title", ToolNames.Label(step.Name)), Summarize(status, 64),
                        BuildToolBody(step.Args, step.Detail ?? step.Summary), false, step.Ok == false ? WarnColor : _textDim);
                    b.Args = step.Args;
                    b.ToolName = step.Name;
                }
            }
        }
    }
}
