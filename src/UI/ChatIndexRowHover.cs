/*
 * Tracks pointer hover on a row and paints HoverBackground with HoverColor while hovered and clear
 * otherwise, while left clicks raise Clicked. Enter, exit and disable all set one flag and then
 * call Apply, so the tint always follows that flag.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI
{
    // Toggles a uniform tinted hover highlight on a chat-index row and raises
    // Clicked on a left click.
    public sealed class ChatIndexRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Graphic HoverBackground;
        public Color HoverColor = new Color(0.35f, 0.75f, 1f, 0.10f);

        public event Action Clicked;

        private bool _hovered;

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
            // Right and middle clicks are ignored.
            if (eventData.button == PointerEventData.InputButton.Left)
                Clicked?.Invoke();
        }

        /// <summary>
        /// Clears the tint when the row is disabled mid-hover, so it reappears unhighlighted.
        /// </summary>
        private void OnDisable()
        {
            _hovered = false;
            Apply();
        }

        private void Apply()
        {
            // Without a background assigned, hover is still tracked but nothing is drawn.
            if (HoverBackground != null)
                HoverBackground.color = _hovered ? HoverColor : Color.clear;
        }
    }
}
