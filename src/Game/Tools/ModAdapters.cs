/*
 * Turns tool declarations supplied for a loaded plugin into an adapter JSON file, and deletes such
 * files. Create runs every entry through NormalizeTool, which checks names, clamps timeouts,
 * normalizes the parameter schema and resolves the invoke and undo calls by reflection against the
 * plugin's own assembly. Only after all of that succeeds does Create touch the disk. Create and
 * Delete both keep the previous file text and push an undo action onto WriteActionStack that
 * restores it. They then call ModManifest.Reset and NotifyExtensionsChanged so the manifest is
 * read again. The two tool classes at the end look up the plugin by GUID and call into these.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Game.Tools
{
    // mod 适配器：把插件的公开静态方法声明成模型可用的工具，写到适配器 JSON 文件里。
    internal static class ModAdapters
    {
        /// <summary>
        /// Upper bound on the length of the tools array that Create accepts; an array with 13
        /// entries is rejected before any entry is checked.
        /// </summary>
        internal const int MaxToolsPerAdapter = 12;
        /// <summary>
        /// Clamp range for each tool's timeoutMs in NormalizeTool; values outside it are pulled to
        /// the nearer end.
        /// </summary>
        private const int MinTimeoutMs = 500, MaxTimeoutMs = 30000;

        // 适配器状态的名字。
        internal static string KindName(AdapterKind kind)
        {
            // Maps each status to the lowercase word reported in the mods_list output; any value
            // not listed in the switch reports as "none".
            switch (kind)
            {
                case AdapterKind.Builtin:
                    return "builtin";

                case AdapterKind.Bundled:
                    return "bundled";

                case AdapterKind.External:
                    return "external";

                case AdapterKind.Ai:
                    return "ai";

                case AdapterKind.VersionMismatch:
                    return "mismatch";

                case AdapterKind.Invalid:
                    return "invalid";

                case AdapterKind.Unavailable:
                    return "unavailable";

                default:
                    return "none";
            }
        }

        // 校验并落盘。返回规范化后的工具名列表。
        internal static List<string> Create(BepInEx.PluginInfo info, JsonValue tools, bool replace)
        {
            // A missing GUID becomes an empty string, so the manifest lookups and the JSON
            // document below always get a non-null key.
            var guid = info.Metadata.GUID ?? string.Empty;
            if (tools == null || !tools.IsArray || tools.Count == 0)
            {
                throw new InvalidOperationException("tools 必须是非空数组");
            }

            if (tools.Count > MaxToolsPerAdapter)
            {
                throw new InvalidOperationException("一次最多创建 " + MaxToolsPerAdapter + " 个工具");
            }

            var id = ModBridge.IdFor(info);

            // Ordinal set of taken full tool names, seeded with the names ModManifest already
            // lists for this plugin. NormalizeTool adds each new name and throws on the first
            // collision, so a duplicate within the request or against a listed name fails the
            // whole call.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var reserved in ModManifest.ToolsFor(guid))
            {
                seen.Add(reserved.Name);
            }

            var normalized = JsonValue.NewArray();

            var names = new List<string>();

            // Every entry is normalized before any file work, so one bad entry aborts the call
            // with nothing written. The returned names are the stored "name" values, which are the
            // bare slugs, not the mod_-prefixed names used for the collision check.
            foreach (var raw in tools.Items)
            {
                var tool = NormalizeTool(info, raw, id, seen);
                normalized.Add(tool);
                names.Add(tool["name"].AsString(string.Empty));
            }

            var path = ModManifest.ExternalPathFor(guid) ?? throw new InvalidOperationException("无法确定适配器路径");
            // An existing file at this path blocks creation unless replace is true.
            var exists = System.IO.File.Exists(path);
            if (exists && !replace)
            {
                throw new InvalidOperationException("该 mod 已有手写适配器；要覆盖请传 replace=true");
            }

            // 旧文件的原始字节：撤销要能原样恢复。
            string previous = null;
            // If reading the old file fails, the call stops here before writing, because the undo
            // would then have nothing to restore.
            if (exists)
            {
                try
                {
                    previous = System.IO.File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("读取旧适配器失败：" + ex.Message);
                }
            }

            var doc = JsonValue.NewObject();
            doc.Set("schema", 1);
            doc.Set("pluginGuid", guid);
            var version = info.Metadata.Version;
            if (version != null)
            {
                // The version is stored with an "==" prefix, so 1.2.0 becomes "==1.2.0".
                doc.Set("pluginVersion", "==" + version);
            }
            doc.Set("source", "ai");
            doc.Set("tools", normalized);

            try
            {
                // The parent directory is created first because the adapter folder may not exist
                // yet.
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                // The full document is written to a .tmp sibling first and only then copied over
                // the target, so a failure while writing the text leaves any existing adapter
                // unchanged; the temp file is removed after the copy.
                var tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, doc.ToJson());
                System.IO.File.Copy(tmp, path, overwrite: true);
                System.IO.File.Delete(tmp);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("写入适配器失败：" + ex.Message);
            }

            // The undo captures path and previous. With no earlier file it deletes the new one;
            // otherwise it writes the old text back. I/O errors inside the undo are swallowed, and
            // it still resets the manifest and notifies, so the restored state is picked up.
            WriteActionStack.Push("删除 AI 生成的适配器（" + guid + "）", delegate
            {
                if (previous == null)
                {
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        System.IO.File.WriteAllText(path, previous);
                    }
                    catch
                    {
                    }
                }

                ModManifest.Reset();
                Plugin.Instance?.NotifyExtensionsChanged();
            });

            // Resetting the manifest cache and notifying listeners makes the new tools visible;
            // the create tool tells the model they take effect on the next round.
            ModManifest.Reset();
            Plugin.Instance?.NotifyExtensionsChanged();

            return names;
        }

        /// <summary>
        /// Removes the plugin's adapter file and pushes an undo that writes it back. It throws if
        /// there is no file. The content is read before deleting, so a failed read leaves the file
        /// in place.
        /// </summary>
        internal static void Delete(BepInEx.PluginInfo info)
        {
            var guid = info.Metadata.GUID ?? string.Empty;
            var path = ModManifest.ExternalPathFor(guid);
            if (path == null || !System.IO.File.Exists(path))
            {
                throw new InvalidOperationException("这个 mod 没有可删除的适配器文件");
            }

            string previous;
            try
            {
                previous = System.IO.File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("读取适配器失败：" + ex.Message);
            }

            try
            {
                System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("删除适配器失败：" + ex.Message);
            }

            // The undo recreates the directory if needed and restores the saved text. A failure
            // there is logged as a warning rather than thrown, and the manifest is reset either
            // way.
            WriteActionStack.Push("恢复适配器（" + guid + "）", delegate
            {
                try
                {
                    var dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    System.IO.File.WriteAllText(path, previous);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[mods] 恢复适配器失败：" + ex.Message);
                }

                ModManifest.Reset();
                Plugin.Instance?.NotifyExtensionsChanged();
            });

            ModManifest.Reset();
            Plugin.Instance?.NotifyExtensionsChanged();
        }

        /// <summary>
        /// Builds the stored form of one tool entry. The collision key is "mod_" + plugin id + "_"
        /// + slug, so id "example" and name "Give Item" give "mod_example_give_item", while only
        /// the slug is stored as "name". Risk is fixed at 2, and an undo object is required, so an
        /// entry without one is rejected.
        /// </summary>
        private static JsonValue NormalizeTool(BepInEx.PluginInfo info, JsonValue item, string id, HashSet<string> used)
        {
            if (item == null || !item.IsObject)
            {
                throw new InvalidOperationException("tools[] 的每一项必须是对象");
            }

            var rawName = item["name"].AsString(null);
            var slug = ModBridge.Slug(rawName);
            if (string.IsNullOrEmpty(rawName) || string.IsNullOrEmpty(slug))
            {
                throw new InvalidOperationException("工具缺少 name");
            }

            var name = "mod_" + id + "_" + slug;
            if (!used.Add(name))
            {
                throw new InvalidOperationException("工具名重复：" + name);
            }

            // A missing timeoutMs defaults to 8000; 100 becomes 500 and 60000 becomes 30000.
            var timeout = item["timeoutMs"].AsInt(8000);
            timeout = Math.Max(MinTimeoutMs, Math.Min(MaxTimeoutMs, timeout));

            var tool = JsonValue.NewObject();
            tool.Set("name", slug);
            // Title defaults to the slug, and description defaults to an empty string.
            tool.Set("title", item["title"].AsString(slug));
            tool.Set("description", item["description"].AsString(string.Empty));
            tool.Set("risk", 2);
            tool.Set("timeoutMs", timeout);
            tool.Set("parameters", NormalizeSchema(item["parameters"]));

            var invoke = NormalizeCall(info, item["invoke"], "invoke");
            tool.Set("invoke", invoke);

            var undo = item["undo"];
            if (undo != null && undo.IsObject)
            {
                tool.Set("undo", NormalizeCall(info, undo, "undo"));
            }
            else
            {
                throw new InvalidOperationException("risk 2 的工具必须声明 undo：" + slug);
            }

            return tool;
        }

        /// <summary>
        /// ParameterSchema.Normalize signals an invalid schema by returning null with a message in
        /// error, which becomes an exception here.
        /// </summary>
        private static JsonValue NormalizeSchema(JsonValue node)
        {
            var result = DallaTor.Common.Protocol.ParameterSchema.Normalize(node, out var error);
            if (result == null)
            {
                throw new InvalidOperationException("parameters schema 无效：" + error);
            }

            return result;
        }

        // 把 {"type":"...","method":"...","args":[...]} 规范化并核查：方法必须真实存在且全是公开静态。
        private static JsonValue NormalizeCall(BepInEx.PluginInfo info, JsonValue node, string label)
        {
            if (node == null || !node.IsObject)
            {
                throw new InvalidOperationException(label + " 必须是对象");
            }

            var typeName = node["type"].AsString(null);
            var method = node["method"].AsString(null);
            if (string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(method))
            {
                throw new InvalidOperationException(label + " 缺少 type/method");
            }

            // Lookups are confined to the assembly of the plugin's loaded instance, and a plugin
            // whose instance is null is rejected. With throwOnError false, GetType returns null
            // for an unknown full type name instead of throwing.
            var assembly = info.Instance?.GetType().Assembly
                           ?? throw new InvalidOperationException("插件未成功加载");
            var type = assembly.GetType(typeName, throwOnError: false);
            if (type == null)
            {
                throw new InvalidOperationException(label + " 的类型不在该插件程序集里：" + typeName);
            }

            var args = node["args"];
            // The argument count comes from the args array (zero when it is absent or not an
            // array) and selects the method by parameter count.
            var argCount = args != null && args.IsArray ? args.Count : 0;
            var target = FindMethod(type, method, argCount);
            if (target == null)
            {
                throw new InvalidOperationException(label + " 找不到公开静态方法：" + typeName + "." + method + "(" + argCount + " 参数)");
            }

            // 参数类型要是简单类型。
            for (int i = 0; i < argCount; i++)
            {
                // Each parameter must be string, bool, int, long, float, double or an enum;
                // parameters are checked by position and labelled starting from 1.
                RequireSimpleType(target.GetParameters()[i].ParameterType, label + " 参数 #" + (i + 1));
            }

            var normalizedArgs = JsonValue.NewArray();
            if (args != null && args.IsArray)
            {
                foreach (var arg in args.Items)
                {
                    normalizedArgs.Add(NormalizeArg(arg, label));
                }
            }

            // Only type, method and the normalized args are kept; any other keys in the input
            // object are dropped.
            var call = JsonValue.NewObject();
            call.Set("type", typeName);
            call.Set("method", method);
            call.Set("args", normalizedArgs);

            return call;
        }

        // 方法名按序数精确比较，不忽略大小写。
        private static System.Reflection.MethodInfo FindMethod(Type type, string name, int argCount)
        {
            // Returns the first public static method that reflection enumerates with this exact
            // name and parameter count. Special-name methods such as property accessors and
            // operators are skipped, as are open generic methods. Overloads with the same count
            // are not told apart by parameter type.
            foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.IsSpecialName || m.IsGenericMethodDefinition)
                {
                    continue;
                }

                if (!string.Equals(m.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }

                if (m.GetParameters().Length != argCount)
                {
                    continue;
                }

                return m;
            }

            return null;
        }

        private static void RequireSimpleType(Type type, string label)
        {
            // Enums pass whatever their underlying type. Anything else throws with the type name,
            // including arrays, other structs and nullable forms such as int?.
            if (type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
                || type == typeof(float) || type == typeof(double) || type.IsEnum)
            {
                return;
            }

            throw new InvalidOperationException(label + " 的类型不受支持：" + type.Name);
        }

        // 合法形式：
        //  * "$name" 或 "${name}" —— 取参数引用
        //  * 其他字符串 —— 字面值
        //  * {"const": v} —— 字面值（字符串就写成 {"const": "$x"} 来强制字面）
        //  * {"default": v} —— 默认值
        //  * {"arg": "name"} 或 {"name": "name"} —— 同 "$name"
        private static JsonValue NormalizeArg(JsonValue arg, string label)
        {
            if (arg == null)
            {
                throw new InvalidOperationException(label + " 的参数映射不能为空");
            }

            if (arg.IsString)
            {
                var s = arg.AsString(string.Empty);
                if (s.Length == 0)
                {
                    throw new InvalidOperationException(label + " 的参数映射不能是空字符串");
                }

                if (s[0] == '$')
                {
                    // "${hp}" yields hp from inside the braces, and "$hp" yields hp directly. A
                    // bare "$" leaves an empty name, which throws below.
                    var name = s.Length > 3 && s[1] == '{' && s[s.Length - 1] == '}'
                        ? s.Substring(2, s.Length - 3)
                        : s.Substring(1);
                    if (name.Length == 0)
                    {
                        throw new InvalidOperationException(label + " 的参数引用不能为空");
                    }

                    var reference = JsonValue.NewObject();
                    reference.Set("arg", name);
                    return reference;
                }

                // Any other non-empty string is passed through as a literal.
                return JsonValue.Of(s);
            }

            if (!arg.IsObject)
            {
                throw new InvalidOperationException(label + " 的参数映射必须是字符串或对象");
            }

            // Object forms are checked in the order const, default, arg, name, and the first one
            // present wins. Only that one key is copied to the result, with const and default
            // keeping the value as given.
            var result = JsonValue.NewObject();

            if (arg.Has("const"))
            {
                result.Set("const", arg["const"]);
                return result;
            }

            if (arg.Has("default"))
            {
                result.Set("default", arg["default"]);
                return result;
            }

            // arg takes precedence over name when both are strings; an empty or missing name falls
            // through to the error.
            var name2 = arg["arg"].AsString(null) ?? arg["name"].AsString(null);
            if (!string.IsNullOrEmpty(name2))
            {
                result.Set("arg", name2);
                return result;
            }

            throw new InvalidOperationException(label + " 的参数映射只支持 const/default/arg");
        }
    }

    /// <summary>
    /// Model-facing entry point for creating an adapter. It accepts only plugins enabled in
    /// settings and passes guid, tools and replace (default false) to ModAdapters.Create.
    /// </summary>
    internal sealed class ModsAdapterCreateTool : WriteToolBase
    {
        public override string Name { get { return "mods_adapter_create"; } }
        public override int TimeoutMs { get { return 8000; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            ModBridge.RequireEnabled();
            var guid = args["guid"].AsString(null);
            var info = ModBridge.Find(guid) ?? throw Fail("找不到已启用的插件：" + (guid ?? "(空)"));
            var replace = args["replace"].AsBool(defaultValue: false);

            var names = ModAdapters.Create(info, args["tools"], replace);

            // The result lists the slugs returned by Create along with their count.
            var result = JsonValue.NewObject();
            result.Set("guid", info.Metadata.GUID ?? string.Empty);
            var arr = JsonValue.NewArray();
            foreach (var n in names)
            {
                arr.Add(n);
            }
            result.Set("tools", arr);
            result.Set("count", names.Count);
            var display = "已为 " + info.Metadata.Name + " 创建 " + names.Count + " 个工具；下一轮生效";
            result.Set("display", display);
            return Ok(display, result);
        }
    }

    /// <summary>
    /// Looks the plugin up with FindAny, so an adapter can be removed for a plugin that is not
    /// enabled, although RequireEnabled still needs at least one enabled plugin.
    /// </summary>
    internal sealed class ModsAdapterDeleteTool : WriteToolBase
    {
        public override string Name { get { return "mods_adapter_delete"; } }
        public override int TimeoutMs { get { return 5000; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            ModBridge.RequireEnabled();
            var guid = args["guid"].AsString(null);
            var info = ModBridge.FindAny(guid) ?? throw Fail("找不到插件：" + (guid ?? "(空)"));

            ModAdapters.Delete(info);

            var display = "已删除 " + info.Metadata.Name + " 的适配器；撤销可恢复";
            var result = JsonValue.NewObject();
            result.Set("guid", info.Metadata.GUID ?? string.Empty);
            result.Set("display", display);
            return Ok(display, result);
        }
    }
}
