// Stand-in additions to the game's data and input classes that the plug-in's UI reads (advisor
// tip prototypes, the text colour palette, the Escape key and typing flag of VFInput, the game menu
// on Escape, signal icon tags), which cannot be had here. Kept apart from the data files of the
// game stand-in.
using System;
using UnityEngine;

public partial class AdvisorTipProto
{
    public float MinLength;
    public float MaxLength;
    public string DeterminatorName = string.Empty;
    public long[] DeterminatorParams = new long[0];

    /// <summary>Prepares the script for showing: the translated script is the script.</summary>
    public void Preload() { script = Script; }
}

public partial class Configs
{
    /// <summary>The palette of the text colour picker.</summary>
    public Color[] colorPaletteText =
    {
        new Color(1f, 1f, 1f), new Color(0.94f, 0.35f, 0.3f), new Color(0.98f, 0.68f, 0.25f), new Color(0.98f, 0.9f, 0.35f),
        new Color(0.45f, 0.85f, 0.4f), new Color(0.35f, 0.8f, 0.95f), new Color(0.45f, 0.55f, 0.98f), new Color(0.8f, 0.5f, 0.95f)
    };
}

public static partial class VFInput
{
    private static int _escapeUsedFrame = -1;

    /// <summary>Escape went down this frame, no one has used it yet and no text is being typed.</summary>
    public static bool escape { get { return Input.GetKeyDown(KeyCode.Escape) && !inputing && _escapeUsedFrame != Time.frameCount; } }

    /// <summary>Marks this frame's Escape as used, so later readers see none.</summary>
    public static void UseEscape() { _escapeUsedFrame = Time.frameCount; }
}

public partial class UIRoot
{
    /// <summary>Each frame the game sets its typing flag from the focused input field, before others set it.</summary>
    private void Update() { VFInput.inputing = UnityEngine.UI.InputField.Focused != null; }
}

public partial class UIGame
{
    /// <summary>An Escape no one used this frame opens or closes the game menu.</summary>
    private void LateUpdate()
    {
        if (!VFInput.escape || gameMenu == null) return;
        VFInput.UseEscape();
        if (gameMenu.active) gameMenu._Close();
        else gameMenu._Open();
    }
}

public partial class SignalProtoSet
{
    /// <summary>The icon tag of a signal; with withName the name follows the tag.</summary>
    public string IconTag(int signalId, bool withName)
    {
        string tag = IconTag(signalId);
        SignalProto p = withName ? Select(signalId) : null;
        return p != null && !string.IsNullOrEmpty(tag) ? tag + p.name : tag;
    }
}
