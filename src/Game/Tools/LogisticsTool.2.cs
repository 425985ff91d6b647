/*
 * Builds the game_get_logistics tool result from the logistics stations on every planet that has a
 * loaded factory. Start wraps Build in a one-shot job. Build walks stars, planets and stations,
 * and calls StationItems once per station. StationItems filters that station's storage slots and
 * returns both the JSON rows and per-item supply and demand sums. Build adds the sums from each
 * station on the returned page into item totals, which are sorted by supply and output together
 * with the station page and counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Aggregated view of interstellar logistics stations. Turns per-station
    /// remote-logic loads into item-level supply/demand totals so the agent can
    /// see which items are hauled, to where, and what is under-stocked.
    /// Requires no particular save: an empty transport yields zero stations.
    /// </summary>
    internal sealed class LogisticsTool : IGameToolHandler
    {
        /// <summary>
        /// This caps both the page size of stations and the number of item rows in the summary.
        /// </summary>
        private const int MaxStations = 40;

        public string Name { get { return "game_get_logistics"; } }
        public int TimeoutMs { get { return 20000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // The whole scan runs inside the single job delegate, so args is read when the job
            // runs, not when Start is called.
            return new OneShotJob(delegate { return Build(args); });
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            JsonValue data = JsonValue.NewObject();
            GameData gameData = GameMain.data;
            GalaxyData galaxy = gameData != null ? gameData.galaxy : null;
            if (galaxy == null || galaxy.stars == null)
            {
                data.Set("available", false);
                // The result carries only available=false and a display message; no counts or
                // arrays are set.
                data.Set("display", "银河数据尚未加载");
                return new GameToolJobResult { Data = data };
            }

            string filter = args["itemFilter"].AsString(null);
            // Matching uses the trimmed lower-case filter, but the raw filter is the one echoed
            // back in the output.
            string filterLower = filter != null ? filter.Trim().ToLowerInvariant() : null;
            int planetId = args["planetId"].AsInt(0);
            // Offset is clamped to at least 0. Limit is clamped into 1..MaxStations: a limit of 0
            // becomes 1, 100 becomes 40, and a missing value becomes 20.
            int offset = Math.Max(0, args["offset"].AsInt(0));
            int limit = Math.Min(MaxStations, Math.Max(1, args["limit"].AsInt(20)));

            List<JsonValue> stations = new List<JsonValue>();
            Dictionary<int, ItemAgg> itemAgg = new Dictionary<int, ItemAgg>();
            int total = 0;
            int matched = 0;
            for (int s = 0; s < galaxy.stars.Length; s++)
            {
                StarData star = galaxy.stars[s];
                if (star == null || star.planets == null) continue;
                for (int p = 0; p < star.planets.Length; p++)
                {
                    PlanetData planet = star.planets[p];
                    if (planet == null || planet.factory == null) continue;
                    // A planetId of 0 or less means all planets. Otherwise only the planet whose
                    // id matches is scanned.
                    if (planetId > 0 && planet.id != planetId) continue;
                    PlanetTransport transport = planet.factory.transport;
                    if (transport == null || transport.stationPool == null) continue;

                    // Slots run from 1 below the lesser of cursor and array length. Null slots and
                    // slots with id 0 are skipped.
                    int cursor = Math.Min(transport.stationCursor, transport.stationPool.Length);
                    for (int i = 1; i < cursor; i++)
                    {
                        StationComponent station = transport.stationPool[i];
                        if (station == null || station.id == 0) continue;
                        // total counts every live station, whether or not it matches the filter.
                        total++;
                        StationItemView items = StationItems(station, filterLower);
                        // A station with no storage slot that passes the filter is not counted as
                        // matched and does not appear in the output.
                        if (items.aggregates.Count == 0) continue;
                        matched++;
                        // Paging is applied to matched stations. With offset 10 and limit 5, the
                        // 11th to 15th matches are returned. The loop keeps going after the page
                        // is full, so matched still reports the full count.
                        if (matched <= offset) continue;
                        if (stations.Count >= limit) continue;

                        JsonValue entry = JsonValue.NewObject();
                        entry.Set("planetId", planet.id);
                        entry.Set("planetName", planet.displayName != null
                            ? planet.displayName
                            : (planet.name != null ? planet.name : string.Empty));
                        entry.Set("stationId", station.id);
                        entry.Set("isStellar", station.isStellar);
                        entry.Set("isCollector", station.isCollector);
                        entry.Set("warperCount", station.warperCount);
                        entry.Set("idleShipCount", station.idleShipCount);
                        entry.Set("workShipCount", station.workShipCount);
                        entry.Set("idleDroneCount", station.idleDroneCount);
                        entry.Set("workDroneCount", station.workDroneCount);
                        entry.Set("items", items.value);
                        stations.Add(entry);

                        // Only stations placed on the page reach this point, so the item totals
                        // cover that page alone, not every matched station.
                        foreach (KeyValuePair<int, SlotAgg> kv in items.aggregates)
                        {
                            ItemAgg agg;
                            if (!itemAgg.TryGetValue(kv.Key, out agg))
                            {
                                agg = new ItemAgg();
                                itemAgg[kv.Key] = agg;
                            }
                            agg.Supply += kv.Value.Supply;
                            agg.Demand += kv.Value.Demand;
                            // This increases once per station for each item, because StationItems
                            // keys its sums by item id. Two slots holding the same item count as
                            // one station.
                            agg.Stations++;
                        }
                    }
                }
            }

            JsonValue items2 = JsonValue.NewArray();
            List<int> order = new List<int>(itemAgg.Keys);
            // Items are sorted by total supply, largest first. Demand does not affect the order.
            order.Sort(delegate(int a, int b) { return itemAgg[b].Supply.CompareTo(itemAgg[a].Supply); });
            // Only the first MaxStations items are written, while the display string below reports
            // order.Count, the full number of distinct items.
            for (int i = 0; i < order.Count && i < MaxStations; i++)
            {
                int itemId = order[i];
                ItemAgg agg = itemAgg[itemId];
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", itemId);
                row.Set("name", GameToolFormat.ItemName(itemId));
                row.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                row.Set("supply", agg.Supply);
                row.Set("demand", agg.Demand);
                row.Set("stations", agg.Stations);
                items2.Add(row);
            }

            JsonValue stationArray = JsonValue.NewArray();
            foreach (JsonValue item in stations)
            {
                stationArray.Add(item);
            }

            data.Set("available", true);
            data.Set("itemFilter", filter);
            data.Set("totalStations", total);
            data.Set("matchedStations", matched);
            data.Set("offset", offset);
            data.Set("limit", limit);
            data.Set("items", items2);
            data.Set("stations", stationArray);
            data.Set("display", "物流塔 " + matched.ToString() + "/" + total.ToString()
                + " 座匹配 · 物品 " + order.Count.ToString() + " 种");
            return new GameToolJobResult { Data = data };
        }

        private sealed class ItemAgg
        {
            public long Supply;
            public long Demand;
            public int Stations;
        }

        private sealed class SlotAgg
        {
            public long Supply;
            public long Demand;
        }

        private sealed class StationItemView
        {
            public JsonValue value;
            public Dictionary<int, SlotAgg> aggregates;
        }

        private static StationItemView StationItems(StationComponent station, string filterLower)
        {
            StationItemView result = new StationItemView
            {
                value = JsonValue.NewArray(),
                aggregates = new Dictionary<int, SlotAgg>()
            };
            JsonValue rows = result.value;
            Dictionary<int, SlotAgg> aggregates = result.aggregates;

            if (station.storage == null) return result;
            for (int i = 0; i < station.storage.Length; i++)
            {
                StationStore slot = station.storage[i];
                // Slots with item id 0 or less are empty and are skipped before filtering.
                if (slot.itemId <= 0) continue;
                string itemName = GameToolFormat.ItemName(slot.itemId);
                if (filterLower != null)
                {
                    // A slot matches if the lower-case item name contains the filter or the
                    // decimal item id contains it. For example, the filter "11" matches item 1101.
                    bool match = itemName.ToLowerInvariant().Contains(filterLower)
                        || slot.itemId.ToString(CultureInfo.InvariantCulture).Contains(filterLower);
                    if (!match) continue;
                }

                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", slot.itemId);
                row.Set("name", itemName);
                row.Set("iconTag", GameToolFormat.ItemIconTag(slot.itemId));
                row.Set("count", slot.count);
                row.Set("max", slot.max);
                // inTransit is the sum of the slot's local and remote order counts.
                row.Set("inTransit", slot.localOrder + slot.remoteOrder);
                row.Set("localLogic", slot.localLogic.ToString());
                row.Set("remoteLogic", slot.remoteLogic.ToString());
                rows.Add(row);

                SlotAgg agg;
                if (!aggregates.TryGetValue(slot.itemId, out agg))
                {
                    agg = new SlotAgg();
                    aggregates[slot.itemId] = agg;
                }
                // Only the remote setting feeds the sums. Supply adds the stored count, while
                // Demand adds the shortfall max − count, floored at 0: max 5000 with count 1200
                // adds 3800. Slots that are local-only or set to neither still appear in the rows
                // but add nothing here.
                if (slot.remoteLogic == ELogisticStorage.Supply) agg.Supply += slot.count;
                else if (slot.remoteLogic == ELogisticStorage.Demand) agg.Demand += Math.Max(0, slot.max - slot.count);
            }

            return result;
        }
    }
}
