/*
 * Runs the single pending undo action and reports its description. It fails when there is nothing
 * to undo or when the latest write was recorded as non-undoable. If the undo action throws, the
 * exception propagates out of Execute and the entry is kept so the undo can be retried.
 */
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>撤销最近一次可撤销的写操作（会话级，攒在静态栈里）。</summary>
    internal sealed class UndoLastWriteTool : WriteToolBase
    {
        public override string Name { get { return "game_undo_last_write"; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame)
            {
                throw Fail("当前不在游戏内");
            }
            string description;
            var result = WriteActionStack.TryUndo(out description);
            if (result == UndoResult.None)
            {
                throw Fail("没有可撤销的写操作");
            }
            if (result == UndoResult.NotUndoable)
            {
                throw Fail("最近一次写操作不可撤销：" + description);
            }
            return Ok("已撤销：" + description);
        }
    }
}
