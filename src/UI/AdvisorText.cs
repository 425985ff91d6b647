/*
 * Builds the rich-text strings shown in the advisor banner. Each Compose method fills a localized
 * format template with an emphasized question or title, a body run through Flatten, and the hotkey
 * markup. Flatten splits Markdown into lines and drops table rows. It renders each remaining line
 * through GameRichText to plain text and joins the lines with a full-width semicolon, unless the
 * text so far ends in punctuation. It then collapses whitespace, truncates, and escapes literal
 * angle brackets.
 */
using System;
using System.Text;
using DallaTor.Common.Text;
using DallaTor.I18n;

namespace DallaTor.UI
{
    /// <summary>
    /// 顾问提示的文本合成：问题/标题用强调色，正文压成单行并按上限截断，
    /// 快捷键用蓝色标记。
    /// </summary>
    internal static class AdvisorText
    {
        // 强调色：游戏自己的蓝。
        public const string HotkeyColor = "#61D8FFc0";

        /// <summary>
        /// These are character limits that Flatten applies after collapsing whitespace. The
        /// ellipsis is added on top, so a truncated result is one character longer than its limit.
        /// </summary>
        public const int QuestionMaxChars = 24;
        public const int BodyMaxChars = 88;

        public const int TitleMaxChars = 24;
        public const int AskMaxChars = 88;

        private const string Ellipsis = "…";

        /// <summary>快捷键标记：蓝色方括号；热键为空时显示「?」。</summary>
        public static string HotkeyMarkup(string chord)
        {
            string key = string.IsNullOrEmpty(chord) ? "?" : chord;
            // A missing chord is shown as [?] in the accent blue.
            return string.Format("<color=\"#61D8FFc0\">[{0}]</color>", key);
        }

        /// <summary>强调用的蓝（引号里的问题、标题）；空输入返回空串。</summary>
        private static string Emphasis(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : string.Format("<color=\"#61D8FFc0\">{0}</color>", text);
        }

        /// <summary>
        /// 回复横幅：引号里是触发它的那条问题（蓝），然后是压平的正文与快捷键标记。
        /// </summary>
        public static string ComposeReply(string template, string question, string body, string hotkeyMarkup)
        {
            // Template argument 0 is the quoted question, argument 1 is the body and argument 2 is
            // the hotkey markup.
            return string.Format(
                template,
                Emphasis(Quote(question, QuestionMaxChars)),
                Flatten(body, BodyMaxChars),
                hotkeyMarkup);
        }

        /// <summary>确认框：标题蓝 + 压平的正文 + 快捷键标记。</summary>
        public static string ComposeConfirm(string template, string title, string body, string hotkeyMarkup)
        {
            // The title is cut first and trimmed afterwards. An ellipsis added at the cut
            // therefore survives, while trailing ?, :, . and spaces on a short title are removed.
            return string.Format(
                template,
                Emphasis(TrimTitle(Flatten(title, TitleMaxChars))),
                Flatten(body, BodyMaxChars),
                hotkeyMarkup);
        }

        public static string ComposeAsk(string template, string questions, string hotkeyMarkup)
        {
            // Ask notices have no title slot. Argument 0 is the joined prompts and argument 1 is
            // the hotkey markup.
            return string.Format(template, Flatten(questions, AskMaxChars), hotkeyMarkup);
        }

        /// <summary>
        /// 把 Markdown 正文压成横幅内联文本：多行并段，表格行不放进横幅，
        /// 行内记号交给 GameRichText 处理后取纯文本。maxChars&gt;0 时超出则截断加「…」。
        /// </summary>
        public static string Flatten(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            StringBuilder raw = new StringBuilder(text.Length);
            // CRLF and lone CR are turned into LF before splitting, so every line break style
            // gives the same lines.
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n', StringSplitOptions.None))
            {
                // 表格行（| … |、分隔行 ---|）在横幅上是噪声——直接跳过。
                if (IsTableRow(line)) continue;

                string row = StripBullet(GameRichText.Format(line, RichTextProfile.Body).Plain);
                if (row.Length == 0) continue;

                // Example: the lines "Done:" and "Next" join as "Done:Next", while "Done" and
                // "Next" join as "Done；Next".
                if (raw.Length > 0 && !EndsWithPause(raw)) raw.Append('；');
                raw.Append(row);
            }

            string s = CollapseWhitespace(raw.ToString());
            // Example: a 100-character result with a limit of 88 becomes its first 88 characters
            // plus the ellipsis. It keeps 87 if character 88 is a high surrogate.
            if (maxChars > 0 && s.Length > maxChars) s = s.Substring(0, SafeCut(s, maxChars)) + Ellipsis;
            // Escaping runs after the cut, so the inserted zero-width spaces do not count against
            // the limit.
            return EscapeRich(s);
        }

        private static bool EndsWithPause(StringBuilder builder)
        {
            return builder.Length > 0 && "：:，,；;、。！!？?".IndexOf(builder[builder.Length - 1]) >= 0;
        }

        private static bool IsTableRow(string line)
        {
            string s = line.Trim();
            if (s.Length == 0) return false;
            // A line that starts with | is a table row. Any other line counts as one only if it
            // contains | and consists solely of |, -, : and spaces, as in a "---|---" separator.
            if (s[0] == '|') return true;
            if (s.IndexOf('|') < 0) return false;
            foreach (char c in s) if (c != '|' && c != '-' && c != ':' && c != ' ') return false;
            return true;
        }

        private static string StripBullet(string line)
        {
            string s = line.Trim();
            // Only a bullet glyph followed by a space, or a bullet standing alone, is removed.
            if (s.StartsWith("• ", StringComparison.Ordinal)) return s.Substring(2).Trim();
            if (s == "•") return string.Empty;
            return s;
        }

        /// <summary>「」引号、超长截断；空输入返回空串。</summary>
        private static string Quote(string text, int maxChars)
        {
            string s = Flatten(text, maxChars);
            return s.Length == 0 ? string.Empty : "「" + s + "」";
        }

        /// <summary>标题去尾随问号、冒号、句号与空格。</summary>
        private static string TrimTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return string.Empty;
            int n = title.Length;
            while (n > 0)
            {
                char c = title[n - 1];
                if (c == '？' || c == '?' || c == '：' || c == ':' || c == '。' || c == '.' || c == ' ') n--;
                else break;
            }
            return n > 0 ? title.Substring(0, n) : string.Empty;
        }

        private static string CollapseWhitespace(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            bool pendingSpace = false;
            foreach (char c in text)
            {
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\u3000')
                {
                    // Each run of whitespace, including the ideographic space, becomes one ASCII
                    // space. A space is written only before a following non-space character, so
                    // leading and trailing runs disappear.
                    if (sb.Length > 0) pendingSpace = true;
                    continue;
                }

                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }

                sb.Append(c);
            }
            return sb.ToString();
        }

        private static int SafeCut(string text, int maxChars)
        {
            if (maxChars <= 0 || maxChars >= text.Length) return text.Length;
            // Backs off one character so that a surrogate pair is never split at the cut.
            if (char.IsHighSurrogate(text[maxChars - 1])) return maxChars - 1;
            return maxChars;
        }

        // 字面量的 < 后插零宽空格，免得被当成富文本标记。
        private static string EscapeRich(string text)
        {
            return text.IndexOf('<') < 0 ? text : text.Replace("<", "<\u200B");
        }
    }
}
