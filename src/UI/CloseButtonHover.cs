using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI
{
    // Hover tint for the close "x" glyph: brightens the Target graphic on pointer enter
    // and restores its original color on pointer exit or when the component is enabled.
    // The original color is captured once, the first time it is needed.
    internal sealed class CloseButtonHover : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        public Graphic Target;

        private Color _normal;
        private Color _hover;
        private bool _captured;

        private void Capture()
        {
            // While Target is null nothing is recorded, so a later call retries the capture.
            if (_captured || Target == null) return;
            _normal = Target.color;
            // Each channel is scaled by 1.2 and lifted by 0.08, capped at 1: 0.5 becomes 0.68,
            // while 0.8 would reach 1.04 and clamps to 1. Alpha is forced opaque.
            _hover = new Color(
                Mathf.Min(1f, _normal.r * 1.20f + 0.08f),
                Mathf.Min(1f, _normal.g * 1.20f + 0.08f),
                Mathf.Min(1f, _normal.b * 1.20f + 0.08f),
                1f);
            _captured = true;
        }

        private void OnEnable()
        {
            Capture();
            // Clears any hover tint left from before the button was hidden.
            if (Target != null) Target.color = _normal;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Capture();
            if (Target != null) Target.color = _hover;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Target != null) Target.color = _normal;
        }
    }
}
