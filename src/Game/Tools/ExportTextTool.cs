/*
 * Exports the game's text content as paged JSON rows drawn from eight sources laid end to end in
 * one global index space: advisor tips, tutorials, milestones, goals, prompts, achievements,
 * journal patterns and glossary entries. Start sizes every source, clamps offset and limit, and
 * hands them to a TextJob. Each Step call turns global indices into rows under a time budget;
 * BuildTextRow finds the source and local index, and a per-kind builder fills a common row shape
 * via BaseRow. Finish wraps the rows with paging fields and a NextOffset for the following
 * request. The parsed glossary is cached in static fields, keyed by the dictionary file path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    // 字符串管理"文本"列的原文：教程 / 里程碑 / 目标 / 顾问提示 / prompt / 成就 / 日志。
    // 切片读，避免一次带 300 条正文把响应体和客户端上下文顶爆。
    internal sealed partial class ExportTextTool : IGameToolHandler
    {
        /// <summary>
        /// Requested limits above this are cut down to 300.
        /// </summary>
        const int MaxLimit = 300;

        /// <summary>
        /// Glossary cache shared by all jobs. It is reused only while the path computed for the
        /// current language equals _glossaryPath.
        /// </summary>
        static List<KeyValuePair<string, string>> _glossary;
        static string _glossaryPath;

        public string Name { get { return "game_export_text"; } }
        public int TimeoutMs { get { return 15000; } }

        /// <summary>
        /// Non-object args are swapped for an empty object so every lookup falls back to its
        /// default. Offset is clamped into 0..total. A limit of zero or less becomes 200, and
        /// anything above 300 becomes 300. Example: offset 950 with total 900 becomes 900, so the
        /// job yields no rows and reports done.
        /// </summary>
        public IGameToolJob Start(JsonValue args)
        {
            args = args != null && args.IsObject ? args : JsonValue.NewObject();
            // Counts are taken once here and handed to the job, so every index it builds is
            // resolved against the same layout.
            var ranges = Ranges();
            int total = 0;
            foreach (var r in ranges) total += r.Count;

            int offset = Math.Max(0, args["offset"].AsInt(0));
            if (offset > total) offset = total;
            int limit = args["limit"].AsInt(200);
            if (limit <= 0) limit = 200;
            if (limit > MaxLimit) limit = MaxLimit;

            return new TextJob(ranges, offset, limit, total);
        }

        /// <summary>
        /// One contiguous block of the global index space: Kind picks the builder in BuildTextRow
        /// and Count is the block's width.
        /// </summary>
        sealed class KindRange
        {
            public string Kind;
            public string Source;
            public int Count;
        }

        /// <summary>
        /// List order fixes the global index layout; reordering or inserting a kind shifts every
        /// offset a client may already hold.
        /// </summary>
        static List<KindRange> Ranges()
        {
            return new List<KindRange>
            {
                new KindRange { Kind = "tip", Source = "base.txt", Count = Count<AdvisorTipProto>(LDB.advisorTips) },
                new KindRange { Kind = "tutorial", Source = "Wiki/Tutorial", Count = Count<TutorialProto>(LDB.tutorial) },
                new KindRange { Kind = "milestone", Source = "base.txt", Count = Count<MilestoneProto>(LDB.milestones) },
                new KindRange { Kind = "goal", Source = "prototype.txt", Count = Count<GoalProto>(LDB.goals) },
                new KindRange { Kind = "prompt", Source = "base.txt", Count = Count<PromptProto>(LDB.prompts) },
                new KindRange { Kind = "achievement", Source = "base.txt", Count = Count<AchievementProto>(LDB.achievements) },
                new KindRange { Kind = "journal", Source = "base.txt", Count = Count<JournalPatternProto>(LDB.journalPatterns) },
                new KindRange { Kind = "glossary", Source = "dictionary.txt", Count = Glossary().Count }
            };
        }

        /// <summary>
        /// Walks the blocks, adding each Count to acc until index falls inside one. Example: with
        /// 10 tips and 5 tutorials, index 12 skips the tips (acc becomes 10) and lands in tutorials
        /// at local index 2. An index past every block yields a Minimal row of kind "text".
        /// </summary>
        static JsonValue BuildTextRow(List<KindRange> ranges, int index)
        {
            int acc = 0;
            foreach (var r in ranges)
            {
                if (index >= acc + r.Count) { acc += r.Count; continue; }
                int local = index - acc;
                switch (r.Kind)
                {
                    case "tip": return BuildTip(local);
                    case "tutorial": return BuildTutorial(local);
                    case "milestone": return BuildMilestone(local);
                    case "goal": return BuildGoal(local);
                    case "prompt": return BuildPrompt(local);
                    case "achievement": return BuildAchievement(local);
                    case "journal": return BuildJournal(local);
                    case "glossary": return BuildGlossary(local);
                }
                // Reached only when a block's Kind matches none of the cases, so the walk moves
                // past that block.
                acc += r.Count;
            }
            return Minimal("text", index);
        }

        /// <summary>
        /// Title and body go through ExportPrototypesTool.Clean, but both flags test the raw body
        /// so they see it before cleaning. templated is set by a "{" followed by a digit, such as
        /// "{0}"; unresolvedKeys by text like "$LKEY_12;". A null body counts as empty for both
        /// tests.
        /// </summary>
        static JsonValue BaseRow(string kind, int id, string title, string rawBody, string source, string spoiler, int phase, JsonValue extra)
        {
            var o = JsonValue.NewObject();
            o.Set("kind", kind);
            o.Set("id", id);
            o.Set("title", ExportPrototypesTool.Clean(title));
            o.Set("body", ExportPrototypesTool.Clean(rawBody));
            o.Set("phase", phase);
            o.Set("spoiler", spoiler);
            o.Set("source", source);
            // 未替换的占位符：有它们说明模板没套上参数
            o.Set("templated", Regex.IsMatch(rawBody ?? string.Empty, @"\{\d+"));
            o.Set("unresolvedKeys", Regex.IsMatch(rawBody ?? string.Empty, @"\$LKEY_\d+;"));
            if (extra != null) o.Set("extra", extra);
            return o;
        }

        // --- 各类行 ---

        static JsonValue BuildTip(int index)
        {
            // index is used directly on dataArray, so it must be below the array length; a null
            // entry yields a Minimal row instead.
            var p = LDB.advisorTips.dataArray[index];
            if (p == null) return Minimal("tip", index);
            var extra = JsonValue.NewObject();
            extra.Set("priority", p.Priority);
            extra.SetIfNotNull("voice", p.Voice);
            // The body prefers the lowercase script field and falls back to translating the Script
            // key.
            return BaseRow("tip", p.ID, "顾问提示 " + p.ID.ToString(CultureInfo.InvariantCulture),
                p.script ?? SafeTranslate(p.Script), "base.txt", "low", 0, extra);
        }

        /// <summary>
        /// The title is the translated name; the body is read from the tutorial file for this
        /// layout and current language. The reported source path follows the same layout-language
        /// pattern ReadTutorial opens. ID 1 or lower is tagged spoiler "story", the rest "low".
        /// </summary>
        static JsonValue BuildTutorial(int index)
        {
            var p = LDB.tutorial.dataArray[index];
            if (p == null) return Minimal("tutorial", index);
            string title = SafeTranslate(p.Name);
            string layout = p.LayoutFileName ?? string.Empty;
            string detail = ReadTutorial(layout, title);
            var extra = JsonValue.NewObject();
            extra.Set("layoutFile", layout);
            return BaseRow("tutorial", p.ID, title, detail,
                "Wiki/Tutorial/" + layout + "-" + TutorialSuffix() + ".txt",
                p.ID <= 1 ? "story" : "low", 0, extra);
        }

        /// <summary>
        /// The body is the description and the condition text joined by a newline through Join, so
        /// either may be empty; the position is widened to double for JSON.
        /// </summary>
        static JsonValue BuildMilestone(int index)
        {
            var p = LDB.milestones.dataArray[index];
            if (p == null) return Minimal("milestone", index);
            string body = Join(p.defaultDesc ?? SafeTranslate(p.DefaultDesc),
                p.conditionString ?? SafeTranslate(p.ConditionString));
            var extra = JsonValue.NewObject();
            extra.Set("positionX", (double)p.Position.x);
            extra.Set("positionY", (double)p.Position.y);
            extra.Set("journalPatternId", p.JournalPatternId);
            return BaseRow("milestone", p.ID, p.name, body, "base.txt", "low", 0, extra);
        }

        /// <summary>
        /// The translated name serves as both title and body, and the goal Level doubles as the
        /// row's phase. children is an empty array when Childs is null.
        /// </summary>
        static JsonValue BuildGoal(int index)
        {
            var p = LDB.goals.dataArray[index];
            if (p == null) return Minimal("goal", index);
            string desc = SafeTranslate(p.Name);
            var extra = JsonValue.NewObject();
            extra.Set("level", (int)p.Level);
            extra.Set("parentId", p.ParentId);
            var children = JsonValue.NewArray();
            if (p.Childs != null) foreach (int c in p.Childs) children.Add(c);
            extra.Set("children", children);
            return BaseRow("goal", p.ID, desc, desc, "prototype.txt", "low", (int)p.Level, extra);
        }

        /// <summary>
        /// The title is the first 24 characters of the body; for example a 30-character prompt gets
        /// a 24-character label, and a shorter one is used whole.
        /// </summary>
        static JsonValue BuildPrompt(int index)
        {
            var p = LDB.prompts.dataArray[index];
            if (p == null) return Minimal("prompt", index);
            string body = p.text ?? SafeTranslate(p.Text);
            string label = body.Length > 24 ? body.Substring(0, 24) : body;
            return BaseRow("prompt", p.ID, label, body, "base.txt", "none", 0, null);
        }

        /// <summary>
        /// Name and description each prefer the lowercase field and fall back to translating the
        /// key field.
        /// </summary>
        static JsonValue BuildAchievement(int index)
        {
            var p = LDB.achievements.dataArray[index];
            if (p == null) return Minimal("achievement", index);
            var extra = JsonValue.NewObject();
            extra.Set("targetValue", p.TargetValue);
            return BaseRow("achievement", p.ID, p.name ?? SafeTranslate(p.Name),
                p.description ?? SafeTranslate(p.Description), "base.txt", "low", 0, extra);
        }

        /// <summary>
        /// dataTypes is emitted as an array of ints, empty when DataTypes is null.
        /// </summary>
        static JsonValue BuildJournal(int index)
        {
            var p = LDB.journalPatterns.dataArray[index];
            if (p == null) return Minimal("journal", index);
            var extra = JsonValue.NewObject();
            var data = JsonValue.NewArray();
            if (p.DataTypes != null) foreach (int d in p.DataTypes) data.Add(d);
            extra.Set("dataTypes", data);
            return BaseRow("journal", p.ID, "里程碑日志 " + p.ID.ToString(CultureInfo.InvariantCulture),
                p.journalDesc ?? SafeTranslate(p.JournalDesc), "base.txt", "low", 0, extra);
        }

        /// <summary>
        /// Bounds are checked here because the index comes from a count that Glossary may
        /// recompute. BaseRow writes id 0 and it is then overwritten with the string key.
        /// </summary>
        static JsonValue BuildGlossary(int index)
        {
            var all = Glossary();
            if (index < 0 || index >= all.Count) return Minimal("glossary", index);
            var kv = all[index];
            var row = BaseRow("glossary", 0, kv.Key, kv.Value, "dictionary.txt", "none", 0, null);
            row.Set("id", kv.Key); // glossary 没有数字 id
            return row;
        }

        /// <summary>
        /// Placeholder for an entry that cannot be built. Keeping kind and using the index as id
        /// lets paging go on; it has no phase, spoiler, source or flag fields.
        /// </summary>
        static JsonValue Minimal(string kind, int index)
        {
            var o = JsonValue.NewObject();
            o.Set("kind", kind);
            o.Set("id", index);
            o.Set("title", "（导出失败）");
            o.Set("body", string.Empty);
            return o;
        }

        // --- 辅助 ---

        static string Join(string a, string b)
        {
            // Examples: ("a", "") gives "a"; (null, null) gives ""; ("a", "b") gives "a\nb".
            if (string.IsNullOrEmpty(a)) return b ?? string.Empty;
            if (string.IsNullOrEmpty(b)) return a;
            return a + "\n" + b;
        }

        /// <summary>
        /// An empty or null key gives the empty string; if Translate throws, the key itself is
        /// returned.
        /// </summary>
        static string SafeTranslate(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            try { return Localization.Translate(key); } catch { return key; }
        }

        // Wiki/Tutorial/<name>-<语言>.txt
        static string GameRoot()
        {
            // The parent of Application.dataPath is taken as the game root. On an exception the
            // empty string is returned, and the paths built from it become relative.
            try
            {
                var data = Application.dataPath;
                var parent = Directory.GetParent(data);
                return parent != null ? parent.FullName : data;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Language codes not listed here fall back to "en".
        /// </summary>
        static string TutorialSuffix()
        {
            switch (GameRefs.LanguageCode)
            {
                case "zh-CN": return "zh";
                case "en-US": return "en";
                case "fr-FR": return "fr";
                case "de-DE": return "de";
                case "es-ES": return "es";
                case "ja-JP": return "ja";
                case "ko-KR": return "ko";
                case "ru-RU": return "ru";
            }
            return "en";
        }

        /// <summary>
        /// CRLF is normalised to LF, lines beginning (after leading whitespace) with "{$" are
        /// dropped, and the result is trimmed. One leading copy of the title is then removed, and
        /// runs of three or more "\n" become two. A missing file, an empty layout or any exception
        /// gives an empty body.
        /// </summary>
        static string ReadTutorial(string layout, string title)
        {
            if (string.IsNullOrEmpty(layout)) return string.Empty;
            try
            {
                string path = Path.Combine(GameRoot(), "Wiki", "Tutorial", layout + "-" + TutorialSuffix() + ".txt");
                if (!File.Exists(path)) return string.Empty;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                // 原文第一行重复了标题，去掉一次避免正文发两遍
                var sb = new StringBuilder();
                foreach (string line in raw.Replace("\r\n", "\n").Split('\n'))
                {
                    if (line.TrimStart().StartsWith("{$", StringComparison.Ordinal)) continue; // 条件变量
                    sb.AppendLine(line);
                }
                string body = sb.ToString().Trim();
                if (!string.IsNullOrEmpty(title) && body.StartsWith(title, StringComparison.Ordinal))
                    body = body.Substring(title.Length).TrimStart();
                return Regex.Replace(body, @"\n{3,}", "\n\n");
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The path comes from the current language LCID under Locale. When it equals the cached
        /// path, the cached list is returned without reading. Otherwise the file is read as UTF-16
        /// and split into tab-separated lines. A line is kept only if its first column, stripped of
        /// a BOM, ends in "(字典)" and its last column is non-empty after trimming.
        /// </summary>
        static List<KeyValuePair<string, string>> Glossary()
        {
            string path = string.Empty;
            try
            {
                int lcid = Localization.CurrentLanguageLCID;
                path = Path.Combine(GameRoot(), "Locale", lcid.ToString(CultureInfo.InvariantCulture), "dictionary.txt");
            }
            catch { }

            if (_glossary != null && _glossaryPath == path) return _glossary;

            var list = new List<KeyValuePair<string, string>>();
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    string raw = File.ReadAllText(path, Encoding.Unicode);
                    foreach (string line in raw.Replace("\r\n", "\n").Split('\n'))
                    {
                        if (line.Length == 0) continue;
                        var cols = line.Split('\t');
                        if (cols.Length < 2) continue;
                        string key = cols[0].TrimStart('\uFEFF').Trim();
                        if (!key.EndsWith("(字典)", StringComparison.Ordinal)) continue;
                        string val = cols[cols.Length - 1].Trim();
                        if (val.Length == 0) continue;
                        list.Add(new KeyValuePair<string, string>(key, val));
                    }
                }
            }
            catch { }
            // The list is cached even when empty, for a missing file or a failed read, so that
            // path is not read again until the language changes.
            _glossary = list;
            _glossaryPath = path;
            return list;
        }

        // --- 分块任务 ---

        sealed class TextJob : IGameToolJob
        {
            /// <summary>
            /// Paging state: rows are built for global indices _cursor up to _end, where _end =
            /// min(total, offset + limit).
            /// </summary>
            readonly List<KindRange> _ranges;
            readonly int _offset;
            readonly int _limit;
            readonly int _total;
            readonly int _end;
            int _cursor;
            readonly List<JsonValue> _rows = new List<JsonValue>(200);

            public TextJob(List<KindRange> ranges, int offset, int limit, int total)
            {
                _ranges = ranges;
                _offset = offset;
                _limit = limit;
                _total = total;
                // Example: offset 250, limit 200, total 400 gives _end 400, so this job builds 150
                // rows.
                _end = Math.Min(total, offset + limit);
                _cursor = offset;
            }

            /// <summary>
            /// The budget is checked after each row, so every call with work left builds at least
            /// one row. Returns true once the slice is finished.
            /// </summary>
            public bool Step(int budgetMs)
            {
                var sw = Stopwatch.StartNew();
                while (_cursor < _end)
                {
                    _rows.Add(BuildTextRow(_ranges, _cursor));
                    _cursor++;
                    if (sw.ElapsedMilliseconds >= budgetMs) break;
                }
                return _cursor >= _end || _rows.Count >= _limit;
            }

            /// <summary>
            /// done compares the cursor with the full total, not with _end. Example: offset 0,
            /// limit 200, total 450 ends at cursor 200, so done is false and NextOffset 200 points
            /// at the next page. NextOffset is -1 when done.
            /// </summary>
            public GameToolJobResult Finish()
            {
                var data = JsonValue.NewObject();
                data.Set("schemaVersion", 1);
                data.Set("gameVersion", "0.10.30.3100");
                data.Set("locale", GameRefs.LanguageCode);
                data.Set("offset", _offset);
                data.Set("limit", _limit);
                data.Set("total", _total);
                bool done = _cursor >= _total;
                data.Set("done", done);
                var arr = JsonValue.NewArray();
                foreach (var r in _rows) arr.Add(r);
                data.Set("rows", arr);
                return new GameToolJobResult { Data = data, Truncated = !done, NextOffset = done ? -1 : _cursor };
            }
        }
    }
}
