/*
 * Exports one prototype table of the game database (items, recipes, techs, models, veins or
 * signals) as JSON rows, one chunk per request. Start validates the set name, clamps offset and
 * limit against the table's current length, and returns an ExportJob. Step moves a cursor from the
 * offset toward min(total, offset + limit) within a time budget, turning each array slot into a
 * row through BuildRow and the per-set builders, which share Clean and the array helpers. Once
 * Step reports the chunk complete, Finish wraps the rows with paging metadata, including the
 * offset to request next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 原型数据库原样导出（<c>game_export_prototypes</c>）：items / recipes /
    /// techs / models / veins / signals 的本体数值字段（int/float/string/bool），
    /// 供外部一次性建成离线索引（给定名称/ID → 全属性、物品 ↔ 配方、依赖链）。
    ///
    /// 按 offset/limit 分块导出，逐条建行受每 tick 的时间预算约束。
    /// 单条读取失败时回落为只含身份字段的兜底行，不让整次导出失败。
    /// </summary>
    internal sealed class ExportPrototypesTool : IGameToolHandler
    {
        /// <summary>
        /// Upper bound on rows per chunk; larger requested limits are cut down to this.
        /// </summary>
        private const int MaxLimit = 500;

        /// <summary>
        /// Used when the limit is missing or not positive, and also as the initial capacity of each
        /// job's row list.
        /// </summary>
        private const int DefaultLimit = 200;

        public string Name
        {
            get { return "game_export_prototypes"; }
        }

        public int TimeoutMs
        {
            get { return 15000; }
        }

        public IGameToolJob Start(JsonValue args)
        {
            // Replacing null or non-object args with an empty object makes every read below fall
            // back to its default: set "" (then rejected), offset 0, limit DefaultLimit.
            if (args == null || !args.IsObject)
                args = JsonValue.NewObject();

            string set = args["set"].AsString("");
            // The match is exact and case-sensitive, so "Items" or an empty string is rejected
            // here.
            if (!IsSupportedSet(set))
            {
                // ArgumentException → 调度器译 INVALID_ARGUMENT
                throw new ArgumentException(
                    "set 必须是 " + SupportedSetList + " 之一");
            }

            // The total is read once and fixed into the job. The builders still bound-check each
            // index against the live array.
            int total = Total(set);
            // A negative offset becomes 0, and one past the end is pulled back to total. For
            // example, offset 5000 with total 1200 becomes 1200, so the job builds no rows and
            // reports done.
            int offset = Math.Max(0, args["offset"].AsInt(0));
            if (offset > total)
                offset = total;

            // A missing limit, or one that is zero or negative, falls back to DefaultLimit.
            // Anything above MaxLimit is capped.
            int limit = args["limit"].AsInt(DefaultLimit);
            if (limit <= 0)
                limit = DefaultLimit;
            if (limit > MaxLimit)
                limit = MaxLimit;

            return new ExportJob(set, offset, limit, total);
        }

        /// <summary>支持的集合名（与 <see cref="BuildRow" /> 的 switch 对应）。</summary>
        private const string SupportedSetList = "items/recipes/techs/models/veins/signals";

        private static bool IsSupportedSet(string set)
        {
            return set == "items" || set == "recipes" || set == "techs" ||
                   set == "models" || set == "veins" || set == "signals";
        }

        /// <summary>单集总量（0 = 集为空/未加载）。</summary>
        private static int Total(string set)
        {
            // Any exception while reading a table yields 0. The set is then treated as empty:
            // Start clamps the offset to 0 and the job finishes at once with done true.
            try
            {
                switch (set)
                {
                    case "items":
                        return LDB.items != null && LDB.items.dataArray != null
                            ? LDB.items.dataArray.Length : 0;
                    case "recipes":
                        return LDB.recipes != null && LDB.recipes.dataArray != null
                            ? LDB.recipes.dataArray.Length : 0;
                    case "techs":
                        return LDB.techs != null && LDB.techs.dataArray != null
                            ? LDB.techs.dataArray.Length : 0;
                    case "models":
                        return LDB.models != null && LDB.models.dataArray != null
                            ? LDB.models.dataArray.Length : 0;
                    case "veins":
                        return LDB.veins != null && LDB.veins.dataArray != null
                            ? LDB.veins.dataArray.Length : 0;
                    case "signals":
                        return LDB.signals != null && LDB.signals.dataArray != null
                            ? LDB.signals.dataArray.Length : 0;
                    default:
                        return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>单条建行。</summary>
        private static JsonValue BuildRow(string set, int index)
        {
            // Start rejects any other name, so the default branch is reached only if this switch
            // and IsSupportedSet disagree. The kind labels the builders pass to Minimal are
            // singular ("item", not "items").
            switch (set)
            {
                case "items":
                    return BuildItem(index);
                case "recipes":
                    return BuildRecipe(index);
                case "techs":
                    return BuildTech(index);
                case "models":
                    return BuildModel(index);
                case "veins":
                    return BuildVein(index);
                case "signals":
                    return BuildSignal(index);
                default:
                    return Minimal(set, index, "未知集合");
            }
        }

        /// <summary>items：基本属性 + 主/手工配方 ID + 建筑 prefabDesc 精华。</summary>
        private static JsonValue BuildItem(int index)
        {
            ItemProto[] arr = LDB.items != null ? LDB.items.dataArray : null;
            // Only the upper bound is checked; the cursor starts at a non-negative offset. This
            // case covers an array that became shorter than the total captured in Start.
            if (arr == null || index >= arr.Length)
                return Minimal("item", index, "越界");

            ItemProto it = arr[index];
            if (it == null)
                return Minimal("item", index, "空原型");

            JsonValue o = JsonValue.NewObject();
            o.Set("id", it.ID);
            o.SetIfNotNull("sid", it.SID);
            // Falls back from the name field to the Name property when the field is null.
            o.Set("name", Clean(it.name ?? it.Name));
            o.SetIfNotNull("description", Clean(it.description));
            o.Set("type", (int)it.Type);
            o.Set("subId", it.SubID);
            o.Set("stackSize", it.StackSize);
            o.Set("grade", it.Grade);
            o.Set("isFluid", it.IsFluid);
            o.Set("isEntity", it.IsEntity);
            o.Set("canBuild", it.CanBuild);
            o.Set("buildInGas", it.BuildInGas);
            o.Set("gridIndex", it.GridIndex);
            o.SetIfNotNull("iconTag", it.IconTag);
            o.SetIfNotNull("miningFrom", Clean(it.miningFrom));
            o.SetIfNotNull("produceFrom", Clean(it.produceFrom));
            o.Set("modelIndex", it.ModelIndex);
            o.Set("modelCount", it.ModelCount);
            o.Set("unlockKey", it.UnlockKey);
            o.Set("preTechOverride", it.PreTechOverride);
            o.Set("productive", it.Productive);

            // Both recipe lookups share one try, so an exception while reading maincraft also
            // skips handRecipeId. IDs of 0 or below are left out rather than written.
            try
            {
                RecipeProto main = it.maincraft;
                if (main != null && main.ID > 0)
                    o.Set("mainRecipeId", main.ID);
                RecipeProto hand = it.handcraft;
                if (hand != null && hand.ID > 0)
                    o.Set("handRecipeId", hand.ID);
            }
            catch
            {
            }

            // The nested object is attached only after all its fields are set. A failure partway
            // drops the whole "building" key instead of a partial one, and the row is still
            // returned.
            try
            {
                PrefabDesc pd = it.prefabDesc;
                if (pd != null)
                {
                    JsonValue b = JsonValue.NewObject();
                    b.Set("assemblerSpeed", pd.assemblerSpeed);
                    b.Set("assemblerRecipeType", (int)pd.assemblerRecipeType);
                    b.Set("workEnergyPerTick", pd.workEnergyPerTick);
                    b.Set("minerPeriod", pd.minerPeriod);
                    b.Set("beltSpeed", pd.beltSpeed);
                    b.Set("storageCol", pd.storageCol);
                    b.Set("storageRow", pd.storageRow);
                    b.Set("stationMaxEnergyAcc", pd.stationMaxEnergyAcc);
                    b.Set("isCollectStation", pd.isCollectStation);
                    o.Set("building", b);
                }
            }
            catch
            {
            }

            return o;
        }

        /// <summary>recipes：基本属性 + 投入/产出 + 耗时。</summary>
        private static JsonValue BuildRecipe(int index)
        {
            RecipeProto[] arr = LDB.recipes != null ? LDB.recipes.dataArray : null;
            if (arr == null || index >= arr.Length)
                return Minimal("recipe", index, "越界");

            RecipeProto r = arr[index];
            if (r == null)
                return Minimal("recipe", index, "空原型");

            JsonValue o = JsonValue.NewObject();
            o.Set("id", r.ID);
            o.SetIfNotNull("sid", r.SID);
            o.Set("name", Clean(r.name ?? r.Name));
            o.SetIfNotNull("description", Clean(r.description));
            o.Set("type", (int)r.Type);
            o.Set("handcraft", r.Handcraft);
            o.Set("explicit", r.Explicit);
            o.Set("timeSpend", r.TimeSpend);
            // 秒口径（TimeSpend 以 1/60 s 为单位）
            o.Set("timeSeconds", r.TimeSpend / 60d);
            // A recipe with null ingredient or result arrays gets an empty list here rather than a
            // missing key.
            o.Set("inputs", Counts(r.Items, r.ItemCounts));
            o.Set("outputs", Counts(r.Results, r.ResultCounts));
            o.Set("nonProductive", r.NonProductive);
            o.SetIfNotNull("iconTag", r.IconTag);
            return o;
        }

        /// <summary>techs：前置链 + 解锁表 + 研究成本 + 解锁效果文本。</summary>
        private static JsonValue BuildTech(int index)
        {
            TechProto[] arr = LDB.techs != null ? LDB.techs.dataArray : null;
            if (arr == null || index >= arr.Length)
                return Minimal("tech", index, "越界");

            TechProto t = arr[index];
            if (t == null)
                return Minimal("tech", index, "空原型");

            JsonValue o = JsonValue.NewObject();
            o.Set("id", t.ID);
            o.SetIfNotNull("sid", t.SID);
            o.Set("name", Clean(t.name ?? t.Name));
            o.SetIfNotNull("description", Clean(t.description));
            o.SetIfNotNull("conclusion", Clean(t.conclusion));
            o.Set("level", t.Level);
            o.Set("maxLevel", t.MaxLevel);
            // Ints and Doubles turn null into an empty array, so these keys are always present as
            // arrays.
            o.Set("preTechs", Ints(t.PreTechs));
            o.Set("preTechsImplicit", Ints(t.PreTechsImplicit));
            o.Set("items", Ints(t.Items));
            o.Set("itemPoints", Ints(t.ItemPoints));
            o.Set("hashNeeded", t.HashNeeded);
            o.Set("unlockRecipes", Ints(t.UnlockRecipes));
            o.Set("unlockFunctions", Ints(t.UnlockFunctions));
            o.Set("unlockValues", Doubles(t.UnlockValues));
            o.Set("published", t.Published);
            o.Set("isHiddenTech", t.IsHiddenTech);
            o.Set("isObsolete", t.IsObsolete);
            o.SetIfNotNull("iconTag", t.IconTag);

            try
            {
                // The text is built into a fresh StringBuilder for each tech. A thrown exception
                // or an empty result just leaves "unlockText" out.
                string unlockText = t.UnlockFunctionText(new System.Text.StringBuilder());
                if (!string.IsNullOrEmpty(unlockText))
                    o.Set("unlockText", Clean(unlockText));
            }
            catch
            {
            }
            return o;
        }

        /// <summary>models：模型原型 ID / 显示名 / 对象类型 / prefab 路径。</summary>
        private static JsonValue BuildModel(int index)
        {
            ModelProto[] arr = LDB.models != null ? LDB.models.dataArray : null;
            if (arr == null || index >= arr.Length)
                return Minimal("model", index, "越界");

            ModelProto m = arr[index];
            if (m == null)
                return Minimal("model", index, "空原型");

            JsonValue o = JsonValue.NewObject();
            o.Set("id", m.ID);
            o.SetIfNotNull("sid", m.SID);
            string displayName = null;
            // The displayName read is guarded on its own; when it fails or is empty, the fallback
            // name is numbered by array index, not by the model ID.
            try { displayName = m.displayName; } catch { }
            o.Set("name", Clean(
                string.IsNullOrEmpty(displayName) ? "模型 #" + index.ToString(CultureInfo.InvariantCulture) : displayName));
            o.Set("objectType", (int)m.ObjectType);
            o.SetIfNotNull("prefabPath", m.PrefabPath);
            return o;
        }

        /// <summary>veins：资源矿脉原型（产出物品与采矿时长）。</summary>
        private static JsonValue BuildVein(int index)
        {
            VeinProto[] arr = LDB.veins != null ? LDB.veins.dataArray : null;
            if (arr == null || index >= arr.Length)
                return Minimal("vein", index, "越界");

            VeinProto v = arr[index];
            if (v == null)
                return Minimal("vein", index, "空原型");

            JsonValue o = JsonValue.NewObject();
            o.Set("id", v.ID);
            o.SetIfNotNull("sid", v.SID);
            o.Set("name", Clean(v.name ?? v.Name));
            o.SetIfNotNull("description", Clean(v.description));
            o.Set("miningItem", v.MiningItem);
            o.Set("miningTime", v.MiningTime);
            o.SetIfNotNull("iconTag", v.IconTag);
            return o;
        }

        /// <summary>signals：信号原型的 ID / 名称 / 图标。</summary>
        private static JsonValue BuildSignal(int index)
        {
            SignalProto[] arr = LDB.signals != null ? LDB.signals.dataArray : null;
            if (arr == null || index >= arr.Length)
                return Minimal("signal", index, "越界");

            SignalProto sg = arr[index];
            if (sg == null)
                return Minimal("signal", index, "空原型");

            JsonValue o = JsonValue.NewObject();
            o.Set("id", sg.ID);
            o.SetIfNotNull("sid", sg.SID);
            o.Set("name", Clean(sg.name ?? sg.Name));
            o.SetIfNotNull("iconTag", sg.IconTag);
            return o;
        }

        /// <summary>读失败兜底行：身份字段保留（调用方仍可定位），其余省略。</summary>
        private static JsonValue Minimal(string kind, int index, string reason)
        {
            JsonValue o = JsonValue.NewObject();
            // Here "id" holds the array index, not a prototype ID. The name carries the kind, the
            // index and the reason so the slot can still be located.
            o.Set("id", index);
            o.Set("name", "（" + kind + " #" + index.ToString(CultureInfo.InvariantCulture) +
                " 导出失败：" + reason + "）");
            return o;
        }

        /// <summary>本体描述/结论等字符串 → 干净文本。
        ///
        /// <para>清洗规则顺序：</para>
        /// <list type="number">
        /// <item>字面 <c>\r\n</c>（反斜杠转义序列）→ <c>\n</c></item>
        /// <item>真实 <c>\r\n</c> / 孤立 <c>\r</c> → <c>\n</c></item>
        /// <item><c>\u00A0</c>/<c>\u2009</c>/<c>\u2005</c> → 普通空格；
        ///   <c>\u200B</c> → 空串</item>
        /// <item>富文本标签（<c>&lt;[^&gt;]+&gt;</c>）删除，保留标签内文字</item>
        /// <item>任何 <c>\XXX;</c> 形控制符 → 删除</item>
        /// <item><c>$LKEY_n;</c> 占位符 → <c>[按键]</c></item>
        /// <item>连续空格/制表符折叠成 1 个空格；3 个以上换行折叠成 2 个；首尾剥离</item>
        /// </list>
        /// </summary>
        internal static string Clean(string value)
        {
            // Null and empty strings come back unchanged, so SetIfNotNull still skips a null
            // source field.
            if (string.IsNullOrEmpty(value))
                return value;

            // Order matters. Literal backslash-r-backslash-n pairs become real newlines first, and
            // CRLF is handled before lone CR so one pair yields one newline, not two. Tags and
            // control tokens are removed before whitespace folding, so the gaps they leave
            // collapse.
            string cleaned = value;

            // 字面转义序列（反斜杠+r+反斜杠+n）
            cleaned = cleaned.Replace(@"\r\n", "\n");

            // 真实换行 / 孤立回车归一化
            cleaned = cleaned.Replace("\r\n", "\n").Replace("\r", "\n");

            // 不换行空格族
            cleaned = cleaned.Replace("\u00A0", " ");
            cleaned = cleaned.Replace("\u2009", " ");
            cleaned = cleaned.Replace("\u2005", " ");

            // 零宽空格
            cleaned = cleaned.Replace("\u200B", "");

            // 富文本标签（含 <b></b> / <color=#xxx></color> / <size=Nn></size>）→ 删除
            cleaned = Regex.Replace(cleaned, @"<[^>]+>", string.Empty);

            // \XXX; 形控制符 → 删除；$LKEY_n; 占位符 → [按键]
            cleaned = Regex.Replace(cleaned, @"\\+[A-Za-z0-9_\-]+;", string.Empty);
            // This runs after the backslash-token removal. A $LKEY_n; placeholder contains no
            // backslash, so that pattern leaves it for this one. Example: "Press $LKEY_3; to jump"
            // becomes "Press [按键] to jump".
            cleaned = Regex.Replace(cleaned, @"\$LKEY_\d+;", "[按键]");

            // 空白折叠，换行至多保留 2 个
            cleaned = Regex.Replace(cleaned, @"[ \t]+", " ");
            // Only spaces and tabs are folded above; spaces next to a newline remain. Runs of
            // three or more newlines shrink to one blank line, e.g. "a\n\n\n\nb" becomes "a\n\nb".
            cleaned = Regex.Replace(cleaned, @"\n{3,}", "\n\n");

            // Trim also removes newlines and spaces left at the ends once tags and tokens are
            // gone.
            return cleaned.Trim();
        }

        /// <summary>
        /// A null source gives an empty JSON array, never null.
        /// </summary>
        private static JsonValue Ints(int[] values)
        {
            JsonValue arr = JsonValue.NewArray();
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                    arr.Add(values[i]);
            }
            return arr;
        }

        private static JsonValue Doubles(double[] values)
        {
            JsonValue arr = JsonValue.NewArray();
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                    arr.Add(values[i]);
            }
            return arr;
        }

        /// <summary>配方投入/产出：并行数组 (id,count) → 对象数组；
        /// 缺少数量时记为 1。</summary>
        private static JsonValue Counts(int[] ids, int[] counts)
        {
            JsonValue arr = JsonValue.NewArray();
            if (ids == null)
                return arr;
            // Example: ids [1101, 1102] with counts [2] gives [{id 1101, count 2}, {id 1102, count
            // 1}]. Extra counts beyond ids.Length are ignored.
            for (int i = 0; i < ids.Length; i++)
            {
                JsonValue e = JsonValue.NewObject();
                e.Set("id", ids[i]);
                e.Set("count", counts != null && i < counts.Length ? counts[i] : 1);
                arr.Add(e);
            }
            return arr;
        }

        /// <summary>分块游标（Step 每 tick 在预算内建行，超预算留到下 tick）。</summary>
        private sealed class ExportJob : IGameToolJob
        {
            /// <summary>
            /// The fields describe one chunk. _cursor is the next index to build, and _end is the
            /// exclusive stop index.
            /// </summary>
            private readonly string _set;
            private readonly int _offset;
            private readonly int _limit;
            private readonly int _total;
            private readonly int _end;
            private int _cursor;
            private readonly List<JsonValue> _rows = new List<JsonValue>(DefaultLimit);

            public ExportJob(string set, int offset, int limit, int total)
            {
                _set = set;
                _offset = offset;
                _limit = limit;
                _total = total;
                // Example: offset 1000, limit 500, total 1200 gives _end 1200, so this chunk holds
                // 200 rows.
                _end = Math.Min(total, offset + limit);
                _cursor = offset;
            }

            /// <summary>
            /// Returns true when the chunk is complete. Returns false when the time budget ran out
            /// first, leaving _cursor where the next call resumes.
            /// </summary>
            public bool Step(int budgetMs)
            {
                Stopwatch sw = Stopwatch.StartNew();
                while (_cursor < _end)
                {
                    _rows.Add(BuildRow(_set, _cursor));
                    _cursor++;
                    // The budget is checked after a row is added. Each call therefore builds at
                    // least one row even with a budget of 0, and one slow row can run past the
                    // budget.
                    if (sw.ElapsedMilliseconds >= budgetMs)
                        break; // 预算用尽 → 下 tick 续
                }
                // _rows.Count always equals _cursor − _offset, and _end is at most offset + limit,
                // so both conditions mark the same full chunk.
                return _cursor >= _end || _rows.Count >= _limit;
            }

            public GameToolJobResult Finish()
            {
                JsonValue data = JsonValue.NewObject();
                data.Set("schemaVersion", 1);
                data.Set("gameVersion", "0.10.30.3100");
                data.Set("locale", GameRefs.LanguageCode);
                data.Set("set", _set);
                data.Set("offset", _offset);
                data.Set("limit", _limit);
                data.Set("total", _total);
                // Done compares the cursor to the whole table, not to _end. Example: offset 0,
                // limit 200, total 1200 ends with cursor 200, so done is false, Truncated is true
                // and NextOffset is 200.
                bool done = _cursor >= _total;
                data.Set("done", done);

                JsonValue rows = JsonValue.NewArray();
                // The builders' row objects are copied into a fresh JSON array for the result.
                foreach (JsonValue row in _rows)
                    rows.Add(row);
                data.Set("rows", rows);

                GameToolJobResult r = new GameToolJobResult();
                r.Data = data;
                r.Truncated = !done;
                // -1 means there is nothing more to request. Otherwise the next call should pass
                // this value as its offset.
                r.NextOffset = done ? -1 : _cursor;
                return r;
            }
        }
    }
}
