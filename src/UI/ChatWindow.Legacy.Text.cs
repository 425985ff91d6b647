/*
 * Holds the chat window's text-side state and helpers, plus a font resolver. Typed input reaches
 * Submitted or KeySubmitted only when Enter is pressed. Text meant for rich-text labels goes
 * through SanitizeRichText, which keeps a short list of allowed tags, turns bold into white color,
 * and breaks every other '<' with a zero-width space. The nested types only hold fields.
 * FontProvider picks one Font and caches it: first a font the game's Text components already use,
 * then an installed OS CJK font, then built-in Arial.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using DallaTor.Chat;
using DallaTor.Common.Protocol;
using DallaTor.Game;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
sealed partial class ChatWindow
{
    /// <summary>
    /// Puts a zero-width space after each '&lt;' so Unity rich text shows tags as plain text, e.g.
    /// "&lt;b&gt;" appears literally. Null or empty input gives an empty string, and text with no
    /// '&lt;' comes back unchanged.
    /// </summary>
    private static string Escape(string s) { return string.IsNullOrEmpty(s) ? string.Empty : (s.IndexOf('<') < 0 ? s : s.Replace("<", "<\u200B")); }

    /// <summary>
    /// Default theme colors as RGBA in the 0–1 range. _textMain, _textDim and _accent start from
    /// the main, dim and accent values.
    /// </summary>
    private static readonly Color DefaultPanelBg = new Color(0.055f, 0.082f, 0.125f, 0.97f);
    private static readonly Color DefaultHeaderBg = new Color(0.098f, 0.157f, 0.235f, 1f);
    private static readonly Color DefaultInputBg = new Color(0.098f, 0.129f, 0.18f, 1f);
    private static readonly Color DefaultTextMain = new Color(0.878f, 0.918f, 0.961f, 1f);
    private static readonly Color DefaultTextDim = new Color(0.596f, 0.678f, 0.757f, 1f);
    private static readonly Color DefaultAccent = new Color(0.353f, 0.749f, 1f, 1f);
    private Color _textMain = DefaultTextMain;
    private Color _textDim = DefaultTextDim;
    private Color _accent = DefaultAccent;
    private float _canvasScale = 1f;

    private readonly List<Line> _lines = new List<Line>();
    private readonly List<Item> _items = new List<Item>();
    private readonly Dictionary<string, Block> _toolBlocks = new Dictionary<string, Block>(StringComparer.Ordinal);
    private readonly StringBuilder _thinkingText = new StringBuilder();
    private string _thinkingLevel = "high";
    private readonly List<ModelChoice> _modelChoices = new List<ModelChoice>();
    private string _modelProvider = string.Empty;
    private string _modelId = string.Empty;
    private string _modelSignature = string.Empty;
    private readonly StringBuilder _stream = new StringBuilder();
    private int _streamItem = -1;
    private readonly List<TurnEntry> _turns = new List<TurnEntry>();

    // 这一组是 UGUI InputField 的内部字段与方法，通过反射访问。
    private static readonly FieldInfo InputCaretRendererField =
        typeof(InputField).GetField("m_CachedInputRenderer",
            BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Type.GetField and GetMethod return null when no member matches, so any of these handles can
    /// be null on a UGUI build that lacks that member.
    /// </summary>
    private static readonly FieldInfo InputCaretVisibleField =
        typeof(InputField).GetField("m_CaretVisible",
            BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InputAllowInputField =
        typeof(InputField).GetField("m_AllowInput",
            BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo InputSetCaretVisibleMethod =
        typeof(InputField).GetMethod("SetCaretVisible",
            BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo InputUpdateCaretMaterialMethod =
        typeof(InputField).GetMethod("UpdateCaretMaterial",
            BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo InputMarkGeometryDirtyMethod =
        typeof(InputField).GetMethod("MarkGeometryAsDirty",
            BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly Color WarnColor = new Color(1f, 0.47f, 0.32f, 1f);
    private static string _scalerSource = "default";

    /// <summary>
    /// InputField end-edit also fires when focus is lost, so only an Enter or keypad Enter press in
    /// this frame counts as a submit. Blank or whitespace-only text is ignored.
    /// </summary>
    private void OnInputEndEdit(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        bool keyboardSubmit = Input.GetKeyDown(KeyCode.Return)
                           || Input.GetKeyDown(KeyCode.KeypadEnter);
        if (!keyboardSubmit) return;
        // The field is cleared and deactivated before any handler runs, and handlers get a trimmed
        // copy, e.g. "  hi " becomes "hi".
        string prompt = value.Trim();
        if (_input != null)
        {
            _input.text = string.Empty;
            _input.DeactivateInputField(true);
        }
        try
        {
            // In key-entry mode the text goes to KeySubmitted instead of Submitted. An exception
            // from a subscriber is logged and does not leave the UI callback.
            if (_keyEntryMode) KeySubmitted?.Invoke(prompt);
            else Submitted?.Invoke(prompt);
        }
        catch (Exception e) { Plugin.Log.LogError($"提交失败：{e}"); }
    }

    // ---- 富文本净化：只保留允许的标签，其余 '<' 加零宽转义 ----
    private static string SanitizeRichText(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // The output of SanitizeIconTags is what gets scanned. When no '<' remains, the string is
        // returned as is without building a new one.
        s = SanitizeIconTags(s);
        if (s.IndexOf('<') < 0) return s;
        var sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '<') { sb.Append(c); continue; }
            // A candidate tag runs to the first '>' after the '<'. If there is none (IndexOf gives
            // -1) or the tag is not allowed, only that '<' is escaped and scanning goes on at the
            // next character, e.g. "a<3" keeps its text with a zero-width space after '<'.
            int end = s.IndexOf('>', i + 1);
            if (end <= i || !IsAllowedTag(s, i, end)) { sb.Append("<\u200B"); continue; }
            int len = end - i + 1;
            // Bold is rewritten, not kept. A 3-character allowed tag starting with b can only be
            // "<b>", and a 4-character one starting "</b" can only be "</b>", so "<b>hi</b>"
            // yields "<color=#FFFFFF>hi</color>". "<i>", size and color tags are copied as they
            // are.
            if (len == 3 && (s[i + 1] == 'b' || s[i + 1] == 'B')) sb.Append("<color=#FFFFFF>");
            else if (len == 4 && s[i + 1] == '/' && (s[i + 2] == 'b' || s[i + 2] == 'B')) sb.Append("</color>");
            else sb.Append(s, i, end - i + 1);
            i = end;
        }
        return sb.ToString();
    }

    // 合法标签形如 <tag> / </tag> / <tag=value>，tag 为字母；对其余 '<' 加零宽转义
    private static bool IsAllowedTag(string s, int start, int end)
    {
        // start indexes the '<' and end the first '>' after it. p steps over an optional '/' and
        // then the letters of the name. The name is lowercased, so "<B>" and "<Color=...>" match
        // as well.
        int p = start + 1;
        bool closing = p < end && s[p] == '/';
        if (closing) p++;
        int nameStart = p;
        while (p < end && char.IsLetter(s[p])) p++;
        // If no letter follows '<' or '</', it is not a tag, e.g. "< b>" or "<<b>".
        if (p == nameStart) return false;
        string name = s.Substring(nameStart, p - nameStart).ToLowerInvariant();
        // A closing tag must end right after its name: "</size>" passes, while "</size=2>" and
        // "</u>" fail.
        if (closing) return p == end && (name == "color" || name == "b" || name == "i" || name == "size");
        switch (name)
        {
            case "b":
            case "i":
                return p == end;
            case "size":
                // size needs '=' then 1 to 3 characters from the hex-digit set. color needs "=#"
                // then 6 to 8 of them, so "<color=#5ABFFF>" passes and "<color=red>" fails.
                return IsTagValue(s, p, end, withHash: false, minDigits: 1, maxDigits: 3);
            case "color":
                return IsTagValue(s, p, end, withHash: true, minDigits: 6, maxDigits: 8);
            default:
                return false;
        }
    }

    /// <summary>
    /// i is the index just after the tag name and end is the index of '&gt;'. The value must use up
    /// every character before end, so trailing text such as "=12px" fails.
    /// </summary>
    private static bool IsTagValue(string s, int i, int end, bool withHash, int minDigits, int maxDigits)
    {
        if (i >= end || s[i] != '=') return false;
        i++;
        if (withHash)
        {
            if (i >= end || s[i] != '#') return false;
            i++;
        }
        int digits = 0;
        while (i < end && IsHexDigit(s[i]))
        {
            i++;
            digits++;
        }
        return i == end && digits >= minDigits && digits <= maxDigits;
    }

    private static bool IsHexDigit(char c)
    {
        return c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';
    }

    private sealed class TurnEntry
    {
        public int Id;
        public string Text;
        public long Timestamp;
        public GameObject UserGo;
        public GameObject Row;
        public UnityEngine.UI.Text Link;
        public ChatIndexRowHover Hover;
    }

    private sealed class ModelChoice
    {
        public string Provider;
        public string Model;
        public string Label;
    }

    /// <summary>
    /// Holds one expandable block: widget references, the Expanded flag, and the raw Args, ToolName
    /// and RawBody strings.
    /// </summary>
    private sealed class Block
    {
        public GameObject Go;
        public UnityEngine.UI.Image Accent;
        public UnityEngine.UI.Text Chevron;
        public UnityEngine.UI.Text Title;
        public LayoutElement TitleLayout;
        public UnityEngine.UI.Text Summary;
        public UnityEngine.UI.Text Body;
        public bool Expanded;
        public string Args;
        public string ToolName;
        public string RawBody;
        public RectTransform ImageRt;
        public ToolImageSprite ImageOwner;
        public ReplyView Reply;
    }

    /// <summary>
    /// Widgets and state for one reply: body, footer with time and copy button, thinking area,
    /// loading area, tool blocks and blueprint cards. LoadingExpanded starts true and CopyText
    /// starts empty.
    /// </summary>
    private sealed class ReplyView
    {
        public GameObject Go;
        public UnityEngine.UI.Text Body;
        public GameObject Footer;
        public UnityEngine.UI.Text Time;
        public Button Copy;
        public UnityEngine.UI.Text CopyLabel;
        public RectTransform ThinkingRoot;
        public Block Thinking;
        public RectTransform Loading;
        public GameObject LoadingHeader;
        public RectTransform LoadingContent;
        public UnityEngine.UI.Image LoadingSpinner;
        public DallaTor.UI.LoadingSpinner LoadingSpin;
        public UnityEngine.UI.Text LoadingChevron;
        public UnityEngine.UI.Text LoadingTitle;
        public bool LoadingDone;
        public RectTransform Tools;
        public RectTransform ToolTemplate;
        public RectTransform BlueprintCards;
        public RectTransform CardTemplate;
        public int TurnId;
        public Button Refresh;
        public readonly List<Block> ThinkingBlocks = new List<Block>();
        public readonly List<Block> Blocks = new List<Block>();
        public bool LoadingExpanded = true;
        public readonly List<CardView> CardViews = new List<CardView>();
        public string CopyText = string.Empty;
    }

    private sealed class CardView
    {
        public GameObject Go;
        public BlueprintCardInfo Card;
        public GameObject ThumbIconRoot;
        public UnityEngine.UI.Image ThumbIcon;
        public GameObject ThumbFallback;
        public UnityEngine.UI.Text ThumbLabel;
        public UnityEngine.UI.Text Name;
        public UnityEngine.UI.Text Description;
        public UnityEngine.UI.Text Meta;
        public Button CardButton;
        public Button ViewButton;
        public Button UseButton;
        public UnityEngine.UI.Text ViewLabel;
        public UnityEngine.UI.Text UseLabel;
    }

    /// <summary>
    /// Item is a struct, so an entry read from _items is a copy and must be written back for a
    /// change to stick.
    /// </summary>
    private struct Item
    {
        public GameObject Go;
        public UnityEngine.UI.Text Label;
        public LineKind Kind;
        public int TurnId;
        public bool FromPrefab;
        public ReplyView Reply;
        public GameObject Footer;
        public UnityEngine.UI.Text FooterTime;
        public Button FooterCopy;
    }

    /// <summary>
    /// Also a struct: reading from _lines gives a copy, so changes must be stored back.
    /// </summary>
    private struct Line
    {
        public LineKind Kind;
        public string Text;
        public int TurnId;
        public GameObject Go;
        public Block Block;
        public List<BlueprintCardInfo> Cards;
        public List<ThinkingSegment> Thinking;
        public List<HistoryStepInfo> Steps;
        public string Time;
    }

    private enum LineKind
    {
        Assistant,
        User,
        System,
        Blueprint,
    }

    private struct ThinkingSegment
    {
        public string Text;
        public string Summary;
    }
}

/// <summary>
/// UI 字体探测：
/// 策略：先从 Resources.FindObjectsOfTypeAll&lt;Text&gt;() 借场景里现成字体，
/// 都不行再上系统字体（含中文的 CJK 字体），再不行才兜底 Arial.ttf。
/// </summary>
internal static class FontProvider
{
    /// <summary>
    /// Shared by every caller until Invalidate runs. _source names the stage that produced the font
    /// and is null before the first Resolve.
    /// </summary>
    private static Font _cached;
    private static string _source;   // 实际用的字体来源

    // 加载顺序：
    // 1. 优先借游戏场景里现成的字体（SAIRAR 优先）；
    // 2. 借不到时用系统 CJK 字体；
    // 3. 都失效时用 Arial.ttf（Unity 内置资源）。
    public static Font Resolve()
    {
        // Unity's == treats a destroyed Font as null, so a destroyed cached font leads to a fresh
        // resolve.
        if (_cached != null) return _cached;

        // 1) 借游戏自己用过的字体
        var borrowed = BorrowFromGameUi();
        if (borrowed != null) { _cached = borrowed; _source = "borrowed-from-game-ui"; return _cached; }

        // 2) 借游戏字体全失效：系统 CJK 字体 -> Arial.ttf（无 CJK 时至少说英文能显示）
        var os = FindOsCjkFont();
        if (os != null) { _cached = os; _source = "os-font"; return _cached; }

        _cached = Resources.GetBuiltinResource<Font>("Arial.ttf");
        _source = "builtin-arial(no-cjk)";
        return _cached;
    }

    /// <summary>清缓存，让下一次 Resolve() 重新走一遍解析。</summary>
    public static void Invalidate()
    {
        _cached = null;
        _source = null;
    }

    /// <summary>返回来源描述。</summary>
    public static string Source => _source;
    /// <summary>
    /// Only BorrowFromGameUi sets this, giving the chosen font and its usage counts. Invalidate
    /// leaves it in place.
    /// </summary>
    public static string Detail => _detail;
    private static bool NeedCjk => GameRefs.IsChinese || true;  // 永远需要中文回退

    // ---- 来源实现 ----

    private static string _detail;

    /// <summary>
    /// 借场景里现成的 Text 字体：
    ///   - 有中文文本在用的 SAIRAR 直接获胜；
    ///   - 否则取含中文的 Text 最多的字体；
    ///   - 再否则取使用最多的字体。
    /// </summary>
    private static Font BorrowFromGameUi()
    {
        try
        {
            // FindObjectsOfTypeAll also returns inactive and asset Text objects. count tallies
            // uses per font, and ctext tallies uses whose text looks CJK.
            var texts = Resources.FindObjectsOfTypeAll<Text>();
            if (texts == null) return null;

            var count = new Dictionary<Font, int>();
            var ctext = new Dictionary<Font, int>();
            foreach (var t in texts)
            {
                if (t == null || t.font == null) continue;
                count.TryGetValue(t.font, out var a); count[t.font] = a + 1;
                if (ContainsCjk(t.text))
                {
                    ctext.TryGetValue(t.font, out var b); ctext[t.font] = b + 1;
                }
            }

            // 优先选择游戏真正使用的 SAIRAR。
            foreach (var kv in ctext)
            {
                // A font named SAIRAR that has any CJK text wins regardless of counts. Every ctext
                // entry holds at least 1.
                if (kv.Key != null && kv.Key.name == "SAIRAR" && kv.Value > 0)
                {
                    count.TryGetValue(kv.Key, out var used0);
                    _detail = $"{kv.Key.name}（{kv.Value} 处中文文本在用，总计 {used0} 处；正文用 Regular）";
                    return kv.Key;
                }
            }

            // 否则：含中文的 Text 最多的字体（原始形态，能直接渲染中文即可用，无需叠加任何东西）
            Font best = null; int bestScore = 0;
            // Because of the strict >, the first font met wins a tie. Example: A is used 5 times
            // with 2 CJK texts and B is used 10 times with none, so A is chosen.
            foreach (var kv in ctext)
                if (kv.Value > bestScore) { best = kv.Key; bestScore = kv.Value; }
            if (best != null)
            {
                count.TryGetValue(best, out var used);
                _detail = $"{best.name}（{bestScore} 处中文文本在用，总计 {used} 处）";
                return best;
            }

            // 最后：不含中文的 Text 最多的字体
            foreach (var kv in count)
                if (kv.Value > bestScore) { best = kv.Key; bestScore = kv.Value; }
            // This runs only when ctext is empty, so bestScore is still 0 and the most-used font
            // overall wins. If no Text has a font, null is returned and Resolve tries OS fonts
            // next.
            if (best != null)
                _detail = $"{best.name}（无中文样本，取使用最多者，{bestScore} 处）";
            return best;
        }
        catch { return null; }
    }

    private static bool ContainsCjk(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // Every character above U+2E80 counts as CJK: '铁' counts, while 'é' does not.
        foreach (var ch in s) if (ch > '\u2E80') return true;
        return false;
    }

    /// <summary>枚举系统字体，返回首个已安装且支持 CJK 的（Windows 上 Microsoft YaHei / SimSun / MS Gothic 等）。</summary>
    private static Font FindOsCjkFont()
    {
        HashSet<string> installed = null;
        try
        {
            var names = Font.GetOSInstalledFontNames();
            // If the installed-name list is unavailable, installed stays null and every preferred
            // name is tried directly.
            if (names != null) installed = new HashSet<string>(names);
        }
        catch { /* GetOSInstalledFontNames 理论上总可用；这里兜底不让异常外泄 */ }

        foreach (var name in PreferredOsFonts)
        {
            if (installed != null && !installed.Contains(name)) continue;
            try
            {
                // Names are tried in PreferredOsFonts order at size 16. A font is taken only if it
                // reports glyphs for both probe characters.
                var f = Font.CreateDynamicFontFromOSFont(name, 16);
                if (f != null && CanRenderCjk(f))
                    return f;  // 首个可用且支持 CJK 的字体
            }
            catch { /* 单个字体失败不影响整体探测 */ }
        }
        return null;
    }

    private static bool CanRenderCjk(Font font)
    {
        if (font == null) return false;
        try
        {
            return font.HasCharacter('铁') && font.HasCharacter('球');
        }
        catch { return false; }
    }

    // 常见 CJK 字体名（Windows / Linux / macOS）
    private static readonly string[] PreferredOsFonts = new[] {
        "Microsoft YaHei", "微软雅黑", "SimHei", "黑体", "SimSun", "宋体",
        "MS Gothic", "Malgun Gothic",
        "Noto Sans CJK SC", "Noto Sans CJK", "Source Han Sans SC",
        "WenQuanYi Micro Hei", "WenQuanYi Zen Hei",
        "Droid Sans Fallback", "AR PL UMing CN",
        "PingFang SC", "Hiragino Sans GB", "STHeiti", "Arial Unicode MS"
    };
}

}
