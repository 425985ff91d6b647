/*
 * Keeps custom goal groups, goals and an AI to-do list for the current save inside the game's
 * native goal system. The state is serialized into a player to-do module whose content starts with
 * a fixed prefix. LoadStore reads that module on the first Tick after the save key changes, and
 * SaveStore writes it back after each change. ApplyAll turns the stored entries into goal
 * prototypes appended to LDB.goals, GoalData entries, front-of-queue slots and determinators. Add,
 * Remove and WriteTodo edit the store, save it and apply it at once. Tick must be called
 * repeatedly: it retries ApplyAll until it succeeds, then copies native progress back into the
 * store on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using DallaTor.Common.Json;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Injects custom goal groups and goals, plus one AI to-do group, into the game's native goal
    /// system. The injected state is kept in a hidden player to-do module of the current save.
    /// </summary>
    internal static class GameGoals
    {
        /// <summary>
        /// Ids from here up are used for injected groups and goals. Templates drops protos at or
        /// above this id, so injected clones are never offered as templates.
        /// </summary>
        private const int CustomIdStart = 910000;
        /// <summary>
        /// Title given to the to-do module that SaveStore creates. FindStoreTodo locates the module
        /// by its content prefix, not by this title.
        /// </summary>
        private const string StoreTitle = "DallaTor 目标";
        /// <summary>
        /// The to-do group is 900 and its items are 901 to 920, below CustomIdStart. Templates
        /// still skips them because the group's determinator is GD_Group and the items'
        /// determinator is empty.
        /// </summary>
        private const int TodoGroupId = 900;
        private const int TodoGoalIdBase = 901;
        private const int maxTodoGoals = 20;
        /// <summary>
        /// The limit is checked in characters after Trim.
        /// </summary>
        private const int maxTodoTextLength = 200;

        /// <summary>
        /// May be null before loading or when parsing yields nothing. Add and WriteTodo create an
        /// empty store on demand.
        /// </summary>
        private static GoalStoreState _store;
        /// <summary>
        /// The save this state belongs to. When Tick sees a different key, it drops the per-save
        /// flags.
        /// </summary>
        private static string _saveKey;
        private static bool _loaded;
        /// <summary>
        /// Set when a loaded store has goals and after Add or Remove. _applied records that
        /// ApplyAll has succeeded since the last reset, and Tick only syncs once it is true.
        /// </summary>
        private static bool _needsApply;
        private static bool _applied;
        /// <summary>
        /// Filled by RefreshNotes with each stored goal's title, keyed by goal id.
        /// </summary>
        private static Dictionary<int, string> _notes;
        /// <summary>
        /// The next id handed to a new group or goal. EnsureNextId raises it past every id already
        /// in the store.
        /// </summary>
        private static int _nextId = CustomIdStart;
        /// <summary>
        /// Shared scratch set for SyncNativeState, cleared at the start of each call. It collects
        /// each group id once.
        /// </summary>
        private static readonly HashSet<int> SyncGroups = new HashSet<int>();

        public static void Tick()
        {
            try
            {
                // Without a running game or goal system, all per-save state is dropped so the next
                // save starts from scratch.
                if (!GameMain.isRunning || GameMain.data == null || GameMain.data.goalSystem == null)
                {
                    Reset();
                    return;
                }

                // An empty key skips this tick without resetting anything.
                var key = GameRefs.CurrentSaveKey();
                if (string.IsNullOrEmpty(key)) return;

                // On a save switch, the load flags, note map, id counter and sandbox failure
                // marker are reset. _store is replaced by the load just below.
                if (key != _saveKey)
                {
                    _saveKey = key;
                    _loaded = false;
                    _applied = false;
                    _notes = null;
                    _nextId = CustomIdStart;
                    _sandboxInitFailedFor = null;
                }

                // Loads once per save. Stored to-dos alone do not set _needsApply, but the
                // !_applied check below still leads to an apply.
                if (!_loaded)
                {
                    _store = LoadStore();
                    _loaded = true;
                    _needsApply = _store != null && _store.goals.Count > 0;
                    EnsureNextId();
                }

                if (_notes == null) _notes = new Dictionary<int, string>();

                // ApplyAll returns false while the goal system or goal logic is unavailable. Both
                // flags then stay as they are, so the next Tick retries.
                if (_needsApply || !_applied)
                {
                    if (ApplyAll())
                    {
                        _needsApply = false;
                        _applied = true;
                    }
                }

                // Runs in this order: goal logic is brought up in sandbox saves first, then native
                // progress is read back into the store, then titles are copied into the note map.
                if (_applied)
                {
                    EnsureGoalLogic();
                    SyncNativeState();
                    RefreshNotes();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed. The warning is logged only on frames divisible by 300,
                // so a repeating failure does not fill the log.
                if (Time.frameCount % 300 == 0)
                    Plugin.Log.LogWarning("目标系统更新失败：" + ex.Message);
            }
        }
	        /// <summary>当前存档的目标队列中仍有活动的 AI 目标或待办 Group 时返回 true。</summary>
	        public static bool HasActiveAiGoals()
	        {
	            // Returns false until ApplyAll has succeeded for this save.
	            if (!_applied || _store == null) return false;
	            // Takes a quick exit when the store reports no active goals and the to-do list is
	            // empty.
	            if (!_store.HasActiveGoals)
	            {
	                if (_store.todos == null || _store.todos.Count == 0) return false;
	            }

	            var data = GameMain.data;
	            var system = data != null ? data.goalSystem : null;
	            if (system == null || system.goalDatas == null || system.goalQueue == null)
	                return false;

	            // A group counts only when its GoalData is Ongoing and it is in the goal queue. A
	            // hidden or finished group is ignored even if its goals are still stored.
	            if (IsGroupActive(system, TodoGroupId))
	                return true;

	            // Dismissed goals are skipped. Goals that share a group check the same group
	            // again, which gives the same answer.
	            for (var i = 0; i < _store.goals.Count; i++)
	            {
	                var goal = _store.goals[i];
	                if (goal == null || goal.IsDismissed) continue;
	                if (IsGroupActive(system, goal.groupId))
	                    return true;
	            }

	            return false;
	        }

	        /// <summary>
	        /// 把目标当前进度写回 StoredGoal（store 里只有一份 current_values）。
	        /// </summary>
	        private static void SyncNativeState()
	        {
	            if (_store == null || GameMain.data == null || GameMain.data.goalSystem == null)
	                return;

	            var system = GameMain.data.goalSystem;
	            var changed = false;
	            // The set is static and shared, so it is emptied before each pass.
	            SyncGroups.Clear();

	            for (var i = 0; i < _store.goals.Count; i++)
	            {
	                var goal = _store.goals[i];
	                if (goal == null || goal.IsDismissed) continue;
	                SyncGroups.Add(goal.groupId);

                // Goals without native GoalData are skipped. SyncGoal reports whether the stored
                // stage or manual-ignore flag changed.
                var native = system.GetGoalDataById(goal.goalId);
                if (native == null) continue;
                changed |= _store.SyncGoal(goal.goalId, (int)native.stage, native.isManualIgnore);
            }

            // Each group is synced once, however many goals it has. SyncGroup returns a count, and
            // any positive count marks the store as changed.
            foreach (var group in SyncGroups)
            {
                var native = system.GetGoalDataById(group);
                if (native == null) continue;
                changed |= _store.SyncGroup(group, (int)native.stage, native.isManualIgnore) > 0;
            }

                // Saves only when something changed, so an unchanged tick does not rewrite the
                // to-do module.
                if (changed) SaveStore();
            }

            private static bool IsGroupActive(GoalSystem system, int groupId)
            {
            // A missing GoalData means the group is not active.
            var native = system.GetGoalDataById(groupId);
            return native != null
                && native.stage == EGoalStage.Ongoing
                && system.IsGoalInQueue(groupId);
        }

        /// <summary>
        /// 沙盒存档默认 sandboxEnable，GoalLogic.Init 会因此提前退出；判断器没创建，进度永远是 0。
        /// 仅当本存档存在活动目标时置位并补建一次，让 AI 目标不论 goalLevel 都生效。
        /// </summary>
        private static string _sandboxInitFailedFor;

        private static void EnsureGoalLogic()
        {
            // Does nothing unless GoalPanelOverride.SandboxEnabled is true.
            if (!GoalPanelOverride.SandboxEnabled) return;

            var scenario = GameMain.gameScenario;
            var logic = scenario != null ? scenario.goalLogic : null;
            // Nothing to do when the goal logic is missing or already initialized.
            if (logic == null || logic.isInit) return;
            if (!HasActiveAiGoals()) return;
            // A failed attempt is not retried for the same save. Tick clears the marker when the
            // save key changes.
            if (_sandboxInitFailedFor == _saveKey) return;

            try
            {
                logic.Init(GameMain.data);
            }
            catch (Exception ex)
            {
                _sandboxInitFailedFor = _saveKey;
                Plugin.Log.LogWarning("沙盒存档启用目标系统失败：" + ex.Message);
                return;
            }

            // Init can return without throwing and still leave isInit false. That case is treated
            // as a failure as well.
            if (!logic.isInit)
            {
                _sandboxInitFailedFor = _saveKey;
                Plugin.Log.LogWarning("沙盒存档启用目标系统失败：GoalLogic.Init 未生效");
                return;
            }

            Plugin.Log.LogInfo("沙盒存档已启用目标系统：显示 AI 目标");
        }

        /// <summary>
        /// _nextId is not reset here. Because _saveKey becomes null, the next non-empty key always
        /// differs, and Tick resets the counter then.
        /// </summary>
        public static void Reset()
        {
            _saveKey = null;
            _loaded = false;
            _store = null;
            _applied = false;
            _needsApply = false;
            _notes = null;
            _sandboxInitFailedFor = null;
        }

        /// <summary>
        /// Lists game goal prototypes that Add accepts as templates. It skips ids of 0 or less, ids
        /// at or above CustomIdStart, protos with no determinator, and group determinators.
        /// </summary>
        public static JsonValue Templates()
        {
            var arr = JsonValue.NewArray();
            var protos = LDB.goals != null ? LDB.goals.dataArray : null;
            if (protos != null)
            {
                for (var i = 0; i < protos.Length; i++)
                {
                    var proto = protos[i];
                    if (proto == null || proto.ID <= 0 || proto.ID >= CustomIdStart
                        || string.IsNullOrEmpty(proto.DeterminatorName)
                        || string.Equals(proto.DeterminatorName, "GD_Group", StringComparison.Ordinal)
                        || proto.DeterminatorName.StartsWith("GD_Group", StringComparison.Ordinal))
                        continue;
                    var o = JsonValue.NewObject();
                    o.Set("id", proto.ID);
                    // Uses the lowercase name field when it is non-null, otherwise Name.
                    o.Set(
                        "name",
                        proto.name != null ? proto.name : proto.Name);
                    o.Set("determinator", proto.DeterminatorName);
                    o.Set("level", (int)proto.Level);
                    o.Set("parentId", proto.ParentId);
                    o.Set("params", GoalStoreState.LongArray(proto.DeterminatorParams));
                    arr.Add(o);
                }
            }
            var result = JsonValue.NewObject();
            result.Set("templates", arr);
            result.Set("count", arr.Count);
            return result;
        }

        /// <summary>
        /// Returns the stored goals first, including dismissed ones, then the to-dos. Progress is
        /// read live from GoalData; when that is missing, current and target are 0 and the stage
        /// falls back to the stored stage for goals or Inactive for to-dos. The array is empty when
        /// the store or goal system is missing.
        /// </summary>
        public static JsonValue List()
        {
            var arr = JsonValue.NewArray();
            if (_store != null && GameMain.data != null && GameMain.data.goalSystem != null)
            {
                for (var i = 0; i < _store.goals.Count; i++)
                {
                    var g = _store.goals[i];
                    if (g == null) continue;
                    var native = GameMain.data.goalSystem.GetGoalDataById(g.goalId);
                    var item = JsonValue.NewObject();
                    item.Set("groupId", g.groupId);
                    item.Set("goalId", g.goalId);
                    item.Set("group", g.group ?? string.Empty);
                    item.Set("title", g.title ?? string.Empty);
                    item.Set("templateId", g.templateId);
                    item.Set("current", native != null ? native.currentValue : 0L);
                    item.Set("target", native != null ? native.targetValue : 0L);
                    item.Set("stage", native != null ? (int)native.stage : g.stage);
                    arr.Add(item);
                }

                if (_store.todos != null)
                {
	                    for (var i = 0; i < _store.todos.Count; i++)
	                    {
	                        var t = _store.todos[i];
	                        if (t == null || string.IsNullOrEmpty(t.text)) continue;
	                    var native = GameMain.data.goalSystem.GetGoalDataById(t.id);
	                    var item = JsonValue.NewObject();
	                    item.Set("groupId", TodoGroupId);
	                    item.Set("goalId", t.id);
	                    item.Set("group", TodoGroupTitle());
                        item.Set("title", t.text);
                        item.Set("templateId", 0);
                        item.Set("current", native != null ? native.currentValue : 0L);
                        item.Set("target", native != null ? native.targetValue : 0L);
                            item.Set("stage", native != null ? (int)native.stage : (int)EGoalStage.Inactive);
                        item.Set("todo", true);
                        arr.Add(item);
                    }
                }
            }
            var result = JsonValue.NewObject();
            result.Set("goals", arr);
            result.Set("count", arr.Count);
            // Adds goalPanelOff when the in-game panel would hide these entries.
            AppendGoalPanelState(result);
            return result;
        }

        public static JsonValue Add(JsonValue args)
        {
            var goals = args["goals"];
            // Throws when the goals array is missing or empty.
            if (goals == null || goals.Count == 0) throw new InvalidOperationException("goals 不能为空");
            // The group title falls back to the localized default both when the field is absent
            // and when it reads as null.
            var group = args["group"].AsString(Strings.Get("goal.default.group")) ?? Strings.Get("goal.default.group");

            var result = JsonValue.NewArray();
            if (_store == null) _store = new GoalStoreState();
            var groupId = 0;
            for (var i = 0; i < _store.goals.Count; i++)
            {
                if (_store.goals[i] != null && _store.goals[i].group == group)
                {
                    groupId = _store.goals[i].groupId;
                    break;
                }
            }
            // A group is matched by exact title, including groups whose goals are all dismissed. A
            // new group takes the next id and its goals follow. Example: on a fresh save, adding
            // two goals gives group 910000 and goals 910001 and 910002.
            // Every template is checked before any goal is added, so a bad entry leaves the store
            // as it was.
            for (var i = 0; i < goals.Count; i++)
            {
                // A template id that is missing or unreadable becomes 0 and is looked up as #0.
                var tid = goals[i]["templateId"].AsInt(0);
                var proto = LDB.goals.Select(tid);
                if (proto == null) throw new InvalidOperationException("找不到目标模板 #" + tid.ToString(CultureInfo.InvariantCulture));
                if (IsGroupDeterminator(proto.DeterminatorName))
                    throw new InvalidOperationException("模板 #" + tid.ToString(CultureInfo.InvariantCulture) + " 是分组，不能直接添加");
            }
            // The group id is allocated only after every template has passed, so a rejected call
            // consumes no ids.
            if (groupId <= 0) groupId = _nextId++;
            for (var i = 0; i < goals.Count; i++)
            {
                var it = goals[i];
                var tid = it["templateId"].AsInt(0);
                // Already validated in the first pass, so proto is non-null here.
                var proto = LDB.goals.Select(tid);

                // Fixed display text; no cross-language translation.
                var title = it["title"].AsString(null);
                // An empty title falls back to the template's lowercase name.
                if (string.IsNullOrEmpty(title)) title = proto.name;
                // Starts from a copy so that editing it never changes the template's own array.
                var prms = CopyParams(proto.DeterminatorParams);
                var po = it["params"];
                // Explicit params replace the list wholesale. itemId and count then overwrite
                // slots 0 and 1 when present. Example: template params [1101, 100] with itemId
                // 1102 and count 500 give [1102, 500].
                if (po != null && po.Count > 0) prms = GoalStoreState.ParseParams(po);
                var itemId = it["itemId"].AsInt(0);
                var cnt = it["count"].AsInt(0);

                if (itemId > 0 && prms.Length >= 1) prms[0] = itemId;
                if (cnt > 0 && prms.Length >= 2) prms[1] = cnt;

                // The item's icon tag is put in front of the title only when an item is given, the
                // template has a name, the item has a tag, and the title contains no backslash.
                if (itemId > 0 && !string.IsNullOrEmpty(proto.name))
                {
                    var it2 = LDB.items != null ? LDB.items.Select(itemId) : null;
                    if (it2 != null && !string.IsNullOrEmpty(it2.iconTagString) && title.IndexOf('\\') < 0)
                        title = it2.iconTagString + title;
                }

                // Goal ids continue from _nextId after the group id, so a group and its goals use
                // consecutive ids within one call.
                var goal = new StoredGoal
                {
                    groupId = groupId,
                    goalId = _nextId++,
                    group = group,
                    title = title,
                    templateId = tid,
                    parameters = prms
                };
                _store.goals.Add(goal);
                var r = JsonValue.NewObject();
                r.Set("groupId", goal.groupId);
                r.Set("goalId", goal.goalId);
                r.Set("title", goal.title);
                result.Add(r);
            }
            // Saved before applying. If ApplyAll fails, _needsApply stays true and Tick retries.
            SaveStore();
            _needsApply = true;
            _applied = false;
            if (ApplyAll()) { _needsApply = false; _applied = true; }
            Plugin.Log.LogInfo("游戏目标已注入 +" + result.Count.ToString(CultureInfo.InvariantCulture) + "，groupId=" + groupId.ToString(CultureInfo.InvariantCulture));
            var d = JsonValue.NewObject();
            d.Set("groupId", groupId);
            d.Set("added", result);
            d.Set("count", result.Count);
            AppendGoalPanelState(d);
            return d;
        }

        /// <summary>删除一条目标，或删整个 group（goalId 非空时只删该条）。</summary>
        public static void Remove(int groupId, int goalId)
        {
            if (_store == null) return;
            var removed = false;
            var removedGroups = new HashSet<int>();
            // Iterates backwards so that RemoveAt does not skip the entry after a removed one.
            for (var i = _store.goals.Count - 1; i >= 0; i--)
            {
                var goal = _store.goals[i];
                if (goal == null) continue;
                if ((goalId > 0 && goal.goalId == goalId)
                    || (goalId <= 0 && groupId > 0 && goal.groupId == groupId))
                {
                    // The native goal is hidden before the stored entry goes: its stage becomes
                    // Failed, progress 0/0, display flags off, and it leaves the queue.
                    HideGoal(goal.goalId);
                    if (goalId <= 0) removedGroups.Add(goal.groupId);
                    _store.goals.RemoveAt(i);
                    removed = true;
                }
            }
            if (!removed) return;
            // Removing a whole group also hides the group node itself.
            if (goalId <= 0 && groupId > 0) HideGoal(groupId);
            foreach (var group in removedGroups)
                HideGoal(group);

            // After a single goal is removed with its group given, the group is hidden when it has
            // no goals left that are not dismissed. Without a groupId, the group stays as it is.
            if (groupId > 0 && goalId > 0)
            {
                var groupHasActiveChild = false;
                for (var i = 0; i < _store.goals.Count; i++)
                {
                    var goal = _store.goals[i];
                    if (goal == null || goal.IsDismissed || goal.groupId != groupId) continue;
                    groupHasActiveChild = true;
                    break;
                }
                if (!groupHasActiveChild) HideGoal(groupId);
            }
            // The result of ApplyAll is ignored. _applied stays false, so the next Tick applies
            // again.
            SaveStore();
            _needsApply = true;
            _applied = false;
            ApplyAll();
        }

        /// <summary>
        /// Returns true when there is nothing to apply. It returns false only when the goal system
        /// or goal logic is missing, which makes callers retry later.
        /// </summary>
        private static bool ApplyAll()
        {
            if (_store == null) return true;
            var active = _store.ActiveGoals();
            if (active.Count == 0 && (_store.todos == null || _store.todos.Count == 0))
                return true;
            var system = GameMain.data.goalSystem;
            var logic = GameMain.gameScenario != null ? GameMain.gameScenario.goalLogic : null;
            if (system == null || logic == null) return false;

            if (active.Count > 0)
            {
                // Maps each group id to a title. The first active goal of a group decides the
                // title.
                var groups = new Dictionary<int, string>();
                for (var i = 0; i < active.Count; i++)
                {
                    var g = active[i];
                    if (g == null || groups.ContainsKey(g.groupId)) continue;
                    groups[g.groupId] = g.group ?? Strings.Get("goal.default.group");
                }

                // All group and child protos are appended first, and the goal table is rebuilt
                // once for the whole batch.
                foreach (var kv in groups) EnsureGroupProto(kv.Key, kv.Value);
                for (var i = 0; i < active.Count; i++) EnsureChildProto(active[i]);
                RebuildGoalTable();

                // GoalData is created or revived after the protos exist, groups as group nodes and
                // goals as leaves.
                foreach (var kv in groups) EnsureGoalData(kv.Key, true);
                for (var i = 0; i < active.Count; i++) EnsureGoalData(active[i].goalId, false);
                // Native UI only renders queued Group nodes; children then appear in its subtree.
                EnsureQueue(groups);

                // Determinators exist only after GoalLogic.Init. The second pass over groups finds
                // their determinators already registered, so it only reruns the initial checks now
                // that the children's determinators exist.
                if (logic.isInit)
                {
                    foreach (var kv in groups) EnsureDeterminator(kv.Key);
                    for (var i = 0; i < active.Count; i++) EnsureDeterminator(active[i].goalId);
                    foreach (var kv in groups) EnsureDeterminator(kv.Key);
                }
            }
            // The to-do group is synced even when there are no active goals.
            EnsureTodoGroup();
            return true;
        }

        private static void EnsureGroupProto(int id, string title)
        {
            // An existing proto with this id is reused and overwritten as a top-level Story group.
            var existing = LDB.goals.Select(id);
            if (existing != null)
            {
                existing.Name = title;
                existing.name = title;
                existing.Level = EGoalLevel.Story;
                existing.ParentId = 0;
                existing.DeterminatorName = "GD_Group";
                return;
            }
            var p = new GoalProto();
            p.ID = id;
            // New group protos get a SID built from their id. Their child list starts empty.
            p.SID = "DALLATOR_GOAL_GROUP_" + id.ToString(CultureInfo.InvariantCulture);
            p.Name = title;
            p.Level = EGoalLevel.Story;
            p.ParentId = 0;
            p.DeterminatorName = "GD_Group";
            p.DeterminatorParams = new long[0];
            p.Childs = new int[0];
            AddProto(p);
        }

        private static void EnsureChildProto(StoredGoal g)
        {
            if (g == null) return;
            // When the template is gone, no proto is made for this goal.
            var src = LDB.goals.Select(g.templateId);
            if (src == null) return;
            var existing = LDB.goals.Select(g.goalId);
            if (existing == null)
            {
                existing = CloneProto(src, g.goalId);
                AddProto(existing);
            }

            // Runs on every apply, so the stored title, parent group and params always overwrite
            // the proto, even one that already existed.
            existing.Name = g.title;
            existing.name = g.title;
            existing.ParentId = g.groupId;
            existing.Level = EGoalLevel.Story;
            existing.Childs = new int[0];
            existing.DeterminatorParams = CopyParams(g.parameters);
        }

        /// <summary>
        /// Builds a new proto with its own copies of the template's arrays, so changes to the clone
        /// leave the template untouched. Level is forced to Story, and the parent and children are
        /// left for the caller to set.
        /// </summary>
        private static GoalProto CloneProto(GoalProto src, int id)
        {
            var p = new GoalProto();
            p.ID = id;
            p.SID = "DALLATOR_GOAL_" + id.ToString(CultureInfo.InvariantCulture);
            p.Name = src.Name;
            p.TooltipText = src.TooltipText;
            p.Level = EGoalLevel.Story;
            p.QueueJumpPriority = src.QueueJumpPriority;
            p.ParentId = 0;
            p.NeedCombatMode = src.NeedCombatMode;
            p.DisplayParams = src.DisplayParams != null ? (double[])src.DisplayParams.Clone() : null;
            p.DeterminatorName = src.DeterminatorName;
            p.DeterminatorParams = CopyParams(src.DeterminatorParams);
            p.IgnoreParamsLevel1 = CopyParams(src.IgnoreParamsLevel1);
            p.IgnoreParamsLevel2 = CopyParams(src.IgnoreParamsLevel2);
            p.PatchIgnoreParams = CopyParams(src.PatchIgnoreParams);
            p.PatchCompleteParams = CopyParams(src.PatchCompleteParams);
            p.OnLoadIgnoreParams = CopyParams(src.OnLoadIgnoreParams);
            p.EnterQueueIgnoreParams = CopyParams(src.EnterQueueIgnoreParams);
            p.Childs = new int[0];
            return p;
        }

        /// <summary>
        /// Grows the table array by one on each call. Lookups by id depend on the later
        /// RebuildGoalTable.
        /// </summary>
        private static void AddProto(GoalProto p)
        {
            var arr = LDB.goals.dataArray;
            var next = new GoalProto[arr.Length + 1];
            Array.Copy(arr, next, arr.Length);
            next[arr.Length] = p;
            LDB.goals.dataArray = next;
        }

        private static void RebuildGoalTable()
        {
            // Any exception from rebuilding the goal table is ignored.
            try { LDB.goals.OnAfterDeserialize(); } catch { }
        }

        /// <summary>
        /// Creates GoalData for the id when it is missing and registers it under that id.
        /// </summary>
        private static void EnsureGoalData(int id, bool isGroup)
        {
            var system = GameMain.data.goalSystem;
            var data = system.GetGoalDataById(id);
            if (data == null)
            {
                data = new GoalData(id);
                data.isPatched = false;
                system.goalDatas[id] = data;
            }
            data.isGroup = isGroup;
            // A finished group (Failed or Completed) is revived: it becomes Ongoing with manual
            // ignore cleared and progress 0/0. Its old determinator is freed so that
            // EnsureDeterminator builds a fresh one.
            if (isGroup && (data.stage == EGoalStage.Failed || data.stage == EGoalStage.Completed))
            {
                data.stage = EGoalStage.Ongoing;
                data.isManualIgnore = false;
                data.SetProgress(0, 0);
                DropDeterminator(id);
            }
            if (data.stage == EGoalStage.Inactive) data.stage = EGoalStage.Ongoing;
            // Keeps at least four display flags, then turns every flag on.
            if (data.displayingState == null || data.displayingState.Length <= 3)
                data.displayingState = new bool[4];
            for (var i = 0; i < data.displayingState.Length; i++) data.displayingState[i] = true;
        }

        /// <summary>
        /// Moves each group to the front of the goal queue, or inserts it there. The array starts
        /// at 16 slots and doubles when full. Groups are handled in dictionary order, so the last
        /// one handled ends up first. Example: queue [5, 7, 910000] with cursor 3 becomes [910000,
        /// 5, 7]; a new group g becomes [g, 5, 7, 910000] with cursor 4.
        /// </summary>
        private static void EnsureQueue(Dictionary<int, string> groups)
        {
            var system = GameMain.data.goalSystem;
            if (system.goalQueue == null) system.goalQueue = new int[16];
            foreach (var kv in groups)
            {
                var index = -1;
                for (var i = 0; i < system.queueCursor; i++)
                {
                    if (system.goalQueue[i] != kv.Key) continue;
                    index = i;
                    break;
                }
                // Already at the front, so nothing moves.
                if (index == 0) continue;
                if (index < 0)
                {
                    if (system.queueCursor >= system.goalQueue.Length)
                    {
                        var bigger = new int[system.goalQueue.Length * 2];
                        Array.Copy(system.goalQueue, bigger, system.goalQueue.Length);
                        system.goalQueue = bigger;
                    }
                    for (var i = system.queueCursor; i > 0; i--) system.goalQueue[i] = system.goalQueue[i - 1];
                    system.goalQueue[0] = kv.Key;
                    system.queueCursor++;
                }
                else
                {
                    for (var i = index; i > 0; i--) system.goalQueue[i] = system.goalQueue[i - 1];
                    system.goalQueue[0] = kv.Key;
                }
            }
        }

        /// <summary>
        /// Reuses a registered determinator that is initialized and only reruns its initial checks.
        /// Otherwise it creates one by the proto's determinator name, initializes it with the
        /// proto's params, and appends it at the cursor, doubling the array when full. When
        /// creation or Init fails, nothing is registered.
        /// </summary>
        private static void EnsureDeterminator(int id)
        {
            var logic = GameMain.gameScenario != null ? GameMain.gameScenario.goalLogic : null;
            if (logic == null || !logic.isInit) return;

            int index;
            if (logic.determinatorIndices != null && logic.determinatorIndices.TryGetValue(id, out index))
            {
                var existing = logic.determinators != null && index >= 0 && index < logic.determinators.Length ? logic.determinators[index] : null;
                if (existing != null && existing.inited) { DetermineInitial(existing); return; }
            }

            var proto = LDB.goals.Select(id);
            if (proto == null || string.IsNullOrEmpty(proto.DeterminatorName)) return;
            var det = GoalDeterminator.asm.CreateInstance(proto.DeterminatorName) as GoalDeterminator;
            if (det == null) return;
            det.Init(GameMain.data, id, proto.DeterminatorParams);
            if (!det.inited) return;

            if (logic.determinators == null) logic.determinators = new GoalDeterminator[16];
            if (logic.determinatorIndices == null) logic.determinatorIndices = new Dictionary<int, int>();
            if (logic.determinatorCursor >= logic.determinators.Length)
            {
                var bigger = new GoalDeterminator[logic.determinators.Length * 2];
                Array.Copy(logic.determinators, bigger, logic.determinators.Length);
                logic.determinators = bigger;
            }
            var slot = logic.determinatorCursor++;
            logic.determinators[slot] = det;
            logic.determinatorIndices[id] = slot;
            DetermineInitial(det);
        }

        /// <summary>
        /// Frees the determinator and clears its slot and index entry. The cursor does not move
        /// back, so the slot stays empty.
        /// </summary>
        private static void DropDeterminator(int id)
        {
            var logic = GameMain.gameScenario != null ? GameMain.gameScenario.goalLogic : null;
            if (logic == null || logic.determinatorIndices == null || logic.determinators == null) return;
            int index;
            if (!logic.determinatorIndices.TryGetValue(id, out index)) return;
            if (index >= 0 && index < logic.determinators.Length && logic.determinators[index] != null)
            {
                logic.determinators[index].Free();
                logic.determinators[index] = null;
            }
            logic.determinatorIndices.Remove(id);
        }

        /// <summary>
        /// DetermineOnPatch runs only once per GoalData, guarded by isPatched. DetermineOnLoad runs
        /// on every call. Exceptions are logged with the proto id.
        /// </summary>
        private static void DetermineInitial(GoalDeterminator det)
        {
            if (det == null || !det.inited) return;
            try
            {
                var system = GameMain.data != null ? GameMain.data.goalSystem : null;
                var data = system != null ? system.GetGoalDataById(det.protoId) : null;
                if (data != null && !data.isPatched)
                {
                    det.DetermineOnPatch();
                    data.isPatched = true;
                }
                det.DetermineOnLoad();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("目标判断器初始化失败 #" + det.protoId.ToString(CultureInfo.InvariantCulture) + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Sets goalPanelOff only for games at Story goal level where the panel does not show in
        /// off mode.
        /// </summary>
        private static void AppendGoalPanelState(JsonValue data)
        {
            var desc = GameMain.data != null ? GameMain.data.gameDesc : null;
            if (desc == null || desc.goalLevel != EGoalLevel.Story) return;
            if (GoalPanelOverride.PanelShowsInOffMode()) return;
            data.Set("goalPanelOff", true);
        }

        /// <summary>
        /// 管理工具维护的 AI 待办：始终写入同一个隐藏 Group 的子目标。用数字状态而非预渲染文案，
        /// 中英游戏语言都能显示；不受“关闭游戏内目标面板”设置影响。
        /// </summary>
        public static JsonValue WriteTodo(JsonValue args)
        {
            // Throws when the goal system is missing.
            if (GameMain.data == null || GameMain.data.goalSystem == null)
                throw new InvalidOperationException("目标系统尚未就绪");
            var todoList = args["todos"];
            var newCount = todoList != null ? todoList.Count : 0;
            // More than 20 entries are rejected before anything changes.
            if (newCount > maxTodoGoals)
                throw new InvalidOperationException("待办最多 " + maxTodoGoals.ToString(CultureInfo.InvariantCulture) + " 条");
            if (_store == null) _store = new GoalStoreState();
            var previous = _store.todos ?? new List<StoredTodo>();
            // id 随内容走：内容相同的待办沿用原 id。
            var byText = new Dictionary<string, StoredTodo>(StringComparer.Ordinal);
            for (var i = 0; i < previous.Count; i++)
            {
                var t = previous[i];
                if (t == null || string.IsNullOrEmpty(t.text)) continue;
                // When stored texts repeat, the first entry with a given text keeps its id.
                if (!byText.ContainsKey(t.text)) byText[t.text] = t;
            }

            // The new list is built aside and assigned only at the end, so an entry that throws
            // leaves the stored to-dos unchanged.
            var updated = new List<StoredTodo>(newCount);
            var used = new HashSet<int>();
            var seenText = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < newCount; i++)
            {
                var item = todoList[i];
                // The content is trimmed before the empty, length, line-break and duplicate
                // checks.
                var text = (item["content"].AsString(null) ?? string.Empty).Trim();
                if (text.Length == 0) throw new InvalidOperationException("待办内容不能为空");
                if (text.Length > maxTodoTextLength)
                    throw new InvalidOperationException("待办内容最多 " + maxTodoTextLength.ToString(CultureInfo.InvariantCulture) + " 字");
                if (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0)
                    throw new InvalidOperationException("待办内容不能换行");
                if (!seenText.Add(text))
                    throw new InvalidOperationException("待办内容不能重复：" + text);
                var id = 0;
                StoredTodo existing;
                // An old id is reused only if no earlier entry in this call has taken it. Example:
                // previous A=901 and B=902, new list [B, C]: B keeps 902 and C gets 901, the
                // lowest free id.
                if (byText.TryGetValue(text, out existing) && existing.id > 0 && !used.Contains(existing.id))
                    id = existing.id;
                if (id <= 0) id = NextTodoId(used);
                used.Add(id);
                updated.Add(new StoredTodo
                {
                    id = id,
                    text = text,
                    status = GoalStore.NormalizeTodoStatus(item["status"].AsString(null))
                });
            }
            _store.todos = updated;
            SaveStore();
            // Syncs the to-do group here, and ApplyAll syncs it again along with any custom goals.
            EnsureTodoGroup();
            // 此处不调 GoalLogic.Init：场景可能尚未就绪，目标转换推迟到进入存档后的 ApplyAll。
            if (ApplyAll()) { _needsApply = false; _applied = true; }
            return TodoResult();
        }

        /// <summary>
        /// Returns the lowest id from 901 to 920 that is not yet used in this call.
        /// </summary>
        private static int NextTodoId(HashSet<int> used)
        {
            for (var i = 0; i < maxTodoGoals; i++)
            {
                var id = TodoGoalIdBase + i;
                if (!used.Contains(id)) return id;
            }
            throw new InvalidOperationException("待办数量超过上限");
        }

        /// <summary>把 store.todos 落到游戏目标系统：有待办时同步 Group 与子目标，否则把 Group 置为 Inactive 并移出队列。</summary>
        private static void EnsureTodoGroup()
        {
            if (_store == null || GameMain.data == null || GameMain.data.goalSystem == null) return;
            var system = GameMain.data.goalSystem;
            // A null list is normalized to an empty one.
            if (_store.todos == null) _store.todos = new List<StoredTodo>();

            if (_store.todos.Count == 0)
            {
                // 清空：Group 置 Inactive，图谱里看不到它。
                var empty = system.GetGoalDataById(TodoGroupId);
                if (empty != null)
                {
                    empty.stage = EGoalStage.Inactive;
                    empty.SetProgress(0, 0);
                }
                RemoveGroupFromQueue(TodoGroupId);
                return;
            }

            GoalProto group = EnsureTodoGroupProto();
            var children = new List<int>(_store.todos.Count);
            for (var i = 0; i < _store.todos.Count; i++)
            {
                var t = _store.todos[i];
                if (t == null || string.IsNullOrEmpty(t.text)) continue;
                EnsureTodoItemProto(t);
                children.Add(t.id);
            }
            // The group's children are the to-do ids in list order.
            group.Childs = children.ToArray();
            RebuildGoalTable();

            EnsureGoalData(TodoGroupId, true);
            // Group 的进度为“已完成数/计入数”；子项固定 0/1 或 1/1。
            var nativeTotal = 0;
            var nativeFinished = 0;
            for (var i = 0; i < _store.todos.Count; i++)
            {
                var t = _store.todos[i];
                if (t == null || string.IsNullOrEmpty(t.text)) continue;
                EnsureGoalData(t.id, false);
                var nativeItem = system.GetGoalDataById(t.id);
                if (nativeItem == null) continue;
                // A completed to-do is forced to Completed with 1/1 and clears any manual skip.
                if (string.Equals(t.status, "completed", StringComparison.Ordinal))
                {
                    nativeItem.isManualIgnore = false;
                    nativeItem.SetProgress(1, 1);
                    nativeItem.stage = EGoalStage.Completed;
                    nativeTotal++;
                    nativeFinished++;
                    continue;
                }
                // 玩家手动跳过的状态保留，不计入总数。
                if (nativeItem.stage == EGoalStage.Failed && nativeItem.isManualIgnore)
                    nativeItem.SetProgress(0, 1);
                else
                {
                    // Every other status resets the item to Ongoing at 0/1.
                    nativeItem.isManualIgnore = false;
                    nativeItem.SetProgress(0, 1);
                    nativeItem.stage = EGoalStage.Ongoing;
                    nativeTotal++;
                }
            }
            // Ids from 901 to 920 that are no longer in the list are set Inactive at 0/0, so
            // removed to-dos drop out of view.
            for (var i = 0; i < maxTodoGoals; i++)
            {
                var id = TodoGoalIdBase + i;
                if (children.Contains(id)) continue;
                var item = system.GetGoalDataById(id);
                if (item != null)
                {
                    item.stage = EGoalStage.Inactive;
                    item.SetProgress(0, 0);
                }
            }
            var group2 = system.GetGoalDataById(TodoGroupId);
            if (group2 == null) return;
            group2.SetProgress(nativeFinished, nativeTotal);
            // When every to-do is skipped, the total is 0 and the group becomes Failed.
            if (nativeTotal == 0)
                group2.stage = EGoalStage.Failed;
            else
                group2.stage = nativeFinished >= nativeTotal ? EGoalStage.Completed : EGoalStage.Ongoing;
            // A finished or failed group is taken out of the queue instead of being shown.
            if (group2.stage != EGoalStage.Ongoing)
            {
                RemoveGroupFromQueue(TodoGroupId);
                return;
            }
            // An ongoing to-do group is moved to the front of the queue.
            EnsureQueue(new Dictionary<int, string>{ { TodoGroupId, TodoGroupTitle() } });

            var logic = GameMain.gameScenario != null ? GameMain.gameScenario.goalLogic : null;
            if (logic != null && logic.isInit) EnsureDeterminator(TodoGroupId);
        }

        /// <summary>整份待办落成一个 Group 原型。</summary>
        private static GoalProto EnsureTodoGroupProto()
        {
            // Reuses the proto with id 900 when it exists, otherwise appends a new one.
            var p = LDB.goals.Select(TodoGroupId);
            if (p == null)
            {
                var created = new GoalProto();
                created.ID = TodoGroupId;
                created.SID = "DALLATOR_TODO_GROUP";
                created.Level = EGoalLevel.Story;
                created.ParentId = 0;
                created.DeterminatorName = "GD_Group";
                created.DeterminatorParams = new long[0];
                created.DisplayParams = new double[0];
                created.Childs = new int[0];
                p = created;
                AddProto(p);
            }
            // The title is read from the localized string on every call, so a language change
            // shows up on the next sync.
            p.Name = TodoGroupTitle();
            p.name = TodoGroupTitle();
            p.Level = EGoalLevel.Story;
            p.ParentId = 0;
            p.DeterminatorName = "GD_Group";
            p.DeterminatorParams = new long[0];
            p.NeedCombatMode = 0;
            return p;
        }

	        /// <summary>待办子目标原型，无判断器；状态由 EnsureTodoGroup 直接写入。</summary>
	        private static void EnsureTodoItemProto(StoredTodo t)
		        {
	            // Creates the item proto on first use, then overwrites its text, parent and empty
	            // determinator every time.
	            var p = LDB.goals.Select(t.id);
	            if (p == null)
	            {
	                var created = new GoalProto();
	                created.ID = t.id;
	                created.SID = "DALLATOR_TODO_" + t.id.ToString(CultureInfo.InvariantCulture);
	                created.Level = EGoalLevel.Story;
	                created.ParentId = TodoGroupId;
                created.DeterminatorName = string.Empty;
                created.DeterminatorParams = new long[0];
                created.DisplayParams = new double[0];
                created.Childs = new int[0];
                p = created;
                AddProto(p);
            }
	            p.Name = t.text;
	            p.name = t.text;
	            p.Level = EGoalLevel.Story;
	            p.ParentId = TodoGroupId;
            p.DeterminatorName = string.Empty;
            p.DeterminatorParams = new long[0];
            p.Childs = new int[0];
        }

        private static string TodoGroupTitle()
        {
            return Strings.Get("goal.todo.group");
        }

        /// <summary>
        /// Removes only the first occurrence of the id and shifts the tail left.
        /// </summary>
        private static void RemoveGroupFromQueue(int id)
        {
            var system = GameMain.data != null ? GameMain.data.goalSystem : null;
            if (system == null || system.goalQueue == null) return;
            for (var i = 0; i < system.queueCursor; i++)
            {
                if (system.goalQueue[i] != id) continue;
                // 移出后压紧队列，不留空位。
                for (var k = i; k + 1 < system.queueCursor; k++) system.goalQueue[k] = system.goalQueue[k + 1];
                // Zeroes the vacated last slot before the cursor shrinks.
                system.goalQueue[system.queueCursor - 1] = 0;
                system.queueCursor--;
                return;
            }
        }

        /// <summary>
        /// Reports each to-do with its effective status. A manual skip in the game overrides the
        /// stored status as "skipped", and any status other than completed or in_progress counts as
        /// pending.
        /// </summary>
        private static JsonValue TodoResult()
        {
            var items = JsonValue.NewArray();
            var pending = 0;
            var inProgress = 0;
            var completed = 0;
            var skipped = 0;
            var system = GameMain.data != null ? GameMain.data.goalSystem : null;
            if (_store != null && _store.todos != null)
            {
                for (var i = 0; i < _store.todos.Count; i++)
                {
                    var t = _store.todos[i];
                    if (t == null || string.IsNullOrEmpty(t.text)) continue;
                    var native = system != null ? system.GetGoalDataById(t.id) : null;
                    var nativeSkipped = native != null && native.stage == EGoalStage.Failed && native.isManualIgnore;
                    var s = nativeSkipped ? "skipped" : t.status;
                    if (nativeSkipped) skipped++;
                    else if (string.Equals(s, "completed", StringComparison.Ordinal)) completed++;
                    else if (string.Equals(s, "in_progress", StringComparison.Ordinal)) inProgress++;
                    else pending++;
                    var item = JsonValue.NewObject();
	                        item.Set("id", t.id);
	                        item.Set("content", t.text);
	                        item.Set("status", s);
                    items.Add(item);
                }
            }
            var counts = JsonValue.NewObject();
            counts.Set("pending", pending);
            counts.Set("inProgress", inProgress);
            counts.Set("completed", completed);
            counts.Set("skipped", skipped);
            var result = JsonValue.NewObject();
	            result.Set("group", TodoGroupTitle());
	            result.Set("todos", items);
	            result.Set("count", items.Count);
            result.Set("counts", counts);
            AppendGoalPanelState(result);
            return result;
        }

        /// <summary>
        /// The goal is marked Failed rather than deleted. Its GoalData stays registered, so
        /// EnsureGoalData can revive it under the same id.
        /// </summary>
        private static void HideGoal(int id)
        {
            if (GameMain.data == null || GameMain.data.goalSystem == null) return;
            var system = GameMain.data.goalSystem;
            var data = system.GetGoalDataById(id);
            if (data != null)
            {
                data.stage = EGoalStage.Failed;
                data.SetProgress(0, 0);
                if (data.displayingState != null)
                    for (var i = 0; i < data.displayingState.Length; i++) data.displayingState[i] = false;
            }
            // Also takes the id out of the queue, shifting later entries left.
            if (system.goalQueue == null) return;
            for (var i = 0; i < system.queueCursor; i++)
            {
                if (system.goalQueue[i] != id) continue;
                // 移出后压紧队列，不留空位。
                for (var k = i; k + 1 < system.queueCursor; k++) system.goalQueue[k] = system.goalQueue[k + 1];
                system.goalQueue[system.queueCursor - 1] = 0;
                system.queueCursor--;
                return;
            }
        }

        /// <summary>
        /// Only goals with native GoalData are recorded, dismissed ones included.
        /// </summary>
        private static void RefreshNotes()
        {
            if (_store == null || _notes == null) return;
            for (var i = 0; i < _store.goals.Count; i++)
            {
                var g = _store.goals[i];
                if (g == null || GameMain.data.goalSystem.GetGoalDataById(g.goalId) == null) continue;
                // Fixed display text; no cross-language translation.
                _notes[g.goalId] = g.title;
            }
        }

        private static GoalStoreState LoadStore()
        {
            var todo = FindStoreTodo();
            // When no store module exists, Parse receives null.
            return GoalStoreState.Parse(todo != null ? todo.content : null);
        }

        /// <summary>
        /// When no module is found, a player to-do module is created. Without galacticDigital, the
        /// store is not written at all.
        /// </summary>
        private static void SaveStore()
        {
            var todo = FindStoreTodo();
            if (todo == null)
            {
                var system = GameMain.data != null ? GameMain.data.galacticDigital : null;
                if (system == null) return;
                todo = system.AddTodoModule(ETodoModuleOwnerType.Player, 0);
                todo.title = StoreTitle;
            }
            // A null store writes the content of an empty store. FindStoreTodo finds the module
            // again only if this content starts with the prefix it checks.
            todo.content = _store != null ? _store.ToContent() : new GoalStoreState().ToContent();
        }

        private static TodoModule FindStoreTodo()
        {
            var system = GameMain.data != null ? GameMain.data.galacticDigital : null;
            if (system == null || system.todos == null || system.todos.buffer == null) return null;
            // Scans from slot 1 up to the cursor. The first player module whose content has the
            // prefix wins.
            for (var i = 1; i < system.todos.cursor; i++)
            {
                var todo = system.todos.buffer[i];
                if (todo != null && todo.ownerType == ETodoModuleOwnerType.Player
                    && todo.content != null && todo.content.StartsWith("icarus2-goals:", StringComparison.Ordinal))
                    return todo;
            }
            return null;
        }

        /// <summary>
        /// Only ever raises the counter. Example: a stored group 910000 with goals 910001 and
        /// 910002 leaves _nextId at 910003.
        /// </summary>
        private static void EnsureNextId()
        {
            if (_store == null) return;
            for (var i = 0; i < _store.goals.Count; i++)
            {
                var g = _store.goals[i];
                if (g == null) continue;
                if (g.groupId >= _nextId) _nextId = g.groupId + 1;
                if (g.goalId >= _nextId) _nextId = g.goalId + 1;
            }
        }

        private static bool IsGroupDeterminator(string name)
        {
            // The prefix test also covers the exact name GD_Group.
            return !string.IsNullOrEmpty(name)
                && (name == "GD_Group" || name.StartsWith("GD_Group", StringComparison.Ordinal));
        }

        private static long[] CopyParams(long[] src)
        {
            // Null gives an empty array. Otherwise the array is cloned, so the caller gets its own
            // copy of the values.
            return src == null ? new long[0] : (long[])src.Clone();
        }
    }
}
