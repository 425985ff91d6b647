// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// Entry point: reads the command line, listens on a loopback host, writes runtime.json and serves
// WebSocket connections (a raw TcpListener plus WebSocket.CreateFromStream).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Sidecar;

sealed class Options
{
    public const string Version = "0.1.0-standin";
    public string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dallator");
    public string Host = "127.0.0.1";
    public int Port = 8765;
    public string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public bool DebugTools;
    public int CompactAfter = 40;
}

static class Program
{
    const string Usage = "usage: dallator-sidecar [--data-dir DIR] [--host 127.0.0.1] [--port 8765|0] [--token T] [--debug-tools] [--compact-after 40]";

    static int Main(string[] args)
    {
        var o = new Options();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(a + " 缺少取值");
                switch (a)
                {
                    case "--data-dir": o.DataDir = Path.GetFullPath(Next()); break;
                    case "--host": o.Host = Next(); break;
                    case "--port": o.Port = int.Parse(Next()); break;
                    case "--token": o.Token = Next(); break;
                    case "--debug-tools": o.DebugTools = true; break;
                    case "--compact-after": o.CompactAfter = Math.Max(4, int.Parse(Next())); break;
                    default: throw new ArgumentException("未知参数：" + a);
                }
            }
            if (o.Port < 0 || o.Port > 65535 || string.IsNullOrEmpty(o.Token)) throw new ArgumentException("port 或 token 非法");
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message + "\n" + Usage); return 2; }

        // 只在回环地址上监听（与插件端 Protocol.IsLoopbackHost 一致）。
        IPAddress ip = o.Host == "localhost" ? IPAddress.Loopback : IPAddress.TryParse(o.Host, out var parsed) ? parsed : null;
        if (ip == null || !IPAddress.IsLoopback(ip)) { Console.Error.WriteLine("sidecar 地址必须是回环地址：" + o.Host); return 2; }

        Directory.CreateDirectory(o.DataDir);
        var listener = new TcpListener(ip, o.Port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string runtimePath = Path.Combine(o.DataDir, "runtime.json");
        var runtime = new JsonObject { ["host"] = o.Host, ["port"] = port, ["token"] = o.Token, ["pid"] = Environment.ProcessId, ["version"] = Options.Version };
        Store.WriteAtomic(runtimePath, runtime.ToJsonString());
        // Ctrl+C / SIGTERM：删掉 runtime.json 再退出，免得 connectOnly 读到死端口。
        void Quit(PosixSignalContext _) { File.Delete(runtimePath); Environment.Exit(0); }
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Quit);
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Quit);
        Console.WriteLine($"dallator-sidecar {Options.Version} listening on ws://{o.Host}:{port}/ data={o.DataDir}");

        var store = new Store(o.DataDir);
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            _ = Task.Run(async () =>
            {
                using (tcp)
                {
                    try
                    {
                        WebSocket ws = await Upgrade(tcp.GetStream());
                        if (ws != null) await new Connection(o, store, ws).RunAsync();
                    }
                    catch (Exception e) { Console.WriteLine("connection ended: " + e.Message); }
                }
            });
        }
    }

    // HTTP/1.1 Upgrade 握手：读请求头，回 101 与 Sec-WebSocket-Accept。
    static async Task<WebSocket> Upgrade(NetworkStream s)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            if (head.Length > 16384 || await s.ReadAsync(one) == 0) return null;
            head.Append((char)one[0]);
        }
        string key = null;
        foreach (string line in head.ToString().Split("\r\n"))
        {
            int c = line.IndexOf(':');
            if (c > 0 && line[..c].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = line[(c + 1)..].Trim();
        }
        if (key == null)
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return null;
        }
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
        return WebSocket.CreateFromStream(s, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(20) });
    }
}

// JsonNode 取值小工具：缺键或类型不符时给默认值。
static class J
{
    public static string Str(this JsonNode n, string key, string def = null)
    {
        try { return n?[key] is JsonValue v && v.TryGetValue(out string s) ? s : def; } catch { return def; }
    }

    public static long Long(this JsonNode n, string key, long def = 0)
    {
        try
        {
            if (n?[key] is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return def;
            string s = v.ToJsonString();
            return long.TryParse(s, out long l) ? l : (long)double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return def; }
    }

    public static bool Bool(this JsonNode n, string key, bool def = false)
    {
        try { return n?[key] is JsonValue v && v.TryGetValue(out bool b) ? b : def; } catch { return def; }
    }

    public static JsonObject Obj(this JsonNode n, string key) { try { return n?[key] as JsonObject; } catch { return null; } }

    public static JsonArray Arr(this JsonNode n, string key) { try { return n?[key] as JsonArray; } catch { return null; } }

    public static JsonArray Strings(IEnumerable<string> items) => new JsonArray(items.Select(s => (JsonNode)s).ToArray());

    public static string Id(string prefix) => prefix + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string Clip(string s, int max) => s == null ? "" : s.Length <= max ? s : s[..max] + "…";
}
