// TEMPORARY: stands in for Plugin.Log (Plugin.cs:33) while Plugin.cs is on the csproj's temporary
// list; deleted when Plugin.cs enters the build.
using BepInEx.Logging;

namespace DallaTor
{
    internal static class Plugin
    {
        internal static ManualLogSource Log { get; set; }
    }
}
