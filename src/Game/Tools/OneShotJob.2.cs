/*
 * Read-only tool handlers that report game state as JSON: a save overview, the player's energy and
 * inventory, a planet's veins and buildings, its power grid, and research progress. Each handler's
 * Start returns a job; the caller drives it with Step until it returns true and then takes the
 * result from Finish. Most handlers use OneShotJob, which completes on the first Step and reads
 * the game only inside Finish. The planet tool instead runs a job that scans vein and entity pools
 * in time-budgeted batches across Step calls, keeping its cursors and aggregates between calls.
 * Inventory and building lists are paged with offset and limit, and the result reports Truncated
 * and NextOffset.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>快速只读工具：单次读取游戏状态后完成。</summary>
    internal sealed class OneShotJob : IGameToolJob
    {
        /// <summary>
        /// Runs only inside Finish, so game state is read at finish time, not when the job is
        /// created.
        /// </summary>
        private readonly Func<GameToolJobResult> _build;
        private bool _done;

        public OneShotJob(Func<GameToolJobResult> build)
        {
            _build = build;
        }

        /// <summary>
        /// The time budget is ignored; a single call marks the job complete.
        /// </summary>
        public bool Step(int budgetMs)
        {
            _done = true;
            return true;
        }

        public GameToolJobResult Finish()
        {
            // Calling Finish before any Step gives null instead of building the result.
            if (!_done) return null;
            return _build();
        }
    }

    /// <summary>游戏总览：存档、星球、大战与运行模式。</summary>
    internal sealed class OverviewTool : IGameToolHandler
    {
        public string Name { get { return "game_get_overview"; } }
        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // The arguments are not passed on, so this tool ignores any request fields.
            return new OneShotJob(Build);
        }

        private static GameToolJobResult Build()
        {
            JsonValue data = JsonValue.NewObject();
            GameData gd = GameMain.data;
            // An empty string stands in when there is no game data or the save has no name.
            data.Set("saveName", gd != null ? gd.gameName ?? string.Empty : string.Empty);
            data.Set("saveKey", GameRefs.CurrentSaveKey() ?? string.Empty);
            data.Set("gameVersion", "0.10.30.3100");
            data.Set("gameTick", GameMain.gameTick);
            double gameTime = GameMain.gameTime;
            data.Set("gameTimeSec", GameToolFormat.Round(gameTime, 1));
            data.Set("gameTimeDisplay", GameToolFormat.TimeDisplay(gameTime));
            data.Set("paused", GameMain.isPaused);

            PlanetData localPlanet = gd != null ? gd.localPlanet : null;
            JsonValue planet = JsonValue.NewObject();
            if (localPlanet != null)
            {
                planet.Set("id", localPlanet.id);
                planet.Set("name", localPlanet.displayName ?? localPlanet.name ?? string.Empty);
                planet.Set("type", localPlanet.type.ToString());
                // Reported true only when both the factory object exists and the planet's loaded
                // flag is set.
                planet.Set("factoryLoaded", localPlanet.factory != null && localPlanet.factoryLoaded);
            }
            data.Set("planet", planet);

            StarData star = gd != null ? gd.localStar : null;
            JsonValue starJson = JsonValue.NewObject();
            if (star != null)
            {
                starJson.Set("id", star.id);
                starJson.Set("name", star.name ?? string.Empty);
                starJson.Set("type", star.type.ToString());
            }
            data.Set("star", starJson);

            Player player = gd != null ? gd.mainPlayer : null;
            JsonValue playerSummary = JsonValue.NewObject();
            // Position is given to one decimal per axis by Vec3.
            if (player != null)
                playerSummary.Set("position", GameToolFormat.Vec3(player.position));
            data.Set("player", playerSummary);

            JsonValue mode = JsonValue.NewObject();
            GameDesc gameDesc = gd != null ? gd.gameDesc : null;
            if (gameDesc != null)
            {
                mode.Set("peace", gameDesc.isPeaceMode);
                mode.Set("sandbox", gameDesc.isSandboxMode);
                mode.Set("combat", gameDesc.isCombatMode);
                mode.Set("goalLevel", gameDesc.goalLevel.ToString());
            }
            data.Set("mode", mode);

            // The display line uses fallback text when no planet is active, followed by the game
            // time, e.g. "… · 1h02m".
            string planetText = localPlanet != null
                ? (localPlanet.displayName ?? localPlanet.name ?? "当前行星")
                : "未进入存档";
            data.Set("display", planetText + " · " + GameToolFormat.TimeDisplay(gameTime));
            return new GameToolJobResult { Data = data };
        }
    }

    /// <summary>玩家能量与背包前排摘要；背包会分页而不是截断。</summary>
    internal sealed class PlayerTool : IGameToolHandler
    {
        public string Name { get { return "game_get_player"; } }
        public int TimeoutMs { get { return 6000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // The lambda captures args so the paging fields are read when Finish runs Build.
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            JsonValue data = JsonValue.NewObject();
            Player player = GameMain.data != null ? GameMain.data.mainPlayer : null;
            if (player == null)
            {
                // A result without mecha or inventory data is returned while the player is absent,
                // so callers get a display line either way.
                data.Set("display", "玩家对象尚未就绪");
                return new GameToolJobResult { Data = data };
            }

            Mecha mecha = player.mecha;
            JsonValue mechaJson = JsonValue.NewObject();
            if (mecha != null)
            {
                double cap = mecha.coreEnergyCap;
                double e = mecha.coreEnergy;
                mechaJson.Set("coreEnergy", GameToolFormat.Round(e, 0));
                mechaJson.Set("coreEnergyCap", GameToolFormat.Round(cap, 0));
                // Guarded by cap > 0 to avoid division by zero; example: 4.5e6 of 9e6 gives 50.0.
                mechaJson.Set("coreEnergyPct", cap > 0 ? GameToolFormat.Round(e * 100.0 / cap, 1) : 0.0);
                mechaJson.Set("reactorEnergy", GameToolFormat.Round(mecha.reactorEnergy, 0));
                // Shield values are passed through unrounded, unlike the core and reactor values.
                mechaJson.Set("shieldEnergy", mecha.energyShieldEnergy);
                mechaJson.Set("shieldCapacity", mecha.energyShieldCapacity);
                mechaJson.Set("shieldPct", mecha.energyShieldCapacity > 0
                    ? GameToolFormat.Round(mecha.energyShieldEnergy * 100.0 / mecha.energyShieldCapacity, 1) : 0.0);
            }
            data.Set("mecha", mechaJson);
            data.Set("position", GameToolFormat.Vec3(player.position));

            StorageComponent package = player.package;
            System.Collections.Generic.List<JsonValue> items = new System.Collections.Generic.List<JsonValue>();
            if (package != null && package.grids != null)
            {
                // A positive package size is clamped to the grid array length, e.g. size 120 with
                // 100 grids scans 100; a size of 0 or less scans the whole array.
                int size = package.size > 0 ? Math.Min(package.size, package.grids.Length) : package.grids.Length;
                for (int i = 0; i < size; i++)
                {
                    StorageComponent.GRID g = package.grids[i];
                    // Empty slots are skipped; every other slot becomes its own entry, so the same
                    // item in two slots appears twice.
                    if (g.itemId <= 0 || g.count <= 0) continue;
                    JsonValue o = JsonValue.NewObject();
                    o.Set("id", g.itemId);
                    o.Set("name", GameToolFormat.ItemName(g.itemId));
                    o.Set("iconTag", GameToolFormat.ItemIconTag(g.itemId));
                    o.Set("count", g.count);
                    items.Add(o);
                }
            }
            // Inventory paging defaults to 40 entries per page, capped at 100.
            int offset = GameToolFormat.Offset(args);
            int limit = GameToolFormat.Limit(args, 40);
            int total = items.Count;
            JsonValue[] page = new JsonValue[0];
            int page_count = 0;
            // An offset at or past the end gives an empty page with page_count 0, so truncated is
            // false and nextOffset is -1.
            if (offset < total)
            {
                // Example: 55 entries, offset 40, limit 40 gives 15 entries and nextOffset -1;
                // offset 0 gives 40 entries and nextOffset 40.
                page_count = Math.Min(limit, total - offset);
                page = new JsonValue[page_count];
                for (int i = 0; i < page_count; i++) page[i] = items[offset + i];
            }
            JsonValue inv = JsonValue.NewObject();
            JsonValue arr = JsonValue.NewArray();
            foreach (JsonValue v in page) arr.Add(v);
            inv.Set("items", arr);
            inv.Set("total", total);
            inv.Set("offset", offset);
            inv.Set("limit", limit);
            inv.Set("truncated", offset + page_count < total);
            inv.Set("nextOffset", offset + page_count < total ? offset + page_count : -1);
            data.Set("inventory", inv);

            double energyPct = mecha != null && mecha.coreEnergyCap > 0
                ? mecha.coreEnergy * 100.0 / mecha.coreEnergyCap : 0;
            data.Set("display", "能量 " + GameToolFormat.Round(energyPct, 0).ToString("0", CultureInfo.InvariantCulture)
                + "% · 背包 " + total.ToString(CultureInfo.InvariantCulture) + " 种");
            // The result-level Truncated and NextOffset repeat the inventory's values.
            return new GameToolJobResult { Data = data, Truncated = offset + page_count < total,
                NextOffset = offset + page_count < total ? offset + page_count : -1 };
        }
    }

    /// <summary>当前星球矿脉与建筑摘要；两项数据量都可能很大，只聚合计数。</summary>
    internal sealed class PlanetTool : IGameToolHandler
    {
        public string Name { get { return "game_get_planet"; } }
        /// <summary>
        /// This handler's timeout is larger than the other tools' because the scan may span many
        /// Step calls.
        /// </summary>
        public int TimeoutMs { get { return 12000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // The job constructor throws ArgumentException when no planet resolves, so Start
            // throws instead of returning a job.
            return new PlanetJob(args);
        }

        private sealed class PlanetJob : IGameToolJob
        {
            private readonly JsonValue _args;
            private readonly PlanetData _planet;
            /// <summary>
            /// 0 while scanning veins, 1 while counting buildings.
            /// </summary>
            private int _phase;
            /// <summary>
            /// Upper bound of the vein scan, captured on the first batch; 0 means not yet captured,
            /// so veins added later are not scanned.
            /// </summary>
            private int _veinCursor;
            /// <summary>
            /// Upper bound of the entity scan, captured the same way as _veinCursor.
            /// </summary>
            private int _buildingCursor;
            private bool _done;
            /// <summary>
            /// Aggregates keyed by vein type and product id, so veins of one type with different
            /// products are counted separately.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<string, VeinAgg> _veins =
                new System.Collections.Generic.Dictionary<string, VeinAgg>(StringComparer.Ordinal);
            /// <summary>
            /// Entity count per protoId.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<int, int> _buildings =
                new System.Collections.Generic.Dictionary<int, int>();
            /// <summary>
            /// Both scans start at index 1; slot 0 of each pool is never read.
            /// </summary>
            private int _veinIndex = 1;
            private int _buildingIndex = 1;

            public PlanetJob(JsonValue args)
            {
                _args = args;
                _planet = GameToolFormat.ResolvePlanet(args);
                if (_planet == null) throw new ArgumentException("找不到行星");
            }

            public bool Step(int budgetMs)
            {
                if (_done) return true;
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                // Each pass processes one batch, up to 200 veins or 300 entities, until the budget
                // elapses; the job then returns false and resumes from the saved indices on the
                // next call. A budget of 0 or less processes nothing.
                while (sw.ElapsedMilliseconds < budgetMs)
                {
                    if (_phase == 0)
                    {
                        bool more = StepVeins();
                        // The phase also advances when the planet has no vein pool at all.
                        if (!more) _phase = 1;
                    }
                    else
                    {
                        // Without a loaded factory the job finishes with an empty building list,
                        // e.g. for a remote planet.
                        if (_planet.factory == null || _planet.factory.entityPool == null)
                        {
                            _done = true;
                            return true;
                        }
                        bool more = StepBuildings();
                        if (!more)
                        {
                            _done = true;
                            return true;
                        }
                    }
                }
                return _done;
            }

            private bool StepVeins()
            {
                VeinData[] pool = _planet.runtimeVeinPool;
                // A missing or empty pool counts as finished, which moves the job to the building
                // phase.
                if (pool == null || pool.Length == 0) return false;
                if (_veinCursor == 0)
                    _veinCursor = Math.Min(_planet.runtimeVeinCursor, pool.Length);
                // Example: with a captured cursor of 450, successive batches cover indices 1–200,
                // 201–400, then 401–449.
                int end = Math.Min(_veinIndex + 200, _veinCursor);
                while (_veinIndex < end)
                {
                    VeinData v = pool[_veinIndex];
                    // An id of 0 marks an unused slot.
                    if (v.id != 0)
                    {
                        // Key format is type and product joined by a colon, e.g. type 3 with
                        // product 1001 gives "3:1001".
                        string key = ((int)v.type).ToString(CultureInfo.InvariantCulture) + ":"
                            + v.productId.ToString(CultureInfo.InvariantCulture);
                        VeinAgg agg;
                        if (!_veins.TryGetValue(key, out agg))
                        {
                            // Names come from the product item when there is one, otherwise from
                            // the vein type.
                            agg = new VeinAgg { Type = v.type, ProductId = v.productId,
                                Name = v.productId > 0 ? GameToolFormat.ItemName(v.productId)
                                    : GameToolFormat.VeinName(v.type) };
                            _veins[key] = agg;
                        }
                        // Negative amounts are treated as 0; the sum is a long so large totals do
                        // not overflow an int.
                        agg.Amount += Math.Max(0, v.amount);
                        agg.Count++;
                    }
                    _veinIndex++;
                }
                // True while indices remain, telling Step to keep this phase.
                return _veinIndex < _veinCursor;
            }

            private bool StepBuildings()
            {
                PlanetFactory f = _planet.factory;
                if (f == null || f.entityPool == null) return false;
                if (_buildingCursor == 0)
                    _buildingCursor = Math.Min(f.entityCursor, f.entityPool.Length);
                int end = Math.Min(_buildingIndex + 300, _buildingCursor);
                while (_buildingIndex < end)
                {
                    EntityData e = f.entityPool[_buildingIndex];
                    // Free slots (id 0) and entries without a positive protoId are not counted.
                    if (e.id != 0 && e.protoId > 0)
                    {
                        int old;
                        // When the key is missing, TryGetValue leaves old at 0, so the first
                        // entity stores 1.
                        _buildings.TryGetValue(e.protoId, out old);
                        _buildings[e.protoId] = old + 1;
                    }
                    _buildingIndex++;
                }
                return _buildingIndex < _buildingCursor;
            }

            public GameToolJobResult Finish()
            {
                JsonValue data = JsonValue.NewObject();
                data.Set("planetId", _planet.id);
                data.Set("name", _planet.displayName ?? _planet.name ?? string.Empty);
                data.Set("type", _planet.type.ToString());
                data.Set("radius", GameToolFormat.Round(_planet.radius, 0));
                data.Set("factoryLoaded", _planet.factory != null && _planet.factoryLoaded);

                System.Collections.Generic.List<VeinAgg> veins =
                    new System.Collections.Generic.List<VeinAgg>(_veins.Values);
                // Veins are listed by total amount, largest first, and are not paged.
                veins.Sort((a, b) => b.Amount.CompareTo(a.Amount));

                JsonValue veinsArr = JsonValue.NewArray();
                foreach (VeinAgg a in veins)
                {
                    JsonValue o = JsonValue.NewObject();
                    o.Set("type", a.Type.ToString());
                    o.Set("productId", a.ProductId);
                    o.Set("name", a.Name);
                    o.Set("iconTag", a.ProductId > 0
                        ? GameToolFormat.ItemIconTag(a.ProductId)
                        : GameToolFormat.VeinIconTag(a.Type));
                    o.Set("amount", a.Amount);
                    o.Set("count", a.Count);
                    veinsArr.Add(o);
                }
                data.Set("veins", veinsArr);

                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> bs =
                    new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>(_buildings);
                // Count descending, then protoId ascending, so the order is stable between calls
                // and offsets point to the same entries on later pages.
                bs.Sort((a, b) =>
                {
                    int rev = b.Value.CompareTo(a.Value);
                    if (rev != 0) return rev;
                    return a.Key.CompareTo(b.Key);
                });

                int offset = GameToolFormat.Offset(_args);
                int limit = GameToolFormat.Limit(_args, 30);
                int total = bs.Count;
                JsonValue bArr = JsonValue.NewArray();
                int pageCount = 0;
                // Example: 45 kinds, offset 30, limit 30 yields 15 entries, truncated false and
                // nextOffset -1.
                for (int i = offset; i < total && pageCount < limit; i++, pageCount++)
                {
                    System.Collections.Generic.KeyValuePair<int, int> kv = bs[i];
                    JsonValue o = JsonValue.NewObject();
                    o.Set("id", kv.Key);
                    // The protoId is passed to the item name and icon lookups as an item id.
                    o.Set("name", GameToolFormat.ItemName(kv.Key));
                    o.Set("iconTag", GameToolFormat.ItemIconTag(kv.Key));
                    o.Set("count", kv.Value);
                    bArr.Add(o);
                }
                JsonValue buildings = JsonValue.NewObject();
                buildings.Set("items", bArr);
                buildings.Set("total", total);
                buildings.Set("offset", offset);
                buildings.Set("limit", limit);
                buildings.Set("truncated", offset + pageCount < total);
                buildings.Set("nextOffset", offset + pageCount < total ? offset + pageCount : -1);
                data.Set("buildings", buildings);

                // The display line counts vein groups and building kinds, not individual veins or
                // entities.
                string display = (_planet.displayName ?? _planet.name ?? "行星")
                    + " · 矿 " + veins.Count.ToString(CultureInfo.InvariantCulture) + " 类 · 建筑 "
                    + total.ToString(CultureInfo.InvariantCulture) + " 类";
                data.Set("display", display);
                return new GameToolJobResult { Data = data,
                    Truncated = offset + pageCount < total,
                    NextOffset = offset + pageCount < total ? offset + pageCount : -1 };
            }

            /// <summary>
            /// A class rather than a struct, so the instance fetched from the dictionary can be
            /// updated in place by StepVeins.
            /// </summary>
            private sealed class VeinAgg
            {
                public EVeinType Type;
                public int ProductId;
                public string Name;
                public long Amount;
                public int Count;
            }
        }
    }

    /// <summary>
    /// 当前行星电网：能量需求、供给、储能与每张电网的满足比。
    /// </summary>
    internal sealed class PowerTool : IGameToolHandler
    {
        public string Name { get { return "game_get_power"; } }
        public int TimeoutMs { get { return 6000; } }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            PlanetData planet = GameToolFormat.ResolvePlanet(args);
            // An unresolved planet makes Build throw, so Finish fails instead of returning data.
            if (planet == null) throw new ArgumentException("找不到行星");
            JsonValue data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            data.Set("planetName", planet.displayName ?? planet.name ?? string.Empty);
            PlanetFactory factory = planet.factory;
            // An unloaded factory gives an all-zero result with an empty net list instead of an
            // error.
            if (factory == null || factory.powerSystem == null)
            {
                data.Set("factoryLoaded", false);
                data.Set("demandKw", 0);
                data.Set("servedKw", 0);
                data.Set("capacityKw", 0);
                data.Set("storedKwh", 0);
                data.Set("accumulatorKw", 0);
                data.Set("satisfactionPct", 0);
                data.Set("nets", JsonValue.NewArray());
                data.Set("display", "工厂未加载（远程行星）");
                return new GameToolJobResult { Data = data };
            }

            PowerSystem ps = factory.powerSystem;
            PowerNetwork[] nets = ps.netPool;
            long req = 0, served = 0, cap = 0, stored = 0, acc = 0;
            JsonValue netArr = JsonValue.NewArray();
            if (nets != null)
            {
                // Nets are read from index 1 up to netCursor, bounded by the array length.
                for (int i = 1; i < ps.netCursor && i < nets.Length; i++)
                {
                    PowerNetwork n = nets[i];
                    if (n == null) continue;
                    req += Math.Max(0L, n.energyRequired);
                    served += Math.Max(0L, n.energyServed);
                    cap += Math.Max(0L, n.energyCapacity);
                    stored += Math.Max(0L, n.energyStored);
                    // Unlike the other totals, accumulator flow is summed with its sign kept, so
                    // charging and discharging nets can offset each other.
                    acc += n.energyAccumulated;
                    JsonValue o = JsonValue.NewObject();
                    o.Set("id", n.id);
                    o.Set("demandKw", GameToolFormat.Round(GameToolFormat.Kw(n.energyRequired), 2));
                    o.Set("servedKw", GameToolFormat.Round(GameToolFormat.Kw(n.energyServed), 2));
                    o.Set("capacityKw", GameToolFormat.Round(GameToolFormat.Kw(n.energyCapacity), 2));
                    o.Set("storedKwh", GameToolFormat.Round(GameToolFormat.Kwh(n.energyStored), 2));
                    o.Set("accumulatorKw", GameToolFormat.Round(GameToolFormat.Kw(n.energyAccumulated), 2));
                    // A net with no requirement reports 100; otherwise, e.g., 150 served of 200
                    // required gives 75.0.
                    o.Set("satisfactionPct", n.energyRequired > 0
                        ? GameToolFormat.Round(n.energyServed * 100.0 / n.energyRequired, 1) : 100.0);
                    netArr.Add(o);
                }
            }
            // Totals are kept in raw per-tick units until here and converted once, so rounding
            // applies only to the final values.
            double demandKw = GameToolFormat.Kw(req);
            double servedKw = GameToolFormat.Kw(served);
            double capKw = GameToolFormat.Kw(cap);
            double storedKwh = GameToolFormat.Kwh(stored);
            double satisfaction = req > 0 ? served * 100.0 / req : 100.0;

            data.Set("factoryLoaded", true);
            data.Set("demandKw", GameToolFormat.Round(demandKw, 2));
            data.Set("servedKw", GameToolFormat.Round(servedKw, 2));
            data.Set("capacityKw", GameToolFormat.Round(capKw, 2));
            data.Set("storedKwh", GameToolFormat.Round(storedKwh, 2));
            data.Set("accumulatorKw", GameToolFormat.Round(GameToolFormat.Kw(acc), 2));
            data.Set("satisfactionPct", GameToolFormat.Round(satisfaction, 1));
            data.Set("demandDisplay", GameToolFormat.PowerDisplay(demandKw));
            data.Set("servedDisplay", GameToolFormat.PowerDisplay(servedKw));
            data.Set("capacityDisplay", GameToolFormat.PowerDisplay(capKw));
            data.Set("nets", netArr);
            // Counts are each pool cursor minus one, matching pools that start at index 1, and
            // never below 0.
            data.Set("generatorCount", Math.Max(0, ps.genCursor - 1));
            data.Set("consumerCount", Math.Max(0, ps.consumerCursor - 1));
            data.Set("accumulatorCount", Math.Max(0, ps.accCursor - 1));
            data.Set("display", "需求 " + GameToolFormat.PowerDisplay(demandKw)
                + " · 满足 " + GameToolFormat.Round(satisfaction, 0).ToString("0", CultureInfo.InvariantCulture)
                + "% · 储能 " + GameToolFormat.Round(storedKwh, 0).ToString("0", CultureInfo.InvariantCulture)
                + " kWh");
            return new GameToolJobResult { Data = data };
        }
    }

    /// <summary>研究：当前任务、队列、已解锁数量。</summary>
    internal sealed class ResearchTool : IGameToolHandler
    {
        public string Name { get { return "game_get_research"; } }
        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            // Build takes no arguments, so request fields are ignored.
            return new OneShotJob(Build);
        }

        private static GameToolJobResult Build()
        {
            JsonValue data = JsonValue.NewObject();
            GameHistoryData history = GameMain.data != null ? GameMain.data.history : null;
            if (history == null)
            {
                data.Set("display", "研究数据尚未就绪");
                return new GameToolJobResult { Data = data };
            }
            int current = history.currentTech;
            data.Set("currentTechId", current);
            JsonValue cur = JsonValue.NewObject();
            if (current > 0)
            {
                TechState state;
                // The state comes from the techStates dictionary when present, otherwise from
                // history.TechState for the current id.
                if (history.techStates == null || !history.techStates.TryGetValue(current, out state))
                    state = history.TechState(current);
                long needed = state.hashNeeded;
                long uploaded = state.hashUploaded;
                cur.Set("id", current);
                cur.Set("name", GameToolFormat.TechName(current));
                cur.Set("iconTag", GameToolFormat.TechIconTag(current));
                cur.Set("level", state.curLevel);
                cur.Set("hashUploaded", uploaded);
                cur.Set("hashNeeded", needed);
                // Example: 1800 of 3600 hashes gives 50.0; a needed value of 0 gives 0.
                cur.Set("progressPct", needed > 0 ? GameToolFormat.Round(uploaded * 100.0 / needed, 1) : 0);
            }
            data.Set("current", cur);
            JsonValue queue = JsonValue.NewArray();
            if (history.techQueue != null)
            {
                // Only the first 8 queue slots are read, and non-positive ids are skipped, so the
                // list can hold fewer than 8.
                for (int i = 0; i < history.techQueue.Length && i < 8; i++)
                {
                    int id = history.techQueue[i];
                    if (id <= 0) continue;
                    JsonValue o = JsonValue.NewObject();
                    o.Set("id", id);
                    o.Set("name", GameToolFormat.TechName(id));
                    o.Set("iconTag", GameToolFormat.TechIconTag(id));
                    queue.Add(o);
                }
            }
            data.Set("queue", queue);
            data.Set("techSpeed", history.techSpeed);
            int unlocked = 0;
            if (history.techStates != null)
            {
                foreach (System.Collections.Generic.KeyValuePair<int, TechState> kv in history.techStates)
                    if (kv.Value.unlocked) unlocked++;
            }
            data.Set("unlockedCount", unlocked);
            int total = 0;
            try
            {
                // Any failure while reading the tech table leaves the total at 0.
                total = LDB.techs != null && LDB.techs.dataArray != null ? LDB.techs.dataArray.Length : 0;
            }
            catch { }
            data.Set("totalTechs", total);
            // The display reuses the already rounded progress value from the JSON and rounds it
            // again to a whole percent.
            double progressPct = current > 0 ? cur["progressPct"].AsDouble(0) : 0;
            data.Set("display", current > 0
                ? "研究 " + GameToolFormat.TechName(current) + " "
                    + GameToolFormat.Round(progressPct, 0).ToString("0", CultureInfo.InvariantCulture) + "% · 已解锁 "
                    + unlocked.ToString(CultureInfo.InvariantCulture)
                : "当前没有研究任务 · 已解锁 " + unlocked.ToString(CultureInfo.InvariantCulture));
            return new GameToolJobResult { Data = data };
        }
    }
}
