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

/// <summary>A game window: opened and closed by the game, its state readable back.</summary>
public partial class ManualBehaviour : MonoBehaviour
{
    public bool inited = true;

    public bool active { get { return gameObject != null && gameObject.activeSelf; } }

    public void _Open() { if (!active) { gameObject.SetActive(true); _OnOpen(); } }
    public void _Close() { if (active) { _OnClose(); gameObject.SetActive(false); } }
    public void CloseImmediate() { _Close(); }

    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
}

public partial class UIMainMenu : ManualBehaviour
{
}

public partial class Configs
{
    public static Configs builtin = new Configs();
    public UnityEngine.UI.Youthcat.TextIconMapping generalIconMapping;
}

public partial class GameMain
{
    public static long gameTick;
    public static bool isPaused;
    public static double gameTime { get { return gameTick / 60.0; } }
    public static GalaxyData galaxy { get { return data != null ? data.galaxy : null; } }
    public static PlanetData localPlanet { get { return data != null ? data.localPlanet : null; } }
    public static StarData localStar { get { return data != null ? data.localStar : null; } }
}

public static partial class Maths
{
    /// <summary>Latitude and longitude of a planet-surface position in degrees and minutes.</summary>
    public static void GetLatitudeLongitude(UnityEngine.Vector3 pos, out int latd, out int latf, out int logd, out int logf, out bool north, out bool south, out bool west, out bool east)
    {
        UnityEngine.Vector3 dir = pos.normalized;
        double lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, dir.y))) * 180.0 / Math.PI;
        double lon = Math.Atan2(dir.x, -dir.z) * 180.0 / Math.PI;
        north = lat > 0; south = lat < 0; east = lon > 0; west = lon < 0;
        lat = Math.Abs(lat); lon = Math.Abs(lon);
        latd = (int)lat; latf = (int)((lat - latd) * 60.0);
        logd = (int)lon; logf = (int)((lon - logd) * 60.0);
    }
}
