/*
 * Static helpers shared by the game tools. They read paging arguments from a JSON request, turn
 * item, tech and vein ids into display names and icon tags, convert per-tick energy and joules to
 * kW and kWh, round and format numbers and durations, pick a planet, and compute a power
 * satisfaction percentage. All three icon-tag helpers go through IsRenderableIconTag, which keeps
 * a static tag set cached against the icon mapping instance it was built from.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 对局工具共用的数值格式、名称、图标与分页工具。
    /// </summary>
    internal static class GameToolFormat
    {
        /// <summary>
        /// The mapping instance the cached tag set was built from; compared by reference so a new
        /// mapping object triggers a rebuild.
        /// </summary>
        private static UnityEngine.UI.Youthcat.TextIconMapping _iconMapSource;
        /// <summary>
        /// Tags registered in _iconMapSource, compared case-insensitively; null until the first
        /// successful build.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _renderableIconTags;

        public static int Offset(JsonValue args)
        {
            // A missing or negative offset becomes 0, so paging always starts at a valid index.
            return Math.Max(0, args["offset"].AsInt(0));
        }

        /// <summary>
        /// A missing, zero or negative limit falls back to the default, and the result is capped at
        /// max either way: limit 0 with fallback 40 gives 40, and limit 500 gives 100.
        /// </summary>
        public static int Limit(JsonValue args, int fallback, int max = 100)
        {
            int requested = args["limit"].AsInt(fallback);
            if (requested <= 0) requested = fallback;
            return Math.Min(requested, max);
        }

        public static string ItemName(int id)
        {
            try
            {
                ItemProto proto = LDB.items.Select(id);
                if (proto != null && !string.IsNullOrEmpty(proto.name))
                    return proto.name;
            }
            catch { }
            // Any lookup failure or a proto with no name gives "#" plus the id, so callers always
            // get a non-empty label, e.g. "#1001".
            return "#" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string TechName(int id)
        {
            try
            {
                TechProto proto = LDB.techs.Select(id);
                if (proto != null && !string.IsNullOrEmpty(proto.name))
                    return proto.name;
            }
            catch { }
            return "#" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string VeinName(EVeinType type)
        {
            try
            {
                VeinProto proto = LDB.veins.Select((int)type);
                if (proto != null && !string.IsNullOrEmpty(proto.name))
                    return proto.name;
            }
            catch { }
            // Unlike items and techs, an unnamed vein falls back to the enum member name.
            return type.ToString();
        }

        /// <summary>判断原版文本富文本里是否已注册对应图标。</summary>
        public static bool IsRenderableIconTag(string tag)
        {
            // Null or empty tags are never renderable, so protos without an icon tag give an empty
            // result.
            if (string.IsNullOrEmpty(tag)) return false;
            try
            {
                UnityEngine.UI.Youthcat.TextIconMapping mapping =
                    Configs.builtin != null ? Configs.builtin.generalIconMapping : null;
                // With no mapping or an empty one, nothing is renderable; the cache is left
                // untouched.
                if (mapping == null || mapping.iconMappings == null || mapping.iconMappings.Length == 0)
                    return false;
                // The set is rebuilt only when the mapping object changes or no set exists yet, so
                // repeated lookups cost one hash probe.
                if (!ReferenceEquals(mapping, _iconMapSource) || _renderableIconTags == null)
                {
                    System.Collections.Generic.HashSet<string> tags =
                        new System.Collections.Generic.HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);
                    foreach (UnityEngine.UI.Youthcat.TextIconMapping.IconConfig cfg in
                             mapping.iconMappings)
                    {
                        if (cfg != null && !string.IsNullOrEmpty(cfg.tag))
                            tags.Add(cfg.tag);
                    }
                    _iconMapSource = mapping;
                    _renderableIconTags = tags;
                }
                // Any exception while reading the mapping falls through to false.
                return _renderableIconTags.Contains(tag);
            }
            catch { return false; }
        }

        /// <summary>物品图标只在游戏的图标映射中存在时使用；否则返回空。</summary>
        public static string ItemIconTag(int id)
        {
            try
            {
                ItemProto proto = LDB.items.Select(id);
                // The proto's tag is returned only when the mapping registers it; otherwise the
                // empty string tells callers to show no icon.
                if (proto != null && IsRenderableIconTag(proto.IconTag))
                    return proto.IconTag;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>科技图标只在游戏的图标映射中存在时使用。</summary>
        public static string TechIconTag(int id)
        {
            try
            {
                TechProto proto = LDB.techs.Select(id);
                if (proto != null && IsRenderableIconTag(proto.IconTag))
                    return proto.IconTag;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>资源图标只在游戏的图标映射中存在时使用。</summary>
        public static string VeinIconTag(EVeinType type)
        {
            try
            {
                VeinProto proto = LDB.veins.Select((int)type);
                if (proto != null && IsRenderableIconTag(proto.IconTag))
                    return proto.IconTag;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Example: 5000 per tick × 60 = 300000 per second, / 1000 = 300 kW.
        /// </summary>
        public static double Kw(long perTick)
        {
            // 60 ticks/s；kW 按 W/1000。
            return perTick * 60.0 / 1000.0;
        }

        public static double Kwh(long joules)
        {
            // One kWh is 3.6e6 J, so 7.2e6 J gives 2 kWh.
            return joules / 3.6e6;
        }

        public static double Round(double value, int digits = 1)
        {
            // NaN and infinities become 0 so they never reach the JSON output; otherwise midpoints
            // round away from zero, e.g. 0.25 → 0.3 and -0.25 → -0.3.
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        public static string PowerDisplay(double kw)
        {
            // At 1000 kW or more the value is shown in MW with up to two decimals, e.g. 1500 →
            // "1.5 MW"; below that, 250.25 → "250.3 kW".
            if (Math.Abs(kw) >= 1000.0)
                return (kw / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " MW";
            return kw.ToString("0.#", CultureInfo.InvariantCulture) + " kW";
        }

        public static string TimeDisplay(double seconds)
        {
            // Negative input is treated as 0 so the output never starts with a minus sign.
            if (seconds < 0) seconds = 0;
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            // Examples: 3725 s → "1h02m", 75 s → "1m15s", 42.9 s → "42s"; smaller units are
            // truncated, not rounded.
            if (t.TotalHours >= 1)
                return ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + "h"
                    + t.Minutes.ToString("00", CultureInfo.InvariantCulture) + "m";
            if (t.TotalMinutes >= 1)
                return ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + "m"
                    + t.Seconds.ToString("00", CultureInfo.InvariantCulture) + "s";
            return ((int)t.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>游戏坐标保留一位小数，便于语音播报与诊断。</summary>
        public static JsonValue Vec3(UnityEngine.Vector3 value)
        {
            JsonValue o = JsonValue.NewObject();
            o.Set("x", Round(value.x, 1));
            o.Set("y", Round(value.y, 1));
            o.Set("z", Round(value.z, 1));
            return o;
        }

        public static PlanetData ResolvePlanet(JsonValue args)
        {
            // A positive planetId is looked up in the galaxy; zero, missing or unknown ids fall
            // back to the local planet, which can itself be null.
            int planetId = args["planetId"].AsInt(0);
            try
            {
                if (planetId > 0 && GameMain.data != null && GameMain.data.galaxy != null)
                {
                    PlanetData found = GameMain.data.galaxy.PlanetById(planetId);
                    if (found != null) return found;
                }
                return GameMain.data != null ? GameMain.data.localPlanet : null;
            }
            catch { return null; }
        }

        /// <summary>全电网所有电量缺口的加权满足比；无缺口时返回 100。</summary>
        public static double PowerSatisfactionPct(PlanetFactory factory)
        {
            // No factory or power system yields 0, while a loaded system with no demand yields
            // 100.
            if (factory == null || factory.powerSystem == null) return 0;
            long req = 0;
            long served = 0;
            PowerSystem ps = factory.powerSystem;
            PowerNetwork[] nets = ps.netPool;
            if (nets == null) return 0;
            // Networks are read from index 1 up to netCursor, bounded by the array length;
            // negative values are clamped to 0 before summing.
            for (int i = 1; i < ps.netCursor && i < nets.Length; i++)
            {
                PowerNetwork net = nets[i];
                if (net == null) continue;
                req += Math.Max(0L, net.energyRequired);
                served += Math.Max(0L, net.energyServed);
            }
            // Example: 200 required and 150 served across all nets gives 75.
            return req > 0 ? served * 100.0 / req : 100.0;
        }
    }
}
