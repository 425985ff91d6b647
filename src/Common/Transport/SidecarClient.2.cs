/*
 * Keeps one WebSocket connection to the sidecar alive on a background task and reconnects with
 * exponential backoff after any failure. Each connection opens the socket, sends hello directly,
 * then starts three loops for receive, send and ping, and waits for ready before it counts as
 * established. When any loop ends, the connection is torn down and retried. Public Send methods
 * only enqueue envelopes while the state is Ready and wake the send pump. The queue and its
 * wakeups are cleared on every teardown, so messages are never carried over to the next
 * connection. Incoming frames update session, config and heartbeat state, then go to Received
 * subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Common.Transport
{
    /// <summary>
    /// 模组侧的 sidecar 长连接客户端。不依赖任何游戏或 Unity 类型。
    /// 对外提供投递 / 断线重连 / 心跳 / 顺序保证 / 消息分派。
    /// </summary>
    public sealed class SidecarClient : IDisposable
    {
        /// <summary>
        /// Size of each receive chunk; longer messages are rebuilt from several chunks in a
        /// MemoryStream.
        /// </summary>
        private const int ReceiveBufferBytes = 16 * 1024;
        /// <summary>
        /// Limit on one rebuilt message, 8 × 1024 × 1024 = 8,388,608 bytes; going past it closes
        /// the socket with MessageTooBig.
        /// </summary>
        private const int MaxFrameBytes = 8 * 1024 * 1024;

        private readonly SidecarOptions _options;
        /// <summary>
        /// Filled by the Send methods and emptied by SendPumpAsync; CleanupConnection discards
        /// whatever is left.
        /// </summary>
        private readonly ConcurrentQueue<JsonValue> _sendQueue = new ConcurrentQueue<JsonValue>();
        /// <summary>
        /// Counts wakeups, one Release per enqueued envelope. The pump empties the whole queue on
        /// each wakeup, so extra counts only cause empty passes.
        /// </summary>
        private readonly SemaphoreSlim _sendSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Allows only one SendAsync at a time across hello, the pump and the ping loop, since
        /// ClientWebSocket permits a single outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly object _stateLock = new object();

        private CancellationTokenSource _cts;
        private Task _runner;
        private ClientWebSocket _ws;
        /// <summary>
        /// Never reset, so message ids stay unique across reconnects.
        /// </summary>
        private long _messageCounter;
        /// <summary>
        /// Time of the last pong in milliseconds, read and written with Interlocked; reset on each
        /// new connection.
        /// </summary>
        private long _lastPongMs;
        private volatile ConnectionState _state = ConnectionState.Disconnected;
        private volatile string _sessionId;
        /// <summary>
        /// Replaced for each connection. Ready sets it to true; an error, a close or an oversized
        /// frame sets it to false. Because TrySetResult is used, the first result wins.
        /// </summary>
        private TaskCompletionSource<bool> _readySignal;

        /// <summary>连接状态变更（参数：状态、附带说明）。引擎线程外调用，订阅方勿直接触碰 Unity API。</summary>
        public event Action<ConnectionState, string> StateChanged;

        /// <summary>收到的每条合法消息（参数：type、payload、replyTo）。</summary>
        public event Action<string, JsonValue, string> Received;

        /// <summary>诊断日志。</summary>
        public event Action<string> Log;

        public SidecarClient(SidecarOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public ConnectionState State { get { return _state; } }

        public string SessionId { get { return _sessionId; } }

        /// <summary>最近一次 config.state。未收到前为全 null 的默认值。</summary>
        public ConfigState Config { get { return _config; } }

        /// <summary>配置变更回调（参数：最新 ConfigState）。无论成功失败都会触发，调用方自行判断 status。</summary>
        public event Action<ConfigState> ConfigChanged;

        public SidecarOptions Options { get { return _options; } }

        public void Start()
        {
            // A second call does nothing while a runner exists; Stop clears _runner, so Start can
            // run again afterwards.
            if (_runner != null) return;
            _cts = new CancellationTokenSource();
            _runner = Task.Run(() => RunAsync(_cts.Token));
        }

        public void Stop()
        {
            // Cancelling first keeps RunAsync from reconnecting. The graceful close and the runner
            // wait are limited to 500 ms and 1000 ms, and any errors are swallowed. Disconnected
            // is set even if the runner has not finished.
            var cts = _cts;
            if (cts == null) return;
            try { cts.Cancel(); } catch { }
            var ws = _ws;
            if (ws != null)
            {
                try
                {
                    if (ws.State == WebSocketState.Open)
                    {
                        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(500);
                    }
                }
                catch { }
            }
            try { _runner?.Wait(1000); } catch { }
            _runner = null;
            _cts = null;
            SetState(ConnectionState.Disconnected, "已停止");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>已建链时投递分析协议消息；未建链返回 false。</summary>
        public bool Send(string type, JsonValue payload, string replyTo = null)
        {
            // Nothing is buffered for later: a message offered while not Ready is simply refused.
            if (_state != ConnectionState.Ready) return false;
            var env = Protocol.Protocol.Envelope(type, payload, NextId(), replyTo);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return true;
        }

        /// <summary>
        /// Replaced as a whole reference by UpdateConfig, so readers always get one complete
        /// ConfigState object.
        /// </summary>
        private volatile ConfigState _config = new ConfigState();

        /// <summary>
        /// 发送一次 config.set。payload 各字段均可选；至少填一个非空。
        /// 返回该消息的 id，便于上层关联后续 config.state 回执。
        /// </summary>
        public string SendConfigSet(string provider = null, string model = null, string apiKey = null, string baseUrl = null, string thinkingLevel = null,
            JsonValue providerConfig = null, JsonValue removeProviders = null, string activeProvider = null, string activeModel = null)
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.ConfigSet,
                Protocol.Protocol.BuildConfigSet(provider, model, apiKey, baseUrl, thinkingLevel, providerConfig, removeProviders, activeProvider, activeModel), NextId(), null);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            // Returns the id generated for this envelope, for example "m-7", read back from the
            // envelope.
            return env["id"].AsString(null);
        }

        /// <summary>
        /// 请求 provider 的模型目录。可选携带 baseUrl / apiKey 覆盖本地配置，便于 WebUI 在保存前预览。
        /// </summary>
        public string SendModelCatalog(string provider, string baseUrl = null, string apiKey = null)
        {
            // Needs a non-empty provider as well as a Ready connection; otherwise returns null.
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(provider)) return null;
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.ModelCatalog,
                Protocol.Protocol.BuildModelCatalogRequest(provider, baseUrl, apiKey), NextId(), null);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return env["id"].AsString(null);
        }

        /// <summary>
        /// Same as SendModelCatalog except for the type: returns the envelope id, or null when not
        /// Ready or when provider is empty.
        /// </summary>
        public string SendProviderTest(string provider, string baseUrl = null, string apiKey = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(provider)) return null;
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.ProviderTest,
                Protocol.Protocol.BuildProviderTestRequest(provider, baseUrl, apiKey), NextId(), null);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return env["id"].AsString(null);
        }

        /// <summary>
        /// 发送存档绑定。saveKey 为 null 时发送 null（清空绑定）。
        /// blueprintTiers 语义：
        /// 传入 null 表示不携带该字段，沿用最近一次明确设置；
        /// 传入空数组表示显式全部放行；
        /// 传入字符串数组表示后续结构文件只扫描指定等级。
        /// 返回该消息的 id。
        /// </summary>
        public string SendSaveBind(string saveKey, string saveName = null, JsonValue blueprintTiers = null)
        {
            if (_state != ConnectionState.Ready) return null;
            // The literal "save.bind" has the same value as the SaveBind constant.
            var env = Protocol.Protocol.Envelope("save.bind", Protocol.Protocol.BuildSaveBind(saveKey, saveName, blueprintTiers), NextId(), null);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return env["id"].AsString(null);
        }

        /// <summary>发送一条历史删除请求。timestampMs 为毫秒时间戳，传 0 则不携带。</summary>
        public string SendHistoryDelete(string saveKey, string text, long timestampMs)
        {
            // Empty text is refused; an empty saveKey is only left out by the builder.
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(text)) return null;
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.HistoryDelete, Protocol.Protocol.BuildHistoryDelete(saveKey, text, timestampMs), NextId(), null);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return env["id"].AsString(null);
        }

        public bool SendToolResult(string callId, bool ok, JsonValue data, string errorCode, string errorMessage, JsonValue meta, JsonValue image = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(callId)) return false;
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.ToolResult,
                Protocol.Protocol.BuildToolResult(callId, ok, data, errorCode, errorMessage, meta, image), NextId(), callId);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return true;
        }

        private void UpdateConfig(ConfigState next)
        {
            // A null config is ignored. Subscriber exceptions are logged and not rethrown, so the
            // receive loop that calls this keeps running.
            if (next == null) return;
            _config = next;
            try { ConfigChanged?.Invoke(next); }
            catch (Exception ex) { EmitLog("配置回调异常：" + ex.Message); }
        }

        /// <summary>已建链时投递用户提示；未建链返回 null（无法真正发出），会话未建时拒绝。</summary>
        public string SendPrompt(string text, string conversationId = null)
        {
            // The envelope is built before the Ready check, so a refused prompt still uses up one
            // id number.
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.Prompt, Protocol.Protocol.BuildPrompt(text, conversationId), NextId(), null);
            if (_state != ConnectionState.Ready) return null;
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return env["id"].AsString(null);
        }

        public bool SendReplyTime(string prompt, string reply, string gameTime)
        {
            // Prompt and gameTime must be non-empty; reply may be empty and is then sent as "".
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(prompt) || string.IsNullOrEmpty(gameTime)) return false;
            var env = Protocol.Protocol.Envelope(Protocol.Protocol.ReplyTime, Protocol.Protocol.BuildReplyTime(prompt, reply, gameTime), NextId(), null);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { }
            return true;
        }

        private string NextId()
        {
            // The first call returns "m-1", the next "m-2".
            return "m-" + Interlocked.Increment(ref _messageCounter);
        }

        private async Task RunAsync(CancellationToken ct)
        {
            // Backoff doubles after each failed attempt, up to MaxBackoffMs. For example, with a
            // minimum of 1000 and a maximum of 8000, the waits are 1000, 2000, 4000, 8000, 8000,
            // and so on. It returns to the minimum only after a handshake succeeds.
            int backoff = _options.MinBackoffMs;
            while (!ct.IsCancellationRequested)
            {
                ClientWebSocket ws = null;
                // A per-connection token. Cancelling it stops the three loops and the handshake
                // delay without ending the outer loop.
                var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    SetState(ConnectionState.Connecting, _options.Uri);
                    ws = new ClientWebSocket();
                    // WebSocket-level keepalive frames, separate from the ping and pong messages
                    // at the application level.
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(connCts.Token))
                    {
                        // When the connect times out, OperationCanceledException is thrown, but
                        // the outer token is not cancelled, so the general catch handles it and a
                        // backoff follows.
                        connectCts.CancelAfter(_options.ConnectTimeoutMs);
                        await ws.ConnectAsync(new Uri(_options.Uri), connectCts.Token).ConfigureAwait(false);
                    }
                    // Set before hello is sent, because SendRawAsync sends through _ws and skips
                    // the send when it is null.
                    _ws = ws;
                    _readySignal = new TaskCompletionSource<bool>();
                    // Resets the pong clock so a time left over from the previous connection does
                    // not trip the heartbeat check right away.
                    _lastPongMs = Protocol.Protocol.NowMs();
                    SetState(ConnectionState.Handshaking, "发送 hello");

                    var hello = Protocol.Protocol.Envelope(Protocol.Protocol.Hello, Protocol.Protocol.BuildHello(_options.Token, _options.ModVersion, _options.GameVersion, _options.GameLanguage, _options.Capabilities, _options.SaveKey), NextId(), null);
                    // Hello is sent directly, skipping the queue, because the Send methods refuse
                    // to work until the state is Ready.
                    await SendRawAsync(hello, connCts.Token).ConfigureAwait(false);

                    var receiveTask = Task.Run(() => ReceiveLoopAsync(ws, connCts.Token), connCts.Token);
                    var pumpTask = Task.Run(() => SendPumpAsync(ws, connCts.Token), connCts.Token);
                    var pingTask = Task.Run(() => PingLoopAsync(ws, connCts.Token), connCts.Token);

                    // 等 ready 或失败
                    var readyTask = _readySignal.Task;
                    var handshakeTimeout = Task.Delay(_options.HandshakeTimeoutMs, connCts.Token);
                    // If the receive loop ends during the handshake (close, oversized frame or
                    // exception), that counts as a handshake failure, like a timeout.
                    var completed = await Task.WhenAny(readyTask, handshakeTimeout, receiveTask).ConfigureAwait(false);
                    if (completed == handshakeTimeout || completed == receiveTask)
                    {
                        throw new TimeoutException("握手超时或被对端关闭");
                    }
                    // False means an error or close arrived before ready.
                    if (!await readyTask.ConfigureAwait(false))
                    {
                        throw new WebSocketException("握手失败");
                    }
                    backoff = _options.MinBackoffMs;
                    EmitLog("已连接 " + _options.Uri + "，会话 " + _sessionId);

                    // 等任一后台任务结束即视为断线
                    await Task.WhenAny(receiveTask, pumpTask, pingTask).ConfigureAwait(false);
                    // Thrown on purpose so the catch sets Backoff and finally cleans up; the end
                    // of any one of the loops counts as a disconnect.
                    throw new WebSocketException("链路结束");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The loop exits quietly only when the outer token was cancelled; any other
                    // cancellation falls through to the general catch and leads to a reconnect.
                    break;
                }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        SetState(ConnectionState.Backoff, string.Format("{0}；{1}ms 后重连", Describe(ex), backoff));
                    }
                }
                finally
                {
                    // Runs on every exit path. The per-connection token is cancelled after
                    // cleanup, which stops any loops still running.
                    CleanupConnection();
                    try { connCts.Cancel(); } catch { }
                    connCts.Dispose();
                }

                if (ct.IsCancellationRequested) break;
                try { await Task.Delay(backoff, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                backoff = Math.Min(backoff * 2, _options.MaxBackoffMs);
            }
            // Reached only through Stop's cancellation; the last state reported is Disconnected.
            SetState(ConnectionState.Disconnected, "已停止");
        }

        private void CleanupConnection()
        {
            var ws = _ws;
            _ws = null;
            if (ws != null)
            {
                try { ws.Dispose(); } catch { }
            }
            JsonValue drop;
            // Messages still queued for the lost connection are thrown away, not resent.
            while (_sendQueue.TryDequeue(out drop)) { }
            // 丢弃作废的唤醒，避免重连后一个信号对应多次投递
            while (_sendSignal.Wait(0)) { }
            // Cleared so SessionId reads null until the next ready sets it again.
            _sessionId = null;
        }

        private async Task SendPumpAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Stops when the token is cancelled (WaitAsync then throws) or, after a wakeup, when
            // the socket is no longer Open.
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await _sendSignal.WaitAsync(ct).ConfigureAwait(false);
                JsonValue env;
                while (_sendQueue.TryDequeue(out env))
                {
                    await SendRawAsync(env, ct).ConfigureAwait(false);
                }
            }
        }

        private async Task SendRawAsync(JsonValue env, CancellationToken ct)
        {
            var ws = _ws;
            // When no socket is open, the envelope is dropped without an error.
            if (ws == null || ws.State != WebSocketState.Open) return;
            // Serialized before the lock is taken, so the lock is held only for the send itself.
            var bytes = Encoding.UTF8.GetBytes(env.ToJson());
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Buffer and stream are reused for every message. Each complete message is handled on
            // this loop, so a slow Received handler delays further reads.
            var buffer = new byte[ReceiveBufferBytes];
            var accumulated = new MemoryStream(ReceiveBufferBytes);
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                accumulated.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        EmitLog("对端关闭连接：" + result.CloseStatus + " " + result.CloseStatusDescription);
                        // Marks a pending handshake as failed; after ready this has no effect,
                        // because the result is already set.
                        _readySignal?.TrySetResult(false);
                        return;
                    }
                    accumulated.Write(buffer, 0, result.Count);
                    // Checked after each chunk, so up to one more buffer of data (16 KiB) can be
                    // read past the limit before the socket closes.
                    if (accumulated.Length > MaxFrameBytes)
                    {
                        EmitLog($"收到超限帧（>{MaxFrameBytes} 字节），断开");
                        try { await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "frame too large", ct); } catch { }
                        _readySignal?.TrySetResult(false);
                        return;
                    }
                }
                while (!result.EndOfMessage);

                // Decoded as UTF-8 text whatever the message type, binary frames included.
                var frameText = Encoding.UTF8.GetString(accumulated.ToArray());

                HandleFrame(frameText);
            }
        }

        private async Task PingLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Task.Delay(_options.PingIntervalMs, ct).ConfigureAwait(false);
                var now = Protocol.Protocol.NowMs();
                // Interlocked.Read：64 位读在 32 位 Mono 上非原子，须与对应写配对
                var sinceLast = now - Interlocked.Read(ref _lastPongMs);
                // The cast to long keeps the product from overflowing int. For example, an
                // interval of 5000 ms with a miss limit of 3 closes the socket once more than
                // 15000 ms pass without a pong.
                if (sinceLast > (long)_options.PingIntervalMs * _options.PingMissLimit)
                {
                    EmitLog($"心跳超时（{sinceLast}ms 无 pong），断开重连");
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "ping timeout", ct); } catch { }
                    // Returning ends pingTask, which RunAsync treats as a disconnect, so it
                    // reconnects.
                    return;
                }
                var ping = Protocol.Protocol.Envelope(Protocol.Protocol.Ping, Protocol.Protocol.BuildPing(now), NextId(), null);
                await SendRawAsync(ping, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Frames that are not objects, or that have no type, are logged and dropped before
        /// reaching Received. Internal handling runs first, so ConfigChanged and StateChanged fire
        /// before subscribers see the same message.
        /// </summary>
        private void HandleFrame(string text)
        {
            JsonValue msg;
            if (!JsonValue.TryParse(text, out msg) || !msg.IsObject)
            {
                EmitLog("收到非法 JSON 帧，已忽略");
                return;
            }

            var type = msg["type"].AsString(null);
            var payload = msg["payload"];
            var replyTo = msg["replyTo"].AsString(null);
            if (string.IsNullOrEmpty(type))
            {
                EmitLog("收到缺少 type 的帧，已忽略");
                return;
            }

            switch (type)
            {
                case Protocol.Protocol.Ready:
                    _sessionId = payload["sessionId"].AsString(null);
                    // When the ready payload has no config, ConfigState.AssumeReady() is used
                    // instead of parsing.
                    UpdateConfig(payload.Has("config")
                        ? ConfigState.Parse(payload["config"])
                        : ConfigState.AssumeReady());
                    // Ready is set before the signal completes, so the Send methods already accept
                    // messages when RunAsync continues.
                    SetState(ConnectionState.Ready, _sessionId);
                    _readySignal?.TrySetResult(true);
                    break;

                case Protocol.Protocol.ConfigState:
                    UpdateConfig(Protocol.ConfigState.Parse(payload));
                    break;

                case Protocol.Protocol.Pong:
                    // Pairs with the Interlocked.Read in PingLoopAsync.
                    Interlocked.Exchange(ref _lastPongMs, Protocol.Protocol.NowMs());
                    break;

                case Protocol.Protocol.Error:
                    var code = payload["code"].AsString(null);
                    var emessage = payload["message"].AsString(null);
                    EmitLog("服务端错误 " + code + "：" + emessage);
                    // Any error message fails a handshake still in progress. After ready it is
                    // only logged and forwarded, since TrySetResult then does nothing.
                    if (_readySignal != null)
                    {
                        _readySignal.TrySetResult(false);
                    }
                    break;
            }

            // Every valid message, ready and pong included, is passed on; handler exceptions are
            // logged with the message type.
            try { Received?.Invoke(type, payload, replyTo); }
            catch (Exception ex) { EmitLog("消息处理异常（" + type + "）：" + ex.Message); }
        }

        private void SetState(ConnectionState state, string detail)
        {
            lock (_stateLock)
            {
                // The same state is not reported twice in a row, except Ready, which is reported
                // on every ready message. The event is raised outside the lock, and its exceptions
                // are swallowed.
                if (_state == state && state != ConnectionState.Ready) return;
                _state = state;
            }
            try { StateChanged?.Invoke(state, detail); } catch { }
        }

        private void EmitLog(string message)
        {
            try { Log?.Invoke(message); } catch { }
        }

        private static string Describe(Exception ex)
        {
            // Turns the exception into the text shown with the Backoff state; the handshake
            // TimeoutException is reported as a connection timeout.
            var we = ex as WebSocketException;
            if (we != null) return "WebSocket 错误：" + we.Message;
            if (ex is TimeoutException) return "连接超时";
            return ex.GetType().Name + "：" + ex.Message;
        }
    }
}
