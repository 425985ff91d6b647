/*
 * Represents a configuration status: a state string, the active provider and model, the reasoning
 * level, a message and a provider catalog. Parse builds it from a T_CONFIG_STATE payload and fills
 * Providers through ProviderInfo.Parse. When the payload lists no providers but names one, Parse
 * synthesizes a single active entry from the top-level provider and model. AssumeReady gives a
 * local placeholder whose state is ready.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ConfigState {
        public string State { get; private set; }

        /// <summary>当前激活的服务商 ID。</summary>
        public string Provider { get; private set; }

        /// <summary>激活服务商当前使用的模型 ID。</summary>
        public string Model { get; private set; }

        /// <summary>服务商目录（只读）。</summary>
        public List<ProviderInfo> Providers { get; private set; }
        /// <summary>当前推理强度/模式。</summary>
        public string ThinkingLevel { get; private set; }
        /// <summary>配置状态说明（如报错原因）。</summary>
        public string Message { get; private set; }

        /// <summary>
        /// A new instance starts as "missing_key", so NeedsKey is true and IsReady is false until a
        /// state is parsed or assigned.
        /// </summary>
        public ConfigState() {
            State = "missing_key";
            Providers = new List<ProviderInfo>();
        }

        public bool IsReady {
            get { return State == "ready"; }
        }

        /// <summary>
        /// Both a missing key and an invalid key count as needing a key. Any other state that is
        /// not "ready" makes both IsReady and NeedsKey false.
        /// </summary>
        public bool NeedsKey {
            get { return State == "missing_key" || State == "invalid_key"; }
        }

        /// <summary>本地乐观占位（状态设为 ready）。</summary>
        public static ConfigState AssumeReady() {
            return new ConfigState { State = "ready" };
        }

        /// <summary>解析 T_CONFIG_STATE 载荷；payload 为空时取默认值。</summary>
        public static ConfigState Parse(JsonValue payload) {
            ConfigState r = new ConfigState();
            if (payload == null || payload.IsNull) {
                return r;
            }
            string state = payload["state"].AsString();
            // An empty or absent state keeps the "missing_key" default instead of overwriting it.
            if (!string.IsNullOrEmpty(state)) {
                r.State = state;
            }
            r.Provider = payload["provider"].AsString();
            r.Model = payload["model"].AsString();
            r.ThinkingLevel = payload["thinkingLevel"].AsString();
            r.Message = payload["message"].AsString();
            // Readiness is captured here and used only as HasKey for the synthesized entry below:
            // a ready state is taken to mean the active provider has a key.
            bool activeHasKey = r.IsReady;
            JsonValue providers = payload["providers"];
            // Entries rejected by ProviderInfo.Parse, because they are not objects or have an
            // empty id, are dropped silently.
            if (providers != null && providers.IsArray) {
                foreach (JsonValue item in providers.Items) {
                    ProviderInfo info = ProviderInfo.Parse(item);
                    if (info != null) {
                        r.Providers.Add(info);
                    }
                }
            }
            // providers 为空时用顶层 provider 构造一个本地占位条目。
            if (r.Providers.Count == 0 && !string.IsNullOrEmpty(r.Provider)) {
                // The provider id doubles as the display name, and the entry is marked active. For
                // example, provider "x", model "m", state "ready" and no providers gives one entry
                // x with HasKey true, IsActive true and a single model m.
                ProviderInfo local = ProviderInfo.Create(
                    r.Provider,
                    r.Provider,
                    activeHasKey,
                    true);
                if (!string.IsNullOrEmpty(r.Model)) {
                    local.Models.Add(ModelInfo.Create(r.Model, null));
                }
                r.Providers.Add(local);
            }
            return r;
        }

        public override string ToString() {
            // A null provider or model prints as "-".
            return State + " (provider=" + (Provider ?? "-") + ", model=" + (Model ?? "-") + ")";
        }
    }
}
