/*
 * Holds a rich-text conversion's output: rich and plain strings, flags for what was found or
 * truncated, and the collected links.
 */
using System.Collections.Generic;

namespace DallaTor.Common.Text
{
    public sealed class RichTextResult
    {
        public bool HasLinks;
        public bool HasTechLinks, HasRecipeLinks, HasAchievementLinks, HasEntityLinks, HasCheckBoxes, Truncated;

        /// <summary>
        /// True when any of the four game-link flags is set; HasLinks is not part of this check.
        /// </summary>
        public bool HasGameLinks => HasTechLinks || HasRecipeLinks || HasAchievementLinks || HasEntityLinks;
        public string Rich = string.Empty;
        public string Plain = string.Empty;

        public readonly List<RichTextLink> Links = new List<RichTextLink>();
    }
}
