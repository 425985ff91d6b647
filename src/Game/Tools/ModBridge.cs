/*
 * Reads the BepInEx chainloader's plugin table and presents it to the model. AllPlugins lists
 * every loaded plugin except this one, sorted by GUID. Plugins narrows that to the ones ModPolicy
 * has enabled; Enabled, Find, Snapshot, Extensions and the list tool work from it, while FindAny
 * and IdFor use the full list. Config entries are gathered in a stable section/key order and
 * converted to and from JSON and text. Short ids come from GUID slugs and are cached in _ids with
 * _idsCount, and both are rebuilt when the number of loaded plugins changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using DallaTor.Common;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Game.Tools
{
    // 把 BepInEx 的 mod 暴露给 AI 的桥：列出插件、读取配置项、给出短 id。
    internal static class ModBridge
    {
        // 排除自己。
        internal const string SelfGuid = "dallator";

        // GUID → 短 id 的缓存。
        private static Dictionary<string, string> _ids;

        // 没有启用的 mod 时不可用。
        internal static bool Enabled
        {
            // Recomputed on each read by rebuilding both plugin lists, so it reflects the current
            // settings.
            get { return Plugins().Count > 0; }
        }

        internal static void RequireEnabled()
        {
            if (!Enabled)
            {
                throw new InvalidOperationException("没有启用任何其他 mod（在 设置 → 工具 → mod 里开启要交给 AI 的插件）");
            }
        }

        // 全部已加载插件（不含自己），按 GUID 排序确保 id 稳定。
        internal static List<PluginInfo> AllPlugins()
        {
            var list = new List<PluginInfo>();
            // Entries with no info or metadata are skipped, and the self GUID is excluded
            // case-insensitively.
            foreach (var kv in Chainloader.PluginInfos)
            {
                var info = kv.Value;
                if (info?.Metadata == null)
                {
                    continue;
                }

                if (string.Equals(info.Metadata.GUID, SelfGuid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                list.Add(info);
            }

            // Sorting by GUID, case-insensitively and with null treated as empty, fixes the order
            // in which IdFor hands out suffixes.
            list.Sort((a, b) => string.Compare(a.Metadata.GUID ?? string.Empty, b.Metadata.GUID ?? string.Empty, StringComparison.OrdinalIgnoreCase));

            return list;
        }

        // 设置 → 工具 → mod 里开启的插件。
        internal static List<PluginInfo> Plugins()
        {
            var list = new List<PluginInfo>();
            foreach (var info in AllPlugins())
            {
                // Each GUID is checked against ModPolicy, and the sorted order of AllPlugins is
                // kept.
                if (ModPolicy.IsEnabled(info.Metadata.GUID))
                {
                    list.Add(info);
                }
            }

            return list;
        }

        // 按 GUID 查插件，大小写不敏感。只查启用的；不论启用与否用 FindAny。
        internal static PluginInfo Find(string guid)
        {
            if (string.IsNullOrWhiteSpace(guid))
            {
                return null;
            }

            // The argument is trimmed, so " com.x " matches "com.x"; the first match in sorted
            // order is returned.
            var key = guid.Trim();
            foreach (var info in Plugins())
            {
                if (string.Equals(info.Metadata.GUID, key, StringComparison.OrdinalIgnoreCase))
                {
                    return info;
                }
            }

            return null;
        }

        // 不管启用与否都能查到。
        internal static PluginInfo FindAny(string guid)
        {
            if (string.IsNullOrWhiteSpace(guid))
            {
                return null;
            }

            var key = guid.Trim();
            foreach (var info in AllPlugins())
            {
                if (string.Equals(info.Metadata.GUID, key, StringComparison.OrdinalIgnoreCase))
                {
                    return info;
                }
            }

            return null;
        }

        // 启用的插件、各自的配置项数与适配器工具名拼成的签名。
        internal static string Snapshot()
        {
            // Appends "guid|entryCount|tool1,tool2,;" for each enabled plugin; a plugin "a.b" with
            // 3 entries and one tool "give" gives "a.b|3|give,;". A change in the enabled set, in
            // an entry count or in a tool list changes the string.
            var sb = new StringBuilder();
            foreach (var info in Plugins())
            {
                var guid = info.Metadata.GUID ?? string.Empty;
                sb.Append(guid).Append('|');
                sb.Append(Entries(info).Count).Append('|');
                foreach (var t in ModManifest.ToolsFor(guid))
                {
                    sb.Append(t.Name).Append(',');   // 适配器工具表本身是一种"状态"
                }

                sb.Append(';');
            }

            return sb.ToString();
        }

        // 该插件声明的全部配置项，稳定排序。
        internal static List<ConfigEntryBase> Entries(PluginInfo info)
        {
            var list = new List<ConfigEntryBase>();
            // A plugin with no loaded instance or no config yields an empty list, and entries
            // without a definition are dropped.
            var config = info?.Instance?.Config;
            if (config == null)
            {
                return list;
            }

            foreach (var entry in config.GetConfigEntries())
            {
                if (entry?.Definition == null)
                {
                    continue;
                }

                list.Add(entry);
            }

            // Entries are sorted by section and then key, both case-insensitive, so callers see
            // the same order on each call.
            list.Sort((a, b) =>
            {
                var section = string.Compare(a.Definition.Section ?? string.Empty, b.Definition.Section ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                return section != 0 ? section : string.Compare(a.Definition.Key ?? string.Empty, b.Definition.Key ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            });

            return list;
        }

        // 按节与键匹配，大小写不敏感。节为 null 表示只用键。
        internal static ConfigEntryBase FindEntry(PluginInfo info, string section, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // The trimmed key must match. A null section matches any section, so when the same key
            // exists in two sections the one that sorts first wins; pass the section to pick a
            // specific entry.
            foreach (var entry in Entries(info))
            {
                if (!string.Equals(entry.Definition.Key, key.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (section != null && !string.Equals(entry.Definition.Section, section.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return entry;
            }

            return null;
        }

        // bool/number/string；枚举按名字。其他类型给字符串表示。
        internal static JsonValue ValueJson(object value)
        {
            // float is widened to double and enums become their name. Other types, such as short,
            // decimal or custom types, fall back to Text.
            switch (value)
            {
                case null:
                    return JsonValue.Null;

                case bool b:
                    return JsonValue.Of(b);

                case int i:
                    return JsonValue.Of(i);

                case long l:
                    return JsonValue.Of(l);

                case float f:
                    return JsonValue.Of((double)f);

                case double d:
                    return JsonValue.Of(d);

                case string s:
                    return JsonValue.Of(s);

                case Enum e:
                    return JsonValue.Of(e.ToString());

                default:
                    return JsonValue.Of(Text(value));
            }
        }

        internal static string Text(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // bool is written in lowercase, where Convert.ToString would give "True". Everything
            // else uses the invariant culture, so 1.5 stays "1.5" under any locale.
            if (value is bool b)
            {
                return b ? "true" : "false";
            }

            if (value is Enum e)
            {
                return e.ToString();
            }

            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        // 把模型给的 JSON 值转成字符串（数值范围、枚举名大小写都由各 mod 自己校验）。
        internal static string InputText(JsonValue node)
        {
            // A null or JSON-null node gives an empty string, and arrays and objects throw below.
            if (node == null || node.IsNull)
            {
                return string.Empty;
            }

            switch (node.Kind)
            {
                case JsonKind.Bool:
                    return node.AsBool(false) ? "true" : "false";

                case JsonKind.String:
                    return node.AsString(string.Empty);

                case JsonKind.Number:
                    var d = node.AsDouble(0);

                    // 整数保持整数写法：读 int 类型条目时 "30.0" 会被当成失败。
                    return Math.Abs(d % 1) < double.Epsilon && Math.Abs(d) < 9e15 ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture) : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

                default:
                    throw new InvalidOperationException("value 必须是字符串、数字或布尔值");
            }
        }

        internal static string TypeName(Type type)
        {
            return type?.Name ?? "Unknown";
        }

        // 已启用 mod 的摘要（随快照下发），模型通过它看见装了什么 mod。
        internal static ExtensionSummary[] Extensions()
        {
            var list = new List<ExtensionSummary>();
            foreach (var info in Plugins())
            {
                var guid = info.Metadata.GUID ?? string.Empty;
                var tools = ModManifest.ToolsFor(guid);
                var summaries = new List<ExtensionToolSummary>();
                foreach (var tool in tools)
                {
                    summaries.Add(tool.ToSummary());
                }

                // Tools is null rather than an empty array when the plugin has no adapter tools,
                // and ConfigCount is 0 without a config.
                list.Add(new ExtensionSummary
                {
                    Id = ModBridge.IdFor(info),
                    Guid = guid,
                    Name = info.Metadata.Name ?? guid,
                    Version = info.Metadata.Version?.ToString() ?? string.Empty,
                    ConfigCount = info.Instance?.Config == null ? 0 : ModBridge.Entries(info).Count,
                    Tools = summaries.Count == 0 ? null : summaries.ToArray(),
                });
            }

            return list.ToArray();
        }

        // 短 id：GUID 的 Slug；与已有 id 碰撞时加数字后缀去重。插件数变化时重建缓存。
        internal static string IdFor(PluginInfo info)
        {
            // The map covers every loaded plugin, enabled or not, so ids stay the same when
            // settings are toggled. It is rebuilt only when _ids is null or the plugin count
            // differs from _idsCount. A GUID not in the map, such as the excluded self GUID, gets
            // its plain slug without dedupe.
            var plugins = AllPlugins();
            if (_ids == null || _idsCount != plugins.Count)
            {
                _ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _idsCount = plugins.Count;
                var taken = new HashSet<string>(StringComparer.Ordinal);
                // Walking the GUID-sorted list, the first plugin keeps the bare slug and later
                // ones get suffixes. "com.a.mod" and "com_a_mod" both slug to "com_a_mod";
                // "com.a.mod" sorts first, and the other becomes "com_a_mod_2".
                foreach (var p in plugins)
                {
                    var guid = p.Metadata.GUID ?? string.Empty;
                    _ids[guid] = ModBridge.UniqueId(ModBridge.Slug(guid), taken);
                }
            }

            var key = info.Metadata.GUID ?? string.Empty;
            if (!_ids.TryGetValue(key, out var value))
            {
                return ModBridge.Slug(key);
            }

            return value;
        }

        // 小写字母和数字保留，其余连续字符折成一个 "_"，最长 20 字；结果为空则回退到 "mod"。
        internal static string Slug(string guid)
        {
            var sb = new StringBuilder();
            // Input is lowercased first, and only ASCII a-z and 0-9 are kept. Any run of other
            // characters becomes one "_", and none is added at the start, so "com.Example.MyMod"
            // gives "com_example_mymod".
            var text = (guid ?? string.Empty).ToLowerInvariant();
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                }
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_')
                {
                    sb.Append('_');
                }

                // Scanning stops once 20 characters are built, and a trailing "_" is trimmed
                // afterwards.
                if (sb.Length >= 20)
                {
                    break;
                }
            }

            var value = sb.ToString().Trim('_');
            return value.Length == 0 ? "mod" : value;
        }

        private static string UniqueId(string slug, HashSet<string> used)
        {
            var candidate = slug;
            var suffix = 2;
            // Tries slug, then slug_2, slug_3 and so on until used accepts one. When slug plus
            // tail would exceed 24 characters the slug is cut; a 20-character slug with "_1000" is
            // cut to 19.
            while (!used.Add(candidate))
            {
                var tail = "_" + suffix++;

                candidate = (slug.Length + tail.Length > 24 ? slug.Substring(0, 24 - tail.Length) : slug) + tail;
            }

            return candidate;
        }

        internal static string AssemblyName(PluginInfo info)
        {
            try
            {
                // Prefers the instance's assembly name. Any exception there is swallowed and the
                // plugin file name without extension is used instead, or an empty string if there
                // is no location.
                var name = info?.Instance?.GetType().Assembly.GetName().Name;
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            catch
            {
            }

            var location = info?.Location;

            return string.IsNullOrEmpty(location) ? string.Empty : System.IO.Path.GetFileNameWithoutExtension(location);
        }

        internal static JsonValue EntryJson(ConfigEntryBase entry)
        {
            var node = JsonValue.NewObject();
            // description is omitted when null, value and default go through ValueJson, and type
            // is the setting type's short name.
            node.Set("section", entry.Definition.Section ?? string.Empty);
            node.Set("key", entry.Definition.Key ?? string.Empty);
            node.Set("type", ModBridge.TypeName(entry.SettingType));
            node.Set("value", ModBridge.ValueJson(entry.BoxedValue));
            node.Set("default", ModBridge.ValueJson(entry.DefaultValue));
            node.SetIfNotNull("description", entry.Description.Description);

            return node;
        }

        /// <summary>
        /// Paired with _ids: it holds the plugin count the map was built for, and -1 means not
        /// built.
        /// </summary>
        private static int _idsCount = -1;
    }

    // 列出已启用的 BepInEx 插件（除自己）。
    internal sealed class ModsListTool : IGameToolHandler
    {
        public string Name { get { return "mods_list"; } }
        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // Build, including its RequireEnabled check, runs through the returned OneShotJob
            // rather than inside Start.
            return new OneShotJob(Build);
        }

        private static GameToolJobResult Build()
        {
            ModBridge.RequireEnabled();
            var mods = JsonValue.NewArray();
            foreach (var info in ModBridge.Plugins())
            {
                var item = JsonValue.NewObject();
                var guid = info.Metadata.GUID ?? string.Empty;
                var adapter = ModManifest.StatusFor(guid);
                item.Set("guid", guid);
                item.Set("id", ModBridge.IdFor(info));
                item.Set("name", info.Metadata.Name ?? string.Empty);
                item.Set("version", info.Metadata.Version?.ToString() ?? string.Empty);
                item.Set("assembly", ModBridge.AssemblyName(info));
                item.Set("configCount", info.Instance?.Config == null ? 0 : ModBridge.Entries(info).Count);
                // loadFailed is true when the plugin has no instance; such plugins also report
                // configCount 0.
                item.Set("loadFailed", info.Instance == null);
                // The adapter status comes from ModManifest.StatusFor and is reported through
                // KindName together with its tool count.
                item.Set("adapter", ModAdapters.KindName(adapter.Kind));
                item.Set("adapterTools", adapter.ToolCount);
                mods.Add(item);
            }

            var result = JsonValue.NewObject();
            result.Set("mods", mods);
            result.Set("count", mods.Count);
            result.Set("display", "已启用 " + mods.Count + " 个第三方插件");

            return new GameToolJobResult { Data = result };
        }
    }
}
