/*
 * Builds a galaxy-wide planet listing. For each planet of each star it writes orbit and size data
 * and decides from the universe observe level whether the planet counts as observed. Planets with
 * a factory also get a building count and a power summary. Vein totals by product are attached
 * only to observed, scanned planets when includeVeins is on. CountBuildings, PowerSummary and
 * VeinSummary each read one factory or planet and return a count or a JSON value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DallaTor.Common.Json;
using UnityEngine;
using Object = UnityEngine.Object;
using Stopwatch = System.Diagnostics.Stopwatch;

#nullable disable

namespace DallaTor.Game.Tools
{
    /// <summary>game_get_planets：星球与矿脉概览。</summary>
    internal sealed class PlanetsTool : IGameToolHandler
    {
        public string Name { get { return "game_get_planets"; } }
        public int TimeoutMs { get { return 20000; } }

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
            // Without history the level is 0, and since every required level is at least 1, no
            // planet counts as observed.
            int observeLevel = gameData.history != null ? gameData.history.universeObserveLevel : 0;
            PlanetData currentPlanet = GameMain.localPlanet;
            StarData currentStar = GameMain.localStar;
            // Without a main player the position is the zero vector, so distances are measured
            // from the origin.
            VectorLF3 playerPos = gameData.mainPlayer != null ? gameData.mainPlayer.uPosition : new VectorLF3();
            bool includeVeins = args["includeVeins"].AsBool(true);
            JsonValue planets = JsonValue.NewArray();
            int visibleCount = 0;
            int factoryCount = 0;
            for (int s = 0; s < galaxy.stars.Length; s++)
            {
                StarData star = galaxy.stars[s];
                if (star == null || star.planets == null) continue;
                for (int p = 0; p < star.planets.Length; p++)
                {
                    PlanetData planet = star.planets[p];
                    if (planet == null) continue;
                    // Required level: 1 for the planet the player is on, 2 for other planets of
                    // the current star, 3 for any planet closer than 14400000.0 to the player,
                    // otherwise 4.
                    int requiredLevel = planet == currentPlanet ? 1
                        : planet.star == currentStar ? 2
                        : (playerPos - planet.uPosition).magnitude < 14400000.0 ? 3 : 4;
                    // A planet with a factory counts as observed at any level of 1 or more. For
                    // example, at level 2 a far planet with a factory shows, while a far one
                    // without a factory stays hidden.
                    bool visible = observeLevel >= requiredLevel
                        || (planet.factory != null && observeLevel >= 1);
                    if (visible) visibleCount++;
                    JsonValue item = JsonValue.NewObject();
                    item.Set("id", planet.id);
                    item.Set("name", planet.displayName ?? planet.name ?? string.Empty);
                    item.Set("starId", star.id);
                    item.Set("starName", star.displayName ?? star.name ?? string.Empty);
                    item.Set("type", planet.type.ToString());
                    item.Set("orbitRadiusAu", GameToolFormat.Round(planet.orbitRadius, 3));
                    item.Set("orbitIndex", planet.orbitIndex);
                    item.Set("orbitalPeriod", GameToolFormat.Round(planet.orbitalPeriod, 1));
                    item.Set("rotationPeriod", GameToolFormat.Round(planet.rotationPeriod, 1));
                    item.Set("radius", GameToolFormat.Round(planet.radius, 0));
                    item.Set("theme", planet.theme);
                    item.Set("scanned", planet.scanned);
                    item.Set("observed", visible);
                    item.Set("requiredObserveLevel", requiredLevel);
                    item.Set("observeLevel", observeLevel);
                    bool hasFactory = planet.factory != null;
                    item.Set("hasFactory", hasFactory);
                    item.Set("factoryLoaded", planet.factoryLoaded);
                    if (hasFactory)
                    {
                        factoryCount++;
                        item.Set("buildingCount", CountBuildings(planet.factory));
                        JsonValue power = PowerSummary(planet.factory);
                        // The power key is left out when the factory has no power system.
                        if (power != null) item.Set("power", power);
                    }
                    // When veins were requested, unscanned planets and unobserved planets both get
                    // veinsHidden. With includeVeins false, neither key is written.
                    if (includeVeins && visible && planet.scanned) item.Set("veins", VeinSummary(planet));
                    else if (includeVeins) item.Set("veinsHidden", true);
                    planets.Add(item);
                }
            }
            data.Set("available", true);
            data.Set("observeLevel", observeLevel);
            // planetCount counts every non-null planet, observed or not.
            data.Set("planetCount", planets.Count);
            data.Set("observedCount", visibleCount);
            data.Set("factoryCount", factoryCount);
            data.Set("planets", planets);
            data.Set("note", "未观察的星球只返回基础轨道信息；veinsHidden=true 表示受宇宙探索等级限制。");
            data.Set("display", "银河 " + planets.Count.ToString() + " 颗行星 · 已观察 " + visibleCount.ToString() + " · 有工厂 " + factoryCount.ToString());
            return new GameToolJobResult { Data = data };
        }

        /// <summary>
        /// Counts slots 1 up to the entity cursor whose stored id matches the index and whose
        /// protoId is positive.
        /// </summary>
        private static int CountBuildings(PlanetFactory factory)
        {
            if (factory.entityPool == null) return 0;
            int count = Math.Min(factory.entityCursor, factory.entityPool.Length);
            int result = 0;
            for (int id = 1; id < count; id++)
            {
                if (factory.entityPool[id].id != id) continue;
                if (factory.entityPool[id].protoId > 0) result++;
            }
            return result;
        }

        /// <summary>
        /// Sums required, served and capacity energy over the power networks in slots 1 up to the
        /// cursor. Each negative value is clamped to 0, and the sums are converted with
        /// GameToolFormat.Kw.
        /// </summary>
        private static JsonValue PowerSummary(PlanetFactory factory)
        {
            PowerSystem power = factory.powerSystem;
            if (power == null || power.netPool == null) return null;
            long demand = 0;
            long served = 0;
            long capacity = 0;
            int limit = Math.Min(power.netCursor, power.netPool.Length);
            for (int id = 1; id < limit; id++)
            {
                PowerNetwork net = power.netPool[id];
                if (net == null) continue;
                demand += Math.Max(0L, net.energyRequired);
                served += Math.Max(0L, net.energyServed);
                capacity += Math.Max(0L, net.energyCapacity);
            }
            JsonValue result = JsonValue.NewObject();
            result.Set("demandKw", GameToolFormat.Round(GameToolFormat.Kw(demand), 1));
            result.Set("servedKw", GameToolFormat.Round(GameToolFormat.Kw(served), 1));
            result.Set("capacityKw", GameToolFormat.Round(GameToolFormat.Kw(capacity), 1));
            // With no demand the grid reads 100%; otherwise, for example, served 750 against
            // demand 1000 gives 75.0.
            result.Set("satisfactionPct", demand <= 0 ? 100.0 : GameToolFormat.Round(served * 100.0 / demand, 1));
            return result;
        }

        /// <summary>
        /// Groups live veins by product, summing amounts and counting veins, then emits one row per
        /// product in ascending product id order.
        /// </summary>
        private static JsonValue VeinSummary(PlanetData planet)
        {
            JsonValue result = JsonValue.NewArray();
            VeinData[] veins = planet.runtimeVeinPool;
            if (veins == null) return result;
            // The vein cursor bounds the used range and is clamped to the array length.
            int count = Math.Min(planet.runtimeVeinCursor, veins.Length);
            Dictionary<int, long> grouped = new Dictionary<int, long>();
            Dictionary<int, int> counts = new Dictionary<int, int>();
            for (int id = 1; id < count; id++)
            {
                VeinData vein = veins[id];
                // Empty slots and veins without a product are left out of both dictionaries.
                if (vein.id == 0 || vein.productId <= 0) continue;
                // TryGetValue leaves 0 for a new product, so its first vein starts the sum;
                // negative amounts add nothing.
                long amount; grouped.TryGetValue(vein.productId, out amount);
                grouped[vein.productId] = amount + Math.Max(0L, vein.amount);
                int veinCount; counts.TryGetValue(vein.productId, out veinCount);
                counts[vein.productId] = veinCount + 1;
            }
            List<int> productIds = new List<int>(grouped.Keys);
            productIds.Sort();
            foreach (int productId in productIds)
            {
                JsonValue row = JsonValue.NewObject();
                row.Set("productId", productId);
                row.Set("name", GameToolFormat.ItemName(productId));
                row.Set("iconTag", GameToolFormat.ItemIconTag(productId));
                row.Set("amount", grouped[productId]);
                row.Set("veins", counts[productId]);
                result.Add(row);
            }
            return result;
        }
    }
}
