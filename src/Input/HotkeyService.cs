/*
 * Decides once per frame whether the plugin window's hotkey should open or close the window, and
 * reports once per key whether that key clashes with the game. ShouldToggle is meant to be polled
 * every frame. It records whether the chord went down, then checks gates in a fixed order and
 * gives a reason whenever it swallows a press. SetKey replaces the chord and re-arms
 * RunConflictScan, which reports once for each key whether the game itself binds it.
 */
using DallaTor.Config;
using DallaTor.Game;
using DallaTor.UI;
using UnityEngine;

namespace DallaTor.Input
{
    /// <summary>
    /// 插件窗口开关热键：判定本帧是否应切换窗口，并检查热键与游戏按键的冲突。
    /// </summary>
    internal sealed class HotkeyService
    {
        private readonly PluginConfig _config;
        /// <summary>
        /// True after RunConflictScan has produced its report for the current Key; SetKey clears
        /// it.
        /// </summary>
        private bool _conflictLogged;

        /// <summary>
        /// The config is kept so that HotkeyRequireNoBuildTool is read on every call rather than
        /// copied at construction.
        /// </summary>
        public HotkeyService(PluginConfig config)
        {
            _config = config;
            Key = config.HotkeyChord;
        }

        /// <summary>当前热键（初始取自配置，可由 SetKey 改写）。</summary>
        public KeyChord Key { get; private set; }

        public void SetKey(KeyChord key)
        {
            Key = key;
            _conflictLogged = false;
        }

        /// <summary>当帧热键是否按下。</summary>
        public bool KeyPressedThisFrame { get; private set; }

        /// <summary>当帧是否按下 Esc。</summary>
        public bool EscapePressedThisFrame => UnityEngine.Input.GetKeyDown(KeyCode.Escape);

        /// <summary>
        /// 是否切换插件窗口。
        /// </summary>
        public bool ShouldToggle(bool windowOpen, bool inputFocused)
        {
            return ShouldToggle(windowOpen, inputFocused, out _);
        }

        /// <summary>
        /// 判定：热键本帧未按下则不动；改键捕获中、不在游戏内、输入框聚焦时让位；
        /// 已开窗时直接切换；打开时还要求不处于游戏文本输入、不处于全屏界面（并由开关控制建造工具让位）。
        /// </summary>
        public bool ShouldToggle(bool windowOpen, bool inputFocused, out string reason)
        {
            reason = null;
            // Cleared first so the property stays false on frames where the chord is not pressed.
            KeyPressedThisFrame = false;

            if (!KeyChordInput.IsPressedThisFrame(Key))
            {
                return false;
            }

            KeyPressedThisFrame = true;

            // These three gates run before the open/closed branch, so they block closing as well
            // as opening.
            if (ModelSettingsTab.IsCapturingKey)
            {
                reason = "设置页正在捕获快捷键";
                return false;
            }
            if (!GameRefs.IsInGame)
            {
                reason = "不在游戏内（开始菜单/载入中）";
                return false;
            }

            if (inputFocused)
            {
                reason = "输入框已聚焦（R 作为文字输入）";
                return false;
            }

            // Closing is allowed during game text input, fullscreen screens or an active build
            // tool; only opening checks those.
            if (windowOpen)
            {
                return true;
            }

            if (GameRefs.TextInputActive)
            {
                reason = "游戏文本输入中";
                return false;
            }

            if (GameRefs.FullscreenGui)
            {
                reason = "处于全屏界面";
                return false;
            }

            if (_config.HotkeyRequireNoBuildTool && GameRefs.BuildToolActive())
            {
                reason = "建造工具激活（让位给旋转建筑）";
                return false;
            }

            return true;
        }

        /// <summary>每次设键后做一次冲突检查，返回提示文字；已检查过则返回 null。</summary>
        public string RunConflictScan()
        {
            if (_conflictLogged)
            {
                return null;
            }

            // Set before the checks so that even an unresolvable chord is reported only once.
            _conflictLogged = true;
            if (!KeyChordInput.TryResolve(Key, out KeyCode code))
            {
                return $"热键 {Key.Format()} 无法解析成 KeyCode，请检查配置。";
            }

            if (!GameRefs.IsKeyBoundByGame(code))
            {
                return $"热键 {Key.Format()} 未在游戏按键表中出现，无冲突。";
            }

            string extra = _config.HotkeyRequireNoBuildTool
                ? "建造模式下自动让位（HotkeyRequireNoBuildTool=true）。"
                : "[警告] 已关闭建造模式让位，可能与「旋转建筑」冲突。";
            return $"热键 {Key.Format()} 已被游戏绑定。{extra} 如遇冲突可在配置中改键（可用 F8 等）。";
        }
    }
}
