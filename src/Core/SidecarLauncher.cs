/*
 * Starts or finds the sidecar process and turns its runtime.json into connection options.
 * TryPrepare runs under _gate and picks a path by LaunchMode: connectOnly only reads runtime.json,
 * while the spawn modes call Spawn and then WaitForRuntime. A failure after spawning calls
 * StopProcess. Shutdown sets _stopped without the lock, and Spawn and WaitForRuntime check that
 * flag, so a start in progress gives up. StopProcess swaps _process out atomically, so only one
 * caller kills and disposes a given child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using DallaTor.Common.Protocol;
using DallaTor.Common.Transport;
using DallaTor.Config;
using DallaTor.Game;
using DallaTor.Game.Tools;

namespace DallaTor.Core
{
    /// <summary>
    /// 准备 sidecar 连接（Awake 后在工作线程调用一次）：
    ///   - spawnExe   = 拉起随包的 dallator-sidecar(.exe)，等 runtime.json 出现；
    ///   - connectOnly = 不拉起，只读 runtime.json（sidecar 需自行启动）；
    ///   - spawnNode  = 开发用，拉起 node + sidecar/dist/sidecar.cjs。
    /// 子进程参数：--data-dir D --host H --port P [--debug-tools]。
    /// hello 的内容（版本、能力、扩展、存档）在 TryPrepare 里冻结，之后的变化走 save.bind / extensions。
    /// </summary>
    internal sealed class SidecarLauncher
    {
        public const string ModeSpawnExe = "spawnExe";
        public const string ModeConnectOnly = "connectOnly";
        public const string ModeSpawnNode = "spawnNode";
        public const string ExeName = "dallator-sidecar.exe";

        private const int PollMs = 50;

        private readonly PluginConfig _config;
        private readonly ManualLogSource _log;
        private readonly string _pluginDir;
        /// <summary>
        /// Held for all of TryPrepare so two preparations never spawn or stop processes at the same
        /// time; Shutdown and StopProcess do not take it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// The child started by Spawn, or null; StopProcess clears it with Interlocked.Exchange, so
        /// only one caller disposes a given process.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Last non-empty stderr line, written from the process's error callback and added to the
        /// exit message in WaitForRuntime.
        /// </summary>
        private string _lastError;
        // Shutdown 之后不再拉起进程；它不取 _gate，免得主线程等正在启动的 TryPrepare。
        private volatile bool _stopped;

        public SidecarLauncher(PluginConfig config, ManualLogSource log, string pluginDir)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            // An empty plugin directory falls back to the app domain base directory, and the
            // relative sidecar paths below are built under it.
            _pluginDir = string.IsNullOrEmpty(pluginDir) ? AppDomain.CurrentDomain.BaseDirectory : pluginDir;
            // Fixed once here, so spawning, runtime.json and cleanup all use the same directory
            // for the launcher's lifetime.
            DataDir = string.IsNullOrWhiteSpace(config.DataDir) ? DefaultDataDir() : config.DataDir.Trim();
        }

        /// <summary>数据目录：配置的 DataDir，留空则 <see cref="DefaultDataDir"/>。</summary>
        public string DataDir { get; }

        /// <summary>%APPDATA%\dallator（Windows 语义，Proton 下同样适用）。</summary>
        public static string DefaultDataDir()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // 没有 HOME/APPDATA 的环境退到临时目录，免得落到相对路径。
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "dallator");
        }

        /// <summary>
        /// 按 LaunchMode 准备好 sidecar 并填好连接参数。失败时 error 是给玩家看的说明。
        /// 可能阻塞（拉起进程 + 等 runtime.json），只在工作线程调用。
        /// </summary>
        public bool TryPrepare(out SidecarOptions options, out string error)
        {
            options = null;
            error = null;
            lock (_gate)
            {
                // The trimmed host is checked here and is the exact value later passed to the
                // child as --host.
                string host = (_config.SidecarHost ?? string.Empty).Trim();
                if (!Protocol.IsLoopbackHost(host))
                {
                    error = "sidecar 地址必须是回环地址：" + host;
                    return false;
                }
                // An empty LaunchMode means spawnExe; the comparisons below ignore case, so
                // spawnexe or SPAWNNODE also select their paths.
                string mode = string.IsNullOrEmpty(_config.LaunchMode) ? ModeSpawnExe : _config.LaunchMode.Trim();
                RuntimeInfo info;
                try
                {
                    if (string.Equals(mode, ModeConnectOnly, StringComparison.OrdinalIgnoreCase))
                    {
                        // connectOnly：runtime.json 由自行启动的 sidecar 写出，token 不可缺。
                        if (!RuntimeInfo.TryLoad(DataDir, out info, out error)) return false;
                    }
                    else if (string.Equals(mode, ModeSpawnExe, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(mode, ModeSpawnNode, StringComparison.OrdinalIgnoreCase))
                    {
                        bool node = string.Equals(mode, ModeSpawnNode, StringComparison.OrdinalIgnoreCase);
                        // Spawn runs first and WaitForRuntime only if Spawn succeeded; if either
                        // fails, StopProcess is called on whatever was started.
                        if (!Spawn(node, host, out error) || !WaitForRuntime(out info, out error))
                        {
                            StopProcess();
                            return false;
                        }
                    }
                    else
                    {
                        error = "未知的 LaunchMode：" + mode + "（可选 spawnExe / connectOnly / spawnNode）";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from reading runtime.json or starting the process land here;
                    // StopProcess returns at once when _process is null.
                    StopProcess();
                    error = "启动 sidecar 失败：" + ex.Message;
                    return false;
                }

                // runtime.json 里的地址同样只能是回环。
                if (!Protocol.IsLoopbackHost(info.Host))
                {
                    StopProcess();
                    error = "sidecar 地址必须是回环地址：" + info.Host;
                    return false;
                }
                // A ConnectTimeoutMs of zero or less becomes 3000 ms; host, port and token come
                // from runtime.json, not from the config.
                options = new SidecarOptions
                {
                    Host = info.Host,
                    Port = info.Port,
                    Token = info.Token,
                    ModVersion = Plugin.PluginVersion,
                    GameVersion = GameRefs.GameVersion,
                    GameLanguage = GameRefs.LanguageCode,
                    Capabilities = BuildCapabilities(),
                    SaveKey = GameRefs.CurrentSaveKey(),
                    Extensions = BuildExtensions(),
                    ConnectTimeoutMs = _config.ConnectTimeoutMs > 0 ? _config.ConnectTimeoutMs : 3000
                };
                Info(string.Format("sidecar 就绪：{0}:{1}（pid {2}，版本 {3}）", info.Host, info.Port, info.Pid, info.Version));
                return true;
            }
        }

        /// <summary>插件卸载时回收本启动器拉起的子进程（整棵进程树）；正在等待的 TryPrepare 随之失败。</summary>
        public void Shutdown()
        {
            // The flag is set before StopProcess, so a Spawn running at the same time sees it
            // after starting and stops its own child.
            _stopped = true;
            StopProcess();
        }

        /// <summary>hello / extensions 里声明的能力包（PROTOCOL §A7）。</summary>
        public static string[] BuildCapabilities()
        {
            return new string[]
            {
                Protocol.CapabilityGameRead,
                Protocol.CapabilityGameEntity,
                Protocol.CapabilityGameProgress,
                Protocol.CapabilityGameView,
                Protocol.CapabilityGameAnalyze,
                Protocol.CapabilityUiAsk,
                Protocol.CapabilityGameWrite,
                Protocol.CapabilityGameSandbox,
                Protocol.CapabilityGameDrop,
                Protocol.CapabilityGameBuild,
                Protocol.CapabilityGameStorage,
                Protocol.CapabilityGameTether,
                Protocol.CapabilityGameTodo,
                Protocol.CapabilityGameTodoWrite,
                Protocol.CapabilityScriptWrite,
                Protocol.CapabilityModBridge,
                Protocol.CapabilityUiTree,
                Protocol.CapabilityRichTextV2
            };
        }

        /// <summary>已启用 mod 的扩展摘要。</summary>
        public static ExtensionSummary[] BuildExtensions()
        {
            return ModBridge.Extensions();
        }

        // ---- 子进程 ----

        private bool Spawn(bool node, string host, out string error)
        {
            error = null;
            // Any process already tracked in _process is killed before a new one is started.
            StopProcess();
            if (_stopped) { error = "sidecar 启动已取消（插件正在卸载）"; return false; }
            string program;
            var args = new StringBuilder();
            if (node)
            {
                string script = Path.Combine(_pluginDir, "sidecar", "dist", "sidecar.cjs");
                if (!File.Exists(script)) { error = "找不到 sidecar 脚本：" + script; return false; }
                program = "node";
                args.Append(Quote(script)).Append(' ');
            }
            else
            {
                program = ResolveExe();
                if (!File.Exists(program)) { error = "找不到 sidecar 程序：" + program; return false; }
            }
            // The arguments form one command line, so paths go through Quote; the port uses the
            // invariant culture so it stays plain digits.
            args.Append("--data-dir ").Append(Quote(DataDir));
            args.Append(" --host ").Append(Quote(host));
            args.Append(" --port ").Append(_config.SidecarPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (_config.DebugToolConsole) args.Append(" --debug-tools");

            // The directory is created before the child starts, since the child is told to use it
            // and runtime.json is expected there.
            Directory.CreateDirectory(DataDir);
            // 旧的 runtime.json 属于上一个进程：先删，免得读到过期的端口和 token。
            string runtime = RuntimeInfo.PathFor(DataDir);
            if (File.Exists(runtime)) File.Delete(runtime);

            var psi = new ProcessStartInfo(program, args.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = node ? Path.Combine(_pluginDir, "sidecar") : Path.GetDirectoryName(program)
            };
            // Cleared before the new process starts so an exit message never carries stderr from
            // an earlier child.
            _lastError = null;
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // stdout lines go only to the debug log; stderr lines are logged as warnings, and the
            // latest one is kept for error messages.
            process.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) Verbose("[sidecar] " + e.Data); };
            process.ErrorDataReceived += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                _lastError = e.Data;
                Warn("[sidecar] " + e.Data);
            };
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                process.Dispose();
                error = "无法启动 " + program + "：" + ex.Message;
                return false;
            }
            // Reading starts only after Start succeeds; draining both redirected pipes keeps the
            // child from blocking on full output buffers.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _process = process;
            // Second check of _stopped: if Shutdown ran while the process was starting, it found
            // _process still null, so this child is stopped here instead.
            if (_stopped) { StopProcess(); error = "sidecar 启动已取消（插件正在卸载）"; return false; }
            Info("已启动 sidecar（pid " + process.Id + "）：" + program + " " + args);
            return true;
        }

        /// <summary>ExePath 或 &lt;插件目录&gt;/sidecar/dallator-sidecar.exe；.exe 不存在而去掉后缀的文件存在时用后者（非 Windows 的构建）。</summary>
        private string ResolveExe()
        {
            string path = string.IsNullOrWhiteSpace(_config.SidecarExePath)
                ? Path.Combine(_pluginDir, "sidecar", ExeName)
                : Path.Combine(_pluginDir, _config.SidecarExePath.Trim());
            // Path.Combine returns the second path when it is absolute, so an absolute
            // SidecarExePath ignores the plugin directory, while a relative one is resolved under
            // it.
            path = Path.GetFullPath(path);
            if (!File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                string bare = path.Substring(0, path.Length - 4);
                if (File.Exists(bare)) return bare;
            }
            return path;
        }

        /// <summary>在 StartupTimeoutMs 内等 runtime.json；子进程提前退出则立即失败。</summary>
        private bool WaitForRuntime(out RuntimeInfo info, out string error)
        {
            info = null;
            // A startup timeout of zero or less becomes 15000 ms, which with the 50 ms poll is
            // about 300 checks.
            int timeoutMs = _config.SidecarStartupTimeoutMs > 0 ? _config.SidecarStartupTimeoutMs : 15000;
            var watch = Stopwatch.StartNew();
            while (true)
            {
                string loadError;
                // The file is checked before the exit test, so a runtime.json written just before
                // the child exited still counts as success.
                if (RuntimeInfo.TryLoad(DataDir, out info, out loadError))
                {
                    error = null;
                    return true;
                }
                // _process is read into a local because Shutdown can null it from another thread
                // between the checks below.
                Process process = _process;
                if (_stopped || process == null)
                {
                    error = "sidecar 启动已取消（插件正在卸载）";
                    return false;
                }
                if (process.HasExited)
                {
                    // 等输出读完，拿到最后一行错误。
                    process.WaitForExit();
                    error = string.Format("sidecar 进程已退出（退出码 {0}）{1}", process.ExitCode,
                        string.IsNullOrEmpty(_lastError) ? string.Empty : "：" + _lastError);
                    return false;
                }
                // The stopwatch starts after Spawn returns, so process start-up time before the
                // first poll is not part of the timeout.
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    error = string.Format("等待 sidecar 启动超时（{0} ms）：{1} 未出现", timeoutMs, RuntimeInfo.PathFor(DataDir));
                    return false;
                }
                Thread.Sleep(PollMs);
            }
        }

        private void StopProcess()
        {
            Process process = Interlocked.Exchange(ref _process, null);
            if (process == null) return;
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                    // Kill(true) ends the whole process tree, and the wait is capped at 2000 ms so
                    // stopping does not hang on a child that will not exit.
                    process.WaitForExit(2000);
                }
                // runtime.json 还指着这个进程的话一并删掉，免得 connectOnly 读到死端口。
                RuntimeInfo info;
                string ignored;
                // Deleting only when the file's Pid matches leaves in place a runtime.json written
                // by a different sidecar process.
                if (RuntimeInfo.TryLoad(DataDir, out info, out ignored) && info.Pid == process.Id)
                {
                    File.Delete(RuntimeInfo.PathFor(DataDir));
                }
            }
            catch (Exception ex)
            {
                Warn("结束 sidecar 进程失败：" + ex.Message);
            }
            finally
            {
                // Disposed in every case, including when killing or the file check throws.
                process.Dispose();
            }
        }

        /// <summary>按 Windows 命令行规则给参数加引号（含空格或引号时）。</summary>
        private static string Quote(string arg)
        {
            // An empty argument becomes a pair of quotes so it still counts as one argument.
            if (string.IsNullOrEmpty(arg)) return "\"\"";
            if (arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are counted and written only once the next character is known,
                // because their meaning depends on whether a quote follows.
                if (c == '\\') { slashes++; continue; }
                // 引号前的反斜杠要加倍，引号本身再转义。
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. Example:
            // C:\a b\ becomes the quoted C:\a b\\, while the inner backslash before a stays
            // single.
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }

        private void Info(string message) { if (_log != null) _log.LogInfo(message); }

        private void Warn(string message) { if (_log != null) _log.LogWarning(message); }

        private void Verbose(string message) { if (_log != null) _log.LogDebug(message); }
    }
}
