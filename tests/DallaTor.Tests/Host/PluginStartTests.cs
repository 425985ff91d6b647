/*
 * Starts the plugin through PluginHarness, which launches the sidecar, and checks one round trip:
 * idle status after start, R opens the window, and a message naming game_get_power gets a reply
 * with that tool's card and its 需求 figure.
 */
using DallaTor.Tests.Sidecar;
using UnityEngine;
using Xunit;

namespace DallaTor.Tests.Host
{
    [Collection("plugin")]
    public sealed class PluginStartTests
    {
        [Fact]
        public void TheSidecarIsLaunchedAndAMessageGetsItsStreamedReplyAndToolCard()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Assert.Equal("就绪", h.Status);
                h.Press(KeyCode.R);
                Assert.True(h.WindowOpen);
                h.Send("how is the power? game_get_power");
                h.Until(() => h.Transcript.Contains("game_get_power") && h.Status == "就绪");
                Assert.Contains("how is the power? game_get_power", h.Transcript);
                Assert.Contains("需求", h.Transcript);
            }
        }
    }
}
