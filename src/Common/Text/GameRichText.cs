/*
 * Converts Markdown-like text into a rich-text string with inline tags, a parallel plain-text
 * string and a list of link records, all gathered in one Context per Format call. Format picks a
 * profile: Plain only escapes, Inline runs RenderInline over the whole text, and Body goes through
 * RenderBlocks. RenderBlocks sorts lines into fences, headings, quotes, list items, rules, tables
 * and paragraphs, and hands their inline content to RenderInline. RenderInline walks the
 * characters and recurses with a copied Style for each nested construct. Every visible piece ends
 * in EmitStyled, which opens and closes the tags in a fixed order and enforces the length budget.
 * SplitTables does no formatting; it only cuts raw text into text and table segments.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DallaTor.Common.Text
{
    /// <summary>
    /// Converts lightweight Markdown into the Unity rich text subset used by the game.
    /// </summary>
    public static class GameRichText
    {
        /// <summary>
        /// Colour names accepted by NormalizeColor. The set compares ordinally, so NormalizeColor
        /// lowercases its input before the lookup; any colour not in the set must be given as a
        /// #-hex value.
        /// </summary>
        private static readonly HashSet<string> NamedColors = new HashSet<string>(StringComparer.Ordinal)
        {
            "black", "blue", "brown", "clear", "cyan", "aqua", "darkblue", "fade",
            "fuchsia", "magenta", "gray", "grey", "green", "lightblue", "lime",
            "maroon", "navy", "olive", "orange", "pink", "purple", "red", "silver",
            "skyblue", "teal", "turquoise", "white", "yellow"
        };

        /// <summary>
        /// Only these names are recognised by TryReadTag, which lowercases before the lookup. Any
        /// other angle-bracket text is left as literal characters and later escaped by EscapeText.
        /// </summary>
        private static readonly HashSet<string> TagNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "color", "size", "tint", "box", "sqrt", "sup", "sub", "i", "em",
            "b", "strong", "a", "icon", "link"
        };

        /// <summary>
        /// Null options, allocator or source text are replaced with defaults here. A caller may
        /// pass one allocator to several calls so they draw from the same allocator; without one,
        /// each call gets a fresh allocator.
        /// </summary>
        public static RichTextResult Format(
            string raw,
            RichTextProfile profile = RichTextProfile.Body,
            RichTextOptions options = null,
            RichTextLinkAllocator linkAllocator = null,
            RichTextLinkResolvers gameLinkResolvers = null)
        {
            // The resolvers may stay null; TryApplyGameLink reads them with ?., so missing
            // resolvers fall back to purely numeric keys.
            Context ctx = new Context(options ?? new RichTextOptions(), linkAllocator ?? new RichTextLinkAllocator(), gameLinkResolvers);
            // Line endings are normalised so that block splitting, soft-space joining and newline
            // handling only ever see '\n'; for example "a\r\nb\rc" becomes "a\nb\nc".
            string text = (raw ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            if (profile == RichTextProfile.Plain)
            {
                // Plain copies the whole text without any Markdown or tag parsing. EscapeText is
                // called with code=false, so only '<' is altered in the rich output.
                ctx.Plain.Append(text);
                ctx.Rich.Append(EscapeText(text, false));
            }
            else if (profile == RichTextProfile.Inline)
            {
                // Inline has no block structure: headings, lists and fences are not recognised,
                // and any '\n' in the text passes through as a literal newline inside the runs.
                Style style = new Style();
                int pos = 0;
                RenderInline(text, ref pos, text.Length, style, ctx, null);
            }
            else
            {
                RenderBlocks(text, ctx);
            }
            // Build strips trailing newlines and appends the ellipsis if the budget was hit.
            return ctx.Build();
        }

        /// <summary>
        /// Splits body text into text and table segments. Fenced code blocks are
        /// preserved as text; table-looking lines inside fences never enter a
        /// table segment. Fragments are intentionally raw so each UI surface can
        /// format them with its own profile and truncation budget.
        /// </summary>
        public static List<RichTextSegment> SplitTables(string raw)
        {
            List<RichTextSegment> result = new List<RichTextSegment>();
            string[] lines = (raw ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StringBuilder text = new StringBuilder();
            // The opening fence marker is remembered so that only a fence line with the same three
            // characters closes it; a ``` line inside a ~~~ block stays inside the block.
            bool fenced = false;
            string fence = string.Empty;
            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i];
                if (IsFence(line, out string f))
                {
                    if (!fenced)
                    {
                        fenced = true;
                        fence = f;
                    }
                    else if (f == fence)
                    {
                        fenced = false;
                    }
                    // Fence lines stay in the text segment verbatim, so a later Format call can
                    // render the code block.
                    AppendLine(text, line);
                    i++;
                    continue;
                }
                // IsTableStart looks at this line and the next one. ParseTable moves i past the
                // whole table itself, which is why this branch does not increment i.
                if (!fenced && IsTableStart(lines, i))
                {
                    FlushTextSegment(result, text);
                    RichTextTable table = ParseTable(lines, ref i);
                    result.Add(new RichTextSegment { IsTable = true, Table = table });
                    continue;
                }
                AppendLine(text, line);
                i++;
            }
            FlushTextSegment(result, text);
            // Input with no text yields one empty text segment; for example "" splits into [""],
            // adds nothing to the buffer, and ends here.
            if (result.Count == 0)
                result.Add(new RichTextSegment { Text = string.Empty });
            return result;
        }

        /// <summary>
        /// The caller has already checked, through IsTableStart, that lines[index] is a header and
        /// lines[index + 1] a divider. Each header gets the alignment of the divider cell at the
        /// same position, or Left when the divider has fewer cells. Body rows are kept with their
        /// own cell count and are not padded to the header width. On return, index points at the
        /// first line that is not part of the table.
        /// </summary>
        private static RichTextTable ParseTable(string[] lines, ref int index)
        {
            RichTextTable table = new RichTextTable();
            string[] headers = SplitCells(lines[index]);
            string[] alignments = SplitCells(lines[index + 1]);
            for (int j = 0; j < headers.Length; j++)
            {
                table.Headers.Add(headers[j]);
                table.Alignments.Add(ParseAlignment(j < alignments.Length ? alignments[j] : string.Empty));
            }
            index += 2;
            while (index < lines.Length
                && !string.IsNullOrWhiteSpace(lines[index])
                && lines[index].IndexOf('|') >= 0
                && !IsFence(lines[index], out _))
            {
                // A header plus divider pair inside the run of rows ends this table, so the next
                // SplitTables iteration starts a new table segment there.
                if (IsTableStart(lines, index)) break;
                table.Rows.Add(new List<string>(SplitCells(lines[index])));
                index++;
            }
            return table;
        }

        /// <summary>
        /// ":---:" gives Center and "---:" gives Right. ":---", "---" and an empty string give
        /// Left.
        /// </summary>
        private static RichTextTableAlign ParseAlignment(string cell)
        {
            string trimmed = (cell ?? string.Empty).Trim();
            bool left = trimmed.StartsWith(":", StringComparison.Ordinal);
            bool right = trimmed.EndsWith(":", StringComparison.Ordinal);
            if (left && right) return RichTextTableAlign.Center;
            if (right) return RichTextTableAlign.Right;
            return RichTextTableAlign.Left;
        }

        /// <summary>
        /// Joins lines with '\n' and adds no separator before the first line. A blank line arriving
        /// while the buffer is still empty adds nothing, so leading blank lines of a segment
        /// disappear.
        /// </summary>
        private static void AppendLine(StringBuilder buffer, string line)
        {
            if (buffer.Length > 0) buffer.Append('\n');
            buffer.Append(line);
        }

        private static void FlushTextSegment(List<RichTextSegment> result, StringBuilder buffer)
        {
            if (buffer.Length == 0) return;
            string text = buffer.ToString();
            // Clearing the builder lets the next text segment start fresh after a table.
            buffer.Length = 0;
            if (text.Length == 0) return;
            result.Add(new RichTextSegment { Text = text });
        }

        /// <summary>
        /// Block dispatch is first-match-wins, and the order matters. List items are tested before
        /// horizontal rules, so "- - -" becomes a bullet whose content is "- -", while "---" and
        /// "***" fail the list test and become rules. Each branch advances i itself. The paragraph
        /// loop stops at any line that one of the earlier branches would claim.
        /// </summary>
        private static void RenderBlocks(string text, Context ctx)
        {
            string[] lines = text.Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i];
                // The opening fence line, including anything written after the marker, is dropped.
                // Code runs until a line starting with the same marker, or to the end of the text
                // if the fence is never closed.
                if (IsFence(line, out string fence))
                {
                    StringBuilder code = new StringBuilder();
                    i++;
                    while (i < lines.Length)
                    {
                        if (IsFenceLine(lines[i], fence))
                        {
                            i++;
                            break;
                        }
                        if (code.Length > 0) code.Append('\n');
                        code.Append(lines[i]);
                        i++;
                    }
                    string codeText = code.ToString();
                    // An empty fenced block produces no output at all, not even blank lines.
                    if (codeText.Length > 0)
                    {
                        // The blank lines on both sides separate the boxed code from its
                        // neighbours. Newline guarantees the box ends its own line before the
                        // trailing blank line.
                        ctx.BlankLine();
                        EmitCodeBlock(codeText, ctx);
                        ctx.Newline();
                        ctx.BlankLine();
                    }
                    continue;
                }
                if (TryHeading(line, out int level, out string heading))
                {
                    ctx.BlankLine();
                    // Heading text still goes through RenderInline, so inline markup inside it
                    // works. The heading colour, size and bold act as the base Style that inner
                    // constructs copy.
                    Style style = new Style
                    {
                        Color = ctx.Options.HeadingColor,
                        Size = HeadingSize(level, ctx.Options),
                        Bold = true
                    };
                    RenderInline(heading, 0, heading.Length, style, ctx, null);
                    ctx.Newline();
                    ctx.BlankLine();
                    i++;
                    continue;
                }
                if (IsBlockquote(line))
                {
                    ctx.BlankLine();
                    // Each quoted line is rendered inline only. A second '>' left after
                    // StripBlockquote, or a list marker, stays literal text in quote colour.
                    Style style = new Style { Color = ctx.Options.QuoteColor };
                    while (i < lines.Length)
                    {
                        if (IsBlockquote(lines[i]))
                        {
                            string quote = StripBlockquote(lines[i]);
                            EmitRun("▏ ", style, ctx);
                            RenderInline(quote, 0, quote.Length, style, ctx, null);
                            ctx.Newline();
                            i++;
                            continue;
                        }
                        // One or more blank lines between two quote lines are bridged by a single
                        // empty bar line, so the quote stays one block. A blank line followed by a
                        // non-quote line ends the quote.
                        if (string.IsNullOrWhiteSpace(lines[i]))
                        {
                            int next = i + 1;
                            while (next < lines.Length && string.IsNullOrWhiteSpace(lines[next])) next++;
                            if (next < lines.Length && IsBlockquote(lines[next]))
                            {
                                EmitRun("▏ ", style, ctx);
                                ctx.Newline();
                                i = next;
                                continue;
                            }
                        }
                        break;
                    }
                    ctx.BlankLine();
                    continue;
                }
                if (TryListItem(line, out ListItem item))
                {
                    // Each list line is one item, and there are no continuation lines. The raw
                    // neighbouring lines decide whether this item starts or ends a run, so a blank
                    // line is added only around the run as a whole. At i == 0, BlankLine does
                    // nothing because the output is still empty.
                    if (i == 0 || !TryListItem(lines[i - 1], out _)) ctx.BlankLine();
                    string prefix = ListPrefix(item, ctx);
                    // The prefix uses a fresh Style, so the bullet or number is never coloured by
                    // item content.
                    EmitRun(prefix, new Style(), ctx);
                    if (item.CheckBox.HasValue) ctx.HasCheckBoxes = true;
                    RenderInline(item.Content, 0, item.Content.Length, new Style(), ctx, null);
                    ctx.Newline();
                    if (i + 1 >= lines.Length || !TryListItem(lines[i + 1], out _))
                        ctx.BlankLine();
                    i++;
                    continue;
                }
                if (IsHorizontalRule(line))
                {
                    // The game's token tags consume a whole "----" line; keep
                    // this as decoration so Mod content never submits it.
                    ctx.BlankLine();
                    EmitRun("────────", new Style { Color = ctx.Options.QuoteColor }, ctx);
                    ctx.Newline();
                    ctx.BlankLine();
                    i++;
                    continue;
                }
                // The Body profile cannot draw a grid, so tables are flattened into labelled
                // lines. Callers that want real tables use SplitTables before formatting.
                if (IsTableStart(lines, i))
                {
                    ctx.BlankLine();
                    i = RenderTableFallback(lines, i, ctx);
                    ctx.BlankLine();
                    continue;
                }
                if (string.IsNullOrWhiteSpace(line))
                {
                    ctx.BlankLine();
                    i++;
                    continue;
                }

                // Consecutive plain lines are joined into one paragraph. forcedBreak records
                // whether the previous line asked for a hard break; if so, the next line is joined
                // with '\n' instead of a soft space.
                StringBuilder paragraph = new StringBuilder();
                bool forcedBreak = false;
                while (i < lines.Length
                    && !string.IsNullOrWhiteSpace(lines[i])
                    && !IsFence(lines[i], out _)
                    && !TryHeading(lines[i], out _, out _)
                    && !IsBlockquote(lines[i])
                    && !TryListItem(lines[i], out _)
                    && !IsHorizontalRule(lines[i])
                    && !IsTableStart(lines, i))
                {
                    string current = lines[i];
                    if (paragraph.Length > 0)
                    {
                        if (forcedBreak) paragraph.Append('\n');
                        else AppendSoftSpace(paragraph, current);
                    }
                    forcedBreak = AppendParagraphLine(paragraph, current);
                    i++;
                }
                if (paragraph.Length > 0)
                {
                    string paragraphText = paragraph.ToString();
                    RenderInline(paragraphText, 0, paragraphText.Length, new Style(), ctx, null);
                    ctx.Newline();
                }
            }
            ctx.TrimTrailingNewline();
        }

        /// <summary>
        /// Reports a hard break when the line ends in a backslash, which is removed, or in at least
        /// two trailing whitespace characters. For example, "foo  " appends "foo" and returns true;
        /// "foo\" appends "foo" and returns true; "foo " appends "foo" and returns false.
        /// </summary>
        private static bool AppendParagraphLine(StringBuilder sb, string line)
        {
            string content = line.TrimEnd();
            bool hard = false;
            if (content.EndsWith("\\", StringComparison.Ordinal))
            {
                hard = true;
                content = content.Substring(0, content.Length - 1).TrimEnd();
            }
            else if (line.Length - content.Length >= 2)
            {
                hard = true;
            }
            sb.Append(content);
            return hard;
        }

        /// <summary>
        /// Adds a single space between joined lines unless one side already has a space or either
        /// side is a character IsCjk accepts. So "hello" + "world" gives "hello world", while "你好"
        /// + "世界" gives "你好世界".
        /// </summary>
        private static void AppendSoftSpace(StringBuilder sb, string nextLine)
        {
            if (sb.Length == 0) return;
            char left = sb[sb.Length - 1];
            char right = nextLine.Length > 0 ? nextLine[0] : '\0';
            if (left == ' ' || right == ' ' || right == '\0') return;
            if (IsCjk(left) || IsCjk(right)) return;
            sb.Append(' ');
        }

        /// <summary>
        /// Code-point ranges counted as CJK when deciding whether joined lines need a space between
        /// them.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= '\u2E80' && c <= '\u9FFF')
                || (c >= '\u3000' && c <= '\u303F')
                || (c >= '\uFF00' && c <= '\uFFEF');
        }

        private static void EmitCodeBlock(string code, Context ctx)
        {
            if (string.IsNullOrEmpty(code)) return;
            Style style = new Style
            {
                Code = true,
                Color = ctx.Options.CodeColor,
                Size = Math.Max(ctx.Options.MinSize, ctx.Options.BodyFontSize - 1),
                Box = true
            };
            EmitRun("\u00A0\n  " + code.Replace("\n", "  \n  ") + "  \n\u00A0", style, ctx);
        }

        /// <summary>
        /// Levels 1, 2 and 3 add 6, 4 and 2 to the body size; levels 4 to 6 add nothing. The result
        /// is clamped to the option limits. For example, with BodyFontSize 14, MinSize 10 and
        /// MaxSize 30, an h1 is 20 and an h4 is 14.
        /// </summary>
        private static int HeadingSize(int level, RichTextOptions options)
        {
            int delta = level <= 1 ? 6 : level == 2 ? 4 : level == 3 ? 2 : 0;
            return Clamp(options.BodyFontSize + delta, options.MinSize, options.MaxSize);
        }

        /// <summary>
        /// Scans s from pos up to end. Literal characters collect in text and are flushed as a run
        /// of the current style before any styled construct starts. Style is a struct, so each
        /// nested construct changes only its own copy. With a stopTag, the method returns right
        /// after the matching closing tag and leaves pos there. If end is reached first, the tag
        /// simply closes at the end of the range. Once the budget is hit, scanning stops early.
        /// </summary>
        private static void RenderInline(string s, ref int pos, int end, Style style, Context ctx, string stopTag)
        {
            StringBuilder text = new StringBuilder();
            while (pos < end)
            {
                if (ctx.Truncated) break;
                char c = s[pos];
                // A backslash makes the next character literal only if IsEscapable accepts it;
                // otherwise the backslash is kept as an ordinary character.
                if (c == '\\' && pos + 1 < end && IsEscapable(s[pos + 1]))
                {
                    text.Append(s[pos + 1]);
                    pos += 2;
                    continue;
                }
                // Bare URLs are detected only outside links, so URL text inside a link label is
                // not linked a second time. If the allocator returns no positive id, the URL stays
                // plain text but is still consumed as one piece.
                if (style.LinkId == 0 && (c == 'h' || c == 'H'))
                {
                    if (TryReadBareUrl(s, pos, end, out string bareUrl, out int afterUrl))
                    {
                        Flush(text, style, ctx);
                        int bareLinkId = ctx.LinkAllocator.Allocate(bareUrl);
                        if (bareLinkId > 0)
                        {
                            Style linkStyle = style;
                            linkStyle.LinkId = bareLinkId;
                            ctx.Links.Add(new RichTextLink { Id = bareLinkId, Url = bareUrl, Text = bareUrl });
                            ctx.HasLinks = true;
                            EmitRun(bareUrl, linkStyle, ctx);
                        }
                        else
                        {
                            text.Append(bareUrl);
                        }
                        pos = afterUrl;
                        continue;
                    }
                }
                // A run of n backticks needs the next run of exactly n backticks to close it. For
                // example "``a`b``" yields the code text "a`b". The code span uses a fresh Style,
                // so it drops surrounding bold, colour and link. An unmatched backtick is kept
                // literally.
                if (c == '`')
                {
                    int run = 1;
                    while (pos + run < end && s[pos + run] == '`') run++;
                    int end2 = FindRun(s, pos + run, end, run);
                    if (end2 >= 0)
                    {
                        Flush(text, style, ctx);
                        EmitRun(s.Substring(pos + run, end2 - pos - run), new Style { Code = true, Color = ctx.Options.CodeColor }, ctx);
                        pos = end2 + run;
                    }
                    else
                    {
                        text.Append(c);
                        pos++;
                    }
                    continue;
                }
                // A closing tag that matches stopTag ends this recursion level. Other stray
                // closing tags are copied raw, and EscapeText later neutralises them. An icon tag
                // stands alone. An opening tag styles everything up to its matching closing tag,
                // or to the end of the range.
                if (c == '<' && TryReadTag(s, pos, end, out Tag tag))
                {
                    Flush(text, style, ctx);
                    if (tag.Closing)
                    {
                        if (stopTag != null && tag.Name == stopTag)
                        {
                            pos = tag.End;
                            return;
                        }
                        text.Append(s, tag.Start, tag.End - tag.Start);
                        pos = tag.End;
                        continue;
                    }
                    if (tag.Name == "icon")
                    {
                        EmitIcon(tag, style, ctx);
                        pos = tag.End;
                        continue;
                    }
                    Style child = style;
                    if (ApplyTag(tag, ref child, ctx))
                    {
                        pos = tag.End;
                        RenderInline(s, ref pos, end, child, ctx, tag.Name);
                    }
                    else
                    {
                        // Unknown or capability-gated tag: preserve the raw text.
                        text.Append(s, tag.Start, tag.End - tag.Start);
                        pos = tag.End;
                    }
                    continue;
                }
                // Images render only their alt text in the current style; the image URL is
                // dropped.
                if (c == '!' && pos + 1 < end && s[pos + 1] == '[' && TryParseLink(s, pos + 1, end, out LinkInfo image, out int afterImage))
                {
                    Flush(text, style, ctx);
                    RenderInline(image.Text, 0, image.Text.Length, style, ctx, null);
                    pos = afterImage;
                    continue;
                }
                // TryParseLink sets Url to null unless it is http(s) or a game key, and then the
                // label renders without a link. Game URLs get their id from TryApplyGameLink, even
                // when that id is 0. Other URLs get a web id from the allocator and a record in
                // Links.
                if (c == '[' && TryParseLink(s, pos, end, out LinkInfo link, out int afterLink))
                {
                    Flush(text, style, ctx);
                    Style linkStyle = style;
                    if (link.Url != null)
                    {
                        if (!TryApplyGameLink(link.Url, ref linkStyle, ctx))
                        {
                            int id = ctx.LinkAllocator.Allocate(link.Url);
                            if (id > 0)
                            {
                                linkStyle.LinkId = id;
                                ctx.Links.Add(new RichTextLink { Id = id, Url = link.Url, Text = link.Text });
                                ctx.HasLinks = true;
                            }
                        }
                    }
                    RenderInline(link.Text, 0, link.Text.Length, linkStyle, ctx, null);
                    pos = afterLink;
                    continue;
                }
                // One or three '*' or '_' make text italic, two or three make it bold, and '~~'
                // sets Strike. For example "***x***" renders "x" bold and italic. If no identical
                // closing run follows, the characters fall through and are kept literally.
                if ((c == '*' || c == '_' || c == '~'))
                {
                    string run = DelimiterAt(s, pos, end);
                    if (run.Length > 0)
                    {
                        int closeEnd = FindDelimiter(s, pos + run.Length, end, run);
                        if (closeEnd >= 0)
                        {
                            Flush(text, style, ctx);
                            Style child = style;
                            if (run == "~~") child.Strike = true;
                            else if (run.IndexOf('*') >= 0 || run.IndexOf('_') >= 0)
                            {
                                if (run.Length >= 2) child.Bold = true;
                                if (run.Length == 1 || run.Length == 3) child.Italic = true;
                            }
                            string inner = s.Substring(pos + run.Length, closeEnd - pos - run.Length);
                            RenderInline(inner, 0, inner.Length, child, ctx, null);
                            pos = closeEnd + run.Length;
                            continue;
                        }
                    }
                }
                // Newlines from hard breaks, or from Inline input, pass into the run unchanged.
                if (c == '\n')
                {
                    text.Append('\n');
                    pos++;
                    continue;
                }
                text.Append(c);
                pos++;
            }
            Flush(text, style, ctx);
        }

        /// <summary>
        /// Convenience overload for callers that do not need the position where scanning ended.
        /// </summary>
        private static void RenderInline(string s, int start, int end, Style style, Context ctx, string stopTag)
        {
            int pos = start;
            RenderInline(s, ref pos, end, style, ctx, stopTag);
        }

        private static void Flush(StringBuilder text, Style style, Context ctx)
        {
            if (text.Length == 0) return;
            EmitRun(text.ToString(), style, ctx);
            text.Length = 0;
        }

        /// <summary>
        /// Finds the closing '&gt;' while ignoring any inside quotes, then reads an optional
        /// leading '/', an optional trailing '/' and the name. Names outside TagNames return false,
        /// so the text stays literal. The "=arg" form stores everything after '=' in GameArg.
        /// Otherwise the rest must parse as attributes, or the whole tag is rejected. For example
        /// "&lt;color=#f00&gt;" gives GameArg "#f00", and "&lt;a href='x'&gt;" gives the attribute
        /// href = x.
        /// </summary>
        private static bool TryReadTag(string s, int pos, int end, out Tag tag)
        {
            tag = null;
            int close = FindTagEnd(s, pos, end);
            if (close < 0) return false;
            string body = s.Substring(pos + 1, close - pos - 1).Trim();
            if (body.Length == 0) return false;
            bool closing = body[0] == '/';
            if (closing) body = body.Substring(1).TrimStart();
            bool selfClosing = body.EndsWith("/", StringComparison.Ordinal);
            if (selfClosing) body = body.Substring(0, body.Length - 1).TrimEnd();
            int i = 0;
            while (i < body.Length && IsTagNameChar(body[i])) i++;
            if (i == 0) return false;
            string name = body.Substring(0, i).ToLowerInvariant();
            if (!TagNames.Contains(name)) return false;
            string rest = body.Substring(i).TrimStart();
            Tag parsed = new Tag { Start = pos, End = close + 1, Name = name, Closing = closing, SelfClosing = selfClosing };
            // Anything after a closing tag's name is ignored.
            if (closing)
            {
                tag = parsed;
                return true;
            }
            if (rest.StartsWith("=", StringComparison.Ordinal))
            {
                parsed.GameArg = rest.Substring(1).Trim();
            }
            else if (rest.Length > 0 && !TryParseAttributes(rest, out parsed.Attributes))
            {
                return false;
            }
            tag = parsed;
            return true;
        }

        /// <summary>
        /// Parses name[=value] pairs. Values may be quoted with ' or ", or run unquoted up to the
        /// next whitespace. A name without '=' maps to an empty string, and a repeated name keeps
        /// its last value. Names are lowercased. An unterminated quote, a bare '=' or an invalid
        /// name character makes the whole attribute text fail.
        /// </summary>
        private static bool TryParseAttributes(string text, out Dictionary<string, string> attributes)
        {
            attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i >= text.Length) return true;
                int start = i;
                while (i < text.Length && IsAttributeNameChar(text[i])) i++;
                if (i == start) return false;
                string name = text.Substring(start, i - start).ToLowerInvariant();
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                string value = string.Empty;
                if (i < text.Length && text[i] == '=')
                {
                    i++;
                    while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                    if (i >= text.Length) return false;
                    if (text[i] == '"' || text[i] == '\'')
                    {
                        char quote = text[i++];
                        int valueStart = i;
                        while (i < text.Length && text[i] != quote) i++;
                        if (i >= text.Length) return false;
                        value = text.Substring(valueStart, i - valueStart);
                        i++;
                    }
                    else
                    {
                        int valueStart = i;
                        while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                        value = text.Substring(valueStart, i - valueStart);
                    }
                }
                attributes[name] = value;
            }
            return true;
        }

        /// <summary>
        /// Changes the caller's copied Style. Returning false makes RenderInline keep the tag as
        /// raw text, and its content then renders in the outer style. Colour, tint and size fail on
        /// invalid values. Sup and sub move Level by one within ±3, so a &lt;sub&gt; nested in a
        /// &lt;sup&gt; returns to level 0.
        /// </summary>
        private static bool ApplyTag(Tag tag, ref Style style, Context ctx)
        {
            switch (tag.Name)
            {
                case "color":
                    if (!NormalizeColor(ValueOf(tag), out string color)) return false;
                    style.Color = color;
                    return true;
                case "tint":
                    if (!NormalizeColor(ValueOf(tag), out string tint)) return false;
                    style.Tint = tint;
                    return true;
                case "size":
                    if (!TryNormalizeSize(ValueOf(tag), ctx.Options, out int size)) return false;
                    style.Size = size;
                    return true;
                case "box":
                    style.Box = true;
                    return true;
                case "sqrt":
                    string sqrt = ValueOf(tag);
                    // An empty sqrt argument defaults to "√". Any value longer than one character,
                    // or an angle bracket, is rejected so it cannot form tag syntax.
                    if (string.IsNullOrEmpty(sqrt)) sqrt = "√";
                    if (sqrt.Length != 1 || sqrt[0] == '<' || sqrt[0] == '>') return false;
                    style.Sqrt = sqrt;
                    return true;
                case "sup":
                    style.Level = Math.Min(3, style.Level + 1);
                    return true;
                case "sub":
                    style.Level = Math.Max(-3, style.Level - 1);
                    return true;
                case "em":
                case "i":
                    style.Italic = true;
                    return true;
                case "strong":
                case "b":
                    style.Bold = true;
                    return true;
                case "a":
                    {
                        string href = Attr(tag, "href");
                        // The a tag is accepted even when href is neither a game URL nor http(s).
                        // Its content then renders unlinked, but the tag itself is consumed.
                        if (!TryApplyGameLink(href, ref style, ctx) && IsHttpUrl(href))
                        {
                            int id = ctx.LinkAllocator.Allocate(href);
                            if (id > 0)
                            {
                                style.LinkId = id;
                                ctx.Links.Add(new RichTextLink { Id = id, Url = href, Text = string.Empty });
                                ctx.HasLinks = true;
                            }
                        }
                        return true;
                    }
                case "link":
                    {
                        // Attribute spellings without a direct argument stay raw.
                        if (tag.Attributes != null && tag.Attributes.Count > 0 && string.IsNullOrEmpty(tag.GameArg)) return false;
                        string arg = ValueOf(tag);
                        if (string.IsNullOrEmpty(arg))
                        {
                            // Bare <link> gets a synthetic id from the raw link range.
                            int rawId = ctx.NextRawLinkId++;
                            // Each bare <link> takes the next counter value starting at 21001. The
                            // value is used only while it stays below the allocator's WebMin;
                            // after that the content renders with LinkId 0.
                            style.LinkId = rawId >= 21001 && rawId < RichTextLinkAllocator.WebMin ? rawId : 0;
                        }
                        else
                        {
                            // <link=N> accepts a direct positive id up to 999999.
                            if (int.TryParse(arg, out int id) && id > 0 && id <= RichTextLinkAllocator.WebMax)
                            {
                                // A direct id is passed to the allocator's Reserve before use. The
                                // allocator's range predicates then decide which kind flags the
                                // result reports.
                                ctx.LinkAllocator.Reserve(id);
                                style.LinkId = id;
                                if (RichTextLinkAllocator.IsTechLinkId(id)) ctx.HasTechLinks = true;
                                if (RichTextLinkAllocator.IsRecipeLinkId(id)) ctx.HasRecipeLinks = true;
                                if (RichTextLinkAllocator.IsAchievementLinkId(id)) ctx.HasAchievementLinks = true;
                            }
                            else return false;
                        }
                        if (style.LinkId > 0) ctx.HasLinks = true;
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// The "=arg" form wins, with surrounding quotes removed. Otherwise the value attribute is
        /// used, and an empty string when neither is present.
        /// </summary>
        private static string ValueOf(Tag tag)
        {
            return !string.IsNullOrEmpty(tag.GameArg) ? Unquote(tag.GameArg) : Attr(tag, "value");
        }

        private static string Attr(Tag tag, string name)
        {
            return tag.Attributes != null && tag.Attributes.TryGetValue(name, out string value) ? value : string.Empty;
        }

        /// <summary>
        /// Accepts only a tag attribute of one to six ASCII letters or digits; anything else
        /// consumes the tag and emits nothing. The output is not escaped and adds nothing to Plain.
        /// For example tag="ab1" with a name attribute emits "\ab1-;".
        /// </summary>
        private static void EmitIcon(Tag tag, Style style, Context ctx)
        {
            string value = Attr(tag, "tag").Trim();
            if (value.Length == 0 || value.Length > 6) return;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return;
            }
            bool expand = tag.Attributes != null && tag.Attributes.ContainsKey("name");
            EmitStyled("\\" + value + (expand ? "-" : string.Empty) + ";", style, ctx, string.Empty, false);
        }

        /// <summary>
        /// The visible text doubles as the plain text and is escaped before wrapping.
        /// </summary>
        private static void EmitRun(string text, Style style, Context ctx)
        {
            EmitStyled(text, style, ctx, text, true);
        }

        /// <summary>
        /// Bold has no tag of its own here. A bold run shows as "#FFFFFF" only when it has no
        /// colour and no link, and struck text only gets the quote colour. The budget is MaxLength
        /// minus the current rich length minus a 64-character margin. For example, MaxLength 1000
        /// and a Rich length of 900 leave 36, so a 50-character run is cut to 36 characters and
        /// Truncated is set. Tags open in a fixed order and close in reverse, so every run is
        /// properly nested on its own.
        /// </summary>
        private static void EmitStyled(string text, Style style, Context ctx, string plain, bool escape)
        {
            if (string.IsNullOrEmpty(text) || ctx.Truncated) return;
            string color = style.Color;
            if (color == null && style.Strike) color = ctx.Options.QuoteColor;
            if (color == null && style.Bold && style.LinkId == 0) color = "#FFFFFF";
            int remaining = ctx.Options.MaxLength - ctx.Rich.Length - 64;
            if (remaining <= 0)
            {
                ctx.Truncated = true;
                return;
            }
            if (plain.Length > remaining)
            {
                plain = plain.Substring(0, remaining);
                ctx.Truncated = true;
            }
            StringBuilder run = new StringBuilder(plain.Length + 24);
            if (style.LinkId > 0) run.Append("<link=").Append(style.LinkId).Append('>');
            if (color != null) run.Append("<color=").Append(color).Append('>');
            if (style.Tint != null) run.Append("<tint=").Append(style.Tint).Append('>');
            if (style.Size > 0) run.Append("<size=").Append(style.Size).Append('>');
            int levels = Math.Abs(style.Level);
            for (int i = 0; i < levels; i++) run.Append(style.Level > 0 ? "<sup>" : "<sub>");
            if (style.Box) run.Append("<box>");
            if (!string.IsNullOrEmpty(style.Sqrt)) run.Append("<sqrt=").Append(style.Sqrt).Append('>');
            if (style.Italic) run.Append("<i>");
            // Escaping is applied after truncation, to the shortened plain text. Unescaped callers
            // such as EmitIcon pass their prepared tag text unchanged.
            run.Append(escape ? EscapeText(plain, style.Code) : text);
            if (style.Italic) run.Append("</i>");
            if (!string.IsNullOrEmpty(style.Sqrt)) run.Append("</sqrt>");
            if (style.Box) run.Append("</box>");
            for (int i = 0; i < levels; i++) run.Append(style.Level > 0 ? "</sup>" : "</sub>");
            if (style.Size > 0) run.Append("</size>");
            if (style.Tint != null) run.Append("</tint>");
            if (color != null) run.Append("</color>");
            if (style.LinkId > 0) run.Append("</link>");
            ctx.AppendRich(run.ToString());
            ctx.AppendPlain(plain);
        }

        private static string EscapeText(string text, bool code)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<') sb.Append("<\u200B");
                else if (code && c == '\\') sb.Append("\\\u200B");
                else if (code && c == '[') sb.Append("[\u200B");
                else if (code && c == '\t') sb.Append("    ");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Punctuation that a preceding backslash turns into a literal; any other backslash is kept
        /// together with the character after it.
        /// </summary>
        private static bool IsEscapable(char c)
        {
            switch (c)
            {
                case '\\':
                case '`':
                case '*':
                case '_':
                case '{':
                case '}':
                case '[':
                case ']':
                case '(':
                case ')':
                case '<':
                case '>':
                case '#':
                case '+':
                case '-':
                case '.':
                case '!':
                case '|':
                case '~':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the start index of the first place at or after start where run consecutive
        /// backticks fit before end, or -1 if there is none.
        /// </summary>
        private static int FindRun(string s, int start, int end, int run)
        {
            for (int i = start; i + run <= end; i++)
            {
                bool match = true;
                for (int j = 0; j < run; j++) if (s[i + j] != '`') { match = false; break; }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Only a pair of tildes counts as a delimiter. A run of '*' or '_' is capped at three
        /// characters, so "****" yields "***".
        /// </summary>
        private static string DelimiterAt(string s, int pos, int end)
        {
            char c = s[pos];
            if (c == '~')
            {
                if (pos + 1 < end && s[pos + 1] == '~') return "~~";
                return string.Empty;
            }
            if (c == '*' || c == '_')
            {
                int run = 1;
                while (pos + run < end && s[pos + run] == c && run < 3) run++;
                // Bare underscore identifiers are too common in source names to treat
                // as emphasis delimiters. Asterisks keep Markdown's normal rules.
                if (c == '_' && pos > 0 && char.IsLetterOrDigit(s[pos - 1])) return string.Empty;
                return run == 1 ? c.ToString() : run == 2 ? new string(c, 2) : new string(c, 3);
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks for the exact marker, skipping any character after a backslash. A single '_'
        /// closes only when the next character is not a letter or digit, matching the opening rule
        /// in DelimiterAt.
        /// </summary>
        private static int FindDelimiter(string s, int start, int end, string marker)
        {
            for (int i = start; i + marker.Length <= end; i++)
            {
                if (s[i] == '\\')
                {
                    i++;
                    continue;
                }
                bool match = true;
                for (int j = 0; j < marker.Length; j++) if (s[i + j] != marker[j]) { match = false; break; }
                if (match && (marker != "_" || i + 1 >= end || !char.IsLetterOrDigit(s[i + 1]))) return i;
            }
            return -1;
        }

        private static bool TryParseLink(string s, int pos, int end, out LinkInfo link, out int next)
        {
            link = default(LinkInfo);
            next = pos;
            int close = FindBalanced(s, pos + 1, end, '[', ']');
            if (close < 0 || close + 1 >= end || s[close + 1] != '(') return false;
            int urlEnd = FindBalanced(s, close + 2, end, '(', ')');
            if (urlEnd < 0) return false;
            string label = s.Substring(pos + 1, close - pos - 1);
            string url = s.Substring(close + 2, urlEnd - close - 2).Trim();
            if (url.StartsWith("<", StringComparison.Ordinal) && url.EndsWith(">", StringComparison.Ordinal))
                url = url.Substring(1, url.Length - 2).Trim();
            // Drop an optional title: [label](https://x "title").
            int sp = url.IndexOf(' ');
            if (sp > 0) url = url.Substring(0, sp);
            link = new LinkInfo { Text = label, Url = IsHttpUrl(url) || IsGameKeyUrl(url) ? url : null };
            next = urlEnd + 1;
            return true;
        }

        /// <summary>
        /// Returns the index of the first close character at nesting depth zero. Nested pairs raise
        /// the depth, and a backslash skips the following character.
        /// </summary>
        private static int FindBalanced(string s, int start, int end, char open, char close)
        {
            int depth = 0;
            for (int i = start; i < end; i++)
            {
                if (s[i] == '\\')
                {
                    i++;
                    continue;
                }
                if (s[i] == open) depth++;
                else if (s[i] == close)
                {
                    if (depth == 0) return i;
                    depth--;
                }
            }
            return -1;
        }

        public static bool IsHttpUrl(string url)
        {
            return !string.IsNullOrEmpty(url)
                && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Extracts <c>tech:key</c> and dsp-style <c>dsp://tech/key</c> keys.</summary>
        public static bool TryParseTechUrl(string url, out string techKey)
        {
            return TryParseGameKey(url, "tech:", "dsp:tech/", "dsp://tech/", out techKey);
        }

        /// <summary>Extracts <c>recipe:key</c> and dsp-style <c>dsp://recipe/key</c> keys.</summary>
        public static bool TryParseRecipeUrl(string url, out string recipeKey)
        {
            return TryParseGameKey(url, "recipe:", "dsp:recipe/", "dsp://recipe/", out recipeKey);
        }

        /// <summary>Extracts <c>achievement:key</c> and dsp-style <c>dsp://achievement/key</c> keys.</summary>
        public static bool TryParseAchievementUrl(string url, out string achievementKey)
        {
            return TryParseGameKey(url, "achievement:", "dsp:achievement/", "dsp://achievement/", out achievementKey);
        }

        /// <summary>
        /// Validates <c>dsp://entity/planet/pid</c>, <c>dsp://entity/building/pid/eid</c> and
        /// <c>dsp://entity/vein/pid/vid</c> (positive ids) and returns the normalised URL.
        /// </summary>
        public static bool TryParseEntityUrl(string url, out string path)
        {
            path = null;
            const string prefix = "dsp://entity/";
            if (string.IsNullOrEmpty(url)) return false;
            string value = url.Trim();
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Trailing slashes are dropped, and the first path part names the kind. The expected
            // part count includes the kind itself: 2 for planet, and 3 for building or vein.
            string[] parts = value.Substring(prefix.Length).TrimEnd('/').Split('/');
            string kind = parts[0].ToLowerInvariant();
            int expected = kind == "planet" ? 2 : kind == "building" || kind == "vein" ? 3 : 0;
            if (expected == 0 || parts.Length != expected) return false;
            StringBuilder sb = new StringBuilder(prefix).Append(kind);
            for (int i = 1; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int id) || id <= 0) return false;
                sb.Append('/').Append(id);
            }
            path = sb.ToString();
            return true;
        }

        private static bool TryParseGameKey(string url, string plainPrefix, string dspPrefix, string dspUrlPrefix, out string key)
        {
            key = null;
            if (string.IsNullOrEmpty(url)) return false;
            string value = url.Trim();
            string remainder = null;
            if (value.StartsWith(plainPrefix, StringComparison.OrdinalIgnoreCase))
                remainder = value.Substring(plainPrefix.Length);
            else if (value.StartsWith(dspPrefix, StringComparison.OrdinalIgnoreCase))
                remainder = value.Substring(dspPrefix.Length);
            else if (value.StartsWith(dspUrlPrefix, StringComparison.OrdinalIgnoreCase))
                remainder = value.Substring(dspUrlPrefix.Length);
            if (remainder == null) return false;
            remainder = remainder.Trim().Trim('/');
            if (remainder.Length == 0 || remainder.Length > 48) return false;
            for (int i = 0; i < remainder.Length; i++)
            {
                char c = remainder[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-')) return false;
            }
            key = remainder;
            return true;
        }

        /// <summary>
        /// Recognizes a bare absolute http(s) URL. Trailing sentence punctuation
        /// and unbalanced closing parentheses are excluded, and the URL must carry
        /// more than the scheme. Zero-state when the scan is rejected.
        /// </summary>
        private static bool TryReadBareUrl(string s, int pos, int end, out string url, out int next)
        {
            url = null;
            next = pos;
            bool https = pos + 8 <= end
                         && string.Compare(s, pos, "https://", 0, 8, StringComparison.OrdinalIgnoreCase) == 0;
            bool http = !https
                        && pos + 7 <= end
                        && string.Compare(s, pos, "http://", 0, 7, StringComparison.OrdinalIgnoreCase) == 0;
            if (!https && !http) return false;
            int i = pos;
            while (i < end && IsBareUrlChar(s[i])) i++;
            string raw = s.Substring(pos, i - pos);
            while (raw.Length > 0 && ".,;:!?".IndexOf(raw[raw.Length - 1]) >= 0)
                raw = raw.Substring(0, raw.Length - 1);
            int opens = 0;
            int closes = 0;
            for (int k = 0; k < raw.Length; k++)
            {
                if (raw[k] == '(') opens++;
                else if (raw[k] == ')') closes++;
            }
            while (raw.Length > 0 && raw[raw.Length - 1] == ')' && closes > opens)
            {
                raw = raw.Substring(0, raw.Length - 1);
                closes--;
            }
            // A URL that is only its scheme is rejected; next stays at pos and url stays null.
            if (raw.Length <= (https ? 8 : 7)) return false;
            url = raw;
            next = pos + raw.Length;
            return true;
        }

        /// <summary>RFC 3986 reserved plus unreserved characters permitted in a URL.</summary>
        private static bool IsBareUrlChar(char c)
        {
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) return true;
            return "-._~:/?#[]@!$&'()*+,;=%".IndexOf(c) >= 0;
        }

        /// <summary>A tech, recipe or achievement key url.</summary>
        private static bool IsGameKeyUrl(string url)
        {
            // Entity URLs count as game URLs here as well, so TryParseLink keeps them.
            return TryParseTechUrl(url, out _) || TryParseRecipeUrl(url, out _) || TryParseAchievementUrl(url, out _) || TryParseEntityUrl(url, out _);
        }

        /// <summary>
        /// A resolver result is used only if the allocator classifies it as a tech link id.
        /// Otherwise the key itself must be a decimal tech id. A return of 0 means unresolved.
        /// </summary>
        private static int ResolveTechId(string techKey, Func<string, int> techTagResolver)
        {
            if (string.IsNullOrEmpty(techKey)) return 0;
            if (techTagResolver != null)
            {
                int resolved = techTagResolver(techKey);
                if (RichTextLinkAllocator.IsTechLinkId(resolved)) return resolved;
            }
            return int.TryParse(techKey, out int id) && RichTextLinkAllocator.IsTechLinkId(id) ? id : 0;
        }

        /// <summary>
        /// Recipe keys resolve through the tag resolver or as decimal item ids
        /// (for example <c>dsp://recipe/2101</c>) in the range 1..9999.
        /// </summary>
        private static int ResolveRecipeItemId(string recipeKey, Func<string, int> recipeTagResolver)
        {
            if (string.IsNullOrEmpty(recipeKey)) return 0;
            if (recipeTagResolver != null)
            {
                int resolved = recipeTagResolver(recipeKey);
                // A resolver result outside the range falls through to parsing the key as a
                // number.
                if (resolved >= 1 && resolved <= 9999) return resolved;
            }
            return int.TryParse(recipeKey, out int id) && id >= 1 && id <= 9999 ? id : 0;
        }

        /// <summary>
        /// Same pattern as the recipe resolver, with achievement ids limited to 1..1000 both from
        /// the resolver and from a numeric key.
        /// </summary>
        private static int ResolveAchievementId(string achievementKey, Func<string, int> achievementKeyResolver)
        {
            if (string.IsNullOrEmpty(achievementKey)) return 0;
            if (achievementKeyResolver != null)
            {
                int resolved = achievementKeyResolver(achievementKey);
                if (resolved >= 1 && resolved <= 1000) return resolved;
            }
            return int.TryParse(achievementKey, out int id) && id >= 1 && id <= 1000 ? id : 0;
        }

        /// <summary>
        /// Resolves a DSP-style game URL to a range-clean link id. Unknown
        /// <c>tech:</c> / <c>recipe:</c> / <c>achievement:</c> keys stay as plain text.
        /// Returns false only for non-game URLs so ordinary <c>[t](url)</c> links
        /// can still be allocated a target.
        /// </summary>
        private static bool TryApplyGameLink(string url, ref Style style, Context ctx)
        {
            if (TryParseTechUrl(url, out string techKey))
            {
                int techId = ResolveTechId(techKey, ctx.GameLinkResolvers?.TechTag);
                // Tech ids are used directly as link ids. An unresolved key leaves LinkId at 0 but
                // still returns true, so the label renders as plain text instead of becoming a web
                // link.
                style.LinkId = techId;
                if (techId > 0)
                {
                    ctx.HasLinks = true;
                    ctx.HasTechLinks = true;
                }
                return true;
            }
            if (TryParseRecipeUrl(url, out string recipeKey))
            {
                int recipeId = ResolveRecipeItemId(recipeKey, ctx.GameLinkResolvers?.RecipeTag);
                if (recipeId > 0)
                {
                    // Recipe and achievement ids are offset into their own ranges; for example
                    // recipe item 2101 becomes link 12101, and achievement 5 becomes link 20005.
                    style.LinkId = 10000 + recipeId;
                    ctx.HasLinks = true;
                    ctx.HasRecipeLinks = true;
                }
                else style.LinkId = 0;
                return true;
            }
            if (TryParseAchievementUrl(url, out string achievementKey))
            {
                int achievementId = ResolveAchievementId(achievementKey, ctx.GameLinkResolvers?.AchievementKey);
                if (achievementId > 0)
                {
                    style.LinkId = 20000 + achievementId;
                    ctx.HasLinks = true;
                    ctx.HasAchievementLinks = true;
                }
                else style.LinkId = 0;
                return true;
            }
            if (TryParseEntityUrl(url, out string entityPath))
            {
                // Entity links keep their URL; the click handler reads it back by id.
                style.LinkId = ctx.LinkAllocator.AllocateEntity(entityPath);
                // Only entity links are recorded in Links, with the normalised path as their URL.
                // Tech, recipe and achievement links carry their meaning in the id alone.
                if (style.LinkId > 0)
                {
                    ctx.Links.Add(new RichTextLink { Id = style.LinkId, Url = entityPath, Text = string.Empty });
                    ctx.HasLinks = true;
                    ctx.HasEntityLinks = true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first '&gt;' after pos that is outside single or double quotes, or -1 if
        /// there is none; a '&lt;' with no closing bracket then stays literal text.
        /// </summary>
        private static int FindTagEnd(string s, int pos, int end)
        {
            char quote = '\0';
            for (int i = pos + 1; i < end; i++)
            {
                char c = s[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                    continue;
                }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '>') return i;
            }
            return -1;
        }

        private static bool IsTagNameChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-';
        }

        private static bool IsAttributeNameChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == ':';
        }

        /// <summary>
        /// Needs one to six '#' followed by a space. Seven hashes stop the count at six and fail
        /// the space check, so that line becomes paragraph text. The content is trimmed, and
        /// trailing '#' characters are kept.
        /// </summary>
        private static bool TryHeading(string line, out int level, out string content)
        {
            level = 0;
            content = string.Empty;
            while (level < line.Length && level < 6 && line[level] == '#') level++;
            if (level == 0 || level >= line.Length || line[level] != ' ') return false;
            content = line.Substring(level + 1).Trim();
            return true;
        }

        private static bool IsBlockquote(string line)
        {
            string trimmed = line.TrimStart();
            return trimmed.Length > 0 && trimmed[0] == '>';
        }

        /// <summary>
        /// Removes one '&gt;' and at most one following space, after any leading indentation.
        /// </summary>
        private static string StripBlockquote(string line)
        {
            string trimmed = line.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] != '>') return line;
            trimmed = trimmed.Substring(1);
            return trimmed.StartsWith(" ", StringComparison.Ordinal) ? trimmed.Substring(1) : trimmed;
        }

        /// <summary>
        /// One parsed list line: indentation in columns, capped at 12; the source number for
        /// ordered items; the content after the marker; and CheckBox, which is null when no task
        /// box is present.
        /// </summary>
        private struct ListItem
        {
            public int Indent;
            public bool Ordered;
            public string Number;
            public string Content;
            public bool? CheckBox;
        }

        /// <summary>
        /// Tabs count as four columns of indentation. Bullets are '-', '*' or '+' followed by a
        /// space, and ordered markers are up to nine digits followed by ". ". A following "[ ]" or
        /// "[x]"/"[X]" becomes a task box. For example "  1. [x] done" gives Indent 2, Number "1",
        /// CheckBox true and Content "done". "-" alone and "1." alone are not items.
        /// </summary>
        private static bool TryListItem(string line, out ListItem item)
        {
            item = default(ListItem);
            int indent = 0;
            int at = 0;
            while (at < line.Length && (line[at] == ' ' || line[at] == '\t'))
            {
                indent += line[at] == '\t' ? 4 : 1;
                at++;
            }
            if (at >= line.Length) return false;
            string rest = line.Substring(at);
            bool ordered = false;
            string number = string.Empty;
            if (rest.Length >= 2 && (rest[0] == '-' || rest[0] == '*' || rest[0] == '+') && rest[1] == ' ')
            {
                rest = rest.Substring(2);
            }
            else
            {
                int digits = 0;
                while (digits < rest.Length && char.IsDigit(rest[digits]) && digits < 9) digits++;
                if (digits == 0 || digits + 1 >= rest.Length || rest[digits] != '.' || rest[digits + 1] != ' ') return false;
                ordered = true;
                number = rest.Substring(0, digits);
                rest = rest.Substring(digits + 2);
            }
            bool? box = null;
            if (rest.Length >= 3 && rest[0] == '[' && rest[2] == ']')
            {
                char mark = char.ToLowerInvariant(rest[1]);
                if (mark == ' ' || mark == 'x')
                {
                    box = mark == 'x';
                    rest = rest.Substring(3);
                    if (rest.StartsWith(" ", StringComparison.Ordinal)) rest = rest.Substring(1);
                }
            }
            item = new ListItem { Indent = Math.Min(indent, 12), Ordered = ordered, Number = number, Content = rest, CheckBox = box };
            return true;
        }

        /// <summary>
        /// A task box replaces the bullet or number, giving "[*] " when checked and "[/] " when
        /// open. Ordered items keep their source numbers, with no renumbering.
        /// </summary>
        private static string ListPrefix(ListItem item, Context ctx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(' ', item.Indent);
            if (item.CheckBox.HasValue) sb.Append(item.CheckBox.Value ? "[*] " : "[/] ");
            else if (item.Ordered) sb.Append(item.Number).Append(". ");
            else sb.Append("• ");
            return sb.ToString();
        }

        /// <summary>
        /// Needs at least three copies of the same character among '-', '*' and '_', with spaces
        /// allowed between them; "* - *" mixes characters and fails.
        /// </summary>
        private static bool IsHorizontalRule(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length < 3) return false;
            char first = '\0';
            int count = 0;
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c == ' ') continue;
                if (c != '-' && c != '*' && c != '_') return false;
                if (first == '\0') first = c;
                else if (first != c) return false;
                count++;
            }
            return count >= 3;
        }

        /// <summary>
        /// Only three backticks or three tildes after any indentation count as a fence. Longer
        /// fences still report a three-character marker, and text after the marker is ignored.
        /// </summary>
        private static bool IsFence(string line, out string fence)
        {
            fence = null;
            string trimmed = line.TrimStart();
            if (trimmed.Length < 3) return false;
            if (trimmed.StartsWith("```", StringComparison.Ordinal)) { fence = "```"; return true; }
            if (trimmed.StartsWith("~~~", StringComparison.Ordinal)) { fence = "~~~"; return true; }
            return false;
        }

        private static bool IsFenceLine(string line, string fence)
        {
            // A prefix match, so any line that starts with the marker closes the block, including
            // one with text after it.
            return line.TrimStart().StartsWith(fence, StringComparison.Ordinal);
        }

        /// <summary>
        /// Both lines must contain '|'. Every divider cell needs at least three dashes between
        /// optional edge colons. For example "|:---:|" passes, while "|:--|" and "| :-: |" do not.
        /// </summary>
        private static bool IsTableStart(string[] lines, int index)
        {
            if (index + 1 >= lines.Length) return false;
            string header = lines[index];
            string divider = lines[index + 1];
            if (header.IndexOf('|') < 0 || divider.IndexOf('|') < 0) return false;
            string[] cells = SplitCells(divider);
            if (cells.Length == 0) return false;
            foreach (string cell in cells)
            {
                string t = cell.Trim();
                if (t.Length == 0) return false;
                int start = 0;
                int end = t.Length;
                if (t[0] == ':') start++;
                if (end > start && t[end - 1] == ':') end--;
                if (end - start < 3) return false;
                for (int i = start; i < end; i++) if (t[i] != '-') return false;
            }
            return true;
        }

        /// <summary>
        /// Flattens each row into "Header：value" pairs joined by " · ", skipping empty cells. For
        /// example headers [Name, Qty] and row "| Iron | 3 |" give "Name：Iron · Qty：3". Rows end at
        /// a blank line or a line without '|'. When there are no rows, the headers alone are
        /// printed. Returns the index of the first line after the table.
        /// </summary>
        private static int RenderTableFallback(string[] lines, int index, Context ctx)
        {
            string[] headers = SplitCells(lines[index]);
            int row = index + 2;
            while (row < lines.Length && !string.IsNullOrWhiteSpace(lines[row]) && lines[row].IndexOf('|') >= 0)
            {
                string[] cells = SplitCells(lines[row]);
                StringBuilder line = new StringBuilder();
                for (int i = Math.Max(headers.Length, cells.Length), c = 0; c < i; c++)
                {
                    string value = c < cells.Length ? cells[c].Trim() : string.Empty;
                    if (value.Length == 0) continue;
                    if (line.Length > 0) line.Append(" · ");
                    if (c < headers.Length && headers[c].Trim().Length > 0) line.Append(headers[c].Trim()).Append('：');
                    line.Append(value);
                }
                if (line.Length > 0)
                {
                    RenderInline(line.ToString(), 0, line.Length, new Style(), ctx, null);
                    ctx.Newline();
                }
                row++;
            }
            if (row == index + 2)
            {
                string header = string.Join(" · ", headers);
                if (header.Length > 0)
                {
                    RenderInline(header, 0, header.Length, new Style(), ctx, null);
                    ctx.Newline();
                }
            }
            return row;
        }

        /// <summary>
        /// Removes one leading and one trailing pipe, then splits on every remaining pipe and trims
        /// each cell; "|a|b|" gives [a, b], and an empty line gives one empty cell.
        /// </summary>
        private static string[] SplitCells(string line)
        {
            string text = line.Trim();
            if (text.StartsWith("|", StringComparison.Ordinal)) text = text.Substring(1);
            if (text.EndsWith("|", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 1);
            string[] raw = text.Split('|');
            for (int i = 0; i < raw.Length; i++) raw[i] = raw[i].Trim();
            return raw;
        }

        /// <summary>
        /// Accepts '#' followed by 1, 2, 3, 4, 6 or 8 hex digits, with their case kept, or a known
        /// colour name, which is lowercased. One pair of surrounding quotes is removed first.
        /// </summary>
        private static bool NormalizeColor(string value, out string normalized)
        {
            normalized = null;
            value = Unquote(value).Trim();
            if (value.Length == 0) return false;
            if (value[0] == '#')
            {
                int hexLen = value.Length - 1;
                if (hexLen != 1 && hexLen != 2 && hexLen != 3 && hexLen != 4 && hexLen != 6 && hexLen != 8) return false;
                for (int i = 1; i < value.Length; i++) if (!IsHex(value[i])) return false;
                normalized = value;
                return true;
            }
            string name = value.ToLowerInvariant();
            if (!NamedColors.Contains(name)) return false;
            normalized = name;
            return true;
        }

        /// <summary>
        /// An empty value or "0" succeeds with size 0, which means no size tag in EmitStyled. Other
        /// values must be at most six ASCII digits and are clamped; for example 200 with MaxSize 40
        /// becomes 40.
        /// </summary>
        private static bool TryNormalizeSize(string value, RichTextOptions options, out int size)
        {
            size = 0;
            value = Unquote(value).Trim();
            if (value.Length == 0 || value == "0") return true;
            if (value.Length > 6) return false;
            for (int i = 0; i < value.Length; i++) if (value[i] < '0' || value[i] > '9') return false;
            if (!int.TryParse(value, out int parsed)) return false;
            size = Clamp(parsed, options.MinSize, options.MaxSize);
            return true;
        }

        /// <summary>
        /// Strips one pair of matching single or double quotes; a null value becomes an empty
        /// string.
        /// </summary>
        private static string Unquote(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 2) return value ?? string.Empty;
            char q = value[0];
            if ((q == '"' || q == '\'') && value[value.Length - 1] == q) return value.Substring(1, value.Length - 2);
            return value;
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Start and End mark the tag's character range in the source, with End exclusive.
        /// RenderInline uses this range to copy the raw tag text when the tag is not applied.
        /// </summary>
        private sealed class Tag
        {
            public int Start;
            public int End;
            public string Name;
            public bool Closing;
            public bool SelfClosing;
            public string GameArg;
            public Dictionary<string, string> Attributes;
        }

        /// <summary>
        /// Holds all state for one Format call. Newline and blank-line helpers append to Rich and
        /// Plain together, so both keep the same line structure. Links keeps records in the order
        /// they were met, and the flags summarise which link kinds appeared.
        /// </summary>
        private sealed class Context
        {
            public readonly RichTextOptions Options;
            public readonly RichTextLinkAllocator LinkAllocator;
            public readonly RichTextLinkResolvers GameLinkResolvers;
            public readonly StringBuilder Rich = new StringBuilder();
            public readonly StringBuilder Plain = new StringBuilder();
            public readonly List<RichTextLink> Links = new List<RichTextLink>();
            public bool HasLinks;
            public bool HasTechLinks;
            public bool HasRecipeLinks;
            public bool HasAchievementLinks;
            public bool HasEntityLinks;
            public bool HasCheckBoxes;
            public bool Truncated;
            /// <summary>
            /// Starts at the lowest id that a bare &lt;link&gt; in ApplyTag accepts.
            /// </summary>
            public int NextRawLinkId = 21001;
            public Context(RichTextOptions options, RichTextLinkAllocator linkAllocator, RichTextLinkResolvers gameLinkResolvers)
            {
                Options = options;
                LinkAllocator = linkAllocator;
                GameLinkResolvers = gameLinkResolvers;
            }
            public void AppendRich(string value) { if (!string.IsNullOrEmpty(value)) Rich.Append(value); }
            public void AppendPlain(string value) { if (!string.IsNullOrEmpty(value)) Plain.Append(value); }
            /// <summary>
            /// Adds a newline only if Rich does not already end with one. Plain is assumed to move
            /// in step with Rich.
            /// </summary>
            public void Newline()
            {
                if (Truncated) return;
                if (Rich.Length > 0 && Rich[Rich.Length - 1] == '\n') return;
                Rich.Append('\n');
                Plain.Append('\n');
            }
            public void BlankLine()
            {
                BlankLines(1);
            }
            /// <summary>
            /// Tops up the trailing newlines to count + 1, which leaves count empty lines, and does
            /// nothing at the very start of output. For example, Rich "a\n" with count 1 gains one
            /// '\n' and becomes "a\n\n".
            /// </summary>
            public void BlankLines(int count)
            {
                if (Truncated || Rich.Length == 0) return;
                if (count < 1) count = 1;
                if (Rich[Rich.Length - 1] != '\n')
                {
                    Rich.Append('\n');
                    Plain.Append('\n');
                }
                int newlines = 0;
                while (newlines < Rich.Length && Rich[Rich.Length - 1 - newlines] == '\n') newlines++;
                while (newlines < count + 1)
                {
                    Rich.Append('\n');
                    Plain.Append('\n');
                    newlines++;
                }
            }
            public void TrimTrailingNewline()
            {
                while (Rich.Length > 0 && Rich[Rich.Length - 1] == '\n') Rich.Length--;
                while (Plain.Length > 0 && Plain[Plain.Length - 1] == '\n') Plain.Length--;
            }
            /// <summary>
            /// Trailing newlines are removed before the single ellipsis is appended, so a truncated
            /// result ends in "…" and not in a newline.
            /// </summary>
            public RichTextResult Build()
            {
                TrimTrailingNewline();
                if (Truncated) { Rich.Append('…'); Plain.Append('…'); }
                RichTextResult result = new RichTextResult
                {
                    HasLinks = HasLinks,
                    HasTechLinks = HasTechLinks,
                    HasRecipeLinks = HasRecipeLinks,
                    HasAchievementLinks = HasAchievementLinks,
                    HasEntityLinks = HasEntityLinks,
                    HasCheckBoxes = HasCheckBoxes,
                    Truncated = Truncated,
                    Rich = Rich.ToString(),
                    Plain = Plain.ToString()
                };
                result.Links.AddRange(Links);
                return result;
            }
        }

        private struct LinkInfo { public string Text; public string Url; }

        /// <summary>
        /// A value type, so every assignment in RenderInline copies it and nested constructs never
        /// change their parent's style. A Size of 0 means no size tag, the sign of Level chooses
        /// sup or sub, and a LinkId of 0 means no link.
        /// </summary>
        private struct Style
        {
            public string Color;
            public string Tint;
            public int Size;
            public int Level;
            public bool Bold;
            public bool Italic;
            public bool Box;
            public bool Strike;
            public bool Code;
            public string Sqrt;
            public int LinkId;
        }
    }
}
