/*
 * Parses the model catalog for one provider. ModelCatalogResult.Parse reads the provider, source,
 * error and resolved base URL from a T_MODELS_STATE object. It passes each element of the models
 * array to ModelInfo.Parse and keeps only entries that have a non-empty id. ProviderInfo reuses
 * ModelInfo.Parse for its own models array, and ConfigState builds a single entry with
 * ModelInfo.Create.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>
    /// 模型目录中的单个模型条目（对应 T_MODELS_STATE.models[]）。
    /// </summary>
    public sealed class ModelInfo {
        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>从 JSON 值解析单个模型；id 为空时返回 null。</summary>
        public static ModelInfo Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            string id = value["id"].AsString();
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            // The id is passed as the AsString default for name, so a model without a name field
            // is shown by its id.
            return new ModelInfo { Id = id, Name = value["name"].AsString(id) };
        }

        /// <summary>构造模型条目；name 为空时取 id。</summary>
        public static ModelInfo Create(string id, string name = null) {
            // Same fallback as Parse, except that an empty name also falls back to the id, so
            // Create("m1", "") gives Name "m1".
            return new ModelInfo {
                Id = id,
                Name = string.IsNullOrEmpty(name) ? id : name
            };
        }

        public override string ToString() {
            // Shows the Id when Name is empty.
            return string.IsNullOrEmpty(Name) ? Id : Name;
        }
    }

    /// <summary>
    /// 一次模型目录刷新的解析结果（T_MODELS_STATE）。
    /// </summary>
    public sealed class ModelCatalogResult {
        /// <summary>服务商 ID。</summary>
        public string Provider { get; private set; }
        /// <summary>已解析的模型列表。</summary>
        public List<ModelInfo> Models { get; private set; }
        /// <summary>数据来源。</summary>
        public string Source { get; private set; }
        /// <summary>错误描述。</summary>
        public string Error { get; private set; }
        /// <summary>解析后使用的 Base URL。</summary>
        public string ResolvedBaseUrl { get; private set; }

        public ModelCatalogResult() {
            Models = new List<ModelInfo>();
        }

        /// <summary>解析 T_MODELS_STATE 载荷；value 为缺失或非对象时返回空结果。</summary>
        public static ModelCatalogResult Parse(JsonValue value) {
            ModelCatalogResult result = new ModelCatalogResult();
            // A missing or non-object value yields an empty Models list and null strings, so
            // callers can still iterate Models.
            if (value == null || !value.IsObject) {
                return result;
            }
            result.Provider = value["provider"].AsString();
            result.Source = value["source"].AsString();
            result.Error = value["error"].AsString();
            result.ResolvedBaseUrl = value["resolvedBaseUrl"].AsString();

            JsonValue models = value["models"];
            // A missing or non-array models field leaves the list empty, and invalid items are
            // skipped without raising an error.
            if (models != null && models.IsArray) {
                foreach (JsonValue item in models.Items) {
                    ModelInfo info = ModelInfo.Parse(item);
                    if (info != null) {
                        result.Models.Add(info);
                    }
                }
            }
            return result;
        }
    }
}
