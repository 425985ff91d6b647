/*
 * Implements the game_get_planets tool: Start wraps Build in a OneShotJob, and Build walks every
 * star and planet of the loaded galaxy into one JSON result with totals and a display line. For
 * each planet it works out the observe level that planet needs and whether the player's
 * universeObserveLevel meets it. Planets with a factory also get a building count from
 * CountBuildings and power totals from PowerSummary. Per-product vein totals come from VeinSummary
 * only when includeVeins is on and the planet is both observed and scanned.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 列出银河中所有行星：基础轨道信息、观察状态、工厂概况（建筑数、电力）与矿脉汇总。
    ///
    /// 观察等级要求：本地行星 1、本地恒星系 2、距玩家较近 3、其余 4；已有工厂且探索等级至少为 1 也算已观察。
    /// 未观察或未扫描的行星不返回矿脉，只标记 <c>veinsHidden</c>。
    /// </summary>
    internal sealed class PlanetsTool : IGameToolHandler
    {
        public string Name { get { return "game_get_planets"; } }
        public int TimeoutMs { get { return 20000; } }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(delegate { return Build(args); });
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            JsonValue o = JsonValue.NewObject();
            GameData data = GameMain.data;
            GalaxyData galaxy = data != null ? data.galaxy : null;
            // Without galaxy data the result is available=false with a display text and no planet
            // list.
            if (galaxy == null || galaxy.stars == null)
            {
                o.Set("available", false);
                o.Set("display", "银河数据尚未加载");
                return new GameToolJobResult { Data = o };
            }

            GameHistoryData history = data.history;
            // A missing history gives level 0, which observes no planet, since every required
            // level is at least 1 and the factory rule also needs 1.
            int observeLevel = history != null ? history.universeObserveLevel : 0;
            PlanetData localPlanet = GameMain.localPlanet;
            StarData localStar = GameMain.localStar;
            // Without a main player, the distance test measures from the origin.
            VectorLF3 player = data.mainPlayer != null ? data.mainPlayer.uPosition : new VectorLF3(0, 0, 0);
            // AsBool is given true as its default, so veins are included unless the argument turns
            // them off.
            bool includeVeins = args["includeVeins"].AsBool(true);

            JsonValue planets = JsonValue.NewArray();
            int observedCount = 0;
            int factoryCount = 0;
            for (int si = 0; si < galaxy.stars.Length; si++)
            {
                StarData star = galaxy.stars[si];
                if (star == null || star.planets == null) continue;
                for (int pi = 0; pi < star.planets.Length; pi++)
                {
                    PlanetData planet = star.planets[pi];
                    if (planet == null) continue;
                    // The first matching case wins: the local planet needs level 1, other planets
                    // of the local star need 2, planets closer than 1.44E+07 to the player's
                    // universe position need 3, and all others need 4.
                    int requiredObserveLevel = planet == localPlanet ? 1
                        : planet.star == localStar ? 2
                        : (player - planet.uPosition).magnitude < 1.44E+07 ? 3 : 4;
                    // && binds tighter than ||, so a planet with a factory counts as observed at
                    // any level of 1 or more. At level 2, for example, a distant planet that needs
                    // 4 is observed if it has a factory and not otherwise.
                    bool observed = observeLevel >= requiredObserveLevel || planet.factory != null && observeLevel >= 1;
                    if (observed) observedCount++;

                    JsonValue p = JsonValue.NewObject();
                    p.Set("id", planet.id);
                    p.Set("name", planet.displayName ?? planet.name ?? string.Empty);
                    p.Set("starId", star.id);
                    p.Set("starName", star.displayName ?? star.name ?? string.Empty);
                    p.Set("type", planet.type.ToString());
                    p.Set("orbitRadiusAu", GameToolFormat.Round(planet.orbitRadius, 3));
                    p.Set("orbitIndex", planet.orbitIndex);
                    p.Set("orbitalPeriod", GameToolFormat.Round(planet.orbitalPeriod, 1));
                    p.Set("rotationPeriod", GameToolFormat.Round(planet.rotationPeriod, 1));
                    p.Set("radius", GameToolFormat.Round(planet.radius, 0));
                    p.Set("theme", planet.theme);
                    p.Set("scanned", planet.scanned);
                    p.Set("observed", observed);
                    p.Set("requiredObserveLevel", requiredObserveLevel);
                    p.Set("observeLevel", observeLevel);
                    bool hasFactory = planet.factory != null;
                    p.Set("hasFactory", hasFactory);
                    p.Set("factoryLoaded", planet.factoryLoaded);
                    if (hasFactory)
                    {
                        factoryCount++;
                        // buildingCount and power appear only for factory planets; power is left
                        // out when the power system or its net pool is missing.
                        p.Set("buildingCount", CountBuildings(planet.factory));
                        JsonValue power = PowerSummary(planet.factory);
                        if (power != null) p.Set("power", power);
                    }
                    if (includeVeins)
                    {
                        // When includeVeins is false, neither veins nor veinsHidden is set.
                        if (observed && planet.scanned) p.Set("veins", VeinSummary(planet));
                        else p.Set("veinsHidden", true);
                    }
                    planets.Add(p);
                }
            }

            o.Set("available", true);
            o.Set("observeLevel", observeLevel);
            o.Set("planetCount", planets.Count);
            o.Set("observedCount", observedCount);
            o.Set("factoryCount", factoryCount);
            o.Set("planets", planets);
            o.Set("note", "未观察的星球只返回基础轨道信息；veinsHidden=true 表示受宇宙探索等级限制。");
            o.Set("display", "银河 " + planets.Count + " 颗行星 · 已观察 " + observedCount + " · 有工厂 " + factoryCount);
            return new GameToolJobResult { Data = o };
        }

        private static int CountBuildings(PlanetFactory factory)
        {
            // Slot 0 is skipped and the cursor is capped at the pool length, so the loop cannot
            // index past the array. A slot counts only when its stored id equals its index and its
            // protoId is positive.
            if (factory.entityPool == null) return 0;
            int cursor = Math.Min(factory.entityCursor, factory.entityPool.Length);
            int count = 0;
            for (int id = 1; id < cursor; id++)
                if (factory.entityPool[id].id == id && factory.entityPool[id].protoId > 0) count++;
            return count;
        }

        private static JsonValue PowerSummary(PlanetFactory factory)
        {
            PowerSystem ps = factory.powerSystem;
            if (ps == null || ps.netPool == null) return null;
            long required = 0;
            long served = 0;
            long capacity = 0;
            // Sums every non-null network from id 1 up to below both netCursor and the pool
            // length; negative readings are clamped to 0, so they cannot lower the totals.
            for (int id = 1; id < ps.netCursor && id < ps.netPool.Length; id++)
            {
                PowerNetwork net = ps.netPool[id];
                if (net == null) continue;
                required += Math.Max(0L, net.energyRequired);
                served += Math.Max(0L, net.energyServed);
                capacity += Math.Max(0L, net.energyCapacity);
            }
            JsonValue power = JsonValue.NewObject();
            power.Set("demandKw", GameToolFormat.Round(GameToolFormat.Kw(required), 1));
            power.Set("servedKw", GameToolFormat.Round(GameToolFormat.Kw(served), 1));
            power.Set("capacityKw", GameToolFormat.Round(GameToolFormat.Kw(capacity), 1));
            // With no demand the result is 100 percent; otherwise it is served over required, so
            // 500 served of 1000 required gives 50.
            power.Set("satisfactionPct", required <= 0 ? 100d : GameToolFormat.Round(served * 100d / required, 1));
            return power;
        }

        private static JsonValue VeinSummary(PlanetData planet)
        {
            JsonValue list = JsonValue.NewArray();
            VeinData[] pool = planet.runtimeVeinPool;
            if (pool == null) return list;
            int cursor = Math.Min(planet.runtimeVeinCursor, pool.Length);
            Dictionary<int, long> amounts = new Dictionary<int, long>();
            Dictionary<int, int> counts = new Dictionary<int, int>();
            // Veins are grouped by productId, summing amounts and counting veins. Slots with id 0
            // or productId 0 or less are skipped, and a negative amount adds 0: two veins of one
            // product with amounts 300 and -5 give amount 300 and veins 2.
            for (int id = 1; id < cursor; id++)
            {
                VeinData vein = pool[id];
                if (vein.id == 0 || vein.productId <= 0) continue;
                long sum; amounts.TryGetValue(vein.productId, out sum);
                amounts[vein.productId] = sum + Math.Max(0, vein.amount);
                int count; counts.TryGetValue(vein.productId, out count);
                counts[vein.productId] = count + 1;
            }
            List<int> ids = new List<int>(amounts.Keys);
            // Sorting makes products appear in ascending id order rather than dictionary order.
            ids.Sort();
            foreach (int itemId in ids)
            {
                JsonValue item = JsonValue.NewObject();
                item.Set("productId", itemId);
                item.Set("name", GameToolFormat.ItemName(itemId));
                item.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                item.Set("amount", amounts[itemId]);
                item.Set("veins", counts[itemId]);
                list.Add(item);
            }
            return list;
        }
    }
}
