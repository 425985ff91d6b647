/*
 * Enumerations that select a rich text rendering profile and a table column alignment.
 */
namespace DallaTor.Common.Text
{
    public enum RichTextProfile
    {
        Body,
        Inline,
        Plain
    }
    public enum RichTextTableAlign
    {
        Left,
        Center,
        Right
    }
}
