/*
 * Parses the tools.state payload into the list of disabled tool names and the tool catalog.
 * ToolsStateInfo.Parse collects the disabled names itself and passes the toolCatalog array to
 * ToolCatalogEntryInfo.ParseList, which appends into whatever list the caller supplies. ParseList
 * therefore also serves any other payload that carries a toolCatalog array.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>
    /// 工具目录里的一项（ready / tools.state 的 toolCatalog[]）：设置页工具列表按它分组显示。
    /// </summary>
    public sealed class ToolCatalogEntryInfo {
        public string Name { get; private set; }
        public string Label { get; private set; }
        public string Description { get; private set; }
        public string Group { get; private set; }
        public string Source { get; private set; }
        public string SourceName { get; private set; }
        public int Risk { get; private set; }

        /// <summary>
        /// Appends every entry of the array that has a name; entries without one are dropped. A
        /// missing or non-array value adds nothing.
        /// </summary>
        public static void ParseList(JsonValue array, List<ToolCatalogEntryInfo> target) {
            // A null target returns here as well, so callers get no exception and no entries
            // instead of a failure.
            if (array == null || !array.IsArray || target == null) {
                return;
            }
            foreach (JsonValue item in array.Items) {
                string name = item["name"].AsString(null);
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }
                // Only the name is required; every other text field may be null, and Risk reads as
                // 0 when absent.
                target.Add(new ToolCatalogEntryInfo {
                    Name = name,
                    Label = item["label"].AsString(null),
                    Description = item["description"].AsString(null),
                    Group = item["group"].AsString(null),
                    Source = item["source"].AsString(null),
                    SourceName = item["sourceName"].AsString(null),
                    Risk = item["risk"].AsInt(0)
                });
            }
        }
    }

    /// <summary>tools.state：tools.set 之后 sidecar 回的被关掉的工具名与完整工具目录。</summary>
    public sealed class ToolsStateInfo {
        public bool Ok { get; private set; }
        public List<string> Disabled { get; private set; } = new List<string>();
        public List<ToolCatalogEntryInfo> ToolCatalog { get; private set; } = new List<ToolCatalogEntryInfo>();

        /// <summary>
        /// Never returns null. Ok reads as false when absent; empty names in disabled are skipped.
        /// </summary>
        public static ToolsStateInfo Parse(JsonValue payload) {
            var info = new ToolsStateInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.Ok = payload["ok"].AsBool(false);
            foreach (JsonValue item in payload["disabled"].Items) {
                // Each item is read as a plain string; one that yields null or empty is not added,
                // so Disabled holds only usable names.
                string name = item.AsString(null);
                if (!string.IsNullOrEmpty(name)) {
                    info.Disabled.Add(name);
                }
            }
            // The catalog is parsed whatever ok says, so a reply with ok false can still carry the
            // full tool list.
            ToolCatalogEntryInfo.ParseList(payload["toolCatalog"], info.ToolCatalog);
            return info;
        }
    }
}
