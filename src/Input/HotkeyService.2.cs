/*
 * Decides each frame whether the configured hotkey should open or close the plugin window, and
 * runs a one-time check for whether the game also binds that key. ShouldToggle gives a reason
 * whenever it refuses a press. Being outside the game or having chat input focused blocks both
 * opening and closing. Once the window is open, closing ignores the remaining checks. Opening is
 * also blocked by game text input, a fullscreen GUI, or an active build tool when the config asks
 * for it.
 */
using DallaTor.Config;
using DallaTor.Game;
using UnityEngine;

namespace DallaTor.Input
{
    internal sealed class HotkeyService
    {
        private readonly PluginConfig _config;
        /// <summary>
        /// Latches after the first RunConflictScan, so the scan result is produced once per
        /// instance.
        /// </summary>
        private bool _conflictLogged;

        public HotkeyService(PluginConfig config)
        {
            _config = config;
            // The key is copied once here, so this instance keeps using it even if the config
            // value changes later.
            Key = config.Hotkey;
        }

        public KeyCode Key { get; }

        /// <summary>
        /// Set only inside ShouldToggle, and true whenever the key went down this frame, even if
        /// the toggle was refused. Read it after ShouldToggle has run in the same frame.
        /// </summary>
        public bool KeyPressedThisFrame { get; private set; }

        public bool EscapePressedThisFrame => UnityEngine.Input.GetKeyDown(KeyCode.Escape);

        public bool ShouldToggle(bool windowOpen, bool inputFocused)
        {
            return ShouldToggle(windowOpen, inputFocused, out _);
        }

        public bool ShouldToggle(bool windowOpen, bool inputFocused, out string reason)
        {
            reason = null;
            // Cleared on every call so a press from an earlier frame does not stay visible.
            KeyPressedThisFrame = false;

            if (!UnityEngine.Input.GetKeyDown(Key))
            {
                return false;
            }

            KeyPressedThisFrame = true;

            if (!GameRefs.IsInGame)
            {
                reason = "不在游戏内（开始菜单/载入中）";
                return false;
            }

            // This check comes before the open-window check, so a focused input field also stops
            // the key from closing the window.
            if (inputFocused)
            {
                reason = "聊天输入框已聚焦（R 作为文字输入）";
                return false;
            }

            // 已经开着时，关闭不受其余条件限制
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

        /// <summary>
        /// Every call after the first returns null, so callers can show the message only when it is
        /// non-null.
        /// </summary>
        public string RunConflictScan()
        {
            if (_conflictLogged)
            {
                return null;
            }

            _conflictLogged = true;

            if (!GameRefs.IsKeyBoundByGame(Key))
            {
                return $"热键 {Key} 未在游戏按键表中出现，无冲突。";
            }

            var msg = _config.HotkeyRequireNoBuildTool
                ? "建造模式下自动让位（HotkeyRequireNoBuildTool=true）。"
                : "⚠ 已关闭建造模式让位，可能与「旋转建筑」冲突。";

            return $"热键 {Key} 已被游戏绑定。{msg} 如遇冲突可在配置中改键（可用 F8 等）。";
        }
    }
}
