using System;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools;

internal sealed class GameTodoTemplatesTool : IGameToolHandler
{
    public string Name { get { return "game_todo_templates"; } }

    public int TimeoutMs { get { return 5000; } }

    public IGameToolJob Start(JsonValue args)
    {
        return new WriteJob(delegate
        {
            // The check sits inside the delegate, so it runs whenever WriteJob invokes the body
            // rather than when Start is called.
            if (!GameRefs.IsInGame) throw new InvalidOperationException("当前不在游戏内");
            return new GameToolJobResult { Data = GameGoals.Templates() };
        });
    }
}

internal sealed class GameTodoListTool : IGameToolHandler
{
    public string Name { get { return "game_todo_list"; } }

    public int TimeoutMs { get { return 5000; } }

    public IGameToolJob Start(JsonValue args)
    {
        return new WriteJob(delegate
        {
            if (!GameRefs.IsInGame) throw new InvalidOperationException("当前不在游戏内");
            // Tick runs before List so the listed state is current; when the dispatcher serves
            // this tool from its read cache, Start is never called and neither of them runs.
            GameGoals.Tick();
            return new GameToolJobResult { Data = GameGoals.List() };
        });
    }
}

internal sealed class GameTodoAddTool : WriteToolBase
{
    public override string Name { get { return "game_todo_add"; } }

    protected override GameToolJobResult Execute(JsonValue args)
    {
        if (!GameRefs.IsInGame || GameMain.data == null) throw Fail("当前不在游戏内");
        GameGoals.Tick();
        try
        {
            // Any exception from Add, including from its argument checks, is rethrown through Fail
            // with the same message; MarkNonUndoable is reached only after Add has returned.
            JsonValue result = GameGoals.Add(args);
            WriteActionStack.MarkNonUndoable("新增游戏目标");
            string message = "已新增 " + result["count"].AsInt(0).ToString(CultureInfo.InvariantCulture) + " 个游戏目标";
            if (result["goalPanelOff"].AsBool(false)) message += "；目标面板当前关闭（自由探索且未接管显示），请打开目标显示";
            return Ok(message, result);
        }
        catch (Exception ex)
        {
            throw Fail(ex.Message);
        }
    }
}

internal sealed class GameTodoRemoveTool : WriteToolBase
{
    public override string Name { get { return "game_todo_remove"; } }

    protected override GameToolJobResult Execute(JsonValue args)
    {
        if (!GameRefs.IsInGame || GameMain.data == null) throw Fail("当前不在游戏内");
        int groupId = args["groupId"].AsInt(0);
        int goalId = args["goalId"].AsInt(0);
        // Zero or negative values count as absent; one positive id is enough, and both values are
        // passed to Remove unchanged.
        if (groupId <= 0 && goalId <= 0) throw Fail("groupId 和 goalId 至少提供一个");
        GameGoals.Tick();
        GameGoals.Remove(groupId, goalId);
        WriteActionStack.MarkNonUndoable("删除游戏目标");
        return Ok("", null);
    }
}

internal sealed class TodoWriteTool : WriteToolBase
{
    public override string Name { get { return "game_todo_write"; } }

    protected override GameToolJobResult Execute(JsonValue args)
    {
        if (!GameRefs.IsInGame || GameMain.data == null) throw Fail("当前不在游戏内");
        GameGoals.Tick();
        try
        {
            JsonValue result = GameGoals.WriteTodo(args);
            JsonValue counts = result["counts"];
            string message = "待办已更新：" + result["count"].AsInt(0).ToString(CultureInfo.InvariantCulture)
                + " 条（完成 " + counts["completed"].AsInt(0).ToString(CultureInfo.InvariantCulture) + "）";
            // The skipped clause is appended only when that count is positive; e.g. count 5 with
            // completed 2 and skipped 1 yields the base text followed by one skipped clause.
            if (counts["skipped"].AsInt(0) > 0) message += "；玩家已跳过 " + counts["skipped"].AsInt(0).ToString(CultureInfo.InvariantCulture) + " 条";
            if (result["goalPanelOff"].AsBool(false)) message += "；目标面板当前关闭（自由探索且未接管显示），请打开目标显示";
            return Ok(message, result);
        }
        catch (Exception ex)
        {
            throw Fail(ex.Message);
        }
    }
}
