/*
 * Describes one provider in the T_CONFIG_STATE catalog: id, display name, base URL, whether a key
 * is saved, whether it is active, and its own model list. Parse reads an entry from JSON and
 * rejects entries without an id. Create builds a local entry without a base URL, which ConfigState
 * uses when the payload lists no providers. Both paths initialize Models to an empty list.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>
    /// 服务商目录中的单个服务商条目（对应 T_CONFIG_STATE.providers[]）。
    /// </summary>
    public sealed class ProviderInfo {
        /// <summary>服务商 ID（T_CONFIG_UPDATE.provider 取值）。</summary>
        public string Id { get; private set; }
        /// <summary>显示名。</summary>
        public string Name { get; private set; }
        /// <summary>Base URL。</summary>
        public string BaseUrl { get; private set; }
        /// <summary>是否已保存密钥。</summary>
        public bool HasKey { get; private set; }
        /// <summary>是否为当前激活服务商。</summary>
        public bool IsActive { get; private set; }
        /// <summary>服务商自带的模型目录，无独立模型列表时为空数组。</summary>
        public List<ModelInfo> Models { get; private set; }

        /// <summary>从 JSON 值解析单个服务商；id 为空时返回 null。</summary>
        public static ProviderInfo Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            // A missing or empty id rejects the whole entry; ConfigState.Parse then drops the
            // resulting null.
            string id = value["id"].AsString();
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            ProviderInfo info = new ProviderInfo {
                Id = id,
                Name = value["name"].AsString(id),
                BaseUrl = value["baseUrl"].AsString(),
                HasKey = value["hasKey"].AsBool(),
                IsActive = value["isActive"].AsBool(),
                Models = new List<ModelInfo>()
            };
            // Invalid model items are skipped. A missing or non-array models field leaves the list
            // empty.
            JsonValue models = value["models"];
            if (models != null && models.IsArray) {
                foreach (JsonValue item in models.Items) {
                    ModelInfo m = ModelInfo.Parse(item);
                    if (m != null) {
                        info.Models.Add(m);
                    }
                }
            }
            return info;
        }

        /// <summary>构造一个本地占位的服务商条目（仅含 ID/显示名/键/激活状态）。</summary>
        public static ProviderInfo Create(
            string id,
            string name,
            bool hasKey,
            bool isActive) {
            // BaseUrl stays null here, and an empty name falls back to the id.
            return new ProviderInfo {
                Id = id,
                Name = string.IsNullOrEmpty(name) ? id : name,
                HasKey = hasKey,
                IsActive = isActive,
                Models = new List<ModelInfo>()
            };
        }

        public override string ToString() {
            // Prints the name, or the id when the name is null, followed by the model count, for
            // example "x (3 models)".
            return (Name ?? Id) + " (" + (Models == null ? 0 : Models.Count) + " models)";
        }
    }
}
