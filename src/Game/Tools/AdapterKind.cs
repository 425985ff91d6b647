/*
 * Enumerates the adapter kinds for a plugin's tools; None, the first value, is the default.
 */
namespace DallaTor.Game.Tools
{
    /// <summary>一个插件的工具声明从哪里来（或为何不可用）。</summary>
    internal enum AdapterKind
    {
        None,
        Builtin,
        Bundled,
        External,
        ExternalAi,
        Ai,
        VersionMismatch,
        Invalid,
        Unavailable
    }
}
