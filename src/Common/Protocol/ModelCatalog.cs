/*
 * Parses model and provider catalogue responses and a provider connection test result.
 * ModelCatalogResult and ProviderCatalogResult read a JSON object and collect items parsed by
 * ModelInfo.Parse and ProviderCatalogEntry.Parse. Entries that are not objects or lack an id are
 * skipped. The result parsers always return an object with a non-null list, left empty with null
 * fields when the value is not a JSON object.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ModelInfo {
        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Requires an object with a non-empty "id". The name falls back to the id when the "name"
        /// key is missing.
        /// </summary>
        public static ModelInfo Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            string id = value["id"].AsString(null);
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            return new ModelInfo {
                Id = id,
                Name = value["name"].AsString(id)
            };
        }

        /// <summary>
        /// A null or empty name is replaced by the id. ConfigState uses this to build a placeholder
        /// model entry.
        /// </summary>
        public static ModelInfo Create(string id, string name = null) {
            return new ModelInfo {
                Id = id,
                Name = string.IsNullOrEmpty(name) ? id : name
            };
        }

        /// <summary>
        /// Falls back to Id only when Name is null or empty.
        /// </summary>
        public override string ToString() {
            return string.IsNullOrEmpty(Name) ? Id : Name;
        }
    }

    public sealed class ModelCatalogResult {
        public string Provider { get; private set; }
        public List<ModelInfo> Models { get; private set; }
        public string Source { get; private set; }
        public string Error { get; private set; }
        public string ResolvedBaseUrl { get; private set; }

        public ModelCatalogResult() {
            Models = new List<ModelInfo>();
        }

        public static ModelCatalogResult Parse(JsonValue value) {
            var result = new ModelCatalogResult();
            // A non-object value, including an array, yields an empty result rather than null, so
            // callers can read Models without a null check.
            if (value == null || !value.IsObject) {
                return result;
            }
            result.Provider = value["provider"].AsString(null);
            result.Source = value["source"].AsString(null);
            result.Error = value["error"].AsString(null);
            result.ResolvedBaseUrl = value["resolvedBaseUrl"].AsString(null);
            var arr = value["models"];
            if (arr != null && arr.IsArray) {
                foreach (var item in arr.Items) {
                    var m = ModelInfo.Parse(item);
                    if (m != null) {
                        result.Models.Add(m);
                    }
                }
            }
            return result;
        }
    }

    public sealed class ProviderCatalogEntry {
        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Same rules as ModelInfo.Parse: null for non-objects or an empty id, and a missing name
        /// takes the id.
        /// </summary>
        public static ProviderCatalogEntry Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            string id = value["id"].AsString(null);
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            return new ProviderCatalogEntry {
                Id = id,
                Name = value["name"].AsString(id)
            };
        }

        public override string ToString() {
            return string.IsNullOrEmpty(Name) ? Id : Name;
        }
    }

    public sealed class ProviderCatalogResult {
        public List<ProviderCatalogEntry> Providers { get; private set; }
        public string Source { get; private set; }
        public string Error { get; private set; }

        public ProviderCatalogResult() {
            Providers = new List<ProviderCatalogEntry>();
        }

        public static ProviderCatalogResult Parse(JsonValue value) {
            var result = new ProviderCatalogResult();
            if (value == null || !value.IsObject) {
                return result;
            }
            result.Source = value["source"].AsString(null);
            result.Error = value["error"].AsString(null);
            var arr = value["providers"];
            if (arr != null && arr.IsArray) {
                foreach (var item in arr.Items) {
                    var entry = ProviderCatalogEntry.Parse(item);
                    if (entry != null) {
                        result.Providers.Add(entry);
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Result of testing one provider, with a success flag, a status number, the latency in
    /// milliseconds and a message. Parse returns an object with Ok false and zero numbers when the
    /// value is not an object, so a Status of 0 can also mean the key was absent.
    /// </summary>
    public sealed class ProviderTestResult {
        public string Provider { get; private set; }
        public bool Ok { get; private set; }
        public int Status { get; private set; }
        public int LatencyMs { get; private set; }
        public string Message { get; private set; }
        public string Source { get; private set; }
        public string ResolvedBaseUrl { get; private set; }

        public static ProviderTestResult Parse(JsonValue value) {
            var result = new ProviderTestResult();
            if (value == null || !value.IsObject) {
                return result;
            }
            result.Provider = value["provider"].AsString(null);
            result.Ok = value["ok"].AsBool(false);
            result.Status = value["status"].AsInt(0);
            result.LatencyMs = value["latencyMs"].AsInt(0);
            result.Message = value["message"].AsString(null);
            result.Source = value["source"].AsString(null);
            result.ResolvedBaseUrl = value["resolvedBaseUrl"].AsString(null);
            return result;
        }
    }
}
