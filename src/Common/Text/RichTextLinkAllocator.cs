/*
 * Hands out numeric ids for web link URLs from 900000 to 999999, giving each trimmed URL one id
 * and skipping any id already reserved. Static checks tell which range an id falls in: web, tech,
 * recipe or achievement.
 */
using System;
using System.Collections.Generic;

namespace DallaTor.Common.Text;

public sealed class RichTextLink
{
    public int Id;

    public string Url;

    public string Text;
}

public sealed class RichTextLinkAllocator
{
    public const int WebMin = 900_000;

    public const int WebMax = 999_999;

    private readonly Dictionary<string, int> _urlToId = new(StringComparer.Ordinal);

    private readonly HashSet<int> _used = new();

    private int _next = WebMin;

    public int Allocate(string url)
    {
        if (string.IsNullOrEmpty(url)) return 0;
        var key = url.Trim();
        if (key.Length == 0) return 0;
        // A URL seen before gets its first id back. Keys are compared exactly, after trimming.
        if (_urlToId.TryGetValue(key, out var id)) return id;
        while (_next <= WebMax && _used.Contains(_next)) _next++;
        // Returns 0 once the range is used up. 0 is also returned for empty input.
        if (_next > WebMax) return 0;
        id = _next++;
        _urlToId[key] = id;
        _used.Add(id);
        return id;
    }

    public void Reserve(int id)
    {
        // Ids below WebMin are recorded, but Allocate never scans that low.
        if (id is >= 1 and <= WebMax) _used.Add(id);
    }

    public static bool IsWebId(int id) => id is >= WebMin and <= WebMax;

    public static bool IsTechLinkId(int id) => id is >= 1_000 and <= 9_999;

    public static bool IsRecipeLinkId(int id) => id is >= 10_000 and <= 19_999;

    public static bool IsAchievementLinkId(int id) => id is >= 20_000 and <= 21_000;
}
