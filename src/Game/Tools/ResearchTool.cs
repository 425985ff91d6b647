using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Implements game_get_research as a single synchronous build of the current research, queue
    /// and unlock counts.
    /// </summary>
    internal sealed class ResearchTool : IGameToolHandler
    {
        public string Name
        {
            get { return "game_get_research"; }
        }

        public int TimeoutMs
        {
            get { return 5000; }
        }

        public IGameToolJob Start(JsonValue args)
        {
            // Arguments are ignored; the result always describes the loaded game's history.
            return new OneShotJob(Build);
        }

        private static GameToolJobResult Build()
        {
            var data = JsonValue.NewObject();
            GameHistoryData history = GameMain.data != null ? GameMain.data.history : null;
            // Without history, only the display line is returned.
            if (history == null)
            {
                data.Set("display", "研究数据尚未就绪");
                return new GameToolJobResult { Data = data };
            }
            int currentTech = history.currentTech;
            data.Set("currentTechId", currentTech);
            var current = JsonValue.NewObject();
            if (currentTech > 0)
            {
                TechState state;
                // If the state map is missing or lacks this id, the state comes from
                // history.TechState instead.
                if (history.techStates == null || !history.techStates.TryGetValue(currentTech, out state))
                {
                    state = history.TechState(currentTech);
                }
                long needed = state.hashNeeded;
                long uploaded = state.hashUploaded;
                current.Set("id", currentTech);
                current.Set("name", GameToolFormat.TechName(currentTech));
                current.Set("iconTag", GameToolFormat.TechIconTag(currentTech));
                current.Set("level", state.curLevel);
                current.Set("hashUploaded", uploaded);
                current.Set("hashNeeded", needed);
                // Zero required hashes reports 0%. For example, 1500 uploaded of 6000 gives 25.0.
                current.Set("progressPct", needed > 0L ? GameToolFormat.Round(uploaded * 100.0 / needed, 1) : 0.0);
            }
            data.Set("current", current);
            var queue = JsonValue.NewArray();
            if (history.techQueue != null)
            {
                // At most the first 8 queue slots are read. Ids of 0 or less are skipped, so up to
                // 8 rows are produced.
                for (int i = 0; i < history.techQueue.Length && i < 8; i++)
                {
                    int id = history.techQueue[i];
                    if (id <= 0)
                    {
                        continue;
                    }
                    var row = JsonValue.NewObject();
                    row.Set("id", id);
                    row.Set("name", GameToolFormat.TechName(id));
                    row.Set("iconTag", GameToolFormat.TechIconTag(id));
                    queue.Add(row);
                }
            }
            data.Set("queue", queue);
            data.Set("techSpeed", history.techSpeed);
            // 已解锁科技计数
            int unlocked = 0;
            if (history.techStates != null)
            {
                foreach (KeyValuePair<int, TechState> kv in history.techStates)
                {
                    if (kv.Value.unlocked)
                    {
                        unlocked++;
                    }
                }
            }
            data.Set("unlockedCount", unlocked);
            int totalTechs = 0;
            try
            {
                // Any exception while reading the tech table leaves the total at 0.
                totalTechs = LDB.techs != null && LDB.techs.dataArray != null ? LDB.techs.dataArray.Length : 0;
            }
            catch
            {
            }
            data.Set("totalTechs", totalTechs);
            // Read back from the JSON, so the display percentage derives from the stored
            // one-decimal value.
            double progressPct = currentTech > 0 ? current["progressPct"].AsDouble(0.0) : 0.0;
            data.Set("display", currentTech > 0
                ? "研究 " + GameToolFormat.TechName(currentTech) + " " + GameToolFormat.Round(progressPct, 0).ToString("0", CultureInfo.InvariantCulture) + "% · 已解锁 " + unlocked.ToString(CultureInfo.InvariantCulture)
                : "当前没有研究任务 · 已解锁 " + unlocked.ToString(CultureInfo.InvariantCulture));
            return new GameToolJobResult { Data = data };
        }
    }
}
