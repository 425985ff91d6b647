using System.Reflection;
using BepInEx.Logging;

namespace DallaTor.Tests
{
    /// <summary>Plugin.Log is set in Awake; tests that use the plug-in's classes without it set it here.</summary>
    internal static class TestLog
    {
        public static void Ensure()
        {
            if (Plugin.Log != null) return;
            typeof(Plugin).GetProperty("Log", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new ManualLogSource("test"));
        }
    }
}
