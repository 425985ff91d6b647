// Stand-in for Unity's Text component with the game's additions (icon mapping, tables, clickable
// link triggers), which cannot be had here. Nothing is drawn: preferred sizes are computed from
// the text length and the font size, and the host can click a <link=id> span of the text.
using System;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI.Youthcat;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    /// <summary>A clicked span of a text: its kind (1 = link) and its id.</summary>
    public partial struct TextTriggerBounds
    {
        public int type;
        public int linkId;
        public Rect rect;
    }

    public partial class Text : MaskableGraphic
    {
        public enum HorzAlignment { Left, Center, Right }
        public enum VertAlignment { Top, Middle, Bottom }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool alignByGeometry { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>The game's icon tags ([tag] → sprite) drawn inline.</summary>
        public TextIconMapping iconMapping;

        // The game's table layout: column widths, row heights and alignments, cell padding, lines.
        public float[] tableColWidths;
        public float[] tableRowHeights;
        public HorzAlignment[] tableColAlignments;
        public VertAlignment[] tableRowAlignments;
        public Vector4 tableCellPadding;
        public Color tableLineColor = Color.white;
        public bool tableLineTint;

        /// <summary>The game's check boxes: "[-]"/"[+]" drawn as boxes.</summary>
        public bool useCheckBox;
        /// <summary>The game's outline strength per pass and its mesh generator switch.</summary>
        public Vector4 outlineOpacities0;
        public Vector4 outlineOpacities1;
        public bool useMeshGenerator;

        /// <summary>Raised when a trigger span (a link) of the text is clicked.</summary>
        public event Action<PointerEventData, TextTriggerBounds> onTriggerClick;

        public override Texture mainTexture { get { return font != null && font.material != null ? font.material.mainTexture : null; } }

        /// <summary>Width of the longest line: half the font size per Latin character, the full size per other.</summary>
        public float preferredWidth
        {
            get
            {
                float best = 0f;
                foreach (string line in Plain().Split('\n')) best = Math.Max(best, LineWidth(line));
                return best;
            }
        }

        /// <summary>Line count (wrapped at the rect width when wrapping) times the line height.</summary>
        public float preferredHeight
        {
            get
            {
                string plain = Plain();
                if (plain.Length == 0) return 0f;
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (string line in plain.Split('\n'))
                {
                    float w = LineWidth(line);
                    lines += horizontalOverflow == HorizontalWrapMode.Wrap && width > 1f && w > width ? (int)Math.Ceiling(w / width) : 1;
                }
                return lines * LineHeight;
            }
        }

        public float LineHeight { get { return fontSize * 1.2f * lineSpacing; } }

        private float LineWidth(string line)
        {
            float w = 0f;
            foreach (char c in line) w += c < 0x2E80 ? fontSize * 0.5f : fontSize;
            return w;
        }

        /// <summary>The text without rich-text tags.</summary>
        private string Plain()
        {
            string s = text;
            if (!supportRichText || s.IndexOf('<') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i);
                    if (end > i && IsTag(s.Substring(i + 1, end - i - 1))) { i = end; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            string t = inner.TrimStart('/');
            foreach (string k in new[] { "b", "i", "color", "size", "link", "material", "quad" })
                if (t == k || t.StartsWith(k + "=", StringComparison.Ordinal) || t.StartsWith(k + " ", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Host: clicks the &lt;link=id&gt; span of the text, as a left click on it would. Returns
        /// false when the text holds no such span or the text does not catch raycasts.
        /// </summary>
        public bool ClickLink(int linkId)
        {
            if (!raycastTarget || !isActiveAndEnabled || text.IndexOf("<link=" + linkId + ">", StringComparison.Ordinal) < 0) return false;
            PointerEventData data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 };
            onTriggerClick?.Invoke(data, new TextTriggerBounds { type = 1, linkId = linkId });
            return true;
        }
    }
}
