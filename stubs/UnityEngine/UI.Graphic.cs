// Stand-in for the rendering side of Unity's UI graphics (materials, canvas renderer, dirty
// marks), which cannot be had here: materials are kept as set and nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        private Material _material;

        public static Material defaultGraphicMaterial { get; } = new Material((Shader)null) { name = "Default UI Material" };

        public virtual Material material
        {
            get { return _material != null ? _material : defaultGraphicMaterial; }
            set { _material = value; }
        }

        public virtual Material materialForRendering { get { return material; } }

        public virtual Texture mainTexture { get { return null; } }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer cr = GetComponent<CanvasRenderer>();
                return cr != null ? cr : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        /// <summary>
        /// These do nothing in this stub, unlike Unity, which queues a graphic rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetAllDirty() { }
        /// <summary>
        /// Sets the alpha on color at once and ignores duration in this stub, unlike Unity, which
        /// tweens the CanvasRenderer's alpha over time and leaves color alone.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { Color c = color; c.a = alpha; color = c; }
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = targetColor; }
    }

    public partial class MaskableGraphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Image
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        /// <summary>
        /// Reads and writes sprite itself in this stub, unlike Unity, which keeps a separate
        /// override that leaves sprite unchanged.
        /// </summary>
        public Sprite overrideSprite { get { return sprite; } set { sprite = value; } }
        public override Texture mainTexture { get { return sprite != null ? sprite.texture : null; } }
        public void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height); }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture { get { return texture; } }
    }

    public partial class Selectable
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
    }

    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f };
            }
        }
    }
}
