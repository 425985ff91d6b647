/*
 * Scans the marker pool of the loaded galactic data and cuts each marker word longer than two
 * characters down to its first two, copying the full word into the name first when the name is
 * empty.
 */
using System;
using BepInEx.Logging;
using Object = UnityEngine.Object;

namespace DallaTor.Game
{
    /// <summary>
    /// 修正存档中超长的地图标记简述：截断为 2 个字符，原文在名称为空时保存到名称中，
    /// 避免 MarkerUIRenderer 崩溃。
    /// </summary>
    internal static class MarkerSanitizer
    {
        /// <summary>
        /// Returns -1 when no game data or marker pool exists, 0 after a caught exception,
        /// otherwise how many markers were shortened.
        /// </summary>
        public static int FixAll(ManualLogSource log)
        {
            try
            {
                var galDigital = GameMain.data?.galacticDigital;
                if (galDigital?.markerPool == null) return -1;

                int count = Math.Min(galDigital.markerCursor, galDigital.markerPool.Length);
                int fixedCount = 0;
                for (int i = 1; i < count; i++)
                {
                    var marker = galDigital.markerPool[i];
                    if (marker == null || string.IsNullOrEmpty(marker.word)) continue;
                    if (marker.word.Length <= 2) continue;
                    // Example: word "ABCDE" with an empty name becomes name "ABCDE" and word "AB";
                    // a marker that already has a name just loses the extra characters.
                    if (string.IsNullOrEmpty(marker.name)) marker.name = marker.word;
                    marker.word = marker.word.Substring(0, 2);
                    fixedCount++;
                }
                if (fixedCount > 0)
                    log?.LogWarning($"[marker] 已修正 {fixedCount} 个超长地图简述，避免 MarkerUIRenderer 崩溃");
                return fixedCount;
            }
            catch (Exception ex)
            {
                log?.LogWarning($"[marker] 修正旧标记失败：{ex.Message}");
                return 0;
            }
        }
    }
}
