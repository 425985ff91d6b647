/*
 * Three read-only tool handlers inspect a loaded BepInEx plugin chosen by its guid. One lists its
 * public static methods with simple parameter types, one pages through its config entries, and one
 * reads a single entry. Each Start wraps a private Build in a OneShotJob. Each Build first calls
 * ModBridge.RequireEnabled, then resolves the plugin through ModBridge.Find, throwing
 * InvalidOperationException when it is missing. ModInsight adds context to the method list: capped
 * sets of UI Text strings tied to the plugin, and config entry descriptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using DallaTor.Common.Json;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.Game.Tools
{
    // ---- mods_api_list：列出插件程序集中参数简单的公开静态方法 ----
    internal sealed class ModsApiListTool : IGameToolHandler
    {
        /// <summary>
        /// Cap on listed methods; reaching it stops both loops and marks the result truncated.
        /// </summary>
        private const int MaxMethods = 200;

        public string Name { get { return "mods_api_list"; } }

        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            ModBridge.RequireEnabled();
            var guid = args["guid"].AsString(null);
            var info = ModBridge.Find(guid) ?? throw new InvalidOperationException("找不到插件：" + (guid ?? "(空)"));
            // The assembly comes from the plugin's live instance, so a plugin with a null Instance
            // is reported as not loaded instead of being listed.
            var assembly = info.Instance?.GetType().Assembly ?? throw new InvalidOperationException("插件未成功加载：" + info.Metadata.GUID);

            var methods = JsonValue.NewArray();
            var count = 0;
            foreach (var type in assembly.GetTypes())
            {
                // Keeps public top-level types and types whose own nested visibility is public.
                if (!type.IsPublic && !type.IsNestedPublic) continue;
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // IsSpecialName filters property and event accessors and operators; open
                    // generic methods are skipped too.
                    if (method.IsSpecialName || method.IsGenericMethodDefinition) continue;
                    var parameters = method.GetParameters();
                    // Methods with more than six parameters are dropped, as are any with a
                    // parameter that fails IsSimple; a parameterless method passes both checks.
                    if (parameters.Length > 6) continue;
                    var simple = true;
                    foreach (var parameter in parameters)
                    {
                        if (!IsSimple(parameter.ParameterType))
                        {
                            simple = false;
                            break;
                        }
                    }
                    if (!simple) continue;
                    var item = JsonValue.NewObject();
                    item.Set("type", type.FullName ?? type.Name);
                    item.Set("method", method.Name);
                    var list = JsonValue.NewArray();
                    foreach (var parameter in parameters)
                    {
                        // Uses the short CLR type name, so an int parameter named count becomes
                        // "Int32 count".
                        list.Add(parameter.ParameterType.Name + " " + parameter.Name);
                    }
                    item.Set("parameters", list);
                    // Also the short name, so a void method reports "Void".
                    item.Set("returns", method.ReturnType.Name);
                    methods.Add(item);
                    // The pre-increment counts this method first, so the 200th method is still
                    // added before the inner loop breaks; the outer check then stops scanning
                    // further types.
                    if (++count >= MaxMethods) break;
                }
                if (count >= MaxMethods) break;
            }

            var texts = ModInsight.UiTexts(info, ModInsight.MaxTexts);
            var hints = ModInsight.ConfigHints(info, ModInsight.MaxHints);
            var truncated = count >= MaxMethods;
            var data = JsonValue.NewObject();
            data.Set("guid", info.Metadata.GUID ?? string.Empty);
            data.Set("methods", methods);
            data.Set("count", count);
            data.Set("uiTexts", texts);
            data.Set("configHints", hints);
            data.Set("truncated", truncated);
            // With 3 methods, 10 texts and 2 hints and no truncation this gives "列出 3 个可调用方法 · 10
            // 条界面文字 · 2 条配置说明".
            data.Set("display", string.Format("列出 {0} 个可调用方法 · {1} 条界面文字 · {2} 条配置说明", count, texts.Count, hints.Count)
                + (truncated ? "（已截断）" : string.Empty));
            return new GameToolJobResult { Data = data, Truncated = truncated };
        }

        /// <summary>
        /// Only these six exact types and enums count; nullable types, arrays and other structs do
        /// not.
        /// </summary>
        private static bool IsSimple(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
                || type == typeof(float) || type == typeof(double) || type.IsEnum;
        }
    }

    // ---- mods_config_list：分页列出插件配置项 ----
    internal sealed class ModsConfigListTool : IGameToolHandler
    {
        private const int DefaultLimit = 50;
        private const int MaxLimit = 200;

        public string Name { get { return "mods_config_list"; } }

        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            ModBridge.RequireEnabled();
            var guid = args["guid"].AsString(null);
            var info = ModBridge.Find(guid) ?? throw new InvalidOperationException("找不到插件：" + (guid ?? "(空)"));
            if (info.Instance == null) throw new InvalidOperationException("插件未成功加载：" + info.Metadata.GUID);
            var section = args["section"].AsString(null);
            var offset = Math.Max(0, args["offset"].AsInt(0));
            // A missing limit means 50; any value is forced into 1..200, and a negative offset
            // becomes 0.
            var limit = Math.Clamp(args["limit"].AsInt(DefaultLimit), 1, MaxLimit);

            var entries = JsonValue.NewArray();
            var total = 0;
            var shown = 0;
            foreach (var entry in ModBridge.Entries(info))
            {
                // A null section means every section; otherwise the trimmed argument is compared
                // case-insensitively with each entry's section.
                if (section != null && !string.Equals(entry.Definition.Section, section.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // total counts every matching entry, including those before and after the page,
                // while only positions offset to offset+limit-1 are added. Example: 30 matches,
                // offset 10, limit 5 gives entries 10–14 and total 30.
                if (total++ >= offset && shown < limit)
                {
                    entries.Add(ModBridge.EntryJson(entry));
                    shown++;
                }
            }

            var data = JsonValue.NewObject();
            data.Set("guid", info.Metadata.GUID ?? string.Empty);
            data.Set("name", info.Metadata.Name ?? string.Empty);
            data.Set("entries", entries);
            data.Set("total", total);
            data.Set("offset", offset);
            data.Set("limit", limit);
            // The shown range is one-based: offset 10 with 5 shown reads "11–15".
            data.Set("display", string.Format("{0}：{1} 个配置项（显示 {2}–{3}）", info.Metadata.Name, total, offset + 1, offset + shown));
            // True when matches remain past the page, e.g. 30 > 10 + 5; the flag is only written
            // into data when true.
            var truncated = total > offset + shown;
            if (truncated) data.Set("truncated", true);
            return new GameToolJobResult { Data = data, Truncated = truncated };
        }
    }

    // ---- mods_config_get：读取单个配置项 ----
    internal sealed class ModsConfigGetTool : IGameToolHandler
    {
        public string Name { get { return "mods_config_get"; } }

        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            ModBridge.RequireEnabled();
            var guid = args["guid"].AsString(null);
            var section = args["section"].AsString(null);
            var key = args["key"].AsString(null);
            var info = ModBridge.Find(guid) ?? throw new InvalidOperationException("找不到插件：" + (guid ?? "(空)"));
            // A null section appears as "*" and a null key as "(空)" in the error text.
            var entry = ModBridge.FindEntry(info, section, key) ?? throw new InvalidOperationException("找不到配置项：" + (section ?? "*") + "/" + (key ?? "(空)"));
            // Starts from ModBridge.EntryJson's object and adds the guid and a display of the form
            // "Name：Section/Key = value".
            var data = ModBridge.EntryJson(entry);
            data.Set("guid", info.Metadata.GUID ?? string.Empty);
            data.Set("display", info.Metadata.Name + "：" + entry.Definition.Section + "/" + entry.Definition.Key + " = " + ModBridge.Text(entry.BoxedValue));
            return new GameToolJobResult { Data = data };
        }
    }

    // 为模组工具提供共享读取：界面文字与配置说明。
    internal static class ModInsight
    {
        internal const int MaxTexts = 60;
        internal const int MaxHints = 40;

        /// <summary>
        /// Belongs checks at most the first 64 direct children of a canvas.
        /// </summary>
        private const int MaxChildScan = 64;
        /// <summary>
        /// After trimming, texts shorter than 2 or longer than 120 characters are dropped.
        /// </summary>
        private const int MaxTextLength = 120;

        // 可见界面上的文字，用于将意图翻译为配置项。
        internal static JsonValue UiTexts(PluginInfo info, int limit = MaxTexts)
        {
            var result = JsonValue.NewArray();
            // A null plugin or instance yields an empty array.
            var assembly = info?.Instance?.GetType().Assembly;
            if (assembly == null) return result;
            // seen removes repeated strings across all roots by ordinal comparison; roots holds
            // transform instance IDs so no transform is scanned as a root twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var roots = new HashSet<int>();

            // 由该模组自己的组件出发，向上追溯至多三层载体，收集其下的文字。
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
            {
                if (component == null || component.GetType().Assembly != assembly) continue;
                var node = component.transform;
                // Visits the component's own transform, its parent and its grandparent; each is
                // scanned with GetComponentsInChildren, so a higher level also covers the lower
                // ones.
                for (var depth = 0; depth < 3 && node != null; node = node.parent, depth++)
                {
                    // A transform already used as a root is skipped, but the walk still moves up
                    // to its parent.
                    if (!roots.Add(node.GetInstanceID())) continue;
                    Collect(node, seen, result, limit);
                    if (result.Count >= limit) return result;
                }
            }

            // 名称或组件归属于该模组的画布直接认领。
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
            {
                if (canvas == null || !Belongs(canvas, info, assembly)) continue;
                if (!roots.Add(canvas.transform.GetInstanceID())) continue;
                Collect(canvas.transform, seen, result, limit);
                if (result.Count >= limit) return result;
            }
            return result;
        }

        private static void Collect(Transform root, HashSet<string> seen, JsonValue result, int limit)
        {
            // Includes inactive children and the root itself.
            foreach (var text in root.GetComponentsInChildren<Text>(true))
            {
                if (text == null) continue;
                var value = (text.text ?? string.Empty).Trim();
                if (value.Length < 2 || value.Length > MaxTextLength) continue;
                // A string already collected from any root is not added again.
                if (!seen.Add(value)) continue;
                result.Add(value);
                if (result.Count >= limit) return;
            }
        }

        // 配置项说明：界面总用标识符显示配置项，而说明里才有用户的措辞。
        internal static JsonValue ConfigHints(PluginInfo info, int limit = MaxHints)
        {
            var result = JsonValue.NewArray();
            // Without a plugin instance or its Config the result is empty.
            if (info?.Instance?.Config == null) return result;
            foreach (var entry in ModBridge.Entries(info))
            {
                // Entries with a null or whitespace description are skipped and do not count
                // toward the limit.
                var description = entry.Description?.Description;
                if (string.IsNullOrWhiteSpace(description)) continue;
                var item = JsonValue.NewObject();
                item.Set("section", entry.Definition.Section ?? string.Empty);
                item.Set("key", entry.Definition.Key ?? string.Empty);
                item.Set("description", description.Trim());
                result.Add(item);
                if (result.Count >= limit) break;
            }
            return result;
        }

        /// <summary>
        /// Name checks come first: the canvas name, then its first 64 children's names, against the
        /// plugin's hints. Only after that does it look for a component from the plugin's assembly
        /// on the canvas object or on those same children.
        /// </summary>
        private static bool Belongs(Canvas canvas, PluginInfo info, Assembly assembly)
        {
            var hints = Hints(info, assembly);
            if (Matches(canvas.name, hints)) return true;
            var root = canvas.transform;
            var count = Math.Min(root.childCount, MaxChildScan);
            for (var i = 0; i < count; i++)
            {
                if (Matches(root.GetChild(i).name, hints)) return true;
            }
            if (HasAssembly(canvas.gameObject, assembly)) return true;
            for (var i = 0; i < count; i++)
            {
                if (HasAssembly(root.GetChild(i).gameObject, assembly)) return true;
            }
            return false;
        }

        /// <summary>
        /// Hints are the plugin name, GUID, assembly name and the plugin file name without
        /// extension, each normalized.
        /// </summary>
        private static List<string> Hints(PluginInfo info, Assembly assembly)
        {
            var hints = new List<string>();
            AddHint(hints, info?.Metadata?.Name);
            AddHint(hints, info?.Metadata?.GUID);
            AddHint(hints, assembly.GetName().Name);
            AddHint(hints, info?.Location == null ? null : System.IO.Path.GetFileNameWithoutExtension(info.Location));
            return hints;
        }

        private static void AddHint(List<string> hints, string value)
        {
            var normalized = Normalize(value);
            // Normalized hints shorter than 3 characters and duplicates are dropped.
            if (normalized.Length >= 3 && !hints.Contains(normalized)) hints.Add(normalized);
        }

        private static bool Matches(string name, List<string> hints)
        {
            var normalized = Normalize(name);
            if (normalized.Length < 3) return false;
            foreach (var hint in hints)
            {
                // Either string may contain the other: a canvas named "FooMod Canvas" normalizes
                // to "foomodcanvas", which contains the hint "foomod".
                if (normalized.Contains(hint) || hint.Contains(normalized)) return true;
            }
            return false;
        }

        private static bool HasAssembly(GameObject go, Assembly assembly)
        {
            foreach (var component in go.GetComponents<Component>())
            {
                if (component != null && component.GetType().Assembly == assembly) return true;
            }
            return false;
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only ASCII letters and digits, so
        /// "Foo-Bar 2" becomes "foobar2"; null or empty gives "".
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var builder = new StringBuilder(value.Length);
            var lower = value.ToLowerInvariant();
            for (var i = 0; i < lower.Length; i++)
            {
                var c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
