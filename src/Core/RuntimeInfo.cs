/*
 * Holds the host, port, token, process id and version needed to connect, loaded from runtime.json
 * inside a given data directory. TryLoad catches every exception and reports each failure as a
 * message in error, leaving info null; it returns true only after the port and token checks pass.
 */
using System;
using System.IO;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Core
{
    // runtime.json 记录连接所需的地址、端口与凭据。
    internal sealed class RuntimeInfo
    {
        public string Host = "127.0.0.1";
        public int Port = Protocol.DefaultPort;
        public string Token = String.Empty;
        public int Pid;
        public string Version = String.Empty;

        public const string FileName = "runtime.json";

        public static string PathFor(string dataDir)
        {
            return Path.Combine(dataDir, FileName);
        }

        public static bool TryLoad(string dataDir, out RuntimeInfo info, out string error)
        {
            info = null;
            error = null;
            string path = PathFor(dataDir);
            try
            {
                if (!File.Exists(path)) { error = "未找到 " + path; return false; }
                JsonValue root;
                if (!JsonValue.TryParse(File.ReadAllText(path), out root) || !root.IsObject)
                {
                    error = path + " 不是合法 JSON 对象";
                    return false;
                }
                // Absent keys take the defaults passed here. Port defaults to 0, so a file without
                // a port fails the range check below.
                var rt = new RuntimeInfo
                {
                    Host = root["host"].AsString("127.0.0.1"),
                    Port = root["port"].AsInt(0),
                    Token = root["token"].AsString(""),
                    Pid = root["pid"].AsInt(0),
                    Version = root["version"].AsString("")
                };
                // Accepted ports are 1 to 65535; for example 0 or 70000 is rejected. An empty or
                // absent token is rejected next, so a successful load always carries a token.
                if (rt.Port <= 0 || rt.Port > 65535)
                {
                    error = string.Format("{0} 里的 port 非法：{1}", path, rt.Port);
                    return false;
                }
                if (string.IsNullOrEmpty(rt.Token)) { error = path + " 里缺少 token"; return false; }
                info = rt;
                return true;
            }
            catch (Exception e)
            {
                error = "读取 " + path + " 失败：" + e.Message;
                return false;
            }
        }
    }
}
