/*
 * Turns a caller-supplied list of entity IDs on one planet into a blueprint file under the game's
 * blueprint folder, then reports where it was written and what it contains. Start resolves the
 * planet and defers the rest to a one-shot job running Build. Build filters the IDs and generates
 * the blueprint from the planet and its aux data. It then cleans the name with Sanitize and the
 * subfolder with SafeDir, picks an unused numbered file name, and saves. Each checked failure
 * returns saved=false with an error code, while an unresolved planet throws in Start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools;

/// <summary>
/// 把场上一组建筑打包成蓝图文件，保存到游戏蓝图目录（或其中的子目录）。
///
/// 用到的游戏接口：
///   `BlueprintUtils.GenerateBlueprintData(BlueprintData, PlanetData, PlanetAuxData, int[] entityIds, int, float, uint[], bool)` — 收集建筑并相对化坐标。
///   `BlueprintData.CreateNew()` / `BlueprintData.IsNullOrEmpty(IBlueprintData)`。
///   `BlueprintData.SaveBlueprintData(string path, ref Exception error)` — 写蓝图文件。
///
/// 入参：
///   - entityIds: int[] 要存的建筑 ID（通常来自 game_analyze_area 返回的 entities[] 或 game_get_entities）
///   - name:      蓝图名。空时自动生成带时间戳的名 "DallaTor-YYYYMMDD-HHmmss"
///   - dir:       蓝图目录下的子目录名（例如 "我的蓝图"），空时落到 "DallaTor"
///   - planetId:  可选。建筑在哪颗星就指定哪颗
///
/// 注意：GenerateBlueprintData 的 aux 参数来自 planet.aux；我们在入口先做非空检查并明确报 aux_not_ready。
/// </summary>
internal sealed class CopyBlueprintTool : IGameToolHandler {
    public string Name => "game_copy_blueprint";
    public int TimeoutMs => 20_000;

    public IGameToolJob Start(JsonValue args) {
        var planet = GameToolFormat.ResolvePlanet(args) ?? throw new ArgumentException("找不到行星");
        return new OneShotJob(() => Build(planet, args));
    }

    private static GameToolJobResult Build(PlanetData planet, JsonValue args) {
        var data = JsonValue.NewObject();
        PlanetFactory? factory = planet.factory;
        if (factory == null || factory.entityPool == null) {
            data.Set("saved", false);
            data.Set("error", "factory_not_loaded");
            return new GameToolJobResult { Data = data };
        }

        // 1. 读要存的建筑 ID 列表（上限 500，避免超大蓝图把内存撑爆）
        var ids = new List<int>();
        var idsJson = args["entityIds"];
        if (idsJson != null && idsJson.IsArray) {
            // IDs are read in order, and the 500 cap counts only accepted IDs. Non-positive,
            // non-numeric or missing entities are dropped without using up the cap, and duplicates
            // are not removed.
            for (int i = 0; i < idsJson.Count && ids.Count < 500; i++) {
                int id = idsJson[i].AsInt(0);
                if (id > 0 && EntityToolUtil.HasEntity(factory, id)) ids.Add(id);
            }
        }
        // Reached when entityIds is absent, is not an array, or holds no ID naming an existing
        // entity.
        if (ids.Count == 0) {
            data.Set("saved", false);
            data.Set("error", "no_entities");
            data.Set("display", "没有可存的建筑；先用 game_analyze_area / game_get_entities 取 id");
            return new GameToolJobResult { Data = data };
        }

        // 2. 建蓝图数据
        PlanetAuxData? aux = planet.aux;
        if (aux == null) {
            data.Set("saved", false);
            data.Set("error", "aux_not_ready");
            return new GameToolJobResult { Data = data };
        }
        BlueprintData bp = BlueprintData.CreateNew();
        // The accepted IDs are passed along with their count, and the outcome is checked only
        // through IsNullOrEmpty below.
        BlueprintUtils.GenerateBlueprintData(bp, planet, aux, ids.ToArray(), ids.Count, 0f, null, false);
        if (BlueprintData.IsNullOrEmpty(bp)) {
            data.Set("saved", false);
            data.Set("error", "empty_blueprint");
            return new GameToolJobResult { Data = data };
        }

        // 3. 名字与目录处理
        string name = Sanitize(args["name"].AsString(null));
        if (string.IsNullOrEmpty(name)) {
            name = "DallaTor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }
        string rawDir = args["dir"].AsString(null);
        // "/", "." and "./" select the blueprint folder itself. They are tested before SafeDir
        // because SafeDir rejects a leading slash and would turn "/" into invalid_dir.
        bool toRoot = rawDir == "/" || rawDir == "." || rawDir == "./";
        string relDir = toRoot ? string.Empty : SafeDir(rawDir);
        // A dir that was given but cleans to nothing (e.g. "../x" or "C:/x") is rejected here,
        // instead of being saved to the root or to the default folder.
        if (!string.IsNullOrEmpty(rawDir) && !toRoot && string.IsNullOrEmpty(relDir)) {
            data.Set("saved", false);
            data.Set("error", "invalid_dir");
            data.Set("display", "保存目录不合法；只能使用蓝图目录内的相对路径");
            return new GameToolJobResult { Data = data };
        }
        // Only a missing or empty dir gets the default subfolder; an explicit root request keeps
        // relDir empty, and the file goes into baseDir.
        if (string.IsNullOrEmpty(rawDir)) relDir = "DallaTor";

        string baseDir = GameConfig.blueprintFolder;
        string targetDir = string.IsNullOrEmpty(relDir) ? baseDir : Path.Combine(baseDir, relDir);
        try {
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists, which nested values such as "a/b" rely on.
            Directory.CreateDirectory(targetDir);
        } catch (Exception ex) {
            data.Set("saved", false);
            data.Set("error", "mkdir_failed: " + ex.Message);
            return new GameToolJobResult { Data = data };
        }

        // 4. 文件名防重；编号最多试到 (49)
        string fileName = name + ".txt";
        string outPath = Path.Combine(targetDir, fileName);
        // Tries "name (2).txt" through "name (49).txt" in order, stopping at the first path that
        // does not exist.
        for (int n = 2; n < 50 && File.Exists(outPath); n++) {
            fileName = name + " (" + n.ToString(CultureInfo.InvariantCulture) + ").txt";
            outPath = Path.Combine(targetDir, fileName);
        }

        // 5. 写文件
        Exception? saveError = null;
        // SaveBlueprintData reports failure through its return value and the ref exception; the
        // exception's message is used when one is set.
        if (!bp.SaveBlueprintData(outPath, ref saveError)) {
            data.Set("saved", false);
            data.Set("error", saveError != null ? saveError.Message : "save_failed");
            return new GameToolJobResult { Data = data };
        }

        data.Set("saved", true);
        data.Set("source", "copied");
        data.Set("path", outPath);
        // relPath joins relDir and the file name with "/", the same separator SafeDir produces,
        // independent of the separator Path.Combine used for path.
        data.Set("relPath", string.IsNullOrEmpty(relDir) ? fileName : relDir + "/" + fileName);
        data.Set("dir", targetDir);
        data.Set("dirRel", string.IsNullOrEmpty(relDir) ? string.Empty : relDir);
        data.Set("fileName", fileName);
        // Counts and metadata are read back from the generated blueprint object rather than taken
        // from the request.
        data.Set("buildings", bp.buildings != null ? bp.buildings.Length : 0);
        data.Set("areas", bp.areas != null ? bp.areas.Length : 0);
        data.Set("name", bp.shortDesc ?? string.Empty);
        data.Set("author", bp.author ?? string.Empty);
        data.Set("version", bp.customVersion ?? string.Empty);
        data.Set("attributes", bp.externalFields ?? string.Empty);
        data.Set("description", bp.desc ?? string.Empty);
        data.Set("iconItemId", bp.icon0);
        data.Set("width", bp.dragBoxSize_x);
        data.Set("height", bp.dragBoxSize_y);
        data.Set("display", "已存蓝图 " + fileName + " · 建筑 " + (bp.buildings != null ? bp.buildings.Length : 0) + " · 打开蓝图界面即可看到");
        return new GameToolJobResult { Data = data };
    }

    // 蓝图目录内的安全相对路径。拒绝绝对路径 / 盘符 / ".." / NUL；每段再经 Sanitize 清理。
    private static string SafeDir(string? raw) {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        string normalized = raw.Replace('\\', '/').Trim();
        if (normalized.StartsWith("/") || normalized.Contains(":") || normalized.Contains("\0")) return string.Empty;

        var parts = new List<string>();
        foreach (string part in normalized.Split('/')) {
            if (string.IsNullOrEmpty(part) || part == ".") continue;
            if (part == "..") return string.Empty;
            string clean = Sanitize(part);
            if (string.IsNullOrEmpty(clean)) return string.Empty;
            parts.Add(clean);
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// Drops control characters, replaces each reserved file-name character with a space, trims
    /// surrounding spaces and then dots, and cuts to 80 characters; "..a*b" becomes "a b". It
    /// returns null only for null or empty input, and other input can still come back empty.
    /// </summary>
    private static string? Sanitize(string? raw) {
        if (string.IsNullOrEmpty(raw)) return null;
        // The buffer is sized to the input because each input character yields at most one output
        // character.
        var sb = new char[raw.Length];
        int n = 0;
        foreach (char ch in raw) {
            if (char.IsControl(ch)) continue;
            switch (ch) {
                case '/': case '\\': case ':': case '*': case '?': case '"':
                case '<': case '>': case '|':
                    sb[n++] = ' ';
                    break;
                default:
                    sb[n++] = ch;
                    break;
            }
        }
        string cleaned = new string(sb, 0, n).Trim().Trim('.');
        // The cut can leave a trailing space, so the result is trimmed again.
        if (cleaned.Length > 80) cleaned = cleaned.Substring(0, 80).Trim();
        return cleaned;
    }
}
