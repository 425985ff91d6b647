/*
 * Answers game_get_entities by scanning one planet's entity pool for buildings that match the
 * given filters and returning one page of them. Start reads and clamps the arguments and wraps
 * Build in a OneShotJob, so the scan runs when the job runs. Build collects every matching id
 * first. It then formats only the rows in the requested window and reports the total, hasMore and
 * the next offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>按条件列出实体（按品种 / 按配方）。只给定位所需的最小集：id、品种、位置、配方。</summary>
    internal sealed class EntitiesTool : IGameToolHandler
    {
        public string Name { get { return "game_get_entities"; } }
        public int TimeoutMs { get { return 10000; } }

        private const int MaxLimit = 200;

        public IGameToolJob Start(JsonValue args)
        {
            PlanetData planet = GameToolFormat.ResolvePlanet(args);
            // Bad arguments surface as an ArgumentException from Start, before any job is created.
            if (planet == null) throw new ArgumentException("找不到行星");

            int offset = Math.Max(0, args["offset"].AsInt(0));
            int limit = args["limit"].AsInt(25);
            // Example: a limit of 0 or less becomes 25 and 500 becomes 200, and a negative offset
            // becomes 0.
            if (limit <= 0) limit = 25;
            if (limit > MaxLimit) limit = MaxLimit;

            int protoId = args["protoId"].AsInt(0);
            int recipeId = args["recipeId"].AsInt(0);
            string protoName = args["protoName"].AsString("");
            // An absent or whitespace-only protoName ends up empty, which the name filter treats
            // as no filter.
            if (protoName != null) protoName = protoName.Trim();

            return new OneShotJob(delegate { return Build(planet, offset, limit, protoId, recipeId, protoName); });
        }

        private static GameToolJobResult Build(PlanetData planet, int offset, int limit, int protoId, int recipeId, string protoName)
        {
            JsonValue data = JsonValue.NewObject();
            data.Set("planetId", planet.id);

            PlanetFactory factory = planet.factory;
            if (factory == null || factory.entityPool == null)
            {
                data.Set("available", false);
                data.Set("rows", JsonValue.NewArray());
                data.Set("total", 0);
                data.Set("display", "该行星的工厂尚未加载");
                return new GameToolJobResult { Data = data };
            }
            FactorySystem fs = factory.factorySystem;

            // 先收集匹配的实体 id，再分页。
            List<int> matched = new List<int>();
            // The scan stops at entityCursor or the array end, whichever is smaller, and starts at
            // 1, so slot 0 is never listed.
            int poolLength = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (int i = 1; i < poolLength; i++)
            {
                EntityData e = factory.entityPool[i];
                // A slot whose id differs from its index, or with no protoId, is treated as empty
                // and skipped.
                if (e.id != i || e.protoId <= 0) continue;
                // Filters combine, so an entity must pass every filter that was given; a zero id
                // or empty name turns that filter off.
                if (protoId > 0 && e.protoId != protoId) continue;
                if (!string.IsNullOrEmpty(protoName) && EntityToolUtil.ProtoName(e.protoId).IndexOf(protoName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (recipeId > 0)
                {
                    // With a recipe filter, only buildings whose assembler runs recipeId are kept,
                    // and the assembler index is bounds-checked before the pool is read.
                    if (e.assemblerId <= 0 || fs == null || fs.assemblerPool == null
                        || e.assemblerId >= fs.assemblerPool.Length || fs.assemblerPool[e.assemblerId].recipeId != recipeId) continue;
                }
                matched.Add(i);
            }

            int total = matched.Count;
            // Example: 60 matches, offset 50 and limit 25 give end 60, ten rows and hasMore false;
            // offset 100 gives end 60 and no rows, because the loop never starts.
            int end = Math.Min(total, offset + limit);
            JsonValue rows = JsonValue.NewArray();
            for (int k = offset; k < end; k++)
            {
                int entityId = matched[k];
                EntityData e = factory.entityPool[entityId];
                JsonValue row = JsonValue.NewObject();
                row.Set("id", entityId);
                row.Set("protoId", (int)e.protoId);
                row.Set("protoName", EntityToolUtil.ProtoName(e.protoId));
                row.Set("iconTag", GameToolFormat.ItemIconTag(e.protoId));
                row.Set("category", EntityToolUtil.Category(e));
                row.Set("pos", EntityToolUtil.Vec3(e.pos));
                row.Set("yaw", GameToolFormat.Round(e.rot.eulerAngles.y, 1));
                // Recipe fields appear only for rows with a valid assembler, so other buildings
                // leave recipeId out rather than sending 0.
                if (e.assemblerId > 0 && fs != null && fs.assemblerPool != null && e.assemblerId < fs.assemblerPool.Length)
                {
                    int rid = fs.assemblerPool[e.assemblerId].recipeId;
                    row.Set("recipeId", rid);
                    row.Set("recipeName", EntityToolUtil.RecipeName(rid));
                }
                rows.Add(row);
            }
            data.Set("available", true);
            data.Set("rows", rows);
            data.Set("total", total);
            data.Set("offset", offset);
            data.Set("limit", limit);
            data.Set("hasMore", end < total);
            data.Set("display", "匹配 " + total + " 个建筑，本页 " + rows.Count + " 个" + (end < total ? "（还有更多，用 offset=" + end + " 继续）" : ""));
            // NextOffset is -1 when this page reaches the end and otherwise equals end; for
            // example, 60 matches with offset 0 and limit 25 give 25.
            return new GameToolJobResult { Data = data, Truncated = end < total, NextOffset = end < total ? end : -1 };
        }
    }
}
