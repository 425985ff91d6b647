/*
 * Holds the configuration status reported in a JSON payload: a state string, the chosen provider
 * and model, the provider list, thinking and permission levels, and disabled tools. Parse starts
 * from the constructor's defaults and overrides them with the keys that are present. It fills
 * Provider and Model from the nested "active" object when the top-level keys are empty, and builds
 * a single provider entry when the payload lists none. IsReady and NeedsKey test the state string,
 * and NeedsKey also sets that built provider's HasKey flag.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ConfigState {
        public string State { get; private set; }
        public string Provider { get; private set; }
        public string Model { get; private set; }
        public string ActiveProvider { get; private set; }
        public string ActiveModel { get; private set; }
        public List<ProviderInfo> Providers { get; private set; }
        public string ThinkingLevel { get; private set; }
        public string PermissionLevel { get; private set; }
        public List<string> DisabledTools { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// Defaults to "missing_key" with empty lists, so a null payload parses to a state where
        /// NeedsKey is true and neither list is null.
        /// </summary>
        public ConfigState() {
            State = "missing_key";
            Providers = new List<ProviderInfo>();
            DisabledTools = new List<string>();
        }

        public bool IsReady {
            get { return State == "ready"; }
        }

        public bool NeedsKey {
            get { return State == "missing_key" || State == "invalid_key"; }
        }

        /// <summary>
        /// Builds a state that reports IsReady without any payload; every other field keeps its
        /// constructor default.
        /// </summary>
        public static ConfigState AssumeReady() {
            return new ConfigState { State = "ready" };
        }

        public static ConfigState Parse(JsonValue payload) {
            var state = new ConfigState();
            if (payload == null || payload.IsNull) {
                return state;
            }
            string s = payload["state"].AsString(null);
            // An empty or missing "state" keeps the "missing_key" default rather than clearing it.
            if (!string.IsNullOrEmpty(s)) {
                state.State = s;
            }
            var active = payload["active"];
            if (active != null && active.IsObject) {
                state.ActiveProvider = active["provider"].AsString(null);
                state.ActiveModel = active["model"].AsString(null);
            }
            state.Provider = payload["provider"].AsString(null);
            state.Model = payload["model"].AsString(null);
            // Top-level "provider" and "model" win; the "active" values are used only when these
            // are null or empty.
            if (string.IsNullOrEmpty(state.Provider)) {
                state.Provider = state.ActiveProvider;
            }
            if (string.IsNullOrEmpty(state.Model)) {
                state.Model = state.ActiveModel;
            }
            state.ThinkingLevel = payload["thinkingLevel"].AsString(null);
            state.PermissionLevel = payload["permissionLevel"].AsString(null);
            state.Message = payload["message"].AsString(null);
            var disabled = payload["disabledTools"];
            if (disabled != null && disabled.IsArray) {
                foreach (var item in disabled.Items) {
                    string name = item.AsString(null);
                    if (!string.IsNullOrEmpty(name)) {
                        state.DisabledTools.Add(name);
                    }
                }
            }
            var providers = payload["providers"];
            if (providers != null && providers.IsArray) {
                foreach (var item in providers.Items) {
                    var p = ProviderInfo.Parse(item);
                    if (p != null) {
                        state.Providers.Add(p);
                    }
                }
            }
            // When no valid provider object was parsed but a provider id is known, one entry is
            // built with the id as both id and name, marked active, with HasKey set from
            // !NeedsKey. For example, HasKey is false when the state is "invalid_key". A model
            // entry named after the model id is added when a model is known.
            if (state.Providers.Count == 0 && !string.IsNullOrEmpty(state.Provider)) {
                var shim = ProviderInfo.Create(state.Provider, state.Provider, !state.NeedsKey, true);
                if (!string.IsNullOrEmpty(state.Model)) {
                    shim.Models.Add(ModelInfo.Create(state.Model, null));
                }
                state.Providers.Add(shim);
            }
            return state;
        }

        public override string ToString() {
            return State + " (provider=" + (Provider ?? "-") + ", model=" + (Model ?? "-") + ")";
        }
    }
}
