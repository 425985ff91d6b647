/*
 * Reads the plugin's BepInEx settings once at construction, checks the key bindings, thinking
 * level and permission level, and falls back to defaults when a stored value is invalid. Most
 * properties are copies of entry values taken at that moment. Only the thinking level, the
 * permission level and the three key chords keep their ConfigEntry, so their setters can write
 * changes back and save the file. Key chords go through ParseChord and then
 * EnsureDistinctKeyBindings; runtime changes go through SetKeyBinding, which uses KeyConflict to
 * keep the open, send and newline chords pairwise different.
 */
using System;
using BepInEx.Configuration;
using DallaTor.Common.Protocol;
using DallaTor.Input;

namespace DallaTor.Config
{
    /// <summary>
    /// BepInEx 配置。
    /// 启动时校验，非法值回落到默认值并打日志。
    /// 部分字段支持运行时修改（思考档位/权限档位/按键）；其余字段需要重启。
    ///
    /// 按键绑定（Keys 段）：
    ///   - 接受的语法见 <see cref="KeyChord"/>：
    ///       R / Enter / Control+Return / Ctrl+R / Ctrl+Alt+Shift+KeyCode
    ///       大小写不敏感；修饰键写 Ctrl/Control、Shift、Alt。
    ///   - 默认绑定：[Send]=Return（Enter）、[Newline]=Control+Return（Ctrl+Enter）、[Hotkey]=R。
    ///   - 三个键之间不能有重复：构造时发现冲突就全部回落默认。
    ///   - 运行时修改走 <see cref="SetKeyBinding"/>：会与另外两个键比较，冲突时返回 false 并保持原值；
    ///     成功时把结果写回 BepInEx Configuration 并保存。
    /// </summary>
    internal sealed class PluginConfig
    {
        /// <summary><see cref="SetKeyBinding"/> / <see cref="KeyConflict"/> 的动作标识。</summary>
        public const string KeyActionHotkey = "hotkey";
        /// <summary>
        /// Action identifiers are matched with ordinal string equality in KeyConflict and
        /// SetKeyBinding, so callers must pass these exact lowercase strings; any other value makes
        /// SetKeyBinding return false.
        /// </summary>
        public const string KeyActionSend = "send";
        public const string KeyActionNewline = "newline";

        /// <summary>
        /// Kept for the runtime setters, which call Save after updating an entry.
        /// </summary>
        private readonly ConfigFile _cfg;
        /// <summary>
        /// Held so SetThinkingLevel and SetPermissionLevel can write the new value back to the
        /// file; the matching properties hold the validated, lowercased copy.
        /// </summary>
        private readonly ConfigEntry<string> _thinkingLevelEntry;
        private readonly ConfigEntry<string> _permissionLevelEntry;

        // 按键绑定字段（见类型说明）。
        private readonly ConfigEntry<string> _hotkeyEntry;
        /// <summary>
        /// Together with _hotkeyEntry, these let SetKeyBinding and ResetKeyBindings rewrite the
        /// stored chord text with KeyChord.Format.
        /// </summary>
        private readonly ConfigEntry<string> _sendChordEntry;
        private readonly ConfigEntry<string> _newlineChordEntry;

        /// <summary>打开/关闭窗口的按键（默认 R）。</summary>
        public KeyChord HotkeyChord { get; private set; }

        /// <summary>发送的按键（默认 Enter = Return）。</summary>
        public KeyChord SendChord { get; private set; }

        /// <summary>换行的按键（默认 Ctrl+Enter）。</summary>
        public KeyChord NewlineChord { get; private set; }

        /// <summary>
        /// This property and the others up to AutoFocusInput are filled once from Bind(...).Value
        /// in the constructor and have no setter path, so edits to the file after startup are not
        /// seen here.
        /// </summary>
        public bool HotkeyRequireNoBuildTool { get; private set; }
        public string Language { get; private set; }
        public bool Streaming { get; private set; }
        public bool DebugToolConsole { get; private set; }

        public string LaunchMode { get; private set; }
        public string SidecarHost { get; private set; }
        public int SidecarPort { get; private set; }
        public string SidecarExePath { get; private set; }
        public string DataDir { get; private set; }
        public int ConnectTimeoutMs { get; private set; }
        public int SidecarStartupTimeoutMs { get; private set; }
        public bool AutoReconnect { get; private set; }

        public float FontScale { get; private set; }
        public float PanelWidth { get; private set; }
        public float PanelHeight { get; private set; }
        public int MaxTranscriptLines { get; private set; }
        public string PositionMode { get; private set; }
        public bool AutoFocusInput { get; private set; }

        /// <summary>
        /// 目标建议为「自由探索」时，仍然显示 AI 创建的目标。
        /// 设为 false 则完全保留原生「自由探索 = 关闭目标显示」的行为。
        /// </summary>
        public bool ShowAiGoalsInFreeExplore { get; private set; }

        /// <summary>
        /// 沙盒存档（沙盒工具开启 + 科技全解锁）会被游戏关闭整个目标系统；
        /// true = 只要存在 AI 创建的目标，就重新启用目标系统并显示 AI 目标。
        /// false = 保留原生沙盒行为（AI 目标不会出现在面板里）。
        /// </summary>
        public bool ShowAiGoalsInSandbox { get; private set; }

        /// <summary>
        /// 思考档位。聊天窗只暴露 off / low / high / max 四档；
        /// "off" = 不请求思考，默认 "high" = 开启。
        /// </summary>
        public string ThinkingLevel { get; private set; }

        /// <summary>
        /// 写操作权限档位。
        ///   "readonly" = 只读，所有写操作都要玩家确认；
        ///   "limited"  = 受限，低风险写操作（镜头/标记/面板/方位/撤销）直接放行，改变存档的写操作仍需确认；
        ///   "takeover" = 接管，所有写操作直接执行、不再询问。
        ///
        /// 持久化：Agent.PermissionLevel = readonly | limited | takeover。
        /// </summary>
        public string PermissionLevel { get; private set; }

        /// <summary>接受的权限档位集合（小写）。</summary>
        private static readonly string[] PermissionLevels = new string[] { "readonly", "limited", "takeover" };

        /// <summary>判断一个字符串能否解析为合法的权限档位（不区分大小写）。</summary>
        public static bool IsValidPermissionLevel(string level)
        {
            // Null and empty strings are rejected before the loop; otherwise the value is compared
            // case-insensitively with each of the three names, so "Takeover" passes and "take
            // over" does not.
            if (string.IsNullOrEmpty(level)) return false;
            foreach (string p in PermissionLevels)
            {
                if (string.Equals(p, level, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // 思考档位集合；["off" 表示禁用思考]
        private static readonly string[] ThinkingLevels = new string[] { "off", "minimal", "low", "medium", "high", "xhigh", "max" };

        /// <summary>
        /// 判断一个字符串能否解析为合法的思考档位（不区分大小写）。
        /// </summary>
        public static bool IsValidThinkingLevel(string level)
        {
            // Same scheme as IsValidPermissionLevel: null or empty fails, otherwise the value
            // needs a case-insensitive match against any of the seven entries, so "XHigh" passes.
            if (string.IsNullOrEmpty(level)) return false;
            foreach (string t in ThinkingLevels)
            {
                if (string.Equals(t, level, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// 切换思考档位（非法时忽略）。off / minimal / low / medium / high / xhigh / max 全部接受；
        /// 有变化时写入 config 文件。
        /// </summary>
        public void SetThinkingLevel(string level)
        {
            if (!IsValidThinkingLevel(level)) return;
            // Lowercasing before the comparison means a call with "HIGH" while the level is
            // already "high" counts as no change, so nothing is written or saved.
            level = level.ToLowerInvariant();
            bool changed = !string.Equals(level, ThinkingLevel, StringComparison.Ordinal);
            // The property is assigned even when the value is unchanged; only the file write is
            // skipped.
            ThinkingLevel = level;
            if (!changed) return;
            try
            {
                // The entry is updated before Save so the saved file contains the new level; if
                // saving throws, the warning is logged and the in-memory level keeps the new
                // value.
                if (_thinkingLevelEntry != null) _thinkingLevelEntry.Value = level;
                _cfg?.Save();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("保存思考档位失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 切换权限档位（非法时忽略）。三个值：readonly / limited / takeover。
        /// 有变化时写入 config 文件。
        /// </summary>
        public void SetPermissionLevel(string level)
        {
            if (!IsValidPermissionLevel(level)) return;
            // Mirrors SetThinkingLevel: it lowercases first, compares ordinally, always updates
            // the property, and writes and saves only on a real change.
            level = level.ToLowerInvariant();
            bool changed = !string.Equals(level, PermissionLevel, StringComparison.Ordinal);
            PermissionLevel = level;
            if (!changed) return;
            try
            {
                if (_permissionLevelEntry != null) _permissionLevelEntry.Value = level;
                _cfg?.Save();
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the caller gets no signal, and the new level stays
                // active for this session.
                Plugin.Log?.LogWarning("保存权限档位失败：" + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // 构造与绑定
        // ---------------------------------------------------------------

        /// <summary>打开/关闭默认绑定（R）。</summary>
        public static readonly KeyChord DefaultHotkey = KeyChord.Of("R", false, false, false);

        /// <summary>发送默认绑定（Enter = Return，不带修饰）。</summary>
        public static readonly KeyChord DefaultSend = KeyChord.Of("Return", false, false, false);

        /// <summary>换行默认绑定（Ctrl+Enter）。</summary>
        public static readonly KeyChord DefaultNewline = KeyChord.Of("Return", true, false, false);

        /// <summary>
        /// Each key chord is bound and parsed at once, and EnsureDistinctKeyBindings runs only
        /// after all three exist, so a per-key fallback from ParseChord can still be overridden by
        /// the all-defaults reset.
        /// </summary>
        internal PluginConfig(ConfigFile cfg)
        {
            _cfg = cfg;

            _hotkeyEntry = cfg.Bind("General", "Hotkey", "R",
                "打开/关闭聊天窗口的按键；可带修饰键（Ctrl+Alt+Shift+KeyCode）。\n" +
                "例子：R / F8 / Ctrl+R。注意：建造模式下 R 属于游戏（旋转建筑），本 mod 会自动避让。");
            // An unparsable value yields DefaultHotkey for this key only; the entry text is left
            // as the user wrote it.
            HotkeyChord = ParseChord(_hotkeyEntry, DefaultHotkey, "General.Hotkey");

            _sendChordEntry = cfg.Bind("Keys", "Send", "Return",
                "发送消息的按键；可带修饰键（Ctrl+Alt+Shift+KeyCode）。\n" +
                "默认 Return = Enter。与换行键、打开键不能重复。");
            SendChord = ParseChord(_sendChordEntry, DefaultSend, "Keys.Send");

            _newlineChordEntry = cfg.Bind("Keys", "Newline", "Control+Return",
                "换行的按键；可带修饰键。默认 Control+Return = Ctrl+Enter。\n" +
                "与发送键、打开键不能重复。");
            NewlineChord = ParseChord(_newlineChordEntry, DefaultNewline, "Keys.Newline");

            // For example, if Hotkey and Send parse to chords that compare equal, all three chords
            // revert to their defaults in memory while the three entries keep their text.
            EnsureDistinctKeyBindings();

            HotkeyRequireNoBuildTool = cfg.Bind("General", "HotkeyRequireNoBuildTool", true,
                "true = 建造/拆除/升级/蓝图模式下不让出热键（把 R 留给游戏）。").Value;
            Language = cfg.Bind("General", "Language", "auto",
                "auto | zh-CN | en-US。M0 仅 zh-CN。").Value;
            Streaming = cfg.Bind("General", "Streaming", true,
                "是否逐字显示流式回复。").Value;
            DebugToolConsole = cfg.Bind("General", "DebugToolConsole", false,
                "输入框调试直调：!tools 列工具，!tool <工具名> <JSON> 直接执行任意已注册工具。\n" +
                "不经过 AI、不消耗 token；写工具照常弹确认。需要 sidecar 以 --debug-tools 启动。\n" +
                "默认关闭，调试完建议关掉。").Value;

            LaunchMode = cfg.Bind("Sidecar", "LaunchMode", "spawnExe",
                "spawnExe = 由本插件拉起随包分发的 dallator-sidecar.exe（默认）\n" +
                "connectOnly = 只连接，不拉起（需自行启动 sidecar）\n" +
                "spawnNode = 开发用，拉起本机 node + dist/sidecar.cjs").Value;
            SidecarHost = cfg.Bind("Sidecar", "Host", "127.0.0.1",
                "sidecar 监听地址（仅允许回环：127.0.0.1 / ::1 / localhost）。").Value;
            SidecarPort = cfg.Bind("Sidecar", "Port", Protocol.DefaultPort,
                "sidecar 监听端口。").Value;
            SidecarExePath = cfg.Bind("Sidecar", "ExePath", "",
                "留空 = 使用插件目录下的 sidecar/dallator-sidecar.exe。").Value;
            DataDir = cfg.Bind("Sidecar", "DataDir", "",
                "留空 = %APPDATA%\\dallator（Windows 语义，Proton 下同样适用）。").Value;
            ConnectTimeoutMs = cfg.Bind("Sidecar", "ConnectTimeoutMs", 3000,
                "单次连接超时（毫秒）。").Value;
            SidecarStartupTimeoutMs = cfg.Bind("Sidecar", "StartupTimeoutMs", 15000,
                "spawnExe 模式下等待 runtime.json 出现的超时（毫秒）。").Value;
            AutoReconnect = cfg.Bind("Sidecar", "AutoReconnect", true,
                "断线后自动重连。").Value;

            FontScale = cfg.Bind("UI", "FontScale", 1.0f, "界面字号缩放。").Value;
            PanelWidth = cfg.Bind("UI", "Width", 780f, "窗口宽度（像素）。").Value;
            PanelHeight = cfg.Bind("UI", "Height", 520f, "窗口高度（像素）。").Value;
            MaxTranscriptLines = cfg.Bind("UI", "MaxTranscriptLines", 500,
                "聊天记录保留的最大行数（超出丢弃最早的行）。").Value;
            PositionMode = cfg.Bind("UI", "PositionMode", "center",
                "center = 屏幕正中（默认）；bottomRight = 右下角。").Value;
            AutoFocusInput = cfg.Bind("UI", "AutoFocusInput", false,
                "true = 打开窗口时自动聚焦输入框（可直接打字，但此时 R 是文字输入、不能关窗）。\n" +
                "false = 需按 Enter 或点击窗口后开始输入；R 可随时开关窗口（默认）。").Value;

            ShowAiGoalsInFreeExplore = cfg.Bind("Goals", "ShowAiGoalsInFreeExplore", true,
                "玩家把“目标建议”设为“自由探索”时，只要存在 AI 创建的目标，左侧目标面板仍然展开；\n" +
                "原生目标仍按等级筛选，不会跟着回来。\n" +
                "false = 完全保留原生“自由探索 = 关闭目标显示”的行为。").Value;
            ShowAiGoalsInSandbox = cfg.Bind("Goals", "ShowAiGoalsInSandbox", true,
                "沙盒存档里（沙盒工具开启且科技全解锁）游戏会关闭整个目标系统；\n" +
                "true = 只要存在 AI 创建的目标，就重新启用目标系统并显示 AI 目标；\n" +
                "false = 保留原生“沙盒无目标”，AI 目标不会出现在面板里。").Value;

            _thinkingLevelEntry = cfg.Bind("Agent", "ThinkingLevel", "high",
                "思考档位：off | low | high | max（聊天窗只暴露这四档）。\n" +
                "DeepSeek Flash 映射 low / high / max；Pro 只映射 high / max，low 会被 pi clamp；\n" +
                "off = 不请求思考；默认 high（开启）。\n" +
                "游戏里也可以用聊天窗右下角的「思考」下拉框切换（会同步到 sidecar）。");
            // A missing or unrecognised stored level falls back to "high" in memory only, and the
            // entry is not rewritten; a valid "MAX" is stored as "max".
            string thinkingRaw = _thinkingLevelEntry.Value;
            ThinkingLevel = IsValidThinkingLevel(thinkingRaw) ? thinkingRaw.ToLowerInvariant() : "high";

            _permissionLevelEntry = cfg.Bind("Agent", "PermissionLevel", "limited",
                "权限档位：readonly | limited | takeover。\n" +
                "readonly = 只读，所有写操作都要玩家确认；\n" +
                "limited = 受限，低风险写操作（镜头/标记/面板/方位/撤销，risk 1）直接放行，\n" +
                "          改变存档的写操作（risk 2）仍需确认；\n" +
                "takeover = 接管，所有写操作直接执行、不再询问。\n" +
                "游戏里也可以用聊天窗右下角的「权限」下拉框切换（会同步到 sidecar）。");
            // Same fallback rule as the thinking level, with "limited" as the in-memory default.
            string permissionRaw = _permissionLevelEntry.Value;
            PermissionLevel = IsValidPermissionLevel(permissionRaw) ? permissionRaw.ToLowerInvariant() : "limited";
        }

        /// <summary>把配置里的按键字符串解析为 <see cref="KeyChord"/>；失败时返回 <paramref name="fallback"/> 并打警告日志。</summary>
        private static KeyChord ParseChord(ConfigEntry<string> entry, KeyChord fallback, string name)
        {
            // entry?.Value lets a null entry reach TryParse as a null string; any text TryParse
            // rejects ends in the warning and fallback below.
            string raw = entry?.Value;
            if (KeyChord.TryParse(raw, out KeyChord chord))
            {
                return chord;
            }
            // The warning shows the raw text and the fallback in Format form, so the user can see
            // which value is in effect.
            Plugin.Log?.LogWarning("[配置] " + name + " 无法解析为按键组合（" + raw + "），已回落到 " + fallback.Format());
            return fallback;
        }

        /// <summary>构造末尾的去重保险：打开/发送/换行三者互不相同，否则全部回落默认。</summary>
        private void EnsureDistinctKeyBindings()
        {
            // The three comparisons cover every pair, so one duplicate or three equal chords
            // trigger the reset; only the in-memory chords change, and the entries are not written
            // or saved.
            if (!HotkeyChord.Equals(SendChord) && !HotkeyChord.Equals(NewlineChord) && !SendChord.Equals(NewlineChord))
            {
                return;
            }
            HotkeyChord = DefaultHotkey;
            SendChord = DefaultSend;
            NewlineChord = DefaultNewline;
            Plugin.Log?.LogWarning("[配置] 打开/发送/换行存在重复绑定，三项已回落到默认值");
        }

        /// <summary>
        /// 检查一次动作的新按键是否会与另两个动作重复；无冲突返回 null，冲突时返回
        /// <see cref="KeyActionHotkey"/> / <see cref="KeyActionSend"/> / <see cref="KeyActionNewline"/> 之一。
        /// <paramref name="action"/> 是正在被修改的动作，不参与比较。
        /// </summary>
        public string KeyConflict(string action, KeyChord chord)
        {
            // The checks run in the fixed order hotkey, send, newline and return the first match.
            // For example, action "send" with a chord equal to NewlineChord returns "newline",
            // while a chord equal to SendChord itself returns null because the action's own slot
            // is skipped.
            if (action != KeyActionHotkey && chord.Equals(HotkeyChord)) return KeyActionHotkey;
            if (action != KeyActionSend && chord.Equals(SendChord)) return KeyActionSend;
            if (action != KeyActionNewline && chord.Equals(NewlineChord)) return KeyActionNewline;
            // Reaching here with an unknown action string means the chord was compared with all
            // three slots and matched none.
            return null;
        }

        /// <summary>
        /// 把某个动作的按键绑定改成 <paramref name="chord"/>，成功时写回 BepInEx 配置并保存。
        /// 若会和另两个动作重复，返回 false 且不修改任何东西。
        /// </summary>
        public bool SetKeyBinding(string action, KeyChord chord)
        {
            // Chords reporting IsNone are rejected first, then conflicts; both return false before
            // any entry or property is touched.
            if (chord.IsNone) return false;
            if (KeyConflict(action, chord) != null) return false;

            bool changed = false;
            switch (action)
            {
                case KeyActionHotkey:
                    // The entry text is overwritten with the formatted chord even when it equals
                    // the current binding, but changed stays false in that case and Save is not
                    // called below.
                    if (_hotkeyEntry != null) _hotkeyEntry.Value = chord.Format();
                    if (!chord.Equals(HotkeyChord))
                    {
                        HotkeyChord = chord;
                        changed = true;
                    }
                    break;
                case KeyActionSend:
                    if (_sendChordEntry != null) _sendChordEntry.Value = chord.Format();
                    if (!chord.Equals(SendChord))
                    {
                        SendChord = chord;
                        changed = true;
                    }
                    break;
                case KeyActionNewline:
                    if (_newlineChordEntry != null) _newlineChordEntry.Value = chord.Format();
                    if (!chord.Equals(NewlineChord))
                    {
                        NewlineChord = chord;
                        changed = true;
                    }
                    break;
                default:
                    // Unknown actions end here with nothing modified; KeyConflict has already
                    // compared the chord against all three slots.
                    return false;
            }
            // Returning true for an unchanged chord lets callers treat re-selecting the current
            // key as success.
            if (!changed) return true;   // 写回也算成功，但没东西要保存

            try
            {
                // A save failure is logged and the method still returns true, because the
                // in-memory binding has already changed and stays in effect.
                _cfg?.Save();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("保存按键设置失败：" + ex.Message);
            }
            return true;
        }

        /// <summary>一键全部恢复默认（R / Enter / Ctrl+Enter），写回并保存。</summary>
        public void ResetKeyBindings()
        {
            // The defaults are applied without KeyConflict and without comparing them to the
            // current chords, and Save is attempted every time, even when the bindings were
            // already the defaults.
            HotkeyChord = DefaultHotkey;
            SendChord = DefaultSend;
            NewlineChord = DefaultNewline;
            if (_hotkeyEntry != null) _hotkeyEntry.Value = HotkeyChord.Format();
            if (_sendChordEntry != null) _sendChordEntry.Value = SendChord.Format();
            if (_newlineChordEntry != null) _newlineChordEntry.Value = NewlineChord.Format();
            try
            {
                _cfg?.Save();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("保存按键设置失败：" + ex.Message);
            }
        }
    }
}
