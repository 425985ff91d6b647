/*
 * Makes a given technology the current research target by moving it to the front of the game's
 * research queue and resuming the queue. The target is found by numeric id, or by name or ID text.
 * It must not be unlocked already and its prerequisites must be unlocked. The queue is cloned
 * first, so a refused switch can be rolled back and a successful one undone. Undo restores the old
 * queue contents, then resumes or pauses depending on whether some tech was current before.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 设置研究目标（复用游戏原生 GameHistoryData 研究队列机制）。
    /// 目标存在、未解锁且前置已解锁时：把它移到队列最前并恢复研究。
    /// </summary>
    internal sealed class SetResearchTool : WriteToolBase
    {
        public override string Name { get { return "game_set_research"; } }
        public override int TimeoutMs { get { return 8000; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame)
            {
                throw Fail("当前不在游戏内");
            }
            var history = GameMain.history;
            if (history == null || history.techQueue == null)
            {
                throw Fail("GameHistoryData 尚未就绪");
            }

            int techId = args["techId"].AsInt(0);
            string named = args["techId"].AsString(null); // 兼容：传科技名/ID 字符串
            TechProto tech = techId > 0 ? LDB.techs?.Select(techId) : null;
            // If the numeric lookup fails, this text is compared as given, without trimming, to
            // each tech's name ignoring case and to its ID as text.
            if (tech == null && !string.IsNullOrWhiteSpace(named))
            {
                if (LDB.techs?.dataArray != null)
                {
                    foreach (var t in LDB.techs.dataArray)
                    {
                        if (t == null)
                        {
                            continue;
                        }
                        if (string.Equals(t.name, named, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(t.ID.ToString(CultureInfo.InvariantCulture), named, StringComparison.Ordinal))
                        {
                            tech = t;
                            break;
                        }
                    }
                }
            }
            if (tech == null)
            {
                throw Fail("找不到该科技");
            }
            if (history.TechUnlocked(tech.ID))
            {
                throw Fail("该科技已完成，不需要设为研究目标");
            }
            if (!history.HasPreTechUnlocked(tech.ID))
            {
                throw Fail("该科技的前置科技尚未解锁");
            }

            var queue = history.techQueue;
            var previousQueue = (int[])queue.Clone();
            int previousCurrent = history.currentTech;
            // This returns before touching the queue, so no undo entry is pushed when the target
            // is already current.
            if (previousCurrent == tech.ID)
            {
                return Ok(string.Format("当前研究目标已经是 {0}（#{1}）", tech.name, tech.ID));
            }

            int pos = Array.IndexOf(queue, tech.ID);
            if (pos < 0)
            {
                // 插到最前：第一个空位（0）之前的元素整体后移一位
                int empty = Array.IndexOf(queue, 0);
                // Example: with queue [5,7,9,0,0] and tech 12, empty is 3. The copy shifts 5, 7, 9
                // one slot right, giving [12,5,7,9,0]. A queue with no 0 slot is full.
                if (empty < 0)
                {
                    throw Fail("研究队列已满，无法加入该科技");
                }
                Array.Copy(queue, 0, queue, 1, empty);
                queue[0] = tech.ID;
            }
            else if (pos > 0)
            {
                // Example: tech 9 at pos 2 in [5,7,9,0,0] becomes [9,5,7,0,0]. Entries after pos
                // stay where they were.
                int value = queue[pos];
                Array.Copy(queue, 0, queue, 1, pos);
                queue[0] = value;
            }
            history.ResumeTechQueue();

            // The resume call decides which tech actually becomes current, so this comparison is
            // the only check that the switch took effect.
            if (history.currentTech != tech.ID)
            {
                // 游戏拒绝（如前置条件未满足或队列状态不满足）：回滚队列到修改前
                try
                {
                    // The clone is copied back into the same array instance, so history keeps its
                    // queue reference.
                    Array.Copy(previousQueue, queue, Math.Min(previousQueue.Length, queue.Length));
                    if (previousCurrent > 0) { history.ResumeTechQueue(); } else { history.PauseTechQueue(); }
                }
                catch
                {
                    // 回滚失败不影响本次错误返回
                }
                throw Fail("游戏拒绝切换研究目标（前置或队列状态不满足）");
            }

            WriteActionStack.Push(string.Format("恢复研究目标 {0}", previousCurrent), () =>
            {
                var h = GameMain.history;
                if (h == null || h.techQueue == null)
                {
                    return;
                }
                // GameMain.history is read again at undo time, so this writes into whatever queue
                // array exists then, limited to the shorter of the two lengths.
                Array.Copy(previousQueue, h.techQueue, Math.Min(previousQueue.Length, h.techQueue.Length));
                if (previousCurrent > 0) { h.ResumeTechQueue(); } else { h.PauseTechQueue(); }
            });

            bool inQueue = history.TechInQueue(tech.ID);
            string extra = inQueue ? "，已在研究队列" : "";
            return Ok(string.Format("研究目标已切换为 {0}（#{1}）{2}", tech.name, tech.ID, extra));
        }
    }
}
