/*
 * Rich text split into segments, each either plain text or a table with headers, rows and
 * per-column alignments.
 */
using System.Collections.Generic;

namespace DallaTor.Common.Text;

public sealed class RichTextSegment
{
    public bool IsTable;

    public string Text;

    public RichTextTable Table;
}

public sealed class RichTextTable
{
    public readonly List<string> Headers = new();

    public readonly List<List<string>> Rows = new();

    public readonly List<RichTextTableAlign> Alignments = new();
}
