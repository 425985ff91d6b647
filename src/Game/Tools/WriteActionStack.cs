/*
 * Holds at most one pending write action in a static field. Push and MarkNonUndoable both replace
 * it, and TryUndo consumes it, so a non-undoable entry blocks undoing anything registered before
 * it.
 */
using System;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 会话级撤销栈（仅保留最近一次写操作）。不持久化、不接受外部输入。
    /// </summary>
    internal static class WriteActionStack
    {
        private sealed class Entry
        {
            public string Description;
            public Action Undo;
        }

        private static Entry _last;

        /// <summary>登记一次可撤销的写操作。</summary>
        public static void Push(string description, Action undo)
        {
            _last = new Entry { Description = description, Undo = undo };
        }

        /// <summary>登记一次不可撤销的写操作（覆盖旧的可撤销项）。</summary>
        public static void MarkNonUndoable(string description)
        {
            _last = new Entry { Description = description, Undo = null };
        }

        /// <summary>尝试撤销最近一次写操作；成功后清空栈。</summary>
        public static UndoResult TryUndo(out string description)
        {
            description = null;
            var entry = _last;
            if (entry == null)
            {
                return UndoResult.None;
            }
            // The slot is cleared before the undo runs, so a successful or non-undoable result
            // leaves nothing pending. If the undo throws, the entry is put back and the exception
            // rethrown, so the same undo can be tried again.
            _last = null;
            description = entry.Description;
            if (entry.Undo == null)
            {
                return UndoResult.NotUndoable;
            }
            try
            {
                entry.Undo();
                return UndoResult.Undone;
            }
            catch
            {
                _last = entry;
                throw;
            }
        }

        public static void Clear()
        {
            _last = null;
        }

        public static bool HasUndo { get { return _last != null; } }
    }
}
