/*
 * Builds the game_get_production report for one planet: per-item produced, consumed and net
 * amounts from the one-minute window of the factory's production statistics, plus stock and how
 * long it lasts. When the statistics yield nothing and no filter was given, it substitutes a
 * per-minute estimate derived from each assembler's recipe and speed. Items are sorted with the
 * worst net first and paged by offset and limit. They are returned with counts, power
 * satisfaction, a building count and a display line that the dispatcher uses as its summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools;

/// <summary>game_get_production：最近 1 分钟产线统计（产出/消耗/储量）。</summary>
internal sealed class ProductionTool : IGameToolHandler
{
    public string Name { get { return "game_get_production"; } }
    public int TimeoutMs { get { return 12000; } }

    public IGameToolJob Start(JsonValue args)
    {
        return new OneShotJob(delegate { return Build(args); });
    }

    /// <summary>
    /// Net is produced minus consumed, so a negative value marks a shortage.
    /// </summary>
    private sealed class ProdEntry
    {
        public int Id;
        public string Name;
        public long Produced;
        public long Consumed;
        public long Stored;
        public long Net { get { return Produced - Consumed; } }
    }

    private static GameToolJobResult Build(JsonValue args)
    {
        PlanetData planet = GameToolFormat.ResolvePlanet(args);
        // An unresolved planet is an error, while missing statistics further down are not: those
        // return statsPending with an empty list.
        if (planet == null) throw new ArgumentException("找不到行星");
        JsonValue data = JsonValue.NewObject();
        data.Set("planetId", planet.id);
        data.Set("planetName", planet.displayName ?? planet.name ?? string.Empty);

        PlanetFactory factory = planet.factory;
        GameStatData gameStat = GameMain.data != null ? GameMain.data.statistics : null;
        ProductionStatistics stats = gameStat != null ? gameStat.production : null;
        int fi = planet.factoryIndex;
        // No factory, no statistics, or a factory index outside the stat pool returns a pending
        // result with zero counts and no paging fields.
        if (factory == null || stats == null || fi < 0 || stats.factoryStatPool == null || fi >= stats.factoryStatPool.Length)
        {
            data.Set("statsPending", true);
            data.Set("items", JsonValue.NewArray());
            data.Set("shortageCount", 0);
            data.Set("surplusCount", 0);
            data.Set("display", "工厂/产线统计未就绪（远程行星或统计尚未建立）");
            return new GameToolJobResult { Data = data };
        }
        FactoryProductionStat stat = stats.factoryStatPool[fi];
        if (stat == null)
        {
            data.Set("statsPending", true);
            data.Set("items", JsonValue.NewArray());
            data.Set("shortageCount", 0);
            data.Set("surplusCount", 0);
            data.Set("display", "产线统计尚未建立");
            return new GameToolJobResult { Data = data };
        }

        string itemFilter = args["itemFilter"].AsString(null);
        string filter = itemFilter != null ? itemFilter.Trim().ToLowerInvariant() : null;
        List<ProdEntry> items = new List<ProdEntry>();
        const int windowIndex = 1; // 最近 1 分钟
        // Consumed amounts sit six slots after the produced ones, so window 1 reads produced from
        // total[1] and consumed from total[7].
        int consumedIndex = 6 + windowIndex;

        // 根据产线统计：每分钟产出(total[i])/消耗(total[6+i])
        ItemProto[] protos = LDB.items != null ? LDB.items.dataArray : null;
        if (protos != null && stat.productIndices != null && stat.productPool != null)
        {
            for (int i = 0; i < protos.Length; i++)
            {
                ItemProto proto = protos[i];
                if (proto == null) continue;
                int id = proto.ID;
                // An index of 0 in productIndices means the item has no stat slot, so such items
                // are skipped along with out-of-range ids.
                if (id <= 0 || id >= stat.productIndices.Length) continue;
                int idx = stat.productIndices[id];
                if (idx <= 0 || idx >= stat.productPool.Length) continue;
                ProductStat ps = stat.productPool[idx];
                if (ps == null || ps.total == null || ps.total.Length <= consumedIndex) continue;
                long produced = ps.total[windowIndex];
                long consumed = ps.total[consumedIndex];
                // Items with neither production nor consumption in the window are left out.
                if (produced == 0 && consumed == 0) continue;
                string name = !string.IsNullOrEmpty(proto.name) ? proto.name : GameToolFormat.ItemName(id);
                // The filter is a trimmed, lower-cased substring tested against the lower-cased
                // name and the decimal id; e.g. filter 11 keeps item 1101 whatever its name.
                if (filter != null && !name.ToLowerInvariant().Contains(filter) && !id.ToString(CultureInfo.InvariantCulture).Contains(filter)) continue;
                items.Add(new ProdEntry { Id = id, Name = name, Produced = produced, Consumed = consumed, Stored = ps.storageCount });
            }
        }

        // 1 分钟统计全零/为空时（读档瞬间或游戏暂停未累积），
        // 用当前装机（装配机×配方）粗估产能与消耗，语义为“<0 缺料 / >0 富余”。
        bool installedFallback = false;
        // The estimate is used only when there is no filter, so a filter that matches nothing
        // yields an empty result rather than installed figures.
        if (items.Count == 0 && filter == null)
        {
            List<ProdEntry> installed = BuildInstalledEntries(factory);
            if (installed.Count > 0)
            {
                items.AddRange(installed);
                installedFallback = true;
            }
        }

        // Sorting ascending by net puts the largest shortages first, with names breaking ties
        // ordinally.
        items.Sort(delegate(ProdEntry a, ProdEntry b)
        {
            int c = a.Net.CompareTo(b.Net);
            return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
        });

        int shortage = 0;
        int surplus = 0;
        // Shortage and surplus are counted over all items, not just the returned page; items with
        // a net of zero count as neither.
        foreach (ProdEntry e in items)
        {
            if (e.Net < 0) shortage++;
            else if (e.Net > 0) surplus++;
        }
        int offset = GameToolFormat.Offset(args);
        int limit = GameToolFormat.Limit(args, 25, 100);
        int total = items.Count;
        JsonValue list = JsonValue.NewArray();
        int shown = 0;
        // Paging example: 60 items with offset 0 and limit 25 return 25 and set nextOffset to 25;
        // an offset at or past the total returns an empty page with nextOffset -1.
        for (int i = offset; i < total && shown < limit; i++, shown++)
        {
            ProdEntry e = items[i];
            JsonValue entry = JsonValue.NewObject();
            entry.Set("id", e.Id);
            entry.Set("name", e.Name);
            entry.Set("iconTag", GameToolFormat.ItemIconTag(e.Id));
            entry.Set("producedPerMin", e.Produced);
            entry.Set("consumedPerMin", e.Consumed);
            entry.Set("netPerMin", e.Net);
            entry.Set("stored", e.Stored);
            // Minutes of stock is stored divided by the net loss, rounded to one decimal: 300
            // stored at net -40 gives 7.5. Every other case reports -1, including each
            // installed-estimate entry, because their stored value is 0.
            if (e.Net < 0 && e.Stored > 0) entry.Set("minutesOfStock", GameToolFormat.Round((double)e.Stored / (-e.Net), 1));
            else entry.Set("minutesOfStock", -1);
            list.Add(entry);
        }
        data.Set("statsPending", false);
        data.Set("items", list);
        data.Set("total", total);
        data.Set("offset", offset);
        data.Set("limit", limit);
        data.Set("shortageCount", shortage);
        data.Set("surplusCount", surplus);
        data.Set("truncated", offset + shown < total);
        data.Set("nextOffset", offset + shown < total ? offset + shown : -1);
        data.Set("powerSatisfactionPct", GameToolFormat.Round(GameToolFormat.PowerSatisfactionPct(factory), 1));
        int buildingCount = CountBuildings(factory);
        data.Set("buildingCount", buildingCount);
        // basis records where the figures came from: installed for the estimate, stats for real
        // statistics, and none when the list is empty.
        data.Set("statsEmpty", installedFallback || items.Count == 0);
        data.Set("basis", installedFallback ? "installed" : items.Count > 0 ? "stats" : "none");

        string display;
        if (items.Count > 0)
        {
            ProdEntry first = items[0];
            display = (installedFallback ? "装机估算" : "缺料 " + shortage.ToString(CultureInfo.InvariantCulture) + " 种")
                + " · 首项 " + first.Name + " " + first.Net.ToString(CultureInfo.InvariantCulture) + "/min"
                + " · 电力满足 " + GameToolFormat.Round(GameToolFormat.PowerSatisfactionPct(factory), 0).ToString("0", CultureInfo.InvariantCulture) + "%";
            if (installedFallback) data.Set("hint", "统计 1 分钟桶为空，以上是按装配机与配方算的装机产能，不是实际产出。");
        }
        else
        {
            data.Set("hint", "产线统计暂无数据（刚读档或游戏暂停时常见）。这不等于没有产线；用 game_analyze_area 查看该区域的装机产能与配方。");
            display = buildingCount > 0
                ? ("统计暂无数据 · 建筑 " + buildingCount.ToString(CultureInfo.InvariantCulture) + " 座 · 用 game_analyze_area 看装机产能")
                : "统计暂无数据";
        }
        data.Set("display", display);
        // Truncated and NextOffset are repeated on the job result so that the dispatcher copies
        // them into the call's meta.
        return new GameToolJobResult { Data = data, Truncated = offset + shown < total, NextOffset = offset + shown < total ? offset + shown : -1 };
    }

    /// <summary>当统计桶为空时，扫描装配机的实际配方，估算每分钟产出/消耗。</summary>
    private static List<ProdEntry> BuildInstalledEntries(PlanetFactory factory)
    {
        // Walks live entity slots from 1 up to the cursor, skipping freed slots whose id does not
        // match their index and entities without a valid assembler or recipe.
        List<ProdEntry> entries = new List<ProdEntry>();
        FactorySystem fs = factory != null ? factory.factorySystem : null;
        if (fs == null || fs.assemblerPool == null || LDB.recipes == null) return entries;
        Dictionary<int, double> produced = new Dictionary<int, double>();
        Dictionary<int, double> consumed = new Dictionary<int, double>();
        int top = Math.Min(factory.entityCursor, factory.entityPool.Length);
        for (int i = 1; i < top; i++)
        {
            EntityData entity = factory.entityPool[i];
            if (entity.id != i || entity.assemblerId <= 0 || entity.assemblerId >= fs.assemblerPool.Length) continue;
            AssemblerComponent asm = fs.assemblerPool[entity.assemblerId];
            if (asm.recipeId <= 0) continue;
            RecipeProto recipe = LDB.recipes.Select(asm.recipeId);
            if (recipe == null || recipe.TimeSpend <= 0) continue;
            // TimeSpend is divided by 60 to get seconds per craft, and speed is divided by 10000
            // to get a multiplier; e.g. TimeSpend 120 at speed 15000 gives 60/2*1.5 = 45 crafts
            // per minute.
            double craftsPerMin = 60.0 / (recipe.TimeSpend / 60.0) * (asm.speed / 10000.0);
            AddAmounts(produced, recipe.Results, recipe.ResultCounts, craftsPerMin);
            AddAmounts(consumed, recipe.Items, recipe.ItemCounts, craftsPerMin);
        }
        HashSet<int> ids = new HashSet<int>();
        foreach (int itemId in produced.Keys) ids.Add(itemId);
        foreach (int itemId in consumed.Keys) ids.Add(itemId);
        foreach (int itemId in ids)
        {
            double p;
            double c;
            produced.TryGetValue(itemId, out p);
            consumed.TryGetValue(itemId, out c);
            if (p <= 0 && c <= 0) continue;
            // Totals are rounded to whole items per minute, and stock is set to 0 because no
            // storage is read here.
            entries.Add(new ProdEntry { Id = itemId, Name = GameToolFormat.ItemName(itemId), Produced = (long)Math.Round(p), Consumed = (long)Math.Round(c), Stored = 0 });
        }
        return entries;
    }

    private static void AddAmounts(Dictionary<int, double> target, int[] ids, int[] counts, double craftsPerMin)
    {
        if (ids == null || counts == null) return;
        // Pairs only as many ids and counts as the shorter array holds, ignores non-positive ids
        // or counts, and accumulates across assemblers; e.g. a count of 2 at 45 crafts per minute
        // adds 90.
        int n = Math.Min(ids.Length, counts.Length);
        for (int i = 0; i < n; i++)
        {
            int itemId = ids[i];
            if (itemId <= 0 || counts[i] <= 0) continue;
            double old;
            target.TryGetValue(itemId, out old);
            target[itemId] = old + counts[i] * craftsPerMin;
        }
    }

    private static int CountBuildings(PlanetFactory factory)
    {
        if (factory == null || factory.entityPool == null) return 0;
        int top = Math.Min(factory.entityCursor, factory.entityPool.Length);
        int count = 0;
        for (int i = 1; i < top; i++)
        {
            // Counts only slots whose id matches their index and that carry a positive prototype
            // id.
            if (factory.entityPool[i].id == i && factory.entityPool[i].protoId > 0) count++;
        }
        return count;
    }
}
