using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI
{
    // Reveals the row's delete button and tints a background while the pointer
    // hovers, and forwards a click (left button only) to the row's open handler.
    // Owns all hover/selected visual state so ChatWindow can just call SetSelected().
    public sealed class ChatIndexRowHover : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public GameObject DeleteButton;
        // Must be a MaskableGraphic (image or a child text) so the scroll mask clips
        // the highlight at the viewport edge instead of letting it spill over the
        // window. May be left null, in which case no highlight is drawn.
        public Graphic HoverBackground;

        public Color HoverColor = new Color(0.35f, 0.75f, 1f, 0.10f);
        public Color SelectedColor = new Color(0.35f, 0.75f, 1f, 0.16f);

        private bool _hovered;
        private bool _selected;

        public event System.Action Clicked;

        public void SetSelected(bool selected)
        {
            _selected = selected;
            Apply();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            Apply();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            Apply();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks are ignored, so only the left button opens the row.
            if (eventData.button == PointerEventData.InputButton.Left)
                Clicked?.Invoke();
        }

        /// <summary>
        /// Exit events may not arrive once the object is disabled, so hover is cleared here.
        /// Without it, the delete button and tint could still show when the row is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            _hovered = false;
            Apply();
        }

        private void Apply()
        {
            // The delete button follows hover alone, so a selected row hides it once the pointer
            // leaves.
            if (DeleteButton != null)
                DeleteButton.SetActive(_hovered);
            // Selection outranks hover, so hovering a selected row keeps the stronger tint. Only
            // when neither state holds does the tint go fully transparent.
            if (HoverBackground != null)
                HoverBackground.color = _selected ? SelectedColor : (_hovered ? HoverColor : Color.clear);
        }
    }
}
