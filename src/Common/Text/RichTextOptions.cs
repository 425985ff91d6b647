/*
 * Holds the settings and helpers for turning one passage of text into rich text with links.
 * RichTextOptions carries the font size limits, the length cap, the Markdown switch and hex
 * colors, and RichTextLink pairs a numeric id with a URL and its shown text. RichTextLinkAllocator
 * hands out link ids from a web band and an entity band, keyed by trimmed URL, and its static
 * checks sort any id into the tech, recipe, achievement, entity or web band. RichTextLinkResolvers
 * holds optional name-to-id lookups that callers fill in.
 */
namespace DallaTor.Common.Text
{
    /// <summary>
    /// 富文本转换选项（Markdown VM.md / 欢迎词 WN.md §2.2.5）。
    /// </summary>
    public sealed class RichTextOptions
    {
        /// <summary>正文字号（与界面当前字号一致）。</summary>
        public int BodyFontSize = 14;
        /// <summary>字号下限（10）。</summary>
        public int MinSize = 10;
        /// <summary>字号上限（36）。</summary>
        public int MaxSize = 36;
        /// <summary>单段最大处理长度（12000）；超长按原文显示。</summary>
        public int MaxLength = 12000;
        /// <summary>是否解析 Markdown 行内样式（标题/粗体/斜体/代码/引用/下划线）。</summary>
        public bool AllowMarkdown = true;
        /// <summary>标题采用的颜色（hex，形如 "#FFFFFF"）。</summary>
        public string HeadingColor = "#FFFFFF";
        /// <summary>代码段颜色（hex）。</summary>
        public string CodeColor = "#9CDCFE";
        /// <summary>引用文本颜色（hex）。</summary>
        public string QuoteColor = "#8FA3B8";
    }

    /// <summary>
    /// 单个超链接记录：正文 &lt;link=id&gt;文本&lt;/link&gt; 与此对应。
    /// </summary>
    public sealed class RichTextLink
    {
        /// <summary>
        /// Id written into the &lt;link=id&gt; tag; the allocator gives 0 when it could not assign
        /// one, and 0 lies outside every band the static checks test.
        /// </summary>
        public int Id;
        public string Url;
        public string Text;
    }

    /// <summary>
    /// 单次转换（一段正文）内稳定、不冲突的内部链接 id 分配器（VM.md §4.3）。
    /// 网页 URL 按字符串匹配分配唯一自增 id（900000-999999）；
    /// 实体跳转链接从 800000-899999 自增；相同 URL 复用同一 id。
    /// </summary>
    public sealed class RichTextLinkAllocator
    {
        /// <summary>网页链接自增起点。</summary>
        public const int WebMin = 900000;
        /// <summary>网页链接上限。</summary>
        public const int WebMax = 999999;
        /// <summary>实体跳转区起点（800000-899999）。</summary>
        public const int EntityMin = 800000;
        /// <summary>实体跳转区上限。</summary>
        public const int EntityMax = 899999;

        /// <summary>
        /// Trimmed URL to id with ordinal, case-sensitive matching. Allocate and AllocateEntity
        /// share it, so a URL that already has an entity id gets that same id back from Allocate,
        /// and the reverse.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> _urlToId
            = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        /// <summary>
        /// Every id handed out or reserved; both counters step past any id found here.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _used
            = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Next candidate in the web band; it only moves upward within one allocator.
        /// </summary>
        private int _next = WebMin;
        private int _nextEntity = EntityMin;

        /// <summary>为网页 URL 分配唯一 id（相同 URL 复用同一 id）。</summary>
        public int Allocate(string url)
        {
            // Null, empty and (below) whitespace-only URLs all get 0.
            if (string.IsNullOrEmpty(url)) return 0;
            // Trimming makes " x " and "x" share one id.
            var key = url.Trim();
            if (key.Length == 0) return 0;
            if (_urlToId.TryGetValue(key, out var existing)) return existing;
            while (_next <= WebMax && _used.Contains(_next)) _next++;
            if (_next > WebMax) return 0; // 耗尽则放弃自增（由调用方降级为纯文本下划线）
            var id = _next++;
            _urlToId[key] = id;
            _used.Add(id);
            return id;
        }

        /// <summary>为实体跳转链接分配 800000-899999 内 id。</summary>
        public int AllocateEntity(string url)
        {
            if (string.IsNullOrEmpty(url)) return 0;
            var key = url.Trim();
            if (key.Length == 0) return 0;
            if (_urlToId.TryGetValue(key, out var existing)) return existing;
            while (_nextEntity <= EntityMax && _used.Contains(_nextEntity)) _nextEntity++;
            if (_nextEntity > EntityMax) return 0;
            var id = _nextEntity++;
            _urlToId[key] = id;
            _used.Add(id);
            return id;
        }

        /// <summary>
        /// 预留已占用的 id（1-999999），避免后续自增与其重叠。
        /// </summary>
        public void Reserve(int id)
        {
            // Ids outside 1-999999 are ignored without error; reserving an id inside either band
            // makes its counter step over it.
            if (id >= 1 && id <= WebMax) _used.Add(id);
        }

        /// <summary>是否落在单次转换的网页自增区段内。</summary>
        public static bool IsWebId(int id)
            => id >= WebMin && id <= WebMax;

        /// <summary>是否落在实体跳转区段内。</summary>
        public static bool IsEntityLinkId(int id)
            => id >= EntityMin && id <= EntityMax;

        /// <summary>是否落在科技树 id 区（1000-9999）。</summary>
        public static bool IsTechLinkId(int id)
            => id >= 1000 && id <= 9999;

        /// <summary>是否落在物品配方 id 区（10000-19999）。</summary>
        public static bool IsRecipeLinkId(int id)
            => id >= 10000 && id <= 19999;

        /// <summary>是否落在成就 id 区（20000-21000）。</summary>
        public static bool IsAchievementLinkId(int id)
            => id >= 20000 && id <= 21000;
    }

    /// <summary>
    /// 可选链接 id 解析注入（处理器保持 UI-free，VM.md §2.2.3）。
    /// 默认 null = 仅输出占位链接，由调用方注入 resolver；未注入时正文
    /// 保持可读，链接解析不在处理器内强求。
    /// </summary>
    public sealed class RichTextLinkResolvers
    {
        /// <summary>科技树显示名 → id（实体解析）。</summary>
        public System.Func<string, int> TechTag;
        /// <summary>物品配方显示名 → id（实体解析）。</summary>
        public System.Func<string, int> RecipeTag;
        /// <summary>成就名 → id。</summary>
        public System.Func<string, int> AchievementKey;
    }
}
