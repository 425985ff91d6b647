/*
 * Two tool handlers read the live factory state of one planet and return it as JSON: one reports a
 * single entity in detail, the other lists entities matching filters, one page at a time. Each
 * Start checks its arguments first, throwing ArgumentException, and then hands a OneShotJob a
 * delegate that captures only the checked values. EntityTool's Build finds the entity and writes
 * its identity fields. AppendCategoryDetail then adds hand-built blocks for assemblers, miners,
 * inserters, belts, storage and stations, AppendComponents dumps further component pools by
 * reflection, and BuildDisplay runs last because it reads what those steps wrote. EntitiesTool
 * collects every matching id first and then slices one page from that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>单个实体的完整状态：供电是否满足、矿脉剩多少、容器里有什么等运行期信息。id 是游戏实体 id；若 expectProtoId 对不上则标 stale，表示该 id 已被其他建筑占用。</summary>
    internal sealed class EntityTool : IGameToolHandler
    {
        public string Name { get { return "game_get_entity"; } }
        public int TimeoutMs { get { return 6000; } }

        /// <summary>
        /// Bad input surfaces here as an exception, before any job exists; only planet, entityId
        /// and expectProtoId reach the deferred Build. An expectProtoId of 0 or less turns the
        /// stale check off.
        /// </summary>
        public IGameToolJob Start(JsonValue args)
        {
            PlanetData planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");

            int entityId = args["entityId"].AsInt(0);
            if (entityId <= 0) throw new ArgumentException("entityId 必须是正整数");
            int expectProtoId = args["expectProtoId"].AsInt(0);

            // The delegate reads the factory only when the job runs, so the result reflects the
            // state at that moment, not at the Start call.
            return new OneShotJob(delegate { return Build(planet, entityId, expectProtoId); });
        }

        /// <summary>
        /// Returns available=false with a reason code for three cases, checked in order: factory
        /// not loaded, id outside the pool, and slot present but vacant. Only past all three does
        /// it fill the full report.
        /// </summary>
        private static GameToolJobResult Build(PlanetData planet, int entityId, int expectProtoId)
        {
            JsonValue data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            data.Set("entityId", entityId);

            PlanetFactory factory = planet.factory;
            // Both the factory and its entityPool must exist before any pool is indexed; each
            // early return still carries the planetId and entityId set above.
            if (factory == null || factory.entityPool == null)
            {
                data.Set("available", false);
                data.Set("reason", "factory_not_loaded");
                data.Set("display", "该行星的工厂尚未加载（远程行星只能看矿脉）");
                return new GameToolJobResult { Data = data };
            }
            if (!EntityToolUtil.HasEntity(factory, entityId))
            {
                data.Set("available", false);
                data.Set("reason", "not_found");
                data.Set("display", "没有这个 id 的建筑");
                return new GameToolJobResult { Data = data };
            }
            EntityData entity = factory.entityPool[entityId];
            // A slot counts as occupied only when its stored id echoes its own index and protoId
            // is positive. For example, slot 57 holding id 0 reports empty_slot.
            if (entity.id != entityId || entity.protoId <= 0)
            {
                data.Set("available", false);
                data.Set("reason", "empty_slot");
                data.Set("display", "该 id 目前没有建筑（可能已被拆除）");
                return new GameToolJobResult { Data = data };
            }

            data.Set("available", true);
            data.Set("protoId", (int)entity.protoId);
            data.Set("protoName", EntityToolUtil.ProtoName(entity.protoId));
            data.Set("iconTag", GameToolFormat.ItemIconTag(entity.protoId));
            data.Set("category", EntityToolUtil.Category(entity));
            data.Set("pos", EntityToolUtil.Vec3(entity.pos));
            data.Set("yaw", GameToolFormat.Round(entity.rot.eulerAngles.y, 1));
            data.Set("power", EntityToolUtil.PowerOf(factory, entity));

            // stale only marks the mismatch and the current entity is still reported in full, so a
            // caller expecting protoId A while the slot now holds B sees both values.
            if (expectProtoId > 0 && expectProtoId != entity.protoId)
            {
                data.Set("stale", true);
                data.Set("expectProtoId", expectProtoId);
            }

            // Order matters: the assembler block written here is read back by BuildDisplay for the
            // recipe name.
            AppendCategoryDetail(data, factory, entity);
            AppendComponents(data, factory, entity);

            data.Set("display", BuildDisplay(data));
            return new GameToolJobResult { Data = data };
        }

        // ------------------------------------------------------------------
        // 分类明细
        // ------------------------------------------------------------------

        private static void AppendCategoryDetail(JsonValue data, PlanetFactory factory, EntityData entity)
        {
            // Each block below is an independent if, not else-if, so an entity carrying several
            // component ids gets several blocks; each checks its id against the pool length before
            // reading.
            FactorySystem fs = factory.factorySystem;

            // ---------------- 制造建筑：产速 / 配方 / 原料 ----------------
            if (entity.assemblerId > 0 && fs != null && fs.assemblerPool != null
                && entity.assemblerId < fs.assemblerPool.Length)
            {
                AssemblerComponent ac = fs.assemblerPool[entity.assemblerId];
                JsonValue assembler = JsonValue.NewObject();
                assembler.Set("recipeId", ac.recipeId);
                assembler.Set("recipeName", EntityToolUtil.RecipeName(ac.recipeId));
                assembler.Set("recipeSeconds", EntityToolUtil.RecipeSeconds(ac.recipeId));
                // Dividing by 10000 makes a speed of 10000 mean 1.0; for example, speed 15000
                // gives speedMultiplier 1.5.
                assembler.Set("speedMultiplier", GameToolFormat.Round(ac.speed / 10000.0, 2));
                double recipeSec = EntityToolUtil.RecipeSeconds(ac.recipeId);
                // craftsPerMin = 3600 / recipeSeconds × multiplier, so recipeSeconds 2 with speed
                // 15000 gives 1800 × 1.5 = 2700. A recipe without a positive duration yields 0
                // instead of dividing by zero.
                assembler.Set("craftsPerMin", recipeSec > 0
                    ? GameToolFormat.Round(3600.0 / recipeSec * (ac.speed / 10000.0), 2)
                    : 0);
                assembler.Set("cycleCount", ac.cycleCount);
                assembler.Set("extraCycleCount", ac.extraCycleCount);
                assembler.Set("working", ac.time > 0);
                assembler.Set("replicating", ac.replicating);
                assembler.Set("extraSpeed", ac.extraSpeed);
                // The bonus applies only when speedOverride is positive: extraSpeed 2500 with
                // speedOverride 10000 gives 1 + 250/10000 = 1.025; otherwise the factor stays 1.0.
                double extraMult = ac.speedOverride > 0 ? 1.0 + ac.extraSpeed * 0.1 / ac.speedOverride : 1.0;
                double finalPerMin = recipeSec > 0 ? 3600.0 / recipeSec * (ac.speed / 10000.0) : 0.0;
                // productPerMin reports 0 while replicating is false, even when craftsPerMin is
                // non-zero.
                assembler.Set("productPerMin",
                    ac.replicating ? GameToolFormat.Round(finalPerMin * extraMult, 2) : 0.0);
                assembler.Set("forceAccMode", ac.forceAccMode);

                // The lookup is skipped for recipeId 0 or less, or when LDB.recipes is missing,
                // leaving inputs and outputs as empty arrays.
                RecipeProto recipe = ac.recipeId > 0 && LDB.recipes != null
                    ? LDB.recipes.Select(ac.recipeId) : null;
                // 原料：served<needs 即「缺料」。
                JsonValue inputs = JsonValue.NewArray();
                bool missingInput = false;
                if (recipe != null && recipe.Items != null)
                {
                    for (int i = 0; i < recipe.Items.Length; i++)
                    {
                        int itemId = recipe.Items[i];
                        if (itemId <= 0) continue;
                        JsonValue ing = JsonValue.NewObject();
                        ing.Set("itemId", itemId);
                        ing.Set("name", EntityToolUtil.ProtoName(itemId));
                        ing.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                        // served, needs and incServed are read at the same index i as
                        // recipe.Items, so skipping a non-positive itemId with continue keeps
                        // later ingredients aligned. A null or short array reads as 0 for that
                        // slot.
                        int served = ac.served != null && i < ac.served.Length ? ac.served[i] : 0;
                        int needed = ac.needs != null && i < ac.needs.Length ? ac.needs[i] : 0;
                        int inc = ac.incServed != null && i < ac.incServed.Length ? ac.incServed[i] : 0;
                        ing.Set("count", served);
                        ing.Set("needed", needed);
                        ing.Set("incServed", inc);
                        // One short ingredient is enough to set missingInput, while a needed value
                        // of 0 never sets it.
                        if (served < needed) missingInput = true;
                        inputs.Add(ing);
                    }
                }
                assembler.Set("inputs", inputs);

                JsonValue outputs = JsonValue.NewArray();
                if (recipe != null && recipe.Results != null)
                {
                    for (int i = 0; i < recipe.Results.Length; i++)
                    {
                        int itemId = recipe.Results[i];
                        if (itemId <= 0) continue;
                        JsonValue o = JsonValue.NewObject();
                        o.Set("itemId", itemId);
                        o.Set("name", EntityToolUtil.ProtoName(itemId));
                        o.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                        // produced follows the same index as recipe.Results, and a missing entry
                        // is reported as 0.
                        o.Set("count", ac.produced != null && i < ac.produced.Length ? ac.produced[i] : 0);
                        outputs.Add(o);
                    }
                }
                assembler.Set("outputs", outputs);

                // 供电满足度：-1 表示没有接入电网。
                double satisfaction = NetworkSatisfactionPct(factory, ConsumerNetworkId(factory, entity));
                assembler.Set("powerSatisfactionPct", satisfaction);

                string status;
                // Precedence: a positive time means working regardless of inputs or power, and a
                // missing input outranks power. no_power needs a grid (satisfaction ≥ 0) below 99,
                // so an off-grid assembler at -1 with full inputs falls through to idle.
                if (ac.time > 0) status = "working";
                else if (missingInput) status = "missing_input";
                else if (satisfaction >= 0 && satisfaction < 99) status = "no_power";
                else status = "idle";
                assembler.Set("status", status);
                data.Set("assembler", assembler);
            }

            // ---------------- 采矿机：剩余矿量 / 采矿速度 ----------------
            if (entity.minerId > 0 && fs != null && fs.minerPool != null
                && entity.minerId < fs.minerPool.Length)
            {
                MinerComponent miner = fs.minerPool[entity.minerId];
                JsonValue m = JsonValue.NewObject();
                m.Set("productId", miner.productId);
                m.Set("productName", EntityToolUtil.ProtoName(miner.productId));
                m.Set("productCount", miner.productCount);
                m.Set("period", miner.period);
                // orePerMin = productCount × 3600 / period, rounded to one decimal; for example,
                // productCount 2 and period 3600 give 2.0. A period of 0 yields 0.
                m.Set("orePerMin", miner.period > 0 ? GameToolFormat.Round(miner.productCount * 3600.0 / miner.period, 1) : 0);
                m.Set("veinCount", miner.veinCount);
                m.Set("totalVeinAmount", miner.totalVeinAmount);
                m.Set("workstate", miner.workstate.ToString());
                data.Set("miner", m);
            }

            // 分拣器：取放目标、手中物品与堆叠参数。
            if (entity.inserterId > 0 && fs != null && fs.inserterPool != null
                && entity.inserterId < fs.inserterPool.Length)
            {
                InserterComponent insert = fs.inserterPool[entity.inserterId];
                JsonValue ins = JsonValue.NewObject();
                // Byte-sized fields are widened to int and enum fields are written with ToString,
                // so the JSON carries plain numbers and names.
                ins.Set("grade", (int)insert.grade);
                ins.Set("bidirectional", insert.bidirectional);
                ins.Set("stage", insert.stage.ToString());
                ins.Set("filterItemId", insert.filter);
                ins.Set("filterItemName", insert.filter > 0 ? EntityToolUtil.ProtoName(insert.filter) : "");
                ins.Set("pickTarget", insert.pickTarget);
                ins.Set("insertTarget", insert.insertTarget);
                // TargetName returns an empty string for ids that are 0, outside the pool or
                // vacant, so a name can be empty while the raw target id beside it is non-zero.
                ins.Set("pickTargetName", TargetName(factory, insert.pickTarget));
                ins.Set("insertTargetName", TargetName(factory, insert.insertTarget));
                ins.Set("handItemId", insert.itemId);
                ins.Set("handItemName", insert.itemId > 0 ? EntityToolUtil.ProtoName(insert.itemId) : "");
                ins.Set("handItemCount", (int)insert.itemCount);
                ins.Set("handItemInc", (int)insert.itemInc);
                ins.Set("stackCount", insert.stackCount);
                ins.Set("canStack", insert.canStack);
                ins.Set("stackInput", (int)insert.stackInput);
                ins.Set("stackOutput", (int)insert.stackOutput);
                ins.Set("delay", insert.delay);
                data.Set("inserter", ins);
            }

            // ---------------- 传送带：速度 / 所在路径 / 连接 ----------------
            if (entity.beltId > 0 && factory.cargoTraffic != null
                && factory.cargoTraffic.beltPool != null
                && entity.beltId < factory.cargoTraffic.beltPool.Length)
            {
                BeltComponent belt = factory.cargoTraffic.beltPool[entity.beltId];
                JsonValue b = JsonValue.NewObject();
                // itemsPerSec = speed × 60 / 10; for example, speed 1 gives 6.0 and speed 5 gives
                // 30.0.
                b.Set("itemsPerSec", GameToolFormat.Round(belt.speed * 60.0 / 10.0, 2));
                b.Set("segLength", belt.segLength);
                b.Set("rangeFrom", belt.segIndex);
                // The range is inclusive: segIndex 100 with segLength 10 gives 100 to 109.
                b.Set("rangeTo", belt.segIndex + belt.segLength - 1);
                b.Set("nodeIndex", belt.segIndex + belt.segPivotOffset);
                b.Set("pathId", belt.segPathId);
                // 本传送带所在路径的运载摘要。
                CargoTraffic ct = factory.cargoTraffic;
                // The path summary is written only when segPathId points at a non-null entry
                // inside pathPool; otherwise the belt block has no path keys and no cargoItems.
                if (ct != null && ct.pathPool != null && belt.segPathId > 0
                    && belt.segPathId < ct.pathPool.Length && ct.pathPool[belt.segPathId] != null)
                {
                    CargoPath path = ct.pathPool[belt.segPathId];
                    b.Set("pathCapacity", path.cargoCapacity);
                    b.Set("pathNodeCount", path.belts != null ? path.belts.Count : 0);
                    int pathCargo = 0;
                    if (path.buffer != null)
                    {
                        // Counts buffer positions holding 246. After each hit the loop skips nine
                        // further positions, so a hit and the nine positions after it count once.
                        for (int s = 0; s < path.pathLength; s++)
                        {
                            if (path.buffer[s] == 246) { pathCargo++; s += 9; }
                        }
                    }
                    b.Set("pathCargoCount", pathCargo);
                    // The cargo list keeps at most 8 item kinds.
                    b.Set("cargoItems", CargoItems(path, 8));
                }
                b.Set("outputId", belt.outputId);
                b.Set("backInputId", belt.backInputId);
                b.Set("leftInputId", belt.leftInputId);
                b.Set("rightInputId", belt.rightInputId);
                data.Set("belt", b);
            }

            // 储物箱：按品种汇总（itemId/count）。
            if (entity.storageId > 0 && factory.factoryStorage != null
                && factory.factoryStorage.storagePool != null
                && entity.storageId < factory.factoryStorage.storagePool.Length)
            {
                StorageComponent storage = factory.factoryStorage.storagePool[entity.storageId];
                JsonValue s = JsonValue.NewObject();
                // slots is the raw grid count, empty grids included.
                s.Set("slots", storage.grids != null ? storage.grids.Length : 0);
                s.Set("items", StorageItems(storage, 12));
                int total = 0;
                if (storage.grids != null)
                {
                    // totalCount adds every grid's count without the itemId and count filter that
                    // StorageItems applies, so it is a sum over all grids rather than over the
                    // listed rows.
                    for (int i = 0; i < storage.grids.Length; i++) total += storage.grids[i].count;
                }
                s.Set("totalCount", total);
                data.Set("storage", s);
            }

            // 运输站（星际物流站 / 行星物流站）：无人机、运输船与仓储。
            if (entity.stationId > 0 && factory.transport != null
                && factory.transport.stationPool != null
                && entity.stationId < factory.transport.stationPool.Length)
            {
                StationComponent station = factory.transport.stationPool[entity.stationId];
                JsonValue s = JsonValue.NewObject();
                s.Set("isCollector", station.isCollector);
                s.Set("isStellar", station.isStellar);
                s.Set("warperCount", station.warperCount);
                s.Set("warperMaxCount", station.warperMaxCount);
                s.Set("idleDroneCount", station.idleDroneCount);
                s.Set("workDroneCount", station.workDroneCount);
                s.Set("idleShipCount", station.idleShipCount);
                s.Set("workShipCount", station.workShipCount);
                s.Set("deliveryDrones", station.deliveryDrones);
                s.Set("deliveryShips", station.deliveryShips);
                // warpEnableDist is divided by 40000 and rounded to one decimal; for example,
                // 400000 gives 10.0.
                s.Set("warpEnableDistAu", GameToolFormat.Round(station.warpEnableDist / 40000.0, 1));
                s.Set("energy", station.energy);
                s.Set("energyMax", station.energyMax);
                // charging is true whenever energy is below energyMax, whatever the value of
                // chargeKw.
                s.Set("chargeKw", GameToolFormat.Round(GameToolFormat.Kw(station.energyPerTick), 1));
                s.Set("charging", station.energy < station.energyMax);
                s.Set("storage", StationItems(station, 12));
                data.Set("station", s);
            }
        }

        /// <summary>
        /// Applies the same occupancy checks as Build's lookup but folds every failure into an
        /// empty string, because it only labels a neighbouring entity.
        /// </summary>
        private static string TargetName(PlanetFactory factory, int entityId)
        {
            if (!EntityToolUtil.HasEntity(factory, entityId)) return "";
            EntityData e = factory.entityPool[entityId];
            return e.id == entityId && e.protoId > 0 ? EntityToolUtil.ProtoName(e.protoId) : "";
        }

        /// <summary>仓储按品种汇总，按数量降序截断。</summary>
        private static JsonValue StorageItems(StorageComponent storage, int max)
        {
            JsonValue items = JsonValue.NewArray();
            if (storage == null || storage.grids == null) return items;
            // Grids holding the same item merge into one row, so two grids of item X with 100 and
            // 50 become one row of 150. Rows are then sorted by count, highest first, and cut to
            // max; List.Sort is unstable, so ties may come out in any order.
            Dictionary<int, int> sums = new Dictionary<int, int>();
            for (int i = 0; i < storage.grids.Length; i++)
            {
                StorageComponent.GRID g = storage.grids[i];
                // Grids with a non-positive itemId or count add nothing.
                if (g.itemId <= 0 || g.count <= 0) continue;
                int prev;
                sums.TryGetValue(g.itemId, out prev);
                sums[g.itemId] = prev + g.count;
            }
            List<KeyValuePair<int, int>> list = new List<KeyValuePair<int, int>>(sums);
            list.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return b.Value.CompareTo(a.Value); });
            for (int i = 0; i < list.Count && i < max; i++)
            {
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", list[i].Key);
                row.Set("name", EntityToolUtil.ProtoName(list[i].Key));
                row.Set("iconTag", GameToolFormat.ItemIconTag(list[i].Key));
                row.Set("count", list[i].Value);
                items.Add(row);
            }
            return items;
        }

        /// <summary>
        /// Unlike StorageItems, stores are not merged by itemId: each store with itemId &gt; 0
        /// becomes its own row, even at count 0. Rows are sorted by count, highest first, and cut
        /// to max.
        /// </summary>
        private static JsonValue StationItems(StationComponent station, int max)
        {
            JsonValue items = JsonValue.NewArray();
            if (station == null || station.storage == null) return items;
            List<StationStore> stores = new List<StationStore>();
            for (int i = 0; i < station.storage.Length; i++)
            {
                StationStore st = station.storage[i];
                if (st.itemId > 0) stores.Add(st);
            }
            stores.Sort(delegate(StationStore a, StationStore b) { return b.count.CompareTo(a.count); });
            for (int i = 0; i < stores.Count && i < max; i++)
            {
                StationStore st = stores[i];
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", st.itemId);
                row.Set("name", EntityToolUtil.ProtoName(st.itemId));
                row.Set("iconTag", GameToolFormat.ItemIconTag(st.itemId));
                row.Set("count", st.count);
                // The store's inc value goes out under the key inTransit.
                row.Set("inTransit", st.inc);
                row.Set("max", st.max);
                row.Set("localOrder", st.localOrder);
                row.Set("remoteOrder", st.remoteOrder);
                row.Set("localLogic", st.localLogic.ToString());
                row.Set("remoteLogic", st.remoteLogic.ToString());
                items.Add(row);
            }
            return items;
        }

        // 路径运载聚合：遍历 path.buffer，按货物标记取出货物并按品种汇总。
        private static JsonValue CargoItems(CargoPath path, int max)
        {
            JsonValue items = JsonValue.NewArray();
            // Returns an empty array when the path, its buffer or its cargo container is missing.
            if (path == null || path.buffer == null || path.cargoContainer == null) return items;
            Dictionary<int, int> sums = new Dictionary<int, int>();
            for (int i = 0; i < path.pathLength; i++)
            {
                int b = path.buffer[i];
                if (b != 246) continue;
                // b is always 246 here, so 250 - b is 4 and cargoContainerIndex is i + 4.
                int cargoContainerIndex = i + (250 - b);
                // All four positions read next must lie below pathLength; a hit too close to the
                // end is skipped.
                if (cargoContainerIndex + 4 >= path.pathLength) continue;
                // The four positions after cargoContainerIndex each lose 1 and act as base-100
                // digits, lowest first: values 6, 2, 1, 1 give 5 + 1 × 100 = 105.
                int cargoIndex = path.buffer[cargoContainerIndex + 1] - 1
                    + (path.buffer[cargoContainerIndex + 2] - 1) * 100
                    + (path.buffer[cargoContainerIndex + 3] - 1) * 10000
                    + (path.buffer[cargoContainerIndex + 4] - 1) * 1000000;
                // An index outside cargoPool, or cargo with item 0 or less, is skipped without the
                // nine-position jump, so the scan resumes at the next position.
                if (cargoIndex < 0 || cargoIndex >= path.cargoContainer.cargoPool.Length) continue;
                Cargo c = path.cargoContainer.cargoPool[cargoIndex];
                if (c.item <= 0) continue;
                int prev;
                sums.TryGetValue(c.item, out prev);
                // Each cargo adds its stack value to the item's sum, not 1.
                sums[c.item] = prev + c.stack;
                i += 9; // 跳过本件整槽，避免同一件重复计数
            }
            List<KeyValuePair<int, int>> list = new List<KeyValuePair<int, int>>(sums);
            list.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return b.Value.CompareTo(a.Value); });
            for (int i = 0; i < list.Count && i < max; i++)
            {
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", list[i].Key);
                row.Set("name", EntityToolUtil.ProtoName(list[i].Key));
                row.Set("iconTag", GameToolFormat.ItemIconTag(list[i].Key));
                row.Set("count", list[i].Value);
                items.Add(row);
            }
            return items;
        }

        // ------------------------------------------------------------------
        // 组件池（复杂建筑的内部状态）
        // 各类型的具体字段不固定，逐个枚举公有字段、数值化输出。
        // ------------------------------------------------------------------

        private static void AppendComponents(JsonValue data, PlanetFactory factory, EntityData e)
        {
            // These component kinds are dumped generically. Each subsystem is checked for null
            // before its pools are passed on, and AddComponent does the per-id bounds check.
            JsonValue comps = JsonValue.NewObject();
            FactorySystem fs = factory.factorySystem;
            CargoTraffic ct = factory.cargoTraffic;
            FactoryStorage fstore = factory.factoryStorage;
            PlanetTransport transport = factory.transport;
            PowerSystem power = factory.powerSystem;
            DigitalSystem digital = factory.digitalSystem;

            if (fs != null)
            {
                AddComponent(comps, "fractionator", e.fractionatorId, fs.fractionatorPool);
                AddComponent(comps, "ejector", e.ejectorId, fs.ejectorPool);
                AddComponent(comps, "silo", e.siloId, fs.siloPool);
                AddComponent(comps, "lab", e.labId, fs.labPool);
            }
            if (ct != null)
            {
                AddComponent(comps, "splitter", e.splitterId, ct.splitterPool);
                AddComponent(comps, "monitor", e.monitorId, ct.monitorPool);
                AddComponent(comps, "spraycoater", e.spraycoaterId, ct.spraycoaterPool);
                AddComponent(comps, "piler", e.pilerId, ct.pilerPool);
            }
            if (fstore != null)
            {
                AddComponent(comps, "tank", e.tankId, fstore.tankPool);
            }
            if (transport != null)
            {
                AddComponent(comps, "dispenser", e.dispenserId, transport.dispenserPool);
            }
            if (power != null)
            {
                AddComponent(comps, "power_consumer", e.powerConId, power.consumerPool);
                AddComponent(comps, "power_generator", e.powerGenId, power.genPool);
                AddComponent(comps, "power_accumulator", e.powerAccId, power.accPool);
                AddComponent(comps, "power_exchanger", e.powerExcId, power.excPool);
                AddComponent(comps, "power_node", e.powerNodeId, power.nodePool);
            }
            if (digital != null)
            {
                AddComponent(comps, "speaker", e.speakerId, digital.speakerPool);
            }
            DefenseSystem defense = factory.defenseSystem;
            if (defense != null)
            {
                // Defense pools sit inside containers, and their buffer arrays are passed; a null
                // container passes null, which AddComponent ignores.
                AddComponent(comps, "turret", e.turretId, defense.turrets != null ? defense.turrets.buffer : null);
                AddComponent(comps, "beacon", e.beaconId, defense.beacons != null ? defense.beacons.buffer : null);
                AddComponent(comps, "field_generator", e.fieldGenId, defense.fieldGenerators != null ? defense.fieldGenerators.buffer : null);
                AddComponent(comps, "battle_base", e.battleBaseId, defense.battleBases != null ? defense.battleBases.buffer : null);
            }

            // The components key is left out entirely when the entity has none of these
            // components.
            if (comps.Count > 0) data.Set("components", comps);
        }

        /// <summary>
        /// Accepting System.Array lets one method take every typed pool. For struct pools GetValue
        /// returns a boxed copy, so the dump is a snapshot, and each kind lands under its own key
        /// in parent.
        /// </summary>
        private static void AddComponent(JsonValue parent, string kind, int id, Array pool)
        {
            // An id of 0 means the entity has no component of that kind; negative or out-of-range
            // ids and null pools also return without adding anything.
            if (id <= 0 || pool == null || id >= pool.Length) return;
            object raw = pool.GetValue(id);
            if (raw == null) return;
            JsonValue comp = JsonValue.NewObject();
            comp.Set("kind", kind);
            comp.Set("poolId", id);
            comp.Set("fields", DumpPublicFields(raw));
            parent.Set(kind, comp);
        }

        /// <summary>枚举组件的公有字段。只输出数值/布尔/字符串/枚举与小数值数组，其余跳过。</summary>
        private static JsonValue DumpPublicFields(object component)
        {
            JsonValue fields = JsonValue.NewObject();
            Type type = component.GetType();
            // GetFields guarantees no order, so which fields survive the 30-field cap is not
            // fixed.
            FieldInfo[] all = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            int count = 0;
            foreach (FieldInfo f in all)
            {
                // count rises only for fields actually written. Skipped fields and the _length
                // entries of arrays do not count, so the object can hold more than 30 keys.
                if (count >= 30) break; // 单实体上限，防止超大组件撑爆上下文
                object v;
                // A field whose read throws is skipped instead of failing the whole dump.
                try { v = f.GetValue(component); } catch { continue; }
                if (v == null) continue;
                Type ft = v.GetType();
                // Tests run in order. A boxed enum does not match the int test, so enums reach the
                // IsEnum branch and are written by name; short and byte widen to int, and float
                // and double are rounded to 3 decimals.
                if (v is bool) { fields.Set(f.Name, (bool)v); count++; }
                else if (v is int) { fields.Set(f.Name, (int)v); count++; }
                else if (v is long) { fields.Set(f.Name, (long)v); count++; }
                else if (v is short) { fields.Set(f.Name, (int)(short)v); count++; }
                else if (v is byte) { fields.Set(f.Name, (int)(byte)v); count++; }
                else if (v is float) { fields.Set(f.Name, GameToolFormat.Round((float)v, 3)); count++; }
                else if (v is double) { fields.Set(f.Name, GameToolFormat.Round((double)v, 3)); count++; }
                else if (v is string) { fields.Set(f.Name, (string)v); count++; }
                else if (ft.IsEnum) { fields.Set(f.Name, v.ToString()); count++; }
                else if (v is Array arr)
                {
                    // 小数组直接给出全部元素
                    fields.Set(f.Name + "_length", arr.Length);
                    // Only one-dimensional int, short, byte or float arrays of at most 12 elements
                    // get their values, joined with commas in invariant culture: a float[] of 1.5
                    // and 2 becomes "1.5,2". Every other array keeps only its length.
                    if (arr.Length <= 12 && arr.Rank == 1 && (arr is int[] || arr is short[] || arr is byte[] || arr is float[]))
                    {
                        System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
                        foreach (object o in arr) items.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
                        fields.Set(f.Name, string.Join(",", items));
                        count++;
                    }
                }
            }
            return fields;
        }

        /// <summary>
        /// Returns 0 when there is no power system or pool, or when the consumer id is 0 or out of
        /// range; otherwise returns the networkId stored on that consumer.
        /// </summary>
        private static int ConsumerNetworkId(PlanetFactory factory, EntityData entity)
        {
            PowerSystem ps = factory != null ? factory.powerSystem : null;
            if (ps == null || ps.consumerPool == null || entity.powerConId <= 0 || entity.powerConId >= ps.consumerPool.Length)
            {
                return 0;
            }
            return ps.consumerPool[entity.powerConId].networkId;
        }

        /// <summary>
        /// Three outcomes: -1 for an invalid network id, 100 when the network is null or requires
        /// no energy, and otherwise served over required as a percentage to one decimal, so 450
        /// served of 500 required gives 90.0.
        /// </summary>
        private static double NetworkSatisfactionPct(PlanetFactory factory, int networkId)
        {
            PowerSystem ps = factory != null ? factory.powerSystem : null;
            if (ps == null || ps.netPool == null || networkId <= 0 || networkId >= ps.netPool.Length)
            {
                return -1;
            }
            PowerNetwork net = ps.netPool[networkId];
            if (net == null || net.energyRequired <= 0) return 100.0;
            return GameToolFormat.Round(net.energyServed * 100.0 / net.energyRequired, 1);
        }

        /// <summary>
        /// Builds the summary line from values already in data, so it must run after every Append
        /// step; missing keys fall back to the defaults given here. It appends the recipe name when
        /// present, the power demand when requiredKw is positive, and a warning when stale is set.
        /// </summary>
        private static string BuildDisplay(JsonValue data)
        {
            string name = data["protoName"].AsString("建筑");
            string category = data["category"].AsString("other");
            string line = name + "（id " + data["entityId"].AsInt(0) + "，" + category + "）";
            JsonValue assembler = data["assembler"];
            if (assembler != null && assembler.IsObject)
            {
                string recipe = assembler["recipeName"].AsString("");
                if (!string.IsNullOrEmpty(recipe)) line += " · 配方 " + recipe;
            }
            JsonValue power = data["power"];
            if (power != null && power.IsObject)
            {
                double req = power["requiredKw"].AsDouble(0);
                if (req > 0) line += " · 需电 " + GameToolFormat.PowerDisplay(req);
            }
            if (data["stale"].AsBool(false)) line += " · ⚠ id 已回收";
            return line;
        }
    }

    /// <summary>按条件列出实体（按品种 / 按配方）。只给定位所需的最小集：id、品种、位置、配方。</summary>
    internal sealed class EntitiesTool : IGameToolHandler
    {
        public string Name { get { return "game_get_entities"; } }
        public int TimeoutMs { get { return 10000; } }

        private const int MaxLimit = 200;

        public IGameToolJob Start(JsonValue args)
        {
            PlanetData planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");

            // A negative offset becomes 0. A limit of 0 or less becomes 25, and anything above
            // MaxLimit is cut to 200.
            int offset = Math.Max(0, args["offset"].AsInt(0));
            int limit = args["limit"].AsInt(25);
            if (limit <= 0) limit = 25;
            if (limit > MaxLimit) limit = MaxLimit;

            int protoId = args["protoId"].AsInt(0);
            int recipeId = args["recipeId"].AsInt(0);
            string protoName = args["protoName"].AsString("");
            // Trimming keeps surrounding spaces from blocking the substring match below.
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
            // Only slots below entityCursor are scanned, also capped by the array length, and slot
            // 0 is skipped.
            int poolLength = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (int i = 1; i < poolLength; i++)
            {
                EntityData e = factory.entityPool[i];
                // Filters combine with AND: vacant slots drop out first, then protoId, then a
                // case-insensitive substring of the display name, then recipe.
                if (e.id != i || e.protoId <= 0) continue;
                if (protoId > 0 && e.protoId != protoId) continue;
                if (!string.IsNullOrEmpty(protoName) && EntityToolUtil.ProtoName(e.protoId).IndexOf(protoName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (recipeId > 0)
                {
                    // With a recipe filter set, entities without a valid assembler entry never
                    // match.
                    if (e.assemblerId <= 0 || fs == null || fs.assemblerPool == null
                        || e.assemblerId >= fs.assemblerPool.Length || fs.assemblerPool[e.assemblerId].recipeId != recipeId) continue;
                }
                matched.Add(i);
            }

            int total = matched.Count;
            // Paging example: with total 60, offset 25 and limit 25 the page holds matches 25 to
            // 49, end is 50, hasMore is true and NextOffset is 50. Offset 50 gives matches 50 to
            // 59 and NextOffset -1, and an offset at or past total gives no rows while total still
            // counts every match.
            int end = Math.Min(total, offset + limit);
            JsonValue rows = JsonValue.NewArray();
            for (int k = offset; k < end; k++)
            {
                int entityId = matched[k];
                // Each row is read again from the pool by its matched id and carries only the
                // fields needed to locate the building, plus the recipe for assemblers.
                EntityData e = factory.entityPool[entityId];
                JsonValue row = JsonValue.NewObject();
                row.Set("id", entityId);
                row.Set("protoId", (int)e.protoId);
                row.Set("protoName", EntityToolUtil.ProtoName(e.protoId));
                row.Set("iconTag", GameToolFormat.ItemIconTag(e.protoId));
                row.Set("category", EntityToolUtil.Category(e));
                row.Set("pos", EntityToolUtil.Vec3(e.pos));
                row.Set("yaw", GameToolFormat.Round(e.rot.eulerAngles.y, 1));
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
            // Truncated and NextOffset follow the same end < total test as hasMore, so a caller
            // can resume from end.
            return new GameToolJobResult { Data = data, Truncated = end < total, NextOffset = end < total ? end : -1 };
        }
    }
}
