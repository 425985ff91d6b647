using BepInEx.Bootstrap;
using DallaTor.Game.Tools;
using ExampleMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>Another plug-in's declared tools, used by the agent through the running Plugin.</summary>
    [Collection("plugin")]
    public sealed class ModToolsEndToEndTests
    {
        private const string Device = "content-column/choose/voting-device/";
        private const string Add = "/mod_example_stockpile_add {\"item\":\"e2e-ore\",\"amount\":2,\"grade\":\"fine\"}";

        [Fact]
        public void AnEnabledModsWriteToolRunsUnderTheModsOwnPermissionTierAndIsUndone()
        {
            using (PluginHarness h = new PluginHarness())
            {
                // What the settings page's mod switch does: enable, re-read declarations, push extensions.
                Chainloader.LoadPlugin(typeof(StockpilePlugin));
                ModPolicy.SetEnabled("example.stockpile", true);
                ModPolicy.SetPermission("example.stockpile", "limited");
                ModManifest.Reset();
                Assert.True(h.Plugin.NotifyExtensionsChanged());
                long before = StockpileApi.Count("e2e-ore");
                h.Press(KeyCode.R);

                // limited approves the risk-1 tool without asking.
                h.Send(Add);
                h.Until(() => StockpileApi.Count("e2e-ore") == before + 4 && h.Transcript.Contains("加入储备：已执行"));
                h.Frames(30);

                // readonly makes the same tool ask; only an agreed one runs.
                ModPolicy.SetPermission("example.stockpile", "readonly");
                h.Send(Add);
                h.Until(() => h.Panel.Find("content-column/choose").gameObject.activeInHierarchy);
                Assert.Equal(before + 4, StockpileApi.Count("e2e-ore"));
                h.Click(Device + "btn-grop/agree-button");
                h.Until(() => StockpileApi.Count("e2e-ore") == before + 8);
                h.Frames(30);

                // The declared undo reverts the last write.
                ModPolicy.SetPermission("example.stockpile", "takeover");
                h.Send("/game_undo_last_write {}");
                h.Until(() => StockpileApi.Count("e2e-ore") == before + 4);
            }
        }
    }
}
