/*
 * Holds the colours, sprites and font that the plugin's own window copies from the game's UI, and
 * paints them onto Image components. TryCapture fills a fresh instance in three steps. It loads
 * panel, frame and glass sprites by fixed resource path and reads colours from named child nodes
 * of the first available info window, using an area-and-name heuristic when either source falls
 * short. It then takes the text style from that window and the input-box style from the marker
 * window. The instance becomes Current only if a panel was found; otherwise Current keeps its
 * earlier value or a lazily built default with the built-in palette, which the Apply methods then
 * read.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 采样自游戏自带的「四个信息窗」（机甲/统计/库存/科技树）的贴图与颜色。
    /// 贴图资源没有扩展名（Unity 资源），Resources.Load&lt;Sprite&gt; 直接可读。
    /// 找不到样本窗或加载失败时回退到内置配色（窗体仍是深蓝玻璃）。
    /// </summary>
    internal sealed class UiStyle
    {
        /// <summary>
        /// Shared instance; it is null until Current is first read or TryCapture succeeds.
        /// </summary>
        private static UiStyle _current;

        public static UiStyle Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new UiStyle();
                }
                return _current;
            }
        }

        /// <summary>
        /// Makes the next read of Current build a new default-palette instance; a later TryCapture
        /// can replace it.
        /// </summary>
        public static void Reset() { _current = null; }

        /// <summary>
        /// The Has flags gate the Apply methods: frame and glass render fully transparent unless
        /// both the flag and the sprite are set.
        /// </summary>
        public bool HasPanel;
        public Sprite PanelSprite;
        public Color PanelColor = new Color(0.1f, 0.15f, 0.22f, 1f);
        public Image.Type PanelType = Image.Type.Sliced;
        public bool PanelFillCenter = true;

        public bool HasFrame;
        public Sprite FrameSprite;
        public Color FrameColor = new Color(1f, 1f, 1f, 0.29f);
        public Image.Type FrameType = Image.Type.Sliced;

        public bool HasGlass;
        public Sprite GlassSprite;
        public Color GlassColor = new Color(1f, 1f, 1f, 0.15f);

        /// <summary>
        /// False only on an instance that never ran Capture; CaptureInput sets it to true even when
        /// it falls back to constants.
        /// </summary>
        public bool HasInput;
        public Sprite InputSprite;
        public Image.Type InputType = Image.Type.Sliced;
        /// <summary>
        /// Built-in input background, restored at the start of every CaptureInput before sampling.
        /// </summary>
        private static readonly Color BeaconInputColor = new Color(0f, 0f, 0f, 0.56078434f);
        /// <summary>输入框底的颜色/贴图取自信标窗的 to-do-list/editor/scroll-view，运行时采样。</summary>
        public Color InputColor = BeaconInputColor;

        public bool HasText;
        public Font Font;
        public int BaseFontSize = 14;
        public Color TextMain = new Color(0.878f, 0.918f, 0.961f, 1f);
        public Color TextDim = new Color(0.596f, 0.678f, 0.757f, 1f);
        public Color Accent = new Color(0.353f, 0.749f, 1f, 1f);

        /// <summary>
        /// Set only when capture succeeds, to a summary such as sprites=direct colors=by-name
        /// followed by the reference window's name.
        /// </summary>
        public string Source = "(未捕获)";

        /// <summary>游戏内置界面贴图的资源目录。</summary>
        private const string SciFiDir = @"UI/Textures/Sprites/Sci-fi/";
        // 游戏自带信息窗所用的界面贴图：阴影、底板、边框、玻璃高光。
        private const string SpriteShadow = "window-trsl-1-sd";
        private const string SpriteBackdrop = "window-trsl-1";
        private const string SpriteBorder = "window-border-1";
        private const string SpriteGlass = "window-glass-1";

        // 信标窗里输入框所在列表区域的子节点路径
        private const string NodeBeaconInput = "to-do-list/editor/scroll-view";

        /// <summary>按子物体名字直接采色（机甲/统计/库存/科技树四窗都有这些节点）。</summary>
        private const string NodePanelBg = "panel-bg";
        private const string NodeBorder = "border";
        private const string NodeGlass = "glass";

        /// <summary>
        /// 采样机甲窗 + 信标窗捕获；采样不出来就用内置配色兜底。
        /// 底板/边框/高光贴图按固定资源路径加载，颜色取自参考窗的 panel-bg 节点；
        /// 输入框的颜色/贴图取自信标窗的 to-do-list/editor/scroll-view。
        /// </summary>
        public static bool TryCapture(UIRoot uiRoot, ManualLogSource log)
        {
            // Capture fills a throwaway instance so that a failed attempt leaves Current
            // untouched.
            var captured = new UiStyle();
            if (!captured.Capture(uiRoot, log))
            {
                return false;
            }
            // Apart from Reset and the lazy getter, this is the only place that replaces the
            // shared instance.
            _current = captured;
            return true;
        }

        private bool Capture(UIRoot uiRoot, ManualLogSource log)
        {
            // ── 第一步：底板、边框、高光的贴图与颜色 ──────────────────────
            // 贴图按固定资源路径直接加载，颜色按子节点名从参考窗读；任一失败才退回启发式候选。
            var reference = FindReferenceWindow(uiRoot);
            // Both sources are tried every time; the heuristic runs if either is incomplete, but
            // only when a reference window exists.
            bool spritesKnown = LoadKnownSprites(log);
            bool colorsKnown = reference != null && CaptureColorsByName(reference, log);
            if (!spritesKnown || !colorsKnown)
            {
                if (reference != null)
                {
                    log?.LogInfo($"[样式] 确定性来源不完整（贴图={spritesKnown} 颜色={colorsKnown}），改用启发式兜底。");
                    DumpCandidates(reference, log);
                    HeuristicCapture(reference, log);
                }
                else
                {
                    log?.LogWarning("[样式] 找不到参考窗口，且贴图加载失败，将使用内置兜底配色。");
                }
            }

            // ── 第二步：文字样式（字体/字号/颜色） ─────────────────────
            CaptureText(reference, log);

            // ── 第三步：输入框样式（信标窗的 to-do-list/editor/scroll-view） ──
            CaptureInput(uiRoot, log);

            // Success depends only on a panel being found; the frame, glass, text and input
            // results do not affect it.
            if (!HasPanel)
            {
                return false;
            }

            Source = "sprites=" + (spritesKnown ? "direct" : "heuristic")
                     + " colors=" + (colorsKnown ? "by-name" : "fallback")
                     + " ref=" + (reference != null ? reference.name : "none");
            log?.LogInfo($"[样式] 已捕获：{Source} panel={PanelSprite?.name ?? "无"} frame={FrameSprite?.name ?? "无"} glass={(HasGlass ? GlassSprite?.name : "无")} fontSize={BaseFontSize} panelRGBA={Fmt(PanelColor)} frameRGBA={Fmt(FrameColor)}");
            return true;
        }

        /// <summary>
        /// Returns true only when both backdrop and border load; glass is optional. A loaded
        /// backdrop still sets the panel fields when the border is missing, so that case reaches
        /// the heuristic with HasPanel already true.
        /// </summary>
        private bool LoadKnownSprites(ManualLogSource log)
        {
            Sprite backdrop = Resources.Load<Sprite>(SciFiDir + SpriteBackdrop);
            Sprite border = Resources.Load<Sprite>(SciFiDir + SpriteBorder);
            Sprite glass = Resources.Load<Sprite>(SciFiDir + SpriteGlass);
            if (backdrop == null)
            {
                log?.LogWarning($"[样式] 加载失败：{SciFiDir}{SpriteBackdrop}（游戏版本可能改了资源路径）");
                return false;
            }

            // A panel loaded by path is always drawn sliced with its centre filled.
            HasPanel = true; PanelSprite = backdrop; PanelType = Image.Type.Sliced; PanelFillCenter = true;
            if (border != null) { HasFrame = true; FrameSprite = border; FrameType = Image.Type.Sliced; }
            if (glass != null) { HasGlass = true; GlassSprite = glass; }
            return border != null;
        }

        /// <summary>
        /// Reads PanelColor from the panel-bg Image and the frame and glass colours from its border
        /// and glass children. Sprites from those nodes fill only the frame and glass slots that
        /// LoadKnownSprites left empty. Returns true once the panel-bg Image is read, whether or
        /// not the border or glass children exist.
        /// </summary>
        private bool CaptureColorsByName(GameObject reference, ManualLogSource log)
        {
            try
            {
                Transform backdrop = reference.transform.Find(NodePanelBg);
                if (backdrop == null)
                {
                    log?.LogInfo($"[样式] {reference.name} 下没有 panel-bg 节点，颜色改用启发式。");
                    return false;
                }

                Image panel = backdrop.GetComponent<Image>();
                if (panel == null)
                {
                    return false;
                }
                PanelColor = panel.color;
                HasPanel = true;
                // A sprite on panel-bg replaces the one loaded by path, unlike frame and glass.
                if (panel.sprite != null)
                {
                    PanelSprite = panel.sprite;
                }

                // Border and glass are looked up under panel-bg, not under the window root.
                Transform border = backdrop.Find(NodeBorder);
                if (border != null)
                {
                    Image frame = border.GetComponent<Image>();
                    if (frame != null)
                    {
                        HasFrame = true;
                        FrameColor = frame.color;
                        if (FrameSprite == null)
                        {
                            FrameSprite = frame.sprite;
                        }
                    }
                }

                Transform glassNode = backdrop.Find(NodeGlass);
                if (glassNode != null)
                {
                    Image glass = glassNode.GetComponent<Image>();
                    if (glass != null)
                    {
                        HasGlass = true;
                        GlassColor = glass.color;
                        if (GlassSprite == null)
                        {
                            GlassSprite = glass.sprite;
                        }
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                log?.LogWarning($"[样式] 按名字取色失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 输入框外观取自信标窗的列表区域 to-do-list/editor/scroll-view，
        /// 直接沿用它的 sprite + type + color；取不到时用内置常量。
        /// </summary>
        private void CaptureInput(UIRoot uiRoot, ManualLogSource log)
        {
            // The input fields are reset to the built-in constants first, so each early return
            // below leaves that fallback in place.
            HasInput = true;
            InputSprite = null;
            InputType = Image.Type.Sliced;
            InputColor = BeaconInputColor;

            GameObject beaconWindow = FindBeaconWindow(uiRoot);
            if (beaconWindow == null)
            {
                log?.LogInfo("[样式] 找不到信标窗，输入框样式用内置常量（无贴图 + #0000008F）。");
                return;
            }

            Transform node = beaconWindow.transform.Find(NodeBeaconInput);
            // A missing node and a node without an Image both fall back to the constants.
            Image image = node != null ? node.GetComponent<Image>() : null;
            if (image == null)
            {
                log?.LogInfo($"[样式] 信标窗里没有 {NodeBeaconInput}，输入框样式用内置常量。");
                return;
            }

            InputSprite = image.sprite;
            InputType = image.type;
            InputColor = image.color;
            log?.LogInfo($"[样式] 输入框取自信标窗：sprite={(image.sprite != null ? image.sprite.name : "无")} color={Fmt(image.color)}");
        }

        private static GameObject FindBeaconWindow(UIRoot uiRoot)
        {
            if (uiRoot == null)
            {
                return null;
            }
            UIGame uiGame = uiRoot.uiGame;
            if (uiGame == null)
            {
                return null;
            }

            // 信标窗（markerWindow）
            try
            {
                // The lookup is wrapped so that an exception while reading the field counts as not
                // found.
                if (uiGame.markerWindow != null)
                {
                    return uiGame.markerWindow.gameObject;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// 兜底：在样本窗子树里按面积与名字挑出底板、边框和高光贴图。
        /// </summary>
        private void HeuristicCapture(GameObject reference, ManualLogSource log)
        {
            try
            {
                // Makes two passes over every Image in the subtree, inactive ones included. The
                // first finds the largest area among images with a sprite. The second keeps only
                // Sliced, non-shadow images within 90% of that area and sorts them by name into
                // border, glass or panel. Example: a largest image of 400×300 = 120000 sets a
                // cutoff of 108000, so 380×290 = 110200 is kept and 300×300 = 90000 is skipped.
                Image[] images = reference.GetComponentsInChildren<Image>(true);

                // 先定参考面积：子树里最大的 Image 面积
                float backdropArea = 0f;
                foreach (Image image in images)
                {
                    if (image == null || image.sprite == null || image.rectTransform == null)
                    {
                        continue;
                    }

                    Rect rect = image.rectTransform.rect;
                    backdropArea = Mathf.Max(backdropArea, Mathf.Abs(rect.width * rect.height));
                }

                // 再扫一遍，只看面积不小于最大面积 90% 的 Image，按名字贴标签
                foreach (Image image in images)
                {
                    if (image == null || image.sprite == null || image.rectTransform == null)
                    {
                        continue;
                    }

                    Rect rect = image.rectTransform.rect;
                    float area = Mathf.Abs(rect.width * rect.height);
                    if (area < backdropArea * 0.9f)
                    {
                        continue;   // 小块装饰/角标
                    }

                    // 只取 Sliced 类型
                    if (image.type != Image.Type.Sliced)
                    {
                        continue;
                    }

                    // Sprite and object names are joined and lower-cased so that either one can
                    // match border or glass.
                    string label = ((image.sprite.name ?? string.Empty) + " "
                                    + (image.gameObject.name ?? string.Empty)).ToLowerInvariant();

                    // Shadow layers are recognised by shadow in either name, or by a sprite name
                    // ending in -sd such as window-trsl-1-sd.
                    if (label.Contains("shadow") || image.sprite.name.EndsWith("-sd"))
                    {
                        continue;   // 阴影层不适合作底板
                    }

                    // Border and glass take the first match only and never overwrite a frame or
                    // glass already captured, for instance by LoadKnownSprites.
                    if (image.gameObject.name == NodeBorder || label.Contains(NodeBorder))
                    {
                        if (!HasFrame)
                        {
                            HasFrame = true;
                            FrameSprite = image.sprite;
                            FrameColor = image.color;
                            FrameType = image.type;
                        }
                    }
                    else if (label.Contains(NodeGlass))
                    {
                        if (!HasGlass)
                        {
                            HasGlass = true;
                            GlassSprite = image.sprite;
                            GlassColor = image.color;
                        }
                    }
                    else
                    {
                        // 底板：取不透明度最高的那张
                        if (!HasPanel || image.color.a > PanelColor.a)
                        {
                            // Among panel candidates the one with the highest alpha is kept; once
                            // HasPanel is set, a candidate must exceed the current PanelColor
                            // alpha, so a panel already holding alpha 1 is not replaced.
                            HasPanel = true;
                            PanelSprite = image.sprite;
                            PanelColor = image.color;
                            PanelType = image.type;
                            PanelFillCenter = image.fillCenter;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                log?.LogWarning($"[样式] 启发式兜底失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Reads every Text under the reference window, inactive ones included. The first non-null
        /// font, the most frequent font size and the most frequent colour become Font, BaseFontSize
        /// and TextMain. With no reference or no Text components, every text field keeps its
        /// built-in value. Capture runs it after the frame step because Accent reads HasFrame and
        /// FrameColor.
        /// </summary>
        private void CaptureText(GameObject reference, ManualLogSource log)
        {
            if (reference == null)
            {
                return;
            }

            try
            {
                Text[] texts = reference.GetComponentsInChildren<Text>(true);
                if (texts == null || texts.Length == 0)
                {
                    return;
                }

                var sizeHistogram = new System.Collections.Generic.Dictionary<int, int>();
                var colorHistogram = new System.Collections.Generic.Dictionary<int, int>();
                var colorLastSeen = new System.Collections.Generic.Dictionary<int, Color>();
                Font font = null;

                foreach (Text text in texts)
                {
                    if (text == null)
                    {
                        continue;
                    }

                    if (font == null && text.font != null)
                    {
                        font = text.font;
                    }

                    sizeHistogram.TryGetValue(text.fontSize, out int hits);
                    sizeHistogram[text.fontSize] = hits + 1;

                    Color c = text.color;
                    // Packs the colour into one int, eight bits per channel rounded from the 0–1
                    // range, so colours that round to the same bytes share a bucket; colorLastSeen
                    // keeps the last exact Color for each key. For example, (0,0,0,1) gives key
                    // 255.
                    int key = (Mathf.RoundToInt(c.r * 255f) << 24)
                              | (Mathf.RoundToInt(c.g * 255f) << 16)
                              | (Mathf.RoundToInt(c.b * 255f) << 8)
                              | Mathf.RoundToInt(c.a * 255f);
                    colorHistogram.TryGetValue(key, out int colorHits);
                    colorHistogram[key] = colorHits + 1;
                    colorLastSeen[key] = c;
                }

                // 众数字号 → BaseFontSize
                int bestSize = 0, bestSizeHits = 0;
                // The strict greater-than keeps the first size enumerated when counts tie.
                foreach (var kv in sizeHistogram)
                {
                    if (kv.Value > bestSizeHits) { bestSizeHits = kv.Value; bestSize = kv.Key; }
                }

                // 最常见颜色 → 主文字色
                int bestColor = 0, bestColorHits = 0;
                foreach (var kv in colorHistogram)
                {
                    if (kv.Value > bestColorHits) { bestColorHits = kv.Value; bestColor = kv.Key; }
                }

                if (font != null)
                {
                    Font = font;
                    HasText = true;
                }
                // A winning size of 0 leaves the default BaseFontSize.
                if (bestSize > 0)
                {
                    BaseFontSize = bestSize;
                }
                if (colorHistogram.Count > 0 && colorLastSeen.TryGetValue(bestColor, out Color textMain))
                {
                    TextMain = textMain;
                    HasText = true;
                }

                // TextDim：取第二常见颜色，缺省时用 TextMain × 0.75
                int dimKey = -1;
                int dimHits = 0;
                // The loop skips the top key and keeps the most frequent remaining one. When none
                // is usable, TextMain scaled by 0.75 at full alpha is used, so (0.8,0.8,0.8)
                // becomes (0.6,0.6,0.6,1).
                foreach (var kv in colorHistogram)
                {
                    if (kv.Key == bestColor) continue;
                    if (kv.Value > dimHits) { dimHits = kv.Value; dimKey = kv.Key; }
                }
                TextDim = dimKey >= 0 && colorLastSeen.TryGetValue(dimKey, out Color dim)
                    ? dim
                    : new Color(TextMain.r * 0.75f, TextMain.g * 0.75f, TextMain.b * 0.75f, 1f);

                // Accent：有边框时按边框色提亮，否则按 TextMain 提亮
                Accent = HasFrame
                    ? Brighten(new Color(FrameColor.r, FrameColor.g, FrameColor.b, 1f), 1.9f)
                    : Brighten(TextMain, 1.35f);
            }
            catch (System.Exception ex)
            {
                log?.LogWarning($"[样式] 文本样式捕获失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first non-null window among mecha, stat, inventory and tech tree, in that
        /// order; a field that throws is skipped like a null one.
        /// </summary>
        private static GameObject FindReferenceWindow(UIRoot uiRoot)
        {
            if (uiRoot == null)
            {
                return null;
            }
            UIGame uiGame = uiRoot.uiGame;
            if (uiGame == null)
            {
                return null;
            }

            try
            {
                if (uiGame.mechaWindow != null)
                {
                    return uiGame.mechaWindow.gameObject;
                }
            }
            catch
            {
            }
            try
            {
                if (uiGame.statWindow != null)
                {
                    return uiGame.statWindow.gameObject;
                }
            }
            catch
            {
            }
            try
            {
                if (uiGame.inventoryWindow != null)
                {
                    return uiGame.inventoryWindow.gameObject;
                }
            }
            catch
            {
            }
            try
            {
                if (uiGame.techTree != null)
                {
                    return uiGame.techTree.gameObject;
                }
            }
            catch
            {
            }

            return null;
        }

        // ── 把采样应用到我们的窗体 ──────────────────────────────────────

        public void ApplyPanel(Image image)
        {
            if (image == null)
            {
                return;
            }

            // The colour is always applied; sprite, slicing and fill-centre change only when a
            // panel sprite was captured, so the default instance just tints whatever sprite the
            // Image already has.
            if (HasPanel && PanelSprite != null)
            {
                image.sprite = PanelSprite;
                image.type = PanelType;
                image.fillCenter = PanelFillCenter;
            }
            image.color = PanelColor;
        }

        /// <summary>
        /// Static because it uses no captured value.
        /// </summary>
        public static void ApplyHeader(Image image)
        {
            if (image == null)
            {
                return;
            }

            // 标题栏用透明底。
            image.sprite = null;
            image.color = new Color(0f, 0f, 0f, 0f);
        }

        public void ApplyFrame(Image image)
        {
            if (image == null)
            {
                return;
            }

            if (!HasFrame || FrameSprite == null)
            {
                // 没有边框贴图时整块透明，不画默认白块
                image.sprite = null;
                image.color = new Color(0f, 0f, 0f, 0f);
                return;
            }

            image.sprite = FrameSprite;
            image.type = FrameType;
            image.color = FrameColor;
        }

        public void ApplyGlass(Image image)
        {
            if (image == null)
            {
                return;
            }

            if (!HasGlass || GlassSprite == null)
            {
                // 同理：不画默认白块
                image.sprite = null;
                image.color = new Color(0f, 0f, 0f, 0f);
                return;
            }

            image.sprite = GlassSprite;
            // Glass is always drawn sliced; no glass type is captured.
            image.type = Image.Type.Sliced;
            image.color = GlassColor;
        }

        public void ApplyInput(Image image)
        {
            if (image == null)
            {
                return;
            }

            // 输入框直接使用从信标窗 to-do-list/editor/scroll-view 采样的 sprite + type + color。
            if (HasInput)
            {
                image.sprite = InputSprite;
                image.type = InputType;
                image.color = InputColor;
                return;
            }
            // Reached only on an instance that never ran Capture: the default PanelColor
            // (0.1,0.15,0.22,1) darkened by 0.8 gives (0.08,0.12,0.176,1).
            image.color = Darken(PanelColor, 0.8f);
        }

        private static Color Darken(Color c, float factor)
        {
            return new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        }

        private static Color Brighten(Color c, float factor)
        {
            // 已经很亮的颜色乘倍数会直接饱和，改走「往白推」；暗色才用乘法提亮。
            if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 0.85f)
            {
                // Here factor is ignored and blue is forced to 1: (0.9,0.9,0.9) becomes
                // (0.825,0.915,1,1).
                return new Color(
                    Mathf.Clamp01(c.r * 0.75f + 0.15f),
                    Mathf.Clamp01(c.g * 0.85f + 0.15f),
                    1f, 1f);
            }
            // Darker colours are multiplied and clamped, and alpha is always 1: (0.2,0.4,0.5) with
            // factor 1.9 becomes (0.38,0.76,0.95,1).
            return new Color(
                Mathf.Clamp01(c.r * factor),
                Mathf.Clamp01(c.g * factor),
                Mathf.Clamp01(c.b * factor),
                1f);
        }

        /// <summary>
        /// RGBA with up to three decimals, used in log lines.
        /// </summary>
        private static string Fmt(Color c) =>
            $"({c.r:0.###},{c.g:0.###},{c.b:0.###},{c.a:0.###})";

        /// <summary>把参考窗的直接子物体和按面积排序的候选贴图写进调试日志。</summary>
        private static void DumpCandidates(GameObject reference, ManualLogSource log)
        {
            // Does nothing without a logger; all output below is at debug level.
            if (log == null)
            {
                return;
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("[样式] 根的直接子物体：");
                // At most 24 direct children are listed, each tagged + when active and - when
                // inactive.
                for (int i = 0; i < reference.transform.childCount && i < 24; i++)
                {
                    Transform child = reference.transform.GetChild(i);
                    sb.Append(child.name).Append('(').Append(child.gameObject.activeSelf ? '+' : '-').Append(") ");
                }
                log.LogDebug(sb.ToString());

                // Every Image with a sprite is recorded with its path, size, sprite border, type
                // and colour; after a descending sort by area only the top eight are logged.
                var candidates = new System.Collections.Generic.List<(float Area, string Line)>();
                foreach (Image image in reference.GetComponentsInChildren<Image>(true))
                {
                    if (image == null || image.sprite == null || image.rectTransform == null)
                    {
                        continue;
                    }

                    Rect rect = image.rectTransform.rect;
                    float area = Mathf.Abs(rect.width * rect.height);
                    Vector4 border = image.sprite.border;
                    candidates.Add((area, Path(image.transform, reference.transform)
                                          + " | sprite=" + image.sprite.name + " "
                                          + $"{rect.width:0}x{rect.height:0} border=({border.x:0},{border.y:0},{border.z:0},{border.w:0}) "
                                          + $"type={image.type} color={Fmt(image.color)}"));
                }

                candidates.Sort((x, y) => y.Area.CompareTo(x.Area));
                log.LogDebug($"[样式] 候选贴图（按面积前 {Mathf.Min(8, candidates.Count)} 个）：");
                for (int i = 0; i < candidates.Count && i < 8; i++)
                {
                    log.LogDebug("[样式]   " + candidates[i].Line);
                }
            }
            catch (System.Exception ex)
            {
                log?.LogWarning($"[样式] 候选清单导出失败：{ex.Message}");
            }
        }

        /// <summary>节点相对 root 的路径（最多向上 6 层）。</summary>
        private static string Path(Transform node, Transform root)
        {
            // Prepends ancestor names until it reaches root or six ancestors, so root's own name
            // never appears; glass under panel-bg under root gives panel-bg/glass.
            var sb = new System.Text.StringBuilder(node.name);
            Transform parent = node.parent;
            int depth = 0;
            while (parent != null && parent != root && depth++ < 6)
            {
                sb.Insert(0, parent.name + "/");
                parent = parent.parent;
            }
            return sb.ToString();
        }
    }
}
