/*
 * Holds caller-supplied lookups that turn tech tags, recipe tags and achievement keys into link
 * ids. Also holds a conversion result: rich and plain text, link and checkbox flags, and the
 * collected links.
 */
using System;

namespace DallaTor.Common.Text;

public sealed class RichTextLinkResolvers
{
    public Func<string, int> TechTag;

    public Func<string, int> RecipeTag;

    public Func<string, int> AchievementKey;
}

public sealed class RichTextResult
{
    public string Rich = string.Empty;

    public string Plain = string.Empty;

    public bool HasLinks;

    public bool HasTechLinks;

    public bool HasRecipeLinks;

    public bool HasAchievementLinks;

    public bool HasGameLinks => HasTechLinks || HasRecipeLinks || HasAchievementLinks;

    public bool HasCheckBoxes;

    public bool Truncated;

    public readonly System.Collections.Generic.List<RichTextLink> Links = new();
}
