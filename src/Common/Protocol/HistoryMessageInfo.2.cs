/*
 * Data types for entries of the T_SAVE_BOUND history array. HistoryMessageInfo holds one user or
 * assistant message with its blueprint cards and steps, and HistoryStepInfo holds one thinking or
 * tool step. HistoryStepInfo.Parse accepts only those two kinds. It returns null for any other
 * kind, or for an entry missing its required text or name, so callers must filter out nulls.
 * SaveBoundInfo.Parse fills in the message objects.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>T_SAVE_BOUND.history[] 的 thinking/tool 步骤项。</summary>
    public sealed class HistoryStepInfo {
        public string Kind { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string Args { get; set; }
        public bool? Ok { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }

        public static HistoryStepInfo Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            string kind = value["kind"].AsString();
            // A thinking step keeps only Kind and Text; all other fields stay null.
            if (kind == "thinking") {
                string text = value["text"].AsString();
                if (string.IsNullOrEmpty(text)) {
                    return null;
                }
                return new HistoryStepInfo { Kind = kind, Text = text };
            }
            if (kind == "tool") {
                string name = value["name"].AsString();
                if (string.IsNullOrEmpty(name)) {
                    return null;
                }
                // Ok is three-valued: an absent or JSON-null field gives null (outcome unknown),
                // otherwise the boolean read from the field.
                JsonValue ok = value["ok"];
                return new HistoryStepInfo {
                    Kind = kind,
                    Name = name,
                    Args = value["args"].AsString(),
                    Ok = ok == null || ok.IsNull ? (bool?)null : ok.AsBool(),
                    Summary = value["summary"].AsString(),
                    Detail = value["detail"].AsString()
                };
            }
            // Entries with an unknown or missing kind are discarded.
            return null;
        }
    }

    /// <summary>T_SAVE_BOUND.history[] 中的单条用户/助手消息（含蓝图卡片与推理/工具步骤）。</summary>
    public sealed class HistoryMessageInfo {
        public string Role { get; set; }
        public string Text { get; set; }
        public long Timestamp { get; set; }
        public string GameTime { get; set; }
        public List<BlueprintCardInfo> Cards { get; set; }
        public List<HistoryStepInfo> Steps { get; set; }

        /// <summary>
        /// Both lists start empty so that a parser can add cards and steps without null checks.
        /// </summary>
        public HistoryMessageInfo() {
            Cards = new List<BlueprintCardInfo>();
            Steps = new List<HistoryStepInfo>();
        }
    }
}
