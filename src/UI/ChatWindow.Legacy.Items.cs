/*
 * Builds and binds the chat window's message rows, and keeps their text and icon tags renderable.
 * CreateItem instantiates a user or reply template under _content when one is available, or else
 * builds a plain Text row. BindReply, BindLoadingHeader and BindReplyBlock then wire the
 * template's named child nodes and hide every optional section until later code fills it.
 * EnsureIconMappings pushes the preferred icon mapping onto all live labels, and the first time a
 * non-empty tag set exists it re-sanitizes text that is already shown; SanitizeIconTags and
 * PromoteTabIconTags do the tag rewriting. TrimHistory drops the oldest lines under count and
 * character limits, then prunes index turns that no longer have lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DallaTor.Common;
using DallaTor.Common.Protocol;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace DallaTor.UI;

internal sealed partial class ChatWindow
{
    /// <summary>
    /// Returns the new row's index in _items. The template is chosen by kind: User uses
    /// _userTemplate, Assistant uses _replyTemplate if set and otherwise _assistantTemplate, and
    /// System never has a template, so it always becomes a plain row.
    /// </summary>
    private int CreateItem(LineKind kind)
    {
        RectTransform replyTemplate = kind == LineKind.Assistant ? _replyTemplate : null;
        RectTransform template = kind == LineKind.User
            ? _userTemplate
            : kind == LineKind.Assistant ? (replyTemplate != null ? replyTemplate : _assistantTemplate) : null;
        GameObject go;
        ReplyView reply = null;
        // Both a template and _content are required, so a user or assistant line still becomes a
        // plain row when _content is missing.
        var fromPrefab = template != null && _content != null;
        if (fromPrefab)
        {
            go = UnityEngine.Object.Instantiate(template.gameObject, _content, false);
            // _itemSeq is pre-incremented and shared with BuildPlainItem, so names start at
            // "msg-1" and no two rows share a number.
            go.name = "msg-" + (++_itemSeq);
            go.SetActive(true);
            // Only rows cloned from the reply template get a ReplyView; rows from
            // _assistantTemplate keep reply null and take their first Text as the label.
            if (replyTemplate != null && template == replyTemplate)
            {
                reply = BindReply(go);
            }
        }
        else
        {
            go = BuildPlainItem(kind);
        }

        Text label = null;
        if (reply != null)
        {
            label = reply.Body;
        }
        else if (kind == LineKind.User)
        {
            // The exact "bubble/text" path is tried first because GetComponentInChildren returns
            // the first Text in hierarchy order, which may be some other label in the prefab. The
            // fallback also searches inactive children.
            label = FindChildText(go.transform, "bubble/text");
            if (label == null)
            {
                label = go.GetComponentInChildren<Text>(true);
            }
        }
        else
        {
            label = go.GetComponentInChildren<Text>(true);
        }

        if (label != null)
        {
            ApplyBodyFont(label);
            // System lines are always dimmed. Assistant color is forced only on plain rows, so
            // prefab assistant rows keep their template color.
            if (kind == LineKind.System)
            {
                label.color = _textDim;
            }
            else if (kind == LineKind.Assistant && !fromPrefab)
            {
                label.color = _textMain;
            }

            label.supportRichText = true;
            // With no mapping available yet, AssignIconMapping returns early and the label stays
            // unmapped until EnsureIconMappings runs.
            AssignIconMapping(label, TryGetPreferredIconMapping());
        }

        // The row is stamped with the turn id that is current when it is created, not with a later
        // one.
        var item = new Item
        {
            Go = go,
            Label = label,
            Kind = kind,
            TurnId = _currentTurnId,
            FromPrefab = fromPrefab,
            Reply = reply,
        };

        // Only prefab user rows have a footer to bind. The item is passed by ref so that the
        // footer fields are set on the value added to _items next.
        if (kind == LineKind.User && fromPrefab)
        {
            BindUserFooter(ref item, go);
        }

        _items.Add(item);
        return _items.Count - 1;
    }

    /// <summary>
    /// Caches the footer's time label and copy button on the item, then hides the footer until
    /// ApplyUserFooter decides whether to show it. A missing footer leaves all three fields unset.
    /// </summary>
    private void BindUserFooter(ref Item item, GameObject go)
    {
        if (go == null) return;
        var footer = go.transform.Find("footer");
        if (footer == null) return;

        item.Footer = footer.gameObject;
        item.FooterTime = FindChildText(footer, "time");
        var copyNode = footer.Find("copy");
        item.FooterCopy = copyNode != null ? copyNode.GetComponent<Button>() : null;
        footer.gameObject.SetActive(false);
    }

    private void ApplyUserFooter(int index, string text, string time)
    {
        // An out-of-range index or a row without a footer makes the call a no-op.
        if (index < 0 || index >= _items.Count) return;
        var item = _items[index];
        if (item.Footer == null) return;

        // The footer is visible only for non-empty text, and an empty time falls back to
        // GameClock().
        item.Footer.SetActive(!string.IsNullOrEmpty(text));
        if (item.FooterTime != null)
        {
            item.FooterTime.text = string.IsNullOrEmpty(time) ? GameClock() : time;
        }

        if (item.FooterCopy != null)
        {
            // The text is captured now, so a later call is needed to change what gets copied.
            // Listeners are cleared first so that repeated calls never stack copy handlers.
            var copyText = text ?? string.Empty;
            item.FooterCopy.onClick.RemoveAllListeners();
            item.FooterCopy.onClick.AddListener(() =>
            {
                if (!string.IsNullOrEmpty(copyText))
                {
                    GUIUtility.systemCopyBuffer = copyText;
                }
            });
        }

        _items[index] = item;
    }

    private ReplyView BindReply(GameObject go)
    {
        // Every node lookup is optional and a missing node leaves its field null. Body is cleared,
        // and the loading, thinking, tools, card and footer sections all start hidden.
        var view = new ReplyView { Go = go };
        var root = go.transform;
        view.Body = FindChildText(root, "body");
        if (view.Body != null) view.Body.text = string.Empty;

        view.Loading = root.Find("loading") as RectTransform;
        if (view.Loading != null)
        {
            // 中文注释：旧预制体的 loading 直接是 RectTransform；新预制体有 header + content。
            var content = view.Loading.Find("content") as RectTransform;
            // When there is no "content" child, LoadingContent aliases Loading itself, which later
            // code relies on to tell the two layouts apart.
            view.LoadingContent = content != null ? content : view.Loading;
        }

        // 中文注释：未模板化过的思考展示容器放在 content 里；旧模板仍从根节点直接查找。
        var thinking = view.LoadingContent != null
            ? view.LoadingContent.Find("thinking-block") as RectTransform
            : null;
        // Falls back to a root-level "thinking-block" when loading is absent or has no such child.
        view.ThinkingRoot = thinking != null ? thinking : root.Find("thinking-block") as RectTransform;
        if (view.ThinkingRoot != null)
        {
            view.Thinking = BindReplyBlock(view.ThinkingRoot.gameObject);
            // The block is bound while its object still exists and is then hidden until thinking
            // text arrives.
            view.ThinkingRoot.gameObject.SetActive(false);
        }

        var tools = view.LoadingContent != null
            ? view.LoadingContent.Find("tools") as RectTransform
            : null;
        view.Tools = tools != null ? tools : root.Find("tools") as RectTransform;
        if (view.Tools != null)
        {
            view.ToolTemplate = view.Tools.Find("tool-template") as RectTransform;
            // The tool template is kept inactive so that it never shows as a real row.
            if (view.ToolTemplate != null) view.ToolTemplate.gameObject.SetActive(false);
            view.Tools.gameObject.SetActive(false);
        }

        if (view.Loading != null)
        {
            BindLoadingHeader(view);
            // Loading starts expanded and not done. Its inner content is switched on, but the
            // whole loading node stays hidden until it is needed.
            view.LoadingExpanded = true;
            view.LoadingDone = false;
            // The inequality check skips the alias case, where activating content would activate
            // Loading itself.
            if (view.LoadingContent != null && view.LoadingContent != view.Loading)
            {
                view.LoadingContent.gameObject.SetActive(true);
            }

            view.Loading.gameObject.SetActive(false);
        }

        var cards = root.Find("blueprint-cards") as RectTransform;
        if (cards != null)
        {
            view.BlueprintCards = cards;
            view.CardTemplate = cards.Find("blueprint-card-template") as RectTransform;
            // The card template is kept inactive, the same way as the tool template.
            if (view.CardTemplate != null) view.CardTemplate.gameObject.SetActive(false);
            cards.gameObject.SetActive(false);
        }

        var footer = root.Find("footer");
        if (footer != null)
        {
            view.Footer = footer.gameObject;
            view.Time = FindChildText(footer, "time");
            // Unlike the user footer, this handler reads view.CopyText when clicked, so whatever
            // text is assigned to the view later is what gets copied.
            view.Copy = footer.Find("copy") != null ? footer.Find("copy").GetComponent<Button>() : null;
            view.CopyLabel = FindChildText(footer, "copy/label");
            if (view.CopyLabel != null)
            {
                view.CopyLabel.text = Strings.Get("reply.copy");
            }

            if (view.Copy != null)
            {
                view.Copy.onClick.RemoveAllListeners();
                view.Copy.onClick.AddListener(() =>
                {
                    if (!string.IsNullOrEmpty(view.CopyText))
                    {
                        GUIUtility.systemCopyBuffer = view.CopyText;
                    }
                });
            }

            var refresh = footer.Find("refresh");
            view.Refresh = refresh != null ? refresh.GetComponent<Button>() : null;
            if (view.Refresh != null)
            {
                view.Refresh.onClick.RemoveAllListeners();
                // The refresh button calls RequestRegenerate with this view and starts hidden.
                view.Refresh.onClick.AddListener(() => RequestRegenerate(view));
                view.Refresh.gameObject.SetActive(false);
            }

            footer.gameObject.SetActive(false);
        }

        // Stamps the current turn id, matching the Item created alongside it.
        view.TurnId = _currentTurnId;
        return view;
    }

    private void BindLoadingHeader(ReplyView view)
    {
        // Requires both Loading and a "header" child; without either the header fields stay null.
        if (view == null || view.Loading == null) return;
        var header = view.Loading.Find("header");
        if (header == null) return;

        view.LoadingHeader = header.gameObject;
        view.LoadingTitle = FindChildText(header, "title");
        view.LoadingChevron = FindChildText(header, "chevron");

        var spin = header.Find("spinner");
        if (spin != null)
        {
            view.LoadingSpinner = spin.GetComponent<Image>();
            // A LoadingSpinner component is added when the spinner node lacks one, so LoadingSpin
            // is always set whenever a spinner node exists.
            var animator = spin.GetComponent<LoadingSpinner>();
            if (animator == null)
            {
                animator = spin.gameObject.AddComponent<LoadingSpinner>();
            }

            view.LoadingSpin = animator;
        }

        var header2 = header.GetComponent<UIButton>();
        var button = header.GetComponent<Button>();
        // Clicks are wired to UIButton when present and otherwise to Button, never to both, so one
        // click toggles only once.
        if (header2 != null)
        {
            header2.onClick += _ => ToggleLoadingGroup(view);
        }
        else if (button != null)
        {
            button.onClick.AddListener(() => ToggleLoadingGroup(view));
        }

        if (view.LoadingTitle != null)
        {
            // Initial header state: localized running title in the accent color, chevron hidden,
            // spinner shown.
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

    private Block BindReplyBlock(GameObject root)
    {
        // A block starts expanded. Its header click toggles it with the same UIButton-then-Button
        // preference used by the loading header.
        var block = new Block { Go = root, Expanded = true };
        var header = root.transform.Find("header");
        var accent = root.transform.Find("accent");
        block.Accent = accent != null ? accent.GetComponent<Image>() : null;
        if (header != null)
        {
            block.Chevron = FindChildText(header, "chevron");
            block.Title = FindChildText(header, "title");
            // TitleLayout stays null when there is no title label.
            block.TitleLayout = block.Title != null ? block.Title.GetComponent<LayoutElement>() : null;
            block.Summary = FindChildText(header, "summary");
            var button = header.GetComponent<Button>();
            var header2 = header.GetComponent<UIButton>();
            if (header2 != null)
            {
                header2.onClick += _ => ToggleBlock(block);
            }
            else if (button != null)
            {
                button.onClick.AddListener(() => ToggleBlock(block));
            }
        }

        block.Body = FindChildText(root.transform, "body");
        // The body label gets the preferred icon mapping right away; a null mapping leaves it for
        // EnsureIconMappings.
        AssignIconMapping(block.Body, TryGetPreferredIconMapping());
        return block;
    }

    private static Text FindChildText(Transform root, string path)
    {
        // The path is relative to root. Null comes back for a missing root, node or Text
        // component.
        if (root == null) return null;
        var node = root.Find(path);
        if (node == null) return null;
        return node.GetComponent<Text>();
    }

    private GameObject BuildPlainItem(LineKind kind)
    {
        // The Text sits directly on the row node. It wraps horizontally and overflows vertically,
        // so height follows content, and raycastTarget is off so the label takes no pointer
        // events.
        var row = UiFactory.Node("msg-" + (++_itemSeq), _content);
        var label = row.gameObject.AddComponent<Text>();
        label.font = _bodyFont;
        label.fontSize = _fontSize;
        label.color = kind == LineKind.System ? _textDim : _textMain;
        label.alignment = TextAnchor.UpperLeft;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.supportRichText = true;
        label.raycastTarget = false;
        AssignIconMapping(label, TryGetPreferredIconMapping());
        // Applied here as well because AssignIconMapping skips styling when the mapping is null.
        GameTextStyle.Apply(label, false);
        return row.gameObject;
    }

    private void ApplySoftTextMaterials()
    {
        if (_root == null) return;
        // Covers inactive labels too. The prefab title is skipped, and labels under the input
        // field get the skip flag.
        var labels = _root.GetComponentsInChildren<Text>(true);
        for (var i = 0; i < labels.Length; i++)
        {
            var label = labels[i];
            if (label == null) continue;
            if (_titleFromPrefab && ReferenceEquals(label, _titleText)) continue;
            var skip = _input != null && label.transform.IsChildOf(_input.transform);
            GameTextStyle.Apply(label, skip);
        }
    }

    private void ApplyBodyFont(Text label)
    {
        // Only placeholder fonts are replaced, so a font set on a prefab label is kept.
        if (label == null || _bodyFont == null) return;
        if (IsPlaceholderFont(label.font))
        {
            label.font = _bodyFont;
        }
    }

    private static bool IsPlaceholderFont(Font font)
    {
        // A null font counts as a placeholder. Names are matched case-insensitively, so "arial
        // bold" or "X Liberation Sans" both qualify.
        if (font == null) return true;
        var name = font.name ?? string.Empty;
        return name.StartsWith("Arial", StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("Liberation Sans", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static TextIconMapping TryGetGeneralIconMapping()
    {
        try
        {
            // Any exception while reading the builtin config is swallowed and treated as no
            // mapping.
            return Configs.builtin != null ? Configs.builtin.generalIconMapping : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 输入框绑定的映射里同时含 sys/flag 等 tag，优先于 builtin 的最小 general 表。
    /// </summary>
    private TextIconMapping TryGetPreferredIconMapping()
    {
        // Input mapping empty or absent gives general; input with at least as many entries in use
        // as general, or with general absent, gives input. Example: input 40 vs general 12 gives
        // input, input 5 vs general 12 gives general. Exceptions also yield general.
        var general = TryGetGeneralIconMapping();
        try
        {
            var fromInput = _input != null && _input.textComponent != null
                ? _input.textComponent.iconMapping
                : null;
            if (fromInput == null || fromInput.countInUse <= 0)
            {
                return general;
            }

            if (general == null || fromInput.countInUse >= general.countInUse)
            {
                return fromInput;
            }
        }
        catch
        {
        }

        return general;
    }

    private static HashSet<string> GetValidIconTags()
    {
        // The tag set always comes from the builtin general mapping, not from the preferred one.
        // It is cached in static fields keyed by mapping reference, so a new mapping instance
        // forces a rebuild; null means there are no usable tags.
        var mapping = TryGetGeneralIconMapping();
        if (mapping == null || mapping.iconMappings == null || mapping.iconMappings.Length <= 0)
        {
            return null;
        }

        if (ReferenceEquals(mapping, _iconTagSource) && _iconTags != null)
        {
            return _iconTags;
        }

        // Tags compare case-insensitively, and null or empty tags are skipped.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < mapping.iconMappings.Length; i++)
        {
            var icon = mapping.iconMappings[i];
            if (icon != null && !string.IsNullOrEmpty(icon.tag))
            {
                set.Add(icon.tag);
            }
        }

        _iconTagSource = mapping;
        _iconTags = set;
        return set;
    }

    private static void AssignIconMapping(Text label, TextIconMapping mapping)
    {
        // Rich text and style are applied on every call, but the vertex and layout refresh happens
        // only when the mapping actually changes.
        if (label == null || mapping == null) return;
        label.supportRichText = true;
        GameTextStyle.Apply(label, false);
        if (ReferenceEquals(label.iconMapping, mapping)) return;
        label.iconMapping = mapping;
        label.SetVerticesDirty();
        label.SetLayoutDirty();
    }

    private void EnsureIconMappings()
    {
        // A missing mapping clears _iconMapReady, so the next successful call re-sanitizes
        // existing text again.
        var mapping = TryGetPreferredIconMapping();
        if (mapping == null)
        {
            _iconMapReady = false;
            return;
        }

        var icons = mapping;
        var validIcons = GetValidIconTags();
        // With no tag set, mappings are assigned but nothing is re-sanitized, and _iconMapReady is
        // left as it was, so the first later call that has tags still counts as first.
        if (validIcons == null || validIcons.Count == 0)
        {
            AssignIconMapping(_transcript, icons);
            foreach (var item in _items)
            {
                AssignIconMapping(item.Label, icons);
                EnsureReplyIconMappings(item.Reply, icons, resanitize: false);
            }

            if (_thinking != null)
            {
                AssignIconMapping(_thinking.Body, icons);
            }

            foreach (var block in _toolBlocks.Values)
            {
                AssignIconMapping(block.Body, icons);
            }

            return;
        }

        // 中文注释：首次拿到完整 tag 表时重清洗旧卡片，修复曾经 mapping 尚未就绪而漏清洗的场景。
        var firstReady = !_iconMapReady;
        // firstReady is true only on the first call with a tag set since the flag was last false,
        // so full re-sanitizing happens once per readiness.
        _iconMapReady = true;

        AssignIconMapping(_transcript, icons);
        foreach (var item in _items)
        {
            if (firstReady)
            {
                // Sanitizing runs before the mapping is assigned, so the label is refreshed
                // against the cleaned text.
                ResanitizeLabel(item.Label);
            }

            AssignIconMapping(item.Label, icons);
            EnsureReplyIconMappings(item.Reply, icons, firstReady);
        }

        if (_thinking != null)
        {
            if (firstReady)
            {
                ResanitizeLabel(_thinking.Body);
            }

            AssignIconMapping(_thinking.Body, icons);
        }

        foreach (var block in _toolBlocks.Values)
        {
            if (firstReady)
            {
                ResanitizeLabel(block.Body);
            }

            AssignIconMapping(block.Body, icons);
        }
    }

    private void EnsureReplyIconMappings(ReplyView reply, TextIconMapping icons, bool resanitize)
    {
        // The reply body and card names are re-sanitized when asked. Thinking blocks and card
        // descriptions only get the mapping.
        if (reply == null) return;
        if (resanitize)
        {
            ResanitizeLabel(reply.Body);
        }
        AssignIconMapping(reply.Body, icons);

        for (var i = 0; i < reply.ThinkingBlocks.Count; i++)
        {
            var block = reply.ThinkingBlocks[i];
            if (block == null) continue;
            AssignIconMapping(block.Body, icons);
        }

        for (var i = 0; i < reply.CardViews.Count; i++)
        {
            var card = reply.CardViews[i];
            if (card == null) continue;
            if (resanitize)
            {
                ResanitizeLabel(card.Name);
            }
            AssignIconMapping(card.Name, icons);
            AssignIconMapping(card.Description, icons);
        }
    }

    /// <summary>
    /// 对已写入标签的正文再跑图标清洗，修复默认表晚于推文加载或曾裸输出短码的情况。
    /// </summary>
    private static void ResanitizeLabel(Text label)
    {
        // SanitizeRichText does the cleaning. The label is written and dirtied only when the
        // result differs, so unchanged text costs no rebuild.
        if (label == null || string.IsNullOrEmpty(label.text))
        {
            return;
        }

        var cleaned = SanitizeRichText(label.text);
        if (string.Equals(cleaned, label.text, StringComparison.Ordinal))
        {
            return;
        }

        label.text = cleaned;
        label.SetVerticesDirty();
        label.SetLayoutDirty();
    }

    /// <summary>
    /// 已知 tag 保留为图标标签（自动补反斜杠）；未知的转义 tag 被去掉，避免富文本裸文本。
    /// </summary>
    private static string SanitizeIconTags(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Text with no backslash and no tab has no escaped or tab-led tags; bare tags are then
        // left as they are, so it is returned unchanged.
        if (s.IndexOf('\\') < 0 && s.IndexOf('\t') < 0) return s;

        var validIcons = GetValidIconTags();
        // 中文注释：tag 表未就绪时仍将制表符动态图标转为 \tag;。
        if (validIcons == null || validIcons.Count == 0)
        {
            return PromoteTabIconTags(s);
        }

        StringBuilder sb = null;
        var copyStart = 0;
        var i = 0;
        while (i < s.Length)
        {
            // A candidate is a backslash or tab followed by a name, or a bare name. After a tab,
            // spaces and tabs are skipped before the name.
            var isEscaped = s[i] == '\\' || s[i] == '\t';
            var nameStart = i;
            if (isEscaped)
            {
                nameStart = i + 1;
                // 中文注释：兼容 \t flag; 这类带空白的制表符动态图标。
                if (s[i] == '\t')
                {
                    while (nameStart < s.Length && (s[nameStart] == ' ' || s[nameStart] == '\t'))
                    {
                        nameStart++;
                    }
                }
            }
            else if (!IsIconTagChar(s[i]) || (i > 0 && !char.IsWhiteSpace(s[i - 1])))
            {
                // A bare name counts only at index 0 or right after whitespace, so tag-like text
                // inside words is passed over one character at a time.
                i++;
                continue;
            }

            var nameEnd = nameStart;
            // A name is 1 to 6 ASCII letters or digits. "abcdefg;" fails because the scan stops at
            // 6 and the next character is not ';'.
            while (nameEnd < s.Length && nameEnd - nameStart < 6 && IsIconTagChar(s[nameEnd]))
            {
                nameEnd++;
            }

            if (nameEnd == nameStart)
            {
                i++;
                continue;
            }

            // An optional '-' may sit between the name and the required ';'. tagEnd excludes the
            // dash, so the lookup uses the bare name.
            var hasDash = nameEnd < s.Length && s[nameEnd] == '-';
            var tagEnd = nameEnd;
            if (hasDash) nameEnd++;
            if (nameEnd >= s.Length || s[nameEnd] != ';')
            {
                i++;
                continue;
            }

            var name = s.Substring(nameStart, tagEnd - nameStart);
            var valid = validIcons.Contains(name);

            // An already escaped valid tag is kept untouched, and scanning resumes after its ';'.
            if (isEscaped && s[i] == '\\' && valid)
            {
                i = nameEnd + 1;
                continue;
            }

            if (!valid)
            {
                // An unknown bare name is left as plain text; only unknown escaped or tab-led tags
                // are removed.
                if (!isEscaped)
                {
                    i = nameEnd + 1;
                    continue;
                }

                if (sb == null)
                {
                    sb = new StringBuilder(s.Length);
                }

                // Copies the text before the tag and restarts copying after ';', which drops the
                // whole tag. Example: "\zzz;" is deleted when zzz is not a known tag.
                sb.Append(s, copyStart, i - copyStart);
                copyStart = nameEnd + 1;
                i = nameEnd + 1;
                continue;
            }

            // 已知图标 tag：补转义反斜杠，让图标映射能渲染
            if (sb == null)
            {
                sb = new StringBuilder(s.Length + 8);
            }

            sb.Append(s, copyStart, i - copyStart);
            // A valid bare or tab-led tag is rewritten as "\name;", with a space added when the
            // preceding character is not whitespace. Example: "hp\tflag;" with flag known becomes
            // "hp \flag;".
            if (i > 0 && !char.IsWhiteSpace(s[i - 1]))
            {
                sb.Append(' ');
            }

            sb.Append('\\');
            sb.Append(s, nameStart, tagEnd - nameStart);
            if (hasDash)
            {
                sb.Append('-');
            }

            sb.Append(';');
            copyStart = nameEnd + 1;
            i = nameEnd + 1;
        }

        if (sb == null)
        {
            return s;
        }

        sb.Append(s, copyStart, s.Length - copyStart);
        return sb.ToString();
    }

    /// <summary>
    /// 无图标表可用时：把模型常写的制表符动态图标转成可解析的 <c>\tag;</c>。
    /// </summary>
    private static string PromoteTabIconTags(string s)
    {
        // Same parsing as the tab branch of SanitizeIconTags, but without any tag set: every
        // well-formed tab tag is promoted whatever its name. Backslash tags and bare names are
        // left unchanged.
        if (s.IndexOf('\t') < 0)
        {
            return s;
        }

        StringBuilder sb = null;
        var copyStart = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != '\t')
            {
                continue;
            }

            var nameStart = i + 1;
            while (nameStart < s.Length && (s[nameStart] == ' ' || s[nameStart] == '\t'))
            {
                nameStart++;
            }

            var nameEnd = nameStart;
            while (nameEnd < s.Length && nameEnd - nameStart < 6 && IsIconTagChar(s[nameEnd]))
            {
                nameEnd++;
            }

            if (nameEnd == nameStart)
            {
                continue;
            }

            var hasDash = nameEnd < s.Length && s[nameEnd] == '-';
            var tagEnd = nameEnd;
            if (hasDash)
            {
                nameEnd++;
            }

            if (nameEnd >= s.Length || s[nameEnd] != ';')
            {
                continue;
            }

            if (sb == null)
            {
                sb = new StringBuilder(s.Length + 8);
            }

            sb.Append(s, copyStart, i - copyStart);
            if (i > 0 && !char.IsWhiteSpace(s[i - 1]))
            {
                sb.Append(' ');
            }

            sb.Append('\\');
            sb.Append(s, nameStart, tagEnd - nameStart);
            if (hasDash)
            {
                sb.Append('-');
            }

            sb.Append(';');
            copyStart = nameEnd + 1;
            // Setting i to the ';' index lets the loop's increment resume just after the tag.
            i = nameEnd;
        }

        if (sb == null)
        {
            return s;
        }

        sb.Append(s, copyStart, s.Length - copyStart);
        return sb.ToString();
    }

    private static bool IsIconTagChar(char c)
    {
        // Only ASCII letters and digits count, so accented or other Unicode letters end a name.
        return c is >= 'a' and <= 'z'
               || c is >= 'A' and <= 'Z'
               || c is >= '0' and <= '9';
    }

    private void FitBubbleWidth(GameObject go, string text)
    {
        if (go == null) return;
        // The search also looks at inactive nodes and returns the first node named "bubble" found,
        // including the root itself.
        var bubble = FindNamed(go.transform, "bubble");
        if (bubble == null) return;
        var layout = bubble.GetComponent<LayoutElement>();
        if (layout == null) return;
        var lineWidth = EstimateTextWidth(text, _fontSize);
        // 24 is added as padding before comparing. Example: 30 narrow chars at size 20 estimate
        // 330, and 354 is compared to MaxBubbleWidth; when it fits, -1 leaves the width unset so
        // the layout uses the content size.
        layout.preferredWidth = lineWidth + 24f > MaxBubbleWidth ? MaxBubbleWidth : -1f;
    }

    private static float EstimateTextWidth(string text, int fontSize)
    {
        // Returns the widest line. A character above 0x2E80 counts one full font size and any
        // other counts 0.55 of it. Example: "ab\ncde" at size 20 gives 22 and 33, so the result is
        // 33.
        if (string.IsNullOrEmpty(text)) return 0f;

        float maxWidth = 0f;
        float lineWidth = 0f;
        foreach (var ch in text)
        {
            if (ch == '\n')
            {
                if (lineWidth > maxWidth) maxWidth = lineWidth;
                lineWidth = 0f;
                continue;
            }

            lineWidth += ch > 0x2E80 ? fontSize * 1f : fontSize * 0.55f;
        }

        return lineWidth > maxWidth ? lineWidth : maxWidth;
    }

    private static int CountWideChars(string text)
    {
        // Uses the same 0x2E80 threshold as EstimateTextWidth.
        if (string.IsNullOrEmpty(text)) return 0;
        var wide = 0;
        foreach (var ch in text)
        {
            if (ch > 0x2E80) wide++;
        }

        return wide;
    }

    private static Transform FindNamed(Transform root, string name)
    {
        if (root == null) return null;
        var all = root.GetComponentsInChildren<Transform>(true);
        foreach (var t in all)
        {
            if (t != null && t.name == name)
            {
                return t;
            }
        }

        return null;
    }

    private void TrimHistory()
    {
        // Trimming happens only while _streamItem is negative, so both loops stop at once
        // otherwise.
        while (_streamItem < 0 && _lines.Count > _maxLines)
        {
            RemoveOldestLine();
        }

        var total = 0;
        foreach (var line in _lines)
        {
            total += LineCharCount(line);
        }

        // The total is recounted after every removal, and the loop also ends when no lines remain.
        while (_streamItem < 0 && total > MaxTranscriptChars && _lines.Count > 0)
        {
            RemoveOldestLine();
            total = 0;
            foreach (var line in _lines)
            {
                total += LineCharCount(line);
            }
        }

        // Runs even when nothing was removed, so turns that already lack lines are pruned too.
        PruneIndexTurns();
    }

    private void PruneIndexTurns()
    {
        if (_turns.Count == 0) return;
        var removed = false;
        // Iterating backward lets RemoveAt shrink the list without skipping unvisited entries.
        for (var i = _turns.Count - 1; i >= 0; i--)
        {
            var entry = _turns[i];
            var has = false;
            foreach (var line in _lines)
            {
                if (line.TurnId == entry.Id)
                {
                    has = true;
                    break;
                }
            }

            if (has) continue;
            if (entry.Row != null)
            {
                UnityEngine.Object.Destroy(entry.Row);
            }

            _turns.RemoveAt(i);
            removed = true;
        }

        // The index selection and empty state are refreshed only when at least one turn was
        // removed.
        if (!removed) return;
        RefreshIndexSelection();
        RefreshIndexEmpty();
    }

    private static int LineCharCount(Line line)
    {
        // Counts body text, thinking texts, step text and detail, and card descriptions; card
        // names are not counted. Example: body 10, one step with text 5 and detail 3 gives 18.
        var n = line.Text != null ? line.Text.Length : 0;
        if (line.Thinking != null)
        {
            for (var i = 0; i < line.Thinking.Count; i++)
            {
                var thought = line.Thinking[i].Text;
                if (!string.IsNullOrEmpty(thought)) n += thought.Length;
            }
        }

        if (line.Steps != null)
        {
            for (var i = 0; i < line.Steps.Count; i++)
            {
                var step = line.Steps[i];
                if (step == null) continue;
                if (!string.IsNullOrEmpty(step.Text)) n += step.Text.Length;
                if (!string.IsNullOrEmpty(step.Detail)) n += step.Detail.Length;
            }
        }

        if (line.Cards != null)
        {
            for (var i = 0; i < line.Cards.Count; i++)
            {
                var card = line.Cards[i];
                if (card == null) continue;
                if (!string.IsNullOrEmpty(card.Description)) n += card.Description.Length;
            }
        }

        return n;
    }
}
