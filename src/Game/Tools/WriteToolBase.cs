/*
 * Base class for tools that change the game. Start replaces missing or non-object arguments with
 * an empty JSON object and wraps Execute in a WriteJob, so Execute runs on the job's first Step.
 * Ok adds a display text to the result data, and Fail builds an exception that subclasses throw.
 */
using System;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 所有「游戏操作」写工具的基类：主线程执行 → 可撤销（会话级）。
    /// 绝不提供「读取/写入任意内存」类入口。
    /// </summary>
    internal abstract class WriteToolBase : IGameToolHandler
    {
        public abstract string Name { get; }

        /// <summary>子类实现：解析参数并执行写操作（运行在游戏主线程）。</summary>
        protected abstract GameToolJobResult Execute(JsonValue args);

        public virtual int TimeoutMs { get { return 8000; } }

        public IGameToolJob Start(JsonValue args)
        {
            args = args != null && args.IsObject ? args : JsonValue.NewObject();
            return new WriteJob(() => Execute(args));
        }

        // --- 供子类复用的小工具 ---

        protected static GameToolJobResult Ok(string display, JsonValue extra = null)
        {
            // A non-object extra is discarded and replaced with a new object, and a null display
            // becomes an empty string.
            var data = extra != null && extra.IsObject ? extra : JsonValue.NewObject();
            data.Set("display", display ?? string.Empty);
            return new GameToolJobResult { Data = data };
        }

        protected static Exception Fail(string message)
        {
            return new InvalidOperationException(message);
        }
    }
}
