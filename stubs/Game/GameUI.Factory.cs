// Stand-in for the game's UI scene (the UIRoot prefab the game loads with its canvases, the
// in-game UI and its windows, the options window, the game menu), which cannot be had here.
// UIRoot.CreateForHost builds it as GameObjects, so tests and the host can stand the game's UI up.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class UIRoot
{
    /// <summary>
    /// Builds the game's UI: an event system, the overlay canvases with the tip layers, the
    /// in-game UI with its windows (closed; the warning bar shown), the game menu with its screenshot button, the
    /// options window (closed) with four tabs and an apply button, and the main menu (closed).
    /// The result is UIRoot.instance.
    /// </summary>
    public static UIRoot CreateForHost()
    {
        GameObject es = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        UnityEngine.Object.DontDestroyOnLoad(es);

        GameObject rootGo = new GameObject("UI Root");
        UnityEngine.Object.DontDestroyOnLoad(rootGo);
        UIRoot root = rootGo.AddComponent<UIRoot>();
        root.overlayCanvas = NewCanvas("Overlay Canvas", rootGo.transform, 0);
        root.overlayCanvasTop = NewCanvas("Top Overlay Canvas", rootGo.transform, 20);
        root.buttonTipTransform = Node("Button Tips", root.overlayCanvas.transform);
        root.itemTipTransform = Node("Item Tips", root.overlayCanvas.transform);
        root.genericMenuTransform = Node("Generic Menu", root.overlayCanvas.transform);
        root.buttonTopTipTransform = Node("Top Tips", root.overlayCanvasTop.transform);

        Transform inGame = Node("In Game", root.overlayCanvas.transform);
        UIGame game = inGame.gameObject.AddComponent<UIGame>();
        root.uiGame = game;
        game.globemap = Window<UIGlobemap>("Globe Map", inGame);
        game.starmap = Window<UIStarmap>("Starmap", inGame);
        game.starmap.screenCameraController = game.starmap.gameObject.AddComponent<StarmapCamera>();
        game.blueprintBrowser = Window<UIBlueprintBrowser>("Blueprint Browser", inGame);
        game.blueprintBrowser.inspector = Window<UIBlueprintInspector>("inspector", game.blueprintBrowser.transform);
        game.warningWindow = Window<UIWarningWindow>("Warning Window", inGame);
        game.warningWindow.gameObject.SetActive(true);
        game.goalPanel = Window<UIGoalPanel>("Goal Panel", inGame);
        game.goalPanel.goalText = Node("goal-list", game.goalPanel.transform).gameObject.AddComponent<Text>();
        game.inventoryWindow = Window<ManualBehaviour>("Player Inventory", inGame);
        game.techTree = Window<UITechTree>("Tech Tree", inGame);
        game.starmapWindow = Window<ManualBehaviour>("Starmap Window", inGame);
        game.markerWindow = Window<ManualBehaviour>("Marker Window", inGame);
        game.mechaWindow = Window<ManualBehaviour>("Mecha Window", inGame);
        WindowFrame(game.mechaWindow.transform);
        Image beaconInput = Node("scroll-view", Node("editor", Node("to-do-list", game.markerWindow.transform))).gameObject.AddComponent<Image>();
        beaconInput.sprite = GameSprite("input-field-1");
        game.replicator = Window<UIReplicatorWindow>("Replicator Window", inGame);
        game.statWindow = Window<UIStatisticsWindow>("Statistics Window", inGame);
        game.statWindow.achievementPanelUI = Window<UIAchievementPanel>("achievement-panel", game.statWindow.transform);
        game.statWindow.achievementPanelUI.gameObject.SetActive(true);
        if (LDB.achievements != null)
            foreach (AchievementProto a in LDB.achievements.dataArray)
                if (a != null) game.statWindow.achievementPanelUI.uiEntries[a.ID] = Node("achievement-" + a.ID, game.statWindow.achievementPanelUI.transform).gameObject.AddComponent<UIAchievementEntry>();
        game.advisorTip = Window<UIAdvisorTip>("Advisor Tip", inGame);
        Node("text", game.advisorTip.transform).gameObject.AddComponent<Text>();
        game.simpleColorPicker = Window<UISimpleColorPicker>("Color Picker", inGame);
        game.simpleColorPicker.pickerTrans = Node("picker", game.simpleColorPicker.transform);
        game.signalTagPicker = Window<UISignalTagPicker>("Signal Picker", inGame);
        UISignalTagPicker._PickerTrans = Node("picker", game.signalTagPicker.transform);

        game.gameMenu = Window<UIGameMenu>("Game Menu", inGame);
        game.gameMenu.screenshotButton = NewButton("button-screenshot", game.gameMenu.transform, "截图");

        root.optionWindow = BuildOptionWindow(root.overlayCanvas.transform);
        root.uiMainMenu = Window<UIMainMenu>("Main Menu", root.overlayCanvas.transform);
        instance = root;
        return root;
    }

    /// <summary>The game's window frame: panel-bg with border and glass, on the game's sprites (blank art).</summary>
    private static void WindowFrame(Transform window)
    {
        Transform bg = Node("panel-bg", window);
        Image panel = bg.gameObject.AddComponent<Image>();
        panel.sprite = GameSprite("window-trsl-1");
        panel.color = new Color(0.09f, 0.12f, 0.16f, 0.92f);
        Image border = Node("border", bg).gameObject.AddComponent<Image>();
        border.sprite = GameSprite("window-border-1");
        border.color = new Color(0.45f, 0.6f, 0.75f, 0.6f);
        Image glass = Node("glass", bg).gameObject.AddComponent<Image>();
        glass.sprite = GameSprite("window-glass-1");
        glass.color = new Color(1f, 1f, 1f, 0.05f);
    }

    /// <summary>A sprite of the game's resources (UI/Textures/Sprites/Sci-fi), blank, found by Resources.Load.</summary>
    private static Sprite GameSprite(string name)
    {
        Sprite found = Resources.Load<Sprite>(name);
        if (found != null) return found;
        Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        Engine.RegisterAsset(sprite);
        return sprite;
    }

    private static UIOptionWindow BuildOptionWindow(Transform parent)
    {
        UIOptionWindow w = Window<UIOptionWindow>("Option Window", parent);
        Transform tabs = Node("tab-buttons", w.transform);
        Transform pages = Node("content", w.transform);
        string[] titles = { "游戏", "画面", "声音", "按键" };
        w.tabButtons = new UIButton[titles.Length];
        w.tabTexts = new Text[titles.Length];
        w.tabTweeners = new Tweener[titles.Length];
        w.revertButtons = new UIButton[titles.Length];
        for (int i = 0; i < titles.Length; i++)
        {
            Button tab = NewButton("tab-button-" + i, tabs, titles[i]);
            ((RectTransform)tab.transform).anchoredPosition = new Vector2(160f * i, 0f);
            UIButton ui = tab.GetComponent<UIButton>();
            ui.data = i;
            int index = i;
            ui.onClick += _ => w.SetTab(index);
            w.tabButtons[i] = ui;
            w.tabTexts[i] = tab.GetComponentInChildren<Text>(true);
            RectTransform page = Node("page-" + i, pages);
            w.tabTweeners[i] = page.gameObject.AddComponent<Tweener>();
            w.revertButtons[i] = NewButton("revert-button", page, "恢复默认").GetComponent<UIButton>();
        }
        w.languageComp = NewCombo("language-combo", w.tabTweeners[0].transform, "简体中文", "English");
        w.resolutionComp = NewCombo("resolution-combo", w.tabTweeners[1].transform, "1920x1080", "1280x720");
        w.displayModeComp = NewCombo("display-mode-combo", w.tabTweeners[1].transform, "全屏", "窗口");
        w.applyButton = NewButton("apply-button", w.transform, "应用设置").GetComponent<UIButton>();
        w.cancelButton = NewButton("cancel-button", w.transform, "取消").GetComponent<UIButton>();
        w.cancelButton.onClick += _ => w._Close();
        return w;
    }

    private static Canvas NewCanvas(string name, Transform parent, int order)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        go.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    private static RectTransform Node(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>A closed window: its object is inactive until the game opens it.</summary>
    private static T Window<T>(string name, Transform parent) where T : Component
    {
        RectTransform node = Node(name, parent);
        node.gameObject.SetActive(false);
        return node.gameObject.AddComponent<T>();
    }

    private static Button NewButton(string name, Transform parent, string label)
    {
        RectTransform node = Node(name, parent);
        node.sizeDelta = new Vector2(160f, 40f);
        node.gameObject.AddComponent<Image>();
        Button button = node.gameObject.AddComponent<Button>();
        node.gameObject.AddComponent<UIButton>().button = button;
        Node("text", node).gameObject.AddComponent<Text>().text = label;
        return button;
    }

    private static UIComboBox NewCombo(string name, Transform parent, params string[] items)
    {
        RectTransform node = Node(name, parent);
        node.gameObject.AddComponent<Image>();
        UIComboBox combo = node.gameObject.AddComponent<UIComboBox>();
        combo.m_Text = Node("text", node).gameObject.AddComponent<Text>();
        combo.m_DropDownList = Node("Dropdown List ScrollBox", node);
        combo.m_DropDownList.gameObject.SetActive(false);
        combo.Items.AddRange(items);
        for (int i = 0; i < items.Length; i++) combo.ItemsData.Add(i);
        combo.SetIndexWithoutNotify(0);
        return combo;
    }
}

public partial class UIOptionWindow
{
    /// <summary>A tab button's click: the game switches to that tab.</summary>
    public void SetTab(int index) { SetTabIndex(index, false); }
}
