/*
 * Builds a JSON description of one placed building, or of up to ten at once, on a resolved planet.
 * Start parses and checks every argument synchronously, then hands the real work to a OneShotJob;
 * the batch path runs BuildData once per id through BuildMany. BuildData first rejects unloaded
 * factories, unknown ids and empty slots, then writes common facts and per-category blocks gated
 * by Wants, optionally adds a reflection dump of every component pool the entity points into, and
 * finally derives a one-line display string from the finished object. Helper methods turn storage
 * grids, station stores and belt path bytes into sorted top-N item lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools {
    /// <summary>
    /// Stateless handler: every builder is static and all input arrives through the args object, so
    /// one instance can serve any number of calls.
    /// </summary>
    internal sealed class EntityTool : IGameToolHandler {
        /// <summary>
        /// Default filter for batch requests. Wants only matches null, "all" or an exact section
        /// name, and no section is called "core", so with this set batch entries carry the common
        /// fields but no category blocks and no components unless the caller passes fields.
        /// </summary>
        private static readonly HashSet<string> CoreFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "core" };
        /// <summary>
        /// Applied after ParseEntityIds has dropped duplicates and non-positive ids, so "1,1,1,…"
        /// with more than ten copies of the same id still passes.
        /// </summary>
        private const int MaxBatch = 10;

        public string Name { get { return "game_get_entity"; } }
        public int TimeoutMs { get { return 6000; } }

        /// <summary>
        /// All argument errors are thrown here as ArgumentException, before any job exists; the job
        /// delegates only read game state.
        /// </summary>
        public IGameToolJob Start(JsonValue args) {
            var planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");
            var fields = ParseFields(args);
            // Zero means no stale check. In batch mode the same expected proto id is compared
            // against every entity in the list.
            int expectProtoId = args["expectProtoId"].AsInt(0);

            // entityIds 批量分支：一次最多 10 个，每个走完整单体路径，顶层按数组返回
            List<int> entityIds = ParseEntityIds(args);
            // entityIds wins over entityId. If entityIds is absent, or holds no usable positive
            // id, ParseEntityIds returns null and the request falls through to the single-id path.
            if (entityIds != null) {
                if (entityIds.Count > MaxBatch) throw new ArgumentException("entityIds 一次最多 " + MaxBatch.ToString(CultureInfo.InvariantCulture) + " 个");
                // The ?? matters: a null fields value would make Wants return true for every
                // section, which in batch mode would mean full detail for up to ten buildings.
                return new OneShotJob(delegate { return BuildMany(planet, entityIds, expectProtoId, fields ?? CoreFields); });
            }
            // Single mode keeps fields as parsed, so a missing or empty fields argument means
            // every section, components included.
            int entityId = args["entityId"].AsInt(0);
            if (entityId <= 0) throw new ArgumentException("entityId 必须是正整数，或传 entityIds[]");
            return new OneShotJob(delegate {
                return new GameToolJobResult {
                    Data = BuildData(planet, entityId, expectProtoId, fields),
                };
            });
        }

        /// <summary>
        /// Three early returns each give available=false with a reason code, in a fixed order:
        /// factory before id lookup, because entityPool cannot be indexed when the factory is not
        /// loaded. Only a live entity reaches the detail and display steps.
        /// </summary>
        private static JsonValue BuildData(PlanetData planet, int entityId, int expectProtoId, HashSet<string> fields) {
            var data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            data.Set("entityId", entityId);
            var factory = planet.factory;
            if (factory == null || factory.entityPool == null) {
                data.Set("available", false);
                data.Set("reason", "factory_not_loaded");
                data.Set("display", "该行星的工厂尚未加载（远程行星只能看矿脉）");
                return data;
            }
            if (!EntityToolUtil.HasEntity(factory, entityId)) {
                data.Set("available", false);
                data.Set("reason", "not_found");
                data.Set("display", "没有这个 id 的建筑");
                return data;
            }
            EntityData entity = factory.entityPool[entityId];
            // A slot whose stored id differs from the requested one, or whose protoId is not
            // positive, counts as empty even though the index lies in range.
            if (entity.id != entityId || entity.protoId <= 0) {
                data.Set("available", false);
                data.Set("reason", "empty_slot");
                data.Set("display", "该 id 目前没有建筑（可能已被拆除）");
                return data;
            }

            data.Set("available", true);
            data.Set("protoId", (int)entity.protoId);
            data.Set("protoName", EntityToolUtil.ProtoName(entity.protoId));
            data.Set("iconTag", GameToolFormat.ItemIconTag(entity.protoId));
            data.Set("category", EntityToolUtil.Category(entity));
            GameToolFormat.SetLocation(data, planet, entity.pos, "location");
            data.Set("yaw", GameToolFormat.Round(entity.rot.eulerAngles.y, 1));
            data.Set("power", EntityToolUtil.PowerOf(factory, entity));
            // A mismatch does not stop the read; the result is still filled in and only marked
            // stale, which BuildDisplay then shows as a warning.
            if (expectProtoId > 0 && expectProtoId != entity.protoId) {
                data.Set("stale", true);
                data.Set("expectProtoId", expectProtoId);
            }

            // Must run before BuildDisplay, which reads the assembler recipe name back out of
            // data.
            AppendCategoryDetail(data, factory, entity, fields);
            if (Wants(fields, "components")) AppendComponents(data, factory, entity);
            data.Set("display", BuildDisplay(data));
            return data;
        }

        /// <summary>
        /// Each id is built independently, so missing or empty ids show up as available=false
        /// entries in place; count is the number of requested ids, not the number found.
        /// </summary>
        private static GameToolJobResult BuildMany(PlanetData planet, List<int> entityIds, int expectProtoId, HashSet<string> fields) {
            var entities = JsonValue.NewArray();
            for (int i = 0; i < entityIds.Count; i++) {
                entities.Add(BuildData(planet, entityIds[i], expectProtoId, fields));
            }
            var data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            data.Set("count", entityIds.Count);
            data.Set("entities", entities);
            data.Set("display", "已读取 " + entityIds.Count.ToString(CultureInfo.InvariantCulture) + " 个建筑（批量默认只含核心字段，可用 fields 展开）");
            return new GameToolJobResult { Data = data };
        }

        /// <summary>
        /// Returns a case-insensitive set of trimmed section names, or null when nothing usable was
        /// given. A string is split on commas, semicolons and spaces, so "assembler; power  belt"
        /// yields three names. Array items that come back null or blank are skipped.
        /// </summary>
        private static HashSet<string> ParseFields(JsonValue args) {
            var raw = args["fields"];
            if (raw == null || raw.IsNull) return null;
            if (!raw.IsArray && !raw.IsString) throw new ArgumentException("fields 必须是字符串或字符串数组");
            var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (raw.IsArray) {
                for (int i = 0; i < raw.Count; i++) {
                    string item = raw[i].AsString(null);
                    if (!string.IsNullOrWhiteSpace(item)) fields.Add(item.Trim());
                }
            } else {
                string text = raw.AsString(null);
                if (!string.IsNullOrWhiteSpace(text)) {
                    foreach (string part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                        fields.Add(part.Trim());
                    }
                }
            }
            // An empty set becomes null, so fields="" behaves like no fields argument at all.
            return fields.Count > 0 ? fields : null;
        }

        /// <summary>
        /// Keeps the first occurrence of each positive id in input order; non-positive values and
        /// unparsable string parts are dropped silently. Example: "5, 7;5 x -3" gives [5, 7]. An
        /// empty result returns null so the caller falls back to entityId.
        /// </summary>
        private static List<int> ParseEntityIds(JsonValue args) {
            var raw = args["entityIds"];
            if (raw == null || raw.IsNull) return null;
            if (!raw.IsArray && !raw.IsString) throw new ArgumentException("entityIds 必须是整数数组或逗号分隔字符串");
            var ids = new List<int>();
            if (raw.IsArray) {
                for (int i = 0; i < raw.Count; i++) {
                    int id = raw[i].AsInt(0);
                    if (id > 0 && !ids.Contains(id)) ids.Add(id);
                }
            } else {
                string text = raw.AsString(null);
                if (!string.IsNullOrWhiteSpace(text)) {
                    foreach (string part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                        int id;
                        if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0 && !ids.Contains(id)) ids.Add(id);
                    }
                }
            }
            return ids.Count > 0 ? ids : null;
        }

        /// <summary>
        /// Null means every section, "all" means every section, otherwise the section name must be
        /// in the set; matching ignores case because the set was built with OrdinalIgnoreCase.
        /// </summary>
        private static bool Wants(HashSet<string> fields, string section) {
            return fields == null || fields.Contains("all") || fields.Contains(section);
        }

        /// <summary>
        /// Each block is independent and needs its section wanted, a positive component id on the
        /// entity, and that id inside the pool's bounds; a zero id means the entity has no such
        /// component.
        /// </summary>
        private static void AppendCategoryDetail(JsonValue data, PlanetFactory factory, EntityData entity, HashSet<string> fields) {
            var fs = factory.factorySystem;

            // 组装机状态
            if (Wants(fields, "assembler") && entity.assemblerId > 0 && fs != null && fs.assemblerPool != null && entity.assemblerId < fs.assemblerPool.Length) {
                AssemblerComponent asm = fs.assemblerPool[entity.assemblerId];
                var box = JsonValue.NewObject();
                box.Set("recipeId", asm.recipeId);
                box.Set("recipeName", EntityToolUtil.RecipeName(asm.recipeId));
                box.Set("recipeSeconds", EntityToolUtil.RecipeSeconds(asm.recipeId));
                // The raw speed is divided by 10000, so speed 20000 is reported as 2.
                box.Set("speedMultiplier", GameToolFormat.Round(asm.speed / 10000.0, 2));
                double seconds = EntityToolUtil.RecipeSeconds(asm.recipeId);
                // As arithmetic, RecipeSeconds 2 at speed 20000 gives 60 / 2 * 2 = 60. A
                // recipe of zero or unknown seconds yields 0 instead of dividing by zero.
                box.Set("craftsPerMin", seconds > 0 ? GameToolFormat.Round(60.0 / seconds * (asm.speed / 10000.0), 2) : 0.0);
                box.Set("cycleCount", asm.cycleCount);
                box.Set("extraCycleCount", asm.extraCycleCount);
                box.Set("working", asm.time > 0);
                box.Set("replicating", asm.replicating);
                box.Set("extraSpeed", asm.extraSpeed);
                // With speedOverride > 0 the bonus is 1 + extraSpeed × 0.1 / speedOverride; for
                // example extraSpeed 2000 and speedOverride 10000 give 1 + 200/10000 = 1.02. With
                // speedOverride 0 the bonus stays 1.
                double bonus = asm.speedOverride > 0 ? 1 + (double)asm.extraSpeed * 0.1 / asm.speedOverride : 1;
                double cpm = seconds > 0 ? 60.0 / seconds * (asm.speed / 10000.0) : 0;
                // Only a replicating assembler reports output; otherwise productPerMin is 0
                // whatever the recipe rate is.
                box.Set("productPerMin", asm.replicating ? GameToolFormat.Round(cpm * bonus, 2) : 0.0);
                box.Set("forceAccMode", asm.forceAccMode);

                // Recipe zero or a missing recipe table leaves inputs and outputs as empty arrays.
                RecipeProto recipe = asm.recipeId > 0 && LDB.recipes != null ? LDB.recipes.Select(asm.recipeId) : null;
                var inputs = JsonValue.NewArray();
                bool missing = false;
                if (recipe != null && recipe.Items != null) {
                    for (int i = 0; i < recipe.Items.Length; i++) {
                        int itemId = recipe.Items[i];
                        if (itemId <= 0) continue;
                        var slot = JsonValue.NewObject();
                        slot.Set("itemId", itemId);
                        slot.Set("name", EntityToolUtil.ProtoName(itemId));
                        slot.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                        // served, needs and incServed are read at the same index as recipe.Items;
                        // when any of those arrays is missing or shorter, the slot reports 0
                        // rather than throwing.
                        int served = asm.served != null && i < asm.served.Length ? asm.served[i] : 0;
                        int needs = asm.needs != null && i < asm.needs.Length ? asm.needs[i] : 0;
                        int inc = asm.incServed != null && i < asm.incServed.Length ? asm.incServed[i] : 0;
                        slot.Set("count", served);
                        slot.Set("needed", needs);
                        slot.Set("incServed", inc);
                        // One short input slot is enough to flag the machine as missing input for
                        // the status below.
                        if (served < needs) missing = true;
                        inputs.Add(slot);
                    }
                }
                box.Set("inputs", inputs);

                var outputs = JsonValue.NewArray();
                if (recipe != null && recipe.Results != null) {
                    for (int i = 0; i < recipe.Results.Length; i++) {
                        int itemId = recipe.Results[i];
                        if (itemId <= 0) continue;
                        var slot = JsonValue.NewObject();
                        slot.Set("itemId", itemId);
                        slot.Set("name", EntityToolUtil.ProtoName(itemId));
                        slot.Set("iconTag", GameToolFormat.ItemIconTag(itemId));
                        slot.Set("count", asm.produced != null && i < asm.produced.Length ? asm.produced[i] : 0);
                        outputs.Add(slot);
                    }
                }
                box.Set("outputs", outputs);

                // Satisfaction is -1 when the entity has no consumer or network. Status is chosen
                // in priority order: time > 0 is working; else a short input is missing_input;
                // else a known satisfaction under 99 is no_power; else idle. For example time 0,
                // all inputs served, satisfaction 50 gives no_power, while satisfaction -1 gives
                // idle.
                double satisfaction = NetworkSatisfactionPct(factory, ConsumerNetworkId(factory, entity));
                box.Set("powerSatisfactionPct", satisfaction);
                string status;
                if (asm.time > 0) status = "working";
                else if (missing) status = "missing_input";
                else if (satisfaction >= 0 && satisfaction < 99) status = "no_power";
                else status = "idle";
                box.Set("status", status);
                data.Set("assembler", box);
            }

            // 采矿机
            if (Wants(fields, "miner") && entity.minerId > 0 && fs != null && fs.minerPool != null && entity.minerId < fs.minerPool.Length) {
                MinerComponent miner = fs.minerPool[entity.minerId];
                var box = JsonValue.NewObject();
                box.Set("productId", miner.productId);
                box.Set("productName", EntityToolUtil.ProtoName(miner.productId));
                box.Set("productCount", miner.productCount);
                box.Set("period", miner.period);
                // productCount × 3600 / period, rounded to one decimal; productCount 2 with period
                // 7200 gives 1.0. A period of zero yields 0 instead of dividing.
                box.Set("orePerMin", miner.period > 0 ? GameToolFormat.Round((double)miner.productCount * 3600 / miner.period, 1) : 0.0);
                box.Set("veinCount", miner.veinCount);
                box.Set("totalVeinAmount", miner.totalVeinAmount);
                box.Set("workstate", miner.workstate.ToString());
                data.Set("miner", box);
            }

            // 分拣器
            if (Wants(fields, "inserter") && entity.inserterId > 0 && fs != null && fs.inserterPool != null && entity.inserterId < fs.inserterPool.Length) {
                InserterComponent ins = fs.inserterPool[entity.inserterId];
                var box = JsonValue.NewObject();
                box.Set("grade", (int)ins.grade);
                box.Set("bidirectional", ins.bidirectional);
                box.Set("stage", ins.stage.ToString());
                box.Set("filterItemId", ins.filter);
                box.Set("filterItemName", ins.filter > 0 ? EntityToolUtil.ProtoName(ins.filter) : string.Empty);
                box.Set("pickTarget", ins.pickTarget);
                box.Set("insertTarget", ins.insertTarget);
                // A target id of zero, out of range or pointing to an empty slot gives an empty
                // name.
                box.Set("pickTargetName", TargetName(factory, ins.pickTarget));
                box.Set("insertTargetName", TargetName(factory, ins.insertTarget));
                box.Set("handItemId", ins.itemId);
                box.Set("handItemName", ins.itemId > 0 ? EntityToolUtil.ProtoName(ins.itemId) : string.Empty);
                box.Set("handItemCount", (int)ins.itemCount);
                box.Set("handItemInc", (int)ins.itemInc);
                box.Set("stackCount", ins.stackCount);
                box.Set("canStack", ins.canStack);
                box.Set("stackInput", (int)ins.stackInput);
                box.Set("stackOutput", (int)ins.stackOutput);
                box.Set("delay", ins.delay);
                data.Set("inserter", box);
            }

            // 传送带
            var ct = factory.cargoTraffic;
            if (Wants(fields, "belt") && entity.beltId > 0 && ct != null && ct.beltPool != null && entity.beltId < ct.beltPool.Length) {
                BeltComponent belt = ct.beltPool[entity.beltId];
                var box = JsonValue.NewObject();
                // speed × 60 / 10, so a belt speed of 1 is reported as 6.
                box.Set("itemsPerSec", GameToolFormat.Round(belt.speed * 60 / 10.0, 2));
                box.Set("segLength", belt.segLength);
                // The range is inclusive: segIndex 10 and segLength 5 give 10 through 14.
                box.Set("rangeFrom", belt.segIndex);
                box.Set("rangeTo", belt.segIndex + belt.segLength - 1);
                box.Set("nodeIndex", belt.segIndex + belt.segPivotOffset);
                box.Set("pathId", belt.segPathId);
                CargoTraffic traffic = factory.cargoTraffic;
                // Path id 0 is treated as no path; the path fields are left out when the id is out
                // of range or its slot is null.
                if (traffic != null && traffic.pathPool != null && belt.segPathId > 0 && belt.segPathId < traffic.pathPool.Length && traffic.pathPool[belt.segPathId] != null) {
                    CargoPath path = traffic.pathPool[belt.segPathId];
                    box.Set("pathCapacity", path.cargoCapacity);
                    box.Set("pathNodeCount", path.belts != null ? path.belts.Count : 0);
                    int inPath = 0;
                    if (path.buffer != null) {
                        // Counts bytes equal to 246 and, after each hit, skips the following nine
                        // bytes. CargoItems uses the same scan but drops some hits, so its item
                        // totals need not add up to this count.
                        for (int i = 0; i < path.pathLength; i++) {
                            if (path.buffer[i] == 246) {
                                inPath++;
                                i += 9;
                            }
                        }
                    }
                    box.Set("pathCargoCount", inPath);
                    // At most eight item kinds, largest stack total first.
                    box.Set("cargoItems", CargoItems(path, 8));
                }
                box.Set("outputId", belt.outputId);
                box.Set("backInputId", belt.backInputId);
                box.Set("leftInputId", belt.leftInputId);
                box.Set("rightInputId", belt.rightInputId);
                data.Set("belt", box);
            }

            // 储物箱
            if (Wants(fields, "storage") && entity.storageId > 0 && factory.factoryStorage != null && factory.factoryStorage.storagePool != null && entity.storageId < factory.factoryStorage.storagePool.Length) {
                StorageComponent storage = factory.factoryStorage.storagePool[entity.storageId];
                var box = JsonValue.NewObject();
                box.Set("slots", storage.grids != null ? storage.grids.Length : 0);
                box.Set("items", StorageItems(storage, 12));
                int total = 0;
                // Sums every grid's count without the itemId filter that StorageItems applies, so
                // totalCount can differ from the sum of the listed items as well as include kinds
                // beyond the twelve listed.
                if (storage.grids != null) for (int i = 0; i < storage.grids.Length; i++) total += storage.grids[i].count;
                box.Set("totalCount", total);
                data.Set("storage", box);
            }

            // 物流站
            if (Wants(fields, "station") && entity.stationId > 0 && factory.transport != null && factory.transport.stationPool != null && entity.stationId < factory.transport.stationPool.Length) {
                StationComponent station = factory.transport.stationPool[entity.stationId];
                var box = JsonValue.NewObject();
                box.Set("isCollector", station.isCollector);
                box.Set("isStellar", station.isStellar);
                box.Set("warperCount", station.warperCount);
                box.Set("warperMaxCount", station.warperMaxCount);
                box.Set("idleDroneCount", station.idleDroneCount);
                box.Set("workDroneCount", station.workDroneCount);
                box.Set("idleShipCount", station.idleShipCount);
                box.Set("workShipCount", station.workShipCount);
                box.Set("deliveryDrones", station.deliveryDrones);
                box.Set("deliveryShips", station.deliveryShips);
                // The raw distance is divided by 40000 and rounded to one decimal.
                box.Set("warpEnableDistAu", GameToolFormat.Round(station.warpEnableDist / 40000.0, 1));
                box.Set("energy", station.energy);
                box.Set("energyMax", station.energyMax);
                box.Set("chargeKw", GameToolFormat.Round(GameToolFormat.Kw(station.energyPerTick), 1));
                // True whenever stored energy is below the maximum, whether or not anything is
                // flowing in.
                box.Set("charging", station.energy < station.energyMax);
                box.Set("storage", StationItems(station, 12));
                data.Set("station", box);
            }
        }

        // ---------- 通用字段 ----------

        private static string TargetName(PlanetFactory factory, int entityId) {
            // Uses the same live-slot test as BuildData, so recycled ids resolve to an empty name
            // instead of a stale one.
            if (!EntityToolUtil.HasEntity(factory, entityId)) return string.Empty;
            EntityData e = factory.entityPool[entityId];
            if (e.id != entityId || e.protoId <= 0) return string.Empty;
            return EntityToolUtil.ProtoName(e.protoId);
        }

        /// <summary>
        /// Merges grids holding the same item, sorts by total descending and returns at most max
        /// entries. Grids (A,30), (B,50), (A,40) give A 70 then B 50. List.Sort is not stable, so
        /// equal totals can come out in either order.
        /// </summary>
        private static JsonValue StorageItems(StorageComponent storage, int max) {
            var list = JsonValue.NewArray();
            if (storage == null || storage.grids == null) return list;
            var totals = new Dictionary<int, int>();
            for (int i = 0; i < storage.grids.Length; i++) {
                StorageComponent.GRID grid = storage.grids[i];
                if (grid.itemId <= 0 || grid.count <= 0) continue;
                int current;
                totals.TryGetValue(grid.itemId, out current);
                totals[grid.itemId] = current + grid.count;
            }
            var ordered = new List<KeyValuePair<int, int>>(totals);
            ordered.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return b.Value.CompareTo(a.Value); });
            for (int i = 0; i < ordered.Count && i < max; i++) {
                var item = JsonValue.NewObject();
                item.Set("itemId", ordered[i].Key);
                item.Set("name", EntityToolUtil.ProtoName(ordered[i].Key));
                item.Set("iconTag", GameToolFormat.ItemIconTag(ordered[i].Key));
                item.Set("count", ordered[i].Value);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Stores are not merged; any store with a positive itemId is listed, even at count 0,
        /// largest count first, up to max.
        /// </summary>
        private static JsonValue StationItems(StationComponent station, int max) {
            var list = JsonValue.NewArray();
            if (station == null || station.storage == null) return list;
            var filled = new List<StationStore>();
            for (int i = 0; i < station.storage.Length; i++) {
                StationStore store = station.storage[i];
                if (store.itemId > 0) filled.Add(store);
            }
            filled.Sort(delegate(StationStore a, StationStore b) { return b.count.CompareTo(a.count); });
            for (int i = 0; i < filled.Count && i < max; i++) {
                StationStore store = filled[i];
                var item = JsonValue.NewObject();
                item.Set("itemId", store.itemId);
                item.Set("name", EntityToolUtil.ProtoName(store.itemId));
                item.Set("iconTag", GameToolFormat.ItemIconTag(store.itemId));
                item.Set("count", store.count);
                // inTransit is the sum of the local and remote order counts for that store.
                item.Set("inTransit", store.localOrder + store.remoteOrder);
                item.Set("max", store.max);
                item.Set("localOrder", store.localOrder);
                item.Set("remoteOrder", store.remoteOrder);
                item.Set("localLogic", store.localLogic.ToString());
                item.Set("remoteLogic", store.remoteLogic.ToString());
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Scans the path buffer like the count in the belt block, but decodes an id from each hit.
        /// For a byte of 246 at i, index is i + 4, and the four bytes after index are each reduced
        /// by 1 and read as base-100 digits, lowest first: bytes 2,1,1,1 give cargo id 1 and bytes
        /// 1,2,1,1 give 100. Stacks are summed per item, then the top max items are returned,
        /// largest first.
        /// </summary>
        private static JsonValue CargoItems(CargoPath path, int max) {
            var list = JsonValue.NewArray();
            if (path == null || path.buffer == null || path.cargoContainer == null) return list;
            var totals = new Dictionary<int, int>();
            for (int i = 0; i < path.pathLength; i++) {
                if (path.buffer[i] != 246) continue;
                int index = i + (250 - path.buffer[i]);
                // Hits too close to the end to hold four id bytes are skipped, and the loop moves
                // on by a single byte instead of nine.
                if (index + 4 >= path.pathLength) continue;
                int cargoId = path.buffer[index + 1] - 1 + (path.buffer[index + 2] - 1) * 100 + (path.buffer[index + 3] - 1) * 10000 + (path.buffer[index + 4] - 1) * 1000000;
                // An id outside cargoPool is ignored rather than indexed.
                if (cargoId < 0 || cargoId >= path.cargoContainer.cargoPool.Length) continue;
                Cargo cargo = path.cargoContainer.cargoPool[cargoId];
                if (cargo.item <= 0) continue;
                int current;
                totals.TryGetValue(cargo.item, out current);
                totals[cargo.item] = current + cargo.stack;
                // Only an accepted hit skips the next nine bytes; rejected hits advance one byte,
                // so their neighbours are scanned again.
                i += 9;
            }
            var ordered = new List<KeyValuePair<int, int>>(totals);
            ordered.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b) { return b.Value.CompareTo(a.Value); });
            for (int i = 0; i < ordered.Count && i < max; i++) {
                var item = JsonValue.NewObject();
                item.Set("itemId", ordered[i].Key);
                item.Set("name", EntityToolUtil.ProtoName(ordered[i].Key));
                item.Set("iconTag", GameToolFormat.ItemIconTag(ordered[i].Key));
                item.Set("count", ordered[i].Value);
                list.Add(item);
            }
            return list;
        }

        /// <summary>components 全量：按实体引用的各组件池取出组件，反射输出其公有字段。</summary>
        private static void AppendComponents(JsonValue data, PlanetFactory factory, EntityData e) {
            // Every subsystem is null-checked before its pools are read; defense pools are passed
            // as their buffer arrays, and a missing container gives a null pool that AddComponent
            // ignores.
            var box = JsonValue.NewObject();
            FactorySystem fs = factory.factorySystem;
            CargoTraffic ct = factory.cargoTraffic;
            FactoryStorage fstorage = factory.factoryStorage;
            PlanetTransport transport = factory.transport;
            PowerSystem power = factory.powerSystem;
            DigitalSystem digital = factory.digitalSystem;
            if (fs != null) {
                AddComponent(box, "fractionator", e.fractionatorId, fs.fractionatorPool);
                AddComponent(box, "ejector", e.ejectorId, fs.ejectorPool);
                AddComponent(box, "silo", e.siloId, fs.siloPool);
                AddComponent(box, "lab", e.labId, fs.labPool);
            }
            if (ct != null) {
                AddComponent(box, "splitter", e.splitterId, ct.splitterPool);
                AddComponent(box, "monitor", e.monitorId, ct.monitorPool);
                AddComponent(box, "spraycoater", e.spraycoaterId, ct.spraycoaterPool);
                AddComponent(box, "piler", e.pilerId, ct.pilerPool);
            }
            if (fstorage != null) {
                AddComponent(box, "tank", e.tankId, fstorage.tankPool);
            }
            if (transport != null) {
                AddComponent(box, "dispenser", e.dispenserId, transport.dispenserPool);
            }
            if (power != null) {
                AddComponent(box, "power_consumer", e.powerConId, power.consumerPool);
                AddComponent(box, "power_generator", e.powerGenId, power.genPool);
                AddComponent(box, "power_accumulator", e.powerAccId, power.accPool);
                AddComponent(box, "power_exchanger", e.powerExcId, power.excPool);
                AddComponent(box, "power_node", e.powerNodeId, power.nodePool);
            }
            if (digital != null) {
                AddComponent(box, "speaker", e.speakerId, digital.speakerPool);
            }
            DefenseSystem defense = factory.defenseSystem;
            if (defense != null) {
                AddComponent(box, "turret", e.turretId, defense.turrets != null ? defense.turrets.buffer : null);
                AddComponent(box, "beacon", e.beaconId, defense.beacons != null ? defense.beacons.buffer : null);
                AddComponent(box, "field_generator", e.fieldGenId, defense.fieldGenerators != null ? defense.fieldGenerators.buffer : null);
                AddComponent(box, "battle_base", e.battleBaseId, defense.battleBases != null ? defense.battleBases.buffer : null);
            }
            // The components key appears only when at least one pool yielded a component.
            if (box.Count > 0) data.Set("components", box);
        }

        /// <summary>
        /// The pool is taken as a plain Array so one method serves every component type; GetValue
        /// boxes value-type elements. Ids of zero or out of range and null elements add nothing,
        /// and each kind is written under its own key, so a kind appears at most once.
        /// </summary>
        private static void AddComponent(JsonValue parent, string kind, int id, Array pool) {
            if (id <= 0 || pool == null || id >= pool.Length) return;
            object component = pool.GetValue(id);
            if (component == null) return;
            var item = JsonValue.NewObject();
            item.Set("kind", kind);
            item.Set("poolId", id);
            item.Set("fields", DumpPublicFields(component));
            parent.Set(kind, item);
        }

        /// <summary>反射枚举公有实例字段，逐字段输出；未知字段类型整体跳过。
        /// 每个组件最多输出 30 个字段。</summary>
        private static JsonValue DumpPublicFields(object component) {
            var fields = JsonValue.NewObject();
            // Reflection does not promise a field order, so which fields fall under the 30 cap
            // depends on the order GetFields returns.
            FieldInfo[] infos = component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            int count = 0;
            // count rises only when a value is written under the field's own name. Skipped fields
            // do not count, and neither do the "_length" keys written for arrays, so the output
            // can hold more than 30 keys.
            for (int i = 0; i < infos.Length && count < 30; i++) {
                FieldInfo info = infos[i];
                object value;
                // A field whose read throws is skipped rather than failing the whole dump.
                try {
                    value = info.GetValue(component);
                } catch {
                    continue;
                }
                if (value == null) continue;
                Type type = value.GetType();
                if (value is bool) {
                    fields.Set(info.Name, (bool)value);
                    count++;
                } else if (value is int) {
                    fields.Set(info.Name, (int)value);
                    count++;
                } else if (value is long) {
                    fields.Set(info.Name, (long)value);
                    count++;
                } else if (value is short) {
                    fields.Set(info.Name, (int)(short)value);
                    count++;
                } else if (value is byte) {
                    fields.Set(info.Name, (int)(byte)value);
                    count++;
                } else if (value is float) {
                    // Floats and doubles are rounded to three decimals.
                    fields.Set(info.Name, GameToolFormat.Round((float)value, 3));
                    count++;
                } else if (value is double) {
                    fields.Set(info.Name, GameToolFormat.Round((double)value, 3));
                    count++;
                } else if (value is string) {
                    fields.Set(info.Name, (string)value);
                    count++;
                } else if (type.IsEnum) {
                    // 枚举输出其名字
                    fields.Set(info.Name, value.ToString());
                    count++;
                } else if (value is Array) {
                    Array array = (Array)value;
                    fields.Set(info.Name + "_length", array.Length);
                    // Only rank-1 arrays of at most twelve int, short, byte or float elements get
                    // their values, joined with commas in invariant culture, e.g. "1,2,3". Other
                    // arrays, including long, double and bool arrays, get only their length.
                    if (array.Length <= 12 && array.Rank == 1) {
                        bool primitive = value is int[] || value is short[] || value is byte[] || value is float[];
                        if (primitive) {
                            var numbers = new List<string>();
                            foreach (object item in array) numbers.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
                            fields.Set(info.Name, string.Join(",", numbers));
                            count++;
                        }
                    }
                }
            }
            return fields;
        }

        /// <summary>
        /// Returns 0 when there is no power system or the entity has no valid consumer id, which
        /// NetworkSatisfactionPct then reports as -1.
        /// </summary>
        private static int ConsumerNetworkId(PlanetFactory factory, EntityData entity) {
            PowerSystem power = factory != null ? factory.powerSystem : null;
            if (power == null || power.consumerPool == null || entity.powerConId <= 0 || entity.powerConId >= power.consumerPool.Length) return 0;
            return power.consumerPool[entity.powerConId].networkId;
        }

        /// <summary>
        /// Returns -1 when the network is unknown and 100 when the network slot is null or needs no
        /// energy. Otherwise it is served × 100 / required, rounded to one decimal: 450 served
        /// against 600 required gives 75.0.
        /// </summary>
        private static double NetworkSatisfactionPct(PlanetFactory factory, int networkId) {
            PowerSystem power = factory != null ? factory.powerSystem : null;
            if (power == null || power.netPool == null || networkId <= 0 || networkId >= power.netPool.Length) return -1;
            PowerNetwork net = power.netPool[networkId];
            if (net == null || net.energyRequired <= 0) return 100;
            return GameToolFormat.Round((double)net.energyServed * 100 / net.energyRequired, 1);
        }

        /// <summary>
        /// Reads back from the finished data object, so it must run last; it only runs for
        /// available entities. Missing names fall back to the default texts, and recipe, power and
        /// stale parts are appended only when present.
        /// </summary>
        private static string BuildDisplay(JsonValue data) {
            string name = data["protoName"].AsString("建筑");
            string category = data["category"].AsString("other");
            string line = name + "（id " + data["entityId"].AsInt(0).ToString() + "，" + category + "）";
            JsonValue asm = data["assembler"];
            if (asm != null && asm.IsObject) {
                string recipe = asm["recipeName"].AsString("");
                if (!string.IsNullOrEmpty(recipe)) line += " · 配方 " + recipe;
            }
            JsonValue power = data["power"];
            if (power != null && power.IsObject) {
                // The power part is added only when power is an object carrying a positive
                // requiredKw.
                double kw = power["requiredKw"].AsDouble(0);
                if (kw > 0) line += " · 需电 " + GameToolFormat.PowerDisplay(kw);
            }
            if (data["stale"].AsBool(false)) line += " · [警告] id 已回收";
            return line;
        }
    }
}
