// Stand-in for the game's prototype tables (LDB and the *Proto classes), which cannot be had here.
// The loader (GameLoader.cs) fills them from a prototype file.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Proto
{
    public int ID;
    public string SID = string.Empty;
    public string Name = string.Empty;
    /// <summary>Translated name.</summary>
    public string name = string.Empty;
}

public partial class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private Dictionary<int, int> _index;

    public T Select(int id)
    {
        if (_index == null) OnAfterDeserialize();
        int i;
        return _index.TryGetValue(id, out i) && i < dataArray.Length ? dataArray[i] : null;
    }

    public bool Exist(int id) { return Select(id) != null; }

    /// <summary>Rebuilds the id index after dataArray changed.</summary>
    public void OnAfterDeserialize()
    {
        _index = new Dictionary<int, int>();
        for (int i = 0; i < dataArray.Length; i++)
            if (dataArray[i] != null) _index[dataArray[i].ID] = i;
    }
}

public partial class ItemProtoSet : ProtoSet<ItemProto> { }
public partial class RecipeProtoSet : ProtoSet<RecipeProto> { }
public partial class TechProtoSet : ProtoSet<TechProto> { }
public partial class ModelProtoSet : ProtoSet<ModelProto> { }
public partial class VeinProtoSet : ProtoSet<VeinProto> { }
public partial class ThemeProtoSet : ProtoSet<ThemeProto> { }
public partial class GoalProtoSet : ProtoSet<GoalProto> { }
public partial class TutorialProtoSet : ProtoSet<TutorialProto> { }
public partial class MilestoneProtoSet : ProtoSet<MilestoneProto> { }
public partial class AchievementProtoSet : ProtoSet<AchievementProto> { }
public partial class PromptProtoSet : ProtoSet<PromptProto> { }
public partial class AdvisorTipProtoSet : ProtoSet<AdvisorTipProto> { }
public partial class JournalPatternProtoSet : ProtoSet<JournalPatternProto> { }

public partial class SignalProtoSet : ProtoSet<SignalProto>
{
    /// <summary>Signal id of a typed object: veins are offset by 1000, items as is.</summary>
    public static int SignalId(ESignalType type, int protoId)
    {
        switch (type)
        {
            case ESignalType.Vein: return 1000 + protoId;
            case ESignalType.Recipe: return 20000 + protoId;
            case ESignalType.Tech: return 40000 + protoId;
            default: return protoId;
        }
    }
    /// <summary>The rich-text icon tag of a signal, e.g. "&lt;icon=501&gt;".</summary>
    public string IconTag(int signalId)
    {
        SignalProto p = Select(signalId);
        return p != null ? p.iconTag : string.Empty;
    }
}

public static partial class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
    public static RecipeProtoSet recipes = new RecipeProtoSet();
    public static TechProtoSet techs = new TechProtoSet();
    public static ModelProtoSet models = new ModelProtoSet();
    public static VeinProtoSet veins = new VeinProtoSet();
    public static ThemeProtoSet themes = new ThemeProtoSet();
    public static SignalProtoSet signals = new SignalProtoSet();
    public static GoalProtoSet goals = new GoalProtoSet();
    public static TutorialProtoSet tutorial = new TutorialProtoSet();
    public static MilestoneProtoSet milestones = new MilestoneProtoSet();
    public static AchievementProtoSet achievements = new AchievementProtoSet();
    public static PromptProtoSet prompts = new PromptProtoSet();
    public static AdvisorTipProtoSet advisorTips = new AdvisorTipProtoSet();
    public static JournalPatternProtoSet journalPatterns = new JournalPatternProtoSet();
}

public enum EItemType { Unknown, Resource, Material, Component, Product, Logistics, Production, Decoration, Turret, Defense, DarkFog, Matrix }

public partial class ItemProto : Proto
{
    public bool BuildInGas;
    public int Grade;
    public bool IsEntity;
    public int ModelCount;
    public int PreTechOverride;
    public bool Productive;
    public int SubID;
    public int UnlockKey;
    public RecipeProto handcraft;
    public string miningFrom = string.Empty;
    public string produceFrom = string.Empty;
    public EItemType Type;
    public int StackSize = 100;
    public int GridIndex;
    public int BuildIndex;
    public bool CanBuild;
    public bool IsFluid;
    public int ModelIndex;
    public long HeatValue;
    public float ReactorInc;
    public int FuelType;
    public int mainRecipeId;
    public RecipeProto maincraft;
    public List<RecipeProto> recipes = new List<RecipeProto>();
    public List<RecipeProto> makes = new List<RecipeProto>();
    public string Description = string.Empty;
    public string description = string.Empty;
    public int[] DescFields = new int[0];
    public Sprite iconSprite;
    public PrefabDesc prefabDesc;

    public string iconTagString { get { return "<icon=" + ID + ">"; } }
    public string IconTag { get { return iconTagString; } }
}

public partial class RecipeProto : Proto
{
    public bool NonProductive;
    public string description = string.Empty;
    public string IconTag { get { return Results.Length > 0 ? "<icon=" + Results[0] + ">" : string.Empty; } }
    public ERecipeType Type;
    public bool Handcraft = true;
    public bool Explicit;
    public int TimeSpend = 60;
    public int[] Items = new int[0];
    public int[] ItemCounts = new int[0];
    public int[] Results = new int[0];
    public int[] ResultCounts = new int[0];
    public int GridIndex;
    public string Description = string.Empty;
    public Sprite iconSprite;
}

public enum ETechType { Main, Sub }

public partial class TechProto : Proto
{
    public bool IsObsolete;
    public bool Published = true;
    public string conclusion = string.Empty;
    public string description = string.Empty;
    public bool IsHiddenTech;
    public bool IsLabTech = true;
    public int[] PreTechs = new int[0];
    public int[] PreTechsImplicit = new int[0];
    public int[] Items = new int[0];
    public int[] ItemPoints = new int[0];
    public long HashNeeded;
    public int[] UnlockRecipes = new int[0];
    public int[] UnlockFunctions = new int[0];
    public double[] UnlockValues = new double[0];
    public int Level;
    public int MaxLevel;
    public int LevelCoef1;
    public int LevelCoef2;
    public string Desc = string.Empty;
    public string Conclusion = string.Empty;
    public Sprite iconSprite;

    public string IconTag { get { return "<icon=" + ID + ">"; } }

    /// <summary>Appends one line per unlock function ("func=value").</summary>
    public string UnlockFunctionText(System.Text.StringBuilder sb)
    {
        for (int i = 0; i < UnlockFunctions.Length; i++)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(UnlockFunctions[i]).Append('=').Append(i < UnlockValues.Length ? UnlockValues[i] : 0);
        }
        return sb.ToString();
    }
}

public partial class PrefabDesc
{
    public int minerPeriod;
    public long stationMaxEnergyAcc;
    public int turretMuzzleCount = 1;
    public int turretMuzzleInterval;
    public float turretROF = 1f;
    public int turretRoundInterval;
    public bool isAssembler;
    public bool isLab;
    public bool isStorage;
    public bool isTank;
    public bool isStation;
    public bool isStellarStation;
    public bool isCollectStation;
    public bool isInserter;
    public bool isBelt;
    public bool isSplitter;
    public bool isPowerGen;
    public bool isPowerConsumer;
    public bool isPowerNode;
    public bool isAccumulator;
    public bool isPowerExchanger;
    public bool isFractionator;
    public bool isEjector;
    public bool isSilo;
    public bool isMonitor;
    public bool isSpraycoster;
    public bool isPiler;
    public bool isTurret;
    public bool isDispenser;
    public bool minerType;
    public ERecipeType assemblerRecipeType;
    public int assemblerSpeed = 10000;
    public int labAssembleSpeed = 10000;
    public int inserterSTT;
    public int beltSpeed;
    public int storageCol;
    public int storageRow;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
    public long genEnergyPerTick;
    public long maxAcuEnergy;
    public int stationMaxItemCount;
    public int stationMaxItemKinds;
}

public partial class ModelProto : Proto
{
    public string PrefabPath = string.Empty;
    public string displayName { get { return name; } }
    public int ObjectType;
    public int RuinType;
    public PrefabDesc prefabDesc;
}

public partial class VeinProto : Proto
{
    public string description = string.Empty;
    public string IconTag { get { return "<icon=" + MiningItem + ">"; } }
    public int MiningItem;
    public int MiningTime;
    public int ModelIndex;
    public string Description = string.Empty;
    public Sprite iconSprite;
}

public partial class ThemeProto : Proto
{
    public Sprite[] uiIconSprite = new Sprite[0];
    public string DisplayName = string.Empty;
    public int[] Vegetables0 = new int[0];
    public string BriefIntroduction = string.Empty;
}

public enum ESignalType { None, Icon, Vein, Item, Recipe, Tech }

public partial class SignalProto : Proto
{
    public string IconTag { get { return iconTag; } }
    public string iconTag { get { return "<icon=" + ID + ">"; } }
    public Sprite iconSprite;
}

/// <summary>
/// A goal's level, and the goal guidance ("目标建议") a save was created with, from full guidance to
/// the story line alone. A save at Story is free explore (自由探索): the game hides its goal panel.
/// </summary>
public enum EGoalLevel { None, Full, Key, Story }

public partial class GoalProto : Proto
{
    public EGoalLevel Level;
    public int ParentId;
    public int[] Childs = new int[0];
    public int QueueJumpPriority;
    public int NeedCombatMode;
    public string TooltipText = string.Empty;
    public double[] DisplayParams = new double[0];
    public string DeterminatorName = string.Empty;
    public long[] DeterminatorParams = new long[0];
    public long[] IgnoreParamsLevel1 = new long[0];
    public long[] IgnoreParamsLevel2 = new long[0];
    public long[] PatchIgnoreParams = new long[0];
    public long[] PatchCompleteParams = new long[0];
    public long[] OnLoadIgnoreParams = new long[0];
    public long[] EnterQueueIgnoreParams = new long[0];
}

public partial class TutorialProto : Proto
{
    public string PreText = string.Empty;
    public string PostText = string.Empty;
    public string LayoutFileName = string.Empty;
}

public partial class MilestoneProto : Proto
{
    public string ConditionString = string.Empty;
    public string conditionString;
    public string DefaultDesc = string.Empty;
    public string defaultDesc;
    public int JournalPatternId;
    public Vector2 Position;
    public string Description = string.Empty;
    public string description = string.Empty;
}

public partial class AchievementProto : Proto
{
    public long TargetValue;
    public string Description = string.Empty;
    public string description = string.Empty;
}

public partial class PromptProto : Proto
{
    public string Text = string.Empty;
    public string text = string.Empty;
}

public partial class AdvisorTipProto : Proto
{
    public int Priority;
    public string Script = string.Empty;
    public string script;
    public string Voice;
    public string Text = string.Empty;
    public string text = string.Empty;
}

public partial class JournalPatternProto : Proto
{
    public int[] DataTypes = new int[0];
    public string JournalDesc = string.Empty;
    public string journalDesc;
    public string Text = string.Empty;
    public string text = string.Empty;
}
