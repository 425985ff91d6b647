namespace DallaTor.Game.Tools
{
    /// <summary>WriteActionStack.TryUndo 的结果。</summary>
    internal enum UndoResult
    {
        /// <summary>栈为空，没有可撤销的写操作。</summary>
        None,
        /// <summary>最近一次写操作不可撤销。</summary>
        NotUndoable,
        /// <summary>已撤销。</summary>
        Undone
    }
}
