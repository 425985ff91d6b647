/*
 * Maintains the chat window's conversation index: a list of ConversationInfo models shown as group
 * rows that are cloned from hidden prefab templates inside a scroll view. EnsureChatIndex resolves
 * the prefab nodes once. After that, each change (applying or upserting conversations, adding a
 * turn record, pinning, removing, switching the active id) edits _conversations and the per-id
 * dictionaries, re-sorts the list and calls RebuildConversationIndex. A rebuild saves each view's
 * expand and visible state, destroys every group and recreates them. Turns are kept in _turns, and
 * non-compaction turns also become records of the active conversation. Pending focus and scroll
 * requests are consumed when FinishConversationReplay runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaTor.Common.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Finds the chat-index subtree under _panel by fixed child paths and caches the nodes.
        /// With no _panel it returns without touching any field. Missing pieces are only logged,
        /// and the index then stays inert, because RebuildConversationIndex returns early while
        /// _chatIndexContent or _conversationTemplate is null.
        /// </summary>
        private void EnsureChatIndex()
        {
            if (_panel == null) return;
            _chatIndex = _panel.Find("chat-index") as RectTransform;
            if (_chatIndex == null)
            {
                Plugin.Log.LogWarning("[UI] prefab 缺少 chat-index，索引不可用");
                return;
            }

            // Each lookup checks the previous node for null, so a missing scroll root or viewport
            // leaves null fields instead of throwing.
            RectTransform scrollRoot = _chatIndex.Find("chat-index-scroll") as RectTransform;
            RectTransform viewport = scrollRoot != null
                ? scrollRoot.Find("viewport") as RectTransform
                : null;
            _chatIndexScroll = scrollRoot != null
                ? scrollRoot.GetComponent<ScrollRect>()
                : null;
            _chatIndexContent = viewport != null
                ? viewport.Find("content") as RectTransform
                : null;
            if (_chatIndexContent != null)
            {
                // The record-row and expand-more templates sit inside the group template's records
                // node, so every cloned group carries its own copies of them.
                _conversationTemplate = _chatIndexContent
                    .Find("conversation-group-template") as RectTransform;
                _recordTemplate = _conversationTemplate != null
                    ? _conversationTemplate.Find("records/record-row-template") as RectTransform
                    : null;
                _expandMoreTemplate = _conversationTemplate != null
                    ? _conversationTemplate.Find("records/expand-more-template") as RectTransform
                    : null;
            }
            // The empty-state label and the new-conversation button are optional and are resolved
            // even when the completeness check below fails.
            RectTransform empty = _chatIndex.Find("chat-index-empty") as RectTransform;
            _chatIndexEmpty = empty != null ? empty.GetComponent<Text>() : null;
            _newConversationButton = _chatIndex.Find("chat-index-topbar/new-conversation")
                ?.GetComponent<Button>();
            // Title setup runs before the completeness check, so it still happens when the index
            // structure is incomplete.
            EnsureConversationTitle();

            if (_chatIndexScroll == null || _chatIndexContent == null
                || _conversationTemplate == null || _recordTemplate == null
                || _expandMoreTemplate == null)
            {
                Plugin.Log.LogWarning("[UI] prefab 的 chat-index 结构不完整：需要 conversation-group-template/record-row-template/expand-more-template");
                return;
            }
            // Templates are hidden so they never appear as real rows; CreateConversationGroup
            // activates each clone explicitly.
            _conversationTemplate.gameObject.SetActive(false);
            _recordTemplate.gameObject.SetActive(false);
            _expandMoreTemplate.gameObject.SetActive(false);
            if (_newConversationButton != null)
            {
                // Clearing listeners before adding one keeps repeated calls from stacking
                // duplicate click handlers.
                _newConversationButton.onClick.RemoveAllListeners();
                _newConversationButton.onClick.AddListener(OnNewConversationClicked);
                // A tooltip failure is caught and only logged, so the rest of the index setup and
                // the first rebuild still run.
                try
                {
                    UIButton tip = _newConversationButton.GetComponent<UIButton>();
                    if (tip != null)
                    {
                        // The settings are edited on a local copy and then written back through
                        // tip.tips before UpdateTip is called. A corner of 0 is replaced by 9, and
                        // any other configured corner is kept.
                        UIButton.TipSettings tipSettings = tip.tips;
                        tipSettings.tipTitle = I18n.Strings.Get("chat.index.new.tip");
                        tipSettings.tipText = string.Empty;
                        if (tipSettings.corner == 0)
                            tipSettings.corner = 9;
                        tip.tips = tipSettings;
                        tip.UpdateTip();
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("新会话按钮提示失败：" + e.Message);
                }
            }
            else
            {
                Plugin.Log.LogWarning("[UI] prefab 缺少 chat-index-topbar/new-conversation，新建会话不可用");
            }
            // Copies the host canvas layer onto the whole index subtree so its elements render on
            // the same layer as the canvas.
            if (_hostCanvas != null) SetLayerRecursively(_chatIndex, _hostCanvas.gameObject.layer);
            RebuildConversationIndex();
        }

        /// <summary>
        /// Records a chat turn. UserGo is taken from the last entry of _lines at call time, so this
        /// must run right after the user's line is appended. If _lines is empty, UserGo is null and
        /// can be filled in later through UpdateTurnUserGo. Null text is stored as an empty string.
        /// </summary>
        private void AddTurn(int turnId, string text, long timestampMs = 0, bool isCompaction = false,
            string compactionId = null, int tokensBefore = 0, int estimatedTokensAfter = 0,
            bool addIndexRecord = true)
        {
            GameObject userGo = _lines.Count > 0 ? _lines[_lines.Count - 1].Go : null;
            _turns.Add(new TurnEntry
            {
                Id = turnId,
                Text = text ?? string.Empty,
                Timestamp = timestampMs,
                UserGo = userGo,
                IsCompaction = isCompaction,
                CompactionId = compactionId,
                TokensBefore = tokensBefore,
                EstimatedTokensAfter = estimatedTokensAfter
            });
            // Compaction turns are kept in _turns but never create an index record and never
            // refresh the empty label. Passing addIndexRecord false stores a normal turn without
            // adding a second record for it.
            if (addIndexRecord && !isCompaction)
                AddActiveConversationRecord(text, timestampMs);
            if (!isCompaction) RefreshIndexEmpty();
        }

        /// <summary>
        /// Linear search by id. Only the first matching turn is updated, and an unknown id is
        /// ignored.
        /// </summary>
        private void UpdateTurnUserGo(int turnId, GameObject go)
        {
            for (int i = 0; i < _turns.Count; i++)
            {
                if (_turns[i].Id != turnId) continue;
                _turns[i].UserGo = go;
                return;
            }
        }

        /// <summary>
        /// Appends the text as a record of the active conversation. When the active id matches no
        /// conversation, a conversation with id "legacy" is created, added and made active. Null or
        /// empty text adds nothing.
        /// </summary>
        private void AddActiveConversationRecord(string text, long timestampMs)
        {
            if (string.IsNullOrEmpty(text)) return;
            ConversationInfo info = FindConversation(_activeConversationId);
            if (info == null)
            {
                info = ConversationInfo.Create("legacy", I18n.Strings.Get("chat.conversation.current"));
                _conversations.Add(info);
                _activeConversationId = info.Id;
            }
            // A timestamp of zero or below is replaced with the current UTC time in milliseconds.
            long ms = timestampMs > 0 ? timestampMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConversationRecordInfo record = ConversationRecordInfo.Create(
                text, ms, null);
            info.AddRecord(record);
            // Only the first record sets the title, through ConversationTitle; later records keep
            // it.
            if (info.RecordCount == 1) info.SetTitle(ConversationTitle(text));
            info.MarkUpdated(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Forces the group to be expanded with at least 5 visible records, both in the saved
            // dictionaries and in the live view. RebuildConversationIndex below first copies each
            // view's state back into the dictionaries, so updating only the dictionaries would be
            // overwritten. For example, Visible 3 becomes 5, while Visible 8 stays 8.
            _conversationExpanded[info.Id] = true;
            int visible;
            if (!_conversationVisible.TryGetValue(info.Id, out visible) || visible < 5)
                _conversationVisible[info.Id] = 5;
            ConversationView existingView = FindConversationView(info.Id);
            if (existingView != null)
            {
                existingView.Expanded = true;
                if (existingView.Visible < 5) existingView.Visible = 5;
            }
            // The conversation is moved to the front before sorting. LINQ OrderBy is stable, so it
            // wins ties when pin state and both timestamps are equal.
            _conversations.Remove(info);
            _conversations.Insert(0, info);
            SortConversations();
            RebuildConversationIndex();
        }

        /// <summary>
        /// Replaces CR and LF with spaces, trims, and caps the result at 18 characters plus an
        /// ellipsis. For example, a 25-character line becomes its first 18 characters followed by
        /// "…", 19 characters in all. Runs of spaces inside the text are not collapsed, and an
        /// empty result gives the localized new-conversation string.
        /// </summary>
        private static string ConversationTitle(string text)
        {
            string trimmed = (text ?? string.Empty)
                .Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (trimmed.Length == 0) return I18n.Strings.Get("chat.conversation.new");
            return trimmed.Length > 18 ? trimmed.Substring(0, 18) + "…" : trimmed;
        }

        /// <summary>
        /// Returns the first non-null entry whose Id equals the argument. A null or empty id
        /// returns null without scanning.
        /// </summary>
        private ConversationInfo FindConversation(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (ConversationInfo info in _conversations)
                if (info != null && info.Id == id) return info;
            return null;
        }

        /// <summary>
        /// Reorders _conversations in place and returns true only if some position now holds a
        /// different id, so callers can skip a rebuild. The id snapshot is taken first, and
        /// ordering keeps every item, so both lists have the same length for the index-by-index
        /// check.
        /// </summary>
        private bool SortConversations()
        {
            var beforeIds = _conversations.ConvertAll(conversation => conversation?.Id);
            var ordered = OrderConversations(_conversations);
            _conversations.Clear();
            _conversations.AddRange(ordered);
            for (int i = 0; i < _conversations.Count; i++)
                if (!string.Equals(beforeIds[i], _conversations[i]?.Id, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// The key !Pinned is false for pinned entries, and false sorts before true, so pinned
        /// conversations come first. Next comes the newest UpdatedAt, then the newest CreatedAt. A
        /// null entry sorts as unpinned with zero timestamps. For example, a pinned conversation
        /// updated at 100 still precedes an unpinned one updated at 500.
        /// </summary>
        private static List<ConversationInfo> OrderConversations(List<ConversationInfo> source)
        {
            return source.OrderBy(conversation => !(conversation?.Pinned ?? false))
                .ThenByDescending(conversation => conversation?.UpdatedAt ?? 0L)
                .ThenByDescending(conversation => conversation?.CreatedAt ?? 0L)
                .ToList();
        }

        /// <summary>
        /// An unknown id or an unchanged pin state returns before any re-sort or rebuild.
        /// </summary>
        public void SetConversationPinned(string conversationId, bool pinned)
        {
            ConversationInfo info = FindConversation(conversationId);
            if (info == null || info.Pinned == pinned) return;
            info.SetPinned(pinned);
            SortConversations();
            RebuildConversationIndex();
        }

        public string ActiveConversationId { get { return _activeConversationId; } }

        /// <summary>
        /// Replaces the whole list and drops null entries. If activeId is empty, the first
        /// conversation after sorting becomes active, which is a pinned or most recent one. A
        /// non-empty activeId is kept even when no conversation has that id.
        /// </summary>
        public void ApplyConversations(List<ConversationInfo> conversations, string activeId)
        {
            _conversations.Clear();
            if (conversations != null)
                foreach (ConversationInfo info in conversations)
                    if (info != null) _conversations.Add(info);
            _activeConversationId = activeId;
            SortConversations();
            if (string.IsNullOrEmpty(_activeConversationId) && _conversations.Count > 0)
                _activeConversationId = _conversations[0].Id;
            // Opening a conversation clears its Completed status, through MarkConversationSeen.
            MarkConversationSeen(_activeConversationId);
            RebuildConversationIndex();
        }

        /// <summary>
        /// Replaces an existing entry with the same id in place, or inserts the new one at the
        /// front, then re-sorts. A conversation without an id is ignored. Activation happens only
        /// when makeActive is true.
        /// </summary>
        public void UpsertConversation(ConversationInfo conversation, bool makeActive)
        {
            if (conversation == null || string.IsNullOrEmpty(conversation.Id)) return;
            int index = -1;
            for (int i = 0; i < _conversations.Count; i++)
                if (_conversations[i] != null && _conversations[i].Id == conversation.Id)
                {
                    index = i;
                    break;
                }
            if (index >= 0) _conversations[index] = conversation;
            else _conversations.Insert(0, conversation);
            SortConversations();
            if (makeActive)
            {
                _activeConversationId = conversation.Id;
                MarkConversationSeen(_activeConversationId);
            }
            RebuildConversationIndex();
        }

        /// <summary>
        /// The active conversation is never removed here, so the caller must switch the active id
        /// first. Every entry with the id is removed, and its expand, visible and status state is
        /// dropped, so a later conversation with the same id starts fresh.
        /// </summary>
        public void RemoveConversation(string conversationId)
        {
            if (string.IsNullOrEmpty(conversationId)) return;
            if (conversationId == _activeConversationId) return;
            int removed = _conversations.RemoveAll(c => c != null && c.Id == conversationId);
            if (removed == 0) return;
            _conversationExpanded.Remove(conversationId);
            _conversationVisible.Remove(conversationId);
            _conversationStatus.Remove(conversationId);
            RebuildConversationIndex();
        }

        /// <summary>
        /// When a view exists, its header is updated directly without a rebuild; otherwise only the
        /// model changes. The list is not re-sorted. An unchanged, null or empty title returns
        /// early.
        /// </summary>
        public void UpdateConversationTitle(string conversationId, string title)
        {
            if (string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(title)) return;
            ConversationView view = FindConversationView(conversationId);
            if (view != null)
            {
                if (view.Info.Title == title) return;
                view.Info.SetTitle(title);
                UpdateConversationHeader(view);
            }
            else
            {
                ConversationInfo info = FindConversation(conversationId);
                if (info == null || info.Title == title) return;
                info.SetTitle(title);
            }
            // The title bar is refreshed only for the active conversation, and only while its
            // title input is not focused, so text the user is typing is not overwritten.
            if (conversationId == _activeConversationId
                && (_conversationTitleInput == null || !_conversationTitleInput.isFocused))
                RefreshConversationTitle();
        }

        /// <summary>
        /// The id is not checked. If no conversation has it, no group header matches the active id,
        /// so none gets the accent color.
        /// </summary>
        public void SetActiveConversation(string conversationId)
        {
            _activeConversationId = conversationId;
            MarkConversationSeen(conversationId);
            RebuildConversationIndex();
        }

        /// <summary>
        /// Only a Completed status is cleared; any other status stays until something else changes
        /// it.
        /// </summary>
        private void MarkConversationSeen(string conversationId)
        {
            ConversationStatus status;
            if (string.IsNullOrEmpty(conversationId)) return;
            if (_conversationStatus.TryGetValue(conversationId, out status)
                && status == ConversationStatus.Completed)
                _conversationStatus.Remove(conversationId);
        }

        /// <summary>
        /// Runs after a conversation's turns have been replayed. It links turns to rows and updates
        /// the selection. Then, if a scroll-to-bottom was requested for the conversation that is
        /// now active, it clears every pending focus field and scrolls, which takes precedence over
        /// focusing a record. Otherwise it tries the pending record focus.
        /// </summary>
        public void FinishConversationReplay()
        {
            LinkTurnsToConversationRows();
            RefreshIndexSelection();
            if (!string.IsNullOrEmpty(_pendingScrollBottomConversationId)
                && _pendingScrollBottomConversationId == _activeConversationId)
            {
                _pendingScrollBottomConversationId = null;
                _pendingFocusConversationId = null;
                _pendingFocusText = null;
                _pendingFocusTimestamp = 0;
                ScrollToBottom();
                return;
            }
            TryFocusPendingConversationRecord();
        }

        /// <summary>
        /// Clears every pending open request, so a later FinishConversationReplay neither scrolls
        /// nor focuses.
        /// </summary>
        public void CancelPendingConversationOpen()
        {
            _pendingScrollBottomConversationId = null;
            _pendingFocusConversationId = null;
            _pendingFocusText = null;
            _pendingFocusTimestamp = 0;
        }

        public void RevertConversationTitle() { RefreshConversationTitle(); }

        /// <summary>
        /// Empties the models, views, statuses and group objects. The saved expand and visible
        /// state in _conversationExpanded and _conversationVisible is kept. Resetting
        /// _timeMarkerDiagnosticLogged lets the time-marker diagnostic be logged again.
        /// </summary>
        public void ClearConversations()
        {
            _conversations.Clear();
            _activeConversationId = null;
            _pendingScrollBottomConversationId = null;
            _conversationViews.Clear();
            _conversationStatus.Clear();
            ClearConversationGroups();
            RefreshIndexEmpty();
            RefreshConversationTitle();
            _timeMarkerDiagnosticLogged = false;
        }

        /// <summary>
        /// The order of steps matters. CaptureConversationState must run before
        /// ClearConversationGroups, because clearing empties _conversationViews and the user's
        /// expand and visible choices would be lost. Linking turns, selection and title come after
        /// the new rows exist.
        /// </summary>
        private void RebuildConversationIndex()
        {
            if (_chatIndexContent == null || _conversationTemplate == null) return;
            CaptureConversationState();
            ClearConversationGroups();
            if (_conversations.Count == 0) { RefreshIndexEmpty(); return; }
            foreach (ConversationInfo info in _conversations)
                if (info != null) CreateConversationGroup(info);
            RefreshIndexEmpty();
            LinkTurnsToConversationRows();
            RefreshIndexSelection();
            RefreshConversationTitle();
        }

        /// <summary>
        /// Copies each live view's Expanded and Visible values into the dictionaries that
        /// CreateConversationGroup reads back.
        /// </summary>
        private void CaptureConversationState()
        {
            foreach (ConversationView view in _conversationViews)
            {
                if (view == null || string.IsNullOrEmpty(view.Id)) continue;
                _conversationExpanded[view.Id] = view.Expanded;
                _conversationVisible[view.Id] = view.Visible;
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so each object is deactivated
        /// first to hide it and keep it out of layout at once. A second pass removes any other
        /// children except the group template and a node named turn-row-template. Turn Row and Link
        /// references point into the destroyed rows and are reset here; LinkTurnsToConversationRows
        /// sets them again.
        /// </summary>
        private void ClearConversationGroups()
        {
            foreach (ConversationView view in _conversationViews)
            {
                if (view == null || view.Go == null) continue;
                view.Go.SetActive(false);
                UnityEngine.Object.Destroy(view.Go);
            }
            _conversationViews.Clear();
            if (_chatIndexContent == null) return;
            for (int i = _chatIndexContent.childCount - 1; i >= 0; i--)
            {
                Transform child = _chatIndexContent.GetChild(i);
                if (child == _conversationTemplate || child.name == "turn-row-template") continue;
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            foreach (TurnEntry turn in _turns)
            {
                turn.Row = null;
                turn.Link = null;
            }
        }

        /// <summary>
        /// Clones the group template under the content node and names the clone from SafeNodeName
        /// of the id. If the clone has no header or records node, it is destroyed and no view is
        /// registered.
        /// </summary>
        private void CreateConversationGroup(ConversationInfo info)
        {
            GameObject groupGo = UnityEngine.Object.Instantiate(
                _conversationTemplate.gameObject, _chatIndexContent, false);
            groupGo.name = "conversation-" + SafeNodeName(info.Id);
            groupGo.SetActive(true);
            RectTransform header = groupGo.transform.Find("header") as RectTransform;
            RectTransform records = groupGo.transform.Find("records") as RectTransform;
            if (header == null || records == null)
            {
                Plugin.Log.LogWarning("[UI] conversation-group-template 缺少 header/records");
                UnityEngine.Object.Destroy(groupGo);
                return;
            }
            // The status wrapper falls back to the header's chevron node, and the status icon
            // falls back from a chevron child to an icon child.
            RectTransform statusWrapper = header.Find("status") as RectTransform;
            if (statusWrapper == null) statusWrapper = header.Find("chevron") as RectTransform;
            var view = new ConversationView
            {
                Id = info.Id,
                Info = info,
                Go = groupGo,
                Header = header,
                Records = records,
                TitleMask = header.Find("title-mask") as RectTransform,
                Title = header.Find("title-mask/title")?.GetComponent<Text>(),
                StatusChevron = statusWrapper?.Find("chevron")?.GetComponent<Image>()
                    ?? statusWrapper?.Find("icon")?.GetComponent<Image>(),
                StatusWarning = statusWrapper?.Find("warning")?.GetComponent<Image>(),
                StatusLoading = statusWrapper?.Find("loading")?.GetComponent<Image>(),
                StatusNew = statusWrapper?.Find("new")?.GetComponent<Image>()
            };
            // A conversation seen for the first time starts expanded only if it is active, and
            // that choice is saved. Visible defaults to 5 records when nothing is saved.
            bool expanded;
            if (!_conversationExpanded.TryGetValue(info.Id, out expanded))
            {
                expanded = info.Id == _activeConversationId;
                _conversationExpanded[info.Id] = expanded;
            }
            view.Expanded = expanded;
            int visible;
            view.Visible = _conversationVisible.TryGetValue(info.Id, out visible) ? visible : 5;
            // Keeps the template's own title color as the inactive color, before
            // UpdateConversationHeader applies the accent.
            view.TitleColor = view.Title != null ? view.Title.color : Color.white;
            AssignIconMapping(view.Title, TryGetPreferredIconMapping());
            _conversationViews.Add(view);

            var hover = header.gameObject.GetComponent<ConversationHeaderHover>();
            if (hover == null) hover = header.gameObject.AddComponent<ConversationHeaderHover>();
            hover.Background = header.GetComponent<Image>();
            // Header hover tint: the accent color at 10% alpha.
            hover.HoverColor = new Color(_accent.r, _accent.g, _accent.b, 0.10f);
            view.HeaderHover = hover;
            Button headerButton = header.GetComponent<Button>();
            if (headerButton != null)
            {
                headerButton.onClick.RemoveAllListeners();
                headerButton.onClick.AddListener(() => OnConversationHeaderClicked(info.Id));
            }
            // If the status wrapper has no Button, a transparent raycast Image and a Button with
            // no transition are added, so the status icon becomes clickable without any visual
            // change.
            Button statusButton = statusWrapper?.GetComponent<Button>();
            if (statusButton == null && statusWrapper != null)
            {
                var statusTarget = statusWrapper.GetComponent<Image>();
                if (statusTarget == null)
                {
                    statusTarget = statusWrapper.gameObject.AddComponent<Image>();
                    statusTarget.color = Color.clear;
                }
                statusTarget.raycastTarget = true;
                statusButton = statusWrapper.gameObject.AddComponent<Button>();
                statusButton.transition = Selectable.Transition.None;
                statusButton.targetGraphic = statusTarget;
            }
            if (statusButton != null)
            {
                statusButton.onClick.RemoveAllListeners();
                statusButton.onClick.AddListener(() =>
                {
                    // The status and pin handlers stamp the current frame into
                    // _suppressHeaderClickFrame before acting; the delete handler does not. Every
                    // handler captures info.Id rather than the view, so it acts by id.
                    _suppressHeaderClickFrame = Time.frameCount;
                    ToggleConversation(info.Id);
                });
            }
            Transform deleteIcon = header.Find("delete");
            Button deleteButton = deleteIcon != null ? deleteIcon.GetComponent<Button>() : null;
            if (deleteButton != null)
            {
                deleteButton.onClick.RemoveAllListeners();
                deleteButton.onClick.AddListener(() => OnDeleteConversationClicked(info.Id));
            }
            if (deleteIcon != null)
            {
                var deleteHover = deleteIcon.GetComponent<ConversationIconHover>();
                if (deleteHover == null)
                    deleteHover = deleteIcon.gameObject.AddComponent<ConversationIconHover>();
                deleteHover.Icon = deleteIcon.Find("x")?.GetComponent<Image>();
                deleteHover.HoverColor = ConversationDeleteHoverColor;
                view.DeleteHover = deleteHover;
            }
            Transform pinIcon = header.Find("pin");
            Button pinButton = pinIcon != null ? pinIcon.GetComponent<Button>() : null;
            if (pinButton != null)
            {
                pinButton.onClick.RemoveAllListeners();
                pinButton.onClick.AddListener(() =>
                {
                    _suppressHeaderClickFrame = Time.frameCount;
                    OnConversationPinClicked(info.Id);
                });
            }
            if (pinIcon != null)
            {
                var pinHover = pinIcon.GetComponent<ConversationIconHover>();
                if (pinHover == null)
                    pinHover = pinIcon.gameObject.AddComponent<ConversationIconHover>();
                pinHover.Icon = pinIcon.Find("pin")?.GetComponent<Image>();
                pinHover.HoverColor = ConversationPinHoverColor;
                view.PinHover = pinHover;
            }
            Transform timeWrapper = header.Find("time");
            view.TimeText = timeWrapper != null
                ? timeWrapper.Find("num")?.GetComponent<Text>()
                : null;
            if (view.TimeText != null)
            {
                // The time label gets the game text style and the body font before its text is
                // set.
                GameTextStyle.Apply(view.TimeText, thick: false);
                ApplyBodyFont(view.TimeText);
            }
            Button timeButton = timeWrapper != null ? timeWrapper.GetComponent<Button>() : null;
            if (timeButton != null)
            {
                timeButton.onClick.RemoveAllListeners();
                timeButton.onClick.AddListener(() => OnConversationHeaderClicked(info.Id));
            }
            // The header hover component is given the delete, pin and time objects; each is null
            // when its node is absent.
            hover.DeleteButton = deleteIcon != null ? deleteIcon.gameObject : null;
            hover.PinButton = pinIcon != null ? pinIcon.gameObject : null;
            hover.TimeLabel = timeWrapper != null ? timeWrapper.gameObject : null;

            // Records are built before the header update, and the layer is applied last so that
            // every cloned child gets the host canvas layer.
            BuildConversationRecords(view);
            UpdateConversationHeader(view);
            if (_hostCanvas != null) SetLayerRecursively(groupGo.transform, _hostCanvas.gameObject.layer);
        }

        /// <summary>
        /// The active conversation uses the accent color and the others use their saved title
        /// color; that color is applied to the title, delete icon, time and pin. The records node
        /// is shown only while the group is expanded.
        /// </summary>
        private void UpdateConversationHeader(ConversationView view)
        {
            if (view == null) return;
            Color color = view.Id == _activeConversationId ? _accent : view.TitleColor;
            if (view.Title != null)
            {
                view.Title.text = HeaderTitleLabel(view,
                    string.IsNullOrEmpty(view.Info.Title)
                        ? I18n.Strings.Get("chat.conversation.new")
                        : view.Info.Title);
                view.Title.color = color;
            }
            ApplyConversationStatus(view);
            if (view.DeleteHover != null) view.DeleteHover.SetNormal(color);
            if (view.TimeText != null) view.TimeText.color = color;
            if (view.PinHover != null) view.PinHover.SetNormal(color);
            RefreshConversationTime(view);
            if (view.Records != null) view.Records.gameObject.SetActive(view.Expanded);
        }

        /// <summary>
        /// Recomputes the time label, then passes HasTime and the pin state to the header hover
        /// before refreshing it.
        /// </summary>
        private void RefreshConversationTime(ConversationView view)
        {
            if (view == null) return;
            string timeLabel = ConversationTimeLabel(view.Info);
            if (view.TimeText != null) view.TimeText.text = timeLabel;
            if (view.HeaderHover != null)
            {
                view.HeaderHover.HasTime = !string.IsNullOrEmpty(timeLabel);
                view.HeaderHover.Pinned = view.Info != null && view.Info.Pinned;
                view.HeaderHover.Refresh();
            }
        }

        /// <summary>
        /// Refreshes each view's time. hasText becomes true if at least one view ends up with a
        /// non-empty time label.
        /// </summary>
        public void RefreshConversationTimes()
        {
            bool hasText = false;
            foreach (ConversationView view in _conversationViews)
            {
                RefreshConversationTime(view);
                if (view?.TimeText != null && !string.IsNullOrEmpty(view.TimeText.text))
                    hasText = true;
            }
            LogTimeMarkerSample(hasText);
        }

        /// <summary>
        /// Logs one snapshot of the first view's time marker, then stays silent until
        /// ClearConversations resets the flag. The values -1, "&lt;null&gt;" and "-" mark missing
        /// pieces.
        /// </summary>
        private void LogTimeMarkerSample(bool hasText)
        {
            if (_timeMarkerDiagnosticLogged || _conversationViews.Count == 0) return;
            _timeMarkerDiagnosticLogged = true;
            ConversationView view = _conversationViews[0];
            ConversationInfo info = view?.Info;
            Text text = view?.TimeText;
            GameObject node = text != null ? text.transform.parent.gameObject : null;
            Plugin.Log.LogInfo(
                $"[索引] 时间标记：rows={_conversationViews.Count} hasText={hasText} "
                + $"records={(info != null ? info.Records.Count : -1)} "
                + $"updatedAt={(info != null ? info.UpdatedAt : -1L)} "
                + $"lastReplyTick={(info != null ? info.LastReplyTick : -1L)} "
                + $"text={(text != null && text.text != null ? text.text : "<null>")} "
                + $"node={(node != null && node.activeSelf)} "
                + $"size={(text != null ? text.rectTransform.rect.size.ToString() : "-")} "
                + $"font={(text != null && text.font != null ? text.font.name : "<null>")} "
                + $"mat={(text != null && text.material != null ? text.material.name : "<null>")} "
                + $"color={(text != null ? text.color.ToString() : "-")}");
        }

        /// <summary>
        /// Stores the reply game tick and sets the update time to now. The index is rebuilt only if
        /// the sort order changed; otherwise only the time labels refresh. An unknown id still
        /// refreshes the time labels.
        /// </summary>
        public void MarkConversationReplied(string conversationId, long gameTick)
        {
            ConversationInfo info = FindConversation(conversationId);
            if (info != null)
            {
                info.MarkReplied(gameTick);
                info.MarkUpdated(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (SortConversations()) RebuildConversationIndex();
                else RefreshConversationTimes();
            }
            else RefreshConversationTimes();
        }
    }
}
