/*
 * Runs the key-binding section of the settings page: each row's buttons start a capture, restore
 * that row's default, or cancel, and a reset button restores every binding. Capture state is the
 * action name in _capturing plus a start time. Tick must be called every frame so a capture can
 * time out, cancel on Escape, or hand a captured chord to Apply. Apply asks the plugin for a
 * conflicting action first, then saves through the plugin, refreshes the labels and shows a saved
 * message. HoldsKeys lets the hotkey handler stand aside both during a capture and on the frame a
 * chord was taken.
 */
using System;
using DallaTor.Config;
using DallaTor.Input;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// SettingsKeysPage — 设置页「按键」分区：点击按键按钮后捕获下一次按键作为单键或组合键，
    /// 提供单行恢复默认和全部恢复默认。与其他操作冲突时显示冲突提示且不保存；
    /// 捕获成功后立即写入配置并刷新按键标签。捕获超时或按 Esc 时取消。
    /// </summary>
    internal sealed class SettingsKeysPage
    {
        /// <summary>
        /// Compared against Time.unscaledTime, so a capture still expires while the time scale is
        /// zero; a capture started at 5.0 is cancelled on the first Tick after 15.0.
        /// </summary>
        private const float CaptureTimeoutSeconds = 10f;

        private readonly SettingsPageView _view;
        /// <summary>
        /// Action name of the row being captured; null or empty means idle. Only one row captures
        /// at a time, because BeginCapture cancels any running capture first.
        /// </summary>
        private string _capturing;
        private float _captureStartedAt;
        /// <summary>捕获到按键的那一帧：这次按下归捕获所有，热键不能再拿它切窗口。</summary>
        private int _capturedFrame = -1;

        public SettingsKeysPage(SettingsPageView view)
        {
            _view = view;
            Wire();
            Refresh();
        }

        public bool IsCapturing => !string.IsNullOrEmpty(_capturing);

        /// <summary>
        /// Capturing, or a capture took its chord this frame. The hotkey yields to both.
        /// </summary>
        public bool HoldsKeys => IsCapturing || _capturedFrame == Time.frameCount;

        private void Wire()
        {
            foreach (SettingsPageView.KeyRowBinding b in _view.KeyRows)
            {
                // Copied to a local so each listener closure keeps its own row's action.
                string action = b.Action;
                if (b.InputButton != null)
                {
                    b.InputButton.onClick.AddListener(() => BeginCapture(action));
                }

                if (b.DefaultButton != null)
                {
                    b.DefaultButton.onClick.AddListener(() => ApplyDefault(action));
                }

                if (b.ClearButton != null)
                {
                    // 取消捕获状态。
                    b.ClearButton.onClick.AddListener(() => CancelCapture());
                }
            }

            if (_view.KeysResetButton != null)
            {
                _view.KeysResetButton.onClick.AddListener(ResetAll);
            }
        }

        /// <summary>从当前配置刷新按键标签。</summary>
        public void Refresh()
        {
            foreach (SettingsPageView.KeyRowBinding b in _view.KeyRows)
            {
                // Falls back to KeyChord.None when there is no plugin instance.
                KeyChord chord = CurrentBinding(b.Action);
                if (b.KeyLabel != null)
                {
                    b.KeyLabel.text = chord.Display();
                }

                if (b.WaitingText != null)
                {
                    b.WaitingText.gameObject.SetActive(false);
                }

                if (b.KeyLabel != null)
                {
                    b.KeyLabel.gameObject.SetActive(true);
                }
            }

            // Because Refresh ends with CancelCapture, calling it during a capture also ends that
            // capture.
            CancelCapture();
        }

        public void Tick()
        {
            if (!IsCapturing)
            {
                return;
            }

            if (Time.unscaledTime - _captureStartedAt > CaptureTimeoutSeconds)
            {
                CancelCapture();
                return;
            }

            // Escape is checked before chord capture, so it only cancels and can never itself be
            // bound.
            if (KeyChordInput.EscapePressedThisFrame)
            {
                VFInput.UseEscape();
                CancelCapture();
                return;
            }

            // Returns false on frames with no new press, so the capture keeps waiting until the
            // timeout.
            if (!KeyChordInput.TryCapturePressed(out KeyChord chord))
            {
                return;
            }

            // The frame is recorded before Apply, so HoldsKeys stays true for this frame even when
            // Apply rejects the chord as a conflict.
            _capturedFrame = Time.frameCount;
            Apply(_capturing, chord);
        }

        private static KeyChord CurrentBinding(string action)
        {
            return Plugin.Instance?.CurrentKeyBinding(action) ?? KeyChord.None;
        }

        private static KeyChord DefaultBinding(string action)
        {
            // Any action other than "send" or "newline" gets the hotkey default; ActionName uses
            // the same fallback.
            switch (action)
            {
                case "send":
                    return PluginConfig.DefaultSend;
                case "newline":
                    return PluginConfig.DefaultNewline;
                default:
                    return PluginConfig.DefaultHotkey;
            }
        }

        private static string ActionName(string action)
        {
            switch (action)
            {
                case "send":
                    return I18n.Strings.Get("settings.keys.action.send");
                case "newline":
                    return I18n.Strings.Get("settings.keys.action.newline");
                default:
                    return I18n.Strings.Get("settings.keys.action.hotkey");
            }
        }

        private void BeginCapture(string action)
        {
            // Cancelling first restores the previous row's label, so switching rows mid-capture
            // does not leave waiting text on the old row.
            CancelCapture();
            _capturing = action;
            // The timer starts even when no row matches; Tick then still captures and applies for
            // that action.
            _captureStartedAt = Time.unscaledTime;

            SettingsPageView.KeyRowBinding row = FindRow(action);
            if (row == null)
            {
                return;
            }

            if (row.KeyLabel != null)
            {
                row.KeyLabel.gameObject.SetActive(false);
            }

            if (row.WaitingText != null)
            {
                row.WaitingText.text = I18n.Strings.Get("settings.keys.capturing");
                row.WaitingText.gameObject.SetActive(true);
            }

            SetConflict(row, string.Empty);
        }

        private void CancelCapture()
        {
            if (IsCapturing)
            {
                SettingsPageView.KeyRowBinding row = FindRow(_capturing);
                if (row != null)
                {
                    if (row.WaitingText != null)
                    {
                        row.WaitingText.gameObject.SetActive(false);
                    }

                    if (row.KeyLabel != null)
                    {
                        row.KeyLabel.gameObject.SetActive(true);
                    }
                }
            }

            _capturing = null;
        }

        private void ApplyDefault(string action)
        {
            Apply(action, DefaultBinding(action));
        }

        private void Apply(string action, KeyChord chord)
        {
            SettingsPageView.KeyRowBinding row = FindRow(action);
            // The result names the other action holding the chord; for example, binding "send" to
            // the chord already used by "newline" returns "newline", and ActionName turns that
            // into its display name.
            string conflict = Plugin.Instance?.KeyConflict(action, chord);
            if (!string.IsNullOrEmpty(conflict))
            {
                if (row != null)
                {
                    if (row.WaitingText != null)
                    {
                        row.WaitingText.gameObject.SetActive(false);
                    }

                    if (row.KeyLabel != null)
                    {
                        row.KeyLabel.gameObject.SetActive(true);
                    }
                }

                if (row != null)
                {
                    SetConflict(row, I18n.Strings.Get("settings.keys.conflict", ActionName(conflict)));
                }

                // On a conflict nothing is saved, the capture ends, and the row shows its old
                // label along with the message.
                _capturing = null;
                return;
            }

            // The comparison with true makes a missing plugin instance count as a failed save.
            bool ok = Plugin.Instance?.ApplyKeyBindingFromSettings(action, chord) == true;
            _capturing = null;
            if (!ok)
            {
                return;
            }

            // The saved message is written after Refresh, in the same text field used for
            // conflicts.
            Refresh();
            if (row != null)
            {
                SetConflict(row, I18n.Strings.Get("settings.keys.saved", chord.Display()));
            }
        }

        private void ResetAll()
        {
            // Refresh reloads every label and ends any capture; then every row's message is
            // cleared.
            Plugin.Instance?.ResetKeyBindingsFromSettings();
            Refresh();
            foreach (SettingsPageView.KeyRowBinding row in _view.KeyRows)
            {
                SetConflict(row, string.Empty);
            }
        }

        /// <summary>
        /// Linear search that returns the first row whose Action matches, or null when none does.
        /// </summary>
        private SettingsPageView.KeyRowBinding FindRow(string action)
        {
            foreach (SettingsPageView.KeyRowBinding b in _view.KeyRows)
            {
                if (b.Action == action)
                {
                    return b;
                }
            }

            return null;
        }

        private static void SetConflict(SettingsPageView.KeyRowBinding row, string text)
        {
            if (row.ConflictText == null)
            {
                return;
            }

            row.ConflictText.text = text;
            // Empty text gets translucent white and any message gets opaque amber, so the saved
            // message shows in the same colour as a conflict.
            row.ConflictText.color = string.IsNullOrEmpty(text)
                ? new Color(1f, 1f, 1f, 0.78f)
                : new Color(0.99f, 0.78f, 0.39f, 1f);
        }
    }
}
