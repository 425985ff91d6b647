/*
 * Scans a loaded planet factory and summarizes its buildings, either inside a horizontal circle
 * around a chosen centre or across the whole planet, without changing game state. Start reads and
 * clamps the arguments, then defers Build into a OneShotJob. Build resolves the centre with
 * ResolveCenter and walks the entity pool once. In that pass it fills category counts, per-recipe
 * aggregates, component totals, the set of touched power network ids and an optional capped entity
 * list. It then sorts these into JSON and adds a supply summary for each network from
 * BuildNetworks, plus caveats from Assumptions.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>区域建筑统计(纯读):范围内的建筑按配方/种类聚合,直接回答"X 产线多少钱" 这类问题。</summary>
    internal sealed class AnalyzeAreaTool : IGameToolHandler
    {
        /// <summary>
        /// Used when "radius" is absent; Start then clamps any radius into [MinRadius, MaxRadius].
        /// </summary>
        private const double DefaultRadius = 60.0;
        private const double MinRadius = 5.0;

        public string Name { get { return "game_analyze_area"; } }

        public int TimeoutMs { get { return 15000; } }

        /// <summary>
        /// The planet is resolved here, so a missing planet throws before any job exists. All other
        /// arguments are read now and captured in the closure. For example, radius 2 becomes 5 and
        /// 800 becomes 500; limit 0 or -3 becomes 40 and 250 becomes 100.
        /// </summary>
        public IGameToolJob Start(JsonValue args)
        {
            var planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");
            // When true, every live entity matches, the radius is not used for filtering, and the
            // area object omits "radius".
            var all = args["all"].AsBool(false);
            var radius = args["radius"].AsDouble(DefaultRadius);
            if (radius < MinRadius) radius = MinRadius;
            if (radius > MaxRadius) radius = MaxRadius;
            // Default 0; passed to ResolveCenter as the first choice of centre, ahead of the
            // "center" argument.
            var seed = args["entityId"].AsInt(0);
            var includeEntities = args["includeEntities"].AsBool(false);
            var limit = args["limit"].AsInt(40);
            if (limit <= 0) limit = 40;
            if (limit > 100) limit = 100;
            // Kept as a raw JsonValue and parsed only if the seed entity does not supply the
            // centre.
            var centerArg = args["center"];
            return new OneShotJob(() => Build(planet, all, radius, seed, centerArg, includeEntities, limit));
        }

        private static GameToolJobResult Build(PlanetData planet, bool all, double radius,
            int seed, JsonValue centerArg, bool includeEntities, int limit)
        {
            var data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            var factory = planet.factory;
            // An unloaded factory yields available=false with a message instead of an exception.
            if (factory == null || factory.entityPool == null)
            {
                data.Set("available", false);
                data.Set("display", "该行星的工厂尚未加载");
                return new GameToolJobResult { Data = data };
            }
            string source;
            var center = ResolveCenter(planet, factory, seed, centerArg, out source);
            var area = JsonValue.NewObject();
            area.Set("mode", all ? "planet" : "sphere");
            area.Set("center", GameToolFormat.Location(planet, center));
            area.Set("centerSource", source);
            if (!all) area.Set("radius", GameToolFormat.Round(radius, 1));
            data.Set("area", area);

            // RecipeAgg is a class, so the instance held in the dictionary is incremented in place
            // after lookup. The networks set removes duplicates when many consumers and generators
            // share one grid.
            var byRecipe = new Dictionary<int, RecipeAgg>();
            var byCategory = new Dictionary<string, int>(StringComparer.Ordinal);
            var networks = new HashSet<int>();
            var entities = JsonValue.NewArray();
            // Comparing squared distances avoids a square root for each entity.
            var radius2 = radius * radius;
            long requiredEnergy = 0;
            var matched = 0;
            var listed = 0;
            var powerConsumers = 0;
            var belts = 0;
            var inserters = 0;
            var stations = 0;
            var storages = 0;
            // Capping at the pool length keeps indexing inside the array even if the cursor runs
            // past it; slot 0 is never read.
            var bound = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (var i = 1; i < bound; i++)
            {
                var entity = factory.entityPool[i];
                // A slot is live only when its stored id equals its index and its protoId is
                // positive; other slots are skipped.
                if (entity.id != i || entity.protoId <= 0) continue;
                if (!all)
                {
                    // Only x and z are compared, so height is ignored. With centre (0,0,0) and
                    // radius 60, an entity at x=50, z=40 gives 2500+1600=4100 > 3600 and is
                    // excluded.
                    var dx = entity.pos.x - center.x;
                    var dz = entity.pos.z - center.z;
                    if (dx * dx + dz * dz > radius2) continue;
                }
                matched++;
                var category = EntityToolUtil.Category(entity);
                int count;
                // A missing key leaves count at 0, so the first building of a category stores 1.
                byCategory.TryGetValue(category, out count);
                byCategory[category] = count + 1;
                if (entity.beltId > 0) belts++;
                if (entity.inserterId > 0) inserters++;
                if (entity.stationId > 0) stations++;
                if (entity.storageId > 0) storages++;
                var power = factory.powerSystem;
                // The consumer index is range-checked before reading. powerConsumers counts every
                // such entity, but only positive requiredEnergy is added to the total.
                if (entity.powerConId > 0 && power != null && power.consumerPool != null
                    && entity.powerConId < power.consumerPool.Length)
                {
                    var consumer = power.consumerPool[entity.powerConId];
                    var need = consumer.requiredEnergy;
                    if (need > 0) requiredEnergy += need;
                    if (consumer.networkId > 0) networks.Add(consumer.networkId);
                    powerConsumers++;
                }
                // Generators contribute only their network id, so that network appears in
                // powerNetworks; their output is not summed here.
                if (entity.powerGenId > 0 && power != null && power.genPool != null && entity.powerGenId < power.genPool.Length)
                {
                    var generator = power.genPool[entity.powerGenId];
                    if (generator.networkId > 0) networks.Add(generator.networkId);
                }
                if (entity.assemblerId > 0 && factory.factorySystem != null && factory.factorySystem.assemblerPool != null
                    && entity.assemblerId < factory.factorySystem.assemblerPool.Length)
                {
                    var assembler = factory.factorySystem.assemblerPool[entity.assemblerId];
                    // Assemblers with recipe 0 still count in categories and totals but get no
                    // byRecipe entry.
                    if (assembler.recipeId > 0)
                    {
                        RecipeAgg agg;
                        if (!byRecipe.TryGetValue(assembler.recipeId, out agg))
                        {
                            agg = new RecipeAgg();
                            byRecipe[assembler.recipeId] = agg;
                        }
                        agg.Count++;
                        var seconds = EntityToolUtil.RecipeSeconds(assembler.recipeId);
                        // Rate = 60 / seconds × speed / 10000. A 2 s recipe at speed 10000 gives
                        // 30 crafts/min, and at 15000 gives 45. A non-positive duration adds no
                        // rate but still counts the building.
                        if (seconds > 0) agg.CraftsPerMin += (60.0 / seconds) * (assembler.speed / 10000.0);
                        if (entity.powerConId > 0 && power != null && power.consumerPool != null && entity.powerConId < power.consumerPool.Length)
                            agg.PowerKw += GameToolFormat.Kw(power.consumerPool[entity.powerConId].requiredEnergy);
                    }
                }
                // Listing stops at limit, but aggregation continues, so totals and byRecipe still
                // cover every match when the entity list is truncated.
                if (includeEntities && listed < limit)
                {
                    var item = JsonValue.NewObject();
                    item.Set("id", i);
                    item.Set("protoId", (int)entity.protoId);
                    item.Set("protoName", EntityToolUtil.ProtoName(entity.protoId));
                    item.Set("category", category);
                    GameToolFormat.SetLocation(item, planet, entity.pos, "location");
                    if (entity.assemblerId > 0 && factory.factorySystem != null && factory.factorySystem.assemblerPool != null
                        && entity.assemblerId < factory.factorySystem.assemblerPool.Length)
                    {
                        var recipe = factory.factorySystem.assemblerPool[entity.assemblerId].recipeId;
                        if (recipe > 0) { item.Set("recipeId", recipe); item.Set("recipeName", EntityToolUtil.RecipeName(recipe)); }
                    }
                    entities.Add(item);
                    listed++;
                }
            }

            // Ordered by building count, highest first.
            var recipes = new List<KeyValuePair<int, RecipeAgg>>(byRecipe);
            recipes.Sort((a, b) => b.Value.Count.CompareTo(a.Value.Count));
            var recipeArr = JsonValue.NewArray();
            foreach (var pair in recipes)
            {
                var item = JsonValue.NewObject();
                item.Set("recipeId", pair.Key);
                item.Set("recipeName", EntityToolUtil.RecipeName(pair.Key));
                item.Set("buildings", pair.Value.Count);
                item.Set("installedCraftsPerMin", GameToolFormat.Round(pair.Value.CraftsPerMin, 2));
                item.Set("powerKw", GameToolFormat.Round(pair.Value.PowerKw, 1));
                recipeArr.Add(item);
            }
            data.Set("byRecipe", recipeArr);
            var cats = JsonValue.NewObject();
            var catKeys = new List<string>(byCategory.Keys);
            // Ordinal sorting makes the category key order repeatable between calls.
            catKeys.Sort(StringComparer.Ordinal);
            foreach (var key in catKeys) cats.Set(key, byCategory[key]);
            data.Set("categories", cats);
            var totals = JsonValue.NewObject();
            totals.Set("buildings", matched);
            totals.Set("powerConsumers", powerConsumers);
            // The raw energy sum is converted to kW once, then rounded to one decimal.
            totals.Set("powerKw", GameToolFormat.Round(GameToolFormat.Kw(requiredEnergy), 1));
            totals.Set("belts", belts);
            totals.Set("inserters", inserters);
            totals.Set("stations", stations);
            totals.Set("storages", storages);
            data.Set("totals", totals);
            data.Set("powerNetworks", BuildNetworks(factory, networks));
            if (includeEntities) data.Set("entities", entities);
            data.Set("available", true);
            data.Set("assumptions", Assumptions(all));
            // Whole planet reads as "整星球"; otherwise the radius is rounded to whole metres,
            // followed by building count, installed power and the number of distinct recipes.
            data.Set("display", (all ? "整星球" : "半径 " + GameToolFormat.Round(radius, 0) + "m") + " · 建筑 " + matched
                + " · 装机功率 " + GameToolFormat.PowerDisplay(GameToolFormat.Kw(requiredEnergy)) + " · 配方 " + recipes.Count + " 种");
            return new GameToolJobResult { Data = data };
        }

        /// <summary>
        /// Priority: a live seed entity, then an explicit "center" point, then the main player's
        /// position, then the world origin. source records which one was used and is reported as
        /// area.centerSource.
        /// </summary>
        private static Vector3 ResolveCenter(PlanetData planet, PlanetFactory factory, int seed, JsonValue centerArg, out string source)
        {
            if (EntityToolUtil.HasEntity(factory, seed))
            {
                var entity = factory.entityPool[seed];
                // HasEntity alone is not relied on; the slot must also pass the same liveness test
                // used in the scan.
                if (entity.id == seed && entity.protoId > 0) { source = "entity"; return entity.pos; }
            }
            Vector3 point;
            if (GameToolFormat.TryReadPoint(planet, centerArg, out point)) { source = "explicit"; return point; }
            var player = GameMain.data != null ? GameMain.data.mainPlayer : null;
            if (player != null) { source = "player"; return player.position; }
            source = "origin";
            return Vector3.zero;
        }

        /// <summary>区域内涉及的电网摘要(供需比):一台发电机满了不代表你的机器电够。</summary>
        private static JsonValue BuildNetworks(PlanetFactory factory, HashSet<int> ids)
        {
            // Network ids are emitted in ascending order; ids outside netPool or with a null entry
            // are skipped. Satisfaction is served × 100 / required, e.g. 150 of 200 kW gives 75. A
            // network with zero required reports 100.
            var arr = JsonValue.NewArray();
            var power = factory != null ? factory.powerSystem : null;
            // Without a power system the result is an empty array rather than null.
            if (power == null || power.netPool == null) return arr;
            var sorted = new List<int>(ids);
            sorted.Sort();
            foreach (var id in sorted)
            {
                if (id <= 0 || id >= power.netPool.Length) continue;
                var network = power.netPool[id];
                if (network == null) continue;
                var item = JsonValue.NewObject();
                var required = GameToolFormat.Kw(network.energyRequired);
                var served = GameToolFormat.Kw(network.energyServed);
                item.Set("id", id);
                item.Set("requiredKw", GameToolFormat.Round(required, 1));
                item.Set("servedKw", GameToolFormat.Round(served, 1));
                item.Set("capacityKw", GameToolFormat.Round(GameToolFormat.Kw(network.energyCapacity), 1));
                item.Set("storedKwh", GameToolFormat.Round(GameToolFormat.Kwh(network.energyStored), 1));
                item.Set("satisfactionPct", required > 0 ? GameToolFormat.Round(served * 100.0 / required, 1) : 100.0);
                arr.Add(item);
            }
            return arr;
        }

        /// <summary>
        /// Caveats returned with every result. The first one, about the planar circle, is added
        /// only in sphere mode.
        /// </summary>
        private static JsonValue Assumptions(bool all)
        {
            var arr = JsonValue.NewArray();
            if (!all) arr.Add("范围是行星局部 XZ 平面上的球形切分，靠近极点会与游戏网格有偏差。");
            arr.Add("installedCraftsPerMin 是装机产能（速度 × 配方），不是实际产出；实际产出看 game_get_production。");
            arr.Add("powerKw 是范围内耗电建筑的 requiredEnergy 汇总，可能与电网面板略有差异。");
            arr.Add("只统计装配类机器；熔炉/化工厂等同属 assemblerPool，按各自配方类型统计。");
            return arr;
        }

        /// <summary>
        /// Upper clamp for radius, applied in Start.
        /// </summary>
        private const double MaxRadius = 500.0;

        /// <summary>
        /// Per-recipe accumulator filled during the scan: building count, summed installed crafts
        /// per minute, and summed kW of those buildings.
        /// </summary>
        private sealed class RecipeAgg
        {
            public int Count;
            public double CraftsPerMin;
            public double PowerKw;
        }
    }
}
