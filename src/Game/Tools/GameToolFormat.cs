/*
 * Shared helpers that tool handlers use to read request arguments and to turn game data into
 * JSON-ready values. They cover paging numbers, prototype names, inline icon tags, unit
 * conversions, rounding, and readable power and time strings. Locations are given as star, planet,
 * latitude, longitude and altitude rather than raw vectors. Location and PositionFromLatLon share
 * one axis convention, so each converts back into the other, and TryReadPoint accepts that form on
 * input. Name and icon lookups swallow exceptions and fall back to an id string or an empty tag,
 * while ResolvePlanetStrict reports bad input by throwing ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    internal static class GameToolFormat
    {
        /// <summary>
        /// A missing offset reads as 0, and negative values are raised to 0.
        /// </summary>
        public static int Offset(Common.Json.JsonValue args)
        {
            return Math.Max(0, args["offset"].AsInt(0));
        }

        /// <summary>
        /// A missing, zero or negative limit becomes the fallback, and the result is capped at max.
        /// With fallback 40, a limit of 500 yields 100 and a limit of -3 yields 40.
        /// </summary>
        public static int Limit(Common.Json.JsonValue args, int fallback, int max = 100)
        {
            int value = args["limit"].AsInt(fallback);
            if (value <= 0)
            {
                value = fallback;
            }
            return Math.Min(value, max);
        }

        /// <summary>
        /// Any lookup failure or blank name falls back to "#" plus the id, e.g. "#1101", so the
        /// label is never empty.
        /// </summary>
        public static string ItemName(int id)
        {
            try
            {
                ItemProto item = LDB.items.Select(id);
                if (item != null && !string.IsNullOrEmpty(item.name))
                {
                    return item.name;
                }
            }
            catch
            {
            }
            return "#" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string TechName(int id)
        {
            try
            {
                TechProto tech = LDB.techs.Select(id);
                if (tech != null && !string.IsNullOrEmpty(tech.name))
                {
                    return tech.name;
                }
            }
            catch
            {
            }
            return "#" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same fallback pattern as ItemName, except the enum member name is returned instead of
        /// "#id".
        /// </summary>
        public static string VeinName(EVeinType type)
        {
            try
            {
                VeinProto vein = LDB.veins.Select((int)type);
                if (vein != null && !string.IsNullOrEmpty(vein.name))
                {
                    return vein.name;
                }
            }
            catch
            {
            }
            return type.ToString();
        }

        // 客户端游戏图标风格：只用官方 GeneralIconMapping 中实际存在的 <icon=tag> 图集标签
        private static UnityEngine.UI.Youthcat.TextIconMapping _iconMapSource;
        private static HashSet<string> _renderableIconTags;

        /// <summary>只有客户端自己 TextIconMapping 中登记的 tag 才可作为 uGUI 行内图标。</summary>
        public static bool IsRenderableIconTag(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return false;
            }
            try
            {
                UnityEngine.UI.Youthcat.TextIconMapping mapping =
                    Configs.builtin != null ? Configs.builtin.generalIconMapping : null;
                if (mapping == null || mapping.iconMappings == null || mapping.iconMappings.Length == 0)
                {
                    return false;
                }
                // The set is rebuilt only when the mapping object changes by reference. It ignores
                // case, so "Iron" and "iron" hit the same entry.
                if (!ReferenceEquals(mapping, _iconMapSource) || _renderableIconTags == null)
                {
                    HashSet<string> tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (UnityEngine.UI.Youthcat.TextIconMapping.IconConfig config in mapping.iconMappings)
                    {
                        if (config != null && !string.IsNullOrEmpty(config.tag))
                        {
                            tags.Add(config.tag);
                        }
                    }
                    _iconMapSource = mapping;
                    _renderableIconTags = tags;
                }
                return _renderableIconTags.Contains(tag);
            }
            catch
            {
                // Any failure while reading the configuration counts as not renderable.
                return false;
            }
        }

        /// <summary>物品图标 tag；缺失或不在官方图集映射表中时返回空（客户端映射表权威）。</summary>
        public static string ItemIconTag(int id)
        {
            try
            {
                ItemProto item = LDB.items.Select(id);
                if (item != null && IsRenderableIconTag(item.IconTag))
                {
                    return item.IconTag;
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Same as ItemIconTag: a tag absent from the mapping yields an empty string rather than
        /// the tag itself.
        /// </summary>
        public static string TechIconTag(int id)
        {
            try
            {
                TechProto tech = LDB.techs.Select(id);
                if (tech != null && IsRenderableIconTag(tech.IconTag))
                {
                    return tech.IconTag;
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        public static string VeinIconTag(EVeinType type)
        {
            try
            {
                VeinProto vein = LDB.veins.Select((int)type);
                if (vein != null && IsRenderableIconTag(vein.IconTag))
                {
                    return vein.IconTag;
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        public static double Kw(long perTick)
        {
            // Multiplies the per-tick value by 60 and divides by 1000, so 500 per tick gives 30.
            return perTick * 60.0 / 1000.0;
        }

        public static double Kwh(long joules)
        {
            // 3.6e6 joules make one kilowatt-hour, so 7.2e6 gives 2.
            return joules / 3.6e6;
        }

        public static double Round(double value, int digits = 1)
        {
            // NaN and infinities become 0. Other values round half away from zero, so 2.5 at 0
            // digits gives 3 rather than the banker's 2.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        public static string PowerDisplay(double kw)
        {
            // Switches to MW at an absolute 1000 kW, so negatives scale too: 1234.5 gives "1.23
            // MW" and -1500 gives "-1.5 MW".
            if (Math.Abs(kw) >= 1000.0)
            {
                return (kw / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " MW";
            }
            return kw.ToString("0.#", CultureInfo.InvariantCulture) + " kW";
        }

        public static string TimeDisplay(double seconds)
        {
            // Negative durations are shown as "0s".
            if (seconds < 0)
            {
                seconds = 0;
            }
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            // From an hour up, minutes are zero-padded and seconds dropped (3725 → "1h02m"). From
            // a minute up, seconds are padded (125 → "2m05s"). Otherwise whole seconds are
            // truncated (59.9 → "59s").
            if (time.TotalHours >= 1.0)
            {
                return ((int)time.TotalHours).ToString(CultureInfo.InvariantCulture) + "h"
                    + time.Minutes.ToString("00", CultureInfo.InvariantCulture) + "m";
            }
            if (time.TotalMinutes >= 1.0)
            {
                return ((int)time.TotalMinutes).ToString(CultureInfo.InvariantCulture) + "m"
                    + time.Seconds.ToString("00", CultureInfo.InvariantCulture) + "s";
            }
            return ((int)time.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "s";
        }

        public static Common.Json.JsonValue Vec3(Vector3 value)
        {
            // Each component is rounded to one decimal place.
            Common.Json.JsonValue obj = Common.Json.JsonValue.NewObject();
            obj.Set("x", Round(value.x, 1));
            obj.Set("y", Round(value.y, 1));
            obj.Set("z", Round(value.z, 1));
            return obj;
        }

        /// <summary>
        /// 位置从不暴露成 Unity 直角坐标（模型看不懂轴向，也会被误读为"坐标"）：
        /// 只给 星球/星系/经度/纬度/高度，附带客户端 Maths.GetLatitudeLongitude 的度分秒原文。
        /// </summary>
        public static Common.Json.JsonValue Location(PlanetData planet, Vector3 pos)
        {
            Common.Json.JsonValue obj = Common.Json.JsonValue.NewObject();
            // Without a planet, only zeroed latitude, longitude and altitude are emitted, with no
            // star or planet fields.
            if (planet == null)
            {
                obj.Set("latitude", 0.0);
                obj.Set("longitude", 0.0);
                obj.Set("altitude", 0.0);
                return obj;
            }
            StarData star = planet.star;
            obj.Set("starId", star != null ? star.id : 0);
            obj.Set("starName", star != null ? (star.displayName ?? string.Empty) : string.Empty);
            obj.Set("planetId", planet.id);
            obj.Set("planetName", planet.displayName ?? string.Empty);
            // A near-zero vector has no direction, so straight up is used instead, which reads as
            // latitude 90.
            Vector3 dir = pos.sqrMagnitude > 1e-6f ? pos.normalized : Vector3.up;
            float latitude = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Longitude is measured from the -z axis toward +x. A point at (0, 0, -r) gives
            // latitude 0, longitude 0, and (r, 0, 0) gives longitude 90.
            float longitude = Mathf.Atan2(dir.x, -dir.z) * Mathf.Rad2Deg;
            obj.Set("latitude", Round(latitude, 3));
            obj.Set("longitude", Round(longitude, 3));
            // Altitude is the distance from the planet centre minus realRadius, so a point on the
            // surface reads 0.
            obj.Set("altitude", Round(pos.magnitude - planet.realRadius, 1));
            try
            {
                int latDeg, latMin, lonDeg, lonMin;
                bool isN, isS, isW, isE;
                // The degree and minute text comes from Maths.GetLatitudeLongitude. A hemisphere
                // letter is left off when neither of its two flags is set.
                Maths.GetLatitudeLongitude(pos, out latDeg, out latMin, out lonDeg, out lonMin,
                    out isN, out isS, out isW, out isE);
                obj.Set("latitudeText", latDeg.ToString("00", CultureInfo.InvariantCulture) + "°"
                    + latMin.ToString("00", CultureInfo.InvariantCulture) + "′" + (isN ? "N" : (isS ? "S" : "")));
                obj.Set("longitudeText", lonDeg.ToString("000", CultureInfo.InvariantCulture) + "°"
                    + lonMin.ToString("00", CultureInfo.InvariantCulture) + "′" + (isE ? "E" : (isW ? "W" : "")));
            }
            catch
            {
                // 度分秒换算失败时只保留小数度经纬度
            }
            return obj;
        }

        /// <summary>从原版经纬度（高度可缺省=行星半径表面）换算出行星局部坐标。</summary>
        public static Vector3 PositionFromLatLon(PlanetData planet, double latitude, double longitude, double altitude)
        {
            // Inverse of the angle formulas in Location: latitude 0, longitude 90, altitude 0 on a
            // radius-200 planet gives (200, 0, 0). With a null planet, the radius is just the
            // altitude.
            double lat = latitude * Mathf.Deg2Rad;
            double lon = longitude * Mathf.Deg2Rad;
            float radius = (planet != null ? planet.realRadius : 0f) + (float)altitude;
            float x = Mathf.Cos((float)lat) * Mathf.Sin((float)lon);
            float y = Mathf.Sin((float)lat);
            float z = -Mathf.Cos((float)lat) * Mathf.Cos((float)lon);
            return new Vector3(x, y, z) * radius;
        }

        public static void SetLocation(Common.Json.JsonValue obj, PlanetData planet, Vector3 pos, string key = "location")
        {
            // A null target object is ignored rather than throwing.
            if (obj == null)
            {
                return;
            }
            obj.Set(key, Location(planet, pos));
        }

        // ---- 输入侧：位置优先认 星球+经纬度(+高度) ----

        public static bool TryReadPoint(PlanetData planet, Common.Json.JsonValue obj, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (obj == null || !obj.IsObject)
            {
                return false;
            }
            Common.Json.JsonValue lat = obj["latitude"];
            Common.Json.JsonValue lon = obj["longitude"];
            // Latitude and longitude take precedence over x/y/z whenever both are present and
            // non-null. A missing altitude means 0, i.e. on the surface.
            if (lat != null && lon != null && !lat.IsNull && !lon.IsNull)
            {
                double altitude = obj["altitude"] != null ? obj["altitude"].AsDouble(0.0) : 0.0;
                pos = PositionFromLatLon(planet, lat.AsDouble(0.0), lon.AsDouble(0.0), altitude);
                return true;
            }
            // 没有经纬度时回退读取 XYZ
            Common.Json.JsonValue x = obj["x"];
            Common.Json.JsonValue y = obj["y"];
            Common.Json.JsonValue z = obj["z"];
            if (x == null || y == null || z == null || x.IsNull || y.IsNull || z.IsNull)
            {
                return false;
            }
            // Raw coordinates are used as given, with no conversion, and all three of x, y and z
            // are required.
            pos = new Vector3((float)x.AsDouble(0.0), (float)y.AsDouble(0.0), (float)z.AsDouble(0.0));
            return true;
        }

        public static PlanetData ResolvePlanet(Common.Json.JsonValue args)
        {
            // Lenient variant: a missing, non-positive or unknown planetId falls back to the local
            // planet, which may itself be null. Any exception also yields null.
            int planetId = args["planetId"].AsInt(0);
            try
            {
                if (planetId > 0 && GameMain.data != null && GameMain.data.galaxy != null)
                {
                    PlanetData planet = GameMain.data.galaxy.PlanetById(planetId);
                    if (planet != null)
                    {
                        return planet;
                    }
                }
                return GameMain.data != null ? GameMain.data.localPlanet : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>不带 planetId -> 当前本地行星；带 planetId -> 必须存在，否则报"行星不存在"。</summary>
        public static PlanetData ResolvePlanetStrict(Common.Json.JsonValue args)
        {
            Common.Json.JsonValue raw = args["planetId"];
            // Strict variant: a planetId that is present must be positive and must exist. When
            // planetId is absent, a local planet must be loaded. Each failure is an
            // ArgumentException.
            if (raw != null && !raw.IsNull)
            {
                int id = raw.AsInt(0);
                if (id <= 0)
                {
                    throw new ArgumentException("planetId 必须是正整数");
                }
                GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : null;
                PlanetData planet = galaxy != null ? galaxy.PlanetById(id) : null;
                if (planet == null)
                {
                    throw new ArgumentException("行星 #" + id.ToString(CultureInfo.InvariantCulture) + " 不存在");
                }
                return planet;
            }
            PlanetData local = GameMain.data != null ? GameMain.data.localPlanet : null;
            if (local == null)
            {
                throw new ArgumentException("当前没有载入行星");
            }
            return local;
        }

        /// <summary>当前星球能量满足百分比% = 已供给能量/总需求能量，按行星电力网络汇总。</summary>
        public static double PowerSatisfactionPct(PlanetFactory factory)
        {
            if (factory == null || factory.powerSystem == null)
            {
                return 0;
            }
            long required = 0;
            long served = 0;
            PowerSystem power = factory.powerSystem;
            PowerNetwork[] nets = power.netPool;
            if (nets == null)
            {
                return 0;
            }
            // Index 0 is skipped, and the scan stops at netCursor or the array end, whichever
            // comes first. Negative readings are clamped to 0 before being added.
            for (int i = 1; i < power.netCursor && i < nets.Length; i++)
            {
                PowerNetwork net = nets[i];
                if (net == null)
                {
                    continue;
                }
                required += Math.Max(0L, net.energyRequired);
                served += Math.Max(0L, net.energyServed);
            }
            if (required <= 0)
            {
                // 总需求 0（无用电机器）-> 视为不缺电力
                return 100;
            }
            // Served over required as a percentage: 150 served against 200 required gives 75.
            return served * 100.0 / required;
        }
    }
}
