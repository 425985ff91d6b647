using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// §3.14 — a tool is a (possibly multi-tick) unit of main-thread work.
    ///
    /// One-shot tools return a promise from <see cref="Start"/>. Chunked tools
    /// return a job from <see cref="Start"/> and are stepped by <see cref="GameToolDispatcher"/>
    /// with a time budget — matching the unpack pump pattern (§9).
    /// </summary>
    internal interface IGameToolHandler
    {
        string Name { get; }
        /// <summary>Hard deadline per call (ms). Upstream's client timeout should be larger.</summary>
        int TimeoutMs { get; }
        /// <summary>Validate args and create a job. Throw ArgumentException for invalid_args.</summary>
        IGameToolJob Start(JsonValue args);
    }

    /// <summary>One active tool invocation. <see cref="Step"/> returns true when done.</summary>
    internal interface IGameToolJob
    {
        /// <summary>
        /// Called repeatedly with the time left in the dispatcher's budget. Returning false keeps
        /// the job queued for the next Tick.
        /// </summary>
        bool Step(int budgetMs);
        /// <summary>Assemble the response data. Called once, after Step returns true.</summary>
        GameToolJobResult Finish();
    }

    /// <summary>Discovery result handed back to upstream.</summary>
    internal sealed class GameToolJobResult
    {
        /// <summary>
        /// The dispatcher reads the "display" string here as the summary. A null Data is replaced
        /// by an empty object.
        /// </summary>
        public JsonValue Data;      // AI-facing content block (§7.0)
        public bool Truncated;
        public JsonValue Image;     // {format, encoding, width, height, tileSize} or offline ref
        /// <summary>
        /// -1 means no further page. Only values of 0 or more are copied into meta.
        /// </summary>
        public int NextOffset = -1;
    }

    /// <summary>Final outcome carried from the main thread to the reply queue.</summary>
    internal sealed class GameToolOutcome
    {
        public string CallId;
        public string Name;
        public bool Ok;
        public JsonValue Data;
        public string ErrorCode;
        public string ErrorMessage;
        public JsonValue Meta;
        public string Summary;   // upstream's returnDisplay (§3.14 F7)
        public long ElapsedMs;
        public JsonValue Image;
    }
}
