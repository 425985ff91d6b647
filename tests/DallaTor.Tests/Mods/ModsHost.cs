using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Game.Tools;
using Xunit;

namespace DallaTor.Tests.Mods
{
    /// <summary>
    /// The mod tests share static state (Chainloader, Paths, ModPolicy, the game's GameMain), so they
    /// run in one collection, alone.
    /// </summary>
    [CollectionDefinition("Mods", DisableParallelization = true)]
    public class ModsCollection : ICollectionFixture<ModsHost> { }

    /// <summary>
    /// A BepInEx folder in a temp dir and a game "in a save" as far as the dispatcher and the undo
    /// tool look. ModPolicy keeps the mods.json path it first saw, so the folder stays the same for
    /// the whole collection and is emptied between tests.
    /// </summary>
    public sealed class ModsHost : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dallator-mods-" + Guid.NewGuid().ToString("N"));

        public ModsHost()
        {
            Paths.ConfigPath = Path.Combine(Root, "config");
            Paths.PluginPath = Path.Combine(Root, "plugins");
            // As Plugin.Awake does: mod write tools go through the write gate.
            Protocol.ExtraWriteTool = ModManifest.IsWrite;
            GameMain.isRunning = true;
            GameMain.isLoading = false;
            GameMain.mainPlayer = new Player();
        }

        public string BridgeFile(string guid) { return Path.Combine(Paths.ConfigPath, "dallator", "bridge", guid + ".json"); }

        /// <summary>An empty config folder and only these plug-ins loaded, none enabled.</summary>
        public void Fresh(params Type[] plugins)
        {
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            Chainloader.PluginInfos.Clear();
            // ModPolicy keeps the mods.json path of its first use (the game's config folder never
            // moves); each test's folder differs, so it is forgotten here.
            typeof(ModPolicy).GetField("_path", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            ModPolicy.Reload();
            ModManifest.Reset();
            WriteActionStack.Clear();
            foreach (Type t in plugins) Chainloader.LoadPlugin(t);
        }

        /// <summary>What the settings page's mod toggle does (UI.Settings.Tools.cs ToggleMod).</summary>
        public void Enable(string guid, bool enabled = true)
        {
            ModPolicy.SetEnabled(guid, enabled);
            ModManifest.Reset();
        }

        public void WriteBridge(string guid, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BridgeFile(guid)));
            File.WriteAllText(BridgeFile(guid), json.Replace('\'', '"'));
            ModManifest.Reset();
        }

        public static JsonValue J(string json) { return JsonValue.Parse(json.Replace('\'', '"')); }

        /// <summary>One tool call through the dispatcher, as Plugin runs it: Begin, then frames until done.</summary>
        internal GameToolOutcome Run(string name, string args = "{}")
        {
            var tools = new GameToolDispatcher(null);
            GameToolOutcome done = tools.Begin("call-1", name, J(args), 0);
            for (int i = 0; done == null && i < 10; i++) tools.Tick(1000, o => done = o);
            Assert.NotNull(done);
            return done;
        }

        public void Dispose()
        {
            Chainloader.PluginInfos.Clear();
            Protocol.ExtraWriteTool = null;
            GameMain.isRunning = false;
            GameMain.mainPlayer = null;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
