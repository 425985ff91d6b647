#nullable enable

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI;

// Pointer handler attached to each sidebar conversation Delete icon. Tints
// the icon to a warmer red state while the pointer is resting over it.
public sealed class ConversationDeleteHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Graphic? Icon;
    public Color NormalColor = Color.white;
    public Color HoverColor = new(1f, 0.36f, 0.36f, 1f);
    private bool _hovered;

    // Updates the normal (non-hover) tint and applies it right away unless
    // the pointer is currently over the icon.
    public void SetNormal(Color color)
    {
        // Stored even while hovered, so pointer exit restores the new colour.
        NormalColor = color;
        if (Icon != null && !_hovered)
            Icon.color = color;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _hovered = true;
        if (Icon != null) Icon.color = HoverColor;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hovered = false;
        if (Icon != null) Icon.color = NormalColor;
    }

    private void OnDisable()
    {
        // Clears the flag so a later SetNormal is not held back by a hover that ended while the
        // component was disabled.
        _hovered = false;
    }
}
