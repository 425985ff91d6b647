// TEMPORARY: stands in for Plugin.Log and Plugin.Instance (Plugin.cs:33) while Plugin.cs is on
// the csproj's temporary list; deleted when Plugin.cs enters the build. No instance exists, so
// Plugin.Instance is always null here.
using BepInEx.Logging;

namespace DallaTor
{
    internal sealed class Plugin
    {
        internal static ManualLogSource Log { get; set; }

        internal static Plugin Instance { get { return null; } }

        internal bool NotifyExtensionsChanged() { return false; }
    }
}
