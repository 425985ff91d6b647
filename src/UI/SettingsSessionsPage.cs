/*
 * Shows the host's conversation history grouped by save, and lets the user filter, export, rename
 * and delete conversations. Every ModelSettingsTab.Request* call returns only whether the request
 * was sent. Replies come back through the Take* calls that Tick polls, and Tick must keep being
 * called for loads, timeouts, retries and status expiry to advance. Render rebuilds the whole list
 * from _index through FilteredGroups, creating one RowBinding per row that the row's button
 * callbacks capture. Status messages and the count summary share the SessionsCount label, so the
 * summary is held back while a status is live.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 主机会话历史：Sidecar 枚举各存档中的会话索引。
    /// </summary>
    internal sealed class SettingsSessionsPage
    {
        private readonly SettingsPageView _view;
        /// <summary>Sidecar 返回的会话索引。</summary>
        private ConversationsIndexedInfo _index;
        /// <summary>
        /// True while an index request is outstanding; cleared when a result arrives, when the 5
        /// second timeout in Tick fires, or when sending fails.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Unscaled time the last index request was sent, used by Tick's timeout check.
        /// </summary>
        private float _requestedAt;
        /// <summary>
        /// Consecutive timeouts since the last index arrived; reset to zero by every received
        /// index.
        /// </summary>
        private int _timeouts;
        /// <summary>
        /// When true, FilteredGroups keeps only saves flagged Current.
        /// </summary>
        private bool _onlyCurrent;
        private string _search = string.Empty;
        /// <summary>
        /// Temporary message shown in the count label until _statusUntil; while it is non-empty,
        /// Render does not overwrite the label with the count.
        /// </summary>
        private string _status;
        private float _statusUntil;
        /// <summary>
        /// Earliest unscaled time Tick may resend the index request while no index has loaded,
        /// spacing retries 2 seconds apart.
        /// </summary>
        private float _nextRetry;
        /// <summary>
        /// The single row whose rename input is open, or null.
        /// </summary>
        private RowBinding _renaming;
        /// <summary>
        /// Bindings for the rows currently built; cleared and refilled by each Render.
        /// </summary>
        private readonly List<RowBinding> _rows = new List<RowBinding>();

        /// <summary>
        /// Wires the listeners first, then starts the first index load.
        /// </summary>
        public SettingsSessionsPage(SettingsPageView view)
        {
            _view = view;
            Wire();
            EnsureLoaded();
        }

        private void Wire()
        {
            if (_view.SessionSearch != null)
            {
                // Each edit re-filters and rebuilds the list; a null value becomes empty, which
                // MatchesSearch treats as no filter.
                _view.SessionSearch.onValueChanged.AddListener(value =>
                {
                    _search = value ?? string.Empty;
                    Render();
                });
            }
            if (_view.SessionsOnlyCurrent != null)
            {
                // Flipping the filter also rebuilds, and Render recolours this button to show the
                // new state.
                _view.SessionsOnlyCurrent.onClick.AddListener(() =>
                {
                    _onlyCurrent = !_onlyCurrent;
                    Render();
                });
            }
        }

        public void EnsureLoaded()
        {
            // Skips the request if an index is already held or one is pending, so repeated calls
            // never stack requests.
            if (_index != null || _loading)
            {
                return;
            }
            RequestIndex();
        }

        public void RequestIndex()
        {
            // On a failed send, _loading stays false so Tick's retry path can try again once
            // _nextRetry has passed.
            if (!ModelSettingsTab.RequestConversationsIndex())
            {
                SetStatus(I18n.Strings.Get("settings.sessions.offline"), 3f);
                _loading = false;
                Render();
                return;
            }
            _loading = true;
            _requestedAt = Time.unscaledTime;
        }

        public void Tick()
        {
            // A request left unanswered for more than 5 seconds is abandoned, which frees the
            // retry branch below.
            if (_loading && Time.unscaledTime - _requestedAt > 5f)
            {
                _loading = false;
                _timeouts++;
                // Offline is reported only when no index has ever loaded and two timeouts have
                // happened in a row, so one slow reply is not flagged.
                if (_index == null && _timeouts >= 2)
                {
                    SetStatus(I18n.Strings.Get("settings.sessions.offline"), 4f);
                }
            }
            // Retries run only while no index has been received, at most once every 2 seconds;
            // after that, refreshes come only from the dirty flag or from rename and delete.
            if (_index == null && !_loading && Time.unscaledTime > _nextRetry)
            {
                _nextRetry = Time.unscaledTime + 2f;
                RequestIndex();
            }

            var index = ModelSettingsTab.TakeConversationsIndexResult();
            // A received index replaces the old one, ends the pending load and rebuilds the list.
            if (index != null)
            {
                _index = index;
                _loading = false;
                _timeouts = 0;
                Render();
            }
            // A true result here triggers a fresh index request.
            if (ModelSettingsTab.TakeConversationsDirty())
            {
                RequestIndex();
            }

            var export = ModelSettingsTab.TakeConversationExportResult();
            if (export != null)
            {
                HandleExportResult(export);
            }
            var error = ModelSettingsTab.TakeConversationActionError();
            if (!string.IsNullOrEmpty(error))
            {
                // The error code "busy" gets its own message; any other non-empty code is passed
                // into the generic failure text.
                SetStatus(
                    error == "busy"
                        ? I18n.Strings.Get("settings.sessions.delete.busy")
                        : I18n.Strings.Get("settings.sessions.delete.failed", error),
                    4f);
            }

            // Escape while a rename is open abandons it without submitting.
            if (_renaming != null && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                VFInput.UseEscape();
                CancelRename();
            }
            // When a status expires, RenderCount puts the count back; it does nothing until an
            // index has loaded.
            if (!string.IsNullOrEmpty(_status) && Time.unscaledTime > _statusUntil)
            {
                _status = null;
                RenderCount();
            }
        }

        /// <summary>
        /// On success, shows the path and copies it to the clipboard. The code "empty" has its own
        /// message, and any other error shows its code, or "io_error" when the code is null.
        /// </summary>
        private void HandleExportResult(ConversationsExportedInfo export)
        {
            if (export.Ok)
            {
                SetStatus(I18n.Strings.Get("settings.sessions.export.ok", export.Path ?? string.Empty), 5f);
                GUIUtility.systemCopyBuffer = export.Path;
                return;
            }
            if (export.Error == "empty")
            {
                SetStatus(I18n.Strings.Get("settings.sessions.export.empty"), 3f);
                return;
            }
            SetStatus(I18n.Strings.Get("settings.sessions.export.failed", export.Error ?? "io_error"), 4f);
        }

        /// <summary>
        /// Writes the message straight into the count label and sets when Tick will clear it.
        /// </summary>
        private void SetStatus(string text, float seconds)
        {
            _status = text;
            _statusUntil = Time.unscaledTime + seconds;
            if (_view.SessionsCount != null)
            {
                _view.SessionsCount.text = text;
            }
        }

        /// <summary>
        /// Rebuilds every row from scratch. An open rename is cancelled first because its row is
        /// about to be destroyed.
        /// </summary>
        private void Render()
        {
            if (_view.SessionsList == null)
            {
                return;
            }
            CancelRename();
            ClearChildren(_view.SessionsList);
            _rows.Clear();
            // For example, two matching saves with 3 and 1 visible conversations give total 4 and
            // groupCount 2 for the count text.
            var groups = FilteredGroups();
            int total = 0;
            int groupCount = 0;
            foreach (var group in groups)
            {
                groupCount++;
                total += group.Conversations.Count;
                RenderGroup(group);
            }
            if (_view.SessionsCount != null && string.IsNullOrEmpty(_status))
            {
                _view.SessionsCount.text = I18n.Strings.Get("settings.sessions.count", total, groupCount);
            }
            if (_view.SessionsOnlyCurrent != null)
            {
                // Light blue and translucent when the current-only filter is on, dark grey when it
                // is off.
                var image = _view.SessionsOnlyCurrent.targetGraphic as Image;
                if (image != null)
                {
                    image.color = _onlyCurrent
                        ? new Color(0.353f, 0.749f, 1f, 0.35f)
                        : new Color(0f, 0f, 0f, 0.38f);
                }
            }
            // The empty placeholder appears only after an index has loaded, so the list stays
            // blank while the first load is pending.
            if (groupCount == 0 && _index != null)
            {
                AddEmptyRow(I18n.Strings.Get("settings.sessions.empty"));
            }
        }

        /// <summary>
        /// Recomputes the same totals as Render without rebuilding rows; used after a status
        /// expires.
        /// </summary>
        private void RenderCount()
        {
            if (_index == null || _view.SessionsCount == null)
            {
                return;
            }
            var list = FilteredGroups();
            int total = 0;
            int groupCount = 0;
            foreach (var group in list)
            {
                groupCount++;
                total += group.Conversations.Count;
            }
            _view.SessionsCount.text = I18n.Strings.Get("settings.sessions.count", total, groupCount);
        }

        /// <summary>
        /// Builds a GroupView for each save that passes the current-only filter. Conversations with
        /// no messages or no search match are dropped, and so are saves left with none. SaveName
        /// falls back to SaveKey when null.
        /// </summary>
        private List<GroupView> FilteredGroups()
        {
            var result = new List<GroupView>();
            if (_index == null)
            {
                return result;
            }
            foreach (var save in _index.Saves)
            {
                if (_onlyCurrent && !save.Current)
                {
                    continue;
                }
                var group = new GroupView
                {
                    SaveKey = save.SaveKey,
                    SaveName = save.SaveName ?? save.SaveKey,
                    LastSeen = save.LastSeen,
                    Current = save.Current,
                };
                foreach (var conversation in save.Conversations)
                {
                    // Conversations with zero or negative message counts are never listed.
                    if (conversation.MessageCount <= 0)
                    {
                        continue;
                    }
                    if (MatchesSearch(group, conversation))
                    {
                        group.Conversations.Add(conversation);
                    }
                }
                if (group.Conversations.Count > 0)
                {
                    result.Add(group);
                }
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive substring match on the trimmed needle, checked against the conversation
        /// title and then the group's save name. For example, " farm " matches save "My Farm", so
        /// every conversation in that save is kept.
        /// </summary>
        private bool MatchesSearch(GroupView group, ConversationIndexEntryInfo conversation)
        {
            string needle = (_search ?? string.Empty).Trim();
            if (needle.Length == 0)
            {
                return true;
            }
            // save_key 已折叠为分组 meta，不参与逐行搜索。
            if (!string.IsNullOrEmpty(conversation.Title)
                && conversation.Title.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(group.SaveName)
                && group.SaveName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }

        private void RenderGroup(GroupView group)
        {
            var groupTemplate = _view.ConversationGroupTemplate;
            if (groupTemplate == null)
            {
                return;
            }
            // The gap goes before every group except the first, because the list has children only
            // once a group has been added.
            if (_view.ConversationGapTemplate != null && _view.SessionsList.childCount > 0)
            {
                Instantiate(_view.ConversationGapTemplate, _view.SessionsList, "conv-gap");
            }
            var header = Instantiate(groupTemplate, _view.SessionsList, "conv-group");
            SetText(header.transform, "name", group.SaveName);
            var pill = header.transform.Find("current-pill");
            if (pill != null)
            {
                pill.gameObject.SetActive(group.Current);
            }
            // The header shows only the first 8 characters of the key.
            SetText(header.transform, "save-key", ShortKey(group.SaveKey));
            SetText(header.transform, "meta", I18n.Strings.Get("settings.sessions.group.meta",
                group.Conversations.Count, FormatTime(group.LastSeen)));
            foreach (var conversation in group.Conversations)
            {
                RenderRow(group, conversation);
            }
        }

        /// <summary>
        /// Each row gets its own RowBinding, captured by its button closures, so export, rename and
        /// delete act on this row's save key and conversation id.
        /// </summary>
        private void RenderRow(GroupView group, ConversationIndexEntryInfo conversation)
        {
            var rowTemplate = _view.ConversationRowTemplate;
            if (rowTemplate == null)
            {
                return;
            }
            var row = Instantiate(rowTemplate, _view.SessionsList, "conv-row");
            var binding = new RowBinding
            {
                Group = group,
                Info = conversation,
                Title = FindText(row.transform, "title"),
                Export = FindButton(row.transform, "export-button"),
                RenameInput = row.transform.Find("rename-input")?.GetComponent<InputField>(),
            };
            if (binding.Title != null)
            {
                string title = string.IsNullOrEmpty(conversation.Title)
                    ? I18n.Strings.Get("settings.sessions.untitled")
                    : conversation.Title;
                binding.Title.text = title;
            }
            var activePill = row.transform.Find("current-pill");
            if (activePill != null)
            {
                activePill.gameObject.SetActive(conversation.IsActive);
                var pillLabel = activePill.Find("label")?.GetComponent<Text>();
                if (pillLabel != null)
                {
                    pillLabel.text = I18n.Strings.Get("settings.sessions.active");
                }
            }
            var meta = FindText(row.transform, "meta");
            if (meta != null)
            {
                meta.text = I18n.Strings.Get("settings.sessions.row.meta",
                    conversation.MessageCount, FormatTime(conversation.UpdatedAt));
            }
            if (binding.Export != null)
            {
                // FilteredGroups has already dropped empty conversations, so this only disables
                // the button for a count of zero or less.
                binding.Export.interactable = conversation.MessageCount > 0;
                SetButtonLabel(binding.Export, I18n.Strings.Get("settings.sessions.export"));
                binding.Export.onClick.AddListener(() => Export(binding));
            }
            var rename = FindButton(row.transform, "rename-button");
            if (rename != null)
            {
                SetButtonLabel(rename, I18n.Strings.Get("settings.sessions.rename"));
                rename.onClick.AddListener(() => BeginRename(binding));
            }
            var delete = FindButton(row.transform, "delete-button");
            if (delete != null)
            {
                SetButtonLabel(delete, I18n.Strings.Get("settings.sessions.delete"));
                delete.onClick.AddListener(() => ConfirmDelete(binding));
            }
            if (binding.RenameInput != null)
            {
                // SubmitRename ignores end-edit events unless this row is still the one being
                // renamed.
                binding.RenameInput.onEndEdit.AddListener(value => SubmitRename(binding, value));
            }
            _rows.Add(binding);
        }

        private void AddEmptyRow(string text)
        {
            var groupTemplate = _view.ConversationGroupTemplate;
            if (groupTemplate == null)
            {
                return;
            }
            // The empty message reuses the group header template, with key and meta blanked.
            var row = Instantiate(groupTemplate, _view.SessionsList, "conv-empty");
            SetText(row.transform, "name", text);
            SetText(row.transform, "save-key", string.Empty);
            SetText(row.transform, "meta", string.Empty);
        }

        private void Export(RowBinding row)
        {
            if (row.Info.MessageCount <= 0)
            {
                return;
            }
            if (!ModelSettingsTab.RequestConversationExport(row.Group.SaveKey, row.Info.Id))
            {
                SetStatus(I18n.Strings.Get("settings.sessions.offline"), 3f);
                return;
            }
            // Only acknowledges the send; the real outcome arrives later through
            // HandleExportResult from Tick.
            SetStatus(I18n.Strings.Get("settings.sessions.export") + "…", 2f);
        }

        /// <summary>
        /// Closes any other rename, then, if both the input and title exist, swaps the title for
        /// the input, prefilled with the current title and focused.
        /// </summary>
        private void BeginRename(RowBinding row)
        {
            CancelRename();
            if (row.RenameInput == null || row.Title == null)
            {
                return;
            }
            _renaming = row;
            row.RenameInput.text = row.Info.Title ?? string.Empty;
            row.RenameInput.gameObject.SetActive(true);
            row.Title.gameObject.SetActive(false);
            row.RenameInput.ActivateInputField();
            row.RenameInput.Select();
        }

        private void CancelRename()
        {
            if (_renaming == null)
            {
                return;
            }
            var row = _renaming;
            // _renaming is cleared before the input is hidden, so any end-edit callback reaching
            // SubmitRename afterwards is ignored.
            _renaming = null;
            if (row.RenameInput != null)
            {
                row.RenameInput.text = string.Empty;
                row.RenameInput.gameObject.SetActive(false);
            }
            if (row.Title != null)
            {
                row.Title.gameObject.SetActive(true);
            }
        }

        private void SubmitRename(RowBinding row, string value)
        {
            if (!ReferenceEquals(_renaming, row))
            {
                return;
            }
            // The value is trimmed before the rename closes; a blank result discards the rename
            // without any request.
            string title = (value ?? string.Empty).Trim();
            CancelRename();
            if (title.Length == 0)
            {
                return;
            }
            if (!ModelSettingsTab.RequestConversationRename(row.Group.SaveKey, row.Info.Id, title))
            {
                SetStatus(I18n.Strings.Get("settings.sessions.offline"), 3f);
                return;
            }
            // After a successful send, the label shows the new title at once, and the refetched
            // index replaces it on the next Render.
            if (row.Title != null)
            {
                row.Title.text = title;
            }
            SetStatus(I18n.Strings.Get("settings.sessions.rename.done"), 2f);
            RequestIndex();
        }

        private void ConfirmDelete(RowBinding row)
        {
            string title = string.IsNullOrEmpty(row.Info.Title)
                ? I18n.Strings.Get("settings.sessions.untitled")
                : row.Info.Title;
            // Deletion runs only from the confirm callback; no callback is passed for cancel.
            UIMessageBox.Show(
                I18n.Strings.Get("settings.sessions.delete.title"),
                I18n.Strings.Get("settings.sessions.delete.body", title),
                I18n.Strings.Get("settings.sessions.delete"),
                I18n.Strings.Get("settings.cancel"),
                2,
                () => Delete(row),
                null);
        }

        private void Delete(RowBinding row)
        {
            if (!ModelSettingsTab.RequestConversationDelete(row.Group.SaveKey, row.Info.Id))
            {
                SetStatus(I18n.Strings.Get("settings.sessions.offline"), 3f);
                return;
            }
            // Refetches so the row disappears when the new index arrives; "busy" or failure errors
            // reach the user through Tick.
            RequestIndex();
        }

        /// <summary>
        /// For example, "abcdef123456" becomes "abcdef12"; keys of 8 characters or fewer are
        /// returned unchanged.
        /// </summary>
        private static string ShortKey(string saveKey)
        {
            if (string.IsNullOrEmpty(saveKey))
            {
                return string.Empty;
            }
            return saveKey.Length <= 8 ? saveKey : saveKey.Substring(0, 8);
        }

        /// <summary>
        /// Converts Unix milliseconds to local "MM-dd HH:mm". Zero, negative or out-of-range
        /// values, which make FromUnixTimeMilliseconds throw, show a dash.
        /// </summary>
        private static string FormatTime(long unixMs)
        {
            if (unixMs <= 0)
            {
                return "—";
            }
            try
            {
                var time = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
                return time.ToString("MM-dd HH:mm");
            }
            catch
            {
                return "—";
            }
        }

        private static GameObject Instantiate(GameObject template, RectTransform parent, string name)
        {
            // worldPositionStays is false, so the copy keeps the template's local layout under the
            // new parent; it is then renamed and activated, so even an inactive template yields a
            // visible row.
            var row = UnityEngine.Object.Instantiate(template, parent, false);
            row.name = name;
            row.SetActive(true);
            return row;
        }

        private static void ClearChildren(RectTransform parent)
        {
            // Each child is detached before Destroy, which is deferred, so childCount drops at
            // once; without this, RenderGroup's first-group gap check would still see the old
            // rows.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private static Text FindText(Transform root, string name)
        {
            var child = root.Find(name);
            return child == null ? null : child.GetComponent<Text>();
        }

        private static Button FindButton(Transform root, string name)
        {
            var child = root.Find(name);
            return child == null ? null : child.GetComponent<Button>();
        }

        /// <summary>只写按钮子节点 Text 的文字，不新增组件。</summary>
        private static void SetButtonLabel(Button button, string text)
        {
            // Searches inactive children too, so a hidden label still gets its text.
            var node = button.GetComponentInChildren<Text>(true);
            if (node != null)
            {
                node.text = text;
            }
        }

        private static void SetText(Transform root, string name, string value)
        {
            var node = FindText(root, name);
            if (node != null)
            {
                node.text = value;
            }
        }

        /// <summary>
        /// One save's header data plus the conversations that passed filtering.
        /// </summary>
        private sealed class GroupView
        {
            public string SaveKey;
            public string SaveName;
            public long LastSeen;
            public bool Current;
            public readonly List<ConversationIndexEntryInfo> Conversations = new List<ConversationIndexEntryInfo>();
        }

        /// <summary>
        /// Ties one built row's widgets to the group and conversation it shows.
        /// </summary>
        private sealed class RowBinding
        {
            public GroupView Group;
            public ConversationIndexEntryInfo Info;
            public Text Title;
            public Button Export;
            public InputField RenameInput;
        }
    }
}
