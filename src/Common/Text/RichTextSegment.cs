/*
 * One piece of split text: either Text, or a Table when IsTable is set.
 */
namespace DallaTor.Common.Text
{
    public sealed class RichTextSegment
    {
        public bool IsTable;
        public string Text;
        public RichTextTable Table;
    }
}
