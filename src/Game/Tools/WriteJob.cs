/*
 * Runs a single delegate on the first Step call and reports completion at once. _done is set
 * before the delegate runs, so if it throws, later Step calls return true without running it
 * again. In that case Finish returns a result whose data is an empty JSON object.
 */
using System;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 与 OneShotJob 结构一致，但承载「写操作」工具结果。
    /// </summary>
    internal sealed class WriteJob : IGameToolJob
    {
        private readonly Func<GameToolJobResult> _run;
        private GameToolJobResult _result;
        private bool _done;

        public WriteJob(Func<GameToolJobResult> run)
        {
            _run = run;
        }

        public bool Step(int budgetMs)
        {
            if (_done)
            {
                return true;
            }
            _done = true;
            _result = _run();
            return true;
        }

        public GameToolJobResult Finish()
        {
            return _result ?? new GameToolJobResult { Data = JsonValue.NewObject() };
        }
    }
}
