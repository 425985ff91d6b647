using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using DallaTor.Common.Json;
using DallaTor.Common.Transport;
using DallaTor.Game.Tools;
using DallaTor.Tests.Sidecar;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>The Plugin component tests run one at a time: they share Unity's and the game's static state.</summary>
    [CollectionDefinition("plugin", DisableParallelization = true)]
    public sealed class PluginCollection { }

    /// <summary>
    /// What the host example does, for a test: a BepInEx folder in a temp dir whose config points at
    /// the built stand-in sidecar, the demo save, the game's UI, and the Plugin component loaded as
    /// the chainloader would; frames run on demand.
    /// </summary>
    internal sealed class PluginHarness : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dallator-host-" + Guid.NewGuid().ToString("N"));
        public readonly Plugin Plugin;

        public PluginHarness(string extraConfig = "", bool configureKey = true)
        {
            Engine.Reset();
            Chainloader.PluginInfos.Clear();
            WriteActionStack.Clear();
            VFInput.inputing = false;
            Paths.PluginPath = Path.Combine(Root, "plugins");
            Paths.ConfigPath = Path.Combine(Root, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // ModPolicy keeps the mods.json path of its first use; each run's folder differs.
            typeof(ModPolicy).GetField("_path", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            ModPolicy.Reload();
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "dallator.cfg"), "[Sidecar]\nPort = 0\nExePath = " + SidecarHarness.ExePath
                + "\nDataDir = " + Path.Combine(Root, "data") + "\nStartupTimeoutMs = 10000\n" + extraConfig);
            Game.Demo.Load();
            UIRoot.CreateForHost();
            Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin)).Instance;
            Until(() => Client != null && Client.State == ConnectionState.Ready && Status != null);
            // A prompt sent before save.bound would go to a stand-in "legacy" conversation the sidecar does not know.
            Until(() => ((DallaTor.UI.ChatWindow)typeof(Plugin).GetField("_chat", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin)).ActiveConversationId != null);
            if (!configureKey) return;
            Client.SendConfigSet(providerConfig: JsonValue.Parse("{\"deepseek\":{\"apiKey\":\"k\",\"models\":[{\"id\":\"deepseek-v4-flash\"}]}}"), activeProvider: "deepseek");
            Until(() => Client.Config.IsReady);
            Frames(5);
        }

        public SidecarClient Client { get { return (SidecarClient)typeof(Plugin).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin); } }

        public Transform Panel { get { return UIRoot.instance.overlayCanvas.transform.Find("DallaTorCanvas/Panel"); } }

        public bool WindowOpen { get { return Panel != null && Panel.gameObject.activeInHierarchy; } }

        public string Status { get { Transform t = Panel != null ? Panel.Find("panel-bg/status-text") : null; return t != null ? t.GetComponent<Text>().text : null; } }

        /// <summary>One frame, then a short sleep so the socket threads can run.</summary>
        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Tick(1f / 60f);
                Thread.Sleep(2);
            }
        }

        /// <summary>Runs frames until the condition holds; fails the test after the timeout.</summary>
        public void Until(Func<bool> condition, int timeoutMs = 10000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "timed out waiting");
                Frames();
            }
        }

        /// <summary>Presses the keys together for one frame.</summary>
        public void Press(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys) UnityEngine.Input.PressKey(k);
            Frames();
            foreach (KeyCode k in keys) UnityEngine.Input.ReleaseKey(k);
            Frames();
        }

        /// <summary>A click on the object at the path below the chat panel (or an absolute object).</summary>
        public void Click(string pathUnderPanel) { Click(Panel.Find(pathUnderPanel).gameObject); }

        public void Click(GameObject go)
        {
            Assert.True(EventSystem.Click(go), go.name + " took no click");
            Frames();
        }

        /// <summary>Focuses the chat input, types the text and presses Enter.</summary>
        public void Send(string text)
        {
            Click("content-column/input/editor/scroll-view/viewport/content/InputField");
            Frames(2);
            Assert.True(InputField.Type(text));
            Press(KeyCode.Return);
        }

        /// <summary>The visible texts below the transform, one per line.</summary>
        public static string Texts(Transform t)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Text text in t.GetComponentsInChildren<Text>(false))
                if (text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append(text.text).Append('\n');
            return sb.ToString();
        }

        /// <summary>The visible texts of the transcript.</summary>
        public string Transcript { get { return Texts(Panel.Find("content-column/output/scroll-view/viewport/content")); } }

        public void Dispose()
        {
            if (Plugin != null) UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            Engine.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
