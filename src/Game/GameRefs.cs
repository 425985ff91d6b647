/*
 * Wraps reads of global game state (GameMain, VFInput, UIRoot, Localization, GameHistoryData) in
 * static members, most of which catch exceptions and return a fixed fallback instead. The session
 * checks combine into IsInGame, and the UI lookups walk from UIRoot down to the game menu. A
 * save's identity is a hash of its creation time and seed. The class also maps language ids to
 * codes, checks key bindings, sets the game's text-input flag and reports which blueprint-related
 * item tiers history marks as unlocked.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.Game
{
    internal static class GameRefs
    {
        public const string GameVersion = "0.10.30.3100";

        public static bool IsRunning
        {
            get
            {
                try { return GameMain.isRunning; }
                catch { return false; }
            }
        }

        public static bool IsLoading
        {
            get
            {
                try { return GameMain.isLoading; }
                catch { return false; }
            }
        }

        /// <summary>
        /// 主菜单演示模式：依次检查 <c>DSPGame.IsMenuDemo</c>、<c>GameMain.instance.isMenuDemo</c>，
        /// 最后看主菜单界面是否处于激活状态。读取出错时按演示态处理。
        /// </summary>
        public static bool IsMenuDemo
        {
            get
            {
                try
                {
                    if (DSPGame.IsMenuDemo) return true;
                    if (GameMain.instance != null && GameMain.instance.isMenuDemo) return true;
                    return UIRoot.instance != null
                        && UIRoot.instance.uiMainMenu != null
                        && UIRoot.instance.uiMainMenu.active;
                }
                catch { return true; }
            }
        }

        public static bool IsInGame
        {
            get
            {
                // True only when the game is running, not loading, has a main player and
                // IsMenuDemo is false. Because IsMenuDemo answers true on error, a failure there
                // also makes this false.
                try { return GameMain.isRunning && !GameMain.isLoading && GameMain.mainPlayer != null && !IsMenuDemo; }
                catch { return false; }
            }
        }

        public static bool TextInputActive
        {
            get { return VFInput.inputing; }
        }

        public static bool FullscreenGui
        {
            get { return VFInput.inFullscreenGUI; }
        }

        /// <summary>
        /// 建造工具是否激活：取 <c>PlayerAction_Build.active</c>。
        /// 玩家、控制器或建造动作为 null 时按「无工具」处理；读取抛出异常时偏向按「有工具」处理。
        /// </summary>
        public static bool BuildToolActive()
        {
            try
            {
                Player p = GameMain.mainPlayer;
                if (p == null) return false;
                PlayerController c = p.controller;
                if (c == null) return false;
                PlayerAction_Build b = c.actionBuild;
                if (b == null) return false;
                return b.active;
            }
            catch { return true; }
        }

        /// <summary>
        /// 诊断用：把快捷键门禁涉及的各项状态拼成一行日志文本。
        /// </summary>
        public static string DescribeHotkeyGate()
        {
            // Fields are appended in a fixed order, and the text stops at the first null among
            // player, controller and actionBuild, for example "... player=ok controller=null".
            // Only the VFInput and isRunning/isLoading flags go through SafeBool, so a false there
            // can also mean the read threw.
            StringBuilder sb = new StringBuilder(160);
            sb.Append("notNull=").Append(GameMain.notNull);
            sb.Append(" isRunning=").Append(SafeBool(() => GameMain.isRunning));
            sb.Append(" isLoading=").Append(SafeBool(() => GameMain.isLoading));
            sb.Append(" vf.inputing=").Append(SafeBool(() => VFInput.inputing));
            sb.Append(" vf.fullscreenGUI=").Append(SafeBool(() => VFInput.inFullscreenGUI));
            sb.Append(" vf.onGUI=").Append(SafeBool(() => VFInput.onGUI));
            Player p = GameMain.mainPlayer;
            if (p == null) { sb.Append(" player=null"); return sb.ToString(); }
            sb.Append(" player=ok");
            PlayerController c = p.controller;
            if (c == null) { sb.Append(" controller=null"); return sb.ToString(); }
            sb.Append(" controller=ok");
            PlayerAction_Build b = c.actionBuild;
            if (b == null) { sb.Append(" actionBuild=null"); return sb.ToString(); }
            sb.Append(" ab.active=").Append(b.active);
            BuildTool t = b.activeTool;
            if (t == null) { sb.Append(" activeTool=null"); }
            else
            {
                sb.Append(" activeTool=").Append(t.GetType().Name).Append('"').Append(t.name ?? "-").Append('"');
            }
            // With no active tool this prints isNoneTool=False, because "is" is false for null.
            sb.Append(" isNoneTool=").Append(t is BuildTool_None);
            sb.Append(" => BuildToolActive=").Append(BuildToolActive());
            return sb.ToString();
        }

        /// <summary>
        /// Any exception from the getter is reported as false.
        /// </summary>
        private static bool SafeBool(Func<bool> get)
        {
            try { return get(); } catch { return false; }
        }

        /// <summary>
        /// Builds "&lt;creation ticks in hex&gt;:&lt;seedKey64 in hex&gt;" and hashes it to a
        /// 16-digit hex key; for example, ticks 255 and seed 26 give "ff:1a" before hashing.
        /// Returns null when no game is running, data or gameDesc is missing, or a read throws.
        /// </summary>
        public static string CurrentSaveKey()
        {
            try
            {
                if (!GameMain.isRunning) return null;
                GameData data = GameMain.data;
                if (data == null) return null;
                GameDesc desc = data.gameDesc;
                if (desc == null) return null;
                string combined = desc.creationTime.Ticks.ToString("x", CultureInfo.InvariantCulture) + ":"
                    + desc.seedKey64.ToString("x", CultureInfo.InvariantCulture);
                return Fnv1a64Hex(combined);
            }
            catch { return null; }
        }

        public static string CurrentSaveName()
        {
            try
            {
                if (!GameMain.isRunning) return null;
                return GameMain.data != null ? GameMain.data.gameName : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 64-bit FNV-1a with its standard offset basis and prime. Each char is fed as its low byte
        /// and then its high byte, which matches hashing the string's UTF-16LE bytes; "x16" pads
        /// the result to exactly 16 lowercase hex digits.
        /// </summary>
        private static string Fnv1a64Hex(string text)
        {
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                hash ^= (byte)(c & 0xFF);
                hash *= 1099511628211UL;
                hash ^= (byte)((c >> 8) & 0xFF);
                hash *= 1099511628211UL;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        public static UIRoot UiRoot
        {
            get { return UIRoot.instance; }
        }

        /// <summary>游戏菜单（ESC）的根节点；不在游戏内或读取出错时为 null。</summary>
        public static Transform GameMenuRoot
        {
            get { UIGameMenu menu = GameMenu; return menu != null ? menu.transform : null; }
        }

        /// <summary>游戏菜单里的「截图」按钮；聊天入口按钮排在它上方。</summary>
        public static Button GameMenuScreenshotButton
        {
            get { UIGameMenu menu = GameMenu; return menu != null ? menu.screenshotButton : null; }
        }

        private static UIGameMenu GameMenu
        {
            get
            {
                // Null when UIRoot or uiGame is missing, which also makes GameMenuRoot and
                // GameMenuScreenshotButton null.
                try { return UIRoot.instance != null && UIRoot.instance.uiGame != null ? UIRoot.instance.uiGame.gameMenu : null; }
                catch { return null; }
            }
        }

        /// <summary>当前存档是否为沙盒模式（沙盒工具只在沙盒存档里放行）。读取出错时按否处理。</summary>
        public static bool SandboxToolsEnabled
        {
            get
            {
                try
                {
                    GameDesc desc = GameMain.data != null ? GameMain.data.gameDesc : null;
                    return desc != null && desc.isSandboxMode;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// 游戏当前语言的语言码，由 <c>Localization.CurrentLanguageLCID</c> 映射而来。
        /// 本地化未加载或读取出错时返回 <c>unknown</c>，未知 LCID 返回 <c>lcid-编号</c>。
        /// </summary>
        public static string LanguageCode
        {
            get
            {
                try
                {
                    if (!Localization.Loaded) return "unknown";
                    // Eight LCIDs map to fixed codes; any other id N becomes "lcid-N".
                    switch (Localization.CurrentLanguageLCID)
                    {
                        case 2052: return "zh-CN";
                        case 1033: return "en-US";
                        case 1036: return "fr-FR";
                        case 1031: return "de-DE";
                        case 3082: return "es-ES";
                        case 1041: return "ja-JP";
                        case 1042: return "ko-KR";
                        case 1049: return "ru-RU";
                        default:   return "lcid-" + Localization.CurrentLanguageLCID;
                    }
                }
                catch { return "unknown"; }
            }
        }

        public static bool IsChinese
        {
            get
            {
                // False until Localization has loaded, whatever language is selected.
                try { return Localization.Loaded && Localization.isZHCN; }
                catch { return false; }
            }
        }

        public static string Translate(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Returns the key itself when Localization cannot translate it or throws, so a missing
            // entry shows its key rather than an empty text.
            try { return Localization.CanTranslate(key) ? Localization.Translate(key) : key; }
            catch { return key; }
        }

        /// <summary>
        /// 设置 <c>VFInput.inputing</c>，让游戏把键盘输入视为文本输入。
        /// 返回调用前的旧值，调用方在用完后用同一个值复原。
        /// </summary>
        public static bool SetTextInputActive(bool active)
        {
            // Unlike most members here there is no try/catch, so an exception from VFInput reaches
            // the caller.
            bool old = VFInput.inputing;
            VFInput.inputing = active;
            return old;
        }

        /// <summary>
        /// 按键是否被游戏当作快捷键处理：查 <c>VFInput.simple_buttons</c> 的单键列表，
        /// 再查 <c>VFInput.override_keys</c> 中不带修饰键的组合键。
        /// </summary>
        public static bool IsKeyBoundByGame(KeyCode key)
        {
            try
            {
                // Either list may be null and is then skipped; an exception anywhere is swallowed
                // and the key counts as unbound. A key bound only together with a modifier reports
                // false.
                KeyCode[] simple = VFInput.simple_buttons;
                if (simple != null)
                    foreach (KeyCode k in simple) if (k == key) return true;
                // modifier == 0 即裸键。
                CombineKey[] overrides = VFInput.override_keys;
                if (overrides != null)
                    foreach (CombineKey ck in overrides)
                        if (ck.keyCode == (int)key && ck.modifier == 0) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Without history every field keeps its default: Available false, tiers 0 and flags false.
        /// Each tier is the index of the highest unlocked id in its table, clamped to 0. Piler
        /// comes from history.ItemUnlocked(2040), and Stacking copies it.
        /// </summary>
        public static BlueprintTierInfo CurrentBlueprintTiers()
        {
            BlueprintTierInfo result = new BlueprintTierInfo();
            GameHistoryData history = GameMain.history;
            if (history == null) return result;
            result.Available = true;
            result.Assembler = Math.Max(0, HighestUnlocked(history, BlueprintAssemblers));
            result.Belt = Math.Max(0, HighestUnlocked(history, BlueprintBelts));
            result.Inserter = Math.Max(0, HighestUnlocked(history, BlueprintInserters));
            result.Piler = history.ItemUnlocked(2040);
            result.Stacking = result.Piler;
            return result;
        }

        private static readonly int[] BlueprintBelts = { 2001, 2002, 2003 };
        private static readonly int[] BlueprintInserters = { 2011, 2012, 2013, 2014 };
        private static readonly int[] BlueprintAssemblers = { 2303, 2304, 2305 };

        /// <summary>
        /// Scans from the last id backwards and returns the first unlocked index; with only the
        /// second of three ids unlocked it returns 1. It returns -1 when none is unlocked, and the
        /// caller clamps that, so "none" and "only the first" both read as 0.
        /// </summary>
        private static int HighestUnlocked(GameHistoryData history, int[] ids)
        {
            for (int i = ids.Length - 1; i >= 0; i--)
                if (history.ItemUnlocked(ids[i])) return i;
            return -1;
        }

        /// <summary>
        /// Filled only by CurrentBlueprintTiers; the tier fields are indexes into its id tables,
        /// not item ids.
        /// </summary>
        public struct BlueprintTierInfo
        {
            public bool Available;
            public int Assembler;
            public int Belt;
            public int Inserter;
            public bool Piler;
            public bool Stacking;
        }
    }
}
