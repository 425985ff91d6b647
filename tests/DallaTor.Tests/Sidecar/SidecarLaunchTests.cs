/*
 * Checks SidecarLauncher.TryPrepare end to end in three cases. A spawned sidecar's token matches
 * its runtime file and shutdown ends it. A non-loopback host is refused before anything is
 * created. A wrong token yields an unauthorized error instead of a ready link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DallaTor.Common.Transport;
using DallaTor.Core;
using Xunit;

namespace DallaTor.Tests.Sidecar
{
    public class SidecarLaunchTests
    {
        [Fact]
        public void SpawnExeStartsTheStandInAndShutdownEndsIt()
        {
            using var h = new SidecarHarness();
            Assert.True(h.Launcher.TryPrepare(out SidecarOptions options, out string error), error);
            Assert.True(RuntimeInfo.TryLoad(h.DataDir, out RuntimeInfo info, out _));
            Assert.Equal(info.Token, options.Token);
            Assert.Equal(SidecarLauncher.BuildCapabilities(), options.Capabilities);

            h.Connect(options);
            SidecarHarness.Until(() => h.Client.State == ConnectionState.Ready);
            var ready = h.WaitFor("ready").Payload;
            var names = ready["toolCatalog"].Items.Select(t => t["name"].AsString()).ToList();
            Assert.Contains("game_get_overview", names);
            Assert.Contains("kb_search", names);
            // No key has been sent yet, so the config state stays missing_key.
            Assert.Equal("missing_key", h.Client.Config.State);

            h.Client.Stop();
            h.Launcher.Shutdown();
            // GetProcessById throws ArgumentException when no process has that id, so this shows
            // the sidecar process ended; its runtime file must be gone too.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(info.Pid));
            Assert.False(File.Exists(RuntimeInfo.PathFor(h.DataDir)));
        }

        [Fact]
        public void ANonLoopbackHostIsRefusedBeforeAnythingStarts()
        {
            using var h = new SidecarHarness(host: "192.168.1.20");
            Assert.False(h.Launcher.TryPrepare(out SidecarOptions options, out string error));
            Assert.Null(options);
            Assert.Contains("回环地址", error);
            // The data directory not existing shows the refusal came before any setup work.
            Assert.False(Directory.Exists(h.DataDir));
        }

        [Fact]
        public void AWrongTokenGetsAnErrorAndTheLinkNeverGetsReady()
        {
            using var h = new SidecarHarness();
            Assert.True(h.Launcher.TryPrepare(out SidecarOptions options, out string error), error);
            options.Token = "not-the-token";
            bool everReady = false;
            // The |= latches a Ready seen at any state change, even one that passes quickly.
            h.Connect(options).StateChanged += (s, _) => everReady |= s == ConnectionState.Ready;
            Assert.Equal("unauthorized", h.WaitFor("error").Payload["code"].AsString());
            SidecarHarness.Until(() => h.Client.State == ConnectionState.Backoff);
            Assert.False(everReady);
        }
    }
}
