/*
 * A two-value choice that tells viewing a blueprint apart from pasting it.
 */
namespace DallaTor.UI
{
    /// <summary>蓝图卡片上的动作：查看（打开蓝图浏览器）或使用（进入粘贴模式）。</summary>
    internal enum BlueprintCardAction
    {
        Inspect,
        Paste
    }
}
