/*
 * Counts the buildings of one planet's factory that lie within a horizontal radius of a center
 * point, or every building when all is set, and returns them as a JSON summary. Start reads and
 * clamps the arguments and resolves the planet immediately, then defers the scan to a one-shot job
 * that calls Build. Build walks the entity pool once, filling per-category counts, per-recipe
 * aggregates, a power sum and the set of power network IDs. It then sorts and serialises each of
 * these, and BuildNetworks reads the current state of the collected networks. ResolveCenter picks
 * the center, and Assumptions attaches caveat strings to the result.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools;

/// <summary>
/// 以某建筑或某点为中心、半径(米)内的建筑统计：品类构成、已装产能(按 assembler 配方聚合)、范围内功耗及相关电网概览。
/// 这是大模型"看这附近有些什么、报个总数功耗"的工具。
/// 设计取舍：
///   - 采用简化的 XZ 距离判定(dx²+dz²)，靠近极点会有偏差。
///   - installedCraftsPerMin 是"装机产能"(速度×配方)，不是实际产出；实际以 game_get_production 为准。
/// </summary>
internal sealed class AnalyzeAreaTool : IGameToolHandler {
    public string Name => "game_analyze_area";
    public int TimeoutMs => 15_000;
    /// <summary>
    /// Start clamps radius to [MinRadius, MaxRadius]; e.g. 1000 becomes 500 and 2 becomes 5.
    /// </summary>
    private const double DefaultRadius = 60.0;
    private const double MinRadius = 5.0;
    private const double MaxRadius = 500.0;

    /// <summary>
    /// All arguments are read here, before the job runs, and an unresolved planet throws
    /// ArgumentException instead of producing a result.
    /// </summary>
    public IGameToolJob Start(JsonValue args) {
        var planet = GameToolFormat.ResolvePlanet(args) ?? throw new ArgumentException("找不到行星");
        bool all = args["all"].AsBool(false);
        double radius = args["radius"].AsDouble(DefaultRadius);
        if (radius < MinRadius) radius = MinRadius;
        if (radius > MaxRadius) radius = MaxRadius;
        // An entityId of 0 means no seed entity, so ResolveCenter falls through to the center
        // argument and then to the player.
        int seed = args["entityId"].AsInt(0);
        bool includeEntities = args["includeEntities"].AsBool(false);
        // limit only caps how many entries go into the entities array; zero or a negative value
        // falls back to 40, and anything over 100 becomes 100.
        int limit = args["limit"].AsInt(40);
        if (limit <= 0) limit = 40;
        if (limit > 100) limit = 100;
        var centerArg = args["center"];
        return new OneShotJob(() => Build(planet, all, radius, seed, centerArg, includeEntities, limit));
    }

    /// <summary>
    /// Runs inside the job. It returns available=false with no counts when the planet has no loaded
    /// factory; otherwise a single pass over the entity pool fills every aggregate below.
    /// </summary>
    private static GameToolJobResult Build(
        PlanetData planet, bool all, double radius, int seed, JsonValue? centerArg,
        bool includeEntities, int limit) {
        var data = JsonValue.NewObject();
        data.Set("planetId", planet.id);
        PlanetFactory? factory = planet.factory;
        if (factory == null || factory.entityPool == null) {
            data.Set("available", false);
            data.Set("display", "该行星的工厂尚未加载");
            return new GameToolJobResult { Data = data };
        }

        // The center is resolved even in planet mode, so area.center and centerSource are reported
        // on every successful result.
        Vector3 center = ResolveCenter(factory, seed, centerArg, out string centerSource);
        var area = JsonValue.NewObject();
        area.Set("mode", all ? "planet" : "sphere");
        area.Set("center", EntityToolUtil.Vec3(center));
        area.Set("centerSource", centerSource);
        if (!all) area.Set("radius", GameToolFormat.Round(radius, 1));
        data.Set("area", area);

        var recipeAgg = new Dictionary<int, RecipeAgg>();
        var cat = new Dictionary<string, int>(StringComparer.Ordinal);
        var networkIds = new HashSet<int>();
        var entitiesJson = JsonValue.NewArray();
        // The squared radius lets the test below skip the square root; with radius 60 (3600), an
        // entity 50 m along X and 40 m along Z (2500+1600=4100) is excluded, and Y is ignored.
        double rr = radius * radius;
        long requiredEnergyW = 0;
        int buildings = 0, kept = 0, belts = 0, inserters = 0, stations = 0, storages = 0, consumers = 0;

        // The scan stops at the smaller of the cursor and the pool length, so a cursor past the
        // array end cannot index out of range; ID 0 is skipped.
        int maxId = Math.Min(factory.entityCursor, factory.entityPool.Length);
        for (int id = 1; id < maxId; id++) {
            EntityData entity = factory.entityPool[id];
            // A slot whose stored id differs from its index, or whose protoId is not positive, is
            // treated as empty.
            if (entity.id != id || entity.protoId <= 0) continue;
            if (!all) {
                float dx = entity.pos.x - center.x;
                float dz = entity.pos.z - center.z;
                if (dx * dx + dz * dz > rr) continue;
            }
            // Each building that passes the range test is counted here once. The belt, inserter,
            // station and storage counters below are independent, so one entity can add to several
            // of them.
            buildings++;
            string c = EntityToolUtil.Category(entity);
            cat.TryGetValue(c, out int prev);
            cat[c] = prev + 1;
            if (entity.beltId > 0) belts++;
            if (entity.inserterId > 0) inserters++;
            if (entity.stationId > 0) stations++;
            if (entity.storageId > 0) storages++;

            // Consumer indices are bounds-checked against the pool before use. A consumer counts
            // toward powerConsumers even when its requiredEnergy is zero, but only positive values
            // are added to the power total.
            PowerSystem? power = factory.powerSystem;
            if (entity.powerConId > 0 && power != null && power.consumerPool != null
                && entity.powerConId < power.consumerPool.Length) {
                var consumer = power.consumerPool[entity.powerConId];
                long e = consumer.requiredEnergy;
                if (e > 0) requiredEnergyW += e;
                if (consumer.networkId > 0) networkIds.Add(consumer.networkId);
                consumers++;
            }
            // Generators contribute only their network ID, so a network whose only buildings in
            // range are generators still appears in powerNetworks.
            if (entity.powerGenId > 0 && power != null && power.genPool != null
                && entity.powerGenId < power.genPool.Length) {
                var gen = power.genPool[entity.powerGenId];
                if (gen.networkId > 0) networkIds.Add(gen.networkId);
            }
            // 已装产能：只对 assemblerPool 里的装配类机器统计；熔炉/化工厂等也在这儿。
            if (entity.assemblerId > 0 && factory.factorySystem != null
                && factory.factorySystem.assemblerPool != null
                && entity.assemblerId < factory.factorySystem.assemblerPool.Length) {
                var asm = factory.factorySystem.assemblerPool[entity.assemblerId];
                int recipe = asm.recipeId;
                // Machines with no recipe (recipeId 0) are skipped here. They still count in
                // totals and categories but not in byRecipe.
                if (recipe > 0) {
                    if (!recipeAgg.TryGetValue(recipe, out var agg)) {
                        agg = new RecipeAgg();
                        recipeAgg[recipe] = agg;
                    }
                    agg.Count++;
                    double seconds = EntityToolUtil.RecipeSeconds(recipe);
                    // Crafts per minute are 60 divided by the recipe seconds, scaled by
                    // speed/10000. A 2-second recipe at speed 10000 adds 30, and at 20000 adds 60.
                    // A recipe with a non-positive duration still adds to Count but not to
                    // CraftsPerMin.
                    if (seconds > 0) agg.CraftsPerMin += (60.0 / seconds) * (asm.speed / 10000.0);
                    if (entity.powerConId > 0 && power != null && power.consumerPool != null
                        && entity.powerConId < power.consumerPool.Length) {
                        agg.PowerKw += GameToolFormat.Kw(power.consumerPool[entity.powerConId].requiredEnergy);
                    }
                }
            }
            // The entity list stops growing at limit while counting continues, so the totals cover
            // the whole area even when entities is truncated.
            if (includeEntities && kept < limit) {
                var e = JsonValue.NewObject();
                e.Set("id", id);
                e.Set("protoId", (int)entity.protoId);
                e.Set("protoName", EntityToolUtil.ProtoName(entity.protoId));
                e.Set("category", c);
                e.Set("pos", EntityToolUtil.Vec3(entity.pos));
                if (entity.assemblerId > 0 && factory.factorySystem != null
                    && factory.factorySystem.assemblerPool != null
                    && entity.assemblerId < factory.factorySystem.assemblerPool.Length) {
                    int recipe = factory.factorySystem.assemblerPool[entity.assemblerId].recipeId;
                    if (recipe > 0) {
                        e.Set("recipeId", recipe);
                        e.Set("recipeName", EntityToolUtil.RecipeName(recipe));
                    }
                }
                entitiesJson.Add(e);
                kept++;
            }
        }

        var sortedRecipes = new List<KeyValuePair<int, RecipeAgg>>(recipeAgg);
        // Recipes are ordered by building count, highest first. List.Sort is not stable, so the
        // order among recipes with equal counts is not fixed.
        sortedRecipes.Sort((a, b) => b.Value.Count.CompareTo(a.Value.Count));
        var recipesJson = JsonValue.NewArray();
        foreach (var kv in sortedRecipes) {
            var r = JsonValue.NewObject();
            r.Set("recipeId", kv.Key);
            r.Set("recipeName", EntityToolUtil.RecipeName(kv.Key));
            r.Set("buildings", kv.Value.Count);
            r.Set("installedCraftsPerMin", GameToolFormat.Round(kv.Value.CraftsPerMin, 2));
            r.Set("powerKw", GameToolFormat.Round(kv.Value.PowerKw, 1));
            recipesJson.Add(r);
        }
        data.Set("byRecipe", recipesJson);

        var catJson = JsonValue.NewObject();
        var catKeys = new List<string>(cat.Keys);
        // Category keys are sorted ordinally so the categories object keeps the same key order
        // between calls.
        catKeys.Sort(StringComparer.Ordinal);
        foreach (var k in catKeys) catJson.Set(k, cat[k]);
        data.Set("categories", catJson);

        var totals = JsonValue.NewObject();
        totals.Set("buildings", buildings);
        totals.Set("powerConsumers", consumers);
        // The energy sum stays in raw requiredEnergy units until this point and is converted to kW
        // once for the whole area.
        totals.Set("powerKw", GameToolFormat.Round(GameToolFormat.Kw(requiredEnergyW), 1));
        totals.Set("belts", belts);
        totals.Set("inserters", inserters);
        totals.Set("stations", stations);
        totals.Set("storages", storages);
        data.Set("totals", totals);

        // Network details are read after the scan from the current netPool, for every network ID
        // collected from consumers or generators in range.
        data.Set("powerNetworks", BuildNetworks(factory, networkIds));
        if (includeEntities) data.Set("entities", entitiesJson);
        data.Set("available", true);
        data.Set("assumptions", Assumptions(all));
        // The display line reuses the same unrounded energy sum as totals.powerKw, and counts
        // recipes from the aggregated list rather than from machines.
        data.Set("display",
            (all ? "整星球" : "半径 " + GameToolFormat.Round(radius, 0) + "m")
            + " · 建筑 " + buildings
            + " · 装机功率 " + GameToolFormat.PowerDisplay(GameToolFormat.Kw(requiredEnergyW))
            + " · 配方 " + sortedRecipes.Count + " 种");
        return new GameToolJobResult { Data = data };
    }

    /// <summary>
    /// Picks the center in fixed priority: a live entity named by seed, then an explicit center
    /// object, then the main player's position, then the world origin. source records which one was
    /// used, and any missing x, y or z in an explicit center defaults to 0.
    /// </summary>
    private static Vector3 ResolveCenter(PlanetFactory factory, int seed, JsonValue? centerArg, out string source) {
        if (EntityToolUtil.HasEntity(factory, seed)) {
            var e = factory.entityPool[seed];
            if (e.id == seed && e.protoId > 0) { source = "entity"; return e.pos; }
        }
        if (centerArg != null && centerArg.IsObject) {
            source = "explicit";
            return new Vector3(
                (float)centerArg["x"].AsDouble(0.0),
                (float)centerArg["y"].AsDouble(0.0),
                (float)centerArg["z"].AsDouble(0.0));
        }
        Player? p = GameMain.data?.mainPlayer;
        if (p != null) { source = "player"; return p.position; }
        source = "origin";
        return Vector3.zero;
    }

    /// <summary>
    /// Emits one object per collected network in ascending ID order, skipping IDs outside netPool
    /// or with a null slot, and returns an empty array when there is no power system.
    /// satisfactionPct is served over required times 100, so 150 kW served of 200 kW required gives
    /// 75.0; it is 100 when nothing is required.
    /// </summary>
    private static JsonValue BuildNetworks(PlanetFactory factory, HashSet<int> ids) {
        var arr = JsonValue.NewArray();
        PowerSystem? sys = factory?.powerSystem;
        if (sys == null || sys.netPool == null) return arr;
        var sorted = new List<int>(ids);
        sorted.Sort();
        foreach (int id in sorted) {
            if (id <= 0 || id >= sys.netPool.Length) continue;
            PowerNetwork? net = sys.netPool[id];
            if (net == null) continue;
            var o = JsonValue.NewObject();
            double reqKw = GameToolFormat.Kw(net.energyRequired);
            double svdKw = GameToolFormat.Kw(net.energyServed);
            o.Set("id", id);
            o.Set("requiredKw", GameToolFormat.Round(reqKw, 1));
            o.Set("servedKw", GameToolFormat.Round(svdKw, 1));
            o.Set("capacityKw", GameToolFormat.Round(GameToolFormat.Kw(net.energyCapacity), 1));
            o.Set("storedKwh", GameToolFormat.Round(GameToolFormat.Kwh(net.energyStored), 1));
            o.Set("satisfactionPct", reqKw > 0 ? GameToolFormat.Round(svdKw * 100.0 / reqKw, 1) : 100.0);
            arr.Add(o);
        }
        return arr;
    }

    /// <summary>
    /// Caveat strings attached to every successful result; the XZ-slice note is added only in
    /// radius mode.
    /// </summary>
    private static JsonValue Assumptions(bool all) {
        var arr = JsonValue.NewArray();
        if (!all) arr.Add("范围是行星局部 XZ 平面上的球形切分，靠近极点会与游戏网格有偏差。");
        arr.Add("installedCraftsPerMin 是装机产能（速度 × 配方），不是实际产出；实际产出看 game_get_production。");
        arr.Add("powerKw 是范围内耗电建筑的 requiredEnergy 汇总，可能与电网面板略有差异。");
        arr.Add("只统计装配类机器；熔炉/化工厂等同属 assemblerPool，按各自配方类型统计。");
        return arr;
    }

    /// <summary>
    /// Per-recipe accumulator keyed by recipe ID in Build. It holds the machine count, the summed
    /// nominal crafts per minute, and the summed requiredEnergy in kW.
    /// </summary>
    private sealed class RecipeAgg {
        public int Count;
        public double CraftsPerMin;
        public double PowerKw;
    }
}
