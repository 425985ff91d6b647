/*
 * Runs the sidecar by hand twice on one fixed port while the launcher is only told to connect. It
 * checks that the client falls out of Ready when the first process dies and returns to Ready once
 * the second is up.
 */
using System.Diagnostics;
using System.IO;
using DallaTor.Common.Transport;
using Xunit;

namespace DallaTor.Tests.Sidecar
{
    public class SidecarReconnectTests
    {
        private static Process Start(SidecarHarness h, int port)
        {
            string exe = Path.Combine(SidecarHarness.StandInDir, "dallator-sidecar");
            // Prefers the .exe build and falls back to the bare file name when no .exe exists.
            var psi = new ProcessStartInfo(File.Exists(exe + ".exe") ? exe + ".exe" : exe) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (string a in new[] { "--data-dir", h.DataDir, "--port", port.ToString(), "--token", "fixed-token" }) psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            SidecarHarness.Until(() => File.Exists(Path.Combine(h.DataDir, "runtime.json")));
            return p;
        }

        [Fact]
        public void TheClientReconnectsAfterTheStandInIsStoppedAndStartedAgain()
        {
            using var h = new SidecarHarness(mode: "connectOnly");
            int port = SidecarHarness.FreePort();
            Process first = Start(h, port), second = null;
            try
            {
                Assert.True(h.Launcher.TryPrepare(out SidecarOptions options, out string error), error);
                h.Connect(options);
                SidecarHarness.Until(() => h.Client.State == ConnectionState.Ready);
                first.Kill(true);
                first.WaitForExit();
                // Waiting for the drop first keeps the last check from passing on the old Ready
                // state.
                SidecarHarness.Until(() => h.Client.State != ConnectionState.Ready);
                second = Start(h, port);
                SidecarHarness.Until(() => h.Client.State == ConnectionState.Ready);
            }
            finally
            {
                h.Client?.Stop();
                // Kills whichever process is still running, whatever the test's outcome.
                foreach (var p in new[] { first, second }) { if (p != null && !p.HasExited) p.Kill(true); p?.Dispose(); }
            }
        }
    }
}
