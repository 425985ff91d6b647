// Stand-in for the game's own UI windows (UIRoot, UIGame and the windows it opens), which cannot
// be had here. Opening a window sets state that can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public enum EViewMode { Normal, Globe, Starmap, DysonEditor }

public partial class UIRoot
{
    public UIGame uiGame;
}

public partial class UIGame : ManualBehaviour
{
    public static EViewMode viewMode = EViewMode.Normal;

    public UIGlobemap globemap;
    public UIStarmap starmap;
    public UIBlueprintBrowser blueprintBrowser;
    public UIWarningWindow warningWindow;
    public ManualBehaviour inventoryWindow;
    public UITechTree techTree;
    public ManualBehaviour starmapWindow;
    public ManualBehaviour markerWindow;
    public ManualBehaviour mechaWindow;
    public UIReplicatorWindow replicator;
    public UIStatisticsWindow statWindow;
    public UIGoalPanel goalPanel;

    /// <summary>Each frame in a game the goal panel is shown (and refreshed) when DetermineVisible says so.</summary>
    protected void Update()
    {
        if (goalPanel == null) return;
        if (!GameMain.isRunning || !UIGoalPanel.DetermineVisible()) { goalPanel._Close(); return; }
        goalPanel._Open();
        goalPanel.Refresh();
    }

    public void OpenPlayerInventory() { Open(inventoryWindow); }
    public void OpenTechTree() { Open(techTree); }
    public void OpenMarkerWindow() { Open(markerWindow); }
    public void OpenMechaWindow() { Open(mechaWindow); }
    public void OpenReplicatorWindow() { Open(replicator); }
    public void OpenProductionWindow() { Open(statWindow); }

    private static void Open(ManualBehaviour window) { if (window != null) window._Open(); }

    public void OpenGlobemap() { if (globemap != null) { globemap._Open(); viewMode = EViewMode.Globe; } }
    public void ShutGlobemap() { if (globemap != null) { globemap._Close(); viewMode = EViewMode.Normal; } }
    public void OpenStarmap() { if (starmap != null) { starmap._Open(); viewMode = EViewMode.Starmap; } }
    public void OpenBlueprintBrowser() { if (blueprintBrowser != null) blueprintBrowser._Open(); }

    /// <summary>Opens the replicator at the item's main recipe.</summary>
    public void FocusOnReplicate(int itemId)
    {
        if (replicator == null) return;
        ItemProto item = LDB.items != null ? LDB.items.Select(itemId) : null;
        replicator._Open();
        replicator.focusedRecipeId = item != null && item.maincraft != null ? item.maincraft.ID : 0;
    }
}

public partial class UIGlobemap : ManualBehaviour
{
    public Vector3 viewTarget;
    public float viewHeight;
    /// <summary>Location-tracking markers set by SetLocationTracking (planet id → positions).</summary>
    public readonly List<KeyValuePair<int, Vector3>> trackedLocations = new List<KeyValuePair<int, Vector3>>();

    public void MoveToViewTargetTwoStep(Vector3 target, float height)
    {
        viewTarget = target;
        viewHeight = height;
    }

    /// <summary>Adds a location-tracking warning (signal) at a position of a planet.</summary>
    public void SetLocationTracking(int astroId, Vector3 position, int signalId)
    {
        trackedLocations.Add(new KeyValuePair<int, Vector3>(astroId, position));
        WarningSystem ws = GameMain.data != null ? GameMain.data.warningSystem : null;
        if (ws == null) return;
        ref WarningData w = ref ws.NewWarningData(0, 0, signalId);
        w.astroId = astroId;
        w.localPos = position;
    }
}

public partial class StarmapCamera : MonoBehaviour
{
    public PlanetData viewPlanet;
    public StarData viewStar;
    public double viewDistance;

    public void SetViewTarget(PlanetData planet, StarData star, object hive, object other, VectorLF3 offset, double distance, double minDistance, bool immediate, bool keepRotation)
    {
        viewPlanet = planet;
        if (star != null) viewStar = star;
        viewDistance = distance;
    }
}

public partial class UIStarmap : ManualBehaviour
{
    public StarmapCamera screenCameraController;
    public StarData viewStar;

    public void SetViewStar(StarData star, bool immediate)
    {
        viewStar = star;
        if (screenCameraController != null) screenCameraController.viewStar = star;
    }
}

public partial class UIBlueprintInspector : ManualBehaviour
{
    public BlueprintData blueprint;
    public string blueprintPath;

    public void SetBlueprint(BlueprintData data, string path)
    {
        blueprint = data;
        blueprintPath = path;
    }
}

public partial class UIBlueprintBrowser : ManualBehaviour
{
    public UIBlueprintInspector inspector;
    public UIBlueprintInspector boolInspector;
    public string currentDirectory;

    public void SetCurrentDirectory(string fullPath) { currentDirectory = fullPath; }
}

/// <summary>
/// The warning bar: one icon per signal of the live warnings ("signal-&lt;id&gt;", refreshed each
/// frame); hoverSignalId is the signal of the icon under the pointer (0 when none).
/// </summary>
public partial class UIWarningWindow : ManualBehaviour
{
    public int hoverSignalId;

    protected void Update()
    {
        WarningSystem ws = GameMain.data != null ? GameMain.data.warningSystem : null;
        HashSet<int> live = new HashSet<int>();
        for (int i = 1; ws != null && i < ws.warningCursor && i < ws.warningPool.Length; i++)
            if (ws.warningPool[i].id == i && ws.warningPool[i].state > 0) live.Add(ws.warningPool[i].signalId);
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            UIWarningSignalIcon icon = transform.GetChild(i).GetComponent<UIWarningSignalIcon>();
            if (icon == null || live.Remove(icon.signalId)) continue;
            if (hoverSignalId == icon.signalId) hoverSignalId = 0;
            icon.transform.SetParent(null, false);
            Destroy(icon.gameObject);
        }
        foreach (int signalId in live)
        {
            GameObject go = new GameObject("signal-" + signalId, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.AddComponent<UnityEngine.UI.Image>();
            UIWarningSignalIcon icon = go.AddComponent<UIWarningSignalIcon>();
            icon.window = this;
            icon.signalId = signalId;
        }
    }
}

/// <summary>An icon of the warning bar: the pointer over it is the window's hoverSignalId.</summary>
public partial class UIWarningSignalIcon : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    public UIWarningWindow window;
    public int signalId;

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) { window.hoverSignalId = signalId; }
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) { if (window.hoverSignalId == signalId) window.hoverSignalId = 0; }
}

/// <summary>
/// The goal panel on the left: the queued goal groups that are ongoing, each with its shown
/// children ("name current/target"), one line each in goalText; goals below the save's guidance
/// level are left out.
/// </summary>
public partial class UIGoalPanel : ManualBehaviour
{
    public Text goalText;

    /// <summary>
    /// Whether the game shows the goal panel: not in sandbox saves (their goal system is off) and
    /// not in free-explore saves (guidance Story). Not inlined, so a patch reaches every caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool DetermineVisible()
    {
        GameDesc desc = GameMain.data != null ? GameMain.data.gameDesc : null;
        return desc != null && !desc.isSandboxMode && desc.goalLevel != EGoalLevel.Story;
    }

    public void Refresh()
    {
        GoalSystem system = GameMain.data != null ? GameMain.data.goalSystem : null;
        EGoalLevel guidance = GameMain.data != null && GameMain.data.gameDesc != null ? GameMain.data.gameDesc.goalLevel : EGoalLevel.None;
        StringBuilder sb = new StringBuilder();
        for (int i = 0; system != null && LDB.goals != null && i < system.queueCursor; i++)
        {
            GoalData group = system.GetGoalDataById(system.goalQueue[i]);
            GoalProto proto = LDB.goals.Select(system.goalQueue[i]);
            if (group == null || proto == null || group.stage != EGoalStage.Ongoing || proto.Level < guidance) continue;
            sb.Append(Name(proto)).Append('\n');
            foreach (GoalProto child in LDB.goals.dataArray)
            {
                GoalData c = child != null && child.ParentId == proto.ID && child.Level >= guidance ? system.GetGoalDataById(child.ID) : null;
                if (c != null && (c.stage == EGoalStage.Ongoing || c.stage == EGoalStage.Completed))
                    sb.Append("  ").Append(Name(child)).Append(' ').Append(c.currentValue).Append('/').Append(c.targetValue).Append('\n');
            }
        }
        if (goalText != null) goalText.text = sb.ToString().TrimEnd('\n');
    }

    private static string Name(GoalProto p) { return string.IsNullOrEmpty(p.name) ? p.Name : p.name; }
}

public partial class UITechTree : ManualBehaviour
{
    public int selectedTechId;

    public void SelectTech(int techId) { selectedTechId = techId; }
}

public partial class UIReplicatorWindow : ManualBehaviour
{
    public int focusedRecipeId;
}

public partial class UIStatisticsWindow : ManualBehaviour
{
    public UIAchievementPanel achievementPanelUI;
}

/// <summary>The achievement list of the statistics window: its entries and the highlighted one.</summary>
public partial class UIAchievementPanel : ManualBehaviour
{
    public Dictionary<int, UIAchievementEntry> uiEntries = new Dictionary<int, UIAchievementEntry>();
    public int highlightedId;

    public void HighlightAchievement(int id) { highlightedId = id; }
}

public partial class UIAchievementEntry : MonoBehaviour
{
}
