/*
 * Keeps each plugin's enabled flag and permission tier in a case-insensitive map. The map is read
 * lazily from mods.json in the config folder, and the whole file is rewritten after each change.
 * ModManifest calls IsEnabled when registering tools and again before running one, so disabling a
 * plugin here stops its tools from running. Plugins with no entry read as disabled with tier
 * limited; the setters create an entry on first use. Reload only drops the cache, and the next
 * call reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 各插件的启用状态与工具权限档位,由玩家在本地决定。
    /// 持久化在 `mods.json`;未记录的插件默认不启用、权限为 limited。
    /// </summary>
    internal static class ModPolicy
    {
        private const int SchemaVersion = 1;
        /// <summary>
        /// This order drives CyclePermission, which wraps from the last tier back to the first.
        /// </summary>
        private static readonly string[] TierCycle = { "limited", "readonly", "takeover" };
        private static Dictionary<string, Entry> _entries;
        private static string _path;

        private sealed class Entry { public bool Enabled; public string Permission = "limited"; }

        /// <summary>
        /// The path is built once and cached. When BepInEx has no ConfigPath, "." is used.
        /// </summary>
        private static string PathFor() => _path ?? (_path = Path.Combine(Path.Combine(Paths.ConfigPath ?? ".", "dallator"), "mods.json"));

        internal static bool IsEnabled(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return false;
            return EnsureLoaded().TryGetValue(guid, out var e) && e.Enabled;
        }

        /// <summary>插件权限档位;未记录时为 limited。</summary>
        internal static string PermissionFor(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return "limited";
            return EnsureLoaded().TryGetValue(guid, out var e) ? e.Permission : "limited";
        }

        /// <summary>是否有任意插件启用。</summary>
        internal static bool AnyEnabled()
        {
            foreach (var entry in EnsureLoaded().Values) if (entry.Enabled) return true;
            return false;
        }

        internal static void SetEnabled(string guid, bool enabled)
        {
            if (string.IsNullOrEmpty(guid)) return;
            var entries = EnsureLoaded();
            // An entry created here stays in memory even when the value turns out unchanged and
            // nothing is saved: a new entry already has Enabled false.
            if (!entries.TryGetValue(guid, out var e)) { e = new Entry(); entries[guid] = e; }
            if (e.Enabled == enabled) return;
            e.Enabled = enabled;
            Save();
        }

        /// <summary>循环切换该插件权限档（limited→readonly→takeover）并保存，返回新档位。</summary>
        internal static string CyclePermission(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return "limited";
            var entries = EnsureLoaded();
            if (!entries.TryGetValue(guid, out var e)) { e = new Entry(); entries[guid] = e; }
            var index = Array.IndexOf(TierCycle, e.Permission);
            // Example: "takeover" is at index 2, so (2+1+3)%3 = 0 gives "limited". A tier not in
            // the array has index -1, so (-1+1+3)%3 = 0 also gives "limited".
            e.Permission = TierCycle[(index + 1 + TierCycle.Length) % TierCycle.Length];
            Save();
            return e.Permission;
        }

        /// <summary>更新并持久化权限档位；非法档位忽略。</summary>
        internal static void SetPermission(string guid, string permission)
        {
            // Tiers that Protocol.IsValidPermissionLevel rejects leave the entry untouched.
            if (string.IsNullOrEmpty(guid) || !Protocol.IsValidPermissionLevel(permission)) return;
            var entries = EnsureLoaded();
            if (!entries.TryGetValue(guid, out var e)) { e = new Entry(); entries[guid] = e; }
            if (string.Equals(e.Permission, permission, StringComparison.Ordinal)) return;
            e.Permission = permission;
            Save();
        }

        /// <summary>丢弃缓存，下次按需重读。</summary>
        internal static void Reload() => _entries = null;

        private static Dictionary<string, Entry> EnsureLoaded()
        {
            if (_entries != null) return _entries;
            // Keys ignore case, matching how ModManifest keys its GUIDs.
            var entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            _entries = entries;   // 先赋值再读盘：避免读盘触发的递归重入
            try
            {
                var path = PathFor();
                if (!File.Exists(path)) return entries;
                var root = JsonValue.Parse(File.ReadAllText(path));
                if (root == null || !root.IsObject) return entries;
                // Each member of the "mods" object is one GUID; members that are not objects are
                // skipped.
                foreach (var member in root["mods"].Members)
                {
                    if (!member.Value.IsObject) continue;
                    var entry = new Entry
                    {
                        Enabled = member.Value["enabled"].AsBool(false),
                        Permission = member.Value["permission"].AsString("limited"),
                    };
                    // A stored tier that is not valid is read as limited, and the next Save writes
                    // it back as limited.
                    if (!Protocol.IsValidPermissionLevel(entry.Permission)) entry.Permission = "limited";
                    entries[member.Key] = entry;
                }
            }
            // A file that can't be read now is read again on the next call and not saved over;
            // malformed content starts a fresh list.
            catch (Exception e) { if (!(e is FormatException)) _entries = null; Plugin.Log?.LogWarning("[mods] 读取 mods.json 失败：" + e.Message); }
            return entries;
        }

        private static void Save()
        {
            if (_entries == null) return;
            try
            {
                var root = JsonValue.NewObject();
                root.Set("schema", SchemaVersion);
                var mods = JsonValue.NewObject();
                foreach (var kv in _entries)
                {
                    var item = JsonValue.NewObject();
                    item.Set("enabled", kv.Value.Enabled);
                    item.Set("permission", kv.Value.Permission);
                    mods.Set(kv.Key, item);
                }
                root.Set("mods", mods);
                var path = PathFor();
                var dir = Path.GetDirectoryName(path);
                // 防止 CreateDirectory(null/空) 让保存失败。
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The content goes to a .tmp file first and is then copied over mods.json, so a
                // failure while writing leaves the old file intact. The temporary file is removed
                // afterwards.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, root.ToJson());
                File.Copy(tmp, path, overwrite: true);
                File.Delete(tmp);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[mods] 保存 mods.json 失败：" + e.Message); }
        }
    }
}
