/*
 * Gives each sidecar test its own temp folder, a BepInEx config written from the constructor's
 * mode and host, a SidecarLauncher built on that config, and a SidecarClient whose messages
 * collect in Inbox. Tests run TryPrepare, then Connect, then poll with Until or WaitFor. Dispose
 * stops the client, then shuts the launcher down, then deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using DallaTor.Common.Json;
using DallaTor.Common.Transport;
using DallaTor.Config;
using DallaTor.Core;

namespace DallaTor.Tests.Sidecar
{
    /// <summary>A temp folder, a config that points at the built stand-in sidecar, the launcher and a client.</summary>
    internal sealed class SidecarHarness : IDisposable
    {
        /// <summary>
        /// Read from the test assembly's SidecarDir metadata entry. First throws if that entry is
        /// absent, so the type itself fails to initialize.
        /// </summary>
        public static readonly string StandInDir = typeof(SidecarHarness).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "SidecarDir").Value;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dallator-sc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Fed by the Received handler and scanned by WaitFor. Nothing is ever dequeued, so WaitFor
        /// also matches messages that arrived earlier.
        /// </summary>
        public readonly ConcurrentQueue<(string Type, JsonValue Payload, string ReplyTo)> Inbox = new();
        public readonly SidecarLauncher Launcher;
        public SidecarClient Client;

        public string DataDir => Path.Combine(Dir, "data");

        /// <summary>Path of the stand-in as configured in the game (a Windows name; the launcher drops ".exe" when only the bare file exists).</summary>
        public static string ExePath => Path.Combine(StandInDir, "dallator-sidecar.exe");

        public SidecarHarness(string mode = "spawnExe", string host = "127.0.0.1")
        {
            Directory.CreateDirectory(Dir);
            string cfg = Path.Combine(Dir, "test.cfg");
            File.WriteAllText(cfg, "[Sidecar]\nLaunchMode = " + mode + "\nHost = " + host + "\nPort = 0\nExePath = " + ExePath
                + "\nDataDir = " + DataDir + "\nStartupTimeoutMs = 10000\n");
            Launcher = new SidecarLauncher(new PluginConfig(new ConfigFile(cfg, true)), new ManualLogSource("test"), Dir);
        }

        public SidecarClient Connect(SidecarOptions options)
        {
            // Short backoff lets retries happen well inside Until's default 8 s.
            options.MinBackoffMs = 200;
            options.MaxBackoffMs = 400;
            Client = new SidecarClient(options);
            // Subscribed before Start so early messages such as ready are not missed.
            Client.Received += (t, p, r) => Inbox.Enqueue((t, p, r));
            Client.Start();
            return Client;
        }

        /// <summary>Launches, connects and sets a key so that prompts are accepted.</summary>
        public SidecarClient ConnectReady()
        {
            if (!Launcher.TryPrepare(out SidecarOptions options, out string error)) throw new InvalidOperationException(error);
            Connect(options);
            Until(() => Client.State == ConnectionState.Ready);
            Client.SendConfigSet(providerConfig: JsonValue.Parse("{\"deepseek\":{\"apiKey\":\"k\",\"models\":[{\"id\":\"deepseek-v4-flash\"}]}}"), activeProvider: "deepseek");
            Until(() => Client.Config.IsReady);
            return Client;
        }

        /// <summary>
        /// The condition is checked before the clock, so one that is already true returns at once.
        /// Otherwise it polls every 20 ms until ms passes, then throws TimeoutException.
        /// </summary>
        public static void Until(Func<bool> condition, int ms = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) throw new TimeoutException("condition not met in " + ms + " ms");
                Thread.Sleep(20);
            }
        }

        public (string Type, JsonValue Payload, string ReplyTo) WaitFor(string type, string replyTo = null)
        {
            (string Type, JsonValue Payload, string ReplyTo) hit = default;
            // The assignment in the lambda keeps the earliest match. A null Type means hit still
            // holds the default tuple, so no match has come in yet.
            Until(() => (hit = Inbox.FirstOrDefault(m => m.Type == type && (replyTo == null || m.ReplyTo == replyTo))).Type != null);
            return hit;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Client?.Stop();
            Launcher.Shutdown();
            // An IOException while deleting is ignored so cleanup cannot fail a test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
