/*
 * A menu entry with search: a case-insensitive substring match over name, label and description,
 * where a null or empty query matches everything.
 */
using System;

namespace DallaTor.UI
{
    internal sealed class ToolMenuItem
    {
        public string? Name;
        public string? Label;
        public string? Description;

        /// <summary>
        /// Null fields are skipped. Unlike the settings page, the query is not trimmed.
        /// </summary>
        public bool Matches(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return true;
            }
            if (Name != null && Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (Label != null && Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (Description != null && Description.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }
    }
}
