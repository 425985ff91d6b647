// Stand-in for the game's own classes (global namespace of the game assembly), which cannot be had
// here. Classes are partial so each area of the stand-in adds its members in its own file; members
// only as the plug-in calls them.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameMain : MonoBehaviour
{
    public static GameMain instance;
    public static bool isRunning;
    public static bool isLoading;
    public static GameData data;
    public static Player mainPlayer;

    public bool isMenuDemo;

    public static bool notNull { get { return instance != null; } }
    public static GameHistoryData history { get { return data != null ? data.history : null; } }
}

public static partial class DSPGame
{
    public static bool IsMenuDemo;
}

public partial class GameData
{
    public string gameName;
    public GameDesc gameDesc;
    public GameHistoryData history;
}

public partial class GameDesc
{
    public DateTime creationTime;
    public ulong seedKey64;
}

public partial class GameHistoryData
{
    public HashSet<int> itemUnlocked = new HashSet<int>();

    public bool ItemUnlocked(int itemId) { return itemUnlocked.Contains(itemId); }
}

public partial class Player
{
    public PlayerController controller;
}

public partial class PlayerController
{
    public PlayerAction_Build actionBuild;
}

public partial class PlayerAction_Build
{
    public bool active;
    public BuildTool activeTool;
}

public partial class BuildTool
{
    public string name;
}

public partial class BuildTool_None : BuildTool
{
}

public struct CombineKey
{
    public int keyCode;
    public byte modifier;
}

public static partial class VFInput
{
    public static bool inputing;
    public static bool inFullscreenGUI;
    public static bool onGUI;
    public static KeyCode[] simple_buttons = new KeyCode[0];
    public static CombineKey[] override_keys = new CombineKey[0];
}

public static partial class Localization
{
    /// <summary>Translated texts by key; filled from the prototype file's locale table.</summary>
    public static readonly Dictionary<string, string> Table = new Dictionary<string, string>(StringComparer.Ordinal);

    public static bool Loaded;
    public static int CurrentLanguageLCID = 2052;

    public static bool isZHCN { get { return CurrentLanguageLCID == 2052; } }

    public static bool CanTranslate(string key) { return key != null && Table.ContainsKey(key); }

    public static string Translate(string key)
    {
        string value;
        return key != null && Table.TryGetValue(key, out value) ? value : key;
    }
}

public partial class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIMainMenu uiMainMenu;
}

public partial class ManualBehaviour : MonoBehaviour
{
    public bool active { get { return gameObject.activeSelf; } }
}

public partial class UIMainMenu : ManualBehaviour
{
}
