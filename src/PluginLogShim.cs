// TEMPORARY: stands in for Plugin.Log, Plugin.Instance (Plugin.cs:33), Plugin.PluginVersion
// (Plugin.cs:27) and the members the UI calls through Plugin.Instance?.X (Plugin.cs:116-162,
// 427, 2159), while Plugin.cs is on the csproj's temporary list; deleted when Plugin.cs enters
// the build. No instance exists, so Plugin.Instance is always null here and the instance members
// below are never reached: they only carry the signatures of Plugin.cs.
using BepInEx.Logging;
using DallaTor.Common.Json;
using DallaTor.Input;

namespace DallaTor
{
    internal sealed class Plugin
    {
        public const string PluginVersion = "1.2.342";

        internal static ManualLogSource Log { get; set; }

        internal static Plugin Instance { get { return null; } }

        public string DataDir { get { return null; } }

        public string CurrentPermissionLevel { get { return null; } }

        public KeyChord CurrentKeyBinding(string action) { return KeyChord.None; }

        public string KeyConflict(string action, KeyChord chord) { return null; }

        public void ResetKeyBindingsFromSettings() { }

        public bool ApplyKeyBindingFromSettings(string action, KeyChord chord) { return false; }

        public void ApplyPermissionLevelFromSettings(string level) { }

        internal bool NotifyExtensionsChanged() { return false; }

        public void ApplyToolCatalogFromSettings(JsonValue payload) { }
    }
}
