/*
 * Creates and maintains the chat window's message items. It instantiates message GameObjects from
 * prefab templates and wires each reply's sub-views: the loading header, thinking block, tool
 * list, card templates and footer buttons. It also tracks which turn sits under the viewport
 * center, removes an assistant turn, and keeps fonts and icon mappings on every text. CreateItem
 * picks a template by LineKind, and only for the _replyTemplate path calls BindReply, which in
 * turn uses BindLoadingHeader and BindReplyBlock. Streaming state (_thinking, _toolBlocks,
 * _stream, _streamItem) is shared with ForgetBlock and RemoveAssistantSide. EnsureIconMappings
 * re-sanitizes existing text once, when valid icon tags first become available.
 */
using System;
using System.Collections.Generic;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Flattens newlines to spaces and caps the result at 24 characters plus an ellipsis. For
        /// example, a 30-character text becomes its first 24 characters followed by "…", 25
        /// characters in all. Null or empty input yields an empty string.
        /// </summary>
        private static string ShortText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            string flat = text.Replace('\n', ' ');
            return flat.Length <= 24 ? flat : flat.Substring(0, 24) + "…";
        }

        /// <summary>
        /// Detaches a block from the streaming state without destroying its GameObject. If it is
        /// the current thinking block, that reference and its buffered text are cleared, and the
        /// first tool entry that points at this exact block instance is dropped.
        /// </summary>
        private void ForgetBlock(Block block)
        {
            if (block == null)
            {
                return;
            }
            if (_thinking == block)
            {
                _thinking = null;
                _thinkingText.Length = 0;
            }
            string toolKey = null;
            // _toolBlocks is keyed by string, so finding an entry by its value needs a scan. The
            // key is removed only after the loop, because removing from a Dictionary while
            // enumerating it throws InvalidOperationException.
            foreach (KeyValuePair<string, Block> kv in _toolBlocks)
            {
                if (kv.Value == block)
                {
                    toolKey = kv.Key;
                    break;
                }
            }
            if (toolKey != null)
            {
                _toolBlocks.Remove(toolKey);
            }
        }

        private void RefreshIndexEmpty()
        {
            if (_chatIndexEmpty == null)
            {
                return;
            }
            // The empty-list placeholder is shown only while there are no conversations.
            _chatIndexEmpty.gameObject.SetActive(_conversations.Count == 0);
        }

        private void RefreshIndexSelection()
        {
            foreach (TurnEntry entry in _turns)
            {
                if (entry.Link != null)
                {
                    // Only the turn whose Id equals _focusedTurnId gets the accent color; every
                    // other link is reset to white, so an earlier highlight does not linger.
                    entry.Link.color = entry.Id == _focusedTurnId ? _accent : Color.white;
                }
            }
        }

        private void SyncIndexTurnToScroll()
        {
            // Skips the scan while the window is closed, while the scroll view or viewport is
            // missing, or when there are no lines to measure.
            if (!IsOpen || _scroll == null || _scroll.viewport == null || _lines.Count == 0)
            {
                return;
            }
            // Throttles the scan: the frame counter only advances once the guards above pass, and
            // the scan runs on every IndexTurnScanIntervalFrames-th such frame.
            if (++_indexTurnScanFrame % IndexTurnScanIntervalFrames != 0)
            {
                return;
            }
            float norm = _scroll.verticalNormalizedPosition;
            // A NaN _indexTurnScanScroll forces the first scan. After that, a scroll movement
            // smaller than 0.0005 in normalized position is treated as no movement.
            if (!float.IsNaN(_indexTurnScanScroll) &&
                Mathf.Abs(norm - _indexTurnScanScroll) < 0.0005f)
            {
                return;
            }
            _indexTurnScanScroll = norm;
            int turn = TurnIdAtViewportCenter();
            // A result of zero or less means no line carried a turn. Skipping an unchanged turn
            // avoids recoloring every link for nothing.
            if (turn <= 0 || turn == _focusedTurnId)
            {
                return;
            }
            _focusedTurnId = turn;
            RefreshIndexSelection();
        }

        /// <summary>
        /// Compares world-space Y positions while walking _lines in list order and remembers the
        /// last turn passed. If the center is above a line's top edge, the previous candidate wins.
        /// If it falls inside the line, that line's turn wins. Example: turn 1 spans 100..80 and
        /// turn 2 spans 78..50. A center at 79 misses turn 1, sets candidate 1, and is above turn
        /// 2's top, so the result is 1. A center below every line returns the last candidate, or 0
        /// when none qualified.
        /// </summary>
        private int TurnIdAtViewportCenter()
        {
            RectTransform viewport = _scroll.viewport;
            // The viewport center is converted to world space so it can be compared with each
            // line's world-space edges.
            float center = viewport.TransformPoint(viewport.rect.center).y;
            int candidate = 0;
            for (int i = 0; i < _lines.Count; i++)
            {
                Line line = _lines[i];
                if (line.TurnId <= 0 || line.Go == null)
                {
                    continue;
                }
                RectTransform rt = line.Go.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }
                float top = rt.TransformPoint(new Vector3(0f, rt.rect.yMax, 0f)).y;
                float bottom = rt.TransformPoint(new Vector3(0f, rt.rect.yMin, 0f)).y;
                if (center >= top)
                {
                    // 视口中心位于首个条目上方时锚定首个条目的轮次。
                    return candidate == 0 ? line.TurnId : candidate;
                }
                if (center >= bottom)
                {
                    return line.TurnId;
                }
                candidate = line.TurnId;
            }
            return candidate;
        }

        private int CreateItem(LineKind kind)
        {
            // Template choice: User uses _userTemplate; Assistant uses _replyTemplate when it is
            // assigned, else _assistantTemplate; any other kind, such as System, uses
            // _assistantTemplate. Only the _replyTemplate clone gets a ReplyView bound.
            RectTransform cloneSource = kind == LineKind.Assistant && _replyTemplate != null
                ? _replyTemplate
                : null;
            RectTransform template = kind == LineKind.User
                ? _userTemplate
                : kind == LineKind.Assistant
                    ? (cloneSource != null ? cloneSource : _assistantTemplate)
                    : _assistantTemplate;
            GameObject go;
            ReplyView reply = null;
            if (template != null && _content != null)
            {
                // Instantiates under _content with worldPositionStays false, so the clone adopts
                // the layout-local transform of the content container.
                go = UnityEngine.Object.Instantiate(template.gameObject, _content, false);
                // _itemSeq increments for each created item, giving names msg-1, msg-2, and so on.
                go.name = "msg-" + (++_itemSeq);
                go.SetActive(true);
                if (cloneSource != null && template == cloneSource)
                {
                    reply = BindReply(go);
                }
            }
            else
            {
                Plugin.Log.LogError("[UI] prefab 缺少消息模板，无法创建消息");
                // When no template or content container exists, nothing is created and -1 is
                // returned, so callers must check for a negative index.
                return -1;
            }

            bool fromPrefab = template != null && _content != null;
            Text label = null;
            // Label source: a bound reply uses its body; a user item prefers "bubble/text" and
            // falls back to the first Text in its children, including inactive ones; other kinds
            // take the first Text found.
            if (reply != null)
            {
                label = reply.Body;
            }
            else if (kind == LineKind.User)
            {
                label = FindChildText(go.transform, "bubble/text")
                    ?? go.GetComponentInChildren<Text>(true);
            }
            else
            {
                label = go.GetComponentInChildren<Text>(true);
            }
            if (label != null)
            {
                // Only placeholder fonts are swapped for the body font. Rich text is enabled so
                // icon tags can render through the assigned mapping.
                ApplyBodyFont(label);
                if (kind == LineKind.System)
                {
                    label.color = _textDim;
                }
                else if (kind == LineKind.Assistant && !fromPrefab)
                {
                    label.color = _textMain;
                }
                label.supportRichText = true;
                AssignIconMapping(label, TryGetPreferredIconMapping());
            }

            // TurnId is captured from _currentTurnId at creation, which is what
            // RemoveAssistantSide later matches on.
            Item item = new Item { Go = go, Label = label, Kind = kind, TurnId = _currentTurnId, FromPrefab = fromPrefab, Reply = reply };
            if (kind == LineKind.User && fromPrefab)
            {
                // The footer is bound only for prefab user items, and the returned copy replaces
                // item before it is stored.
                item = BindUserFooter(item, go);
            }
            _items.Add(item);
            // The returned index is positional. It shifts when RemoveAssistantSide deletes earlier
            // entries from _items.
            return _items.Count - 1;
        }

        /// <summary>
        /// Binds the optional "footer" child, its "time" text and its "copy" button, then hides the
        /// footer until ApplyUserFooter decides whether to show it. The filled-in item is returned,
        /// and the caller must keep that returned value.
        /// </summary>
        private Item BindUserFooter(Item item, GameObject go)
        {
            if (go == null)
            {
                return item;
            }
            Transform footer = go.transform.Find("footer");
            if (footer == null)
            {
                return item;
            }
            item.Footer = footer.gameObject;
            item.FooterTime = FindChildText(footer, "time");
            Transform copy = footer.Find("copy");
            item.FooterCopy = copy != null ? copy.GetComponent<Button>() : null;
            footer.gameObject.SetActive(false);
            return item;
        }

        /// <summary>
        /// Out-of-range indexes and items without a footer are ignored. The footer is shown only
        /// for non-empty text, and the updated item is written back into _items at the end.
        /// </summary>
        private void ApplyUserFooter(int index, string text, string time)
        {
            if (index < 0 || index >= _items.Count)
            {
                return;
            }
            Item item = _items[index];
            if (item.Footer == null)
            {
                return;
            }
            item.Footer.SetActive(!string.IsNullOrEmpty(text));
            if (item.FooterTime != null)
            {
                item.FooterTime.text = FormatGameTime(time);
            }
            if (item.FooterCopy != null)
            {
                // The text is snapshotted when this method runs, so the copy button copies that
                // value. Removing the old listeners first keeps repeated calls from stacking
                // handlers.
                string copy = text ?? string.Empty;
                item.FooterCopy.onClick.RemoveAllListeners();
                item.FooterCopy.onClick.AddListener(() =>
                {
                    if (!string.IsNullOrEmpty(copy))
                    {
                        GUIUtility.systemCopyBuffer = copy;
                    }
                });
            }
            _items[index] = item;
        }

        /// <summary>
        /// Looks up optional nodes with fallbacks. "loading/content" falls back to "loading"
        /// itself. "thinking-block" and "tools" are looked up under the loading content first, then
        /// under the root. "cards-group" falls back to "blueprint-cards". Every optional part
        /// starts hidden, and templates stay inactive so they can serve as clone sources. The view
        /// records _currentTurnId so withdraw can compare it with the last turn.
        /// </summary>
        private ReplyView BindReply(GameObject go)
        {
            ReplyView view = new ReplyView { Go = go };
            Transform root = go.transform;
            view.Body = FindChildText(root, "body");
            if (view.Body != null)
            {
                // Clears the template's body text so placeholder content does not appear before
                // streaming starts.
                view.Body.text = string.Empty;
            }
            view.Loading = root.Find("loading") as RectTransform;
            RectTransform loadingContent = view.Loading != null ? view.Loading.Find("content") as RectTransform : null;
            // Falling back to Loading itself keeps the thinking and tools lookups working when the
            // prefab has no "content" child.
            view.LoadingContent = loadingContent != null ? loadingContent : view.Loading;
            RectTransform thinking = view.LoadingContent != null
                ? view.LoadingContent.Find("thinking-block") as RectTransform
                : null;
            view.ThinkingRoot = thinking != null ? thinking : root.Find("thinking-block") as RectTransform;
            if (view.ThinkingRoot != null)
            {
                view.Thinking = BindReplyBlock(view.ThinkingRoot.gameObject);
                view.ThinkingRoot.gameObject.SetActive(false);
            }
            RectTransform tools = view.LoadingContent != null
                ? view.LoadingContent.Find("tools") as RectTransform
                : null;
            view.Tools = tools != null ? tools : root.Find("tools") as RectTransform;
            if (view.Tools != null)
            {
                view.ToolTemplate = view.Tools.Find("tool-template") as RectTransform;
                if (view.ToolTemplate != null)
                {
                    view.ToolTemplate.gameObject.SetActive(false);
                }
                view.Tools.gameObject.SetActive(false);
            }
            if (view.Loading != null)
            {
                BindLoadingHeader(view);
                // The loading group starts expanded and not done, while the whole Loading node is
                // hidden below until something activates it.
                view.LoadingExpanded = true;
                view.LoadingDone = false;
                // The content child is activated only when it is a separate node; if it is Loading
                // itself, it must stay hidden.
                if (view.LoadingContent != null && view.LoadingContent != view.Loading)
                {
                    view.LoadingContent.gameObject.SetActive(true);
                }
                view.Loading.gameObject.SetActive(false);
            }
            RectTransform cardsGroup = root.Find("cards-group") as RectTransform;
            if (cardsGroup == null)
            {
                cardsGroup = root.Find("blueprint-cards") as RectTransform;
            }
            if (cardsGroup != null)
            {
                view.BlueprintCards = cardsGroup;
                view.CardTemplate = cardsGroup.Find("blueprint-card") as RectTransform;
                if (view.CardTemplate == null)
                {
                    view.CardTemplate = cardsGroup.Find("blueprint-card-template") as RectTransform;
                }
                view.BuildingCardTemplate = cardsGroup.Find("building-card") as RectTransform;
                view.StarCardTemplate = cardsGroup.Find("star-card") as RectTransform;
                if (view.CardTemplate != null)
                {
                    view.CardTemplate.gameObject.SetActive(false);
                }
                if (view.BuildingCardTemplate != null)
                {
                    view.BuildingCardTemplate.gameObject.SetActive(false);
                }
                if (view.StarCardTemplate != null)
                {
                    view.StarCardTemplate.gameObject.SetActive(false);
                }
                cardsGroup.gameObject.SetActive(false);
                Plugin.Log.LogDebug("[link] BindReply cards-group=" + (view.BlueprintCards != null)
                    + " blueprint=" + (view.CardTemplate != null)
                    + " building=" + (view.BuildingCardTemplate != null)
                    + " star=" + (view.StarCardTemplate != null));
            }
            Transform footer = root.Find("footer");
            if (footer != null)
            {
                view.Footer = footer.gameObject;
                view.Time = FindChildText(footer, "time");
                view.Stopped = FindChildText(footer, "stopped");
                if (view.Stopped != null)
                {
                    view.Stopped.text = Strings.Get("reply.stopped");
                    view.Stopped.gameObject.SetActive(false);
                }
                view.Copy = footer.Find("copy") != null ? footer.Find("copy").GetComponent<Button>() : null;
                view.CopyLabel = FindChildText(footer, "copy/label");
                if (view.CopyLabel != null)
                {
                    view.CopyLabel.text = Strings.Get("reply.copy");
                }
                if (view.Copy != null)
                {
                    view.Copy.onClick.RemoveAllListeners();
                    // CopyText is read at click time, unlike the user footer's snapshot, so later
                    // updates to CopyText are picked up without rebinding.
                    view.Copy.onClick.AddListener(() =>
                    {
                        if (!string.IsNullOrEmpty(view.CopyText))
                        {
                            GUIUtility.systemCopyBuffer = view.CopyText;
                        }
                    });
                }
                Transform regen = footer.Find("return");
                view.Return = regen != null ? regen.GetComponent<Button>() : null;
                if (view.Return != null)
                {
                    view.Return.onClick.RemoveAllListeners();
                    view.Return.onClick.AddListener(() => RequestRegenerate(view));
                    view.Return.gameObject.SetActive(false);
                }
                Transform withdraw = footer.Find("withdraw");
                view.Withdraw = withdraw != null ? withdraw.GetComponent<Button>() : null;
                if (view.Withdraw != null)
                {
                    view.Withdraw.onClick.RemoveAllListeners();
                    view.Withdraw.onClick.AddListener(() => RequestWithdraw(view));
                    view.Withdraw.gameObject.SetActive(false);
                }
                // _missingReplyActionsLogged limits this warning to one per window instance,
                // however many replies are bound.
                if ((view.Return == null || view.Withdraw == null) && !_missingReplyActionsLogged)
                {
                    _missingReplyActionsLogged = true;
                    Plugin.Log.LogWarning("[UI] 回复 footer 缺少 return/withdraw 节点，重新生成/撤回按钮不可用");
                }
                footer.gameObject.SetActive(false);
            }
            view.TurnId = _currentTurnId;
            return view;
        }

        /// <summary>
        /// Withdraw applies only to the reply of the most recent turn. A compaction turn is not
        /// removed here; its id, or an empty string, goes to CompactionUndoRequested handlers, and
        /// any exception they throw is logged rather than rethrown. Other turns go to WithdrawTurn.
        /// </summary>
        private void RequestWithdraw(ReplyView view)
        {
            if (view == null)
            {
                return;
            }
            // 生成中或仍在等待回应时不提供撤回
            if (_streamItem >= 0 || _awaitingResponse || _thinking != null)
            {
                return;
            }
            if (_turns.Count == 0)
            {
                return;
            }
            TurnEntry last = _turns[_turns.Count - 1];
            if (view.TurnId != last.Id)
            {
                return;
            }
            if (last.IsCompaction)
            {
                try
                {
                    CompactionUndoRequested?.Invoke(last.CompactionId ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[撤回] 通知 sidecar 撤销压缩失败：{ex.Message}");
                }
                return;
            }
            WithdrawTurn(last);
        }

        // 移除指定轮次 assistant 侧的条目与流式状态（推理/工具块、正文流），保留 user 消息
        private void RemoveAssistantSide(int turnId)
        {
            // All streaming state is reset unconditionally, whichever turn is being removed.
            _streamItem = -1;
            _thinking = null;
            _thinkingText.Length = 0;
            _stream.Length = 0;
            _toolBlocks.Clear();
            // Iterates backward so RemoveAt does not skip the element that slides into the freed
            // slot.
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                Line line = _lines[i];
                if (line.TurnId == turnId && line.Kind != LineKind.User)
                {
                    if (line.Block != null)
                    {
                        // The block is detached from _thinking and _toolBlocks before its
                        // GameObject is destroyed.
                        ForgetBlock(line.Block);
                    }
                    if (line.Go != null)
                    {
                        // Unity's Destroy takes effect at the end of the frame, so the object may
                        // still exist briefly after its entry is gone.
                        UnityEngine.Object.Destroy(line.Go);
                    }
                    _lines.RemoveAt(i);
                }
            }
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                Item item = _items[i];
                if (item.TurnId == turnId && item.Kind != LineKind.User)
                {
                    if (item.Go != null)
                    {
                        UnityEngine.Object.Destroy(item.Go);
                    }
                    _items.RemoveAt(i);
                }
            }
            // Refreshed after removal, since the set of turns whose reply actions apply has
            // changed.
            UpdateReplyActionAvailability();
        }

        /// <summary>
        /// Binds the optional "header" of the loading group. The spinner component is added when
        /// missing. The click handler goes to UIButton if present, otherwise to Button, never both.
        /// The header starts in its running state: localized title in the accent color, chevron
        /// hidden, spinner shown.
        /// </summary>
        private void BindLoadingHeader(ReplyView view)
        {
            if (view == null || view.Loading == null)
            {
                return;
            }
            Transform headerTr = view.Loading.Find("header");
            if (headerTr == null)
            {
                return;
            }
            view.LoadingHeader = headerTr.gameObject;
            view.LoadingTitle = FindChildText(headerTr, "title");
            view.LoadingChevron = FindChildText(headerTr, "chevron");
            Transform spinnerTr = headerTr.Find("spinner");
            if (spinnerTr != null)
            {
                view.LoadingSpinner = spinnerTr.GetComponent<Image>();
                LoadingSpinner spin = spinnerTr.GetComponent<LoadingSpinner>();
                if (spin == null)
                {
                    spin = spinnerTr.gameObject.AddComponent<LoadingSpinner>();
                }
                view.LoadingSpin = spin;
            }
            UIButton uiButton = headerTr.GetComponent<UIButton>();
            Button btn = headerTr.GetComponent<Button>();
            if (uiButton != null)
            {
                uiButton.onClick += (int _) => ToggleLoadingGroup(view);
            }
            else if (btn != null)
            {
                btn.onClick.AddListener(() => ToggleLoadingGroup(view));
            }
            if (view.LoadingTitle != null)
            {
                view.LoadingTitle.text = Strings.Get("loading.running");
                view.LoadingTitle.color = _accent;
            }
            if (view.LoadingChevron != null)
            {
                view.LoadingChevron.gameObject.SetActive(false);
            }
            if (view.LoadingSpinner != null)
            {
                view.LoadingSpinner.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Wraps a collapsible block, such as the thinking block, starting expanded. Header parts
        /// and the accent image are optional. The header click toggles the block, preferring
        /// UIButton over Button. The body is taken from "body-clip/body" first and "body" second,
        /// then hooked to its clip.
        /// </summary>
        private Block BindReplyBlock(GameObject root)
        {
            Block block = new Block { Go = root, Expanded = true };
            Transform header = root.transform.Find("header");
            block.Header = header as RectTransform;
            block.Accent = root.transform.Find("accent") != null
                ? root.transform.Find("accent").GetComponent<Image>() : null;
            if (header != null)
            {
                block.Chevron = FindChildText(header, "chevron");
                block.Title = FindChildText(header, "title");
                block.TitleLayout = block.Title != null ? block.Title.GetComponent<LayoutElement>() : null;
                block.Summary = FindChildText(header, "summary");
                Button btn = header.GetComponent<Button>();
                UIButton uiButton = header.GetComponent<UIButton>();
                if (uiButton != null)
                {
                    uiButton.onClick += (int _) => ToggleBlock(block);
                }
                else if (btn != null)
                {
                    btn.onClick.AddListener(() => ToggleBlock(block));
                }
            }
            block.Body = FindChildText(root.transform, "body-clip/body") ?? FindChildText(root.transform, "body");
            AttachThinkingBodyClip(block);
            AssignIconMapping(block.Body, TryGetPreferredIconMapping());
            return block;
        }

        // 为思考块的 body-clip 挂上裁剪组件并关联正文
        private static void AttachThinkingBodyClip(Block block)
        {
            // A clip is attached only when the block has both a GameObject and a body text. An
            // existing ThinkingBodyClip is reused rather than duplicated.
            if (block == null || block.Go == null || block.Body == null)
            {
                return;
            }
            RectTransform clipTr = block.Go.transform.Find("body-clip") as RectTransform;
            if (clipTr == null)
            {
                return;
            }
            ThinkingBodyClip clip = clipTr.GetComponent<ThinkingBodyClip>();
            if (clip == null)
            {
                clip = clipTr.gameObject.AddComponent<ThinkingBodyClip>();
            }
            clip.Body = block.Body;
            block.BodyClip = clip;
        }

        /// <summary>
        /// Returns null for a null root, a missing path, or a node without a Text component. The
        /// path may contain '/' separators, as Transform.Find accepts.
        /// </summary>
        private static Text FindChildText(Transform root, string path)
        {
            if (root == null)
            {
                return null;
            }
            Transform child = root.Find(path);
            return child != null ? child.GetComponent<Text>() : null;
        }

        // 对话窗口内的文本统一套用 GameTextStyle，输入框内的文本单独标记；
        // 来自 prefab 的标题保持原样
        private void ApplySoftTextMaterials()
        {
            if (_root == null)
            {
                return;
            }
            // Passing true includes inactive children, so hidden templates are styled too.
            Text[] texts = _root.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                Text t = texts[i];
                if (t == null)
                {
                    continue;
                }
                if (_titleFromPrefab && t == _titleText)
                {
                    continue;
                }
                bool isInputText = _input != null && t.transform.IsChildOf(_input.transform);
                GameTextStyle.Apply(t, isInputText);
            }
        }

        /// <summary>
        /// Leaves the label's font alone unless it is a placeholder, so fonts set on purpose in the
        /// prefab are kept.
        /// </summary>
        private void ApplyBodyFont(Text label)
        {
            if (label == null || _bodyFont == null)
            {
                return;
            }
            if (IsPlaceholderFont(label.font))
            {
                label.font = _bodyFont;
            }
        }

        /// <summary>
        /// A null font counts as a placeholder. Matching is case-insensitive: a name starting with
        /// "Arial", or containing "Liberation Sans" anywhere.
        /// </summary>
        private static bool IsPlaceholderFont(Font font)
        {
            if (font == null)
            {
                return true;
            }
            string name = font.name ?? string.Empty;
            return name.StartsWith("Arial", StringComparison.OrdinalIgnoreCase) ||
                   name.IndexOf("Liberation Sans", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 取游戏内置的通用图标映射，取不到时返回 null
        private static TextIconMapping TryGetGeneralIconMapping()
        {
            // Any exception while reading Configs.builtin is swallowed and reported as null.
            try
            {
                return Configs.builtin != null ? Configs.builtin.generalIconMapping : null;
            }
            catch
            {
                return null;
            }
        }

        // 在输入框的 iconMapping 与通用映射之间选 countInUse 更大的一个（相等时取输入框的）
        private TextIconMapping TryGetPreferredIconMapping()
        {
            TextIconMapping general = TryGetGeneralIconMapping();
            try
            {
                TextIconMapping input = _input != null && _input.textComponent != null
                    ? _input.textComponent.iconMapping
                    : null;
                if (input != null && input.countInUse > 0)
                {
                    if (general == null || input.countInUse >= general.countInUse)
                    {
                        return input;
                    }
                }
            }
            catch
            {
            }
            return general;
        }

        /// <summary>
        /// Collects the non-empty tags of the general mapping into a case-insensitive set. The set
        /// is cached in _iconTagSource and _iconTags, keyed by reference identity, and rebuilt only
        /// when a different mapping instance appears. Returns null when there is no mapping or it
        /// has no entries.
        /// </summary>
        private static HashSet<string> GetValidIconTags()
        {
            TextIconMapping general = TryGetGeneralIconMapping();
            if (general == null || general.iconMappings == null || general.iconMappings.Length == 0)
            {
                return null;
            }
            if (ReferenceEquals(general, _iconTagSource) && _iconTags != null)
            {
                return _iconTags;
            }
            HashSet<string> tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < general.iconMappings.Length; i++)
            {
                TextIconMapping.IconConfig cfg = general.iconMappings[i];
                if (cfg != null && !string.IsNullOrEmpty(cfg.tag))
                {
                    tags.Add(cfg.tag);
                }
            }
            _iconTagSource = general;
            _iconTags = tags;
            return tags;
        }

        // 为文本设置图标映射；映射未变化时只按需重新套用样式
        private static void AssignIconMapping(Text label, TextIconMapping mapping, bool restyle = true)
        {
            if (label == null || mapping == null)
            {
                return;
            }
            label.supportRichText = true;
            if (restyle)
            {
                GameTextStyle.Apply(label, false);
            }
            if (ReferenceEquals(label.iconMapping, mapping))
            {
                return;
            }
            label.iconMapping = mapping;
            label.SetVerticesDirty();
            label.SetLayoutDirty();
        }

        // 首次取得有效图标 tag 集合时，重新清洗已有文本中的未知 :tag:
        private void EnsureIconMappings()
        {
            // With no mapping at all, _iconMapReady is reset, so the next time valid tags appear
            // the existing text is re-sanitized again.
            TextIconMapping mapping = TryGetPreferredIconMapping();
            if (mapping == null)
            {
                _iconMapReady = false;
                return;
            }
            AssignTitleIconMapping(mapping);
            AssignInputIconMapping(mapping);

            HashSet<string> validTags = GetValidIconTags();
            // Without valid tags, the mapping is assigned everywhere but nothing is re-sanitized,
            // and _iconMapReady is left unchanged.
            if (validTags == null || validTags.Count == 0)
            {
                AssignIconMapping(_transcript, mapping);
                for (int i = 0; i < _items.Count; i++)
                {
                    AssignIconMapping(_items[i].Label, mapping);
                    EnsureReplyIconMappings(_items[i].Reply, mapping, false);
                }
                if (_thinking != null)
                {
                    AssignIconMapping(_thinking.Body, mapping);
                }
                foreach (Block extra in _toolBlocks.Values)
                {
                    AssignIconMapping(extra.Body, mapping);
                }
                return;
            }

            // firstReady is true only on the first call with valid tags after a not-ready state.
            // It drives one pass of re-sanitizing item labels, reply texts, the current thinking
            // body and the tool bodies.
            bool firstReady = !_iconMapReady;
            _iconMapReady = true;
            AssignIconMapping(_transcript, mapping);
            for (int i = 0; i < _items.Count; i++)
            {
                Item item = _items[i];
                if (firstReady)
                {
                    ResanitizeLabel(item.Label);
                }
                AssignIconMapping(item.Label, mapping);
                EnsureReplyIconMappings(item.Reply, mapping, firstReady);
            }
            if (_thinking != null)
            {
                if (firstReady)
                {
                    ResanitizeLabel(_thinking.Body);
                }
                AssignIconMapping(_thinking.Body, mapping);
            }
            foreach (Block extra in _toolBlocks.Values)
            {
                if (firstReady)
                {
                    ResanitizeLabel(extra.Body);
                }
                AssignIconMapping(extra.Body, mapping);
            }
        }

        /// <summary>
        /// Applies the mapping to the reply body, its extra body objects that carry a Text, its
        /// thinking blocks and its card views, skipping null entries. Re-sanitizing, when
        /// requested, covers the body, the extras and the card names only. Thinking bodies and card
        /// descriptions receive the mapping without cleaning.
        /// </summary>
        private void EnsureReplyIconMappings(ReplyView reply, TextIconMapping icons, bool resanitize)
        {
            if (reply == null)
            {
                return;
            }
            if (resanitize)
            {
                ResanitizeLabel(reply.Body);
            }
            AssignIconMapping(reply.Body, icons);
            for (int i = 0; i < reply.BodyExtras.Count; i++)
            {
                GameObject go = reply.BodyExtras[i];
                if (go == null)
                {
                    continue;
                }
                Text extra = go.GetComponent<Text>();
                if (extra == null)
                {
                    continue;
                }
                if (resanitize)
                {
                    ResanitizeLabel(extra);
                }
                AssignIconMapping(extra, icons);
            }
            for (int i = 0; i < reply.ThinkingBlocks.Count; i++)
            {
                Block thinking = reply.ThinkingBlocks[i];
                if (thinking == null)
                {
                    continue;
                }
                AssignIconMapping(thinking.Body, icons);
            }
            for (int i = 0; i < reply.CardViews.Count; i++)
            {
                CardView view = reply.CardViews[i];
                if (view == null)
                {
                    continue;
                }
                if (resanitize)
                {
                    ResanitizeLabel(view.Name);
                }
                AssignIconMapping(view.Name, icons);
                AssignIconMapping(view.Description, icons);
            }
        }

        /// <summary>
        /// Cleans icon tags through SanitizeIconTags, and writes back and dirties the label only
        /// when the cleaned text differs ordinally, which avoids needless mesh rebuilds.
        /// </summary>
        private static void ResanitizeLabel(Text label)
        {
            if (label == null || string.IsNullOrEmpty(label.text))
            {
                return;
            }
            string cleaned = SanitizeIconTags(label.text);
            if (string.Equals(cleaned, label.text, StringComparison.Ordinal))
            {
                return;
            }
            label.text = cleaned;
            label.SetVerticesDirty();
            label.SetLayoutDirty();
        }
    }
}
