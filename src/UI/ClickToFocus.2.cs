using UnityEngine;
using UnityEngine.EventSystems;
using DallaTor;

namespace DallaTor.UI
{
    // Focuses the chat input when the player clicks an empty/background area
    // of the chat window. Attach to a CanvasRenderer child that sits behind all
    // interactive elements — Unity UI raycasts by draw order, and since this
    // element is drawn first (i.e. behind everything else in the chat window),
    // anything clickable above it wins the raycast first, so this only catches
    // clicks that would otherwise fall through to empty space.
    internal sealed class ClickToFocus : MonoBehaviour, IPointerClickHandler
    {
        public ChatWindow Target;

        /// <summary>
        /// Any mouse button focuses the input here, unlike the row handler, which filters for left.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // With Target unassigned, clicks do nothing.
            Target?.FocusInput();
        }
    }
}
