/*
 * Builds one JSON snapshot of game progress. It covers unlock flags, a stage label derived from
 * those flags, tech and tutorial counts, current research and queue, and recent milestones. Build
 * reads GameMain.data synchronously and fills "data" in order. DeriveStage reads the flags object
 * just built, and the "display" summary reads values back from data, so "stage", "unlockedTechs",
 * "tutorials" and "milestoneCount" must be set before display is composed. Individual reads that
 * may throw are wrapped so that one failing field degrades to false, zero or a fallback name
 * rather than failing the tool.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    // game_get_progress：汇总游戏不直接告诉玩家的阶段信号。
    // 包括哪些关键解锁已完成、当前在研什么、研究速度、研究队列和最近达成的里程碑；
    // 由大模型据此判断玩家所处阶段。
    internal sealed class ProgressTool : IGameToolHandler
    {
        public string Name { get { return "game_get_progress"; } }
        public int TimeoutMs { get { return 6000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // Arguments are ignored, because the snapshot always has the same shape.
            return new OneShotJob(Build);
        }

        private static GameToolJobResult Build()
        {
            JsonValue data = JsonValue.NewObject();

            GameData gameData = GameMain.data;
            GameHistoryData history = gameData != null ? gameData.history : null;
            // Without history, the result carries only a "display" message, with no signals, stage
            // or counts.
            if (history == null)
            {
                data.Set("display", "进度数据尚未就绪");
                return new GameToolJobResult { Data = data };
            }

            JsonValue flags = JsonValue.NewObject();
            // Each flag read is wrapped separately, so one throwing field reports false without
            // hiding the others.
            flags.Set("logisticsSystem", SafeFlag(delegate { return history.logisticsSystemUnlocked; }));
            flags.Set("intraplanetaryStation", SafeFlag(delegate { return history.intraplanetaryStationUnlocked; }));
            flags.Set("interstellarStation", SafeFlag(delegate { return history.interstellarStationUnlocked; }));
            flags.Set("dispenser", SafeFlag(delegate { return history.dispenserUnlocked; }));
            flags.Set("foundation", SafeFlag(delegate { return history.foundationUnlocked; }));
            flags.Set("marker", SafeFlag(delegate { return history.markerUnlocked; }));
            flags.Set("dysonSphereSystem", SafeFlag(delegate { return history.dysonSphereSystemUnlocked; }));
            flags.Set("ultraPhoton", SafeFlag(delegate { return history.ultraPhotonUnlocked; }));
            flags.Set("verticalConstruct", SafeFlag(delegate { return history.verticalConstructUnlocked; }));
            flags.Set("combatDrone", SafeFlag(delegate { return history.combatDroneUnlocked; }));
            flags.Set("combatShip", SafeFlag(delegate { return history.combatShipUnlocked; }));
            data.Set("signals", flags);

            // 阶段是根据科技解锁信号粗分出来的，只供模型参考，不作官方设定。
            data.Set("stage", DeriveStage(flags));
            data.Set("stageNote", "阶段是按上面的信号派生的；回答时请说明依据，不要把阶段当官方设定");

            data.Set("unlockedTechs", CountUnlocked(history));
            data.Set("tutorials", history.tutorialUnlocked != null ? history.tutorialUnlocked.Count : 0);

            data.Set("currentTechId", history.currentTech);
            // currentTech is passed through as-is, and its name comes from GameToolFormat.
            data.Set("currentTechName", GameToolFormat.TechName(history.currentTech));
            data.Set("techSpeed", history.techSpeed);

            JsonValue queue = JsonValue.NewArray();
            if (history.techQueue != null)
            {
                // Only the first 8 queue slots are inspected, and empty ones are dropped, so the
                // array may hold fewer than 8 rows.
                for (int i = 0; i < history.techQueue.Length && i < 8; i++)
                {
                    int techId = history.techQueue[i];
                    if (techId <= 0) continue;   // ≤0 是空槽位，跳过
                    JsonValue row = JsonValue.NewObject();
                    row.Set("id", techId);
                    row.Set("name", GameToolFormat.TechName(techId));
                    row.Set("iconTag", GameToolFormat.TechIconTag(techId));
                    queue.Add(row);
                }
            }
            data.Set("queue", queue);

            // This must run before "display", because display reads "milestoneCount" back from
            // data.
            AppendMilestones(data, gameData);

            string stage = data["stage"].AsString("early");
            data.Set("display",
                "阶段 " + StageLabel(stage)
                + " · 已解锁科技 " + data["unlockedTechs"].AsInt(0)
                + " · 教程 " + data["tutorials"].AsInt(0)
                + " · 里程碑 " + data["milestoneCount"].AsInt(0));
            return new GameToolJobResult { Data = data };
        }

        private static bool SafeFlag(System.Func<bool> read)
        {
            try { return read(); }
            catch { return false; }
        }

        // 自上而下：越靠前的信号代表越后期的阶段，先命中者为准。
        private static string DeriveStage(JsonValue flags)
        {
            if (flags["dysonSphereSystem"].AsBool(false)) return "dyson_sphere";
            if (flags["interstellarStation"].AsBool(false)) return "interstellar";
            if (flags["logisticsSystem"].AsBool(false)) return "planetary_logistics";
            return "early";
        }

        /// <summary>
        /// Unknown stage strings fall back to the early-stage label.
        /// </summary>
        private static string StageLabel(string stage)
        {
            switch (stage)
            {
                case "dyson_sphere":        return "戴森球";
                case "interstellar":        return "星际物流";
                case "planetary_logistics": return "行星内物流";
                default:                    return "前期";
            }
        }

        private static int CountUnlocked(GameHistoryData history)
        {
            // The count covers only entries whose state is unlocked, not every entry in the
            // dictionary.
            if (history.techStates == null) return 0;
            int count = 0;
            foreach (System.Collections.Generic.KeyValuePair<int, TechState> kv in history.techStates)
            {
                if (kv.Value.unlocked) count++;
            }
            return count;
        }

        // MilestoneSystem.milestoneDatas 是 id → MilestoneData，unlockTick>0 表示已达成。
        private static void AppendMilestones(JsonValue data, GameData gameData)
        {
            List<KeyValuePair<long, int>> reached = new List<KeyValuePair<long, int>>();   // (tick, id)
            // Any exception while reading milestones is swallowed. Entries gathered before the
            // throw are still reported.
            try
            {
                MilestoneSystem system = gameData != null ? gameData.milestoneSystem : null;
                Dictionary<int, MilestoneData> datas = system != null ? system.milestoneDatas : null;
                if (datas != null)
                {
                    foreach (KeyValuePair<int, MilestoneData> kv in datas)
                    {
                        if (kv.Value != null && kv.Value.unlockTick > 0)
                        {
                            reached.Add(new KeyValuePair<long, int>(kv.Value.unlockTick, kv.Key));
                        }
                    }
                }
            }
            catch { }

            reached.Sort(delegate(KeyValuePair<long, int> a, KeyValuePair<long, int> b) { return b.Key.CompareTo(a.Key); });   // 最近的在前

            JsonValue recent = JsonValue.NewArray();
            // Only the five most recent are listed, while "milestoneCount" counts every reached
            // milestone. For example, 12 reached gives a count of 12 with 5 rows.
            for (int i = 0; i < reached.Count && i < 5; i++)
            {
                JsonValue row = JsonValue.NewObject();
                row.Set("id", reached[i].Value);
                row.Set("name", MilestoneName(reached[i].Value));
                row.Set("unlockTick", reached[i].Key);
                recent.Add(row);
            }
            data.Set("milestoneCount", reached.Count);
            data.Set("recentMilestones", recent);
        }

        private static string MilestoneName(int id)
        {
            try
            {
                MilestoneProto proto = LDB.milestones != null ? LDB.milestones.Select(id) : null;
                if (proto != null && !string.IsNullOrEmpty(proto.name)) return proto.name;
            }
            catch { }
            // When the proto is missing, has no name, or the lookup throws, the name becomes the
            // id with a "#" prefix, for example "#12".
            return "#" + id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
