/*
 * Builds and updates the chat window's thinking blocks, blueprint cards and tool cards.
 * BeginThinking first tries to place a streaming thinking block inside the current turn's reply
 * card (EnsureReplyForTurn, then EnsureThinkingBlock) and falls back to a standalone block. Tool
 * cards are keyed by call id in _toolBlocks: BeginToolCard ends any open thinking block and
 * creates or reuses a card, FinishToolCard writes the result, and AttachToolImage adds a
 * screenshot under the card. Blueprint cards are built entirely in code and forward their button
 * clicks to BlueprintCardActionRequested. The shared counter _itemSeq, the _items/_lines lists and
 * the _dirty flag tie these paths to the rest of the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Protocol;
using DallaTor.Config;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>
        /// Read-only view of the current level; the backing field is changed only through
        /// SetThinkingLevel.
        /// </summary>
        public string ThinkingLevel
        {
            get { return _thinkingLevel; }
        }

        public event Action<string> ThinkingLevelChanged;

        // 应用外部给定的思考等级；无效值忽略。
        public void ApplyThinkingLevel(string level)
        {
            // An invalid level leaves the current level unchanged.
            if (!PluginConfig.IsValidThinkingLevel(level)) return;
            SetThinkingLevel(level, false);
        }

        /// <summary>
        /// Opens the streaming thinking block for the current turn and resets the accumulated
        /// thinking text.
        /// </summary>
        public void BeginThinking()
        {
            if (_content == null) return;
            // The check uses Go != null, so a block whose GameObject has been destroyed is
            // replaced rather than reused.
            if (_thinking != null && _thinking.Go != null) return;  // 已有思考块

            Block b = null;
            if (_replyTemplate != null)
            {
                // The reply path is taken only when a reply template exists. If
                // EnsureThinkingBlock returns null (for example, when the reply has no
                // ThinkingRoot), the standalone fallback below is used.
                ReplyView reply = EnsureReplyForTurn();
                b = EnsureThinkingBlock(reply);
            }
            if (b == null)
            {
                // 只有在回复卡不可用时才使用独立块；否则就要保持卡片内部顺序连续。
                b = CreateBlock("thinking-block", Strings.Get("thinking.title.streaming"), string.Empty,
                    string.Empty, true, _accent, null, null, null);
            }
            // Both paths can still yield null; in that case nothing is tracked and _thinking stays
            // unset.
            if (b == null) return;

            // Resets the title to the streaming text and clears the summary and body. This matters
            // when a reply-card block that held earlier content is reused.
            SetBlock(b, Strings.Get("thinking.title.streaming"), string.Empty, string.Empty, true,
                _accent, false);
            _thinking = b;
            // Truncating to zero discards the text gathered for any previous thinking block, so
            // new deltas start from empty.
            _thinkingText.Length = 0;
            _dirty = true;
        }

        /// <summary>
        /// 在回复卡中放置“正在思考”块。卡片转为线性布局；当同一回复已有工具卡或上一段
        /// 思考块时，从模板克隆，使最终 UI 顺序与服务端收到的工具/思考 delta 顺序一致。
        /// </summary>
        private Block EnsureThinkingBlock(ReplyView reply)
        {
            // Returning null here makes BeginThinking fall back to a standalone block.
            if (reply == null || reply.ThinkingRoot == null) return null;

            Block b;
            // Only the first thinking segment of a reply, with no visible tool cards yet, uses the
            // template's own ThinkingRoot in place. Every later segment is a clone, so earlier
            // segments keep their text.
            if (reply.ThinkingBlocks.Count == 0 && !HasVisibleChild(reply.Tools))
            {
                b = reply.Thinking;
                // The cached binding is rebuilt when it is missing or its GameObject was
                // destroyed.
                if (b == null || b.Go == null)
                {
                    b = BindReplyBlock(reply.ThinkingRoot.gameObject);
                    reply.Thinking = b;
                }

                reply.ThinkingRoot.gameObject.SetActive(true);
            }
            else
            {
                // A clone goes into the tools container when one exists; otherwise it becomes a
                // sibling of the original thinking root.
                Transform parent = reply.Tools != null ? reply.Tools : reply.ThinkingRoot.parent;
                GameObject clone = UnityEngine.Object.Instantiate(
                    reply.ThinkingRoot.gameObject, parent, false);
                // The shared counter keeps names unique across clones and blueprint cards. For
                // example, if _itemSeq is 7, the clone is named thinking-block-8.
                clone.name = "thinking-block-" + (++_itemSeq);
                clone.SetActive(true);

                if (reply.Tools != null)
                {
                    // 有工具组时，新的思考块放到工具组末尾，按到达顺序排列。
                    reply.Tools.gameObject.SetActive(true);
                    clone.transform.SetAsLastSibling();
                }
                else if (reply.ThinkingBlocks.Count > 0)
                {
                    // Without a tools container, the clone is moved directly after the last
                    // thinking block. If that block is at sibling index 3, the clone goes to index
                    // 4 and later siblings shift down. If the previous block is gone, the clone
                    // stays where Instantiate put it.
                    Block prev = reply.ThinkingBlocks[reply.ThinkingBlocks.Count - 1];
                    if (prev != null && prev.Go != null)
                    {
                        int prevIndex = prev.Go.transform.GetSiblingIndex();
                        clone.transform.SetSiblingIndex(prevIndex + 1);
                    }
                }

                b = BindReplyBlock(clone);
            }

            // BindReplyBlock may fail, and then nothing is recorded on the reply.
            if (b == null) return null;
            b.Reply = reply;
            // Adding here makes the next call for this reply take the clone branch. The Contains
            // guard stops the reused root block from appearing twice in Blocks.
            reply.ThinkingBlocks.Add(b);
            if (!reply.Blocks.Contains(b)) reply.Blocks.Add(b);
            // A new thinking segment means the reply is active again, so the loading row is
            // switched back to running.
            ShowReplyLoading(reply);
            return b;
        }

        // 确保回复卡的加载行可见并处于“运行中”状态。
        private void ShowReplyLoading(ReplyView reply)
        {
            if (reply == null || reply.Loading == null) return;

            // Objects are activated only when currently inactive, so repeated calls do not toggle
            // them needlessly.
            if (!reply.Loading.gameObject.activeSelf)
                reply.Loading.gameObject.SetActive(true);
            if (reply.LoadingHeader != null && !reply.LoadingHeader.activeSelf)
                reply.LoadingHeader.SetActive(true);

            // The previous done flag is read before it is cleared, so the re-expansion below
            // happens only when the row had already been marked finished.
            bool done = reply.LoadingDone;
            reply.LoadingDone = false;

            if (reply.LoadingTitle != null)
            {
                reply.LoadingTitle.text = Strings.Get("loading.running");
                reply.LoadingTitle.color = _accent;
            }
            // While running, the spinner is shown and animated and the chevron is hidden.
            if (reply.LoadingSpinner != null && !reply.LoadingSpinner.gameObject.activeSelf)
                reply.LoadingSpinner.gameObject.SetActive(true);
            if (reply.LoadingSpin != null)
                reply.LoadingSpin.enabled = true;
            if (reply.LoadingChevron != null && reply.LoadingChevron.gameObject.activeSelf)
                reply.LoadingChevron.gameObject.SetActive(false);

            // 若先前已标记为完成，则恢复展开状态。
            if (done)
                ApplyLoadingExpanded(reply, true);
        }

        // 蓝图卡：图标、标题、文件名、来源、元信息、描述与查看/粘贴按钮；图标由本地 ItemProto 解析。
        private GameObject BuildBlueprintCard(BlueprintCardInfo card)
        {
            // Anchored to the top edge and stretched horizontally with zero size. The height comes
            // from the parent's layout and this card's own VerticalLayoutGroup.
            RectTransform rt = UiFactory.Node("blueprint-card-" + (++_itemSeq), _content);
            GameObject item = rt.gameObject;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;

            // Raycasts are off on decorative images so that only the two buttons receive clicks.
            Image bg = item.AddComponent<Image>();
            bg.color = new Color(0.38f, 0.85f, 1f, 0.07f);
            bg.raycastTarget = false;

            VerticalLayoutGroup root = item.AddComponent<VerticalLayoutGroup>();
            root.padding = new RectOffset(10, 10, 8, 8);
            root.spacing = 5f;
            root.childControlWidth = true;
            root.childControlHeight = true;
            root.childForceExpandWidth = true;
            root.childForceExpandHeight = false;
            root.childAlignment = TextAnchor.UpperLeft;

            // Thin accent stripe, 2 units wide, anchored along the full left edge of the card.
            RectTransform accent = UiFactory.Node("accent", rt);
            accent.anchorMin = new Vector2(0f, 0f);
            accent.anchorMax = new Vector2(0f, 1f);
            accent.pivot = new Vector2(0f, 0.5f);
            accent.sizeDelta = new Vector2(2f, 0f);
            accent.anchoredPosition = Vector2.zero;
            Image accentImage = accent.gameObject.AddComponent<Image>();
            accentImage.color = new Color(_accent.r, _accent.g, _accent.b, 0.55f);
            accentImage.raycastTarget = false;
            // ignoreLayout keeps the vertical layout group from positioning the stripe, so its own
            // anchors stay in effect.
            accent.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            // 标题行：图标 + 标题/文件名 + 来源徽章；找不到图标时隐藏图标位。
            RectTransform header = UiFactory.Node("header", rt);
            LayoutElement headerLayout = header.gameObject.AddComponent<LayoutElement>();
            headerLayout.minHeight = 40f;
            headerLayout.preferredHeight = 40f;
            HorizontalLayoutGroup headerRow = header.gameObject.AddComponent<HorizontalLayoutGroup>();
            headerRow.padding = new RectOffset(0, 0, 0, 0);
            headerRow.spacing = 8f;
            headerRow.childControlWidth = true;
            headerRow.childControlHeight = true;
            headerRow.childForceExpandWidth = false;
            headerRow.childForceExpandHeight = false;
            headerRow.childAlignment = TextAnchor.MiddleLeft;

            RectTransform iconFrame = UiFactory.Node("icon", header);
            LayoutElement iconLayout = iconFrame.gameObject.AddComponent<LayoutElement>();
            iconLayout.minWidth = 40f;
            iconLayout.preferredWidth = 40f;
            iconLayout.minHeight = 40f;
            iconLayout.preferredHeight = 40f;
            Image iconImage = iconFrame.gameObject.AddComponent<Image>();
            iconImage.raycastTarget = false;
            iconImage.preserveAspect = true;
            // A missing icon deactivates the frame. Layout groups skip inactive children, so the
            // text column moves over to fill the space.
            Sprite sprite = ResolveBlueprintIcon(card);
            if (sprite != null)
                iconImage.sprite = sprite;
            else
                iconFrame.gameObject.SetActive(false);

            RectTransform texts = UiFactory.Node("texts", header);
            // Flexible width lets the text column take all the header width left over by the icon
            // and the badge.
            texts.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            VerticalLayoutGroup textRows = texts.gameObject.AddComponent<VerticalLayoutGroup>();
            textRows.padding = new RectOffset(0, 0, 0, 0);
            textRows.spacing = 1f;
            textRows.childControlWidth = true;
            textRows.childControlHeight = true;
            textRows.childForceExpandWidth = true;
            textRows.childForceExpandHeight = false;
            textRows.childAlignment = TextAnchor.MiddleLeft;

            RectTransform title = UiFactory.Node("title", texts);
            LayoutElement titleLayout = title.gameObject.AddComponent<LayoutElement>();
            // Row height and font size have floors. With _fontSize 14, the title row is 17 high
            // with font 14; with _fontSize 10, it is 16 high with font 11.
            titleLayout.minHeight = Mathf.Max(16f, _fontSize + 3f);
            titleLayout.preferredHeight = Mathf.Max(16f, _fontSize + 3f);
            Text titleText = UiFactory.AddLabel(title, _bodyFont, Mathf.Max(11, _fontSize), _textMain,
                TextAnchor.MiddleLeft, true);
            titleText.text = SanitizeRichText(card.DisplayTitle);
            titleText.horizontalOverflow = HorizontalWrapMode.Wrap;
            titleText.verticalOverflow = VerticalWrapMode.Truncate;
            titleText.wideCharSpacing = 1f;

            RectTransform file = UiFactory.Node("file", texts);
            LayoutElement fileLayout = file.gameObject.AddComponent<LayoutElement>();
            fileLayout.minHeight = Mathf.Max(14f, _fontSize);
            fileLayout.preferredHeight = Mathf.Max(14f, _fontSize);
            Text fileText = UiFactory.AddLabel(file, _bodyFont, Mathf.Max(9, _fontSize - 2), _textDim,
                TextAnchor.MiddleLeft, true);
            // Falls back to the display title when no file name is given, so the second line is
            // never blank for lack of a name.
            fileText.text = SanitizeRichText(string.IsNullOrEmpty(card.FileName) ? card.DisplayTitle
                : card.FileName);
            fileText.horizontalOverflow = HorizontalWrapMode.Wrap;
            fileText.verticalOverflow = VerticalWrapMode.Truncate;

            // An unrecognized or null source gives no label, and then no badge is created.
            string sourceLabel = SourceLabel(card.Source);
            if (!string.IsNullOrEmpty(sourceLabel))
            {
                RectTransform badge = UiFactory.Node("source", header);
                LayoutElement badgeLayout = badge.gameObject.AddComponent<LayoutElement>();
                badgeLayout.minWidth = 42f;
                badgeLayout.preferredWidth = 44f;
                badgeLayout.minHeight = 20f;
                badgeLayout.preferredHeight = 20f;
                Image badgeImage = badge.gameObject.AddComponent<Image>();
                badgeImage.color = new Color(_accent.r, _accent.g, _accent.b, 0.16f);
                badgeImage.raycastTarget = false;
                RectTransform badgeLabel = UiFactory.Node("label", badge);
                UiFactory.Stretch(badgeLabel, 0f, 0f, 0f, 0f);
                Text badgeText = UiFactory.AddLabel(badgeLabel, _bodyFont,
                    Mathf.Max(9, _fontSize - 3), _accent, TextAnchor.MiddleCenter, true);
                if (badgeText != null)
                {
                    badgeText.text = sourceLabel;
                    // Horizontal overflow keeps the short badge label on one line inside the
                    // 44-unit badge instead of wrapping it.
                    badgeText.horizontalOverflow = HorizontalWrapMode.Overflow;
                    badgeText.verticalOverflow = VerticalWrapMode.Truncate;
                }
            }

            // 元信息（物品、速率、建筑数、尺寸、作者、版本、许可）合成一行。
            string meta = BuildBlueprintMeta(card);
            if (!string.IsNullOrEmpty(meta))
            {
                RectTransform metaRow = UiFactory.Node("meta", rt);
                LayoutElement metaLayout = metaRow.gameObject.AddComponent<LayoutElement>();
                // Sized for about two lines of metadata. With _fontSize 16 the row is 32 high;
                // below 14 the 28 floor applies.
                metaLayout.minHeight = Mathf.Max(28f, _fontSize * 2f);
                metaLayout.preferredHeight = Mathf.Max(28f, _fontSize * 2f);
                Text metaText = UiFactory.AddLabel(metaRow, _bodyFont, Mathf.Max(9, _fontSize - 2), _textDim,
                    TextAnchor.UpperLeft, true);
                metaText.text = meta;
                metaText.horizontalOverflow = HorizontalWrapMode.Wrap;
                metaText.verticalOverflow = VerticalWrapMode.Truncate;
                metaText.wideCharSpacing = 1f;
            }

            // 有描述时才挂载描述行。
            if (!string.IsNullOrEmpty(card.Description))
            {
                RectTransform descRow = UiFactory.Node("description", rt);
                LayoutElement descLayout = descRow.gameObject.AddComponent<LayoutElement>();
                descLayout.minHeight = 16f;
                // The description row can shrink to 16 but prefers max(30, 2 × font + 2); with
                // _fontSize 16 that is 34.
                descLayout.preferredHeight = Mathf.Max(30f, _fontSize * 2f + 2f);
                Text descText = UiFactory.AddLabel(descRow, _bodyFont, Mathf.Max(9, _fontSize - 2),
                    new Color(_textDim.r, _textDim.g, _textDim.b, 0.95f), TextAnchor.UpperLeft, true);
                descText.text = SanitizeRichText(card.Description);
                descText.horizontalOverflow = HorizontalWrapMode.Wrap;
                descText.verticalOverflow = VerticalWrapMode.Truncate;
                descText.wideCharSpacing = 1f;
            }

            RectTransform actions = UiFactory.Node("actions", rt);
            LayoutElement actionsLayout = actions.gameObject.AddComponent<LayoutElement>();
            actionsLayout.minHeight = 26f;
            actionsLayout.preferredHeight = 26f;
            HorizontalLayoutGroup actionsRow = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
            actionsRow.padding = new RectOffset(0, 0, 0, 0);
            actionsRow.spacing = 6f;
            actionsRow.childControlWidth = true;
            actionsRow.childControlHeight = true;
            actionsRow.childForceExpandWidth = false;
            actionsRow.childForceExpandHeight = false;
            actionsRow.childAlignment = TextAnchor.MiddleRight;

            // Each lambda captures this card's info, so a click reports the card it belongs to
            // along with the chosen action.
            CreateCardButton(actions, Strings.Get("blueprint.card.view"), new Color(0.38f, 0.85f, 1f, 0.16f),
                () => RequestCardAction(card, BlueprintCardAction.Inspect));
            CreateCardButton(actions, Strings.Get("blueprint.card.paste"), new Color(0.38f, 0.85f, 1f, 0.3f),
                () => RequestCardAction(card, BlueprintCardAction.Paste));

            // Recorded in _items under the current turn with kind Blueprint, so it is handled with
            // that turn's other items.
            _items.Add(new Item { Go = item, Label = null, Kind = LineKind.Blueprint, TurnId = _currentTurnId,
                FromPrefab = false });
            return item;
        }

        /// <summary>在操作行里创建一个带底色和文字的按钮。</summary>
        private void CreateCardButton(RectTransform parent, string labelText, Color background,
            Action onClick)
        {
            RectTransform rt = UiFactory.Node("button", parent);
            LayoutElement layout = rt.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 84f;
            layout.preferredWidth = 92f;
            layout.preferredHeight = 26f;
            Image image = rt.gameObject.AddComponent<Image>();
            image.color = background;
            // This image is the raycast target the Button needs; the label below sits on top of
            // it.
            image.raycastTarget = true;
            Button button = rt.gameObject.AddComponent<Button>();
            // ColorTint multiplies the image color. White leaves the given background unchanged,
            // 1.25 brightens it on hover and 0.82 darkens it when pressed.
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            colors.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // Exceptions from the action are caught and logged as a warning, so a failing handler
            // does not escape the button's click dispatch.
            button.onClick.AddListener(() =>
            {
                try
                {
                    if (onClick != null) onClick();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[UI] 蓝图卡片动作失败：" + ex.Message);
                }
            });

            RectTransform label = UiFactory.Node("label", rt);
            UiFactory.Stretch(label, 0f, 0f, 0f, 0f);
            Text text = UiFactory.AddLabel(label, _bodyFont, Mathf.Max(10, _fontSize - 1), _textMain,
                TextAnchor.MiddleCenter, true);
            text.text = labelText;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>把按钮动作转发给 BlueprintCardActionRequested 的订阅者。</summary>
        private void RequestCardAction(BlueprintCardInfo card, BlueprintCardAction action)
        {
            // Copying the event to a local before the null check avoids a subscriber being removed
            // between the check and the call.
            var requested = BlueprintCardActionRequested;
            if (requested != null) requested(card, action);
        }

        /// <summary>
        /// Matches the source with exact, case-sensitive comparisons; null or any other value
        /// returns null.
        /// </summary>
        private static string SourceLabel(string source)
        {
            if (source == "generated")
                return Strings.Get("blueprint.card.source.generated");
            if (source == "downloaded")
                return Strings.Get("blueprint.card.source.downloaded");
            if (source == "copied")
                return Strings.Get("blueprint.card.source.copied");
            if (source == "written")
                return Strings.Get("blueprint.card.source.written");
            return null;
        }

        /// <summary>
        /// Joins the non-empty parts with " · ". Zero or negative numbers are skipped, and the size
        /// is added only when both width and height are positive. If nothing qualifies, the result
        /// is an empty string and no meta row is built.
        /// </summary>
        private static string BuildBlueprintMeta(BlueprintCardInfo card)
        {
            var parts = new List<string>(6);
            if (!string.IsNullOrEmpty(card.Item)) parts.Add(card.Item);
            // The rate uses the invariant culture with at most two decimals, so 1.5 gives "1.5",
            // 2.0 gives "2" and 1.234 gives "1.23", always with a dot.
            if (card.Rate > 0) parts.Add(Strings.Get("blueprint.card.meta.rate",
                card.Rate.ToString("0.##", CultureInfo.InvariantCulture)));
            if (card.Buildings > 0) parts.Add(Strings.Get("blueprint.card.meta.buildings", card.Buildings));
            if (card.Width > 0 && card.Height > 0) parts.Add(Strings.Get("blueprint.card.meta.size", card.Width,
                card.Height));
            if (!string.IsNullOrEmpty(card.Author)) parts.Add(Strings.Get("blueprint.card.meta.author", card.Author));
            if (!string.IsNullOrEmpty(card.Version)) parts.Add(Strings.Get("blueprint.card.meta.version", card.Version));
            if (!string.IsNullOrEmpty(card.License)) parts.Add(Strings.Get("blueprint.card.meta.license", card.License));
            return string.Join(" · ", parts.ToArray());
        }

        private static Sprite ResolveBlueprintIcon(BlueprintCardInfo card)
        {
            // Item ids of zero or below mean there is no icon.
            if (card == null || card.ItemId <= 0) return null;
            try
            {
                if (LDB.items == null) return null;
                ItemProto p = LDB.items.Select(card.ItemId);
                return p != null ? p.iconSprite : null;
            }
            catch
            {
                return null;
            }
        }

        // --- 工具卡片 ---
        // 每个 call_id 一张卡片（标题、摘要、详情）；同一 call_id 再次开始时复用已有卡片。
        public void BeginToolCard(string callId, string name, string argsText = null)
        {
            // Without a call id or a content root, nothing is created.
            if (string.IsNullOrEmpty(callId) || _content == null) return;

            // 如果思考块和工具卡并发，先结束思考块。
            if (_thinking != null) EndThinking(false);

            // The reuse branch needs a live GameObject; an entry whose card was destroyed falls
            // through and is replaced below.
            if (_toolBlocks.TryGetValue(callId, out Block existing) && existing.Go != null)
            {
                // 重复调用时复用同一卡片。
                existing.Args = argsText;
                // Keeps the existing title, stores the new arguments, resets the summary to
                // running and rebuilds the body from the arguments alone.
                SetBlock(existing, existing.Title.text, Strings.Get("tool.running"), BuildToolBody(existing.Args, null),
                    false, _textDim, true);
                return;
            }

            ReplyView reply = null;
            RectTransform tools = null;
            GameObject tmpl = null;
            // The reply card is used only when it has a tools container. Otherwise reply, tools
            // and the template all stay null, and CreateBlock builds a standalone block.
            if (_replyTemplate != null)
            {
                reply = EnsureReplyForTurn();
                if (reply != null && reply.Tools != null)
                {
                    tools = reply.Tools;
                    tools.gameObject.SetActive(true);
                    tmpl = reply.ToolTemplate != null ? reply.ToolTemplate.gameObject : null;
                }
                else
                {
                    reply = null;
                }
            }
            // Uses the default tool name when name is null.
            Block b = CreateBlock("tool-block", Strings.Get("tool.title", name ?? Strings.Get("tool.name")),
                Strings.Get("tool.running"), BuildToolBody(argsText, null), false, _textDim,
                tools, tmpl, reply);
            if (b == null) return;

            b.Args = argsText;
            b.ToolName = name;
            // Indexing overwrites any stale entry for this call id.
            _toolBlocks[callId] = b;

            // The history line joins the title and summary text and links to the card, then the
            // history is trimmed and the view scrolled.
            _lines.Add(new Line { Kind = LineKind.System, Text = b.Title.text + " " + b.Summary.text,
                TurnId = _currentTurnId, Go = b.Go, Block = b });
            TrimHistory();
            ScrollToBottom();
        }

        public void FinishToolCard(string callId, string name, bool ok, string summary, string detail = null)
        {
            if (string.IsNullOrEmpty(callId)) return;

            Block b;
            // A finish with no known card first creates one without arguments. If creation still
            // fails, for example with no content root, the result is dropped.
            if (!_toolBlocks.TryGetValue(callId, out b) || b.Go == null)
            {
                BeginToolCard(callId, name);
                if (!_toolBlocks.TryGetValue(callId, out b) || b.Go == null) return;
            }

            string title = b.Title.text;
            // An empty summary becomes the ok or failed string depending on ok.
            string summ = string.IsNullOrEmpty(summary) ? (ok ? Strings.Get("tool.ok") : Strings.Get("tool.failed")) : summary;
            // The summary is cut by Summarize to 64. The body shows the stored arguments plus the
            // detail, or the raw summary when there is no detail. Failures use WarnColor and a
            // true flag, where success uses false and the dim color.
            SetBlock(b, title, Summarize(summ, 64), BuildToolBody(b.Args, detail ?? summary),
                !ok, ok ? _textDim : WarnColor, true);
            _dirty = true;
        }

        /// <summary>
        /// 把工具返回的截图挂到对应工具卡片下方；卡片不存在或图片无法解码时忽略。
        /// </summary>
        public void AttachToolImage(string callId, byte[] imageBytes)
        {
            // Empty images, unknown call ids and destroyed cards are ignored.
            if (string.IsNullOrEmpty(callId) || imageBytes == null || imageBytes.Length == 0) return;
            if (_content == null) return;
            Block b;
            if (!_toolBlocks.TryGetValue(callId, out b) || b.Go == null) return;
            Texture2D tex = null;
            Sprite sp = null;
            try
            {
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, imageBytes))
                {
                    // A texture that failed to decode is destroyed right away so it is not leaked.
                    UnityEngine.Object.Destroy(tex);
                    return;
                }
                // The sprite covers the whole texture, with its pivot at the center and 100 pixels
                // per unit.
                sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                // The image node is created once per card; later screenshots reuse it and only
                // swap the sprite.
                if (b.ImageRt == null)
                {
                    RectTransform rt = UiFactory.Node("tool-image", b.Go.transform);
                    GameObject go = rt.gameObject;
                    LayoutElement layout = go.AddComponent<LayoutElement>();
                    layout.minHeight = 120f;
                    layout.preferredHeight = 220f;
                    layout.flexibleHeight = 0f;
                    Image img = go.AddComponent<Image>();
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                    b.ImageRt = rt;
                    b.ImageOwner = go.AddComponent<ToolImageSprite>();
                }
                // The owner component is re-added if it is missing while the image node exists.
                ToolImageSprite owner = b.ImageOwner;
                if (owner == null)
                {
                    owner = b.ImageRt.gameObject.AddComponent<ToolImageSprite>();
                    b.ImageOwner = owner;
                }
                owner.Adopt(tex, sp);
                Image current = b.ImageRt.GetComponent<Image>();
                if (current != null) current.sprite = sp;
                // Once the owner holds the texture and sprite, the locals are cleared so the catch
                // block cannot destroy objects the owner now keeps.
                tex = null;
                sp = null;
                // 图片挂载后刷新卡片布局。
                SetBlock(b, b.Title.text, b.Summary.text, b.RawBody, true, b.Title.color, true);
                ScrollToBottom();
            }
            catch (Exception ex)
            {
                // On failure, only objects not yet handed to the owner are destroyed.
                if (sp != null) UnityEngine.Object.Destroy(sp);
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Debug.LogWarning("[chat] 截图显示失败：" + ex.Message);
            }
        }
    }
}
