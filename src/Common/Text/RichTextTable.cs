/*
 * A parsed table of header cells, rows of cell strings and a separate alignment list; nothing here
 * keeps their lengths equal.
 */
using System.Collections.Generic;

namespace DallaTor.Common.Text
{
    public sealed class RichTextTable
    {
        public readonly List<string> Headers = new List<string>();
        public readonly List<List<string>> Rows = new List<List<string>>();
        public readonly List<RichTextTableAlign> Alignments = new List<RichTextTableAlign>();
    }
}
