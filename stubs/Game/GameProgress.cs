// Stand-in for the game's research, goals, warnings, milestones, statistics and to-do modules,
// which cannot be had here.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class TechState
{
    public bool unlocked;
    public int curLevel;
    public int maxLevel;
    public long hashUploaded;
    public long hashNeeded;
}

public partial class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    /// <summary>The research queue: fixed slots, 0 = empty; the first is researched unless the queue is paused.</summary>
    public int[] techQueue = new int[8];
    public int currentTech { get { return !techQueuePaused && techQueue != null && techQueue.Length > 0 ? techQueue[0] : 0; } }
    public int techSpeed = 1;
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public HashSet<int> tutorialUnlocked = new HashSet<int>();
    public float miningSpeedScale = 1f;
    public int universeObserveLevel;
    public int blueprintLimit = 2000;
    public bool logisticsSystemUnlocked;
    public bool intraplanetaryStationUnlocked;
    public bool interstellarStationUnlocked;
    public bool dispenserUnlocked;
    public bool foundationUnlocked;
    public bool markerUnlocked;
    public bool dysonSphereSystemUnlocked;
    public bool ultraPhotonUnlocked;
    public bool verticalConstructUnlocked;
    public bool combatDroneUnlocked;
    public bool combatShipUnlocked;
    public bool techQueuePaused;

    public bool TechUnlocked(int techId)
    {
        TechState s;
        return techStates.TryGetValue(techId, out s) && s.unlocked;
    }

    public TechState TechState(int techId)
    {
        TechState s;
        return techStates.TryGetValue(techId, out s) ? s : new TechState();
    }

    public bool RecipeUnlocked(int recipeId) { return recipeUnlocked.Contains(recipeId); }

    public bool TechInQueue(int techId) { return Array.IndexOf(techQueue, techId) >= 0; }

    public bool HasPreTechUnlocked(int techId)
    {
        TechProto proto = LDB.techs.Select(techId);
        if (proto == null) return false;
        foreach (int pre in proto.PreTechs) if (!TechUnlocked(pre)) return false;
        return true;
    }

    public void PauseTechQueue() { techQueuePaused = true; }
    public void ResumeTechQueue() { techQueuePaused = false; }
}

public enum EGoalStage { None, Inactive, Ongoing, Completed, Failed }

public partial class GoalData
{
    public int id;
    public EGoalStage stage = EGoalStage.Inactive;
    public bool isGroup;
    public bool isPatched;
    public bool isManualIgnore;
    public long currentValue;
    public long targetValue;
    public bool[] displayingState = new bool[4];

    public GoalData(int id) { this.id = id; }

    public void SetProgress(long current, long target)
    {
        currentValue = current;
        targetValue = target;
    }
}

public partial class GoalSystem
{
    public Dictionary<int, GoalData> goalDatas = new Dictionary<int, GoalData>();
    public int[] goalQueue = new int[16];
    public int queueCursor;

    public GoalData GetGoalDataById(int id)
    {
        GoalData d;
        return goalDatas != null && goalDatas.TryGetValue(id, out d) ? d : null;
    }

    public bool IsGoalInQueue(int id)
    {
        for (int i = 0; i < queueCursor && i < goalQueue.Length; i++) if (goalQueue[i] == id) return true;
        return false;
    }
}

public partial class GoalDeterminator
{
    /// <summary>The assembly the determinator classes live in (created by name).</summary>
    public static Assembly asm = typeof(GoalDeterminator).Assembly;

    public int protoId;
    public bool inited;
    public GameData gameData;
    public long[] parameters = new long[0];

    public virtual void Init(GameData data, int id, long[] prms)
    {
        gameData = data;
        protoId = id;
        parameters = prms ?? new long[0];
        inited = true;
    }

    public virtual void DetermineOnPatch() { }
    public virtual void DetermineOnLoad() { }
    public virtual void Free() { inited = false; }
}

public partial class GoalLogic
{
    public bool isInit;
    public GoalDeterminator[] determinators;
    public Dictionary<int, int> determinatorIndices;
    public int determinatorCursor;

    /// <summary>The game inits its goal logic when a save is entered; a sandbox save has none (Init returns early).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Init(GameData data)
    {
        if (data == null || data.goalSystem == null) return;
        if (data.gameDesc != null && data.gameDesc.isSandboxMode) return;
        // Only the flag is set here, so determinators and determinatorIndices stay null; the game
        // builds its goal determinators during Init.
        isInit = true;
    }
}

public partial class GameScenarioLogic
{
    public GoalLogic goalLogic = new GoalLogic();
}

public partial class GameMain
{
    public static GameScenarioLogic gameScenario;
}

public enum ETodoModuleOwnerType { None, Player, Entity, Astro }

public partial class TodoModule
{
    public int id;
    public ETodoModuleOwnerType ownerType;
    public int ownerId;
    public string title = string.Empty;
    public string content = string.Empty;
    public int group;
}

public partial class DigitalSystem
{
    public TodoModule AddTodoModule(ETodoModuleOwnerType ownerType, int ownerId)
    {
        if (todos.cursor >= todos.buffer.Length) Array.Resize(ref todos.buffer, Math.Max(4, todos.buffer.Length * 2));
        TodoModule m = new TodoModule { id = todos.cursor, ownerType = ownerType, ownerId = ownerId };
        todos.buffer[todos.cursor++] = m;
        return m;
    }
}

public partial struct WarningData
{
    public int detailId1;
    public int id;
    public int state;
    public int signalId;
    public int detailId;
    public int astroId;
    public int factoryId;
    public int objectId;
    public Vector3 localPos;
}

public partial class WarningSystem
{
    public WarningData[] warningPool = new WarningData[1];
    public int warningCursor = 1;

    public ref WarningData NewWarningData(int factoryIndex, int objectId, int signalId)
    {
        if (warningCursor >= warningPool.Length) Array.Resize(ref warningPool, warningPool.Length * 2);
        int id = warningCursor++;
        warningPool[id] = new WarningData { id = id, state = 1, factoryId = factoryIndex, objectId = objectId, signalId = signalId };
        return ref warningPool[id];
    }

    public void RemoveWarningData(int id)
    {
        if (id > 0 && id < warningPool.Length) warningPool[id] = default(WarningData);
    }
}

public partial class MilestoneData
{
    public int id;
    public long unlockTick;
}

public partial class MilestoneSystem
{
    public Dictionary<int, MilestoneData> milestoneDatas = new Dictionary<int, MilestoneData>();
}

public partial class ProductStat
{
    public int itemId;
    public long[] count;
    public long[] cursor;
    public long[] total;
    public int storageCount;
}

public partial class FactoryProductionStat
{
    public ProductStat[] productPool = new ProductStat[1];
    public int productCursor = 1;
    public int[] productIndices = new int[12000];
}

public partial class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];
}

public partial class StatPlan
{
    public int id;
}

public partial class StatPlanPool
{
    public StatPlan[] buffer = new StatPlan[1];
    public int cursor = 1;
}

public partial class CustomCharts
{
    public StatPlanPool statPlans = new StatPlanPool();
}

public partial class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
    public CustomCharts charts = new CustomCharts();
}
