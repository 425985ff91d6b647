// Stand-in for Unity's UI layout, scrolling and canvas helper components (layout elements and
// groups, content size fitters, ScrollRect, ToggleGroup, masks, CanvasScaler, GraphicRaycaster),
// which cannot be had here. Their settings are kept as set; no layout pass runs.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement { }

    public partial class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        /// <summary>
        /// Always -1 in this stub, unlike Unity, which computes the preferred size from the
        /// children.
        /// </summary>
        public virtual float preferredWidth { get { return -1f; } }
        public virtual float preferredHeight { get { return -1f; } }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both do nothing in this stub, unlike Unity, which rebuilds or marks the layout for a
        /// rebuild.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public partial class RectMask2D : UIBehaviour { }

    public partial class Scrollbar : Selectable
    {
        public class ScrollEvent : UnityEvent<float> { }

        /// <summary>
        /// A plain property in this stub, unlike Unity, whose setter clamps to 0..1 and raises
        /// onValueChanged.
        /// </summary>
        public float value { get; set; }
        public float size { get; set; } = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
    }

    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 _normalized = new Vector2(0f, 1f);

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        /// <summary>1 is the top, 0 the bottom (Unity's convention).</summary>
        public float verticalNormalizedPosition
        {
            get { return _normalized.y; }
            set { SetNormalized(new Vector2(_normalized.x, Mathf.Clamp01(value))); }
        }

        public float horizontalNormalizedPosition
        {
            get { return _normalized.x; }
            set { SetNormalized(new Vector2(Mathf.Clamp01(value), _normalized.y)); }
        }

        public Vector2 normalizedPosition
        {
            get { return _normalized; }
            set { SetNormalized(value); }
        }

        /// <summary>
        /// Only stores the value and raises the event in this stub, unlike Unity, which moves the
        /// content and updates the scrollbars.
        /// </summary>
        private void SetNormalized(Vector2 v)
        {
            if (v == _normalized) return;
            _normalized = v;
            onValueChanged.Invoke(v);
        }

        public void StopMovement() { velocity = Vector2.zero; }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> _toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        public void RegisterToggle(Toggle toggle) { if (!_toggles.Contains(toggle)) _toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) { _toggles.Remove(toggle); }

        /// <summary>A toggle of the group went on: the others go off.</summary>
        public void NotifyToggleOn(Toggle toggle)
        {
            foreach (Toggle t in _toggles.ToArray()) if (t != toggle && t != null) t.isOn = false;
        }

        public bool AnyTogglesOnExcept(Toggle except)
        {
            foreach (Toggle t in _toggles) if (t != null && t != except && t.isOn) return true;
            return false;
        }

        public bool AnyTogglesOn()
        {
            foreach (Toggle t in _toggles) if (t != null && t.isOn) return true;
            return false;
        }

        public void SetAllTogglesOff()
        {
            bool old = allowSwitchOff;
            allowSwitchOff = true;
            foreach (Toggle t in _toggles.ToArray()) if (t != null) t.isOn = false;
            allowSwitchOff = old;
        }
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
    }

    public partial class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine
{
    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }
}
