/*
 * Holds one blueprint card's metadata, read from a JSON payload and used for query results,
 * receipts and history. Parse copies each field from the payload into a new instance. DisplayTitle
 * chooses the card heading from Name first, then FileName, then a fixed fallback label.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>在助手消息下方渲染的蓝图卡片（查询/回执/历史共用）。</summary>
    public sealed class BlueprintCardInfo {
        public string Path { get; private set; }
        public string RelPath { get; private set; }
        public string FileName { get; private set; }
        public string Name { get; private set; }
        public string Item { get; private set; }
        public int ItemId { get; private set; }
        public double Rate { get; private set; }
        public int Buildings { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public string Author { get; private set; }
        /// <summary>
        /// Unlike the other properties, CreatedAt has a public setter, and Parse never reads it, so
        /// it stays unset unless a caller assigns it.
        /// </summary>
        public string CreatedAt { get; set; }
        public string Version { get; private set; }
        public string Attributes { get; private set; }
        public string Description { get; private set; }
        public string Source { get; private set; }
        public string License { get; private set; }
        public string Repository { get; private set; }

        /// <summary>
        /// Returns Name when it is non-empty. Otherwise it returns the file name with a trailing
        /// ".txt" removed in any letter case, so "Smelter.TXT" gives "Smelter". When there is
        /// neither a name nor a file name, it returns a fixed label.
        /// </summary>
        public string DisplayTitle {
            get {
                if (!string.IsNullOrEmpty(Name)) {
                    return Name;
                }
                string f = FileName;
                if (string.IsNullOrEmpty(f)) {
                    return "蓝图";
                }
                if (f.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase)) {
                    // The 4 is the length of ".txt", and the EndsWith check guarantees the string
                    // is at least that long. A file name of exactly ".txt" becomes an empty
                    // string.
                    return f.Substring(0, f.Length - 4);
                }
                return f;
            }
        }

        /// <summary>解析 T_BLUEPRINT_CARD（action=query_blueprint 的每条 results 项）。</summary>
        public static BlueprintCardInfo Parse(JsonValue payload) {
            BlueprintCardInfo info = new BlueprintCardInfo();
            // A null or JSON-null payload still returns an instance, with every property at its
            // default value, so callers never receive null from Parse.
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.Path = payload["path"].AsString();
            info.RelPath = payload["relPath"].AsString();
            info.FileName = payload["fileName"].AsString();
            info.Name = payload["name"].AsString();
            info.Item = payload["item"].AsString();
            // For numeric fields, whatever AsInt and AsDouble return on a missing or non-numeric
            // value is stored unchanged.
            info.ItemId = payload["itemId"].AsInt();
            info.Rate = payload["rate"].AsDouble();
            info.Buildings = payload["buildings"].AsInt();
            info.Width = payload["width"].AsInt();
            info.Height = payload["height"].AsInt();
            info.Author = payload["author"].AsString();
            info.Version = payload["version"].AsString();
            info.Attributes = payload["attributes"].AsString();
            info.Description = payload["description"].AsString();
            info.Source = payload["source"].AsString();
            info.License = payload["license"].AsString();
            info.Repository = payload["repository"].AsString();
            return info;
        }
    }
}
