/*
 * Builds and serves the registry of plugin tools declared in tools.json manifests. EnsureLoaded
 * walks each plugin with a GUID once. For each one it picks an external, bundled or built-in
 * manifest, checks the plugin's version range, filters the tools through AcceptTools and records
 * an AdapterStatus. Tools are put into the name-keyed maps only when the bridge is on and
 * ModPolicy enables the plugin. TryResolve, ToolsFor and IsWrite read those maps. Invoke runs a
 * declared call by reflection, converting JSON arguments in and the return value back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// tools.json 契约：schema 1。manifest 是「声明式合同」,不是脚本 ——
    /// 游戏侧只按声明解析 type/method,调用插件程序集内的公开静态方法。
    /// 损坏/版本不匹配/schema 不过 → 跳过该插件,坏掉的插件绝不拖垮监听器。
    /// </summary>
    internal static class ModManifest
    {
        private const int SchemaVersion = 1;

        /// <summary>
        /// Keyed by GUID, case-insensitive. It holds only plugins whose tools were registered.
        /// </summary>
        private static readonly Dictionary<string, Manifest> ByGuid = new Dictionary<string, Manifest>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ByToolName and ByToolPlugin are filled together with the same full tool names as keys,
        /// so a name found in one is also in the other.
        /// </summary>
        private static readonly Dictionary<string, ManifestTool> ByToolName = new Dictionary<string, ManifestTool>(StringComparer.Ordinal);
        private static readonly Dictionary<string, PluginInfo> ByToolPlugin = new Dictionary<string, PluginInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Has an entry for every plugin LoadOne saw, including disabled or rejected ones, so
        /// StatusFor can explain why a plugin has no tools.
        /// </summary>
        private static readonly Dictionary<string, AdapterStatus> Status = new Dictionary<string, AdapterStatus>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set at the start of a rebuild, and only Reset clears it. After the first load, later
        /// calls return at once, even if loading registered nothing.
        /// </summary>
        private static bool _loaded;
        private static int _version;

        internal static int Version => _version;
        /// <summary>
        /// The maps are not cleared here; they are rebuilt on the next lookup. Version rises by one
        /// on each Reset, so a caller holding an older value can tell a rebuild is pending.
        /// </summary>
        internal static void Reset() { _loaded = false; _version++; }

        internal static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            ByGuid.Clear();
            ByToolName.Clear();
            ByToolPlugin.Clear();
            Status.Clear();
            // Read once per load and passed down. With the bridge off, statuses are still recorded
            // but no tool is registered.
            var anyEnabled = ModBridge.Enabled;
            foreach (var info in ModBridge.AllPlugins())
            {
                var guid = info.Metadata.GUID ?? string.Empty;
                if (guid.Length == 0) continue;
                LoadOne(info, guid, anyEnabled);
            }
            if (ByToolName.Count > 0) Plugin.Log?.LogInfo($"[mods] 已加载 {ByToolName.Count} 个 manifest 工具");
        }

        private static void LoadOne(PluginInfo info, string guid, bool anyEnabled)
        {
            // 负向结论也写进 Status:插件装了却没给出可用声明,同样要能被看出来。
            if (info.Instance == null)
            {
                Status[guid] = AdapterStatus.Of(AdapterKind.Unavailable, 0, "插件未成功加载");
                return;
            }
            Manifest manifest;
            AdapterKind kind;
            int declared;
            List<ManifestTool> accepted;
            try
            {
                // 外置声明优先,其次随插件自带,最后内置参考适配。
                var loaded = LoadExternal(info);
                // If an external or bundled file exists but cannot be read or does not match the
                // plugin, the plugin is recorded as Invalid and loading stops here. The built-in
                // adapter is not tried in that case.
                if (loaded.Failure != null) { Status[guid] = loaded.Failure; return; }
                manifest = loaded.Manifest;
                kind = loaded.Kind;
                if (manifest == null)
                {
                    // The built-in reference adapter is consulted only when no manifest file was
                    // found. If it returns null too, the status is recorded as None below.
                    manifest = ReferenceAdapters.For(info);
                    kind = AdapterKind.Builtin;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[mods] manifest 加载失败：{guid}：{e.Message}");
                Status[guid] = AdapterStatus.Of(AdapterKind.Invalid, 0, e.Message);
                return;
            }
            if (manifest == null) { Status[guid] = AdapterStatus.Of(AdapterKind.None, 0, null); return; }
            // 版本不匹配 = 硬门禁,整个插件的声明都不登记。
            if (!VersionMatches(info, manifest.VersionRange))
            {
                Plugin.Log?.LogWarning($"[mods] manifest 版本不匹配，禁用：{guid} 需要 {manifest.VersionRange}");
                Status[guid] = AdapterStatus.Of(AdapterKind.VersionMismatch, 0, manifest.VersionRange);
                return;
            }
            declared = manifest.Tools.Count;
            accepted = AcceptTools(info, guid, manifest);
            // 全被拒但原本有声明 = Invalid;否则按来源记下收下的工具数。
            Status[guid] = accepted.Count == 0 && declared > 0
                ? AdapterStatus.Of(AdapterKind.Invalid, 0, "所有工具的参数 schema 都无效")
                : AdapterStatus.Of(kind, accepted.Count, null);
            if (accepted.Count == 0) return;
            // The status above is recorded first, so StatusFor also describes a disabled plugin's
            // manifest; only registration is skipped.
            if (!anyEnabled || !ModPolicy.IsEnabled(guid)) return;
            // The manifest keeps only the accepted, renamed tools, so ToolsFor returns the names
            // used for lookup.
            manifest.Tools = accepted;
            ByGuid[guid] = manifest;
            foreach (var tool in accepted)
            {
                // Earlier entries are never overwritten here, because AcceptTools has already
                // dropped any name that is present in ByToolName.
                ByToolName[tool.Name] = tool;
                ByToolPlugin[tool.Name] = info;
            }
        }

        /// <summary>
        /// 校验并收下工具:无效 schema 跳过(Normalize 结果写回)、risk≥2 缺 undo 跳过、命名 mod_ + 插件标识 + slug。
        /// AI 生成的声明一律升到 risk 2。
        /// </summary>
        private static List<ManifestTool> AcceptTools(PluginInfo info, string guid, Manifest manifest)
        {
            var result = new List<ManifestTool>();
            var pluginId = ModBridge.IdFor(info);
            var ai = string.Equals(manifest.Source, "ai", StringComparison.OrdinalIgnoreCase);
            foreach (var tool in manifest.Tools)
            {
                if (tool == null || string.IsNullOrEmpty(tool.Name)) continue;
                // Every tool from an ai manifest is raised to risk 2 and skips the undo check.
                // Such tools are kept without undo and are recorded as non-undoable writes when
                // they run.
                if (ai && tool.Risk < 2) tool.Risk = 2;
                if (tool.Risk >= 2 && tool.Undo == null && !ai)
                {
                    Plugin.Log?.LogWarning($"[mods] risk 2 工具缺少 undo，跳过：{tool.Name}");
                    continue;
                }
                // Normalize returns null plus an error message for an unusable schema. Otherwise
                // its normalized form replaces the declared Parameters.
                var normalized = ParameterSchema.Normalize(tool.Parameters, out var schemaError);
                if (normalized == null) { Plugin.Log?.LogWarning($"[mods] 工具参数 schema 非法，跳过：{tool.Name}：{schemaError}"); continue; }
                tool.Parameters = normalized;
                // 重名的工具不登记。
                var full = "mod_" + pluginId + "_" + ModBridge.Slug(tool.Name);
                // A name already registered by an earlier plugin, or used earlier in this
                // manifest, is dropped without a log entry; the first one wins.
                if (!ByToolName.ContainsKey(full) && !result.Exists(item => string.Equals(item.Name, full, StringComparison.Ordinal)))
                {
                    // The tool is renamed in place, so the registered name differs from the name
                    // written in the file.
                    tool.Name = full;
                    result.Add(tool);
                }
            }
            return result;
        }

        /// <summary>插件已登记的工具。未知/停用 = 空集合。</summary>
        internal static IReadOnlyList<ManifestTool> ToolsFor(string guid)
        {
            EnsureLoaded();
            // The GUID lookup ignores case. Unknown or unregistered GUIDs get the shared empty
            // array.
            return ByGuid.TryGetValue(guid, out var m) ? (IReadOnlyList<ManifestTool>)m.Tools : Array.Empty<ManifestTool>();
        }

        /// <summary>一个插件的声明适配状态。没有记录时返回 None。</summary>
        internal static AdapterStatus StatusFor(string guid)
        {
            EnsureLoaded();
            // A null GUID becomes the empty string, which never has an entry because EnsureLoaded
            // skips plugins without a GUID.
            return Status.TryGetValue(guid ?? string.Empty, out var s) ? s : AdapterStatus.Of(AdapterKind.None, 0, null);
        }

        internal static bool TryResolve(string toolName, out PluginInfo plugin, out ManifestTool tool)
        {
            plugin = null;
            tool = null;
            // Checked before EnsureLoaded, so no load is triggered while the bridge is off.
            if (!ModBridge.Enabled) return false;
            EnsureLoaded();
            if (string.IsNullOrEmpty(toolName)) return false;
            if (!ByToolName.TryGetValue(toolName, out tool)) return false;
            if (!ByToolPlugin.TryGetValue(toolName, out plugin)) return false;
            // Enablement is checked again at lookup time. A plugin disabled after loading stops
            // resolving, even though its tools stay in the maps until Reset.
            return plugin?.Metadata != null && ModPolicy.IsEnabled(plugin.Metadata.GUID);
        }

        /// <summary>
        /// Risk 1 and risk 2 both count as writes, the same test the handler uses for recording
        /// undo.
        /// </summary>
        internal static bool IsWrite(string toolName)
            => TryResolve(toolName, out _, out var tool) && tool.Risk > 0;

        // 外置声明优先,其次插件目录里附带的声明。
        private static LoadedExternal LoadExternal(PluginInfo info)
        {
            var loaded = new LoadedExternal { Kind = AdapterKind.External };
            var external = ExternalPathFor(info.Metadata.GUID);
            var bundled = BundledPathFor(info);
            // An existing external file wins even when it is invalid; the bundled file is then
            // never read.
            if (external != null && File.Exists(external))
            {
                var manifest = ReadManifest(external, info, out var error);
                if (manifest == null) loaded.Failure = AdapterStatus.Of(AdapterKind.Invalid, 0, error);
                else { loaded.Manifest = manifest; loaded.Kind = string.Equals(manifest.Source, "ai", StringComparison.OrdinalIgnoreCase) ? AdapterKind.Ai : AdapterKind.External; }
                return loaded;
            }
            if (bundled != null && File.Exists(bundled))
            {
                var manifest = ReadManifest(bundled, info, out var error);
                if (manifest == null) loaded.Failure = AdapterStatus.Of(AdapterKind.Invalid, 0, error);
                else { loaded.Manifest = manifest; loaded.Kind = AdapterKind.Bundled; }
            }
            return loaded;
        }

        /// <summary>
        /// Read and parse exceptions become a null result with the exception's message as the
        /// error, so they are reported as Invalid and not thrown to LoadOne.
        /// </summary>
        private static Manifest ReadManifest(string path, PluginInfo info, out string error)
        {
            error = null;
            try
            {
                var json = File.ReadAllText(path);
                var manifest = Parse(json);
                if (manifest == null) { error = "解析失败"; return null; }
                if (!Matches(info, manifest)) { error = "与插件不匹配"; return null; }
                return manifest;
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }

        internal static string ExternalPathFor(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            // The result is <config>/dallator/bridge/<guid>.json, with "." standing in when
            // BepInEx has no ConfigPath.
            return Path.Combine(Path.Combine(Paths.ConfigPath ?? ".", "dallator"), "bridge", guid + ".json");
        }

        private static string BundledPathFor(PluginInfo info)
        {
            // A bundled manifest must be named DallaTor.tools.json and sit in the same folder as
            // the plugin file. A plugin with no Location has none.
            var location = info?.Location;
            var dir = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "DallaTor.tools.json");
        }

        private static bool Matches(PluginInfo info, Manifest manifest)
        {
            // The GUID is compared first, ignoring case. Failing that, the declared assembly name
            // must equal ModBridge.AssemblyName for the plugin. A manifest that names neither is
            // rejected.
            if (!string.IsNullOrEmpty(manifest.Guid)
                && string.Equals(manifest.Guid, info.Metadata.GUID, StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrEmpty(manifest.Assembly)
                && string.Equals(manifest.Assembly, ModBridge.AssemblyName(info), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>解析并校验 tools.json;任何结构问题返回 null(由调用方跳过该插件)。</summary>
        internal static Manifest Parse(string text)
        {
            var root = JsonValue.Parse(text);
            if (root == null || !root.IsObject) return null;
            // A missing schema reads as 0 and fails just like a different number, so the whole
            // file is rejected.
            if (root["schema"].AsInt(0) != SchemaVersion) return null;
            var manifest = new Manifest
            {
                Guid = root["pluginGuid"].AsString(null),
                Assembly = root["pluginAssembly"].AsString(null),
                VersionRange = root["pluginVersion"].AsString(null),
                Source = root["source"].AsString(null),
            };
            foreach (var item in root["tools"].Items)
            {
                if (!item.IsObject) continue;
                var tool = new ManifestTool
                {
                    Name = item["name"].AsString(null),
                    Label = item["title"].AsString(item["name"].AsString(null)),
                    Description = item["description"].AsString(string.Empty),
                    Risk = Math.Max(0, Math.Min(2, item["risk"].AsInt(0))),
                    TimeoutMs = item["timeoutMs"].AsInt(8000),
                    Parameters = item["parameters"],
                    Invoke = ParseCall(item["invoke"]),
                    Undo = ParseCall(item["undo"]),
                };
                // A tool without a name or a usable invoke call is dropped. A malformed undo only
                // becomes null, and AcceptTools then treats the tool as having no undo.
                if (!string.IsNullOrEmpty(tool.Name) && tool.Invoke != null) manifest.Tools.Add(tool);
            }
            return manifest;
        }

        private static ManifestCall ParseCall(JsonValue node)
        {
            if (node == null || !node.IsObject) return null;
            var call = new ManifestCall { Type = node["type"].AsString(null), Method = node["method"].AsString(null), Args = node["args"] };
            // Type and method are both required; if either is missing, the whole call is null.
            return string.IsNullOrEmpty(call.Type) || string.IsNullOrEmpty(call.Method) ? null : call;
        }

        /// <summary>范围为空或 "*" 时放行;插件版本缺失时拒绝;否则每个子句都须满足。</summary>
        internal static bool VersionMatches(PluginInfo info, string range)
        {
            // An empty range or "*" accepts any version, even a plugin with no version.
            if (string.IsNullOrWhiteSpace(range) || range.Trim() == "*") return true;
            var current = info.Metadata.Version;
            if (current == null) return false;
            // Example: ">=1.2, <2.0" splits into ">=1.2" and "<2.0". Version 1.5 passes both; 2.0
            // fails the second clause.
            foreach (var clause in range.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (!Satisfies(current, clause.Trim())) return false;
            return true;
        }

        private static bool Satisfies(System.Version current, string clause)
        {
            string op = ">=";
            // Two-character operators are tried before their one-character prefixes, so ">=1.2" is
            // read as >= and not as > with "=1.2" left over. A clause with no operator counts as
            // >=.
            foreach (var candidate in new[] { ">=", "<=", "==", ">", "<", "=" })
                if (clause.StartsWith(candidate, StringComparison.Ordinal)) { op = candidate; clause = clause.Substring(candidate.Length); break; }
            // If System.Version cannot parse a clause, that clause fails, and with it the whole
            // range.
            if (!System.Version.TryParse(clause.Trim(), out var required)) return false;
            var cmp = current.CompareTo(required);
            // "==" and "=" both fall through to the default equality case.
            switch (op) { case ">=": return cmp >= 0; case "<=": return cmp <= 0; case ">": return cmp > 0; case "<": return cmp < 0; default: return cmp == 0; }
        }

        /// <summary>
        /// 解析 type/method 调用:类型必须在插件程序集内、方法名精确匹配、参数个数一致。
        /// 解析不到、或目标抛异常 → 抛出 InvalidOperationException。
        /// </summary>
        internal static JsonValue Invoke(PluginInfo info, ManifestCall call, JsonValue toolArgs)
        {
            // Types are looked up only in the assembly of the plugin's loaded instance.
            var assembly = info.Instance?.GetType().Assembly;
            if (assembly == null) throw new InvalidOperationException("插件未成功加载");
            var type = assembly.GetType(call.Type, throwOnError: false);
            if (type == null) throw new InvalidOperationException("程序集里找不到类型：" + call.Type);
            var arguments = BuildArguments(toolArgs, call.Args);
            MethodInfo method = null;
            // The first public static method with the exact name and the same parameter count as
            // the mapped argument list is taken. Overloads with the same count are not told apart
            // by parameter type.
            foreach (var candidate in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (string.Equals(candidate.Name, call.Method, StringComparison.Ordinal)
                    && candidate.GetParameters().Length == arguments.Count) { method = candidate; break; }
            if (method == null)
                throw new InvalidOperationException(string.Format("找不到方法：{0}.{1}({2} 参数)", call.Type, call.Method, arguments.Count));
            var parameters = method.GetParameters();
            var values = new object[arguments.Count];
            // Each argument is converted to the declared parameter type of the chosen method.
            for (var i = 0; i < arguments.Count; i++) values[i] = Convert(arguments[i], parameters[i].ParameterType);
            object result;
            try { result = method.Invoke(null, values); }
            catch (TargetInvocationException te) when (te.InnerException != null) { throw new InvalidOperationException($"{call.Method} 抛出异常：{te.InnerException.Message}"); }
            return ToJson(result);
        }

        /// <summary>
        /// 参数引用的 `$argName` 写法。
        /// 只有首字符是 `$` 时解引用:`$main` / `${main}` ⇒ `main`；解出空名时原样返回;
        /// 不带 `$` 的值保持裸名匹配。
        /// </summary>
        private static string ArgName(string value)
        {
            if (string.IsNullOrEmpty(value) || value[0] != '$') return value;
            // Example: "${main}" has length 7 with braces at both ends, so Substring(2, 4) gives
            // "main". "$main" gives "main". "${}" is too short for the brace form and gives "{}".
            // A lone "$" yields an empty name and is returned as "$".
            var inner = value.Length > 3 && value[1] == '{' && value[value.Length - 1] == '}'
                ? value.Substring(2, value.Length - 3)
                : value.Substring(1);
            return inner.Length > 0 ? inner : value;
        }

        /// <summary>
        /// 按调用声明的 args 数组组成实参列表,顺序与声明一致。每一项可以是:
        ///   · 字符串:按名字从工具参数里取值(`"main"` / `"$main"` / `"${main}"`)。
        ///   · `{"const": value}`:常量实参。
        ///   · `{"arg": "main"}` 或 `{"name": "main"}`:工具参数里 `"main"` 的值。
        ///   · `{"default": value}`:没有给出参数名时使用。
        /// 其他写法的实参为 null。
        /// </summary>
        private static List<JsonValue> BuildArguments(JsonValue toolArgs, JsonValue mapping)
        {
            var result = new List<JsonValue>();
            if (mapping == null || !mapping.IsArray) return result;
            foreach (var item in mapping.Items)
            {
                if (item.IsString) { result.Add(toolArgs[ArgName(item.AsString(string.Empty))]); continue; }
                if (!item.IsObject) { result.Add(JsonValue.Null); continue; }
                // The checks run in order: const wins over arg and name, and arg wins over name.
                if (item.Has("const")) { result.Add(item["const"]); continue; }
                // 历史 manifest 使用 name；新 schema 使用 arg。
                var toolParameterName = item["arg"].AsString(null) ?? item["name"].AsString(null);
                if (toolParameterName != null) { result.Add(toolArgs[toolParameterName]); continue; }
                // default is used only when neither arg nor name is given, not when the named tool
                // argument is absent from toolArgs.
                if (item.Has("default")) { result.Add(item["default"]); continue; }
                result.Add(JsonValue.Null);
            }
            return result;
        }

        /// <summary>
        /// Every number goes through AsDouble and is then cast, so 3.9 becomes int 3. Enums are
        /// parsed by name, ignoring case. Any other parameter type throws before the method is
        /// called.
        /// </summary>
        private static object Convert(JsonValue value, Type target)
        {
            if (target == typeof(string)) return value.AsString(string.Empty);
            if (target == typeof(bool)) return value.AsBool(false);
            if (target == typeof(int)) return (int)value.AsDouble(0);
            if (target == typeof(long)) return (long)value.AsDouble(0);
            if (target == typeof(float)) return (float)value.AsDouble(0);
            if (target == typeof(double)) return value.AsDouble(0);
            if (target.IsEnum) return Enum.Parse(target, value.AsString(string.Empty), ignoreCase: true);
            throw new InvalidOperationException("不支持的参数类型：" + target.Name);
        }

        /// <summary>
        /// float is widened to double, and enums are written by name. Any other non-null object
        /// falls back to its ToString text.
        /// </summary>
        private static JsonValue ToJson(object value)
        {
            switch (value)
            {
                case null: return JsonValue.Null;
                case bool b: return JsonValue.Of(b);
                case int i: return JsonValue.Of(i);
                case long l: return JsonValue.Of(l);
                case float f: return JsonValue.Of((double)f);
                case double d: return JsonValue.Of(d);
                case string s: return JsonValue.Of(s);
                case Enum e: return JsonValue.Of(e.ToString());
                default: return JsonValue.Of(value.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// Failure set means a file existed but could not be used. Manifest null with no Failure
        /// means no file was found.
        /// </summary>
        private sealed class LoadedExternal { public Manifest Manifest; public AdapterKind Kind; public AdapterStatus Failure; }
    }
}
