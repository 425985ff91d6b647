/*
 * Holds the chat window's data model: its default palette, cached reflection handles on private
 * members of InputField and UIButton, nested record and view types, and the collections the window
 * keeps per instance. The helpers here rebuild a reply's body as extra Text clones that sit next
 * to the original body. A table is rendered into one Text whose cells are joined by tab and
 * newline separators, with the links from every cell gathered and registered on that Text. The
 * small MonoBehaviours that follow run on their own: one clamps a thinking body's height, one
 * mirrors a title input into an overlay label, one eases a chevron's rotation, and two switch
 * header controls and icon colors on pointer hover.
 */
using DallaTor.Common.Protocol;
using DallaTor.Game.Tools;
using DallaTor.I18n;
using DallaTor.Common.Text;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;
using Text = UnityEngine.UI.Text;

namespace DallaTor.UI;

internal sealed partial class ChatWindow
{
    /// <summary>
    /// Default palette; _textMain, _textDim and _accent start from these values and can later be
    /// replaced per instance.
    /// </summary>
    private static readonly Color DefaultPanelBg = new Color(0.055f, 0.082f, 0.125f, 0.970f);
    private static readonly Color DefaultHeaderBg = new Color(0.098f, 0.157f, 0.235f, 1f);
    private static readonly Color DefaultInputBg = new Color(0.098f, 0.129f, 0.180f, 1f);
    private static readonly Color DefaultTextMain = new Color(0.878f, 0.918f, 0.961f, 1f);
    private static readonly Color DefaultTextDim = new Color(0.596f, 0.678f, 0.757f, 1f);
    private static readonly Color DefaultAccent = new Color(0.353f, 0.749f, 1f, 1f);
    private static readonly Color ConversationDeleteHoverColor = new Color(1f, 0.360f, 0.360f, 1f);
    private static readonly Color ConversationPinHoverColor = new Color(0.450f, 0.870f, 1f, 1f);

    /// <summary>
    /// Reflection handles are resolved once, when the type is initialized; GetField and GetMethod
    /// return null if no member with that name and binding matches.
    /// </summary>
    private static readonly FieldInfo UiButtonOnClickField = typeof(UIButton).GetField("onClick", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InputCaretRendererField = typeof(InputField).GetField("m_CachedInputRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InputCaretVisibleField = typeof(InputField).GetField("m_CaretVisible", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InputAllowInputField = typeof(InputField).GetField("m_AllowInput", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo InputColorTextField = typeof(InputField).GetField("m_ColorText", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    private static readonly MethodInfo InputSetCaretVisibleMethod = typeof(InputField).GetMethod("SetCaretVisible", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo InputUpdateCaretMaterialMethod = typeof(InputField).GetMethod("UpdateCaretMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo InputMarkGeometryDirtyMethod = typeof(InputField).GetMethod("MarkGeometryAsDirty", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Bundles the three resolver methods that FormatTableCell hands to FormatInline for every
    /// table cell.
    /// </summary>
    private static readonly RichTextLinkResolvers LinkResolvers = new RichTextLinkResolvers
    {
        TechTag = ResolveTechTag,
        RecipeTag = ResolveRecipeTag,
        AchievementKey = ResolveAchievementKey
    };
    private static readonly Color WarnColor = new Color(1f, 0.470f, 0.320f, 1f);
    /// <summary>
    /// Two option sets that differ only in body font size, 14 versus 13.
    /// </summary>
    private static readonly RichTextOptions RichOptions14 = new RichTextOptions { BodyFontSize = 14 };
    private static readonly RichTextOptions RichOptions13 = new RichTextOptions { BodyFontSize = 13 };

    private static string _scalerSource = "default";

    /// <summary>
    /// Undoes any split rendering of a reply: each extra clone has its link registrations released
    /// and is then deactivated and destroyed, and the original Body is shown again with links
    /// released and raycasts off. Destroy only takes effect at the end of the frame, so
    /// deactivating first hides the clone and drops it from layout at once. A null reply is a
    /// no-op, and null entries in BodyExtras are skipped.
    /// </summary>
    private void ClearBodyExtras(ReplyView reply)
    {
        if (reply == null) return;
        for (int i = 0; i < reply.BodyExtras.Count; i++)
        {
            GameObject extra = reply.BodyExtras[i];
            if (extra == null) continue;
            Text t = extra.GetComponent<Text>();
            if (t != null) ReleaseLinkTargets(t);
            extra.SetActive(false);
            UnityEngine.Object.Destroy(extra);
        }
        // The list is cleared after the loop, so a second call finds nothing left to destroy.
        reply.BodyExtras.Clear();
        if (reply.Body != null)
        {
            ReleaseLinkTargets(reply.Body);
            reply.Body.raycastTarget = false;
            reply.Body.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Clones the reply's Body as a sibling under the same parent, so the copy keeps its font,
    /// color and layout settings. Returns null when there is no reply or body, or when the clone
    /// has no Text; in that last case the clone is destroyed.
    /// </summary>
    private static Text CreateBodyTextClone(ReplyView reply)
    {
        if (reply == null || reply.Body == null) return null;
        GameObject obj = UnityEngine.Object.Instantiate(reply.Body.gameObject, reply.Body.transform.parent);
        obj.name = "body-text";
        obj.SetActive(true);
        Text t = obj.GetComponent<Text>();
        if (t == null)
        {
            UnityEngine.Object.Destroy(obj);
            return null;
        }
        t.supportRichText = true;
        t.useCheckBox = false;
        t.raycastTarget = false;
        // Empty table arrays make the clone render as plain text even when the source Body was set
        // up as a table.
        t.tableColWidths = new float[0];
        t.tableRowHeights = new float[0];
        return t;
    }

    /// <summary>
    /// Builds a table Text as a Body clone: column widths are split evenly, row heights and
    /// alignments are filled per row, and every cell is formatted through one shared allocator and
    /// link list. The links are then registered once on the returned Text. Returns null when the
    /// reply, body or table is missing, or when the header row is empty.
    /// </summary>
    private Text CreateTableText(ReplyView reply, RichTextTable table)
    {
        if (reply == null || reply.Body == null || table == null) return null;
        // The column count comes only from the header and is capped at 4; row cells past it are
        // dropped, and short rows are padded in AppendTableRow.
        int columns = Math.Min(4, table.Headers.Count);
        if (columns <= 0) return null;
        GameObject obj = UnityEngine.Object.Instantiate(reply.Body.gameObject, reply.Body.transform.parent);
        obj.name = "body-table";
        obj.SetActive(true);
        Text t = obj.GetComponent<Text>();
        if (t == null)
        {
            UnityEngine.Object.Destroy(obj);
            return null;
        }
        t.supportRichText = true;
        t.useCheckBox = false;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        float viewWidth = reply.Body.rectTransform.rect.width;
        // If the body has not been laid out to a usable width, the content width minus 24 is
        // tried, and then a fixed 700.
        if (viewWidth < 200f && _content != null)
        {
            float contentWidth = _content.rect.width;
            if (contentWidth > 200f) viewWidth = contentWidth - 24f;
        }
        if (viewWidth < 200f) viewWidth = 700f;
        Vector4 cellPad = new Vector4(6f, 6f, 3f, 3f);
        float tableWidth = Math.Max(InputAreaMaxHeight, viewWidth - BubblePaddingX);
        // With cellPad x=6 and z=3, each column loses 9; for example, a tableWidth of 600 over 4
        // columns gives (600 - 36) / 4 = 141. No column is narrower than 48.
        float colWidth = Math.Max(48f, (tableWidth - (cellPad.x + cellPad.z) * columns) / columns);
        t.tableColWidths = new float[columns];
        for (int i = 0; i < columns; i++) t.tableColWidths[i] = colWidth;
        // At most 40 data rows are rendered; for example, 55 rows gives dataRows = 40 and
        // truncated = true, so the height and alignment arrays have 42 entries: the header, 40
        // rows and the ellipsis row.
        int dataRows = Math.Min(40, table.Rows.Count);
        bool truncated = table.Rows.Count > dataRows;
        // +1 表头，truncated 时再 +1 省略提示行
        t.tableRowHeights = new float[dataRows + 1 + (truncated ? 1 : 0)];
        for (int i = 0; i < t.tableRowHeights.Length; i++) t.tableRowHeights[i] = -1f;
        t.tableColAlignments = new Text.HorzAlignment[columns];
        for (int i = 0; i < columns; i++)
        {
            // Columns with no alignment entry default to Left.
            RichTextTableAlign a = i < table.Alignments.Count ? table.Alignments[i] : RichTextTableAlign.Left;
            t.tableColAlignments[i] = a == RichTextTableAlign.Right ? Text.HorzAlignment.Right
                                    : a == RichTextTableAlign.Center ? Text.HorzAlignment.Center
                                    : Text.HorzAlignment.Left;
        }
        t.tableRowAlignments = new Text.VertAlignment[dataRows + 1 + (truncated ? 1 : 0)];
        for (int i = 0; i < t.tableRowAlignments.Length; i++) t.tableRowAlignments[i] = Text.VertAlignment.Top;
        t.tableCellPadding = cellPad;
        t.tableLineColor = new Color(1f, 1f, 1f, 0.28f);
        t.tableLineTint = true;
        RichTextLinkAllocator allocator = new RichTextLinkAllocator();
        List<RichTextLink> links = new List<RichTextLink>();
        bool anyLink = false;
        StringBuilder sb = new StringBuilder();
        // The header row goes first, so it is row 0 in the height and alignment arrays.
        anyLink |= AppendTableRow(sb, table.Headers, columns, true, allocator, links);
        for (int r = 0; r < dataRows; r++)
            anyLink |= AppendTableRow(sb, table.Rows[r], columns, false, allocator, links);
        if (truncated)
        {
            List<string> dim = new List<string>(columns);
            // The ellipsis row puts "…" in the first column and empty strings in the others, and
            // is formatted like any data row.
            for (int c = 0; c < columns; c++) dim.Add(c == 0 ? "…" : string.Empty);
            anyLink |= AppendTableRow(sb, dim, columns, false, allocator, links);
        }
        // Only the trailing newline of the last row is trimmed, so no empty row follows the table.
        t.text = sb.ToString().TrimEnd('\n');
        RegisterLinkTargets(t, links, anyLink);
        return t;
    }

    // 单元格之间插入 '\t' 作为分隔符，每行以 '\n' 结尾。
    private static bool AppendTableRow(StringBuilder sb, List<string> cells, int columns, bool header, RichTextLinkAllocator allocator, List<RichTextLink> links)
    {
        // For example, three columns with cells ["a","b"] append "a\tb\t\n", formatting aside; a
        // null cell list gives empty cells. Returns true if any cell produced a link.
        bool anyLink = false;
        for (int c = 0; c < columns; c++)
        {
            if (c > 0) sb.Append('\t');
            string raw = cells != null && c < cells.Count ? cells[c] : string.Empty;
            (string cellText, bool cellLink) = FormatTableCell(raw, header, allocator, links);
            sb.Append(cellText);
            anyLink |= cellLink;
        }
        sb.Append('\n');
        return anyLink;
    }

    /// <summary>
    /// A null cell counts as empty. Header cells are wrapped in white only when the formatted text
    /// is not empty, and the separator characters are replaced after wrapping. Carriage returns are
    /// removed entirely.
    /// </summary>
    private static (string, bool) FormatTableCell(string cell, bool header, RichTextLinkAllocator allocator, List<RichTextLink> links)
    {
        (string formatted, bool hasLink) = FormatInline(cell ?? string.Empty, allocator, links, LinkResolvers);
        if (header && formatted.Length > 0)
            formatted = "<color=#FFFFFF>" + formatted + "</color>";
        // 单元格内的换行和制表符会与表格分隔符冲突，替换为占位符 ↲ / ↹。
        return (formatted.Replace("\r", string.Empty).Replace("\n", "↲").Replace("\t", "↹"), hasLink);
    }

    private static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        return s.Contains("<") ? s.Replace("<", "<\u200B") : s;
    }

    /// <summary>
    /// Per-turn record holding the turn's text, timestamp and GameObjects; the compaction fields
    /// hold an id and token counts when IsCompaction is set.
    /// </summary>
    private sealed class TurnEntry
    {
        public int Id;
        public string Text;
        public long Timestamp;
        public GameObject UserGo;
        public GameObject Row;
        public Text Link;

        public bool IsCompaction;
        public string CompactionId;
        public int TokensBefore;
        public int EstimatedTokensAfter;
    }

    /// <summary>
    /// View state for one conversation entry in the index list: the header's widgets and hover
    /// helpers, the record rows with their matching records, and the expanded flag and visible
    /// count.
    /// </summary>
    private sealed class ConversationView
    {
        public string Id;
        public ConversationInfo Info;
        public GameObject Go;
        public RectTransform Header;
        public RectTransform Records;
        public RectTransform TitleMask;
        public Text Title;
        public Color TitleColor;
        public Image StatusChevron;
        public Image StatusWarning;
        public Image StatusLoading;
        public Image StatusNew;
        public ChevronSpin StatusChevronSpin;
        public LoadingSpin StatusLoadingSpin;
        public ConversationIconHover DeleteHover;
        public ConversationIconHover PinHover;
        public ConversationHeaderHover HeaderHover;
        public Text TimeText;
        public GameObject ExpandMore;
        public Text ExpandMoreText;
        public bool Expanded;
        public int Visible;
        public readonly List<GameObject> Rows = new List<GameObject>();
        public readonly List<ConversationRecordInfo> RowRecords = new List<ConversationRecordInfo>();
    }

    private sealed class Block
    {
        public GameObject Go;
        public Image Accent;
        public Text Chevron;
        public Text Title;
        public LayoutElement TitleLayout;
        public Text Summary;
        public Text Body;
        public ThinkingBodyClip BodyClip;
        public RectTransform Header;
        public bool Expanded;
        public string Args;
        public string ToolName;
        public string RawBody;
        public RectTransform ImageRt;
        public ToolImageSprite ImageOwner;
        public ReplyView Reply;
    }

    /// <summary>
    /// Everything built for one assistant reply. BodyExtras holds the Body clones that
    /// ClearBodyExtras destroys; LoadingExpanded starts true, and CopyText starts empty rather than
    /// null.
    /// </summary>
    private sealed class ReplyView
    {
        public GameObject Go;
        public Text Body;
        public GameObject Footer;
        public Text Time;
        public Text Stopped;
        public Button Copy;
        public Text CopyLabel;
        public RectTransform ThinkingRoot;
        public Block Thinking;
        public RectTransform Loading;
        public GameObject LoadingHeader;
        public RectTransform LoadingContent;
        public Image LoadingSpinner;
        public LoadingSpinner LoadingSpin;
        public Text LoadingChevron;
        public Text LoadingTitle;
        public bool LoadingExpanded = true;
        public bool LoadingDone;
        public RectTransform Tools;
        public RectTransform ToolTemplate;
        public RectTransform BlueprintCards;
        public RectTransform CardTemplate;
        public RectTransform BuildingCardTemplate;
        public RectTransform StarCardTemplate;
        public int TurnId;
        public Button Return;
        public Button Withdraw;
        public readonly List<Block> ThinkingBlocks = new List<Block>();
        public readonly List<Block> Blocks = new List<Block>();
        public readonly List<GameObject> BodyExtras = new List<GameObject>();
        public readonly List<CardView> CardViews = new List<CardView>();
        public readonly List<CardView> LinkCards = new List<CardView>();
        public string CopyText = string.Empty;
    }

    private sealed class CardView
    {
        public GameObject Go;
        public BlueprintCardInfo Card;
        public GameObject ThumbIconRoot;
        public Image ThumbIcon;
        public GameObject ThumbFallback;
        public GameObject ThumbRecipeRoot;
        public Image ThumbRecipe;
        public Text ThumbLabel;
        public Text Name, Description, Meta;
        public Button CardButton, ViewButton, UseButton;
        public Text ViewLabel, UseLabel;
        public GameTether.Target LinkTarget;
    }

    private sealed class ToolRowView
    {
        public GameObject Go;
        public Button Button;
        public Image Bg;
        public Text Label, Command, Description;
    }

    /// <summary>
    /// Per-row UI entry: its GameObject, label, kind, turn, and footer widgets; Reply can reference
    /// the ReplyView it was built from.
    /// </summary>
    private struct Item
    {
        public GameObject Go;
        public Text Label;
        public LineKind Kind;
        public int TurnId;
        public bool FromPrefab;
        public ReplyView Reply;
        public GameObject Footer;
        public Text FooterTime;
        public Button FooterCopy;
    }

    /// <summary>
    /// Per-row content: its kind, text and turn, plus optional cards, link targets, thinking
    /// segments and history steps.
    /// </summary>
    private struct Line
    {
        public LineKind Kind;
        public string Text;
        public int TurnId;
        public GameObject Go;
        public Block Block;
        public List<BlueprintCardInfo> Cards;
        public List<GameTether.Target> LinkTargets;
        public List<ThinkingSegment> Thinking;
        public List<HistoryStepInfo> Steps;
        public string Time;
    }

    private struct ThinkingSegment
    {
        public string Text;
        public string Summary;
    }

    private enum LineKind
    {
        Assistant,
        User,
        System,
        Blueprint
    }

    private enum ConversationStatus
    {
        Normal,
        Running,
        Attention,
        Completed
    }

    private readonly List<Line> _lines = new List<Line>();
    private readonly List<Item> _items = new List<Item>();
    /// <summary>
    /// Tool blocks are keyed with ordinal, case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, Block> _toolBlocks = new Dictionary<string, Block>(StringComparer.Ordinal);
    /// <summary>
    /// Both link maps are keyed by the Text component that owns the links.
    /// </summary>
    private readonly Dictionary<Text, Dictionary<int, string>> _linkTargets = new Dictionary<Text, Dictionary<int, string>>();
    private readonly Dictionary<Text, Action<PointerEventData, TextTriggerBounds>> _linkHandlers = new Dictionary<Text, Action<PointerEventData, TextTriggerBounds>>();
    private readonly StringBuilder _thinkingText = new StringBuilder();
    /// <summary>
    /// A value of -1 marks these keys, indexes and frame markers as not yet set, since no valid
    /// index takes that value.
    /// </summary>
    private int _thinkingRenderKey = -1;
    private string _thinkingLevel = "high";
    private string _permissionLevel = "limited";
    private readonly StringBuilder _stream = new StringBuilder();
    private int _streamItem = -1;
    private int _lastStreamRenderLength = -1;
    private int _titleEditEndFrame = -1;
    private int _escapeUsedFrame = -1;
    private readonly List<ConversationInfo> _conversations = new List<ConversationInfo>();
    private readonly List<ConversationView> _conversationViews = new List<ConversationView>();
    /// <summary>
    /// Per-conversation flags are keyed by conversation id with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, bool> _conversationExpanded = new Dictionary<string, bool>(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _conversationVisible = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly Dictionary<string, ConversationStatus> _conversationStatus = new Dictionary<string, ConversationStatus>(StringComparer.Ordinal);
    private int _suppressHeaderClickFrame = -1;
    private readonly List<TurnEntry> _turns = new List<TurnEntry>();
    /// <summary>
    /// NaN never compares equal to any value, so the first comparison against a real scroll
    /// position always differs.
    /// </summary>
    private float _indexTurnScanScroll = float.NaN;

    private int _lastInputLength = -1;
    private float _lastInputWidth = -1f;
    private Color _textMain = DefaultTextMain;
    private Color _textDim = DefaultTextDim;
    private Color _accent = DefaultAccent;
    private float _canvasScale = 1f;
    private readonly List<ToolMenuItem> _toolCatalog = new List<ToolMenuItem>();
    private readonly List<ToolRowView> _toolRows = new List<ToolRowView>();
    private readonly List<ToolMenuItem> _toolVisible = new List<ToolMenuItem>();
    private string _toolFilter = string.Empty;
}

/// <summary>
/// Each LateUpdate, sets the LayoutElement's preferred height to the body text's preferred height,
/// capped at MaxHeight when that is positive and never shrinking while GrowOnly is set. The work is
/// skipped while the text length, the width and MaxHeight all match the values cached on the last
/// active pass. A LayoutElement on the same object is required, or the component does nothing.
/// </summary>
internal sealed class ThinkingBodyClip : MonoBehaviour
{
    public Text Body;
    public float MaxHeight;
    public bool GrowOnly;
    private LayoutElement _layout;
    private RectTransform _rect;
    private float _height;
    private bool _wasActive;

    private void Awake()
    {
        _layout = GetComponent<LayoutElement>();
        _rect = transform as RectTransform;
    }

    /// <summary>
    /// Zeroing the height lets GrowOnly start over from nothing, and the -1 length forces a fresh
    /// measurement on the next active frame.
    /// </summary>
    public void Restart()
    {
        _height = 0f;
        _textLength = -1;
        _wasActive = false;
    }

    private void LateUpdate()
    {
        if (Body == null || _rect == null || _layout == null) return;
        if (!isActiveAndEnabled || !Body.gameObject.activeInHierarchy)
        {
            // Clearing _wasActive makes the first frame after reactivation measure again even when
            // nothing else has changed.
            _wasActive = false;
            return;
        }
        float width = _rect.rect.width;
        if (_wasActive
            && Body.text.Length == _textLength
            && Mathf.Approximately(width, _width)
            && Mathf.Approximately(MaxHeight, _maxHeight))
            return;
        _wasActive = true;
        // A width of 1 or less means the rect is not laid out yet; the cached values stay
        // unchanged, so the next frame measures again.
        if (width <= 1f) return;
        float target = Body.preferredHeight;
        // For example, a preferred height of 150 with a stored height of 200 and GrowOnly set
        // keeps 200, while 320 with MaxHeight 240 becomes 240.
        if (GrowOnly && target < _height)
            target = _height;
        if (MaxHeight > 0f && target > MaxHeight)
            target = MaxHeight;
        _textLength = Body.text.Length;
        _width = width;
        _maxHeight = MaxHeight;
        // The LayoutElement is only written when the height changes, which avoids rebuilding the
        // layout on every frame.
        if (Mathf.Approximately(_height, target))
            return;
        _height = target;
        _layout.preferredHeight = target;
    }

    private int _textLength = -1;
    private float _width = -1f;
    private float _maxHeight = -1f;
}

/// <summary>
/// Shows the title input's text in an overlay label on every LateUpdate while the input is not
/// focused; an empty title shows the localized placeholder, and any other title goes through
/// FitLabel(value, 16, 210f). The label is only assigned when its text differs.
/// </summary>
internal sealed class ConversationTitleDisplay : MonoBehaviour
{
    public InputField Input;
    public Text Over;
    private void LateUpdate() { RefreshNow(); }
    public void RefreshNow()
    {
        if (Input == null || Over == null || Input.isFocused) return;
        string value = Input.text ?? string.Empty;
        string display = value.Length == 0 ? Strings.Get("chat.index.title_placeholder") : ChatWindow.FitLabel(value, 16, 210f);
        if (Over.text != display) Over.text = display;
    }
}

/// <summary>
/// Rotates an object about Z toward a target angle over 0.14 seconds of unscaled time, using
/// SmoothStep easing.
/// </summary>
public sealed class ChevronSpin : MonoBehaviour
{
    private const float Duration = 0.14f;
    private const float AngleEpsilon = 0.01f;
    private float _progress = 1f;
    private float _from;
    private float _to;
    private bool _initialized;

    public void SetAngle(float angle, bool animate)
    {
        // The first call, or any call with animate set to false, snaps to the angle and ends any
        // running animation.
        if (!_initialized || !animate)
        {
            _initialized = true;
            _from = _to = angle;
            _progress = 1f;
            Apply(angle);
            return;
        }
        // DeltaAngle compares across the wrap, so 359.995 and -0.005 count as the same target and
        // the running animation is not restarted.
        if (Mathf.Abs(Mathf.DeltaAngle(angle, _to)) < AngleEpsilon)
            return;

        float current = transform.localEulerAngles.z;
        // localEulerAngles reports 0 to 360, so values above 180 are shifted down; 270 becomes
        // -90, and a turn to 0 then passes through -45 rather than sweeping back through 180.
        if (current > 180f)
            current -= 360f;
        _from = current;
        _to = angle;
        _progress = 0f;
    }

    private void Update()
    {
        if (_progress >= 1f)
            return;

        // Unscaled time so the animation does not depend on game speed.
        _progress = Mathf.Min(1f, _progress + Time.unscaledDeltaTime / Duration);
        // For example, from -90 to 0 at progress 0.5, SmoothStep gives 0.5 and the applied angle
        // is -45.
        float eased = Mathf.SmoothStep(0f, 1f, _progress);
        Apply(Mathf.Lerp(_from, _to, eased));
    }

    private void Apply(float angle)
    {
        transform.localRotation = Quaternion.Euler(0f, 0f, angle);
    }
}

/// <summary>
/// Shows a conversation header's controls according to hover and pin state: the background is
/// tinted and the delete button is shown only while hovered, the pin button shows when pinned or
/// hovered, and the time label shows only when neither applies and HasTime is set. The time label
/// is therefore never shown together with the pin or delete button.
/// </summary>
public sealed class ConversationHeaderHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Graphic Background;
    public GameObject DeleteButton;
    public GameObject PinButton;
    public GameObject TimeLabel;
    public bool Pinned;
    public Color HoverColor = new Color(0.35f, 0.75f, 1f, 0.10f);
    public bool HasTime = true;
    private bool _hovered;

    public void SetPinned(bool pinned)
    {
        Pinned = pinned;
        Apply();
    }

    public void SetHasTime(bool hasTime)
    {
        HasTime = hasTime;
        Apply();
    }

    public void Refresh() { Apply(); }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _hovered = true;
        Apply();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hovered = false;
        Apply();
    }

    /// <summary>
    /// Clearing the hover state on disable keeps a header that was disabled under the pointer from
    /// staying highlighted when it is shown again.
    /// </summary>
    private void OnDisable()
    {
        _hovered = false;
        Apply();
    }

    private void Apply()
    {
        if (Background != null)
            Background.color = _hovered ? HoverColor : Color.clear;
        SetActive(DeleteButton, _hovered);
        SetActive(PinButton, Pinned || _hovered);
        SetActive(TimeLabel, !Pinned && !_hovered && HasTime);
    }

    /// <summary>
    /// Calls SetActive only when the state actually changes; null objects are ignored.
    /// </summary>
    private static void SetActive(GameObject go, bool active)
    {
        if (go != null && go.activeSelf != active)
            go.SetActive(active);
    }
}

/// <summary>
/// Swaps an icon's color between NormalColor and HoverColor as the pointer enters and leaves;
/// disabling the component restores the normal color.
/// </summary>
public sealed class ConversationIconHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Graphic Icon;
    public Color NormalColor = Color.white;
    public Color HoverColor = new Color(1f, 0.36f, 0.36f, 1f);
    private bool _hovered;

    /// <summary>
    /// While the icon is hovered, the new normal color is only stored, and it is applied when the
    /// pointer leaves or the component is disabled.
    /// </summary>
    public void SetNormal(Color color)
    {
        NormalColor = color;
        if (Icon != null && !_hovered)
            Icon.color = color;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _hovered = true;
        if (Icon != null)
            Icon.color = HoverColor;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hovered = false;
        if (Icon != null)
            Icon.color = NormalColor;
    }

    private void OnDisable()
    {
        _hovered = false;
        if (Icon != null)
            Icon.color = NormalColor;
    }
}
