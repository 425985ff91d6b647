using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>一个注入到原生目标面板的 AI 目标。</summary>
    internal sealed class StoredGoal
    {
        public int groupId;
        public int goalId;
        public int templateId;
        /// <summary>原生目标阶段（EGoalStage 的整数值），由 SyncGoal 写回。</summary>
        public int stage;
        public string group;
        public string title;
        /// <summary>
        /// Empty by default; Parse replaces it with the result of ParseParams, which is never null.
        /// </summary>
        public long[] parameters = new long[0];
        /// <summary>玩家在面板上手动忽略了它（或它的分组）。</summary>
        public bool ignored;

        /// <summary>
        /// Dismissed means exactly ignored; HasActiveGoals and ActiveGoals both go through this
        /// property.
        /// </summary>
        public bool IsDismissed { get { return ignored; } }
    }

    /// <summary>AI 待办列表中的一项。</summary>
    internal sealed class StoredTodo
    {
        public int id;
        public string text;
        /// <summary>pending | in_progress | completed。</summary>
        public string status = GoalStore.StatusPending;
    }

    internal static class GoalStore
    {
        /// <summary>隐藏待办模块 content 的前缀；FindStoreTodo 只认这个前缀。</summary>
        public const string ContentPrefix = "icarus2-goals:";
        public const string StatusPending = "pending";
        public const string StatusInProgress = "in_progress";
        public const string StatusCompleted = "completed";

        /// <summary>未知或空的状态按 pending 处理。</summary>
        public static string NormalizeTodoStatus(string status)
        {
            // Normalises the spelling first. For example " In-Progress " is trimmed, lowercased
            // and has its dash replaced, giving "in_progress"; "In Progress" reaches the same
            // value through the space replacement.
            string s = (status ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            if (s == StatusInProgress || s == "inprogress" || s == "doing") return StatusInProgress;
            if (s == StatusCompleted || s == "done" || s == "complete") return StatusCompleted;
            // Everything else, including null, empty text and words such as "cancelled", falls
            // back to pending.
            return StatusPending;
        }
    }

    /// <summary>
    /// 一个存档的 AI 目标与待办；以 "icarus2-goals:" + JSON 的形式存进游戏的隐藏待办模块，随存档保存。
    /// </summary>
    internal sealed class GoalStoreState
    {
        public List<StoredGoal> goals = new List<StoredGoal>();
        public List<StoredTodo> todos = new List<StoredTodo>();

        public bool HasActiveGoals
        {
            get
            {
                foreach (StoredGoal g in goals) if (g != null && !g.IsDismissed) return true;
                return false;
            }
        }

        public List<StoredGoal> ActiveGoals()
        {
            List<StoredGoal> list = new List<StoredGoal>();
            foreach (StoredGoal g in goals) if (g != null && !g.IsDismissed) list.Add(g);
            return list;
        }

        /// <summary>写回一个目标的阶段与忽略标记；有变化时返回 true。</summary>
        public bool SyncGoal(int goalId, int stage, bool manualIgnore)
        {
            foreach (StoredGoal g in goals)
            {
                if (g == null || g.goalId != goalId) continue;
                // A change is reported when the stage differs or when an ignore is newly set. For
                // example, stage 2 written over stage 2 with manualIgnore on a goal that is
                // already ignored returns false.
                bool changed = g.stage != stage || (manualIgnore && !g.ignored);
                g.stage = stage;
                if (manualIgnore) g.ignored = true;
                // Stops at the first goal with a matching id, so a later duplicate id in the list
                // is never updated.
                return changed;
            }
            return false;
        }

        /// <summary>分组被手动忽略时，把组内未忽略的目标都标为忽略；返回被改动的目标数。</summary>
        public int SyncGroup(int groupId, int stage, bool manualIgnore)
        {
            // Without a manual ignore the group call changes nothing, and the stage argument is
            // never written to the goals here.
            if (!manualIgnore) return 0;
            int count = 0;
            foreach (StoredGoal g in goals)
            {
                // Goals that are already ignored are not counted, so the return value is the
                // number of goals newly ignored.
                if (g == null || g.groupId != groupId || g.ignored) continue;
                g.ignored = true;
                count++;
            }
            return count;
        }

        public static JsonValue LongArray(long[] values)
        {
            JsonValue arr = JsonValue.NewArray();
            // A null array becomes an empty JSON array rather than a JSON null.
            if (values != null) foreach (long v in values) arr.Add(v);
            return arr;
        }

        /// <summary>数字数组（或单个数字）转成参数；非数字项按 0。</summary>
        public static long[] ParseParams(JsonValue value)
        {
            if (value == null || value.IsNull) return new long[0];
            // A single value is wrapped: 5 becomes [5], and a non-numeric scalar becomes [0].
            if (!value.IsArray) return new[] { value.AsLong(0) };
            long[] result = new long[value.Count];
            for (int i = 0; i < value.Count; i++) result[i] = value[i].AsLong(0);
            return result;
        }

        public string ToContent()
        {
            JsonValue root = JsonValue.NewObject();
            JsonValue g = JsonValue.NewArray();
            foreach (StoredGoal goal in goals)
            {
                // Null entries are skipped, so they do not survive a save and reload.
                if (goal == null) continue;
                g.Add(JsonValue.NewObject()
                    .Set("groupId", goal.groupId)
                    .Set("goalId", goal.goalId)
                    .Set("templateId", goal.templateId)
                    .Set("stage", goal.stage)
                    .Set("group", goal.group)
                    .Set("title", goal.title)
                    .Set("params", LongArray(goal.parameters))
                    .Set("ignored", goal.ignored));
            }
            JsonValue t = JsonValue.NewArray();
            foreach (StoredTodo todo in todos)
            {
                if (todo == null) continue;
                t.Add(JsonValue.NewObject().Set("id", todo.id).Set("text", todo.text).Set("status", todo.status));
            }
            root.Set("goals", g).Set("todos", t);
            // The prefix is what Parse checks first; content saved without it would be read back
            // as an empty state.
            return GoalStore.ContentPrefix + root.ToJson();
        }

        /// <summary>缺失或无法解析的内容给出空状态。</summary>
        public static GoalStoreState Parse(string content)
        {
            GoalStoreState state = new GoalStoreState();
            // The prefix match is ordinal, so it is case-sensitive.
            if (string.IsNullOrEmpty(content) || !content.StartsWith(GoalStore.ContentPrefix, StringComparison.Ordinal)) return state;
            JsonValue root;
            if (!JsonValue.TryParse(content.Substring(GoalStore.ContentPrefix.Length), out root) || !root.IsObject) return state;
            foreach (JsonValue item in root["goals"].Items)
            {
                // Array items that are not objects are skipped; fields missing from an object take
                // the defaults passed to AsInt, AsString and AsBool.
                if (!item.IsObject) continue;
                state.goals.Add(new StoredGoal
                {
                    groupId = item["groupId"].AsInt(0),
                    goalId = item["goalId"].AsInt(0),
                    templateId = item["templateId"].AsInt(0),
                    stage = item["stage"].AsInt(0),
                    group = item["group"].AsString(null),
                    title = item["title"].AsString(null),
                    parameters = ParseParams(item["params"]),
                    ignored = item["ignored"].AsBool(false)
                });
            }
            foreach (JsonValue item in root["todos"].Items)
            {
                if (!item.IsObject) continue;
                state.todos.Add(new StoredTodo
                {
                    id = item["id"].AsInt(0),
                    text = item["text"].AsString(null),
                    status = GoalStore.NormalizeTodoStatus(item["status"].AsString(null))
                });
            }
            return state;
        }
    }
}
