/*
 * Forwards any click on this object to Target's FocusInput; with no Target assigned, clicks do
 * nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DallaTor.UI
{
    internal sealed class ClickToFocus : MonoBehaviour, IPointerClickHandler
    {
        public ChatWindow Target;

        public void OnPointerClick(PointerEventData eventData)
        {
            Target?.FocusInput();
        }
    }
}
