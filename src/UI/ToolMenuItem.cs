/*
 * A tool menu entry with a name, label and description, tested against a search query.
 */
using System;

namespace DallaTor.UI;

internal sealed class ToolMenuItem
{
    public string Name;
    public string Label;
    public string Description;
    public bool Debuggable = true;

    public bool Matches(string query)
    {
        // A null or empty query matches every item.
        if (string.IsNullOrEmpty(query))
            return true;
        // Each field is a case-insensitive substring match, and null fields are skipped.
        if (Name != null && Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (Label != null && Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (Description != null && Description.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return false;
    }
}
