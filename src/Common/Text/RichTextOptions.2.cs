/*
 * Rendering settings: body font size with its bounds, a maximum length, a markdown switch, and hex
 * colors for headings, code and quotes.
 */
namespace DallaTor.Common.Text;

public sealed class RichTextOptions
{
    public int BodyFontSize = 14;

    public int MinSize = 10;

    public int MaxSize = 36;

    public int MaxLength = 12000;

    public bool AllowMarkdown = true;

    public string HeadingColor = "#FFFFFF";

    public string CodeColor = "#9CDCFE";

    public string QuoteColor = "#8FA3B8";
}
