/*
 * Draws a top-down character map of factory buildings around a centre, one character per square
 * cell of cellSize metres, with x mapped to columns and z to rows. Build clamps the radius and
 * derives the cell size and grid size. It resolves the centre with ResolveCenter, then projects
 * each live entity into a cell. CharFor picks each entity's character and Rank decides which
 * entity wins a shared cell. The counts follow what each cell finally shows, and the legend is
 * emitted in Chars order with KindOf labels.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>布局图(纯读):区域建筑的字符示意图,给 AI"看见"厂房铺设。</summary>
    internal sealed class RenderLayoutTool : IGameToolHandler
    {
        public string Name { get { return "game_render_layout"; } }

        public int TimeoutMs { get { return 10000; } }

        public IGameToolJob Start(JsonValue args)
        {
            var planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");
            return new OneShotJob(() => Build(planet, args));
        }

        private static GameToolJobResult Build(PlanetData planet, JsonValue args)
        {
            var factory = planet.factory;
            var data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            if (factory == null || factory.entityPool == null)
            {
                data.Set("available", false);
                data.Set("display", "该行星的工厂尚未加载");
                return new GameToolJobResult { Data = data };
            }
            // Default 40 m, clamped to 4–400.
            var radius = args["radius"].AsDouble(40.0);
            if (radius < 4.0) radius = 4.0;
            if (radius > 400.0) radius = 400.0;
            var cell = args["cellSize"].AsDouble(0.0);
            // With no positive cellSize, the cell is sized so the diameter spans MaxHeight rows (and
            // so fits the wider MaxWidth columns too), but never less than 2 m. For example, radius
            // 40 gives 80 / 40 = 2 m, and radius 400 gives 20 m.
            if (cell <= 0.0) cell = Math.Max(2.0, (radius * 2.0) / MaxHeight);
            // Columns cover the diameter at cellSize but stay between 8 and MaxWidth; radius 40
            // with a 2 m cell gives 40 columns.
            var width = Math.Max(8, Math.Min(MaxWidth, (int)Math.Ceiling((radius * 2.0) / cell)));
            // Height is capped at 40 rows while width allows 100. With radius 400 and an explicit
            // 8 m cellSize, the grid covers the full 800 m in X but only 320 m in Z around the centre.
            var height = Math.Max(6, Math.Min(MaxHeight, (int)Math.Ceiling((radius * 2.0) / cell)));
            string source;
            var center = ResolveCenter(planet, factory, args, out source);
            // The origin is the grid's minimum-x, minimum-z corner, centred on the resolved point
            // using the actual grid extent rather than the radius.
            var originX = center.x - width * cell * 0.5;
            var originZ = center.z - height * cell * 0.5;
            // Cells start as spaces, which rank 0, so any building character takes an empty cell.
            char[,] cells = new char[height, width];
            for (var row = 0; row < height; row++)
                for (var col = 0; col < width; col++)
                    cells[row, col] = ' ';
            var counts = new Dictionary<char, int>();
            var bound = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (var i = 1; i < bound; i++)
            {
                var entity = factory.entityPool[i];
                if (entity.id != i || entity.protoId <= 0) continue;
                // Floor sends positions just below the origin out of range so they are dropped instead of
                // truncating into the edge column or row. Rows run from +Z at the top to -Z at the bottom.
                var col = (int)Math.Floor((entity.pos.x - originX) / cell);
                // With a 2 m cell and 40 rows, originZ is centre.z − 40, so an entity exactly at
                // centre.z lands at floor(40/2)=20 and row 39−20=19.
                var row = height - 1 - (int)Math.Floor((entity.pos.z - originZ) / cell);
                if (col < 0 || col >= width || row < 0 || row >= height) continue;
                var ch = CharFor(factory, entity);
                // 同一格多建筑时保留更"重要"的字符,并记录次数。
                if (Rank(ch) < Rank(cells[row, col])) continue;
                // counts records cells showing each character, not buildings, so the character
                // being replaced loses one; the floor at zero keeps it from going negative.
                if (cells[row, col] != ' ')
                {
                    int prev;
                    counts.TryGetValue(cells[row, col], out prev);
                    counts[cells[row, col]] = Math.Max(0, prev - 1);
                }
                cells[row, col] = ch;
                int c;
                counts.TryGetValue(ch, out c);
                counts[ch] = c + 1;
            }
            var rows = JsonValue.NewArray();
            for (var row = 0; row < height; row++)
            {
                var chars = new char[width];
                for (var col = 0; col < width; col++) chars[col] = cells[row, col];
                rows.Add(new string(chars));
            }
            var legend = JsonValue.NewArray();
            // Legend order follows Chars, and characters that show in no cell are left out.
            foreach (var ch in Chars)
            {
                int n;
                if (!counts.TryGetValue(ch, out n) || n <= 0) continue;
                var item = JsonValue.NewObject();
                item.Set("char", ch.ToString());
                item.Set("kind", KindOf(ch));
                item.Set("count", n);
                legend.Add(item);
            }
            data.Set("available", true);
            data.Set("grid", rows);
            data.Set("width", width);
            data.Set("height", height);
            data.Set("cellSize", GameToolFormat.Round(cell, 2));
            // The origin takes the centre's y, since the grid is flat.
            data.Set("origin", GameToolFormat.Location(planet, new Vector3((float)originX, center.y, (float)originZ)));
            data["origin"].Set("centerSource", source);
            data.Set("legend", legend);
            data.Set("orientation", "上=+Z，左=-X；每个字符代表一个 cellSize 米方格");
            data.Set("display", "布局图 " + width + "×" + height + " · 格子 " + GameToolFormat.Round(cell, 1) + "m");
            return new GameToolJobResult { Data = data };
        }

        /// <summary>
        /// Priority: a live entity from "entityId", then an explicit "center" point, then the main
        /// player's position, with the world origin as the last resort.
        /// </summary>
        private static Vector3 ResolveCenter(PlanetData planet, PlanetFactory factory, JsonValue args, out string source)
        {
            var id = args["entityId"].AsInt(0);
            if (id > 0 && id < factory.entityPool.Length)
            {
                var entity = factory.entityPool[id];
                if (entity.id == id && entity.protoId > 0) { source = "entity"; return entity.pos; }
            }
            var centerArg = args["center"];
            Vector3 point;
            if (GameToolFormat.TryReadPoint(planet, centerArg, out point)) { source = "explicit"; return point; }
            source = "player";
            var player = GameMain.data != null ? GameMain.data.mainPlayer : null;
            return player != null ? player.position : Vector3.zero;
        }

        /// <summary>
        /// The first matching component wins, in this order: station, assembler, storage,
        /// generator, miner, inserter, belt. Anything else becomes '#'.
        /// </summary>
        private static char CharFor(PlanetFactory factory, EntityData entity)
        {
            if (entity.stationId > 0) return 'S';
            if (entity.assemblerId > 0) return 'M';
            if (entity.storageId > 0) return 'B';
            if (entity.powerGenId > 0) return 'P';
            if (entity.minerId > 0) return 'V';
            if (entity.inserterId > 0) return '>';
            if (entity.beltId > 0) return '=';
            return '#';
        }

        /// <summary>
        /// Higher ranks win shared cells; spaces and unknown characters rank 0.
        /// </summary>
        private static int Rank(char ch)
        {
            switch (ch)
            {
                case 'S': return 9;
                case 'M': return 8;
                case 'B': return 7;
                case 'P': return 6;
                case 'V': return 5;
                case '>': return 4;
                case '=': return 3;
                case '#': return 1;
                default: return 0;
            }
        }

        private static string KindOf(char ch)
        {
            switch (ch)
            {
                case 'S': return "物流站";
                case 'M': return "生产设备";
                case 'B': return "仓储";
                case 'P': return "发电";
                case 'V': return "采矿";
                case '>': return "分拣器";
                case '=': return "传送带";
                default: return "其它";
            }
        }

        /// <summary>
        /// Row and column caps; with 40 rows, the default cell size is at least diameter / 40.
        /// </summary>
        private const int MaxWidth = 100;
        private const int MaxHeight = 40;
        /// <summary>
        /// Fixes the order of legend entries.
        /// </summary>
        private const string Chars = "MSBPV>=#";
    }
}
