/*
 * Holds the data for questions put to the player and parses them from tool-call JSON. TryParse
 * accepts either a questions array or a single question object. TryParseQuestion reads each
 * question, falling back to alternative keys for the prompt, custom input and multi-select.
 * ParseOption takes either a plain string or an object whose label can come from several keys.
 * AskOptionText renders one option as its label, followed by a tab and the description in grey.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using DallaTor.I18n;
using DallaTor.Input;

namespace DallaTor.UI
{
    // ---- 数据 ----

    /// <summary>一个候选答案：label（短）+ 可选 description（展开解释）。</summary>
    internal sealed class AskOption
    {
        public string Label;
        public string Description;
    }

    /// <summary>一个向玩家提出的问题（单选或多选）。</summary>
    internal sealed class AskQuestion
    {
        public string Prompt;            // 问题正文
        public string Header;            // 分组标签（可空）
        public bool MultiSelect;
        public readonly List<AskOption> Options = new List<AskOption>();
        /// <summary>
        /// Defaults to true, so a question without options can still be answered by typing.
        /// </summary>
        public bool AllowCustom = true;  // 是否带「自定义输入」行
    }

    /// <summary>一个问题的回答。</summary>
    internal sealed class AskAnswer
    {
        public int Index;
        public string Prompt;
        public string Answer;
        public bool Custom;
        /// <summary>
        /// The default of -1 means no option was matched.
        /// </summary>
        public int OptionIndex = -1;     // 单选命中的选项下标
        public readonly List<string> Answers = new List<string>();         // 多选：每项的文本
        public readonly List<int> OptionIndexes = new List<int>();         // 多选：每项的下标
        public bool Skipped;
    }

    // ---- 解析 ----

    internal static class AskArgs
    {
        public const int MaxQuestions = 8;
        public const int MaxOptions = 4;

        /// <summary>
        /// 解析 args：{"questions":[ {"question":"…","options":[{"label":"…","description":"…"}],"multiSelect":false} , …]}
        /// 1 ≤ 问题数 ≤ 8；每题最多 4 个选项。
        /// </summary>
        public static bool TryParse(JsonValue args, out List<AskQuestion> questions, out string error)
        {
            questions = null;
            error = null;
            if (args == null || args.IsNull || !args.IsObject) { error = "args 必须是对象"; return false; }

            List<AskQuestion> list = new List<AskQuestion>();
            // When questions is not an array, including when it is absent, the whole args object
            // is parsed as one question at index 0.
            JsonValue qs = args["questions"];
            if (qs.IsArray)
            {
                foreach (JsonValue item in qs.Items)
                {
                    AskQuestion q;
                    if (!TryParseQuestion(item, list.Count, out q, out error)) return false;
                    list.Add(q);
                    // The count is checked after each add, so a ninth question fails the whole
                    // call. Any invalid question also fails the call with that question's error.
                    if (list.Count > MaxQuestions) { error = "一次最多问 " + MaxQuestions + " 个问题"; return false; }
                }
            }
            else
            {
                // 也接受单题写法：{"question":"…","options":[…]}
                AskQuestion q;
                if (!TryParseQuestion(args, 0, out q, out error)) return false;
                list.Add(q);
            }
            // An empty questions array ends up here.
            if (list.Count == 0) { error = "questions 不能为空"; return false; }
            questions = list;
            return true;
        }

        private static bool TryParseQuestion(JsonValue value, int index, out AskQuestion question, out string error)
        {
            question = null;
            error = null;
            if (value == null || value.IsNull || !value.IsObject) { error = "questions[" + index + "] 必须是对象"; return false; }

            string prompt = value["question"].AsString();
            // prompt is the fallback key when question is blank. The stored prompt is trimmed,
            // while Header is kept as given.
            if (string.IsNullOrWhiteSpace(prompt)) prompt = value["prompt"].AsString();
            if (string.IsNullOrWhiteSpace(prompt)) { error = "questions[" + index + "].question 不能为空"; return false; }
            AskQuestion parsed = new AskQuestion { Prompt = prompt.Trim(), Header = value["header"].AsString() };
            // allowCustom takes priority over allowFreeform, which defaults to true. multiSelect
            // likewise falls back to allowMultiple.
            parsed.AllowCustom = value["allowCustom"].AsBool(value["allowFreeform"].AsBool(true));
            parsed.MultiSelect = value["multiSelect"].AsBool(value["allowMultiple"].AsBool());

            JsonValue opts = value["options"];
            if (opts != null && opts.IsArray)
            {
                // The raw entry count is checked, so five entries fail even if some of them are
                // blank. Blank or unusable entries below the cap are skipped rather than rejected.
                if (opts.Count > MaxOptions) { error = "questions[" + index + "] 最多 " + MaxOptions + " 个选项"; return false; }
                foreach (JsonValue o in opts.Items)
                {
                    if (parsed.Options.Count >= MaxOptions) break;
                    AskOption opt = ParseOption(o);
                    if (opt == null || string.IsNullOrWhiteSpace(opt.Label)) continue;
                    parsed.Options.Add(opt);
                }
            }
            // A question must offer at least one option or allow custom input.
            if (!parsed.AllowCustom && parsed.Options.Count == 0) { error = "questions[" + index + "] 没有选项且不允许自定义输入"; return false; }

            question = parsed;
            return true;
        }

        private static AskOption ParseOption(JsonValue value)
        {
            if (value == null || value.IsNull) return null;
            if (!value.IsObject)
            {
                // 简写：字符串数组
                string s = value.AsString();
                return string.IsNullOrWhiteSpace(s) ? null : new AskOption { Label = s.Trim() };
            }
            // Label keys are tried in the order label, title, text, value, name, option, and the
            // first non-blank one wins. The description is kept untrimmed here; AskOptionText
            // trims it.
            string label = value["label"].AsString();
            if (string.IsNullOrWhiteSpace(label)) label = value["title"].AsString();
            if (string.IsNullOrWhiteSpace(label)) label = value["text"].AsString();
            if (string.IsNullOrWhiteSpace(label)) label = value["value"].AsString();
            if (string.IsNullOrWhiteSpace(label)) label = value["name"].AsString();
            if (string.IsNullOrWhiteSpace(label)) label = value["option"].AsString();
            if (string.IsNullOrWhiteSpace(label)) return null;
            return new AskOption { Label = label.Trim(), Description = value["description"].AsString() };
        }
    }

    /// <summary>
    /// 选项文本版式：label\t<color=#555>description</color>；没有描述时只有 label。
    /// </summary>
    internal static class AskOptionText
    {
        public const string DescriptionColor = "#555";

        /// <summary>
        /// Example: label "Yes" with description " keep it " gives Yes, a tab, then
        /// &lt;color=#555&gt;keep it&lt;/color&gt;. A blank description gives just Yes, and a null
        /// label becomes empty.
        /// </summary>
        public static string Compose(AskOption option)
        {
            if (option == null) return string.Empty;
            string label = option.Label ?? string.Empty;
            string desc = option.Description?.Trim();
            if (string.IsNullOrEmpty(desc)) return label;
            // 用 TAB 分隔；只给描述上色，标签保持无色。
            return label + "\t<color=" + DescriptionColor + ">" + desc + "</color>";
        }
    }
}
