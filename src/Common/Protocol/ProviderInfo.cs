/*
 * Describes one model provider with its id, display name, base URL, key flag, active flag and
 * models. Parse builds it from a JSON object and returns null unless the value is an object with a
 * non-empty "id". It keeps only the model entries that ModelInfo.Parse accepts. Create builds one
 * directly, as ConfigState does when a payload lists no providers.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ProviderInfo {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string BaseUrl { get; private set; }
        public bool HasKey { get; private set; }
        public bool IsActive { get; private set; }
        public List<ModelInfo> Models { get; private set; }

        public static ProviderInfo Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            string id = value["id"].AsString(null);
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            var info = new ProviderInfo {
                Id = id,
                Name = value["name"].AsString(id),
                BaseUrl = value["baseUrl"].AsString(null),
                HasKey = value["hasKey"].AsBool(false),
                IsActive = value["isActive"].AsBool(false),
                Models = new List<ModelInfo>()
            };
            var arr = value["models"];
            if (arr != null && arr.IsArray) {
                foreach (var item in arr.Items) {
                    var m = ModelInfo.Parse(item);
                    if (m != null) {
                        info.Models.Add(m);
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Name falls back to the id when empty. BaseUrl stays null and Models starts as an empty
        /// list, so callers can add models to it.
        /// </summary>
        public static ProviderInfo Create(string id, string name, bool hasKey, bool isActive) {
            return new ProviderInfo {
                Id = id,
                Name = string.IsNullOrEmpty(name) ? id : name,
                HasKey = hasKey,
                IsActive = isActive,
                Models = new List<ModelInfo>()
            };
        }

        /// <summary>
        /// Tolerates a null Models list and uses Id when Name is null.
        /// </summary>
        public override string ToString() {
            return (Name ?? Id) + " (" + (Models == null ? 0 : Models.Count) + " models)";
        }
    }
}
