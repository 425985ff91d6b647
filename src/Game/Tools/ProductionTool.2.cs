/*
 * Builds the game_get_production reply for one planet. It reads each item's produced and consumed
 * counts from the planet's production statistics pool. When that yields nothing and no item filter
 * is given, it falls back to per-minute rates computed from every assembler's recipe and speed.
 * Entries are sorted by net rate, counted as shortages or surpluses, paged by offset and limit,
 * and returned with a display line, a hint and the truncation fields the dispatcher copies into
 * its meta. Missing statistics produce a normal reply marked statsPending rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// §7.2.6 — production/consumption stats of the planet the player is on.
    /// Read-only.
    ///
    /// The data comes from the factory's `FactoryProductionStat` (a 1-minute
    /// bucket of produced/consumed counts per item). When that bucket is empty
    /// (typically right after save load, or while the game is paused) we
    /// instead estimate the *installed capacity* from assembler recipes.
    /// </summary>
    internal sealed class ProductionTool : IGameToolHandler
    {
        public string Name { get { return "game_get_production"; } }
        /// <summary>
        /// Used as the deadline when the caller passes no positive timeout.
        /// </summary>
        public int TimeoutMs { get { return 12000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // Start only wraps Build in a lambda over args; the planet lookup and its
            // ArgumentException happen whenever OneShotJob runs it.
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            PlanetData planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");

            JsonValue data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            // Prefers displayName, then name, then an empty string.
            data.Set("planetName", planet.displayName ?? planet.name ?? string.Empty);
            PlanetFactory factory = planet.factory;

            GameStatData stats = GameMain.data != null ? GameMain.data.statistics : null;
            ProductionStatistics production = stats != null ? stats.production : null;
            int factoryIndex = planet.factoryIndex;
            // Any missing link, or a factory index outside the stat pool, gives a pending reply
            // with an empty list and zero counts; this branch sets no total, offset or truncated
            // fields.
            if (factory == null || production == null || factoryIndex < 0
                || production.factoryStatPool == null || factoryIndex >= production.factoryStatPool.Length)
            {
                data.Set("statsPending", true);
                data.Set("items", JsonValue.NewArray());
                data.Set("shortageCount", 0);
                data.Set("surplusCount", 0);
                data.Set("display", "工厂/产线统计未就绪（远程行星或统计尚未建立）");
                return new GameToolJobResult { Data = data };
            }

            FactoryProductionStat fps = production.factoryStatPool[factoryIndex];
            if (fps == null)
            {
                data.Set("statsPending", true);
                data.Set("items", JsonValue.NewArray());
                data.Set("shortageCount", 0);
                data.Set("surplusCount", 0);
                data.Set("display", "产线统计尚未建立");
                return new GameToolJobResult { Data = data };
            }

            // The filter is trimmed and lower-cased once and is matched against the lower-cased
            // name or the decimal id; for example, "ore" matches any item whose name contains it.
            string filter = args["itemFilter"].AsString(null);
            string filterLower = filter != null ? filter.Trim().ToLowerInvariant() : null;

            List<ProdEntry> entries = new List<ProdEntry>();
            int idx = 1; // 1-minute window
            // The consumed count is read six slots after the produced one, so a stat whose total
            // array has fewer than eight elements is skipped.
            int delta = 6;
            // Items are taken from the proto table. productIndices maps an item id to its pool
            // slot, and a slot of 0 or one outside the pool means the item has no stat.
            ItemProto[] items = LDB.items != null ? LDB.items.dataArray : null;
            if (items != null && fps.productIndices != null && fps.productPool != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    ItemProto proto = items[i];
                    if (proto == null) continue;
                    int id = proto.ID;
                    if (id <= 0 || id >= fps.productIndices.Length) continue;
                    int pi = fps.productIndices[id];
                    if (pi <= 0 || pi >= fps.productPool.Length) continue;
                    ProductStat ps = fps.productPool[pi];
                    if (ps == null || ps.total == null || ps.total.Length <= idx + delta) continue;
                    long produced = ps.total[idx];
                    long consumed = ps.total[idx + delta];
                    // Items with no activity in either direction are left out entirely.
                    if (produced == 0 && consumed == 0) continue;
                    string name = !string.IsNullOrEmpty(proto.name) ? proto.name : GameToolFormat.ItemName(id);
                    if (filterLower != null
                        && !name.ToLowerInvariant().Contains(filterLower)
                        && !id.ToString(CultureInfo.InvariantCulture).Contains(filterLower))
                        continue;
                    entries.Add(new ProdEntry { Id = id, Name = name, Produced = produced, Consumed = consumed, Stored = ps.storageCount });
                }
            }

            // Empty bucket → estimate from installed assemblers. Happens right
            // after load (stats re-accumulate ~1 min after the game starts ticking)
            // and whenever the simulation is paused.
            bool estimated = false;
            // The fallback runs only without a filter, so a filter that matches nothing returns an
            // empty list with basis "none".
            if (entries.Count == 0 && filterLower == null)
            {
                List<ProdEntry> est = BuildInstalledEntries(factory);
                if (est.Count > 0)
                {
                    entries.AddRange(est);
                    estimated = true;
                }
            }

            // Shortages first (most negative net), then by name.
            entries.Sort(delegate(ProdEntry a, ProdEntry b)
            {
                // For nets of +12, -30 and 0, the order is -30, 0, +12; equal nets are ordered by
                // ordinal name.
                int c = a.Net.CompareTo(b.Net);
                if (c == 0) c = string.CompareOrdinal(a.Name, b.Name);
                return c;
            });

            // Counted over the whole sorted list before paging; a net of exactly 0 counts as
            // neither.
            int shortages = 0;
            int surpluses = 0;
            foreach (ProdEntry e in entries)
            {
                if (e.Net < 0) shortages++;
                else if (e.Net > 0) surpluses++;
            }

            int offset = GameToolFormat.Offset(args);
            int limit = GameToolFormat.Limit(args, 25, 100);
            int total = entries.Count;
            JsonValue list = JsonValue.NewArray();
            int written = 0;
            // With 40 entries, offset 0 and limit 25 give 25 items and nextOffset 25. Offset 25
            // then gives 15 items, truncated false and nextOffset -1.
            for (int i = offset; i < total && written < limit; i++, written++)
            {
                ProdEntry e = entries[i];
                JsonValue node = JsonValue.NewObject();
                node.Set("id", e.Id);
                node.Set("name", e.Name);
                node.Set("iconTag", GameToolFormat.ItemIconTag(e.Id));
                node.Set("producedPerMin", e.Produced);
                node.Set("consumedPerMin", e.Consumed);
                node.Set("netPerMin", e.Net);
                node.Set("stored", e.Stored);
                // Stock of 300 with a net of -40 gives 7.5 minutes; any non-negative net or zero
                // stock gives -1, which includes every estimated entry.
                if (e.Net < 0 && e.Stored > 0)
                    node.Set("minutesOfStock", GameToolFormat.Round((double)e.Stored / (-e.Net), 1));
                else
                    node.Set("minutesOfStock", -1);
                list.Add(node);
            }

            data.Set("statsPending", false);
            data.Set("items", list);
            data.Set("total", total);
            data.Set("offset", offset);
            data.Set("limit", limit);
            data.Set("shortageCount", shortages);
            data.Set("surplusCount", surpluses);
            // The same truncation values go into the data block and the job result; the dispatcher
            // reads the result fields for its meta.
            data.Set("truncated", offset + written < total);
            data.Set("nextOffset", offset + written < total ? offset + written : -1);
            data.Set("powerSatisfactionPct", GameToolFormat.Round(GameToolFormat.PowerSatisfactionPct(factory), 1));

            int buildings = CountBuildings(factory);
            data.Set("buildingCount", buildings);
            // statsEmpty is true both for estimates and for an empty list; basis tells them apart.
            data.Set("statsEmpty", estimated || entries.Count == 0);
            data.Set("basis", estimated ? "installed" : (entries.Count > 0 ? "stats" : "none"));
            string display;
            // entries[0] is the most negative net of the whole list, so the display can name an
            // item that is not on the current page.
            if (entries.Count > 0)
            {
                // Summarise the first (most relevant) entry.
                ProdEntry top = entries[0];
                display = (estimated ? "装机估算" : "缺料 " + shortages.ToString(CultureInfo.InvariantCulture) + " 种")
                          + " · 首项 " + top.Name + " " + top.Net.ToString(CultureInfo.InvariantCulture) + "/min"
                          + " · 电力满足 " + GameToolFormat.Round(GameToolFormat.PowerSatisfactionPct(factory), 0).ToString("0", CultureInfo.InvariantCulture) + "%";
                if (estimated)
                    data.Set("hint", "统计 1 分钟桶为空，以上是按装配机与配方算的装机产能，不是实际产出。");
            }
            else
            {
                // Set whenever the list is empty, including when a filter matched nothing.
                data.Set("hint", "产线统计暂无数据（刚读档或游戏暂停时常见）。这不等于没有产线；用 game_analyze_area 查看该区域的装机产能与配方。");
                display = buildings > 0 ? ("统计暂无数据 · 建筑 " + buildings.ToString(CultureInfo.InvariantCulture) + " 座 · 用 game_analyze_area 看装机产能") : "统计暂无数据";
            }
            data.Set("display", display);
            // The result's truncation values repeat the ones written into data above.
            return new GameToolJobResult { Data = data, Truncated = offset + written < total, NextOffset = offset + written < total ? offset + written : -1 };
        }

        /// <summary>
        /// Estimate per-item produced/consumed from the planet's assemblers:
        /// each assembler's recipe `Results` and `Items`, scaled by its speed.
        /// Counts optimistically (assumes no input starvation) — which is exactly
        /// the capacity the player cares about.
        /// </summary>
        private static List<ProdEntry> BuildInstalledEntries(PlanetFactory factory)
        {
            List<ProdEntry> result = new List<ProdEntry>();
            // Returns an empty list when there is no factory system, assembler pool or recipe
            // table, which leaves the caller's list empty.
            FactorySystem fs = factory != null ? factory.factorySystem : null;
            if (fs == null || fs.assemblerPool == null || LDB.recipes == null) return result;

            Dictionary<int, double> produced = new Dictionary<int, double>();
            Dictionary<int, double> consumed = new Dictionary<int, double>();
            // The cursor is clamped to the pool length. Slot 0 is skipped, and a slot whose id
            // differs from its index is treated as unused.
            int cursor = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (int i = 1; i < cursor; i++)
            {
                EntityData ed = factory.entityPool[i];
                if (ed.id != i || ed.assemblerId <= 0 || ed.assemblerId >= fs.assemblerPool.Length) continue;
                AssemblerComponent asm = fs.assemblerPool[ed.assemblerId];
                // Assemblers with no recipe set contribute nothing.
                if (asm.recipeId <= 0) continue;
                RecipeProto recipe = LDB.recipes.Select(asm.recipeId);
                if (recipe == null || recipe.TimeSpend <= 0) continue;
                // A recipe takes TimeSpend ticks at 60 TPS — i.e. TimeSpend/60 s —
                // so one craft yields 60/(TimeSpend/60) items per minute at 100% speed.
                double craftsPerMin = 60.0 / (recipe.TimeSpend / 60.0) * (asm.speed / 10000.0);
                // Rates scale by each result and ingredient count. TimeSpend 120 at speed 10000
                // gives 30 crafts per minute, so a result count of 2 adds 60 per minute.
                AddAmounts(produced, recipe.Results, recipe.ResultCounts, craftsPerMin);
                AddAmounts(consumed, recipe.Items, recipe.ItemCounts, craftsPerMin);
            }

            // The ids are the union of produced and consumed items. Rates are summed across all
            // assemblers before rounding, so an item at 0.4 per minute is listed with 0.
            HashSet<int> keys = new HashSet<int>();
            foreach (int id in produced.Keys) keys.Add(id);
            foreach (int id in consumed.Keys) keys.Add(id);
            foreach (int id in keys)
            {
                double p = produced.TryGetValue(id, out double pv) ? pv : 0;
                double c = consumed.TryGetValue(id, out double cv) ? cv : 0;
                if (p <= 0 && c <= 0) continue;
                result.Add(new ProdEntry { Id = id, Name = GameToolFormat.ItemName(id), Produced = (long)Math.Round(p), Consumed = (long)Math.Round(c), Stored = 0 });
            }
            return result;
        }

        private static void AddAmounts(Dictionary<int, double> target, int[] ids, int[] counts, double craftsPerMin)
        {
            // Only the first min(ids, counts) pairs are used, and ids or counts that are not
            // positive are skipped.
            if (ids == null || counts == null) return;
            int n = Math.Min(ids.Length, counts.Length);
            for (int i = 0; i < n; i++)
            {
                int id = ids[i];
                if (id <= 0 || counts[i] <= 0) continue;
                double prev = target.TryGetValue(id, out double v) ? v : 0;
                target[id] = prev + counts[i] * craftsPerMin;
            }
        }

        /// <summary>Rough count of non-trivial entities planet-wide (cheap).</summary>
        private static int CountBuildings(PlanetFactory factory)
        {
            // Counts every live entity slot with a positive proto id, whatever the entity kind; it
            // is reported as buildingCount and used in the empty-list display.
            if (factory == null || factory.entityPool == null) return 0;
            int cursor = Math.Min(factory.entityCursor, factory.entityPool.Length);
            int count = 0;
            for (int i = 1; i < cursor; i++)
            {
                EntityData e = factory.entityPool[i];
                if (e.id == i && e.protoId > 0) count++;
            }
            return count;
        }

        /// <summary>
        /// Net is Produced minus Consumed; a negative value marks a shortage and drives the sort
        /// and the minutesOfStock figure.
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
    }
}
