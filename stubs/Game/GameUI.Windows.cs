// Stand-in for the game's windows that the plug-in's UI reaches into (UIRoot's canvases and tip
// layers, the options window with its tabs, the advisor tip, the game menu), which cannot be had
// here. Opening a window sets state that can be read back; tab switches and the advisor tip are
// recorded.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class UIRoot
{
    public Canvas overlayCanvas;
    public Canvas overlayCanvasTop;
    public UIOptionWindow optionWindow;
    public RectTransform buttonTipTransform;
    public RectTransform buttonTopTipTransform;
    public RectTransform itemTipTransform;
    public RectTransform genericMenuTransform;

    public void OpenOptionWindow() { if (optionWindow != null) optionWindow._Open(); }
}

public partial class UIGame
{
    public UIAdvisorTip advisorTip;
    public UISimpleColorPicker simpleColorPicker;
    public UISignalTagPicker signalTagPicker;
    public UIGameMenu gameMenu;
}

/// <summary>The game's tween driving a tab page in and out.</summary>
public partial class Tweener : MonoBehaviour
{
    public bool isPlaying;
}

/// <summary>The options window: tab buttons, labels and pages (tweeners), the apply button.</summary>
public partial class UIOptionWindow : ManualBehaviour
{
    public UIButton[] tabButtons = new UIButton[0];
    public Text[] tabTexts = new Text[0];
    public Tweener[] tabTweeners = new Tweener[0];
    public UIButton[] revertButtons = new UIButton[0];
    public UIButton applyButton;
    public UIButton cancelButton;
    public UIComboBox languageComp;
    public UIComboBox resolutionComp;
    public UIComboBox displayModeComp;

    /// <summary>The tab shown, and how often a tab was switched to.</summary>
    public int tabIndex;
    public int tabSwitches;

    /// <summary>Shows the page of the tab and hides the others.</summary>
    private void SetTabIndex(int index, bool immediately)
    {
        tabIndex = index;
        tabSwitches++;
        for (int i = 0; i < tabTweeners.Length; i++)
            if (tabTweeners[i] != null) tabTweeners[i].gameObject.SetActive(i == index);
    }

    protected override void _OnOpen() { SetTabIndex(tabIndex, true); }
}

/// <summary>The advisor's tip banner: the tip shown, the sound played.</summary>
public partial class UIAdvisorTip : ManualBehaviour
{
    /// <summary>The player's setting: advisor tips are shown at all.</summary>
    public static bool showAdvisorTips = true;

    /// <summary>The tip on show (null when none) and its text.</summary>
    public AdvisorTipProto playingTip;
    public string shownText;
    private float _startedAt;

    /// <summary>Shows the tip of the id when tips are on: the banner opens with the tip's script in its text.</summary>
    public void RunAdvisorTip(int tipId)
    {
        if (!showAdvisorTips) return;
        AdvisorTipProto proto = LDB.advisorTips != null ? LDB.advisorTips.Select(tipId) : null;
        if (proto == null) return;
        playingTip = proto;
        shownText = proto.Script;
        Text label = GetComponentInChildren<Text>(true);
        if (label != null) label.text = shownText;
        _startedAt = Time.realtimeSinceStartup;
        _Open();
    }

    public void FadeOutAndStop()
    {
        playingTip = null;
        _Close();
    }

    /// <summary>The banner closes by itself once the tip's maximum length has passed.</summary>
    protected void Update()
    {
        if (playingTip != null && playingTip.MaxLength > 0f && Time.realtimeSinceStartup - _startedAt > playingTip.MaxLength) FadeOutAndStop();
    }
}

/// <summary>The game's in-game menu (Esc): its button column with the screenshot button.</summary>
public partial class UIGameMenu : ManualBehaviour
{
    public Button screenshotButton;
}

/// <summary>The game's window dragging: moves the window inside the screen rect.</summary>
public partial class UIWindowDrag : MonoBehaviour
{
    public RectTransform dragTrans;
    public RectTransform screenRect;
}
