/*
 * Actions posted from any thread wait in a concurrent queue and run in posting order only when
 * Drain is called, which stops once its per-call millisecond budget is spent; Clear drops whatever
 * is still queued without running it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace DallaTor.Core
{
    // 工作线程把任务投递过来 -> Unity 主线程每帧有时间预算地执行。
    internal sealed class MainThreadDispatcher
    {
        readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        readonly Stopwatch _watch = new Stopwatch();

        public int Pending { get { return _queue.Count; } }

        public void Post(Action action)
        {
            if (action != null) _queue.Enqueue(action);
        }

        // 返回本帧执行数量。budgetMs 是本帧预算：超出即停，不让导出卡死游戏。
        public int Drain(int budgetMs, Action<Exception> onError = null)
        {
            int count = 0;
            _watch.Restart();
            Action action;
            // The budget is checked before each dequeue, so one slow action can overrun it and a
            // budget of zero or less runs nothing. Leftover actions wait for the next Drain. A
            // throwing action goes to onError, or is dropped when onError is null, and the loop
            // carries on.
            while (_watch.ElapsedMilliseconds < budgetMs && _queue.TryDequeue(out action))
            {
                count++;
                try { action(); }
                catch (Exception ex) { if (onError != null) onError(ex); }
            }
            _watch.Stop();
            return count;
        }

        public void Clear()
        {
            Action action;
            while (_queue.TryDequeue(out action)) { }
        }
    }
}
