/*
 * Keeps the chat transcript in two parallel lists: `_lines` holds the message records that
 * persist, and `_items` holds the bubbles built from them. Incoming text, history replies and
 * blueprint cards become bubbles, or merge into an empty reply bubble of the same turn. When
 * `_content` is missing, messages are only recorded, and `RebuildTranscript` later replays
 * `_lines` into bubbles. A turn index built from a prefab row template lists each turn and
 * supports focusing, deleting and regenerating it. `_streamItem`, `_awaitingResponse` and
 * `_thinking` together mark a reply in progress, which blocks delete and regenerate.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DallaTor.Common.Protocol;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DallaTor.UI;

internal sealed partial class ChatWindow
{
    /// <summary>
    /// System lines never get a time stamp; other kinds use the given game time, or `GameClock()`
    /// when none is given. The new line is tagged with `_currentTurnId`, so turn delete and
    /// regenerate can later find it by turn.
    /// </summary>
    private void AddMessage(LineKind kind, string text, string gameTime = null)
    {
        var entry = new Line
        {
            Kind = kind,
            Text = text,
            TurnId = _currentTurnId,
            Time = kind == LineKind.System ? null : string.IsNullOrEmpty(gameTime) ? GameClock() : gameTime
        };

        // Without a content root, nothing can be drawn. The line is only stored, and
        // `RebuildTranscript` creates its bubble later.
        if (_content == null)
        {
            _lines.Add(entry);
            TrimHistory();
            _dirty = true;
            return;
        }

        // 先试着把文本接到本 turn 已经存在的空回复上，避免新建第二条 bubble。
        if (kind == LineKind.Assistant && _replyTemplate != null)
        {
            // This picks the stream item of the current turn, or failing that the newest empty
            // reply of that turn. Final text then lands in the bubble that already shows this
            // turn's thinking and tools.
            int replyItem = FindReplyItemForText();
            if (replyItem >= 0 && replyItem < _items.Count && _items[replyItem].Reply != null)
            {
                var existing = _items[replyItem];
                CollapseReplyBlocks(existing.Reply);
                if (existing.Reply.Body != null)
                {
                    existing.Reply.Body.text = SanitizeRichText(text);
                }
                // The reused bubble gets a time even though the line was created earlier. Its
                // footer is then rebuilt with the final text and that time.
                entry.Go = existing.Go;
                entry.Time = string.IsNullOrEmpty(gameTime) ? GameClock() : gameTime;
                ApplyReplyFooter(existing.Reply, text, entry.Time);
                // This replaces the record for the reused bubble rather than adding a second one.
                // Thinking and cards gathered during streaming are carried over so they survive a
                // rebuild.
                int existingLineIndex = FindLineIndex(existing.Go);
                if (existingLineIndex >= 0)
                {
                    Line old = _lines[existingLineIndex];
                    entry.Thinking = old.Thinking;
                    entry.Cards = old.Cards;
                    _lines[existingLineIndex] = entry;
                }
                else
                {
                    _lines.Add(entry);
                }
                // The streamed reply now has its final text, so the window no longer treats that
                // bubble as still receiving a stream.
                if (_streamItem == replyItem) _streamItem = -1;
                TrimHistory();
                _dirty = true;
                return;
            }
        }

        // No reusable reply was found, or this is not an assistant line, so a fresh bubble is
        // created. If creation fails, the line is still recorded without a game object.
        int index = CreateItem(kind);
        if (index >= 0 && index < _items.Count)
        {
            Item item = _items[index];
            entry.Go = item.Go;
            // Items with a `Reply` view use body and footer parts. Plain items only have a
            // `Label`, and get bubble fitting plus a kind-specific footer.
            if (item.Reply != null)
            {
                if (item.Reply.Body != null)
                {
                    item.Reply.Body.text = SanitizeRichText(text);
                }
                ApplyReplyFooter(item.Reply, text, entry.Time);
            }
            else
            {
                if (item.Label != null)
                {
                    item.Label.text = SanitizeRichText(text);
                }
                // 文字气泡同样有 Fit，按文本测量并加内边距，避免短句被硬拉满宽度。
                FitBubbleWidth(item.Go, text);
                if (kind == LineKind.Assistant)
                {
                    AttachReplyFooter(index, text);
                }
                else if (kind == LineKind.User)
                {
                    ApplyUserFooter(index, text, entry.Time);
                }
            }
        }
        _lines.Add(entry);
        TrimHistory();
        _dirty = true;
    }

    /// <summary>
    /// The stream item wins only if it is an assistant reply of the current turn, even when its
    /// body already has text. Otherwise the search goes newest-first for a reply of this turn whose
    /// body is missing or empty. For example, with items [user t3, reply t3 with empty body], it
    /// returns 1. With no such item it returns -1.
    /// </summary>
    private int FindReplyItemForText()
    {
        if (_streamItem >= 0 && _streamItem < _items.Count &&
            _items[_streamItem].Kind == LineKind.Assistant &&
            _items[_streamItem].Reply != null &&
            _items[_streamItem].TurnId == _currentTurnId) return _streamItem;

        for (int i = _items.Count - 1; i >= 0; i--)
        {
            Item item = _items[i];
            if (item.Kind == LineKind.Assistant &&
                item.Reply != null &&
                item.TurnId == _currentTurnId &&
                (item.Reply.Body == null || string.IsNullOrEmpty(item.Reply.Body.text)))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Replays every stored line into new bubbles, for when the content root appears after messages
    /// were recorded. `_currentTurnId` is set per line so that turn-based lookups during the replay
    /// see that line's turn. An exception on one line is logged and the loop moves on, so one bad
    /// record cannot stop the rest of the transcript.
    /// </summary>
    private void RebuildTranscript()
    {
        if (_content == null || _lines.Count == 0) return;
        for (int lineIndex = 0; lineIndex < _lines.Count; lineIndex++)
        {
            Line entry = _lines[lineIndex];
            _currentTurnId = entry.TurnId;
            try
            {
                // Blueprint lines with cards are first merged into a rebuilt reply of the same
                // turn. Failing that, they become an empty assistant reply that carries the cards.
                // Only without a reply template, or without cards, do they fall back to a
                // standalone card.
                if (entry.Kind == LineKind.Blueprint)
                {
                    List<BlueprintCardInfo> cards = entry.Cards;
                    if (_replyTemplate != null && cards != null && cards.Count > 0)
                    {
                        int mergeItem = FindRebuiltReplyItem(entry.TurnId);
                        if (mergeItem >= 0)
                        {
                            Item target = _items[mergeItem];
                            AddCards(target.Reply, cards);
                            int targetLineIndex = FindLineIndex(target.Go);
                            if (targetLineIndex >= 0)
                            {
                                // Cards are copied into the merged reply's own record, skipping
                                // nulls, so a later rebuild finds them on the reply line. The
                                // blueprint line itself is then dropped.
                                Line mergedLine = _lines[targetLineIndex];
                                if (mergedLine.Cards == null) mergedLine.Cards = new List<BlueprintCardInfo>();
                                for (int i = 0; i < cards.Count; i++)
                                {
                                    if (cards[i] != null) mergedLine.Cards.Add(cards[i]);
                                }
                                _lines[targetLineIndex] = mergedLine;
                            }
                            _lines.RemoveAt(lineIndex);
                            // Removing the current line shifts the next line into this index.
                            // Stepping back keeps the loop from skipping it.
                            lineIndex--;
                            continue;
                        }

                        int replyIndex = CreateItem(LineKind.Assistant);
                        if (replyIndex >= 0 && replyIndex < _items.Count)
                        {
                            Item reply = _items[replyIndex];
                            // The record is converted in place into an assistant line with empty
                            // text. A later rebuild then treats it as a normal reply carrying
                            // cards.
                            entry.Kind = LineKind.Assistant;
                            entry.Text = string.Empty;
                            entry.Go = reply.Go;
                            entry.Time = string.IsNullOrEmpty(entry.Time) ? GameClock() : entry.Time;
                            _lines[lineIndex] = entry;
                            AddCards(reply.Reply, cards);
                            if (reply.Reply != null && reply.Reply.Body != null)
                            {
                                reply.Reply.Body.text = string.Empty;
                            }
                            ApplyReplyFooter(reply.Reply, string.Empty, entry.Time);
                            continue;
                        }
                    }

                    // Only the first card is shown in this fallback. If no card object is created,
                    // the record is left without a game object.
                    BlueprintCardInfo card = cards != null && cards.Count > 0 ? cards[0] : null;
                    entry.Go = CreateBlueprintCard(card);
                    if (entry.Go != null) _lines[lineIndex] = entry;
                    continue;
                }

                int index = CreateItem(entry.Kind);
                // If no item could be created, the line keeps no game object and stays in `_lines`
                // unchanged.
                if (index < 0 || index >= _items.Count) continue;
                Item item = _items[index];
                entry.Go = item.Go;
                _lines[lineIndex] = entry;
                if (item.Reply != null)
                {
                    // Recorded history steps take precedence over thinking segments. A line with
                    // both only shows its steps.
                    if (entry.Steps != null && entry.Steps.Count > 0)
                    {
                        AppendHistorySteps(item.Reply, entry.Steps);
                    }
                    else if (entry.Thinking != null && entry.Thinking.Count > 0)
                    {
                        RebuildThinking(item.Reply, entry);
                    }
                    if (item.Reply.Loading != null)
                    {
                        MarkLoadingDone(item.Reply);
                    }
                    AddCards(item.Reply, entry.Cards);
                    if (item.Reply.Body != null)
                    {
                        item.Reply.Body.text = SanitizeRichText(entry.Text);
                    }
                    ApplyReplyFooter(item.Reply, entry.Text, entry.Time);
                }
                else
                {
                    if (item.Label != null)
                    {
                        item.Label.text = SanitizeRichText(entry.Text);
                    }
                    FitBubbleWidth(item.Go, entry.Text);
                    if (entry.Kind == LineKind.Assistant)
                    {
                        AttachReplyFooter(index, entry.Text);
                    }
                    else if (entry.Kind == LineKind.User)
                    {
                        ApplyUserFooter(index, entry.Text, entry.Time);
                    }
                }
                // Replay destroys and recreates bubbles, so the turn index is pointed at the new
                // user bubble. Without this, focusing that turn would scroll to a stale object.
                if (entry.Kind == LineKind.User && entry.TurnId > 0)
                {
                    UpdateTurnUserGo(entry.TurnId, entry.Go);
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"[UI] 补建聊天记录第 {lineIndex} 条失败（{entry.Kind}）：{error.Message}");
            }
        }

        // After the replay, the current turn returns to the last line's turn, so new messages join
        // the most recent turn.
        if (_lines.Count > 0) _currentTurnId = _lines[_lines.Count - 1].TurnId;
        TrimHistory();
        _dirty = true;
        ScrollToBottom();
    }

    /// <summary>
    /// Unlike `FindReplyItemForText`, this accepts a reply whatever its body text, taking the
    /// newest assistant reply of the given turn.
    /// </summary>
    private int FindRebuiltReplyItem(int turnId)
    {
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            if (_items[i].Kind == LineKind.Assistant &&
                _items[i].Reply != null &&
                _items[i].TurnId == turnId)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Each non-empty segment goes into a thinking block on the reply. A stored summary is
    /// preferred, and `Summarize(text, 48)` is used otherwise. If no block can be obtained, the
    /// remaining segments are abandoned.
    /// </summary>
    private void RebuildThinking(ReplyView reply, Line line)
    {
        if (reply == null || reply.ThinkingRoot == null) return;
        if (line.Thinking == null) return;
        for (int i = 0; i < line.Thinking.Count; i++)
        {
            ThinkingSegment segment = line.Thinking[i];
            if (string.IsNullOrEmpty(segment.Text)) continue;
            Block block = EnsureThinkingBlock(reply);
            if (block == null) return;
            string summary = string.IsNullOrEmpty(segment.Summary) ? Summarize(segment.Text, 48) : segment.Summary;
            SetBlock(block, Strings.Get("thinking.title"), summary, segment.Text, false, _textDim, true);
        }
    }

    /// <summary>
    /// Shows one assistant reply loaded from history. A missing game time shows as "--:--", and
    /// null text becomes empty. Either way the reply counts as answered, so `_awaitingResponse` is
    /// cleared.
    /// </summary>
    public void AppendHistoryReply(HistoryMessageInfo message)
    {
        if (message == null) return;
        string text = message.Text ?? string.Empty;
        string time = string.IsNullOrEmpty(message.GameTime) ? "--:--" : message.GameTime;
        if (_content == null)
        {
            _lines.Add(new Line
            {
                Kind = LineKind.Assistant,
                Text = text,
                TurnId = _currentTurnId,
                Time = time,
                Steps = message.Steps
            });
            _awaitingResponse = false;
            TrimHistory();
            _dirty = true;
            return;
        }

        // Without a reply template or a reply for the turn, the text is added as a plain line
        // labelled with the agent string. The steps are then not shown.
        ReplyView reply = _replyTemplate != null ? EnsureReplyForTurn() : null;
        if (reply == null)
        {
            AppendLine(Strings.Get("agent"), text, time);
            return;
        }
        AppendHistorySteps(reply, message.Steps);
        if (reply.Loading != null) MarkLoadingDone(reply);
        if (reply.Body != null) reply.Body.text = SanitizeRichText(text);
        ApplyReplyFooter(reply, text, time);

        // The reply's record is updated in place and stored back at its index, so rebuilds
        // reproduce the same text, time and steps.
        int lineIndex = FindLineIndex(reply.Go);
        if (lineIndex >= 0)
        {
            Line old = _lines[lineIndex];
            old.Text = text;
            old.Time = time;
            old.Steps = message.Steps;
            _lines[lineIndex] = old;
        }
        // A history reply ends any live stream, so the stream index and its buffered text are
        // reset.
        _streamItem = -1;
        _stream.Length = 0;
        _awaitingResponse = false;
        TrimHistory();
        _dirty = true;
    }

    /// <summary>
    /// Only the step kinds "thinking" and "tool" are drawn; other kinds and null steps are skipped.
    /// Thinking blocks are created uncollapsed, whereas `RebuildThinking` asks for collapsing.
    /// </summary>
    private void AppendHistorySteps(ReplyView reply, List<HistoryStepInfo> steps)
    {
        if (reply == null || steps == null || steps.Count == 0) return;
        for (int i = 0; i < steps.Count; i++)
        {
            HistoryStepInfo step = steps[i];
            if (step == null) continue;
            if (step.Kind == "thinking")
            {
                if (string.IsNullOrEmpty(step.Text)) continue;
                Block block = EnsureThinkingBlock(reply);
                if (block != null)
                {
                    SetBlock(block, Strings.Get("thinking.title"), Summarize(step.Text, 48), step.Text,
                        false, _textDim, collapse: false);
                }
            }
            else if (step.Kind == "tool")
            {
                AppendHistoryToolBlock(reply, step);
            }
        }
    }

    private void AppendHistoryToolBlock(ReplyView reply, HistoryStepInfo step)
    {
        if (reply == null || step == null || string.IsNullOrEmpty(step.Name)) return;
        string tool = ToolNames.Label(step.Name);
        string title = Strings.Get("tool.title", tool);
        // The status text comes from the step summary when present. Otherwise it follows the
        // nullable `Ok` flag: false gives the failed string, true the ok string, and null the
        // running string.
        string status = !string.IsNullOrEmpty(step.Summary)
            ? step.Summary
            : step.Ok == false
                ? Strings.Get("tool.failed")
                : step.Ok == true
                    ? Strings.Get("tool.ok")
                    : Strings.Get("tool.running");
        // The body is built from the arguments plus the detail, falling back to the summary when
        // there is no detail.
        string body = BuildToolBody(step.Args, step.Detail ?? step.Summary);
        if (reply.Tools != null) reply.Tools.gameObject.SetActive(true);
        // Failed steps use `WarnColor`, all others `_textDim`. The tool container is activated
        // first so the new block is visible.
        Block block = CreateBlock("tool-block", title, Summarize(status, 64), body, false,
            step.Ok == false ? WarnColor : _textDim, reply.Tools,
            reply.ToolTemplate != null ? reply.ToolTemplate.gameObject : null, reply);
        if (block == null) return;
        // Arguments and tool name are stored on the block so it can be identified later.
        block.Args = step.Args;
        block.ToolName = step.Name;
    }

    // 聊天索引只显示 prefab 内建的行/删除按钮结构，不能从代码拼一套新布局。
    private void EnsureChatIndex()
    {
        // Resolves the index hierarchy
        // chat-index/chat-index-scroll/viewport/content/turn-row-template. The empty-state label
        // is optional, and `_chatIndexTitle` is always cleared. A missing scroll, content or
        // template leaves the index without rows.
        if (_panel == null) return;
        _chatIndex = _panel.Find("chat-index") as RectTransform;
        if (_chatIndex == null)
        {
            Plugin.Log.LogWarning("[UI] prefab 缺少 chat-index，索引不可用");
            return;
        }
        RectTransform scroll = _chatIndex.Find("chat-index-scroll") as RectTransform;
        RectTransform viewport = scroll != null ? scroll.Find("viewport") as RectTransform : null;
        _chatIndexScroll = scroll != null ? scroll.GetComponent<ScrollRect>() : null;
        _chatIndexContent = viewport != null ? viewport.Find("content") as RectTransform : null;
        _chatIndexTemplate = _chatIndexContent != null ? _chatIndexContent.Find("turn-row-template") as RectTransform : null;
        RectTransform empty = _chatIndex.Find("chat-index-empty") as RectTransform;
        _chatIndexEmpty = empty != null ? empty.GetComponent<Text>() : null;
        _chatIndexTitle = null;
        if (_chatIndexScroll == null || _chatIndexContent == null || _chatIndexTemplate == null)
        {
            Plugin.Log.LogWarning(
                "[UI] prefab 的 chat-index 结构不完整：需要 scroll/viewport/content/turn-row-template");
            return;
        }
        // 行模板保留在 prefab 里供 Instantiate 使用；本身必须隐藏，避免成为可见的空白条。
        _chatIndexTemplate.gameObject.SetActive(false);
        // Rows are moved onto the host canvas layer so the index renders and receives input with
        // the rest of that canvas.
        if (_hostCanvas != null) SetLayerRecursively(_chatIndex, _hostCanvas.gameObject.layer);
        RebuildIndexRows();
    }

    /// <summary>
    /// The turn's user bubble is taken from the last stored line. The user message therefore has to
    /// be added before the turn is registered, or the turn points at some other bubble. A timestamp
    /// of 0 means none was given.
    /// </summary>
    private void AddTurn(int turnId, string text, long timestampMs = 0L)
    {
        GameObject userGo = _lines.Count > 0 ? _lines[_lines.Count - 1].Go : null;
        var entry = new TurnEntry
        {
            Id = turnId,
            Text = text ?? string.Empty,
            Timestamp = timestampMs,
            UserGo = userGo
        };
        _turns.Add(entry);
        if (_chatIndexContent != null)
        {
            CreateIndexRow(entry);
        }
        RefreshIndexEmpty();
    }

    /// <summary>
    /// Turn entries are shared references, so setting `UserGo` through the list updates the entry
    /// that the index row and `FocusTurn` use. Only the first entry with the id is changed.
    /// </summary>
    private void UpdateTurnUserGo(int turnId, GameObject go)
    {
        for (int i = 0; i < _turns.Count; i++)
        {
            if (_turns[i].Id == turnId)
            {
                _turns[i].UserGo = go;
                return;
            }
        }
    }

    /// <summary>
    /// Existing rows are cleared first because `CreateIndexRow` skips any entry whose `Row` is
    /// still set.
    /// </summary>
    private void RebuildIndexRows()
    {
        if (_chatIndexContent == null) return;
        ClearIndexRows();
        foreach (TurnEntry entry in _turns)
        {
            CreateIndexRow(entry);
        }
        RefreshIndexSelection();
        RefreshIndexEmpty();
    }

    /// <summary>内建 chat-index：仅从 prefab 的模板结构派生行，绝不补建布局代码。</summary>
    private void CreateIndexRow(TurnEntry entry)
    {
        if (entry == null || _chatIndexContent == null || entry.Row != null) return;
        if (_chatIndexTemplate == null)
        {
            Plugin.Log.LogWarning("[UI] prefab 缺少 turn-row-template，索引行无法创建");
            return;
        }
        CreateIndexRowFromTemplate(entry);
    }

    /// <summary>
    /// The label is looked up as link/label, then as a `Text` on the link itself. A row missing its
    /// label, link or delete child is destroyed immediately instead of being left half-built.
    /// </summary>
    private void CreateIndexRowFromTemplate(TurnEntry entry)
    {
        GameObject row = UnityEngine.Object.Instantiate(
            _chatIndexTemplate.gameObject, _chatIndexContent, false);
        row.name = "turn-" + entry.Id;
        row.SetActive(true);
        Transform linkRoot = row.transform.Find("link");
        Text linkText = linkRoot != null
            ? linkRoot.Find("label")?.GetComponent<Text>()
            : null;
        if (linkText == null && linkRoot != null) linkText = linkRoot.GetComponent<Text>();
        Transform deleteRoot = row.transform.Find("delete");
        if (linkText == null || deleteRoot == null || linkRoot == null)
        {
            Plugin.Log.LogWarning("[UI] prefab 的 turn-row-template 结构不完整");
            UnityEngine.Object.Destroy(row);
            return;
        }

        // The link's own `Button` is disabled and destroyed, so the click reaches the row only
        // through the hover component's `Clicked` event.
        Button rawHistoryButton = linkRoot.GetComponent<Button>();
        if (rawHistoryButton != null)
        {
            rawHistoryButton.enabled = false;
            UnityEngine.Object.Destroy(rawHistoryButton);
        }
        // link 宽度减去 12px，让文字不贴到行边缘。
        float labelWidth = linkRoot is RectTransform rect && rect.rect.width > 20f
            ? rect.rect.width - BubblePaddingX
            : 176f;
        linkText.text = IndexLabel(entry.Text, labelWidth);
        linkText.supportRichText = false;
        linkText.horizontalOverflow = HorizontalWrapMode.Overflow;
        linkText.verticalOverflow = VerticalWrapMode.Truncate;
        linkText.wideCharSpacing = 1f;
        linkText.raycastTarget = false;
        var hover = row.GetComponent<ChatIndexRowHover>();
        if (hover == null) hover = row.AddComponent<ChatIndexRowHover>();
        hover.DeleteButton = deleteRoot.gameObject;
        hover.HoverBackground = row.GetComponent<Graphic>();
        // The id is copied into locals so each lambda keeps this row's turn id.
        int linkId = entry.Id;
        int deleteId = entry.Id;
        hover.Clicked += () => FocusTurn(linkId);
        UIButton deleteButton = deleteRoot.GetComponent<UIButton>();
        if (deleteButton != null)
        {
            deleteButton.onClick += (int _) => DeleteTurn(deleteId);
            // The tip settings are read, edited and assigned back, so the changes reach the
            // button.
            var tips = deleteButton.tips;
            tips.tipTitle = Strings.Get("chat.index.delete.tip");
            tips.simpleGeneralTipPrefab = Configs.builtin != null
                ? Configs.builtin.uiDashboardSimpleTipPrefab : null;
            deleteButton.tips = tips;
        }
        else
        {
            Plugin.Log.LogWarning("[UI] prefab 的 delete 缺少原生 UIButton，删除按钮不可用");
        }
        entry.Row = row;
        entry.Link = linkText;
        entry.Hover = hover;
        // The delete object starts hidden and is handed to the hover component. The row is marked
        // selected if its turn is the focused one.
        deleteRoot.gameObject.SetActive(false);
        hover.SetSelected(entry.Id == _focusedTurnId);
        if (_hostCanvas != null) SetLayerRecursively(row.transform, _hostCanvas.gameObject.layer);
        RefreshIndexEmpty();
    }

    /// <summary>
    /// A button color block based on the default: white normally and when selected, light blue on
    /// hover, a darker blue when pressed, with an 0.08 second fade.
    /// </summary>
    private static ColorBlock IndexButtonColors()
    {
        var colors = ColorBlock.defaultColorBlock;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(0.75f, 0.92f, 1f, 1f);
        colors.pressedColor = new Color(0.6f, 0.8f, 0.9f, 1f);
        colors.selectedColor = Color.white;
        colors.fadeDuration = 0.08f;
        return colors;
    }

    /// <summary>
    /// The label is flattened to one line, trimmed and capped at 80 characters. It is then
    /// shortened one character at a time until the text plus "…" fits. The font is two points below
    /// `_fontSize` but at least 10, and the width is at least 60; for example, `_fontSize` 11 and
    /// width 40 measure at size 10 against 60. If nothing fits, the result is just "…".
    /// </summary>
    private string IndexLabel(string text, float maxWidth)
    {
        string label = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (label.Length > 80) label = label.Substring(0, 80);
        int fontSize = Mathf.Max(10, _fontSize - 2);
        maxWidth = Mathf.Max(60f, maxWidth);
        if (EstimateTextWidth(label, fontSize) <= maxWidth) return label;
        while (label.Length > 0 && EstimateTextWidth(label + "…", fontSize) > maxWidth)
        {
            label = label.Substring(0, label.Length - 1);
        }
        return label + "…";
    }

    /// <summary>
    /// Marks the turn as focused and scrolls its user bubble toward the middle of the viewport. A
    /// missing `UserGo` is recovered from the first user line of that turn and cached on the entry.
    /// </summary>
    private void FocusTurn(int turnId)
    {
        TurnEntry entry = null;
        for (int i = 0; i < _turns.Count; i++)
        {
            if (_turns[i].Id == turnId)
            {
                entry = _turns[i];
                break;
            }
        }
        if (entry == null) return;
        _focusedTurnId = turnId;
        RefreshIndexSelection();
        GameObject target = entry.UserGo;
        if (target == null)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                if (_lines[i].Kind == LineKind.User && _lines[i].TurnId == turnId)
                {
                    target = _lines[i].Go;
                    entry.UserGo = target;
                    break;
                }
            }
        }
        if (target == null || _scroll == null || _content == null) return;
        // Layout is forced first, so the content height and the bubble position reflect everything
        // added this frame.
        Canvas.ForceUpdateCanvases();
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        RectTransform rect = target.GetComponent<RectTransform>();
        RectTransform viewport = _scroll.viewport;
        if (rect == null || viewport == null) return;
        float viewportHeight = viewport.rect.height;
        float contentHeight = _content.rect.height;
        float scrollable = Mathf.Max(1f, contentHeight - viewportHeight);
        // Children sit below the content's top edge, so the negated y is the distance from the
        // top.
        float distanceFromTop = -rect.anchoredPosition.y;
        _scrollBottomFrames = 0;
        // A normalized value of 1 is the top. Subtracting half the viewport centres the target.
        // For example, content 2000 and viewport 500 give a scrollable range of 1500; a bubble at
        // y -1000 gives 1 - (1000 - 250) / 1500 = 0.5.
        _scroll.verticalNormalizedPosition = Mathf.Clamp01(
            1f - (distanceFromTop - viewportHeight * 0.5f) / scrollable);
    }

    private void DeleteTurn(int turnId)
    {
        // Deleting is refused while a reply streams, is awaited or is thinking, so live output
        // never loses its target bubbles.
        if (_streamItem >= 0 || _awaitingResponse || _thinking != null) return;
        TurnEntry entry = null;
        for (int i = 0; i < _turns.Count; i++)
        {
            if (_turns[i].Id == turnId)
            {
                entry = _turns[i];
                break;
            }
        }
        if (entry == null) return;
        // Lines and items of one turn can share a game object. The set makes sure each object is
        // destroyed only once.
        var destroyed = new HashSet<GameObject>();
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            Line line = _lines[i];
            if (line.TurnId != turnId) continue;
            if (line.Block != null) ForgetBlock(line.Block);
            // Forgetting the block first drops any thinking or tool-block reference that would
            // otherwise still point at a destroyed bubble.
            if (line.Go != null && destroyed.Add(line.Go)) UnityEngine.Object.Destroy(line.Go);
            _lines.RemoveAt(i);
        }
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            if (_items[i].TurnId != turnId) continue;
            GameObject go = _items[i].Go;
            if (go != null && destroyed.Add(go)) UnityEngine.Object.Destroy(go);
            _items.RemoveAt(i);
            if (_streamItem > i) _streamItem--;
        }
        if (entry.Row != null) UnityEngine.Object.Destroy(entry.Row);
        _turns.Remove(entry);
        if (_focusedTurnId == turnId) _focusedTurnId = 0;
        // If the deleted turn was current, the last remaining line's turn becomes current, or 0
        // when the transcript is empty.
        if (_currentTurnId == turnId) _currentTurnId = _lines.Count > 0 ? _lines[_lines.Count - 1].TurnId : 0;
        RefreshIndexSelection();
        RefreshIndexEmpty();
        UpdateReplyRefreshAvailability();
        _dirty = true;
        Plugin.Log.LogInfo($"[索引] 已从窗口删除回合 {turnId}");
        // 通知上层删除历史。
        try
        {
            // Listeners receive the turn's text and timestamp. A throwing handler is only logged,
            // after the local removal is already complete.
            TurnDeleted?.Invoke(entry.Text, entry.Timestamp);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[索引] 通知 sidecar 删除回合失败：{e.Message}");
        }
    }

    /// <summary>点击刷新按钮：只允许最后一回合。把该回合的用户消息重发给 sidecar
    /// 重新推理；旧助手消息先从显示中移除。</summary>
    private void RequestRegenerate(ReplyView view)
    {
        // Requires no generation in progress, the view belonging to the last turn, and that turn
        // having non-empty user text.
        if (view == null) return;
        // 正在生成时不刷新。
        if (_streamItem >= 0 || _awaitingResponse || _thinking != null) return;
        if (_turns.Count == 0 || view.TurnId != _turns[_turns.Count - 1].Id) return;
        TurnEntry entry = null;
        for (int i = 0; i < _turns.Count; i++)
        {
            if (_turns[i].Id == view.TurnId)
            {
                entry = _turns[i];
                break;
            }
        }
        if (entry == null || string.IsNullOrEmpty(entry.Text)) return;
        // Only this turn's non-user records and bubbles are removed before `_awaitingResponse` is
        // set, so the user's message stays while the new reply is awaited.
        RemoveAssistantSide(view.TurnId);
        _awaitingResponse = true;
        _dirty = true;
        Plugin.Log.LogInfo($"[刷新] 重新推理回合 {view.TurnId}：{ShortText(entry.Text)}");
        try
        {
            RegenerateRequested?.Invoke(entry.Text, entry.Timestamp);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[刷新] 通知 sidecar 重新推理失败：{e.Message}");
        }
        finally
        {
            // The stored timestamp is reset to 0 whether or not the handler throws.
            entry.Timestamp = 0L;
        }
    }

    /// <summary>
    /// Resets all streaming and thinking state and clears every tool-block entry, not only this
    /// turn's. It then destroys and removes this turn's non-user lines and items, walking backwards
    /// so that `RemoveAt` does not shift unvisited entries.
    /// </summary>
    private void RemoveAssistantSide(int turnId)
    {
        _streamItem = -1;
        _thinking = null;
        _thinkingText.Length = 0;
        _stream.Length = 0;
        _toolBlocks.Clear();
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            Line line = _lines[i];
            if (line.TurnId != turnId || line.Kind == LineKind.User) continue;
            if (line.Block != null) ForgetBlock(line.Block);
            if (line.Go != null) UnityEngine.Object.Destroy(line.Go);
            _lines.RemoveAt(i);
        }
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            Item item = _items[i];
            if (item.TurnId != turnId || item.Kind == LineKind.User) continue;
            if (item.Go != null) UnityEngine.Object.Destroy(item.Go);
            _items.RemoveAt(i);
        }
        UpdateReplyRefreshAvailability();
    }

    /// <summary>
    /// Only newlines are replaced. More than 24 characters are cut to 24 plus "…".
    /// </summary>
    private static string ShortText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        string flat = text.Replace('\n', ' ');
        return flat.Length <= 24 ? flat : flat.Substring(0, 24) + "…";
    }

    private void ForgetBlock(Block block)
    {
        if (block == null) return;
        // The casts force a plain reference comparison, bypassing any overloaded equality on the
        // block type.
        if ((object)_thinking == (object)block)
        {
            _thinking = null;
            _thinkingText.Length = 0;
        }
        string remove = null;
        // Only the first key mapped to this block is found. It is removed after the loop because
        // changing a `Dictionary` while enumerating it would invalidate the enumerator.
        foreach (KeyValuePair<string, Block> pair in _toolBlocks)
        {
            if ((object)pair.Value == (object)block)
            {
                remove = pair.Key;
                break;
            }
        }
        if (remove != null) _toolBlocks.Remove(remove);
    }

    private void ClearIndexRows()
    {
        if (_chatIndexContent != null)
        {
            // 模板节点就是 content 的一个子节点；保留它，只删掉运行时行。
            for (int i = _chatIndexContent.childCount - 1; i >= 0; i--)
            {
                Transform child = _chatIndexContent.GetChild(i);
                // The template is kept whether it matches by reference or by name, so the index
                // can still create rows after a clear.
                if (_chatIndexTemplate != null && child == _chatIndexTemplate) continue;
                if (child.name == "turn-row-template") continue;
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        // `Row` and `Link` are reset so that `CreateIndexRow` will build these entries again.
        // `Hover` is left as it is.
        foreach (TurnEntry entry in _turns)
        {
            entry.Row = null;
            entry.Link = null;
        }
    }

    private void RefreshIndexEmpty()
    {
        if (_chatIndexEmpty == null) return;
        // The empty-state label is shown only when there are no turns.
        _chatIndexEmpty.gameObject.SetActive(_turns.Count == 0);
    }

    private void RefreshIndexSelection()
    {
        foreach (TurnEntry entry in _turns)
        {
            if (entry.Link != null)
                entry.Link.color = entry.Id == _focusedTurnId ? _textMain : _accent;
            if (entry.Hover != null)
                entry.Hover.SetSelected(entry.Id == _focusedTurnId);
        }
    }
}
