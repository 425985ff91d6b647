/*
 * Writes selected factory buildings to a blueprint file under the game's blueprint folder. Start
 * resolves the planet, then defers Build into a OneShotJob. Build filters the requested ids and
 * requires the planet aux object. It generates blueprint data through BlueprintUtils, then turns
 * the name and dir arguments into safe file-system pieces with Sanitize and SafeDir. Next it
 * creates the folder and picks a file name that does not collide, then saves. After the planet
 * check, each failure comes back as saved=false with an error code rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>整块复制(写入工具):把指定建筑存成游戏蓝图文件,AI 即可把区域复刻到别处。</summary>
    internal sealed class CopyBlueprintTool : IGameToolHandler
    {
        /// <summary>
        /// Suffixes run from 2 to 999, so the bare name plus 998 suffixed names are tried before
        /// too_many_duplicates is returned.
        /// </summary>
        private const int MaxBlueprintNameSuffix = 999;

        public string Name { get { return "game_copy_blueprint"; } }

        public int TimeoutMs { get { return 20000; } }

        public IGameToolJob Start(JsonValue args)
        {
            var planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) throw new ArgumentException("找不到行星");
            return new OneShotJob(() => Build(planet, args));
        }

        private static GameToolJobResult Build(PlanetData planet, JsonValue args)
        {
            var data = JsonValue.NewObject();
            var factory = planet.factory;
            if (factory == null || factory.entityPool == null)
            {
                data.Set("saved", false);
                data.Set("error", "factory_not_loaded");
                return new GameToolJobResult { Data = data };
            }
            var idsArg = args["entityIds"];
            var ids = new List<int>();
            if (idsArg != null && idsArg.IsArray)
            {
                // At most 500 ids are kept. Non-positive ids and ids HasEntity rejects are dropped
                // silently. A missing or non-array entityIds leaves the list empty and leads to
                // no_entities.
                for (var i = 0; i < idsArg.Count && ids.Count < 500; i++)
                {
                    var id = idsArg[i].AsInt(0);
                    if (id > 0 && EntityToolUtil.HasEntity(factory, id)) ids.Add(id);
                }
            }
            if (ids.Count == 0)
            {
                data.Set("saved", false);
                data.Set("error", "no_entities");
                data.Set("display", "没有可存的建筑；先用 game_analyze_area / game_get_entities 取 id");
                return new GameToolJobResult { Data = data };
            }
            var aux = planet.aux;
            if (aux == null)
            {
                data.Set("saved", false);
                data.Set("error", "aux_not_ready");
                return new GameToolJobResult { Data = data };
            }
            var blueprint = BlueprintData.CreateNew();
            // Fills the new blueprint from the planet and aux using the filtered id array;
            // IsNullOrEmpty below catches a result with nothing in it.
            BlueprintUtils.GenerateBlueprintData(blueprint, planet, aux, ids.ToArray(), ids.Count, 0f, null, false);
            if (BlueprintData.IsNullOrEmpty(blueprint))
            {
                data.Set("saved", false);
                data.Set("error", "empty_blueprint");
                return new GameToolJobResult { Data = data };
            }
            var name = Sanitize(args["name"].AsString(null));
            // An unusable or empty name falls back to a local timestamp, for example
            // DallaTor-yyyyMMdd-HHmmss.
            if (string.IsNullOrEmpty(name)) name = "DallaTor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var requestedDir = args["dir"].AsString(null);
            // Only these exact spellings mean the blueprint root; "/" would otherwise be rejected
            // by SafeDir as absolute.
            var useRoot = requestedDir == "/" || requestedDir == "." || requestedDir == "./";
            var dir = useRoot ? string.Empty : SafeDir(requestedDir);
            // A non-empty dir that SafeDir rejects is reported as invalid_dir and does not fall
            // back to the root.
            if (!string.IsNullOrEmpty(requestedDir) && !useRoot && string.IsNullOrEmpty(dir))
            {
                data.Set("saved", false);
                data.Set("error", "invalid_dir");
                data.Set("display", "保存目录不合法；只能使用蓝图目录内的相对路径");
                return new GameToolJobResult { Data = data };
            }
            // An omitted dir saves into the DallaTor subfolder. Only the explicit root forms above
            // save directly in the root.
            if (string.IsNullOrEmpty(requestedDir)) dir = "DallaTor";
            var root = GameConfig.blueprintFolder;
            var folder = string.IsNullOrEmpty(dir) ? root : Path.Combine(root, dir);
            // Creating an existing folder does not fail; other failures are reported with the
            // exception message.
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex)
            { data.Set("saved", false); data.Set("error", "mkdir_failed: " + ex.Message); return new GameToolJobResult { Data = data }; }
            var fileName = name + ".txt";
            var path = Path.Combine(folder, fileName);
            var suffix = 2;
            // If "A.txt" exists, "A (2).txt" is tried next, then "A (3).txt", and so on up to the
            // suffix cap.
            while (File.Exists(path))
            {
                if (suffix > MaxBlueprintNameSuffix)
                {
                    data.Set("saved", false);
                    data.Set("error", "too_many_duplicates");
                    data.Set("display", "同名蓝图过多；请换一个名字或目录");
                    return new GameToolJobResult { Data = data };
                }
                fileName = name + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ").txt";
                path = Path.Combine(folder, fileName);
                suffix++;
            }
            Exception error = null;
            // SaveBlueprintData reports failure through its return value and the ref exception; a
            // null exception gives the generic save_failed.
            if (!blueprint.SaveBlueprintData(path, ref error))
            { data.Set("saved", false); data.Set("error", error != null ? error.Message : "save_failed"); return new GameToolJobResult { Data = data }; }
            data.Set("saved", true);
            data.Set("source", "copied");
            data.Set("path", path);
            // Joined with "/" to match SafeDir's separator, whatever the platform's Path separator
            // is.
            data.Set("relPath", string.IsNullOrEmpty(dir) ? fileName : dir + "/" + fileName);
            data.Set("dir", folder);
            data.Set("dirRel", string.IsNullOrEmpty(dir) ? string.Empty : dir);
            data.Set("fileName", fileName);
            data.Set("buildings", blueprint.buildings != null ? blueprint.buildings.Length : 0);
            data.Set("areas", blueprint.areas != null ? blueprint.areas.Length : 0);
            data.Set("name", blueprint.shortDesc ?? string.Empty);
            data.Set("author", blueprint.author ?? string.Empty);
            data.Set("version", blueprint.customVersion ?? string.Empty);
            data.Set("attributes", blueprint.externalFields ?? string.Empty);
            data.Set("description", blueprint.desc ?? string.Empty);
            data.Set("iconItemId", blueprint.icon0);
            data.Set("width", blueprint.dragBoxSize_x);
            data.Set("height", blueprint.dragBoxSize_y);
            data.Set("display", "已存蓝图 " + fileName + " · 建筑 " + (blueprint.buildings != null ? blueprint.buildings.Length : 0) + " · 打开蓝图界面即可看到");
            return new GameToolJobResult { Data = data };
        }

        /// <summary>
        /// Returns a relative path built from sanitized segments, or empty to reject. Backslashes
        /// become slashes. Absolute paths, drive colons, NUL and any ".." segment are rejected, and
        /// empty or "." segments are dropped. For example, "a\\.\\b/" gives "a/b" and "a/../b"
        /// gives "".
        /// </summary>
        private static string SafeDir(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var normalized = raw.Replace('\\', '/').Trim();
            if (normalized.StartsWith("/") || normalized.Contains(":") || normalized.Contains("\0")) return string.Empty;
            var parts = new List<string>();
            foreach (var part in normalized.Split('/'))
            {
                if (string.IsNullOrEmpty(part) || part == ".") continue;
                if (part == "..") return string.Empty;
                var safe = Sanitize(part);
                // A segment made only of reserved characters or dots sanitizes to empty, and that
                // rejects the whole path.
                if (string.IsNullOrEmpty(safe)) return string.Empty;
                parts.Add(safe);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Null or empty input returns null, but input that is fully stripped returns "". Control
        /// characters are removed, reserved file-name characters become spaces, and outer
        /// whitespace and dots are trimmed. For example, "  my:plan.  " gives "my plan".
        /// </summary>
        private static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Each input character produces at most one output character, so a buffer of
            // raw.Length never overflows.
            var sb = new char[raw.Length];
            var count = 0;
            foreach (var ch in raw)
            {
                if (char.IsControl(ch)) continue;
                switch (ch) { case '"': case '*': case '/': case ':': case '<': case '>': case '?': case '\\': case '|': sb[count++] = ' '; continue; }
                sb[count++] = ch;
            }
            var clean = new string(sb, 0, count).Trim().Trim('.');
            // Names are cut to 80 characters and retrimmed so the cut never leaves trailing
            // spaces.
            if (clean.Length > 80) clean = clean.Substring(0, 80).Trim();
            return clean;
        }
    }
}
