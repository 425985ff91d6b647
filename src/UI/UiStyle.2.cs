/*
 * Builds one shared look for the plugin's UI from the game's own windows and then paints Unity
 * Image components with it. TryCapture runs Capture on a fresh instance. Capture loads known
 * sprites from Resources and reads colours from fixed child nodes of a reference window. If either
 * step fails, it logs a diagnostic dump and scans that window's large sliced images to fill the
 * gaps. Text and input styles are captured after that. A capture replaces the static Current
 * instance only if it produced a panel. The Apply methods then copy the chosen fields onto images.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 从游戏自己 instantiate 出来的窗口体里按名字摘下贴图与颜色。
    ///
    /// 三层：
    /// 1. 直读——按已知 Sprite 名加载贴图，按固定节点名 panel-bg / panel-bg/border / panel-bg/glass 取各自独立的颜色。
    /// 2. 启发式兜底——按 Sprite 名 / 节点名在参考窗口的大面积切片图里匹配。
    /// 3. 内置默认配色——什么都取不到时仍可使用。
    /// </summary>
    internal sealed class UiStyle
    {
        // 游戏自带 Sprite
        private const string SciFiDir = "UI/Textures/Sprites/Sci-fi/";
        private const string SpriteShadow = "window-trsl-1-sd";
        private const string SpriteBackdrop = "window-trsl-1";
        private const string SpriteBorder = "window-border-1";
        private const string SpriteGlass = "window-glass-1";

        // 游戏窗口壳子里固定的节点名
        private const string NodeBeaconInput = "to-do-list/editor/scroll-view";
        private const string NodePanelBg = "panel-bg";
        private const string NodeBorder = "border";
        private const string NodeGlass = "glass";

        /// <summary>
        /// The field initializers are the built-in palette for an instance that has never captured
        /// anything. Each Has flag records whether a capture step filled its group, and the
        /// heuristic tests these flags so it does not overwrite earlier results.
        /// </summary>
        public Color PanelColor = new Color(0.100f, 0.150f, 0.220f, 1.0f);
        public Sprite PanelSprite;
        public Image.Type PanelType = Image.Type.Sliced;
        public bool PanelFillCenter = true;
        public bool HasPanel;

        public Color FrameColor = new Color(1f, 1f, 1f, 0.29f);
        public Sprite FrameSprite;
        public Image.Type FrameType = Image.Type.Sliced;
        public bool HasFrame;

        public Color GlassColor = new Color(1f, 1f, 1f, 0.15f);
        public Sprite GlassSprite;
        public bool HasGlass;

        /// <summary>
        /// Every Capture sets this to true, so the Darken fallback in ApplyInput only applies to an
        /// instance that never captured, such as the default one from Current.
        /// </summary>
        public bool HasInput;
        public Sprite InputSprite;
        public Image.Type InputType = Image.Type.Sliced;
        public Color InputColor;

        public bool HasText;
        public Font Font;
        public int BaseFontSize = 14;
        public Color TextMain = new Color(0.878f, 0.918f, 0.961f, 1f);
        public Color TextDim = new Color(0.596f, 0.678f, 0.757f, 1f);
        public Color Accent = new Color(0.353f, 0.749f, 1f, 1f);

        /// <summary>
        /// Holds a one-line summary of which capture paths succeeded. It keeps its placeholder text
        /// on the default instance.
        /// </summary>
        public string Source = "(未捕获)";

        /// <summary>
        /// Used as the input background when the beacon window or its editor image cannot be found.
        /// </summary>
        private static readonly Color BeaconInputColor = new Color(0f, 0f, 0f, 0.56078434f);

        /// <summary>
        /// Created on first read of Current. Reset clears it, so the next read returns a fresh
        /// default until a TryCapture succeeds.
        /// </summary>
        private static UiStyle _current;

        /// <summary>当前生效样式；未捕获过时返回内置默认样式（永不为 null）。</summary>
        public static UiStyle Current
        {
            get { return _current ?? (_current = new UiStyle()); }
        }

        public static void Reset()
        {
            _current = null;
        }

        public static bool TryCapture(UIRoot uiRoot, ManualLogSource log)
        {
            // Capturing into a new instance means a failed attempt leaves Current untouched,
            // including any earlier successful capture.
            var fresh = new UiStyle();
            if (!fresh.Capture(uiRoot, log))
            {
                return false;
            }

            _current = fresh;
            return true;
        }

        private bool Capture(UIRoot uiRoot, ManualLogSource log)
        {
            // Sprite loading does not depend on the reference window, so it runs even when none is
            // found. Colours, however, are only attempted when a reference exists.
            var reference = FindReferenceWindow(uiRoot);
            var spritesOk = LoadKnownSprites(log);
            var colorsOk = reference != null && CaptureColorsByName(reference, log);

            // The heuristic runs over fields that the direct steps may already have set. With
            // sprites loaded but colours missing, PanelColor still has its default alpha of 1. No
            // image can exceed that alpha, so the loaded panel sprite and the default colour
            // remain.
            if (!spritesOk || !colorsOk)
            {
                // 走到这里说明游戏版本的节点名或资源路径变了——
                // 启发式仍按名字兜底，但直读落空要在日志里留痕，方便下个版本回填。
                if (reference != null)
                {
                    log?.LogInfo($"[样式] 确定性来源不完整（贴图={spritesOk} 颜色={colorsOk}），改用启发式兜底。");
                    DumpCandidates(reference, log);
                    HeuristicCapture(reference, log);
                }
                else
                {
                    log?.LogWarning("[样式] 找不到参考窗口，且贴图加载失败，将使用内置兜底配色。");
                }
            }

            // Text is captured after the panel and frame steps because CaptureText derives Accent
            // from FrameColor whenever HasFrame is set.
            CaptureText(reference, log);
            CaptureInput(uiRoot, log);

            // HasPanel can come from the backdrop sprite, a panel-bg image or the heuristic.
            // Without any of them the capture counts as failed, and the text and input results are
            // discarded along with this instance.
            if (!HasPanel)
            {
                return false;
            }

            // Produces, for example, "sprites=direct colors=fallback ref=<window name>".
            Source = $"sprites={(spritesOk ? "direct" : "heuristic")} colors={(colorsOk ? "by-name" : "fallback")} " +
                     $"ref={(reference != null ? reference.name : "none")}";
            log?.LogInfo($"[样式] 已捕获：{Source} panel={(PanelSprite != null ? PanelSprite.name : "无")} " +
                         $"frame={(FrameSprite != null ? FrameSprite.name : "无")} " +
                         $"glass={(HasGlass ? GlassSprite?.name : "无")} " +
                         $"fontSize={BaseFontSize} panelRGBA={Fmt(PanelColor)} frameRGBA={Fmt(FrameColor)}");
            return true;
        }

        /// <summary>按游戏内已知的 Sprite 名加载确定性贴图。</summary>
        private bool LoadKnownSprites(ManualLogSource log)
        {
            // All three loads run before any check, but only the backdrop is required.
            var backdrop = Resources.Load<Sprite>(SciFiDir + SpriteBackdrop);
            var border = Resources.Load<Sprite>(SciFiDir + SpriteBorder);
            var glass = Resources.Load<Sprite>(SciFiDir + SpriteGlass);

            // On this return no field has been touched, so the border and glass results are
            // ignored as well.
            if (backdrop == null)
            {
                log?.LogWarning($"[样式] 加载失败：{SciFiDir}{SpriteBackdrop}（游戏版本可能改了资源路径）");
                return false;
            }

            HasPanel = true;
            PanelSprite = backdrop;
            PanelType = Image.Type.Sliced;
            PanelFillCenter = true;

            if (border != null)
            {
                HasFrame = true;
                FrameSprite = border;
                FrameType = Image.Type.Sliced;
            }

            if (glass != null)
            {
                HasGlass = true;
                GlassSprite = glass;
            }

            // Success needs both backdrop and border. A missing glass sprite still counts as
            // success. A missing border sends Capture to the heuristic even though the panel is
            // already set.
            return border != null;
        }

        /// <summary>按固定节点名取色；面板色与边框色各自独立。</summary>
        private bool CaptureColorsByName(GameObject reference, ManualLogSource log)
        {
            try
            {
                // Find with a plain name searches direct children only. So panel-bg must sit
                // directly under the window root, and border and glass directly under panel-bg.
                var panelNode = reference.transform.Find(NodePanelBg);
                if (panelNode == null)
                {
                    log?.LogInfo($"[样式] {reference.name} 下没有 panel-bg 节点，颜色改用启发式。");
                    return false;
                }

                var panelImage = panelNode.GetComponent<Image>();
                if (panelImage == null)
                {
                    return false;
                }

                // The colour is always taken from this image. Its sprite replaces the one loaded
                // from Resources only when it is non-null.
                PanelColor = panelImage.color;
                HasPanel = true;
                if (panelImage.sprite != null)
                {
                    PanelSprite = panelImage.sprite;
                }

                var borderNode = panelNode.Find(NodeBorder);
                if (borderNode != null)
                {
                    var borderImage = borderNode.GetComponent<Image>();
                    if (borderImage != null)
                    {
                        HasFrame = true;
                        FrameColor = borderImage.color;
                        // A sprite loaded by name takes precedence. The node's own sprite only
                        // fills a gap; glass below follows the same rule.
                        if (FrameSprite == null)
                        {
                            FrameSprite = borderImage.sprite;
                        }
                    }
                }

                var glassNode = panelNode.Find(NodeGlass);
                if (glassNode != null)
                {
                    var glassImage = glassNode.GetComponent<Image>();
                    if (glassImage != null)
                    {
                        HasGlass = true;
                        GlassColor = glassImage.color;
                        if (GlassSprite == null)
                        {
                            GlassSprite = glassImage.sprite;
                        }
                    }
                }

                // Only the panel-bg image is required. Missing border or glass nodes keep their
                // defaults and still count as success.
                return true;
            }
            catch (Exception e)
            {
                log?.LogWarning($"[样式] 按名字取色失败：{e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 单行输入框样式：优先取信标窗的滚动视图编辑槽，取不到用内置常量。
        /// </summary>
        private void CaptureInput(UIRoot uiRoot, ManualLogSource log)
        {
            // Defaults are set first so that every early return below still leaves a complete
            // input style.
            HasInput = true;
            InputSprite = null;
            InputType = Image.Type.Sliced;
            InputColor = BeaconInputColor;

            var beacon = FindBeaconWindow(uiRoot);
            if (beacon == null)
            {
                log?.LogInfo("[样式] 找不到信标窗，输入框样式用内置常量（无贴图 + #0000008F）。");
                return;
            }

            // The slashed path descends three levels below the beacon window's root.
            var editorNode = beacon.transform.Find(NodeBeaconInput);
            var editor = editorNode != null ? editorNode.GetComponent<Image>() : null;
            if (editor == null)
            {
                log?.LogInfo("[样式] 信标窗里没有 to-do-list/editor/scroll-view，输入框样式用内置常量。");
                return;
            }

            // The editor's sprite is copied even when it is null. ApplyInput then draws a plain
            // rectangle in InputColor.
            InputSprite = editor.sprite;
            InputType = editor.type;
            InputColor = editor.color;
            log?.LogInfo($"[样式] 输入框取自信标窗：sprite={(editor.sprite != null ? editor.sprite.name : "无")} color={Fmt(editor.color)}");
        }

        /// <summary>
        /// Returns the marker window's object, or null. Any exception from the access is swallowed
        /// so that capture continues with the built-in input style.
        /// </summary>
        private static GameObject FindBeaconWindow(UIRoot uiRoot)
        {
            if (uiRoot == null)
            {
                return null;
            }

            var ui = uiRoot.uiGame;
            if (ui == null)
            {
                return null;
            }

            try
            {
                if (ui.markerWindow != null)
                {
                    return ui.markerWindow.gameObject;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>按 Sprite 名启发式兜底（窗口底板 / 边框槽 / 高光板）。</summary>
        private void HeuristicCapture(GameObject reference, ManualLogSource log)
        {
            try
            {
                // Passing true includes inactive children, so hidden parts of the window are
                // scanned as well.
                var images = reference.GetComponentsInChildren<Image>(true);

                // 先求面积上限，只看「够大的面板级图」
                var maxArea = 0f;
                // The maximum is taken over every image with a sprite, including shadows and
                // non-sliced ones. Candidates must therefore reach 90% of that area, not 90% of
                // the largest real panel.
                foreach (var img in images)
                {
                    if (img == null || img.sprite == null || img.rectTransform == null)
                    {
                        continue;
                    }

                    var r = img.rectTransform.rect;
                    maxArea = Mathf.Max(maxArea, Mathf.Abs(r.width * r.height));
                }

                foreach (var img in images)
                {
                    if (img == null || img.sprite == null || img.rectTransform == null)
                    {
                        continue;
                    }

                    var r = img.rectTransform.rect;
                    var area = Mathf.Abs(r.width * r.height);
                    // Example: with a largest image of 400x300 = 120000, the cut is 108000. A
                    // 380x290 image (110200) is kept, while a 350x300 image (105000) is skipped.
                    if (area < maxArea * 0.90f)
                    {
                        continue;
                    }

                    if (img.type != Image.Type.Sliced)
                    {
                        continue;
                    }

                    // The shadow test lowercases the combined sprite and object names, but the -sd
                    // suffix test uses the raw sprite name.
                    var spriteName = (img.sprite.name + " " + img.gameObject.name).ToLowerInvariant();
                    if (spriteName.Contains("shadow") || img.sprite.name.EndsWith("-sd"))
                    {
                        continue;
                    }

                    var go = img.gameObject.name;
                    // Every border match is removed from the panel candidates, but only the first
                    // one fills the frame, and only if no earlier step set it. Border is tested
                    // before glass, so a name containing both counts as border.
                    if (go == NodeBorder || spriteName.Contains(NodeBorder))
                    {
                        if (!HasFrame)
                        {
                            HasFrame = true;
                            FrameSprite = img.sprite;
                            FrameColor = img.color;
                            FrameType = img.type;
                        }

                        continue;
                    }

                    if (spriteName.Contains(NodeGlass))
                    {
                        if (!HasGlass)
                        {
                            HasGlass = true;
                            GlassSprite = img.sprite;
                            GlassColor = img.color;
                        }

                        continue;
                    }

                    // 剩下的是面积最大的非-shadow 切片图，选不透明度最高的当底板
                    if (!HasPanel || img.color.a > PanelColor.a)
                    {
                        HasPanel = true;
                        PanelSprite = img.sprite;
                        PanelColor = img.color;
                        PanelType = img.type;
                        PanelFillCenter = img.fillCenter;
                    }
                }
            }
            catch (Exception e)
            {
                log?.LogWarning($"[样式] 启发式兜底失败：{e.Message}");
            }
        }

        /// <summary>
        /// Takes the most common font size and text colour among the reference window's Text
        /// components, picks a second colour for dim text, and derives an accent. An exception
        /// midway keeps whatever fields were already updated.
        /// </summary>
        private void CaptureText(GameObject reference, ManualLogSource log)
        {
            if (reference == null)
            {
                return;
            }

            try
            {
                var texts = reference.GetComponentsInChildren<Text>(true);
                if (texts == null || texts.Length == 0)
                {
                    return;
                }

                var sizeVotes = new Dictionary<int, int>();
                var colorVotes = new Dictionary<int, int>();
                var colorSamples = new Dictionary<int, Color>();
                Font font = null;
                foreach (var t in texts)
                {
                    if (t == null)
                    {
                        continue;
                    }

                    // The first non-null font in hierarchy order is used.
                    if (font == null && t.font != null)
                    {
                        font = t.font;
                    }

                    sizeVotes.TryGetValue(t.fontSize, out var sv);
                    sizeVotes[t.fontSize] = sv + 1;

                    var c = t.color;
                    // Packs the rounded 0–255 channels into one int, so colours that differ by
                    // less than one 8-bit step share a vote. For example, (0.878, 0.918, 0.961, 1)
                    // becomes 224, 234, 245, 255. colorSamples keeps the last Color seen for each
                    // key.
                    var key = Mathf.RoundToInt(c.r * 255f) << 24 | Mathf.RoundToInt(c.g * 255f) << 16 |
                              Mathf.RoundToInt(c.b * 255f) << 8 | Mathf.RoundToInt(c.a * 255f);
                    colorVotes.TryGetValue(key, out var cv);
                    colorVotes[key] = cv + 1;
                    colorSamples[key] = c;
                }

                // Only strictly higher counts win, so on a tie the entry met first in dictionary
                // enumeration is kept. A winning size of 0 or less leaves BaseFontSize unchanged.
                var bestSize = 0;
                var bestSizeVotes = 0;
                foreach (var kv in sizeVotes)
                {
                    if (kv.Value > bestSizeVotes)
                    {
                        bestSizeVotes = kv.Value;
                        bestSize = kv.Key;
                    }
                }

                var bestKey = 0;
                var bestColorVotes = 0;
                foreach (var kv in colorVotes)
                {
                    if (kv.Value > bestColorVotes)
                    {
                        bestColorVotes = kv.Value;
                        bestKey = kv.Key;
                    }
                }

                if (font != null)
                {
                    Font = font;
                    HasText = true;
                }

                if (bestSize > 0)
                {
                    BaseFontSize = bestSize;
                }

                if (colorVotes.Count > 0 && colorSamples.TryGetValue(bestKey, out var main))
                {
                    TextMain = main;
                    HasText = true;
                }

                // 暗色：与主色明显不同的那个
                var dimKey = -1;
                var dimVotes = 0;
                foreach (var kv in colorVotes)
                {
                    if (kv.Key != bestKey && kv.Value > dimVotes)
                    {
                        dimVotes = kv.Value;
                        dimKey = kv.Key;
                    }
                }

                // Without a second colour, the dim colour is the main colour scaled by 0.75 at
                // full alpha. The default main colour gives about (0.659, 0.689, 0.721, 1).
                TextDim = dimKey >= 0 && colorSamples.TryGetValue(dimKey, out var dim)
                    ? dim
                    : new Color(TextMain.r * 0.75f, TextMain.g * 0.75f, TextMain.b * 0.75f, 1f);

                // The frame colour is made opaque before brightening. With the default white
                // frame, Brighten takes its near-white branch and returns (0.9, 1, 1, 1).
                Accent = HasFrame
                    ? Brighten(new Color(FrameColor.r, FrameColor.g, FrameColor.b, 1f), 1.9f)
                    : Brighten(TextMain, 1.35f);
            }
            catch (Exception e)
            {
                log?.LogWarning($"[样式] 文本样式捕获失败：{e.Message}");
            }
        }

        /// <summary>
        /// Returns the first window that is non-null. Each access has its own try so that an
        /// accessor which throws does not stop the later ones.
        /// </summary>
        private static GameObject FindReferenceWindow(UIRoot uiRoot)
        {
            if (uiRoot == null)
            {
                return null;
            }

            var ui = uiRoot.uiGame;
            if (ui == null)
            {
                return null;
            }

            // 优先级：机甲 → 统计 → 装备 → 科技树
            try
            {
                if (ui.mechaWindow != null)
                {
                    return ui.mechaWindow.gameObject;
                }
            }
            catch
            {
            }

            try
            {
                if (ui.statWindow != null)
                {
                    return ui.statWindow.gameObject;
                }
            }
            catch
            {
            }

            try
            {
                if (ui.inventoryWindow != null)
                {
                    return ui.inventoryWindow.gameObject;
                }
            }
            catch
            {
            }

            try
            {
                if (ui.techTree != null)
                {
                    return ui.techTree.gameObject;
                }
            }
            catch
            {
            }

            return null;
        }

        // ---------- 套样式 ----------

        public void ApplyPanel(Image image)
        {
            if (image == null)
            {
                return;
            }

            if (HasPanel && PanelSprite != null)
            {
                image.sprite = PanelSprite;
                image.type = PanelType;
                image.fillCenter = PanelFillCenter;
            }

            image.color = PanelColor;
        }

        /// <summary>
        /// Ignores the style entirely: it clears the sprite and makes the image fully transparent.
        /// </summary>
        public static void ApplyHeader(Image image)
        {
            if (image == null)
            {
                return;
            }

            image.sprite = null;
            image.color = new Color(0f, 0f, 0f, 0f);
        }

        public void ApplyFrame(Image image)
        {
            if (image == null)
            {
                return;
            }

            // Without a frame sprite, the image is made invisible instead of keeping whatever it
            // showed before.
            if (!HasFrame || FrameSprite == null)
            {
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
                image.sprite = null;
                image.color = new Color(0f, 0f, 0f, 0f);
                return;
            }

            image.sprite = GlassSprite;
            // The glass type is not captured, so sliced is always used.
            image.type = Image.Type.Sliced;
            image.color = GlassColor;
        }

        public void ApplyInput(Image image)
        {
            if (image == null)
            {
                return;
            }

            if (HasInput)
            {
                image.sprite = InputSprite;
                image.type = InputType;
                image.color = InputColor;
                return;
            }

            // Example with the default panel colour: (0.1, 0.15, 0.22, 1) × 0.8 gives (0.08, 0.12,
            // 0.176, 1), with alpha kept.
            image.color = Darken(PanelColor, 0.8f);
        }

        private static Color Darken(Color c, float factor)
        {
            return new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        }

        /// <summary>
        /// If any channel is above 0.85, the colour is pulled toward a light blue instead of being
        /// scaled. For example, (0.3, 0.4, 0.5) × 1.9 gives (0.57, 0.76, 0.95, 1). Alpha is always
        /// set to 1.
        /// </summary>
        private static Color Brighten(Color c, float factor)
        {
            if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 0.85f)
            {
                return new Color(Mathf.Clamp01(c.r * 0.75f + 0.15f), Mathf.Clamp01(c.g * 0.85f + 0.15f), 1f, 1f);
            }

            return new Color(Mathf.Clamp01(c.r * factor), Mathf.Clamp01(c.g * factor), Mathf.Clamp01(c.b * factor), 1f);
        }

        private static string Fmt(Color c)
        {
            // Shows up to three decimals, for example (0.1,0.15,0.22,1).
            return $"({c.r:0.###},{c.g:0.###},{c.b:0.###},{c.a:0.###})";
        }

        // ---------- 捕获失败兜底 ----------

        /// <summary>直读落空时的诊断：把候选 Image 的路径/贴图名/尺寸/边框/颜色全写进日志。</summary>
        private static void DumpCandidates(GameObject reference, ManualLogSource log)
        {
            // With no log there is nowhere to write, so the whole scan is skipped.
            if (log == null)
            {
                return;
            }

            try
            {
                var sb = new StringBuilder();
                sb.Append("[样式] 根的直接子物体：");
                // Lists at most 24 direct children, each marked + or - by its own active flag.
                for (var i = 0; i < reference.transform.childCount && i < 24; i++)
                {
                    var child = reference.transform.GetChild(i);
                    sb.Append(child.name).Append('(').Append(child.gameObject.activeSelf ? '+' : '-').Append(") ");
                }

                log.LogInfo(sb.ToString());

                var rows = new List<(float area, string line)>();
                foreach (var img in reference.GetComponentsInChildren<Image>(true))
                {
                    if (img == null || img.sprite == null || img.rectTransform == null)
                    {
                        continue;
                    }

                    var r = img.rectTransform.rect;
                    var area = Mathf.Abs(r.width * r.height);
                    var b = img.sprite.border;
                    rows.Add((area,
                        $"{Path(img.transform, reference.transform)} | sprite={img.sprite.name} {r.width:0}x{r.height:0} " +
                        $"border=({b.x:0},{b.y:0},{b.z:0},{b.w:0}) type={img.type} color={Fmt(img.color)}"));
                }

                // Sorts by area from largest to smallest, and only the first eight rows are
                // logged.
                rows.Sort((x, y) => y.area.CompareTo(x.area));
                log.LogInfo($"[样式] 候选贴图（按面积前 {Mathf.Min(8, rows.Count)} 个）：");
                for (var i = 0; i < rows.Count && i < 8; i++)
                {
                    log.LogInfo("[样式]   " + rows[i].line);
                }
            }
            catch (Exception e)
            {
                log?.LogWarning($"[样式] 候选清单导出失败：{e.Message}");
            }
        }

        /// <summary>
        /// Builds a slash path by prepending parent names. It stops when it reaches root or after
        /// six ancestors, so a deeper node's path starts partway down the tree.
        /// </summary>
        private static string Path(Transform node, Transform root)
        {
            var sb = new StringBuilder(node.name);
            var cur = node.parent;
            var guard = 0;
            while (cur != null && cur != root && guard++ < 6)
            {
                sb.Insert(0, cur.name + "/");
                cur = cur.parent;
            }

            return sb.ToString();
        }
    }
}
