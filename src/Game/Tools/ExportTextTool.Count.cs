/*
 * Counts a prototype set's entries so callers can walk its dataArray by index, and treats a
 * missing set or array as empty.
 */
namespace DallaTor.Game.Tools
{
    internal sealed partial class ExportTextTool
    {
        /// <summary>一个原型表的条目数（表或 dataArray 缺失时为 0）；条目随后按 dataArray[i] 读取。</summary>
        static int Count<T>(ProtoSet<T> set) where T : Proto
        {
            return set != null && set.dataArray != null ? set.dataArray.Length : 0;
        }
    }
}
