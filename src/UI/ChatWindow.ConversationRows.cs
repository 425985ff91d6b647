/*
 * Keeps the chat window's conversation index in step with the chat: status icons, record rows that
 * expand five at a time, matching chat turns to rows, and scrolling to a turn. It also handles the
 * title input with its icon picker, withdrawing turns, undoing a compaction and regenerating the
 * last reply. Most actions change local state first and then raise a request event such as
 * ConversationSwitchRequested; a throwing handler is only logged. Switching conversations leaves a
 * pending scroll or pending focus in fields that TryFocusPendingConversationRecord reads once the
 * switch has made that conversation active. Any rebuild of record rows must be followed by
 * LinkTurnsToConversationRows, because turns keep references to those rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;
using BepInEx.Configuration;
using DallaTor.Common.Protocol;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Builds the relative "last active" label for an index entry, using game ticks when a
        /// reply tick exists and wall-clock milliseconds otherwise.
        /// </summary>
        private static string ConversationTimeLabel(ConversationInfo info)
        {
            // A missing conversation, or one with neither a reply tick nor an update time, gets an
            // empty label.
            if (info == null) return string.Empty;
            long elapsedSeconds;
            // The tick path needs loaded game data, because it reads the current game tick.
            if (info.LastReplyTick > 0L && GameMain.data != null)
                elapsedSeconds = (GameMain.gameTick - info.LastReplyTick) / GameTickPerSecond;
            else if (info.UpdatedAt > 0L)
                elapsedSeconds = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - info.UpdatedAt) / 1000L;
            else
                return string.Empty;
            // Clamps negative ages, such as a reply tick ahead of the current tick, to zero so
            // they show as "just now".
            if (elapsedSeconds < 0L) elapsedSeconds = 0L;

            if (elapsedSeconds < GameTickPerSecond) return I18n.Strings.Get("chat.conversation.time.just_now");
            // Under one hour the minutes figure is the elapsed seconds divided by
            // GameTickPerSecond.
            if (elapsedSeconds < 3600L) return I18n.Strings.Get("chat.conversation.time.minutes", elapsedSeconds / GameTickPerSecond);

            // Hours in tenths with integer division: 5400 s gives 15, shown as 1 and 5; 36000 s
            // gives 100 and falls through to whole hours (10).
            long tenths = elapsedSeconds * 10L / 3600L;
            if (tenths < 100L) return I18n.Strings.GetInvariant("chat.conversation.time.hours_tenths", tenths / 10L, tenths % 10L);
            return I18n.Strings.Get("chat.conversation.time.hours", elapsedSeconds / 3600L);
        }

        // ── sidecar 频道工作状态 → 该对话索引行的状态标志 ──
        // running 时显示 loading，attention 时显示警告，completed 时在后台会话显示「新消息」。
        public void SetConversationActivity(string conversationId, string state, string reason = null)
        {
            // A missing id or state changes nothing.
            if (string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(state)) return;
            // "idle" drops the entry so StatusOf reports Normal. Any state not handled here
            // returns before the header refresh.
            if (state == "idle") _conversationStatus.Remove(conversationId);
            else if (state == "running") _conversationStatus[conversationId] = ConversationStatus.Running;
            else if (state == "attention") _conversationStatus[conversationId] = ConversationStatus.Attention;
            else if (state == "completed")
            {
                // 当前看着的会话不需要「新消息」提示 — 收掉；后台会话才需要提醒
                if (conversationId == _activeConversationId) _conversationStatus.Remove(conversationId);
                else _conversationStatus[conversationId] = ConversationStatus.Completed;
            }
            else return;
            // Only an existing view is repainted; the stored status is still read the next time
            // that view's header is built.
            var v = FindConversationView(conversationId);
            if (v != null) UpdateConversationHeader(v);
        }

        // 对话索引条目的当前状态；切回当前会话时消化掉「待查看」提示
        private ConversationStatus StatusOf(string conversationId)
        {
            // Reading the status can change it: a Completed mark on the active conversation is
            // removed here, so the "new" badge disappears the first time the row is drawn after
            // switching to it.
            if (string.IsNullOrEmpty(conversationId)) return ConversationStatus.Normal;
            if (conversationId == _activeConversationId &&
                _conversationStatus.TryGetValue(conversationId, out var pending) &&
                pending == ConversationStatus.Completed)
            {
                _conversationStatus.Remove(conversationId);
                return ConversationStatus.Normal;
            }
            return _conversationStatus.TryGetValue(conversationId, out var s) ? s : ConversationStatus.Normal;
        }

        /// <summary>
        /// Shows exactly one of the four status icons and also sets the chevron's colour and angle
        /// and the spinner's motion.
        /// </summary>
        private void ApplyConversationStatus(ConversationView view)
        {
            if (view == null) return;
            // StatusOf is called first because it may clear a Completed mark, which changes which
            // icon is shown.
            var status = StatusOf(view.Id);
            SetStatusIconActive(view.StatusChevron, status == ConversationStatus.Normal);
            SetStatusIconActive(view.StatusWarning, status == ConversationStatus.Attention);
            SetStatusIconActive(view.StatusLoading, status == ConversationStatus.Running);
            SetStatusIconActive(view.StatusNew, status == ConversationStatus.Completed);
            // 当前会话的箭头用强调色
            if (view.StatusChevron != null)
                view.StatusChevron.color = status == ConversationStatus.Normal && view.Id == _activeConversationId ? _accent : Color.white;
            // 箭头角度：展开时 -90°，折叠时 0°
            if (status == ConversationStatus.Normal && view.StatusChevron != null)
            {
                // The spin helpers are added on first use and cached on the view, so repeated
                // refreshes reuse one component.
                view.StatusChevronSpin ??= view.StatusChevron.gameObject.AddComponent<ChevronSpin>();
                // Angle is set without animation because this is a state sync, not a user toggle.
                view.StatusChevronSpin.SetAngle(view.Expanded ? -90f : 0f, animate: false);
            }
            // 运行中时 loading 图标转动
            if (view.StatusLoading != null)
            {
                view.StatusLoadingSpin ??= view.StatusLoading.gameObject.AddComponent<LoadingSpin>();
                // Stops the spinner whenever the status is no longer Running, even though the icon
                // is also hidden.
                view.StatusLoadingSpin.SetSpinning(status == ConversationStatus.Running);
            }
        }

        /// <summary>
        /// Only calls SetActive when the state actually differs.
        /// </summary>
        private static void SetStatusIconActive(Image icon, bool active)
        {
            if (icon != null && icon.gameObject.activeSelf != active) icon.gameObject.SetActive(active);
        }

        // ── 按会话内容重建对话索引条目 ──
        private void BuildConversationRecords(ConversationView view)
        {
            // Rebuilds the record rows from scratch: old rows are destroyed and new rows are made
            // from the two templates under view.Records.
            if (view == null || view.Records == null) return;

            // 清掉模板以外的旧条目
            for (int i = view.Records.childCount - 1; i >= 0; i--)
            {
                // Walks backwards so destroying children cannot disturb the indices still to be
                // visited; the two templates are skipped so they stay available.
                var child = view.Records.GetChild(i);
                if (child == _recordTemplate || child == _expandMoreTemplate) continue;
                // Deactivates before Destroy because Unity destroys at the end of the frame, and
                // an active row would still take part in this frame's layout.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Clearing these lists leaves turns pointing at destroyed rows until
            // LinkTurnsToConversationRows runs again.
            view.Rows.Clear();
            view.RowRecords.Clear();
            view.ExpandMore = null;
            view.ExpandMoreText = null;

            var records = view.Info != null ? view.Info.Records : new List<ConversationRecordInfo>();
            int total = records.Count;
            // Shows at least five rows and at most all of them. With 12 records, Visible 0 gives 5
            // and Visible 20 gives 12; with 3 records the next line lowers it to 3.
            int count = Mathf.Clamp(view.Visible <= 0 ? 5 : view.Visible, 5, Mathf.Max(5, total));
            if (total < 5) count = total;
            // Writes the clamped count back so ExpandConversation grows from the number actually
            // shown.
            view.Visible = count;
            for (int n = 0; n < count; n++)
            {
                // Reads from the end so row n is the nth newest record; RowRecords keeps the same
                // newest-first order.
                var record = records[total - 1 - n]; // 最新的排在前面
                var row = UnityEngine.Object.Instantiate(_recordTemplate.gameObject, view.Records, false);
                row.name = "record-" + (n + 1);
                row.SetActive(true);
                var label = row.transform.Find("link/label")?.GetComponent<Text>();
                if (label != null)
                {
                    // 按文本宽度截断，超出部分用“…”
                    float width = label.rectTransform.rect.width;
                    // A label not yet laid out reports a tiny width, so a fixed 210 is used in
                    // that case.
                    if (width <= 20f) width = 210f;
                    label.text = FitLabel(record.Text, label.fontSize, width - 4f);
                    label.color = Color.white;
                }
                // The hover component is reused if the template already carries one; otherwise it
                // is added.
                var rowHover = row.GetComponent<ChatIndexRowHover>();
                if (rowHover == null) rowHover = row.AddComponent<ChatIndexRowHover>();
                rowHover.HoverBackground = row.GetComponent<Graphic>();
                var captured = record;
                // Each click carries the conversation id and this row's record, so
                // OnConversationRecordClicked can switch or focus without looking the row up.
                rowHover.Clicked += () => OnConversationRecordClicked(view.Id, captured);
                view.Rows.Add(row);
                view.RowRecords.Add(record);
            }

            // 超出显示数量时，多出来的部分折叠，用「展开更多」那条展开
            if (count < total)
            {
                // The "expand more" row is only created when records are hidden, and it shows how
                // many remain (12 total, 5 shown gives 7).
                var more = UnityEngine.Object.Instantiate(_expandMoreTemplate.gameObject, view.Records, false);
                more.name = "expand-more";
                more.SetActive(true);
                // 「展开更多」显示剩余条数
                var moreTextRef = more.transform.Find("label")?.GetComponent<Text>();
                if (moreTextRef != null) moreTextRef.text = I18n.Strings.Get("chat.index.expand_more", total - count);
                var btn = more.GetComponent<Button>();
                if (btn != null)
                {
                    // Clears any listeners already on the button so a click triggers only this
                    // conversation's ExpandConversation.
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() => ExpandConversation(view.Id));
                }
                view.ExpandMore = more;
                view.ExpandMoreText = moreTextRef;
            }
            // The rows are built even while collapsed; only the container is hidden.
            view.Records.gameObject.SetActive(view.Expanded);
        }

        private void OnConversationHeaderClicked(string conversationId)
        {
            // Ignores a header click in the same frame that _suppressHeaderClickFrame was set.
            if (_suppressHeaderClickFrame == Time.frameCount) return;
            if (FindConversationView(conversationId) == null) return;
            // Clicking another conversation asks to open it and queues a scroll to the bottom,
            // dropping any pending record focus; clicking the active one folds or unfolds it.
            if (conversationId != _activeConversationId)
            {
                _pendingScrollBottomConversationId = conversationId;
                _pendingFocusConversationId = null;
                _pendingFocusText = null;
                _pendingFocusTimestamp = 0L;
                try { ConversationSwitchRequested?.Invoke(conversationId); }
                catch (Exception e) { Plugin.Log.LogWarning("[索引] 请求打开会话失败：" + e.Message); }
            }
            else
            {
                ToggleConversation(conversationId);
            }
        }

        /// <summary>
        /// Flips the expanded state, stores it in _conversationExpanded by id, and then redraws in
        /// order: header, rows, turn links, selection.
        /// </summary>
        private void ToggleConversation(string conversationId)
        {
            var view = FindConversationView(conversationId);
            if (view == null) return;
            view.Expanded = !view.Expanded;
            _conversationExpanded[view.Id] = view.Expanded;
            // Makes sure a newly expanded view has a row count before the rows are built.
            if (view.Expanded && view.Visible <= 0) view.Visible = 5;
            UpdateConversationHeader(view);
            BuildConversationRecords(view);
            // The rows were just replaced, so turns are relinked before the selection highlight is
            // refreshed.
            LinkTurnsToConversationRows();
            RefreshIndexSelection();
        }

        /// <summary>
        /// Shows five more records, capped at the total: with 12 records, 5 becomes 10 and then 12.
        /// The new value is stored per conversation in _conversationVisible.
        /// </summary>
        private void ExpandConversation(string conversationId)
        {
            var view = FindConversationView(conversationId);
            if (view == null) return;
            int count = view.Info != null ? view.Info.Records.Count : 0;
            view.Visible = Mathf.Min(view.Visible + 5, count);
            _conversationVisible[view.Id] = view.Visible;
            BuildConversationRecords(view);
            UpdateConversationHeader(view);
            LinkTurnsToConversationRows();
            RefreshIndexSelection();
        }

        /// <summary>
        /// Linear search by id; an empty id or no match gives null, and every caller treats null as
        /// "do nothing".
        /// </summary>
        private ConversationView FindConversationView(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var view in _conversationViews)
                if (view != null && view.Id == id) return view;
            return null;
        }

        private void OnNewConversationClicked()
        {
            try { ConversationCreateRequested?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("[索引] 请求新建会话失败：" + e.Message); }
        }

        private void OnDeleteConversationClicked(string conversationId)
        {
            try { ConversationDeleteRequested?.Invoke(conversationId); }
            catch (Exception e) { Plugin.Log.LogWarning("[索引] 请求删除会话失败：" + e.Message); }
        }

        /// <summary>
        /// Flips the pin locally first so the UI reacts at once, then asks for the same value; a
        /// failed request is only logged and the local flip stays.
        /// </summary>
        private void OnConversationPinClicked(string conversationId)
        {
            var conv = FindConversation(conversationId);
            if (conv == null) return;
            bool want = !conv.Pinned;
            SetConversationPinned(conversationId, want); // 本地先改，界面立刻反映
            try { ConversationPinRequested?.Invoke(conversationId, want); }
            catch (Exception e) { Plugin.Log.LogWarning("[索引] 请求置顶会话失败：" + e.Message); }
        }

        /// <summary>
        /// For a conversation that is not active, saves the record's text and timestamp as a
        /// pending focus and asks for a switch. The focus is applied later by
        /// TryFocusPendingConversationRecord.
        /// </summary>
        private void OnConversationRecordClicked(string conversationId, ConversationRecordInfo record)
        {
            if (record == null) return;
            if (conversationId != _activeConversationId)
            {
                // Clears the pending scroll-to-bottom so it does not override the focus after the
                // switch.
                _pendingScrollBottomConversationId = null;
                _pendingFocusConversationId = conversationId;
                _pendingFocusText = record.Text;
                _pendingFocusTimestamp = record.Timestamp;
                try { ConversationSwitchRequested?.Invoke(conversationId); }
                catch (Exception e) { Plugin.Log.LogWarning("[索引] 请求切换会话失败：" + e.Message); }
                return;
            }
            FocusConversationRecord(record);
        }

        /// <summary>
        /// Searches from the newest turn backwards, so the latest turn with matching text wins when
        /// there are duplicates.
        /// </summary>
        private void FocusConversationRecord(ConversationRecordInfo record)
        {
            if (record == null || string.IsNullOrEmpty(record.Text)) return;
            for (int i = _turns.Count - 1; i >= 0; i--)
            {
                var entry = _turns[i];
                if (entry.IsCompaction) continue; // 压缩记录没有用户消息可定位
                if (entry.Text != record.Text) continue;
                // Timestamps only rule out a match when both sides have one; a zero timestamp,
                // such as after regenerating, matches on text alone.
                if (record.Timestamp > 0L && entry.Timestamp > 0L && entry.Timestamp != record.Timestamp) continue;
                FocusTurn(entry.Id);
                return;
            }
        }

        /// <summary>
        /// Runs only once the pending conversation has become active. The pending fields are
        /// cleared before focusing, so each pending focus is applied at most once.
        /// </summary>
        private void TryFocusPendingConversationRecord()
        {
            if (string.IsNullOrEmpty(_pendingFocusConversationId) ||
                _pendingFocusConversationId != _activeConversationId) return;
            var record = ConversationRecordInfo.Create(_pendingFocusText, _pendingFocusTimestamp);
            _pendingFocusConversationId = null;
            _pendingFocusText = null;
            _pendingFocusTimestamp = 0L;
            FocusConversationRecord(record);
        }

        // ── 把聊天回合和对话索引条目对上 ──
        private void LinkTurnsToConversationRows()
        {
            // Clears every turn's Row and Link first, so turns that no longer match keep no stale
            // row reference.
            foreach (var entry in _turns) { entry.Row = null; entry.Link = null; }
            var view = FindConversationView(_activeConversationId);
            if (view == null || view.Info == null) return;

            // Each row can be claimed by only one turn, so two turns with the same text map to two
            // different rows.
            var claimed = new bool[view.Rows.Count];
            // Uses the shorter of the two lists in case they differ in length.
            var count = Mathf.Min(view.Rows.Count, view.RowRecords.Count);
            // 同文本的索引条目可能有多条，按时间戳配对，别让两个回合抢一条
            foreach (var entry in _turns)
            {
                if (entry.IsCompaction) continue;
                for (int i = 0; i < count; i++)
                {
                    if (claimed[i]) continue;
                    var rec = view.RowRecords[i];
                    if (rec == null || rec.Text != entry.Text) continue;
                    // A timestamp mismatch skips the row only when both timestamps are set.
                    // Otherwise the first unclaimed row with the same text, in newest-first row
                    // order, is taken.
                    if (entry.Timestamp > 0L && rec.Timestamp > 0L && entry.Timestamp != rec.Timestamp) continue;
                    claimed[i] = true;
                    var row = view.Rows[i];
                    entry.Row = row;
                    // Keeps the row's label too, so other code can style the linked entry without
                    // searching for it again.
                    entry.Link = row.transform.Find("link/label")?.GetComponent<Text>();
                    break;
                }
            }
        }

        /// <summary>
        /// Makes a string usable as a GameObject name: empty gives "default", and every character
        /// other than a letter, digit, '_' or '-' becomes '_', so "a b/c" becomes "a_b_c".
        /// </summary>
        private static string SafeNodeName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "default";
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char ch = chars[i];
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-') chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>
        /// Flattens line breaks to spaces, then cuts the text to fit maxWidth with a trailing
        /// ellipsis, never treating the limit as less than 20.
        /// </summary>
        internal static string FitLabel(string text, int fontSize, float maxWidth)
        {
            string t = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (t.Length == 0) return string.Empty;
            maxWidth = Mathf.Max(20f, maxWidth);
            // Returns the text unchanged when EstimateTextWidth says it already fits.
            if (EstimateTextWidth(t, fontSize) <= maxWidth) return t;

            float ellipsis = fontSize * 0.55f;
            float width = 0f;
            var sb = new StringBuilder(t.Length);
            for (int i = 0; i < t.Length;)
            {
                int next = i + 1;
                // Rough per-character widths: code points above 0x2E80 count as a full font size,
                // others as 0.55 of it, and an icon tag counts once as a full font size.
                float w = t[i] > 0x2E80 ? fontSize : fontSize * 0.55f;
                // An icon tag is copied whole or not at all, so truncation never cuts a tag in
                // half.
                if (TryReadIconTag(t, i, out var tagEnd))
                {
                    next = tagEnd;
                    w = fontSize;
                }
                // Room for the ellipsis is kept at every step. At size 13 with maxWidth 50, each
                // Latin character is 7.15; after five characters (35.75), adding 14.3 would exceed
                // 50, so "abcde…" results.
                if (width + w + ellipsis > maxWidth) break;
                sb.Append(t, i, next - i);
                width += w;
                i = next;
            }
            // Trailing spaces are trimmed so the ellipsis follows the last visible character.
            return sb.ToString().TrimEnd() + "…";
        }

        // 图标标签：反斜杠开头、分号结尾，中间是字母、数字、'-' 或 '_'
        private static bool TryReadIconTag(string text, int start, out int end)
        {
            // end stays at start on every failure except an empty tag.
            end = start;
            if (text == null || start < 0 || start >= text.Length || text[start] != '\\') return false;
            // Looks at no more than 23 characters after the backslash, so a stray backslash cannot
            // cause a scan of the whole string.
            int max = Mathf.Min(text.Length, start + 24);
            for (int i = start + 1; i < max; i++)
            {
                char ch = text[i];
                if (ch == ';')
                {
                    end = i + 1;
                    // An empty tag ("\;") is rejected, even though end has already been moved past
                    // it.
                    return i > start + 1;
                }
                if (!(ch >= 'a' && ch <= 'z') && !(ch >= 'A' && ch <= 'Z') && !(ch >= '0' && ch <= '9') && ch != '-' && ch != '_')
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Fits a header title to the width of its mask at a fixed font size of 13, using
        /// ConversationTitleFallbackWidth when the mask is missing or not yet laid out.
        /// </summary>
        private static string HeaderTitleLabel(ConversationView view, string text)
        {
            float width = view?.TitleMask != null ? view.TitleMask.rect.width : 0f;
            if (width <= 20f) width = ConversationTitleFallbackWidth;
            return FitLabel(text, 13, width - 4f);
        }

        // ── 对话标题编辑与图标插入 ──

        private void EnsureConversationTitle()
        {
            // Connects the title input found at a fixed path under the panel; without it the
            // method does nothing, so title editing is simply absent.
            var input = _panel != null ? _panel.Find("content-column/title/name-input") as RectTransform : null;
            if (input == null) return;
            _conversationTitleInput = input.GetComponent<InputField>();
            _conversationTitleOver = input.Find("name-over")?.GetComponent<Text>();
            if (_conversationTitleInput != null)
            {
                // Removes the listener before adding it, so calling this again does not fire the
                // rename twice.
                _conversationTitleInput.onEndEdit.RemoveListener(OnConversationTitleEndEdit);
                _conversationTitleInput.onEndEdit.AddListener(OnConversationTitleEndEdit);
            }
            // 标题显示组件：连接输入框与覆盖文字
            if (_conversationTitleInput != null && _conversationTitleOver != null)
            {
                // Reuses the display component if one is already attached, and points it at the
                // current input and overlay text.
                var receiver = input.GetComponent<ConversationTitleDisplay>();
                if (receiver == null) receiver = input.gameObject.AddComponent<ConversationTitleDisplay>();
                receiver.Input = _conversationTitleInput;
                receiver.Over = _conversationTitleOver;
                _conversationTitleDisplay = receiver;
            }
            // 图标选择器弹在标题输入框下方
            var title = input.GetComponent<UIInputField>();
            if (title != null) title.calcIconPickerPopupPos = PickerPositionBelowTitleInput;
            // Applies the preferred icon mapping to every title text before the button is rebound.
            AssignTitleIconMapping(TryGetPreferredIconMapping());
            BindTitleIconButton(); // 图标按钮改为打开选择器
        }

        // 标题图标按钮：清掉原有的点击处理，改成打开图标选择器，
        // 选中的图标标签插在光标处（_titleIconCaret 在打开前记录）
        private void BindTitleIconButton()
        {
            // Replaces the title's icon button handler with OnTitleIconClicked; if the button, the
            // input or UiButtonOnClickField is missing, the button keeps its old handler.
            var title = _conversationTitleInput != null
                ? _conversationTitleInput.GetComponent<UIInputField>() : null;
            if (title == null || title.iconSelectBtn == null || UiButtonOnClickField == null) return;
            try
            {
                // Setting the delegate field to null removes the existing handlers first, so
                // repeated binding leaves exactly one.
                UiButtonOnClickField.SetValue(title.iconSelectBtn, null);
                title.iconSelectBtn.onClick += OnTitleIconClicked;
            }
            catch (Exception e) { Plugin.Log.LogWarning("接管标题图标按钮失败：" + e.Message); }
        }

        private void OnTitleIconClicked(int data)
        {
            if (_conversationTitleInput == null) return;
            try
            {
                // A second click while the picker is open closes it instead of opening it again.
                if (UISignalTagPicker.isOpened) { UISignalTagPicker.Close(); return; }
                // Stores the caret and selection anchor now so OnTitleIconPicked can restore them
                // before inserting.
                _titleIconCaret = _conversationTitleInput.caretPosition;
                _titleIconAnchor = _conversationTitleInput.selectionAnchorPosition;
                // 选择器可能被本窗口遮住 → 调到前面
                BoostPickerAboveWindow(UISignalTagPicker._PickerTrans, "标题图标");
                // The picker is positioned by PickerPositionBelowTitleInput, the same callback
                // assigned to calcIconPickerPopupPos.
                UISignalTagPicker.Popup(PickerPositionBelowTitleInput(), OnTitleIconPicked);
            }
            catch (Exception e) { Plugin.Log.LogWarning("打开标题图标选择器失败：" + e.Message); }
        }

        private void OnTitleIconPicked(int signalId)
        {
            // A signal id of 0 inserts nothing.
            if (signalId == 0 || _conversationTitleInput == null) return;
            try
            {
                string tag = LDB.signals.IconTag(signalId);
                // Signals without an icon tag are ignored.
                if (string.IsNullOrEmpty(tag)) return;
                _conversationTitleInput.caretPosition = _titleIconCaret;
                _conversationTitleInput.selectionAnchorPosition = _titleIconAnchor;
                // Inserts at the caret or selection saved when the picker opened.
                _conversationTitleInput.InsertGeneralString(tag, true);
                // 插入后强制刷新显示
                _conversationTitleInput.ForceLabelUpdate();
                // Gives focus back to the input so typing can continue after the insertion.
                _conversationTitleInput.ActivateInputField();
                Plugin.Log.LogInfo($"[标题] 插入图标 tag='{tag}' → '{_conversationTitleInput.text}'");
            }
            catch (Exception e) { Plugin.Log.LogWarning("插入标题图标失败：" + e.Message); }
        }

        /// <summary>
        /// Applies the mapping to the message input's text. Re-assigning the same mapping is
        /// skipped to avoid a needless mesh rebuild.
        /// </summary>
        private void AssignInputIconMapping(TextIconMapping mapping)
        {
            if (mapping == null || _input == null) return;
            var text = _input.textComponent;
            if (text == null || text.iconMapping == mapping) return;
            text.iconMapping = mapping;
            text.SetVerticesDirty();
        }

        /// <summary>
        /// Applies one mapping to the title input, its overlay text and every conversation view's
        /// title, so icon tags look the same in all of them.
        /// </summary>
        private void AssignTitleIconMapping(TextIconMapping mapping)
        {
            if (mapping == null) return;
            if (_conversationTitleInput != null) AssignIconMapping(_conversationTitleInput.textComponent, mapping);
            AssignIconMapping(_conversationTitleOver, mapping);
            foreach (var view in _conversationViews)
                if (view != null) AssignIconMapping(view.Title, mapping);
        }

        /// <summary>
        /// Shows the active conversation's title, or an empty title when there is none.
        /// SetTextWithoutNotify keeps this from firing the input's change events.
        /// </summary>
        private void RefreshConversationTitle()
        {
            var conv = FindConversation(_activeConversationId);
            string title = conv != null ? conv.Title : string.Empty;
            if (_conversationTitleInput != null && _conversationTitleInput.text != title)
                _conversationTitleInput.SetTextWithoutNotify(title ?? string.Empty);
            _conversationTitleDisplay?.RefreshNow();
        }

        private void OnConversationTitleEndEdit(string value)
        {
            // Saves the frame in which editing ended in _titleEditEndFrame.
            _titleEditEndFrame = Time.frameCount;
            string conversationId = _activeConversationId;
            var conv = FindConversation(conversationId);
            if (conv == null) { RefreshConversationTitle(); return; }
            // An empty or unchanged title is not sent; the input is reset to the stored title
            // instead.
            string normalized = NormalizeConversationTitleInput(value);
            if (normalized.Length == 0 || normalized == conv.Title)
            {
                RefreshConversationTitle();
                return;
            }
            // The local title is left as it is; only the request is sent. If invoking the request
            // throws, the input goes back to the stored title.
            try { ConversationRenameRequested?.Invoke(conversationId, normalized); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[标题] 请求重命名失败：" + e.Message);
                RefreshConversationTitle();
            }
        }

        /// <summary>
        /// Turns control characters into spaces, collapses whitespace runs to one space, trims, and
        /// keeps at most 40 chars: "  a\tb\n c " becomes "a b c".
        /// </summary>
        private static string NormalizeConversationTitleInput(string value)
        {
            var raw = value ?? string.Empty;
            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                sb.Append(char.IsControl(ch) ? ' ' : ch);
            }
            var normalized = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            var chars = normalized.ToCharArray();
            if (chars.Length > 40)
                return new string(chars, 0, 40).TrimEnd();
            return normalized;
        }

        // ── 回合撤回 ──
        // 从当前会话的记录里删掉指定回合对应的条目。
        private void RemoveActiveConversationRecord(string text, long timestampMs)
        {
            var conv = FindConversation(_activeConversationId);
            if (conv == null) return;
            // Only a record that was actually removed goes on to the title reset and timestamp
            // update.
            if (!conv.RemoveRecord(text, timestampMs)) return;
            // 整个对话被撤回清空后标题回到「新对话」，免得左栏悬着一个已经不存在内容的名字
            if (conv.RecordCount == 0) conv.SetTitle(I18n.Strings.Get("chat.conversation.new"));
            // Stamps the change in Unix milliseconds, the same unit ConversationTimeLabel reads
            // from UpdatedAt.
            conv.MarkUpdated(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Marks a turn as focused, then scrolls so its user message sits in the middle of the
        /// viewport.
        /// </summary>
        private void FocusTurn(int turnId)
        {
            TurnEntry target = null;
            foreach (var entry in _turns)
                if (entry.Id == turnId) { target = entry; break; }
            if (target == null) return;
            _focusedTurnId = turnId;
            RefreshIndexSelection();

            GameObject userGo = target.UserGo;
            // Looks up the user line's GameObject once and caches it on the turn.
            if (userGo == null)
            {
                for (int i = 0; i < _lines.Count; i++)
                {
                    if (_lines[i].Kind == LineKind.User && _lines[i].TurnId == turnId)
                    {
                        userGo = _lines[i].Go;
                        target.UserGo = userGo;
                        break;
                    }
                }
            }
            if (userGo == null || _scroll == null || _content == null) return;
            // Forces a layout pass so the positions read below are current after new content has
            // been added.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            var userRt = userGo.GetComponent<RectTransform>();
            var viewport = _scroll.viewport;
            if (userRt == null || viewport == null) return;
            float viewportHeight = viewport.rect.height;
            float contentHeight = _content.rect.height;
            // The scrollable range is at least 1, which avoids dividing by zero when the content
            // is shorter than the viewport.
            float scrollableHeight = Mathf.Max(1f, contentHeight - viewportHeight);
            // Negates the y position to get the distance down from the content's top edge.
            float anchoredY = -userRt.anchoredPosition.y;
            // Cancels any remaining bottom-stick frames so they do not override this position.
            _scrollBottomFrames = 0;
            // 刚回放完的内容还待渲染：这次渲染不再贴底，免得盖掉定位。
            _suppressAutoScrollOnce = _dirty;
            // Centres the line, where 1 is the top. Content 2000, viewport 500, line at y -800: 1
            // - (800 - 250) / 1500 ≈ 0.633.
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(1f - (anchoredY - viewportHeight * 0.5f) / scrollableHeight);
        }

        private void WithdrawTurn(TurnEntry entry)
        {
            // Compaction entries are not withdrawn here; RemoveCompaction handles them.
            if (entry == null || entry.IsCompaction) return;
            RemoveTurnVisuals(entry.Id);
            _turns.Remove(entry);
            RemoveActiveConversationRecord(entry.Text, entry.Timestamp);
            if (_focusedTurnId == entry.Id) _focusedTurnId = 0;
            // The current turn falls back to the turn of the last remaining line, or 0 when no
            // lines are left.
            if (_currentTurnId == entry.Id) _currentTurnId = _lines.Count > 0 ? _lines[_lines.Count - 1].TurnId : 0;
            RebuildConversationIndex();
            UpdateReplyActionAvailability();
            _dirty = true;
            Plugin.Log.LogInfo(string.Format("[撤回] 已从窗口撤回回合 {0}", entry.Id));
            // The request is raised after the window has already removed the turn; if it fails,
            // the failure is only logged and nothing is restored.
            try { WithdrawRequested?.Invoke(entry.Text, entry.Timestamp); }
            catch (Exception e) { Plugin.Log.LogWarning("[撤回] 通知 sidecar 删除回合失败：" + e.Message); }
        }

        private void RemoveTurnVisuals(int turnId)
        {
            // A GameObject shared by a line and an item is destroyed only once.
            var destroyed = new HashSet<GameObject>();
            // Both loops run backwards so RemoveAt does not shift indices still to be visited.
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                var line = _lines[i];
                if (line.TurnId != turnId) continue;
                if (line.Block != null) ForgetBlock(line.Block);
                if (line.Go != null && destroyed.Add(line.Go)) UnityEngine.Object.Destroy(line.Go);
                _lines.RemoveAt(i);
            }
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_items[i].TurnId != turnId) continue;
                var go = _items[i].Go;
                if (go != null && destroyed.Add(go)) UnityEngine.Object.Destroy(go);
                _items.RemoveAt(i);
                // Removing an item before the streaming item shifts its index down by one:
                // _streamItem 5 with item 2 removed becomes 4.
                if (_streamItem > i) _streamItem--;
            }
        }

        public void RemoveCompaction(string compactionId)
        {
            // The loop keeps the last match, so an empty id targets the newest compaction and a
            // given id targets its last occurrence.
            int target = -1;
            for (int i = 0; i < _turns.Count; i++)
            {
                var entry = _turns[i];
                if (!entry.IsCompaction) continue;
                if (string.IsNullOrEmpty(compactionId) || entry.CompactionId == compactionId) target = i;
            }
            if (target < 0) return;
            var removed = _turns[target];
            RemoveTurnVisuals(removed.Id);
            // A compaction entry's Row is destroyed together with the entry, and the index is then
            // refreshed.
            if (removed.Row != null) UnityEngine.Object.Destroy(removed.Row);
            _turns.RemoveAt(target);
            if (_focusedTurnId == removed.Id) _focusedTurnId = 0;
            if (_currentTurnId == removed.Id) _currentTurnId = _lines.Count > 0 ? _lines[_lines.Count - 1].TurnId : 0;
            RefreshIndexSelection();
            RefreshIndexEmpty();
            UpdateReplyActionAvailability();
            _dirty = true;
            Plugin.Log.LogInfo("[索引] 已撤销压缩记录 " + (removed.CompactionId ?? "(latest)"));
        }

        private void RequestRegenerate(ReplyView view)
        {
            if (view == null) return;
            // 只有最后一条回复可以重新生成：输出中/等回复/思考中不触发（防止连点与并发）
            if (_streamItem >= 0 || _awaitingResponse || _thinking != null) return;
            // Only the last turn can be regenerated.
            if (_turns.Count == 0 || view.TurnId != _turns[_turns.Count - 1].Id) return;

            TurnEntry turnEntry = null;
            for (int i = 0; i < _turns.Count; i++)
                if (_turns[i].Id == view.TurnId) { turnEntry = _turns[i]; break; }
            // Compactions and turns without text have no user message to send again.
            if (turnEntry == null || turnEntry.IsCompaction || string.IsNullOrEmpty(turnEntry.Text)) return;

            // 窗口侧：先撤掉这条回复
            RemoveAssistantSide(view.TurnId);
            // Marks a reply as awaited before the request, so the guard above blocks another
            // regenerate right away.
            _awaitingResponse = true;
            _dirty = true;
            Plugin.Log.LogInfo(string.Format("[重新生成] 重新推理回合 {0}：{1}", view.TurnId, ShortText(turnEntry.Text)));
            try
            {
                RegenerateRequested?.Invoke(turnEntry.Text, turnEntry.Timestamp);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[重新生成] 通知 sidecar 重新推理失败：" + e.Message);
            }
            finally
            {
                // Zero disables timestamp checks, so this turn is matched to index rows and
                // records by text alone; this happens even if the request throws.
                turnEntry.Timestamp = 0L; // 原时间戳作废
            }
        }
    }
}
