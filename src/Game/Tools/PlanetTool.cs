using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Implements game_get_planet as an incremental job. Step first aggregates veins, then counts
    /// buildings, a bounded batch per pass, so a large planet is spread over several Step calls
    /// within the 12 s timeout. Finish builds the JSON from the totals collected.
    /// </summary>
    internal sealed class PlanetTool : IGameToolHandler
    {
        public string Name
        {
            get { return "game_get_planet"; }
        }

        public int TimeoutMs
        {
            get { return 12000; }
        }

        public IGameToolJob Start(JsonValue args)
        {
            return new PlanetJob(args);
        }

        private sealed class PlanetJob : IGameToolJob
        {
            private readonly JsonValue _args;
            private readonly PlanetData _planet;
            private readonly string _veinsMode;
            private readonly int _veinOffset;
            private readonly int _veinLimit;
            /// <summary>
            /// The key is "type:productId", so one vein type with different products gets separate
            /// rows.
            /// </summary>
            private readonly Dictionary<string, VeinAgg> _veins = new Dictionary<string, VeinAgg>(StringComparer.Ordinal);
            private readonly Dictionary<int, int> _buildings = new Dictionary<int, int>();
            /// <summary>
            /// 0 means aggregating veins; 1 means counting buildings.
            /// </summary>
            private int _phase;
            /// <summary>
            /// Both scans start at 1, so slot 0 of either pool is never read.
            /// </summary>
            private int _veinIndex = 1;
            /// <summary>
            /// 0 means "not captured yet". The first batch fixes the scan bound, so entries added
            /// to the pool later are not visited by this job.
            /// </summary>
            private int _veinCursor;
            private int _buildingIndex = 1;
            private int _buildingCursor;
            private bool _done;

            private sealed class VeinAgg
            {
                public EVeinType Type;
                public int ProductId;
                public string Name;
                public long Amount;
                public int Count;
            }

            public PlanetJob(JsonValue args)
            {
                _args = args;
                _planet = GameToolFormat.ResolvePlanet(args);
                if (_planet == null)
                {
                    throw new ArgumentException("找不到行星");
                }
                // Trimmed and lower-cased, so " Groups " is accepted. A missing argument means
                // "summary".
                _veinsMode = (args["veins"].AsString("summary") ?? "summary").Trim().ToLowerInvariant();
                if (_veinsMode != "summary" && _veinsMode != "groups" && _veinsMode != "nodes" && _veinsMode != "all")
                {
                    throw new ArgumentException("veins 只能是 summary / groups / nodes / all");
                }
                // A negative offset becomes 0. A limit of 0 or less falls back to 50, and anything
                // above 200 is capped, e.g. 500 becomes 200.
                _veinOffset = Math.Max(0, args["veinOffset"].AsInt(0));
                _veinLimit = args["veinLimit"].AsInt(50);
                if (_veinLimit <= 0) { _veinLimit = 50; }
                if (_veinLimit > 200) { _veinLimit = 200; }
            }

            /// <summary>
            /// Returns true only when both scans are done. The budget is checked between batches,
            /// so one pass can overrun it by up to one batch (200 veins or 300 entities).
            /// </summary>
            public bool Step(int budgetMs)
            {
                if (_done)
                {
                    return true;
                }
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < budgetMs)
                {
                    if (_phase == 0)
                    {
                        if (!StepVeins())
                        {
                            _phase = 1;
                        }
                        // Re-enter the loop so the budget check runs before the building phase
                        // starts.
                        continue;
                    }
                    // Without a loaded factory the job ends with the vein summary and no building
                    // counts.
                    if (_planet.factory == null || _planet.factory.entityPool == null)
                    {
                        _done = true;
                        break;
                    }
                    if (!StepBuildings())
                    {
                        _done = true;
                        break;
                    }
                }
                return _done;
            }

            private bool StepVeins()
            {
                var pool = _planet.runtimeVeinPool;
                // An empty pool returns false, which moves Step straight to the building phase.
                if (pool == null || pool.Length == 0)
                {
                    return false;
                }
                if (_veinCursor == 0)
                {
                    _veinCursor = Math.Min(_planet.runtimeVeinCursor, pool.Length);
                }
                // At most 200 entries per call. With a cursor of 450 the calls cover 1–200,
                // 201–400 and 401–449.
                int end = Math.Min(_veinIndex + 200, _veinCursor);
                for (; _veinIndex < end; _veinIndex++)
                {
                    var vein = pool[_veinIndex];
                    // id 0 marks an unused slot.
                    if (vein.id == 0)
                    {
                        continue;
                    }
                    string key = ((int)vein.type).ToString(CultureInfo.InvariantCulture) + ":" + vein.productId.ToString(CultureInfo.InvariantCulture);
                    VeinAgg agg;
                    if (!_veins.TryGetValue(key, out agg))
                    {
                        agg = new VeinAgg
                        {
                            Type = vein.type,
                            ProductId = vein.productId,
                            Name = vein.productId > 0 ? GameToolFormat.ItemName(vein.productId) : GameToolFormat.VeinName(vein.type)
                        };
                        _veins[key] = agg;
                    }
                    // A negative amount adds nothing, but the vein still counts toward Count.
                    agg.Amount += Math.Max(0, vein.amount);
                    agg.Count++;
                }
                return _veinIndex < _veinCursor;
            }

            private bool StepBuildings()
            {
                var factory = _planet.factory;
                if (factory == null || factory.entityPool == null)
                {
                    return false;
                }
                if (_buildingCursor == 0)
                {
                    _buildingCursor = Math.Min(factory.entityCursor, factory.entityPool.Length);
                }
                int end = Math.Min(_buildingIndex + 300, _buildingCursor);
                for (; _buildingIndex < end; _buildingIndex++)
                {
                    var ent = factory.entityPool[_buildingIndex];
                    // Skips empty slots and entities without a positive prototype id.
                    if (ent.id == 0 || ent.protoId <= 0)
                    {
                        continue;
                    }
                    int count;
                    // A missing key leaves count at 0, so the first sighting stores 1.
                    _buildings.TryGetValue((int)ent.protoId, out count);
                    _buildings[(int)ent.protoId] = count + 1;
                }
                return _buildingIndex < _buildingCursor;
            }

            /// <summary>
            /// The vein summary is sorted but never paged. Only buildings use the shared
            /// offset/limit arguments.
            /// </summary>
            public GameToolJobResult Finish()
            {
                var root = JsonValue.NewObject();
                root.Set("planetId", _planet.id);
                root.Set("name", _planet.displayName ?? _planet.name ?? string.Empty);
                root.Set("type", _planet.type.ToString());
                root.Set("radius", GameToolFormat.Round(_planet.radius, 0));
                root.Set("factoryLoaded", _planet.factory != null && _planet.factoryLoaded);

                var veins = new List<VeinAgg>(_veins.Values);
                // Descending by amount. List.Sort is not stable, so veins with equal amounts have
                // no fixed order.
                veins.Sort(delegate(VeinAgg a, VeinAgg b) { return b.Amount.CompareTo(a.Amount); });
                var veinArray = JsonValue.NewArray();
                foreach (var v in veins)
                {
                    var row = JsonValue.NewObject();
                    row.Set("type", v.Type.ToString());
                    row.Set("productId", v.ProductId);
                    row.Set("name", v.Name);
                    row.Set("iconTag", v.ProductId > 0 ? GameToolFormat.ItemIconTag(v.ProductId) : GameToolFormat.VeinIconTag(v.Type));
                    row.Set("amount", v.Amount);
                    row.Set("count", v.Count);
                    veinArray.Add(row);
                }
                root.Set("veins", veinArray);

                if (_veinsMode == "groups" || _veinsMode == "all")
                {
                    AppendVeinGroups(root);
                }
                if (_veinsMode == "nodes" || _veinsMode == "all")
                {
                    AppendVeinNodes(root);
                }

                var buildingsSorted = new List<KeyValuePair<int, int>>(_buildings);
                // Count descending, then prototype id ascending. This total order keeps pages
                // consistent between calls.
                buildingsSorted.Sort(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b)
                {
                    int by = b.Value.CompareTo(a.Value);
                    return by != 0 ? by : a.Key.CompareTo(b.Key);
                });
                int offset = GameToolFormat.Offset(_args);
                int limit = GameToolFormat.Limit(_args, 30, 100);
                int total = buildingsSorted.Count;
                var buildingArray = JsonValue.NewArray();
                int emitted = 0;
                // If offset is at or past total, no rows are emitted and the result reports not
                // truncated.
                for (int i = offset; i < total && emitted < limit; i++, emitted++)
                {
                    var item = buildingsSorted[i];
                    var row = JsonValue.NewObject();
                    row.Set("id", item.Key);
                    row.Set("name", GameToolFormat.ItemName(item.Key));
                    row.Set("iconTag", GameToolFormat.ItemIconTag(item.Key));
                    row.Set("count", item.Value);
                    buildingArray.Add(row);
                }
                var buildings = JsonValue.NewObject();
                buildings.Set("items", buildingArray);
                buildings.Set("total", total);
                buildings.Set("offset", offset);
                buildings.Set("limit", limit);
                buildings.Set("truncated", offset + emitted < total);
                // -1 means the last row was reached. With total 45, offset 30 and limit 30, 15
                // rows are emitted and nextOffset is -1.
                buildings.Set("nextOffset", offset + emitted < total ? offset + emitted : -1);
                root.Set("buildings", buildings);
                string display = (_planet.displayName ?? _planet.name ?? "行星") + " · 矿 " + veins.Count.ToString(CultureInfo.InvariantCulture) + " 类 · 建筑 " + total.ToString(CultureInfo.InvariantCulture) + " 类";
                if (_veinsMode == "groups" || _veinsMode == "all")
                {
                    display += " · 矿群按位置见 veinGroups";
                }
                if (_veinsMode == "nodes" || _veinsMode == "all")
                {
                    display += " · 逐矿脉见 veinNodes";
                }
                root.Set("display", display);
                // The job-level paging mirrors the building list only. Vein-node paging is
                // reported inside veinNodes.
                return new GameToolJobResult
                {
                    Data = root,
                    Truncated = offset + emitted < total,
                    NextOffset = offset + emitted < total ? offset + emitted : -1
                };
            }

            /// <summary>产物类型经 LDB VeinProto 的 MiningItem 解析。</summary>
            private static int VeinProductId(EVeinType type)
            {
                // A missing prototype or any exception yields 0, and callers then fall back to the
                // vein-type name and icon.
                try
                {
                    VeinProto proto = LDB.veins != null ? LDB.veins.Select((int)type) : null;
                    if (proto != null && proto.MiningItem > 0)
                    {
                        return proto.MiningItem;
                    }
                }
                catch
                {
                }
                return 0;
            }

            /// <summary>矿脉点群（VeinGroup）：各组的中心坐标。</summary>
            private void AppendVeinGroups(JsonValue data)
            {
                VeinGroup[] groups = null;
                // Prefer the factory's groups when it has any; otherwise use the planet's own
                // array.
                if (_planet != null && _planet.factory != null && _planet.factory.veinGroups != null && _planet.factory.veinGroups.Length > 0)
                {
                    groups = _planet.factory.veinGroups;
                }
                else if (_planet != null)
                {
                    groups = _planet.veinGroups;
                }
                // A length of 0 or 1 holds nothing beyond reserved slot 0, so there are no groups.
                // With a factory present the groups are reported as not ready; without one, the
                // planet is reported as not scanned.
                if (groups == null || groups.Length <= 1)
                {
                    data.Set("veinGroupsAvailable", false);
                    data.Set("veinGroupsReason", _planet != null && _planet.factory != null ? "vein_groups_not_ready" : "planet_not_scanned");
                    return;
                }
                var arr = JsonValue.NewArray();
                int emitted = 0;
                // veinGroups 下标 0 为保留位
                for (int i = 1; i < groups.Length; i++)
                {
                    VeinGroup g = groups[i];
                    if (g.isNull || g.count <= 0)
                    {
                        continue;
                    }
                    int productId = VeinProductId(g.type);
                    var row = JsonValue.NewObject();
                    row.Set("groupIndex", i);
                    row.Set("type", g.type.ToString());
                    row.Set("productId", productId);
                    row.Set("name", productId > 0 ? GameToolFormat.ItemName(productId) : GameToolFormat.VeinName(g.type));
                    row.Set("iconTag", productId > 0 ? GameToolFormat.ItemIconTag(productId) : GameToolFormat.VeinIconTag(g.type));
                    row.Set("count", g.count);
                    row.Set("amount", g.amount);
                    // g.pos is scaled by realRadius before use. A near-zero vector (length under
                    // 0.001) would give no direction, so the +Y point at realRadius is used
                    // instead and every row still gets a location.
                    if (g.pos.sqrMagnitude > 1e-6f)
                    {
                        GameToolFormat.SetLocation(row, _planet, g.pos * _planet.realRadius, "location");
                    }
                    else
                    {
                        GameToolFormat.SetLocation(row, _planet, Vector3.up * _planet.realRadius, "location");
                    }
                    arr.Add(row);
                    emitted++;
                }
                data.Set("veinGroupsAvailable", true);
                data.Set("veinGroupCount", emitted);
                data.Set("veinGroups", arr);
            }

            /// <summary>
            /// 逐矿脉点（runtimeVeinPool），可按 veinOffset / veinLimit 分页。
            /// </summary>
            private void AppendVeinNodes(JsonValue data)
            {
                // Node listing requires a loaded factory, even though the pool is read from the
                // planet.
                if (_planet.factory == null)
                {
                    data.Set("veinNodesAvailable", false);
                    data.Set("veinNodesReason", "factory_not_loaded");
                    return;
                }
                var pool = _planet.runtimeVeinPool;
                if (pool == null || pool.Length == 0)
                {
                    data.Set("veinNodesAvailable", false);
                    data.Set("veinNodesReason", "vein_pool_empty");
                    return;
                }
                // Re-read here, so the bound can differ from the one captured during Step.
                int cursor = Math.Min(_planet.runtimeVeinCursor, pool.Length);
                var arr = JsonValue.NewArray();
                int seen = 0;
                int emitted = 0;
                for (int i = 1; i < cursor; i++)
                {
                    VeinData v = pool[i];
                    if (v.id == 0)
                    {
                        continue;
                    }
                    seen++;
                    if (seen <= _veinOffset)
                    {
                        continue;
                    }
                    // Keep looping instead of breaking, so seen reaches the full live count used
                    // as total.
                    if (emitted >= _veinLimit)
                    {
                        continue;
                    }
                    var row = JsonValue.NewObject();
                    row.Set("id", v.id);
                    row.Set("type", v.type.ToString());
                    row.Set("productId", v.productId);
                    row.Set("name", v.productId > 0 ? GameToolFormat.ItemName(v.productId) : GameToolFormat.VeinName(v.type));
                    row.Set("iconTag", v.productId > 0 ? GameToolFormat.ItemIconTag(v.productId) : GameToolFormat.VeinIconTag(v.type));
                    row.Set("amount", v.amount);
                    row.Set("groupIndex", (int)v.groupIndex);
                    row.Set("minerCount", v.minerCount);
                    GameToolFormat.SetLocation(row, _planet, v.pos, "location");
                    arr.Add(row);
                    emitted++;
                }
                var page = JsonValue.NewObject();
                page.Set("items", arr);
                page.Set("total", seen);
                page.Set("offset", _veinOffset);
                page.Set("limit", _veinLimit);
                page.Set("truncated", _veinOffset + emitted < seen);
                // With 120 live veins, offset 100 and limit 50, 20 rows are emitted and nextOffset
                // is -1.
                page.Set("nextOffset", _veinOffset + emitted < seen ? _veinOffset + emitted : -1);
                data.Set("veinNodesAvailable", true);
                data.Set("veinNodes", page);
            }
        }
    }
}
