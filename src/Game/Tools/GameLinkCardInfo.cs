/*
 * Builds short, localized status texts and icon choices for a single building on a planet. It
 * picks a branch by the entity's category string, reads that building's component from the
 * matching factory pool and formats rates, power and status through the `Strings` tables.
 * `Describe` produces the card text and `ResolveIcons` fills the icons of a tether target; both
 * read the same pools through the entity's per-system ids and only read game state. Shared helpers
 * turn a power consumer id into a supply ratio, a watt figure and the power line that most cards
 * show.
 */
using System;
using System.Globalization;
using System.Text;
using DallaTor.I18n;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Stateless static helpers. Every per-building formatter takes the factory and entity and
    /// returns a finished string, or an empty string when the entity's id for that system is not
    /// positive or the owning system is missing.
    /// </summary>
    internal static class GameLinkCardInfo
    {
        /// <summary>
        /// Returns an empty string for a missing factory or a non-positive entity id. Otherwise it
        /// dispatches on `EntityToolUtil.Category`, and unknown categories fall back to a generic
        /// building line that carries the entity id.
        /// </summary>
        public static string Describe(PlanetFactory factory, EntityData entity)
        {
            if (factory == null || entity.id <= 0) { return string.Empty; }
            // Any exception from a formatter is caught here, so a stale id or out-of-range pool
            // index still gives the generic building line instead of an error.
            try
            {
                switch (EntityToolUtil.Category(entity))
                {
                    case "assembler": return Assembler(factory, entity);
                    case "miner": return Miner(factory, entity);
                    case "belt": return Belt(factory, entity);
                    case "inserter": return Inserter(factory, entity);
                    case "splitter": return Splitter(factory, entity);
                    case "monitor": return Monitor(factory, entity);
                    case "spray_coater": return Spray(factory, entity);
                    case "piler": return Piler(factory, entity);
                    case "tank": return Tank(factory, entity);
                    // Storage and battle base share one formatter, which lists the contents of the
                    // entity's storage component.
                    case "storage": case "battle_base": return Storage(factory, entity);
                    case "dispenser": return Dispenser(factory, entity);
                    case "station": return Station(factory, entity);
                    case "power_generator": return PowerGenerator(factory, entity);
                    // Exchangers, nodes, accumulators and beacons all show their power network, so
                    // they share one formatter that finds the network id from whichever of these
                    // ids is set.
                    case "power_exchanger": case "power_node": case "power_accumulator": case "beacon": return PowerNode(factory, entity);
                    case "turret": return Turret(factory, entity);
                    case "field_generator": return FieldGenerator(factory, entity);
                    case "ejector": return Ejector(factory, entity);
                    case "silo": return Silo(factory, entity);
                    case "lab": return Lab(factory, entity);
                    case "fractionator": return Fractionator(factory, entity);
                    default: return Strings.Get("link.card.building", entity.id.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception)
            {
                return Strings.Get("link.card.building", entity.id.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Sets `MainIcon` from the entity's own item prototype, then sets `RecipeIcon` either from
        /// the assembler recipe or from an item id that depends on the category. Nothing is changed
        /// when the factory or target is null.
        /// </summary>
        public static void ResolveIcons(PlanetFactory factory, EntityData entity, GameTether.Target target)
        {
            if (factory == null || target == null) { return; }
            try
            {
                // The main icon is assigned before the category work, so it stays set even if a
                // later step throws and the empty catch swallows the exception.
                ItemProto main = LDB.items != null ? LDB.items.Select((int)entity.protoId) : null;
                if (main != null) { target.MainIcon = main.iconSprite; }
                int itemId = 0;
                string category = EntityToolUtil.Category(entity);
                switch (category)
                {
                    // Assemblers use the recipe's own icon and return at once, skipping the item
                    // lookup at the end of the switch.
                    case "assembler":
                        if (entity.assemblerId > 0 && factory.factorySystem != null && entity.assemblerId < factory.factorySystem.assemblerPool.Length)
                        {
                            int recipeId = factory.factorySystem.assemblerPool[entity.assemblerId].recipeId;
                            RecipeProto recipe = recipeId > 0 && LDB.recipes != null ? LDB.recipes.Select(recipeId) : null;
                            if (recipe != null) { target.RecipeIcon = recipe.iconSprite; }
                        }
                        return;
                    // Labs show the first product of their recipe, through `RecipeItem`.
                    case "lab": if (entity.labId > 0 && factory.factorySystem != null && entity.labId < factory.factorySystem.labPool.Length) { itemId = RecipeItem(factory.factorySystem.labPool[entity.labId].recipeId); } break;
                    case "fractionator": if (entity.fractionatorId > 0 && factory.factorySystem != null && entity.fractionatorId < factory.factorySystem.fractionatorPool.Length) { itemId = factory.factorySystem.fractionatorPool[entity.fractionatorId].productId; } break;
                    // A miner whose `productId` is not yet positive falls back to the product of
                    // its first vein, after checking that vein index against `veinPool`.
                    case "miner":
                        if (entity.minerId > 0 && factory.factorySystem != null && entity.minerId < factory.factorySystem.minerPool.Length)
                        {
                            MinerComponent miner = factory.factorySystem.minerPool[entity.minerId];
                            itemId = miner.productId;
                            if (itemId <= 0 && miner.veins != null && miner.veins.Length > 0 && factory.veinPool != null && miner.veins[0] > 0 && miner.veins[0] < factory.veinPool.Length) { itemId = factory.veinPool[miner.veins[0]].productId; }
                        }
                        break;
                    case "inserter":
                        if (entity.inserterId > 0 && factory.factorySystem != null && entity.inserterId < factory.factorySystem.inserterPool.Length)
                        {
                            InserterComponent inserter = factory.factorySystem.inserterPool[entity.inserterId];
                            // A set filter wins over the item the inserter is currently carrying,
                            // so a filtered but empty inserter still gets an icon.
                            itemId = inserter.filter > 0 ? inserter.filter : inserter.itemId;
                        }
                        break;
                    case "splitter": if (entity.splitterId > 0 && factory.cargoTraffic != null && entity.splitterId < factory.cargoTraffic.splitterPool.Length) { itemId = factory.cargoTraffic.splitterPool[entity.splitterId].outFilter; } break;
                    case "monitor": if (entity.monitorId > 0 && factory.cargoTraffic != null && entity.monitorId < factory.cargoTraffic.monitorPool.Length) { itemId = factory.cargoTraffic.monitorPool[entity.monitorId].cargoFilter; } break;
                    case "spray_coater": if (entity.spraycoaterId > 0 && factory.cargoTraffic != null && entity.spraycoaterId < factory.cargoTraffic.spraycoaterPool.Length) { itemId = factory.cargoTraffic.spraycoaterPool[entity.spraycoaterId].incItemId; } break;
                    case "dispenser": if (entity.dispenserId > 0 && factory.transport != null && entity.dispenserId < factory.transport.dispenserPool.Length) { itemId = factory.transport.dispenserPool[entity.dispenserId].filter; } break;
                    // Turrets keep their components in a `buffer` under `defenseSystem`, so the
                    // bound check here uses `turrets.buffer.Length`.
                    case "turret": if (entity.turretId > 0 && factory.defenseSystem != null && entity.turretId < factory.defenseSystem.turrets.buffer.Length) { itemId = factory.defenseSystem.turrets.buffer[entity.turretId].itemId; } break;
                    case "ejector": if (entity.ejectorId > 0 && factory.factorySystem != null && entity.ejectorId < factory.factorySystem.ejectorPool.Length) { itemId = factory.factorySystem.ejectorPool[entity.ejectorId].bulletId; } break;
                    case "silo": if (entity.siloId > 0 && factory.factorySystem != null && entity.siloId < factory.factorySystem.siloPool.Length) { itemId = factory.factorySystem.siloPool[entity.siloId].bulletId; } break;
                    case "belt": itemId = BeltItem(factory, entity); break;
                    case "tank": if (entity.tankId > 0 && factory.factoryStorage != null && entity.tankId < factory.factoryStorage.tankPool.Length) { itemId = factory.factoryStorage.tankPool[entity.tankId].fluidId; } break;
                    case "storage": case "battle_base": itemId = FirstStorageItem(factory, entity); break;
                }
                // Categories with no item, and those where every lookup failed, leave `itemId` at
                // 0. `RecipeIcon` then keeps whatever value it already had.
                if (itemId > 0 && LDB.items != null)
                {
                    ItemProto item = LDB.items.Select(itemId);
                    if (item != null) { target.RecipeIcon = item.iconSprite; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a recipe id to the id in `Items[0]`. It returns 0 for a non-positive id, a missing
        /// recipe table or an unknown recipe.
        /// </summary>
        private static int RecipeItem(int recipeId)
        {
            if (recipeId <= 0 || LDB.recipes == null) { return 0; }
            RecipeProto recipe = LDB.recipes.Select(recipeId);
            return recipe == null ? 0 : recipe.Items[0];
        }
        /// <summary>
        /// Finds an item on the belt's cargo path. The scan starts at the belt's own position and
        /// wraps around, and it returns the first item it finds.
        /// </summary>
        private static int BeltItem(PlanetFactory factory, EntityData entity)
        {
            if (entity.beltId <= 0 || factory.cargoTraffic == null) { return 0; }
            BeltComponent belt = factory.cargoTraffic.beltPool[entity.beltId];
            CargoPath path = factory.cargoTraffic.GetCargoPath(belt.segPathId);
            if (path == null) { return 0; }
            // The scan begins at `segIndex + segPivotOffset`, which is the same position the belt
            // card shows as its display index.
            int start = belt.segIndex + belt.segPivotOffset;
            // Every index is visited once modulo `pathLength`. For example, with `pathLength` 100
            // and `start` 95, the order is 95 to 99 and then 0 to 94. A zero-length path skips the
            // loop, so there is no modulo by zero.
            for (int i = 0; i < path.pathLength; i++)
            {
                int index = (start + i) % path.pathLength;
                // Only bytes equal to 246 are passed to `GetCargoAtIndex`. The item counts only
                // when that call succeeds and reports a positive item.
                if (path.buffer[index] == 246)
                {
                    Cargo cargo;
                    int stack;
                    int unordered;
                    if (path.GetCargoAtIndex(index, out cargo, out stack, out unordered) && cargo.item > 0) { return cargo.item; }
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns the item id of the first grid slot, in grid order, whose id is positive, or 0
        /// when the storage is missing or has no items.
        /// </summary>
        private static int FirstStorageItem(PlanetFactory factory, EntityData entity)
        {
            if (entity.storageId <= 0 || factory.factoryStorage == null) { return 0; }
            StorageComponent storage = factory.factoryStorage.storagePool[entity.storageId];
            if (storage == null || storage.grids == null) { return 0; }
            for (int i = 0; i < storage.grids.Length; i++) { if (storage.grids[i].itemId > 0) { return storage.grids[i].itemId; } }
            return 0;
        }

        /// <summary>
        /// Follows the consumer's `networkId` to its `PowerNetwork` and returns that network's
        /// `consumerRatio`. It returns 0 at any broken link: no power system, an out-of-range
        /// consumer or network id, or a null network.
        /// </summary>
        private static float PowerRatio(PlanetFactory factory, int pcId)
        {
            if (factory.powerSystem == null || pcId <= 0 || pcId >= factory.powerSystem.consumerPool.Length) { return 0f; }
            int netId = factory.powerSystem.consumerPool[pcId].networkId;
            if (netId <= 0 || netId >= factory.powerSystem.netPool.Length) { return 0f; }
            PowerNetwork net = factory.powerSystem.netPool[netId];
            return net == null ? 0f : (float)net.consumerRatio;
        }
        /// <summary>
        /// Computes the power ratio and the drawn power, and returns them as one line of the form
        /// "watt|percent". When the ratio is 0.1 or less it returns the localized no-power text
        /// instead. The ratio is also passed out for callers' status checks.
        /// </summary>
        private static string PowerLine(PlanetFactory factory, int pcId, out float ratio)
        {
            ratio = PowerRatio(factory, pcId);
            long watt = 0L;
            if (factory.powerSystem != null && pcId > 0 && pcId < factory.powerSystem.consumerPool.Length)
            {
                // `requiredEnergy` is scaled by 60 and by the supply ratio, and the `+ .5` rounds
                // before the cast to long. For example, 500 × 60 × 0.5 = 15000, which shows as
                // "15.0kW".
                watt = (long)(factory.powerSystem.consumerPool[pcId].requiredEnergy * 60L * ratio + .5);
            }
            return ratio <= .1f ? Strings.Get("link.card.no_power") : Watt(watt) + "|" + Pct(ratio);
        }
        /// <summary>
        /// Truncates rather than rounds, so a ratio of 0.999 shows as "99%".
        /// </summary>
        private static string Pct(float ratio) { return ((int)(ratio * 100f)).ToString(CultureInfo.InvariantCulture) + "%"; }
        /// <summary>
        /// Picks the largest unit the value reaches. Gigawatts and megawatts get two decimals, and
        /// kilowatts get one: 2500000 becomes "2.50MW" and 1500 becomes "1.5kW". Values below 1000
        /// print as whole watts.
        /// </summary>
        private static string Watt(long watt)
        {
            if (watt >= 1000000000L) { return (watt / 1000000000d).ToString("0.00", CultureInfo.InvariantCulture) + "GW"; }
            if (watt >= 1000000L) { return (watt / 1000000d).ToString("0.00", CultureInfo.InvariantCulture) + "MW"; }
            if (watt >= 1000L) { return (watt / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + "kW"; }
            return watt.ToString(CultureInfo.InvariantCulture) + "W";
        }
        /// <summary>
        /// Same thresholds as `Watt`, but every scaled unit gets one decimal: 3200000 becomes
        /// "3.2MJ".
        /// </summary>
        private static string Energy(long joule)
        {
            if (joule >= 1000000000L) { return (joule / 1000000000d).ToString("0.0", CultureInfo.InvariantCulture) + "GJ"; }
            if (joule >= 1000000L) { return (joule / 1000000d).ToString("0.0", CultureInfo.InvariantCulture) + "MJ"; }
            if (joule >= 1000L) { return (joule / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + "kJ"; }
            return joule.ToString(CultureInfo.InvariantCulture) + "J";
        }

        /// <summary>
        /// Gives an empty string for a bad id or a recipe with no positive `timeSpend`. Otherwise
        /// it formats the output rate, the power line, the bonus percentage with its productive or
        /// speed-up label, and a status.
        /// </summary>
        private static string Assembler(PlanetFactory factory, EntityData entity)
        {
            if (entity.assemblerId <= 0 || factory.factorySystem == null || entity.assemblerId >= factory.factorySystem.assemblerPool.Length) { return string.Empty; }
            ref AssemblerComponent assembler = ref factory.factorySystem.assemblerPool[entity.assemblerId];
            if (assembler.recipeExecuteData == null || assembler.recipeExecuteData.timeSpend <= 0) { return string.Empty; }
            float ratio = PowerRatio(factory, assembler.pcId);
            long watt = 0L;
            if (factory.powerSystem != null && assembler.pcId > 0 && assembler.pcId < factory.powerSystem.consumerPool.Length)
            {
                watt = (long)(factory.powerSystem.consumerPool[assembler.pcId].requiredEnergy * 60L * ratio + .5);
            }
            // Base rate is 60 / (timeSpend / 600000). A `timeSpend` of 1200000 gives a `timeScale`
            // of 2 and a base rate of 30.
            float timeScale = (float)(assembler.recipeExecuteData.timeSpend / 600000.0);
            float rate = timeScale > 0f ? 60f / timeScale : 0f;
            float speedScale = (float)(.0001 * assembler.speedOverride * ratio);
            if (!assembler.replicating) { speedScale = 0f; }
            // The speed factor is speedOverride × 0.0001 × ratio, raised by extraSpeed × 0.1 /
            // speedOverride. It becomes zero when not replicating or when either value is near
            // zero. With `speedOverride` 10000, ratio 1 and `extraSpeed` 0, the factor is 1 and
            // the rate stays at 30.
            rate *= speedScale < .00001f || assembler.speedOverride < .0001f ? 0f : speedScale * (1f + assembler.extraSpeed * .1f / assembler.speedOverride);
            // Forced acceleration mode overrides the recipe's productive flag, which decides both
            // the bonus formula and the label.
            bool productive = assembler.recipeExecuteData.productive && !assembler.forceAccMode;
            double increase = 0;
            // In productive mode the bonus is extraSpeed × 10 / speed. Otherwise it is the excess
            // of `speedOverride` over `speed` in percent: 15000 against 10000 gives 50. It stays
            // at 0 when `speed` is not positive.
            if (assembler.speed > 0) { increase = productive ? assembler.extraSpeed * 10.0 / assembler.speed : assembler.speedOverride * 100.0 / assembler.speed - 100.0; }
            string status;
            if (assembler.replicating)
            {
                // A running assembler reads "working" only at a ratio of exactly 1. Above 0.1 it
                // reads low power, and otherwise stopped.
                status = ratio == 1f ? Strings.Get("link.card.status.working") : ratio > .1f ? Strings.Get("link.card.status.low_power") : Strings.Get("link.card.status.stopped");
            }
            else if (assembler.time >= assembler.recipeExecuteData.timeSpend)
            {
                // An assembler that is not running but has reached `timeSpend` is reported as
                // having its output full.
                status = Strings.Get("link.card.status.output_full");
            }
            else
            {
                bool input = false;
                int[] requires = assembler.recipeExecuteData.requireCounts;
                // Any required input whose served count is below the requirement, including a slot
                // missing from `served`, marks the assembler as waiting for input.
                for (int i = 0; i < requires.Length; i++) { if (i >= assembler.served.Length || assembler.served[i] < requires[i]) { input = true; break; } }
                status = input ? Strings.Get("link.card.status.no_input") : ratio == 1f ? Strings.Get("link.card.status.idle") : ratio > .1f ? Strings.Get("link.card.status.low_power") : Strings.Get("link.card.status.stopped");
            }
            string power = ratio <= .1f ? Strings.Get("link.card.no_power") : Watt(watt) + "|" + Pct(ratio);
            return Strings.GetInvariant("link.card.assembler", rate, power, increase, productive ? Strings.Get("link.card.productive") : Strings.Get("link.card.speedup"), status);
        }

        /// <summary>
        /// Formats the mining rate, power line and status for a miner. It gives an empty string for
        /// a bad id or a non-positive `period`.
        /// </summary>
        private static string Miner(PlanetFactory factory, EntityData entity)
        {
            if (entity.minerId <= 0 || factory.factorySystem == null) { return string.Empty; }
            ref MinerComponent miner = ref factory.factorySystem.minerPool[entity.minerId];
            if (miner.period <= 0) { return string.Empty; }
            float ratio = PowerRatio(factory, miner.pcId);
            float timeScale = (float)(miner.period / 600000.0);
            float rate = timeScale > 0f ? 60f / timeScale : 0f;
            // The per-item rate scales with speed × 0.0001, the speed damper, the power ratio and
            // the global mining speed scale. Vein miners also multiply by their vein count. For
            // example, a `period` of 600000 gives a base of 60, and with a factor of 1 and 4 veins
            // the rate is 240.
            float speedScale = (float)(.0001 * miner.speed * miner.speedDamper * ratio * GameMain.history.miningSpeedScale);
            if (miner.type == EMinerType.Vein) { speedScale *= miner.veinCount; }
            // An idle or worse work state, or a ratio under 0.1, forces the rate to zero.
            if (miner.workstate <= EWorkState.Idle || ratio < .1f) { speedScale = 0f; }
            rate *= speedScale;
            string status = miner.workstate <= EWorkState.Idle ? Strings.Get("link.card.status.idle") : ratio < .1f ? Strings.Get("link.card.status.low_power") : Strings.Get("link.card.status.working");
            // No veins overrides every other status, even while the work state says working.
            if (miner.veinCount <= 0) { status = Strings.Get("link.card.status.no_vein"); }
            float powerRatio;
            string power = PowerLine(factory, miner.pcId, out powerRatio);
            return Strings.GetInvariant("link.card.production", rate, power, status);
        }

        /// <summary>
        /// Describes the belt's cargo path: its path id, the number of belts on it, a cargo count,
        /// the belt's segment range and its display position.
        /// </summary>
        private static string Belt(PlanetFactory factory, EntityData entity)
        {
            if (entity.beltId <= 0 || factory.cargoTraffic == null) { return string.Empty; }
            BeltComponent belt = factory.cargoTraffic.beltPool[entity.beltId];
            CargoPath path = factory.cargoTraffic.GetCargoPath(belt.segPathId);
            int beltCount = 0, cargoCount = 0;
            if (path != null)
            {
                beltCount = path.belts == null ? 0 : path.belts.Count;
                for (int i = 0; i < path.pathLength; i++)
                {
                    // Each byte equal to 246 is counted once, and the nine bytes after it are
                    // skipped before the scan continues.
                    if (path.buffer[i] == 246) { cargoCount++; i += 9; }
                }
            }
            int display = belt.segIndex + belt.segPivotOffset;
            // The range end is inclusive: a `segIndex` of 10 with a `segLength` of 5 shows 10 to
            // 14.
            return Strings.GetInvariant("link.card.belt", belt.segPathId, beltCount, cargoCount, belt.segIndex, belt.segIndex + belt.segLength - 1, display);
        }

        /// <summary>
        /// Builds the power line, a status from the inserter's stage and links, a relative length
        /// and a trip rate.
        /// </summary>
        private static string Inserter(PlanetFactory factory, EntityData entity)
        {
            if (entity.inserterId <= 0 || factory.factorySystem == null) { return string.Empty; }
            ref InserterComponent inserter = ref factory.factorySystem.inserterPool[entity.inserterId];
            string power; float ratio;
            power = PowerLine(factory, inserter.pcId, out ratio);
            string status;
            switch (inserter.stage)
            {
                case EInserterStage.Picking: status = inserter.careNeeds ? Strings.Get("link.card.status.waiting_cargo") : Strings.Get("link.card.status.idle_inserter"); break;
                case EInserterStage.Sending: status = Strings.Get("link.card.status.sending"); break;
                case EInserterStage.Inserting: status = Strings.Get("link.card.status.waiting_unload"); break;
                // A bidirectional inserter on its way back reports sending rather than returning.
                case EInserterStage.Returning: status = inserter.bidirectional ? Strings.Get("link.card.status.sending") : Strings.Get("link.card.status.returning"); break;
                default: status = Strings.Get("link.card.status.idle_inserter"); break;
            }
            // Broken links override the stage status: only the insert target set, only the pick
            // target set, or neither set.
            if (inserter.pickTarget == 0 && inserter.insertTarget != 0) { status = Strings.Get("link.card.status.pick_broken"); }
            else if (inserter.insertTarget == 0 && inserter.pickTarget != 0) { status = Strings.Get("link.card.status.insert_broken"); }
            else if (inserter.insertTarget == 0 && inserter.pickTarget == 0) { status = Strings.Get("link.card.status.link_broken"); }
            ItemProto proto = LDB.items == null ? null : LDB.items.Select((int)entity.protoId);
            // Falls back to a cycle of 200000 when the prototype has no positive inserterSTT.
            // length is the ratio of this inserter's stt to that cycle.
            int cycle = proto == null || proto.prefabDesc == null || proto.prefabDesc.inserterSTT <= 0 ? 200000 : proto.prefabDesc.inserterSTT;
            // With the fallback cycle, an `stt` of 200000 gives a length of 1.0, and 400000 gives
            // 2.0.
            double length = (double)inserter.stt / cycle;
            // For example, an `stt` of 150000 gives 2.0. A non-positive `stt` gives 0, which
            // avoids a division by zero.
            double tripsPerSecond = inserter.stt <= 0 ? 0.0 : (double)300000 / inserter.stt;
            return Strings.GetInvariant("link.card.inserter", power, status, length, tripsPerSecond);
        }

        /// <summary>
        /// Lists the four splitter ports, one per line with no trailing newline, each numbered from
        /// 1 and labelled with its direction.
        /// </summary>
        private static string Splitter(PlanetFactory factory, EntityData entity)
        {
            if (entity.splitterId <= 0 || factory.cargoTraffic == null) { return string.Empty; }
            ref SplitterComponent splitter = ref factory.cargoTraffic.splitterPool[entity.splitterId];
            StringBuilder sb = new StringBuilder(160);
            int[] inputs = new int[] { splitter.input0, splitter.input1, splitter.input2, splitter.input3 };
            int[] outputs = new int[] { splitter.output0, splitter.output1, splitter.output2, splitter.output3 };
            for (int i = 0; i < 4; i++)
            {
                bool input = inputs[i] > 0, output = outputs[i] > 0;
                string direction = input && output ? Strings.Get("link.card.splitter.inout") : input ? Strings.Get("link.card.splitter.in") : output ? Strings.Get("link.card.splitter.out") : Strings.Get("link.card.splitter.none");
                // A port that is both input and output shows input priority when the splitter has
                // it. Output priority only applies when input priority did not replace the label.
                if (input && splitter.inPriority) { direction = Strings.Get("link.card.splitter.in_priority"); }
                else if (output && splitter.outPriority) { direction = Strings.Get("link.card.splitter.out_priority"); }
                if (i > 0) { sb.Append('\n'); }
                sb.Append(Strings.Get("link.card.port", i + 1, direction));
            }
            return sb.ToString();
        }

        private static string Monitor(PlanetFactory factory, EntityData entity)
        {
            if (entity.monitorId <= 0 || factory.cargoTraffic == null) { return string.Empty; }
            ref MonitorComponent monitor = ref factory.cargoTraffic.monitorPool[entity.monitorId];
            double cargoFlow = monitor.cargoFlow;
            // The target counts as met only when `targetCargoBytes` is positive and the flow
            // reaches it, so a zero target always reads "not met".
            string status = monitor.targetCargoBytes > 0 && cargoFlow >= monitor.targetCargoBytes ? Strings.Get("link.card.status.meet") : Strings.Get("link.card.status.not_meet");
            return Strings.GetInvariant("link.card.monitor", cargoFlow, monitor.targetCargoBytes, status);
        }

        private static string Spray(PlanetFactory factory, EntityData entity)
        {
            if (entity.spraycoaterId <= 0 || factory.cargoTraffic == null) { return string.Empty; }
            ref SpraycoaterComponent spray = ref factory.cargoTraffic.spraycoaterPool[entity.spraycoaterId];
            float ratio; string power = PowerLine(factory, spray.pcId, out ratio);
            // Low power is checked before the stored amount, so an unpowered coater reads low
            // power even when `incCount` is positive.
            string status = ratio < .1f ? Strings.Get("link.card.status.low_power") : spray.incCount > 0 ? Strings.Get("link.card.status.working") : Strings.Get("link.card.status.no_spray");
            return Strings.GetInvariant("link.card.spray", power, status, spray.incCount);
        }

        /// <summary>
        /// Shows up to five filled slots as icon tags with their counts in sub tags, separated by
        /// spaces. Slots without a known item prototype are skipped and do not count toward the
        /// five.
        /// </summary>
        private static string Storage(PlanetFactory factory, EntityData entity)
        {
            if (entity.storageId <= 0 || factory.factoryStorage == null) { return string.Empty; }
            StorageComponent store = factory.factoryStorage.storagePool[entity.storageId];
            if (store == null || store.grids == null) { return string.Empty; }
            StringBuilder sb = new StringBuilder(160);
            int shown = 0;
            for (int i = 0; i < store.grids.Length && shown < 5; i++)
            {
                int itemId = store.grids[i].itemId;
                if (itemId <= 0) { continue; }
                ItemProto item = LDB.items == null ? null : LDB.items.Select(itemId);
                if (item == null) { continue; }
                if (shown > 0) { sb.Append(' '); }
                sb.Append(item.iconTagString).Append("<sub>").Append(store.grids[i].count).Append("</sub>");
                shown++;
            }
            // When no slot qualifies, the result is the single empty-slot text.
            return shown == 0 ? Strings.Get("link.card.empty_slot") : sb.ToString();
        }

        private static string Dispenser(PlanetFactory factory, EntityData entity)
        {
            if (entity.dispenserId <= 0 || factory.transport == null) { return string.Empty; }
            ref DispenserComponent dispenser = ref factory.transport.dispenserPool[entity.dispenserId];
            ItemProto proto = LDB.items == null ? null : LDB.items.Select((int)entity.protoId);
            // The power part joins the stored energy with the per-tick draw scaled by 60 and
            // formatted as watts.
            string power = Energy(dispenser.energy) + "|" + Watt(dispenser.energyPerTick * 60L);
            // Couriers on hand are the idle ones plus the working ones. Capacity is the length of
            // the working-courier array, or 0 when it is null.
            int couriers = dispenser.idleCourierCount + dispenser.workCourierCount;
            int capacity = dispenser.workCourierDatas == null ? 0 : dispenser.workCourierDatas.Length;
            return Strings.GetInvariant("link.card.dispenser", power, couriers, capacity);
        }

        /// <summary>
        /// Lists up to four station slots, one per line, as an icon tag with count and max,
        /// followed by the local and then the remote logistics mode.
        /// </summary>
        private static string Station(PlanetFactory factory, EntityData entity)
        {
            if (entity.stationId <= 0 || factory.transport == null) { return string.Empty; }
            StationComponent station = factory.transport.stationPool[entity.stationId];
            if (station == null || station.storage == null) { return string.Empty; }
            StringBuilder sb = new StringBuilder(220);
            int shown = 0;
            for (int i = 0; i < station.storage.Length && shown < 4; i++)
            {
                StationStore store = station.storage[i];
                // Only an empty first slot adds an empty-slot line. Later empty slots are skipped
                // without counting.
                if (store.itemId <= 0) { if (i == 0) { sb.Append(Strings.Get("link.card.empty_slot")).Append('\n'); } continue; }
                ItemProto item = LDB.items == null ? null : LDB.items.Select(store.itemId);
                if (item == null) { continue; }
                if (shown > 0) { sb.Append('\n'); }
                sb.Append(item.iconTagString).Append(' ').Append(store.count).Append('/').Append(store.max);
                if (store.localLogic == ELogisticStorage.Demand) { sb.Append(' ').Append(Strings.Get("link.card.storage.local_demand")); }
                else if (store.localLogic == ELogisticStorage.Supply) { sb.Append(' ').Append(Strings.Get("link.card.storage.local_supply")); }
                if (store.remoteLogic == ELogisticStorage.Supply) { sb.Append(' ').Append(Strings.Get("link.card.storage.remote_supply")); }
                else if (store.remoteLogic == ELogisticStorage.Demand) { sb.Append(' ').Append(Strings.Get("link.card.storage.remote_demand")); }
                shown++;
            }
            // If no slot was shown, the text built so far is discarded in favor of the single
            // empty-slot string.
            return shown == 0 ? Strings.Get("link.card.empty_slot") : sb.ToString();
        }

        private static string PowerGenerator(PlanetFactory factory, EntityData entity)
        {
            if (entity.powerGenId <= 0 || factory.powerSystem == null) { return string.Empty; }
            ref PowerGeneratorComponent generator = ref factory.powerSystem.genPool[entity.powerGenId];
            // Output is this tick's capacity scaled by 60. A generator with a fuel mask whose
            // current strength is 0 reports 0 watts.
            long watt = generator.capacityCurrentTick * 60L; if (generator.fuelMask > 0 && generator.currentStrength == 0f) { watt = 0L; }
            string load;
            if (generator.networkId > 0 && generator.networkId < factory.powerSystem.netPool.Length && factory.powerSystem.netPool[generator.networkId] != null)
            {
                PowerNetwork net = factory.powerSystem.netPool[generator.networkId];
                // At a consumer ratio of exactly 1, the load is the generation ratio. Below full
                // supply it is the inverse of the consumer ratio, so 0.5 gives 2.0 and shows as
                // "200%". A ratio of 0.1 or below maps to 10, which shows as overload.
                double ratio = net.consumerRatio == 1.0 ? net.generaterRatio : net.consumerRatio > .1 ? 1.0 / net.consumerRatio : 10.0;
                load = ratio >= 10.0 ? Strings.Get("link.card.status.overload") : ((int)(ratio * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
            }
            else { load = "0%"; }
            // No fuel is reported only when the generator burns fuel each tick and the current
            // fuel id, the stored fuel energy and the fuel id are all zero.
            string status = generator.useFuelPerTick > 0L && generator.curFuelId == 0 && generator.fuelEnergy == 0L && generator.fuelId == 0 ? Strings.Get("link.card.status.no_fuel") : Strings.Get("link.card.status.working");
            return Strings.GetInvariant("link.card.powergen", Watt(watt), load, status);
        }

        /// <summary>
        /// Finds the power network through the beacon's node first, then the power node,
        /// accumulator or exchanger id. It shows the network's capacity, demand and served energy,
        /// each scaled by 60 to watts.
        /// </summary>
        private static string PowerNode(PlanetFactory factory, EntityData entity)
        {
            if (factory.powerSystem == null) { return string.Empty; }
            int networkId = 0;
            if (entity.beaconId > 0 && factory.defenseSystem != null && entity.beaconId < factory.defenseSystem.beacons.buffer.Length)
            {
                int pn = factory.defenseSystem.beacons.buffer[entity.beaconId].pnId;
                if (pn > 0 && pn < factory.powerSystem.nodePool.Length) { networkId = factory.powerSystem.nodePool[pn].networkId; }
            }
            if (networkId == 0 && entity.powerNodeId > 0 && entity.powerNodeId < factory.powerSystem.nodePool.Length) { networkId = factory.powerSystem.nodePool[entity.powerNodeId].networkId; }
            else if (entity.powerAccId > 0 && entity.powerAccId < factory.powerSystem.accPool.Length) { networkId = factory.powerSystem.accPool[entity.powerAccId].networkId; }
            else if (entity.powerExcId > 0 && entity.powerExcId < factory.powerSystem.excPool.Length) { networkId = factory.powerSystem.excPool[entity.powerExcId].networkId; }
            // Without a valid network id, the card shows only a network id of 0.
            if (networkId <= 0 || networkId >= factory.powerSystem.netPool.Length) { return Strings.Get("link.card.powernode.id", 0); }
            PowerNetwork net = factory.powerSystem.netPool[networkId];
            return net == null ? Strings.Get("link.card.powernode.id", networkId.ToString(CultureInfo.InvariantCulture)) : Strings.GetInvariant("link.card.powernode", networkId, Watt(net.energyCapacity * 60L), Watt(net.energyRequired * 60L), Watt(net.energyServed * 60L));
        }

        private static string Turret(PlanetFactory factory, EntityData entity)
        {
            if (entity.turretId <= 0 || factory.defenseSystem == null) { return string.Empty; }
            TurretComponent turret = factory.defenseSystem.turrets.buffer[entity.turretId];
            float ratio = PowerRatio(factory, turret.pcId); string power; float powerRatio;
            power = PowerLine(factory, turret.pcId, out powerRatio);
            // Status priority is: no ammo when all three counts are zero, then low power below
            // 0.1, then fighting or idle from `isWorking`.
            string status = turret.itemCount == 0 && turret.bulletCount == 0 && turret.itemBulletCount == 0 ? Strings.Get("link.card.status.no_ammo") : ratio < .1f ? Strings.Get("link.card.status.low_power") : turret.isWorking ? Strings.Get("link.card.status.fighting") : Strings.Get("link.card.status.idle");
            double rate = 0;
            ItemProto proto = LDB.items == null ? null : LDB.items.Select((int)entity.protoId);
            // One cycle is the round interval plus the muzzle interval for each extra muzzle. For
            // example, with a round of 60, a muzzle interval of 10 and 3 muzzles, the cycle is 80,
            // and a `turretROF` of 1 gives 1 × 3 × 60 / 80 = 2.25.
            if (proto != null && proto.prefabDesc != null) { PrefabDesc desc = proto.prefabDesc; double cycleTicks = desc.turretRoundInterval + desc.turretMuzzleInterval * (desc.turretMuzzleCount - 1f); if (cycleTicks > 0) { rate = desc.turretROF * desc.turretMuzzleCount * 60.0 / cycleTicks; } }
            return Strings.GetInvariant("link.card.turret", power, status, rate);
        }

        private static string FieldGenerator(PlanetFactory factory, EntityData entity)
        {
            if (entity.fieldGenId <= 0 || factory.defenseSystem == null) { return string.Empty; }
            FieldGeneratorComponent field = factory.defenseSystem.fieldGenerators.buffer[entity.fieldGenId];
            float ratio; string power = PowerLine(factory, field.pcId, out ratio);
            // Both values are shown as percentages. The planet-wide fill falls back to this
            // generator's own value when the planet has no field object.
            double current = field.fieldHolding * 100.0;
            double planet = factory.planetATField == null ? current : factory.planetATField.globeFillRatio * 100.0;
            return Strings.GetInvariant("link.card.field", power, current, planet);
        }

        private static string Ejector(PlanetFactory factory, EntityData entity)
        {
            if (entity.ejectorId <= 0 || factory.factorySystem == null) { return string.Empty; }
            ref EjectorComponent ejector = ref factory.factorySystem.ejectorPool[entity.ejectorId];
            float ratio; string power = PowerLine(factory, ejector.pcId, out ratio);
            // Status is checked in order: no orbit, no ammo, low power, then firing if `direction`
            // is non-zero, otherwise idle.
            string status = ejector.runtimeOrbitId == 0 ? Strings.Get("link.card.status.no_orbit") : ejector.bulletCount == 0 ? Strings.Get("link.card.status.no_bullet") : ratio < .1f ? Strings.Get("link.card.status.low_power") : ejector.direction != 0 ? Strings.Get("link.card.status.firing") : Strings.Get("link.card.status.idle");
            // Rate per minute is 60 / (chargeSpend + coldSpend) × 600000, so a sum of 600000 gives
            // 60. It is 0 when the sum is not positive.
            double rate = (ejector.chargeSpend + ejector.coldSpend) > 0 ? 60.0 / (ejector.chargeSpend + ejector.coldSpend) * 600000.0 : 0;
            // The rate is raised by the `Cargo.accTableMilli` entry for the current `incLevel`
            // plus one, and `boost` multiplies it by ten.
            rate *= Cargo.accTableMilli[ejector.incLevel] + 1.0;
            if (ejector.boost) { rate *= 10.0; }
            return Strings.GetInvariant("link.card.rate_per_min", power, status, rate);
        }

        private static string Silo(PlanetFactory factory, EntityData entity)
        {
            if (entity.siloId <= 0 || factory.factorySystem == null) { return string.Empty; }
            ref SiloComponent silo = ref factory.factorySystem.siloPool[entity.siloId];
            float ratio; string power = PowerLine(factory, silo.pcId, out ratio);
            // A silo with no node reads as no orbit. Otherwise the checks are: no rocket, low
            // power, then charging for a positive `direction`, cooling for a negative one, and
            // idle for zero.
            string status = !silo.hasNode ? Strings.Get("link.card.status.no_orbit") : silo.bulletCount == 0 ? Strings.Get("link.card.status.no_rocket") : ratio < .1f ? Strings.Get("link.card.status.low_power") : silo.direction != 0 ? silo.direction > 0 ? Strings.Get("link.card.status.charging") : Strings.Get("link.card.status.cooling") : Strings.Get("link.card.status.idle");
            // Uses the same rate formula as the ejector, including the increment table and the
            // tenfold boost.
            double rate = (silo.chargeSpend + silo.coldSpend) > 0 ? 60.0 / (silo.chargeSpend + silo.coldSpend) * 600000.0 : 0;
            rate *= Cargo.accTableMilli[silo.incLevel] + 1.0;
            if (silo.boost) { rate *= 10.0; }
            return Strings.GetInvariant("link.card.rate_per_min", power, status, rate);
        }

        private static string Piler(PlanetFactory factory, EntityData entity)
        {
            if (entity.pilerId <= 0 || factory.cargoTraffic == null) { return string.Empty; }
            ref PilerComponent piler = ref factory.cargoTraffic.pilerPool[entity.pilerId];
            float ratio; string power = PowerLine(factory, piler.pcId, out ratio);
            // When powered, the piler's direction flag chooses between stacking and unstacking.
            string status = ratio < .1f ? Strings.Get("link.card.status.low_power") : piler.isWorkForward ? Strings.Get("link.card.status.stacking") : Strings.Get("link.card.status.unstacking");
            return Strings.GetInvariant("link.card.piler", power, status);
        }

        private static string Tank(PlanetFactory factory, EntityData entity)
        {
            if (entity.tankId <= 0 || factory.factoryStorage == null) { return string.Empty; }
            ref TankComponent tank = ref factory.factoryStorage.tankPool[entity.tankId];
            ItemProto fluid = tank.fluidId > 0 && LDB.items != null ? LDB.items.Select(tank.fluidId) : null;
            // An empty tank, or one whose fluid has no prototype, shows the localized empty text
            // in place of an icon and name.
            string name = fluid == null ? Strings.Get("link.card.empty") : fluid.iconTagString + fluid.name;
            return Strings.GetInvariant("link.card.tank", name, tank.fluidCount, tank.fluidCapacity);
        }

        private static string Lab(PlanetFactory factory, EntityData entity)
        {
            if (entity.labId <= 0 || factory.factorySystem == null) { return string.Empty; }
            ref LabComponent lab = ref factory.factorySystem.labPool[entity.labId];
            RecipeProto recipe = lab.recipeId > 0 && LDB.recipes != null ? LDB.recipes.Select(lab.recipeId) : null;
            float ratio = PowerRatio(factory, lab.pcId);
            string power; float powerRatio;
            power = PowerLine(factory, lab.pcId, out powerRatio);
            double rate = 0;
            // The recipe time converts like the assembler's: 600000 gives 1 and a base of 60. With
            // a speed of 10000, ratio 1 and extraSpeed 0, the rate stays at 60. `Math.Max` keeps
            // the bonus term from dividing by zero.
            if (recipe != null && recipe.TimeSpend > 0) { double time = recipe.TimeSpend / 600000.0; rate = 60.0 / time * (.0001 * lab.speed * ratio) * (1.0 + lab.extraSpeed * .1 / Math.Max(1, lab.speed)); }
            // Low power outranks the replicating flag, so an unpowered but replicating lab reads
            // low power.
            string status = ratio < .1f ? Strings.Get("link.card.status.low_power") : lab.replicating ? Strings.Get("link.card.status.working") : Strings.Get("link.card.status.idle");
            return Strings.GetInvariant("link.card.production", rate, power, status);
        }

        private static string Fractionator(PlanetFactory factory, EntityData entity)
        {
            if (entity.fractionatorId <= 0 || factory.factorySystem == null) { return string.Empty; }
            ref FractionatorComponent fractionator = ref factory.factorySystem.fractionatorPool[entity.fractionatorId];
            float ratio; string power = PowerLine(factory, fractionator.pcId, out ratio);
            string status = ratio < .1f ? Strings.Get("link.card.status.low_power") : fractionator.isWorking ? Strings.Get("link.card.status.working") : Strings.Get("link.card.status.idle");
            // Names the current product through `GameToolFormat.ItemName`, or shows a localized
            // no-product text when no product id is set.
            string product = fractionator.productId > 0 ? GameToolFormat.ItemName(fractionator.productId) : Strings.Get("link.card.fractionator.none");
            return Strings.GetInvariant("link.card.fractionator", power, status, product);
        }
    }
}
