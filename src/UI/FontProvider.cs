using System;
using System.Collections.Generic;
using DallaTor.Game;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// Finds a font that renders both CJK and Latin text, best source first:
    ///   1. a font already in use by the game's UI Texts, preferring the one used by CJK text;
    ///   2. failing that, a CJK font installed on the OS (Microsoft YaHei / SimHei / ...);
    /// with the Arial builtin as a last resort (Latin only — the log will say so).
    /// </summary>
    internal static class FontProvider
    {
        private static Font _cached;
        private static string _source;
        private static string _detail;

        /// <summary>Which font ended up in use, for the log: "borrowed-from-game-ui" / "os-font" / "builtin-arial(no-cjk)".</summary>
        public static string Source => _source;

        /// <summary>Human-readable detail about the chosen font, e.g. "SAIRAR（4 处中文文本在用，总计 275 处；正文用 Regular）". For the log only.</summary>
        public static string Detail => _detail;

        /// <summary>Whether the chosen font must cover CJK. Always true.</summary>
        private static bool NeedCjk => GameRefs.IsChinese || true;

        public static Font Resolve()
        {
            // A destroyed font compares equal to null under Unity's operator, so it triggers a
            // fresh scan. Otherwise the result is reused until Invalidate, including the Arial
            // fallback.
            if (_cached != null) return _cached;

            // The game UI goes first because a font already drawing the game's CJK text is known
            // to cover it. OS fonts vary by machine.
            Font fromUi = BorrowFromGameUi();
            if (fromUi != null)
            {
                _cached = fromUi;
                _source = "borrowed-from-game-ui";
                return _cached;
            }

            Font fromOs = FindOsCjkFont();
            if (fromOs != null)
            {
                _cached = fromOs;
                _source = "os-font";
                return _cached;
            }

            // Reached only when no loaded Text has a font and no listed OS font passes the CJK
            // probe.
            _cached = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _source = "builtin-arial(no-cjk)";
            return _cached;
        }

        /// <summary>Drop the cached font so the next Resolve() re-runs the scan, e.g. after the
        /// game UI has finished loading and more Texts show their final text.</summary>
        public static void Invalidate()
        {
            _cached = null;
            _source = null;
        }

        /// <summary>Walk every Text.font currently loaded; prefer the "SAIRAR" font when it is used
        /// by CJK text, otherwise the font used by the most CJK Texts, otherwise the most-used font.</summary>
        private static Font BorrowFromGameUi()
        {
            try
            {
                // Includes inactive and asset-only Texts, so hidden screens still count toward the
                // tallies.
                Text[] all = Resources.FindObjectsOfTypeAll<Text>();
                if (all == null) return null;

                // Count: font -> how many Texts currently use it; separately, among Texts whose
                // CURRENT text actually contains CJK, which font wins the most.
                var totalUse = new Dictionary<Font, int>();
                var cjkUse = new Dictionary<Font, int>();
                foreach (var t in all)
                {
                    if (t == null || t.font == null) continue;
                    int total;
                    totalUse.TryGetValue(t.font, out total);
                    totalUse[t.font] = total + 1;

                    if (ContainsCjk(t.text))
                    {
                        int cjk;
                        cjkUse.TryGetValue(t.font, out cjk);
                        cjkUse[t.font] = cjk + 1;
                    }
                }

                // Prefer the Regular-weight body font when it carries CJK text.
                foreach (var entry in cjkUse)
                {
                    // Matched by exact name. This font wins even when another font carries more
                    // CJK Texts.
                    if (entry.Key != null && entry.Key.name == "SAIRAR" && entry.Value > 0)
                    {
                        int total; totalUse.TryGetValue(entry.Key, out total);
                        _detail = $"{entry.Key.name}（{entry.Value} 处中文文本在用，总计 {total} 处；正文用 Regular）";
                        return entry.Key;
                    }
                }

                // Otherwise the CJK-most-used font.
                Font best = null; int bestScore = 0;
                foreach (var entry in cjkUse)
                {
                    // Strict greater-than keeps the first font met on a tie, in dictionary
                    // enumeration order.
                    if (entry.Value > bestScore) { best = entry.Key; bestScore = entry.Value; }
                }

                if (best != null)
                {
                    int total; totalUse.TryGetValue(best, out total);
                    _detail = $"{best.name}（{bestScore} 处中文文本在用，总计 {total} 处）";
                    return best;
                }

                // Nothing CJK in the scene yet — pick the most-used, hoping it still has a CJK
                // fallback compiled in.
                foreach (var entry in totalUse)
                {
                    // bestScore is still 0 here, because any CJK entry would have set best and
                    // returned above.
                    if (entry.Value > bestScore) { best = entry.Key; bestScore = entry.Value; }
                }
                if (best != null)
                {
                    _detail = $"{best.name}（无中文样本，取使用最多者，{bestScore} 处）";
                }

                // Null only when no loaded Text has a font. An exception also yields null, which
                // sends Resolve on to the OS fonts.
                return best;
            }
            catch
            {
            }
            return null;
        }

        private static bool ContainsCjk(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                // Any char above U+2E80 counts, so "HP 100" is false while a single kana or Hangul
                // character is true, not only Chinese.
                if (s[i] > 0x2E80) return true; // CJK Radicals Supplement and beyond
            }
            return false;
        }

        private static Font FindOsCjkFont()
        {
            HashSet<string> installed = null;
            try
            {
                var names = Font.GetOSInstalledFontNames();
                // If the installed list can't be read, installed stays null and every preferred
                // name is tried anyway.
                if (names != null) installed = new HashSet<string>(names);
            }
            catch
            {
            }

            foreach (string name in PreferredOsFonts)
            {
                if (installed != null && !installed.Contains(name)) continue;
                try
                {
                    // A failure on one name is swallowed and the next name is tried.
                    Font f = Font.CreateDynamicFontFromOSFont(name, 16);
                    // Only accept the font if it actually renders known Chinese characters.
                    if (f != null && CanRenderCjk(f)) return f;
                }
                catch
                {
                }
            }
            return null;
        }

        private static bool CanRenderCjk(Font font)
        {
            if (font == null) return false;
            try
            {
                // Mandatory-CJK probe: a font lacking these characters is rejected.
                return font.HasCharacter('铁') && font.HasCharacter('球');
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The order is the priority: the first installed name that passes the CJK probe wins.
        /// Several families appear under both a Latin and a Chinese name, and either spelling can
        /// match.
        /// </summary>
        private static readonly string[] PreferredOsFonts =
        {
            "Microsoft YaHei", "微软雅黑",
            "SimHei", "黑体",
            "SimSun", "宋体",
            "MS Gothic",
            "Malgun Gothic",
            "Noto Sans CJK SC", "Noto Sans CJK",
            "Source Han Sans SC",
            "WenQuanYi Micro Hei", "WenQuanYi Zen Hei", "Droid Sans Fallback", "AR PL UMing CN",
            "PingFang SC", "Hiragino Sans GB", "STHeiti",
            "Arial Unicode MS",
        };
    }
}
