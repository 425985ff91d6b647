/*
 * Makes the native goal panel appear for AI goals in saves where the game hides it. Apply stores
 * the two flags on every call, but installs the Harmony patches only on the first call that has
 * either flag on; later calls only change what the patch methods decide. The DetermineVisible
 * postfix can only turn a hidden panel visible, and picks the sandbox or free-explore flag by the
 * save's mode. For GoalLogic.Init, the prefix and finalizer share a __state flag: the prefix
 * clears isSandboxMode, and the finalizer puts it back. Unpatch removes every patch under this
 * Harmony id, so a later Apply can patch again.
 */
using System;
using HarmonyLib;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 目标面板显示覆盖：游戏在“自由探索（关闭目标）”和沙盒存档里隐藏目标面板；
    /// 按配置 Goals.ShowAiGoalsInFreeExplore / ShowAiGoalsInSandbox，在有活动 AI 目标时仍显示它。
    /// 通过 Harmony 给 UIGoalPanel.DetermineVisible 加后置补丁；沙盒存档里 GoalLogic.Init 会提前退出，
    /// 另给它加前置补丁：有 AI 目标时只在 Init 期间清掉沙盒标记，让目标系统照常初始化。Unpatch 时全部撤掉。
    /// </summary>
    internal static class GoalPanelOverride
    {
        private const string HarmonyId = "dallator.goal-panel";
        private static Harmony _harmony;
        private static bool _showInFreeExplore;
        private static bool _showInSandbox;

        /// <summary>沙盒存档里是否显示（并为此初始化）AI 目标。</summary>
        public static bool SandboxEnabled { get { return _harmony != null && _showInSandbox; } }

        /// <summary>关闭目标的存档里，面板是否仍会为 AI 目标显示。</summary>
        public static bool PanelShowsInOffMode() { return _harmony != null && _showInFreeExplore; }

        public static void Apply(bool showInFreeExplore, bool showInSandbox)
        {
            _showInFreeExplore = showInFreeExplore;
            _showInSandbox = showInSandbox;
            // Already patched: the flags just stored take effect through the patch methods, with
            // no repatching.
            if (_harmony != null) return;
            // Both off: the native behaviour is kept and nothing is patched.
            if (!showInFreeExplore && !showInSandbox) return;
            var harmony = new Harmony(HarmonyId);
            var target = AccessTools.Method(typeof(UIGoalPanel), "DetermineVisible");
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(GoalPanelOverride), nameof(DetermineVisiblePostfix)));
            harmony.Patch(AccessTools.Method(typeof(GoalLogic), "Init"),
                prefix: new HarmonyMethod(typeof(GoalPanelOverride), nameof(GoalLogicInitPrefix)),
                finalizer: new HarmonyMethod(typeof(GoalPanelOverride), nameof(GoalLogicInitFinalizer)));
            _harmony = harmony;
        }

        public static void Unpatch()
        {
            if (_harmony == null) return;
            _harmony.UnpatchAll(HarmonyId);
            // Cleared so SandboxEnabled and PanelShowsInOffMode report false again, and so the
            // next Apply installs fresh patches.
            _harmony = null;
        }

        private static void DetermineVisiblePostfix(ref bool __result)
        {
            // The postfix never hides a panel the game already shows.
            if (__result) return;
            // Any exception while checking goals is swallowed, which leaves the game's own
            // visibility result in place.
            try
            {
                var desc = GameMain.data != null ? GameMain.data.gameDesc : null;
                if (desc == null || !GameGoals.HasActiveAiGoals()) return;
                __result = desc.isSandboxMode ? _showInSandbox : _showInFreeExplore;
            }
            catch (Exception) { }
        }

        /// <summary>沙盒存档且有活动 AI 目标时，Init 期间暂时清掉沙盒标记；__state 记下要不要还原。</summary>
        private static void GoalLogicInitPrefix(GameData data, out bool __state)
        {
            __state = false;
            try
            {
                var desc = data != null ? data.gameDesc : null;
                // If any condition is missing, __state stays false and the finalizer leaves the
                // save untouched.
                if (!_showInSandbox || desc == null || !desc.isSandboxMode || !GameGoals.HasActiveAiGoals()) return;
                desc.isSandboxMode = false;
                __state = true;
            }
            catch (Exception) { }
        }

        // Runs even when Init throws, so the save never stays out of sandbox mode.
        private static void GoalLogicInitFinalizer(GameData data, bool __state)
        {
            if (__state) data.gameDesc.isSandboxMode = true;
        }
    }
}
