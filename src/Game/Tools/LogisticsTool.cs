/*
 * Builds a read-only snapshot of transport stations across the galaxy. Build walks stars, then
 * planets with a factory, then stations 1 up to the station cursor, applying an optional planetId
 * and an item text filter. StationItems turns each station's storage slots into rows plus per-item
 * supply and demand. Matching stations are counted in full but paged by offset and limit. Only
 * stations on the returned page feed the galaxy-wide item totals, which are sorted by supply and
 * capped at MaxStations entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;
using Object = UnityEngine.Object;
using Stopwatch = System.Diagnostics.Stopwatch;

#nullable disable

namespace DallaTor.Game.Tools
{
    /// <summary>game_get_logistics：所有行星运输站的供需快照（只读）。</summary>
    internal sealed class LogisticsTool : IGameToolHandler
    {
        /// <summary>
        /// Caps both the page size and the number of item summary rows.
        /// </summary>
        private const int MaxStations = 40;

        public string Name { get { return "game_get_logistics"; } }
        public int TimeoutMs { get { return 20000; } }

        /// <summary>
        /// Build does all the work; Start only wraps it in a OneShotJob.
        /// </summary>
        public IGameToolJob Start(JsonValue args) { return new OneShotJob(delegate { return Build(args); }); }

        private static GameToolJobResult Build(JsonValue args)
        {
            JsonValue data = JsonValue.NewObject();
            GameData gameData = GameMain.data;
            GalaxyData galaxy = gameData != null ? gameData.galaxy : null;
            if (galaxy == null || galaxy.stars == null)
            {
                data.Set("available", false);
                data.Set("display", "银河数据尚未加载");
                return new GameToolJobResult { Data = data };
            }
            string filter = args["itemFilter"].AsString(null);
            // Trimmed and lowercased once so StationItems can match ordinal substrings. A
            // whitespace-only filter becomes empty, and an empty needle matches every item.
            string needle = filter != null ? filter.Trim().ToLowerInvariant() : null;
            // A value of 0 or any negative value keeps all planets.
            int planetFilter = args["planetId"].AsInt(0);
            int offset = Math.Max(0, args["offset"].AsInt(0));
            // Limit is clamped to 1..MaxStations: absent gives 20, 0 gives 1, and 100 gives 40.
            int limit = Math.Min(MaxStations, Math.Max(1, args["limit"].AsInt(20)));

            List<JsonValue> rows = new List<JsonValue>();
            Dictionary<int, ItemAgg> itemAgg = new Dictionary<int, ItemAgg>();
            int totalStations = 0;
            int matched = 0;
            for (int s = 0; s < galaxy.stars.Length; s++)
            {
                StarData star = galaxy.stars[s];
                if (star == null || star.planets == null) continue;
                for (int p = 0; p < star.planets.Length; p++)
                {
                    PlanetData planet = star.planets[p];
                    if (planet == null || planet.factory == null) continue;
                    if (planetFilter > 0 && planet.id != planetFilter) continue;
                    PlanetTransport transport = planet.factory.transport;
                    if (transport == null || transport.stationPool == null) continue;
                    // The cursor marks the used part of the pool; clamping to the array length
                    // keeps indexing in range.
                    int stationBound = Math.Min(transport.stationCursor, transport.stationPool.Length);
                    for (int stationId = 1; stationId < stationBound; stationId++)
                    {
                        StationComponent station = transport.stationPool[stationId];
                        // A null slot or a station with id 0 is skipped and not counted.
                        if (station == null || station.id == 0) continue;
                        // Counts every live station on the scanned planets, whether or not the
                        // item filter matches.
                        totalStations++;
                        StationItemView view = StationItems(station, needle);
                        // A station with no slot passing the filter is left out of
                        // matchedStations.
                        if (view == null || view.aggregates.Count == 0) continue;
                        matched++;
                        // matched is raised before this test, so offset 20 with limit 20 returns
                        // matches 21 through 40. Later matches still raise matchedStations.
                        if (matched <= offset || rows.Count >= limit) continue;
                        JsonValue row = JsonValue.NewObject();
                        row.Set("planetId", planet.id);
                        row.Set("planetName", planet.displayName ?? planet.name ?? string.Empty);
                        row.Set("stationId", station.id);
                        row.Set("isStellar", station.isStellar);
                        row.Set("isCollector", station.isCollector);
                        row.Set("warperCount", station.warperCount);
                        row.Set("idleShipCount", station.idleShipCount);
                        row.Set("workShipCount", station.workShipCount);
                        row.Set("idleDroneCount", station.idleDroneCount);
                        row.Set("workDroneCount", station.workDroneCount);
                        row.Set("items", view.value);
                        rows.Add(row);
                        // Totals come only from stations that made it onto this page. Each station
                        // adds one to Stations for each item it holds, since its aggregates are
                        // keyed by item.
                        foreach (KeyValuePair<int, SlotAgg> kv in view.aggregates)
                        {
                            ItemAgg agg;
                            if (!itemAgg.TryGetValue(kv.Key, out agg))
                            {
                                agg = new ItemAgg();
                                itemAgg[kv.Key] = agg;
                            }
                            agg.Supply += kv.Value.Supply;
                            agg.Demand += kv.Value.Demand;
                            agg.Stations++;
                        }
                    }
                }
            }
            JsonValue itemSummary = JsonValue.NewArray();
            List<int> keys = new List<int>(itemAgg.Keys);
            // Sorted descending by summed supply; List.Sort is unstable, so items with equal
            // supply may come in any order.
            keys.Sort(delegate(int a, int b) { return itemAgg[b].Supply.CompareTo(itemAgg[a].Supply); });
            for (int i = 0; i < keys.Count && i < MaxStations; i++)
            {
                int itemId = keys[i];
                ItemAgg agg = itemAgg[itemId];
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", itemId);
                row.Set("name", GameToolFormat.ItemName(itemId));
                row.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                row.Set("supply", agg.Supply);
                row.Set("demand", agg.Demand);
                row.Set("stations", agg.Stations);
                itemSummary.Add(row);
            }
            JsonValue stations = JsonValue.NewArray();
            foreach (JsonValue row in rows) stations.Add(row);
            data.Set("available", true);
            data.Set("itemFilter", filter);
            data.Set("totalStations", totalStations);
            data.Set("matchedStations", matched);
            data.Set("offset", offset);
            data.Set("limit", limit);
            data.Set("items", itemSummary);
            data.Set("stations", stations);
            // keys.Count counts all aggregated items, including any past the first MaxStations
            // shown in the summary.
            data.Set("display", "物流塔 " + matched.ToString() + "/" + totalStations.ToString() + " 座匹配 · 物品 " + keys.Count.ToString() + " 种");
            return new GameToolJobResult { Data = data };
        }

        /// <summary>遍历运输站的所有储物槽，按过滤条件列出物品并汇总远程供需。</summary>
        private static StationItemView StationItems(StationComponent station, string filterLower)
        {
            StationItemView view = new StationItemView { value = JsonValue.NewArray(), aggregates = new Dictionary<int, SlotAgg>() };
            JsonValue values = view.value;
            Dictionary<int, SlotAgg> aggregates = view.aggregates;
            // A station without storage yields an empty view, which Build skips.
            if (station.storage == null) return view;
            for (int slotIndex = 0; slotIndex < station.storage.Length; slotIndex++)
            {
                StationStore store = station.storage[slotIndex];
                if (store.itemId <= 0) continue;
                string name = GameToolFormat.ItemName(store.itemId);
                // A slot passes when the lowercased item name or the item id in decimal contains
                // the filter, so "12" matches item id 1203.
                if (filterLower != null && name.ToLowerInvariant().IndexOf(filterLower, StringComparison.Ordinal) < 0
                    && store.itemId.ToString(CultureInfo.InvariantCulture).IndexOf(filterLower, StringComparison.Ordinal) < 0)
                    continue;
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", store.itemId);
                row.Set("name", name);
                row.Set("iconTag", GameToolFormat.ItemIconTag(store.itemId));
                row.Set("count", store.count);
                row.Set("max", store.max);
                // The in-transit amount sums the local and remote order counts.
                row.Set("inTransit", store.localOrder + store.remoteOrder);
                row.Set("localLogic", store.localLogic.ToString());
                row.Set("remoteLogic", store.remoteLogic.ToString());
                values.Add(row);
                SlotAgg agg;
                if (!aggregates.TryGetValue(store.itemId, out agg))
                {
                    agg = new SlotAgg();
                    aggregates[store.itemId] = agg;
                }
                // Only remote logic feeds the totals: a Supply slot adds its stock, and a Demand
                // slot adds its free room. For example, max 5000 with count 1200 adds 3800; free
                // room is clamped at zero.
                if (store.remoteLogic == ELogisticStorage.Supply) agg.Supply += store.count;
                if (store.remoteLogic == ELogisticStorage.Demand) agg.Demand += Math.Max(0, store.max - store.count);
            }
            return view;
        }

        /// <summary>
        /// Galaxy-wide totals for one item, plus how many stations contributed.
        /// </summary>
        private sealed class ItemAgg
        {
            public long Supply;
            public long Demand;
            public int Stations;
        }

        /// <summary>
        /// Per-station supply and demand for one item, summed over that station's slots.
        /// </summary>
        private sealed class SlotAgg
        {
            public long Supply;
            public long Demand;
        }

        /// <summary>
        /// Pairs a station's item rows with its per-item totals.
        /// </summary>
        private sealed class StationItemView
        {
            public JsonValue value;
            public Dictionary<int, SlotAgg> aggregates;
        }
    }
}
