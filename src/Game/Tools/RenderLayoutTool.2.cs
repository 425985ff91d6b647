/*
 * Draws a top-down character map of the buildings around a center point on one planet's factory.
 * Start resolves the planet and defers to Build in a one-shot job. Build sizes a grid from radius
 * and cellSize, places it so the center sits in the middle, and drops each live entity into the
 * cell under its X/Z position. CharFor picks each entity's symbol and Rank decides which symbol
 * wins a shared cell. kindCount tracks how many cells show each symbol, so the legend reports cell
 * counts rather than building counts.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools;

/// <summary>
/// 把指定区域内的建筑渲染成字符布局图。
///
/// 视角：从星球上空俯视，X→右、Z→上。
/// 颜色编码（字符）：
///   'M' = 生产设备(assembler/熔炉)   'S' = 物流站(stationId)
///   'B' = 仓储(storageId)            'P' = 发电(powerGenId)
///   'V' = 采矿机 (minerId)           '>' = 分拣器 (inserterId)
///   '=' = 传送带  (beltId)            '#' = 其它
///   ' ' = 空地
/// </summary>
internal sealed class RenderLayoutTool : IGameToolHandler {
    public string Name => "game_render_layout";
    public int TimeoutMs => 10_000;

    // 宽高上限让 JSON 输出不至于爆
    private const int MaxWidth = 100;
    private const int MaxHeight = 40;
    /// <summary>
    /// Fixes the order of legend entries; only symbols listed here can appear in the legend.
    /// </summary>
    private const string Chars = "MSBPV>=#";

    public IGameToolJob Start(JsonValue args) {
        var planet = GameToolFormat.ResolvePlanet(args) ?? throw new ArgumentException("找不到行星");
        return new OneShotJob(() => Build(planet, args));
    }

    private static GameToolJobResult Build(PlanetData planet, JsonValue args) {
        PlanetFactory? factory = planet.factory;
        var data = JsonValue.NewObject();
        data.Set("planetId", planet.id);
        if (factory == null || factory.entityPool == null) {
            data.Set("available", false);
            data.Set("display", "该行星的工厂尚未加载");
            return new GameToolJobResult { Data = data };
        }

        // 半径钳制到 [4, 400]
        double radius = args["radius"].AsDouble(40.0);
        if (radius < 4) radius = 4;
        if (radius > 400) radius = 400;
        // A missing, zero or negative cellSize selects the automatic size below.
        double cellSize = args["cellSize"].AsDouble(0.0);
        // With no cellSize given, cells are at least 2 m and wide enough to fit the diameter into
        // 40 rows (and so into 100 columns); for a radius of 40 that is max(2, 2) = 2 m, so 40 columns.
        if (cellSize <= 0) cellSize = Math.Max(2.0, radius * 2 / MaxHeight);
        // Both dimensions have floors (8 columns, 6 rows), so a large cellSize gives a grid wider
        // than the diameter. Radius 20 with cellSize 10 gives ceil(4)=4, raised to 8×6 cells
        // covering 80 m by 60 m.
        int width = Math.Max(8, Math.Min(MaxWidth, (int)Math.Ceiling(radius * 2 / cellSize)));
        // Width and height both come from the same diameter, so with a small explicit cellSize the
        // rows are capped at 40 while the columns reach 100, and part of the Z extent falls outside
        // the grid.
        int height = Math.Max(6, Math.Min(MaxHeight, (int)Math.Ceiling(radius * 2 / cellSize)));

        Vector3 center = ResolveCenter(factory, args, out string centerSource);
        // The origin is the grid's low-X, low-Z corner, half the grid extent away from the center;
        // center x 100, width 40 and cellSize 2 give originX 60.
        double originX = center.x - width * cellSize * 0.5;
        double originZ = center.z - height * cellSize * 0.5;

        var grid = new char[height, width];
        for (int r = 0; r < height; r++) {
            for (int c = 0; c < width; c++) grid[r, c] = ' ';
        }

        // 优先级：S > M > B > P > V(采矿) > >(分拣) > =(传送带) > #(其它)
        // 高优先级覆盖低优先级（物流站优先于传送带）
        var kindCount = new Dictionary<char, int>();
        int maxId = Math.Min(factory.entityCursor, factory.entityPool.Length);
        for (int id = 1; id < maxId; id++) {
            EntityData e = factory.entityPool[id];
            if (e.id != id || e.protoId <= 0) continue;
            // Floor maps a position to its cell, so a position just below the origin lands in -1
            // and is dropped rather than folded into cell 0.
            int col = (int)Math.Floor((e.pos.x - originX) / cellSize);
            int row = (int)Math.Floor((e.pos.z - originZ) / cellSize);
            // Only X and Z place an entity, and height is ignored; entities outside the grid are
            // skipped.
            if (col < 0 || col >= width || row < 0 || row >= height) continue;
            char ch = CharFor(factory, e);
            // Blank cells rank 0, so any entity claims one. On an equal rank the later entity
            // replaces the earlier one, and the decrement followed by the increment leaves that
            // symbol's count unchanged.
            if (Rank(ch) >= Rank(grid[row, col])) {
                if (grid[row, col] != ' ') {
                    kindCount.TryGetValue(grid[row, col], out int old);
                    kindCount[grid[row, col]] = Math.Max(0, old - 1);
                }
                grid[row, col] = ch;
                kindCount.TryGetValue(ch, out int prev);
                kindCount[ch] = prev + 1;
            }
        }

        var gridJson = JsonValue.NewArray();
        // Rows are emitted from the highest Z row downward, so the first string is the top of the
        // map and +Z points up.
        for (int r = height - 1; r >= 0; r--) {
            var row = new char[width];
            for (int c = 0; c < width; c++) row[c] = grid[r, c];
            gridJson.Add(new string(row));
        }

        var legend = JsonValue.NewArray();
        // Legend entries follow Chars order and omit symbols with no remaining cells.
        for (int i = 0; i < Chars.Length; i++) {
            char ch = Chars[i];
            if (kindCount.TryGetValue(ch, out int cnt) && cnt > 0) {
                var o = JsonValue.NewObject();
                o.Set("char", ch.ToString());
                o.Set("kind", KindOf(ch));
                o.Set("count", cnt);
                legend.Add(o);
            }
        }

        data.Set("available", true);
        data.Set("grid", gridJson);
        data.Set("width", width);
        data.Set("height", height);
        data.Set("cellSize", GameToolFormat.Round(cellSize, 2));
        data.Set("origin", JsonValue.NewObject());
        data["origin"]!.Set("x", GameToolFormat.Round(originX, 1));
        data["origin"]!.Set("z", GameToolFormat.Round(originZ, 1));
        data["origin"]!.Set("centerSource", centerSource);
        data.Set("legend", legend);
        data.Set("orientation", "上=+Z，左=-X；每个字符代表一个 cellSize 米方格");
        data.Set("display", "布局图 " + width + "×" + height + " · 格子 " + GameToolFormat.Round(cellSize, 1) + "m");
        return new GameToolJobResult { Data = data };
    }

    /// <summary>
    /// Priority is an in-range live entity, then an explicit center, then the player. With no
    /// player the zero vector is returned, but source still reads "player".
    /// </summary>
    private static Vector3 ResolveCenter(PlanetFactory factory, JsonValue args, out string source) {
        int seed = args["entityId"].AsInt(0);
        if (seed > 0 && seed < factory.entityPool.Length) {
            var e = factory.entityPool[seed];
            if (e.id == seed && e.protoId > 0) { source = "entity"; return e.pos; }
        }
        var c = args["center"];
        if (c != null && c.IsObject) {
            source = "explicit";
            return new Vector3(
                (float)c["x"].AsDouble(0), (float)c["y"].AsDouble(0), (float)c["z"].AsDouble(0));
        }
        Player? p = GameMain.data?.mainPlayer;
        source = "player";
        return p?.position ?? Vector3.zero;
    }

    /// <summary>
    /// Roles are checked in rank order, so an entity with several roles gets its highest-ranked
    /// symbol; one with both stationId and storageId shows as 'S'.
    /// </summary>
    private static char CharFor(PlanetFactory factory, EntityData entity) {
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
    /// '#' ranks 1, so an unclassified building still beats a blank cell; the blank and any
    /// unlisted character rank 0.
    /// </summary>
    private static int Rank(char ch) => ch switch {
        'S' => 9, 'M' => 8, 'B' => 7, 'P' => 6, 'V' => 5, '>' => 4, '=' => 3, '#' => 1, _ => 0,
    };

    private static string KindOf(char ch) => ch switch {
        'M' => "生产设备", 'S' => "物流站", 'B' => "仓储",
        'P' => "发电", 'V' => "采矿", '>' => "分拣器", '=' => "传送带", _ => "其它",
    };
}
