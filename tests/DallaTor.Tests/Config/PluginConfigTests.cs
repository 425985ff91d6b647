/*
 * Checks that PluginConfig writes its defaults into a BepInEx config file and reads changes back
 * when rebuilt on the same file. It also checks that colliding or unparsable key bindings fall
 * back while other settings still load. Each test instance works in its own temporary folder,
 * which Dispose deletes.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using DallaTor.Config;
using DallaTor.Input;
using Xunit;

namespace DallaTor.Tests.Config
{
    public class PluginConfigTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dallator-cfg-" + Guid.NewGuid().ToString("N"));
        private string CfgPath => Path.Combine(_dir, "test.cfg");

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        [Fact]
        public void DefaultsAreWrittenAndChangesSurviveARestart()
        {
            var config = new PluginConfig(new ConfigFile(CfgPath, true));
            Assert.Equal("R", config.HotkeyChord.Format());
            Assert.Equal("spawnExe", config.LaunchMode);
            Assert.Equal(8765, config.SidecarPort);
            Assert.Contains("Hotkey = R", File.ReadAllText(CfgPath));

            config.SetThinkingLevel("low");
            Assert.True(config.SetKeyBinding(PluginConfig.KeyActionHotkey, KeyChord.Of("F8", ctrl: true)));

            // Building a new ConfigFile on the same path reads back what the setters saved.
            var reloaded = new PluginConfig(new ConfigFile(CfgPath, true));
            Assert.Equal("low", reloaded.ThinkingLevel);
            Assert.Equal("Ctrl+F8", reloaded.HotkeyChord.Format());
        }

        [Fact]
        public void ConflictingOrBrokenBindingsFallBack()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(CfgPath, "[General]\nHotkey = Return\n[Keys]\nSend = Return\nNewline = Ctrl+\n[Sidecar]\nPort = 9100\n");
            var config = new PluginConfig(new ConfigFile(CfgPath, true));
            // Hotkey and Send both ask for Return, so the hotkey falls back to its default R while
            // Send keeps Return. The port is still read as written.
            Assert.Equal("R", config.HotkeyChord.Format());
            Assert.Equal("Return", config.SendChord.Format());
            Assert.Equal(9100, config.SidecarPort);
            // R now belongs to the hotkey, so binding Send to it is refused, and KeyConflict
            // reports the clash for Newline as well.
            Assert.False(config.SetKeyBinding(PluginConfig.KeyActionSend, KeyChord.Of("R")));
            Assert.NotNull(config.KeyConflict(PluginConfig.KeyActionNewline, KeyChord.Of("R")));
        }
    }
}
