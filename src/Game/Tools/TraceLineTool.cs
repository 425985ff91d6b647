/*
 * Maps a production line as a breadth-first search from one seed entity over a directed graph. The
 * graph is built from the planet's inserters (pick target to insert target) and belts (belt to its
 * output and input belts). Start resolves the planet and defers Build to a OneShotJob. Build
 * checks the factory and seed and clamps the depth and node limits. It then indexes every edge
 * under its source entity, walks outward, and emits deduplicated nodes and edges with the depth
 * and truncation recorded.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    // 产线拓扑 BFS：从一个实体起沿传送带 / 分拣臂邻接展开，带环检测与截断。
    internal sealed class TraceLineTool : IGameToolHandler
    {
        /// <summary>
        /// One directed connection between two entity ids; Kind is "inserter" or "belt".
        /// </summary>
        sealed class Edge
        {
            public int From;
            public int To;
            public string Kind;
        }

        public string Name { get { return "game_trace_line"; } }
        public int TimeoutMs { get { return 15000; } }

        /// <summary>
        /// Throws ArgumentException when no planet can be resolved, before any job is created.
        /// </summary>
        public IGameToolJob Start(JsonValue args)
        {
            var planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");
            return new OneShotJob(() => Build(planet, args));
        }

        /// <summary>
        /// Returns available = false with a display message when the factory is not loaded or the
        /// seed entity is invalid; otherwise it returns the full graph.
        /// </summary>
        static GameToolJobResult Build(PlanetData planet, JsonValue args)
        {
            var data = JsonValue.NewObject();
            var f = planet.factory;
            if (f == null || f.entityPool == null)
            {
                data.Set("available", false);
                data.Set("display", "该行星的工厂尚未加载");
                return new GameToolJobResult { Data = data };
            }

            int seed = args["entityId"].AsInt(0);
            if (!EntityToolUtil.HasEntity(f, seed))
            {
                data.Set("available", false);
                data.Set("display", "seed entityId 无效");
                return new GameToolJobResult { Data = data };
            }
            // depth is clamped to 1..60 (default 20) and maxNodes to 2..300 (default 200); for
            // example depth 100 becomes 60 and maxNodes 1 becomes 2.
            int maxDepth = Math.Max(1, Math.Min(60, args["depth"].AsInt(20)));
            int maxNodes = Math.Max(2, Math.Min(300, args["maxNodes"].AsInt(200)));

            // 邻接表：分拣臂 pick->insert、传送带 belt->belt
            var adj = new Dictionary<int, List<Edge>>();

            var fs = f.factorySystem;
            if (fs != null && fs.inserterPool != null)
            {
                // Slots from 1 up to the lower of cursor and array length are scanned; slot 0 is
                // skipped and entries with id 0 are treated as empty.
                int n = Math.Min(fs.inserterCursor, fs.inserterPool.Length);
                for (int i = 1; i < n; i++)
                {
                    var ins = fs.inserterPool[i];
                    if (ins.id == 0) continue;
                    Link(adj, ins.pickTarget, ins.insertTarget, "inserter");
                }
            }

            var ct = f.cargoTraffic;
            if (ct != null && ct.beltPool != null)
            {
                int n = Math.Min(ct.beltCursor, ct.beltPool.Length);
                for (int i = 1; i < n; i++)
                {
                    var b = ct.beltPool[i];
                    if (b.id == 0) continue;
                    int self = b.entityId;
                    // outputId and the input ids are belt pool indices, converted here to entity
                    // ids; an index of 0 gives entity 0, which Link ignores. Every edge is stored
                    // under this belt, so the search from a belt reaches its output and also its
                    // input belts.
                    Link(adj, self, b.outputId > 0 ? ct.beltPool[b.outputId].entityId : 0, "belt");
                    Link(adj, self, b.backInputId > 0 ? ct.beltPool[b.backInputId].entityId : 0, "belt");
                    Link(adj, self, b.leftInputId > 0 ? ct.beltPool[b.leftInputId].entityId : 0, "belt");
                    Link(adj, self, b.rightInputId > 0 ? ct.beltPool[b.rightInputId].entityId : 0, "belt");
                }
            }

            // Every visited node gets its hop count from the seed in depthOf; the seed is depth 0.
            var visited = new HashSet<int> { seed };
            var queue = new Queue<int>();
            var depthOf = new Dictionary<int, int> { { seed, 0 } };
            queue.Enqueue(seed);
            var edges = new List<Edge>();
            bool truncated = false;

            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                int d = depthOf[cur];
                List<Edge> next;
                // Nodes at the depth limit stay in the output but are not expanded.
                if (d >= maxDepth) continue;
                if (!adj.TryGetValue(cur, out next)) continue;
                foreach (var e in next)
                {
                    int other = e.From == cur ? e.To : e.From;
                    if (e.From != cur && e.To != cur) continue;
                    // The edge is recorded even when its target was already visited, so loops show
                    // up as edges back to earlier nodes without queueing them again.
                    AddEdge(edges, e);
                    if (visited.Add(other))
                    {
                        depthOf[other] = d + 1;
                        // The node that brings the count to maxNodes is kept with its depth but
                        // not queued, and the search stops. Example: with maxNodes 2, the seed
                        // plus its first new neighbour ends the search as truncated.
                        if (visited.Count >= maxNodes) { truncated = true; break; }
                        queue.Enqueue(other);
                    }
                }
                if (truncated) break;
            }

            var nodes = JsonValue.NewArray();
            foreach (int id in visited)
            {
                // Node ids come from inserter and belt targets and are used directly as entityPool
                // indices.
                var ed = f.entityPool[id];
                var o = JsonValue.NewObject();
                o.Set("id", id);
                o.Set("protoId", (int)ed.protoId);
                o.Set("protoName", EntityToolUtil.ProtoName(ed.protoId));
                o.Set("category", EntityToolUtil.Category(ed));
                o.Set("depth", depthOf[id]);
                o.Set("pos", EntityToolUtil.Vec3(ed.pos));
                nodes.Add(o);
            }

            var earr = JsonValue.NewArray();
            var dedup = new HashSet<string>();
            foreach (var e in edges)
            {
                // Each from/to/kind triple is emitted once.
                string key = e.From + ">" + e.To + ":" + e.Kind;
                if (!dedup.Add(key)) continue;
                var o = JsonValue.NewObject();
                o.Set("from", e.From);
                o.Set("to", e.To);
                o.Set("kind", e.Kind);
                earr.Add(o);
            }

            data.Set("available", true);
            data.Set("planetId", planet.id);
            data.Set("seed", seed);
            data.Set("depthLimit", maxDepth);
            data.Set("nodeCount", visited.Count);
            data.Set("edgeCount", earr.Count);
            data.Set("truncated", truncated);
            data.Set("nodes", nodes);
            data.Set("edges", earr);
            data.Set("display", "产线拓扑 · 节点 " + visited.Count + " · 连接 " + earr.Count + (truncated ? " · 已截断" : ""));
            return new GameToolJobResult { Data = data };
        }

        // 分拣臂与传送带都是单向关系：挂在源一侧做正向展开，避免把整条轨道当成一个连通块
        static void Link(Dictionary<int, List<Edge>> map, int from, int to, string kind)
        {
            // Non-positive ids and self-links are ignored. The edge is filed only under from, so
            // the search follows it in one direction only.
            if (from <= 0 || to <= 0 || from == to) return;
            List<Edge> list;
            if (!map.TryGetValue(from, out list)) { list = new List<Edge>(); map[from] = list; }
            list.Add(new Edge { From = from, To = to, Kind = kind });
        }

        /// <summary>
        /// A linear scan per insert keeps the list free of duplicate from/to/kind triples.
        /// </summary>
        static void AddEdge(List<Edge> edges, Edge edge)
        {
            foreach (var x in edges)
                if (x.From == edge.From && x.To == edge.To && x.Kind == edge.Kind) return;
            edges.Add(edge);
        }
    }
}
