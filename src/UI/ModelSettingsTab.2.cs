/*
 * Adds a "models" tab to the game's settings window and keeps a local draft of providers, their
 * API keys, base URLs and model lists, which is sent to the sidecar only when the native apply
 * button is clicked. Watch runs repeatedly on the main thread. It installs the tab again whenever
 * the window's tab arrays stop carrying it, reloads the draft after Bind has flagged a config
 * change, and collects replies that the network thread left in volatile fields for model-catalog
 * and key-test requests. Install clones the last native tab's button and content root, grows the
 * window's parallel tab arrays by one, and rolls everything back if any step throws. All state is
 * static: the drafts, the selected provider, the active provider/model pair, and a dirty flag that
 * stops a sidecar refresh from overwriting unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Common.Transport;
using DallaTor.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 游戏内「设置」窗口里的「模型」页签。
    ///
    /// 供应商 → 模型 两级。不在内置目录里的供应商也可以添加：
    /// 用户填 API 地址，模型 ID 手动输入，页面也能获取/检测/添加模型。
    ///
    /// 设计定位（对齐原生布局）：
    ///   - 克隆原生最后一个页签的按钮和内容根，和其它页签同结构；
    ///   - 控件用 UiFactory 纯代码构建；
    ///   - 输入框用 InputField 搭（Image + Text + Placeholder，纯 UGUI）。
    /// </summary>
    internal static class ModelSettingsTab
    {
        // ------------------------------------------------------------------ tab 注入

        private const string TabLabel = "模型";
        /// <summary>
        /// Fallback horizontal step between tab buttons, used when the spacing cannot be measured
        /// from the last two native tabs. It is also logged as the expected slider position,
        /// TabWidth times the original tab count.
        /// </summary>
        private const float TabWidth = 160f;

        /// <summary>
        /// Position of the injected tab in the window's tab arrays, or -1 while it is not
        /// installed. IsInjectionAlive, SwitchTo and Open all read it, so Install resets it before
        /// any step that could fail.
        /// </summary>
        private static int _index = -1;
        /// <summary>
        /// Set only after every install step has succeeded, and cleared again on rollback. Install
        /// skips its work only when this is true and the arrays still hold the tab.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// HookApplyButton skips only when both the flag and the stored window match. A new
        /// UIOptionWindow instance therefore gets its own Save hook, while repeated installs on the
        /// same window do not stack handlers.
        /// </summary>
        private static bool _applyHooked;
        private static UIOptionWindow _applyHookedWindow;

        // ------------------------------------------------------------------ 页面与状态

        private const float PageLeft = 30f;
        /// <summary>
        /// PageLeft (30) is also used as the height of the key and URL rows, the provider and
        /// catalog list rows, and the catalog hint row. PageTop (12) is used as the gap between the
        /// two body columns and as the hint row's offset from the popup's bottom.
        /// </summary>
        private const float PageTop = 12f;

        /// <summary>
        /// Set by Bind. While it is null or has no Config, RefreshFromConfig renders seeded
        /// defaults as an offline preview and Save refuses to submit.
        /// </summary>
        private static SidecarClient _client;
        /// <summary>
        /// Written by the ConfigChanged handler and by Bind, and read by Watch on the main thread.
        /// The handler only sets this flag; the main thread does the rebuild. RefreshFromConfig
        /// clears it on entry.
        /// </summary>
        private static bool _refreshPending;
        private static Font _font;          // FontProvider 解析出的字体
        /// <summary>
        /// While set, a non-forced RefreshFromConfig returns early so the user's edits survive. It
        /// is cleared by a full refresh and by a Save that was actually sent.
        /// </summary>
        private static bool _dirty;         // 本地有未提交修改
        /// <summary>
        /// Every piece of code that writes to an input field sets this first. Otherwise the field's
        /// change listener would copy the value back into the draft and mark the draft dirty.
        /// </summary>
        private static bool _suppressFieldEvents; // 代码回填输入框时不触发事件

        /// <summary>本地编辑态（与 sidecar 的 ConfigState 区分开，点「应用设置」才提交）。</summary>
        private sealed class ModelDraft { public string Id; public string Name; }
        /// <summary>
        /// Editable copy of one provider. ApiKey holds only what was typed in this session, and
        /// HasKey records that the sidecar reported a stored key. The key dot is green when either
        /// one holds.
        /// </summary>
        private sealed class ProviderDraft
        {
            public string Id;
            public string Name;
            /// <summary>
            /// Starts empty and is emptied again after a successful Save. The key itself is never
            /// loaded back from the sidecar.
            /// </summary>
            public string ApiKey = string.Empty;
            public bool HasKey;
            public string BaseUrl = string.Empty;
            public readonly List<ModelDraft> Models = new List<ModelDraft>();
            /// <summary>
            /// Kept in sync by RefreshFromConfig and SetActiveModel. Save submits _activeProvider
            /// instead, so this field is not what gets sent.
            /// </summary>
            public bool IsActive;
        }

        /// <summary>
        /// List order matters. The first entry is the fallback for selection, for the active
        /// provider after a deletion, and for Save when no active pair is set.
        /// </summary>
        private static readonly List<ProviderDraft> _providers = new List<ProviderDraft>();
        /// <summary>
        /// IDs of providers deleted since the last refresh, compared ordinally. Save sends them as
        /// the removed array. Adding the same ID again takes it back out, and RefreshFromConfig
        /// empties the set.
        /// </summary>
        private static readonly HashSet<string> _removed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// ID of the provider shown in the editor. It may match no draft, in which case
        /// SelectedDraft falls back to the first provider.
        /// </summary>
        private static string _selectedProvider = string.Empty;
        /// <summary>
        /// This pair is the current provider and model that Save submits. It can differ from the
        /// provider being edited.
        /// </summary>
        private static string _activeProvider = string.Empty;
        private static string _activeModel = string.Empty;

        // 预设供应商（下拉框）。
        private static readonly string[] PresetIds = {
            "deepseek", "openai", "anthropic", "google", "openrouter", "custom",
        };
        /// <summary>
        /// Parallel to PresetIds. A combo item index indexes both arrays, and the combo's ItemsData
        /// stores that same index.
        /// </summary>
        private static readonly string[] PresetNames = {
            "DeepSeek", "OpenAI", "Anthropic", "Google Gemini", "OpenRouter", "自定义…",
        };

        // ------------------------------------------------------------------ 顶部默认值

        private const string DefaultProvider = "deepseek";
        /// <summary>
        /// Used by SeedDefaults as the first model and as the initial active model of the seeded
        /// provider.
        /// </summary>
        private const string DefaultModel = "deepseek-v4-flash";

        // 下拉框里「自定义」所在的序号（对应 PresetIds / PresetNames）。
        private const int PresetCustomIndex = 5;

        // ------------------------------------------------------------------ 前端 UI 节点

        private static RectTransform _providerList;
        private static RectTransform _modelList;
        private static Text _editorTitle;
        private static Image _keyDot;
        private static Text _modelCount;
        private static Text _editorHint;
        private static InputField _apiKeyField;
        private static InputField _baseUrlField;
        private static InputField _addProviderField;
        private static InputField _addModelField;
        private static Text _hint;

        /// <summary>
        /// Null when no native combo box could be cloned. In that case the user types the provider
        /// ID and every caller checks for null.
        /// </summary>
        private static UIComboBox _presetCombo;
        /// <summary>
        /// Set while RefreshEditor changes the combo's itemIndex from code, so OnPresetChanged
        /// ignores that change and does not rewrite the add-provider field.
        /// </summary>
        private static bool _suppressPresetEvent;

        // ------------------------------------------------------------------ Key 检测（页面右侧「检测」按钮）

        private static Button _testKeyButton;
        private static Text _testKeyButtonLabel;
        private static Text _keyTestStatus;                 // 放在密钥输入框下方
        /// <summary>
        /// The three volatile fields hand data from the network thread to the main thread. The
        /// pending flag blocks a second test, the request ID filters replies, and the result waits
        /// here until ConsumeTestKeyResult takes it.
        /// </summary>
        private static volatile bool _testKeyPending;
        private static volatile string _testKeyRequestId;
        private static volatile ProviderTestResult _testKeyResult;
        /// <summary>
        /// Realtime timestamp of the last sent test, used for the 20-second timeout.
        /// Time.realtimeSinceStartup keeps counting while the game is paused.
        /// </summary>
        private static float _testKeyRequestedAt;
        /// <summary>
        /// Provider the pending test was sent for. When the result arrives the editor switches back
        /// to it, or drops the result if that provider has been deleted.
        /// </summary>
        private static string _testKeyProviderId = string.Empty;

        // ------------------------------------------------------------------ 获取可用模型弹窗

        private static RectTransform _catalogPopup;
        private static RectTransform _catalogList;
        private static Text _catalogTitle;
        private static Text _catalogHint;
        private static Button _catalogButton;
        private static Text _catalogButtonLabel;

        /// <summary>发出的请求 ID，只接受这一次的返回。</summary>
        private static volatile string _catalogRequestId;
        /// <summary>结果由网络线程写、主线程取走。</summary>
        private static volatile ModelCatalogResult _catalogResult;
        /// <summary>
        /// Cleared either by OnClientReceived once a matching reply arrives or by the 20-second
        /// timeout. While set, OnFetchModels returns at once.
        /// </summary>
        private static volatile bool _catalogPending;
        private static float _catalogRequestedAt;

        /// <summary>
        /// Models from the last catalog result that have a non-empty ID. RebuildCatalogRows draws
        /// rows from this list again after each add, without asking the sidecar again.
        /// </summary>
        private static readonly List<ModelInfo> _catalogModels = new List<ModelInfo>();
        /// <summary>
        /// Provider the catalog request was sent for. ShowCatalog, RebuildCatalogRows and
        /// AddCatalogModel add models to this provider first, and use the selected draft only when
        /// it no longer exists.
        /// </summary>
        private static string _catalogProviderId = string.Empty;

        /// <summary>
        /// Alpha values below 1 let the native window background show through. The hint, warning
        /// and ok colors share the same 0.686 alpha and differ only in tint.
        /// </summary>
        private static readonly Color LabelColor = new Color(1f, 1f, 1f, 200f / 255f);
        private static readonly Color DimColor = new Color(1f, 1f, 1f, 0.58f);
        private static readonly Color ControlBgColor = new Color(0f, 0f, 0f, 110f / 255f);
        private static readonly Color PlaceholderColor = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Color HintColor = new Color(1f, 1f, 1f, 0.686f);
        private static readonly Color HintWarnColor = new Color(0.991f, 0.59f, 0.369f, 0.686f);
        private static readonly Color HintOkColor = new Color(0.45f, 0.9f, 0.55f, 0.686f);
        private static readonly Color CardBgColor = new Color(0f, 0f, 0f, 0.16f);
        private static readonly Color RowBgColor = new Color(1f, 1f, 1f, 0.04f);
        private static readonly Color RowSelectedColor = new Color(0.35f, 0.75f, 1f, 0.16f);
        private static readonly Color AccentColor = new Color(0.35f, 0.75f, 1f, 1f);
        private static readonly Color KeyOkColor = new Color(0.45f, 0.9f, 0.55f, 1f);
        private static readonly Color KeyMissingColor = new Color(1f, 0.59f, 0.37f, 1f);

        /// <summary>sidecar 启动/重连后调用，重拉配置。thread-safe。</summary>
        public static void Bind(SidecarClient client)
        {
            // A null client leaves the page in offline-preview mode. Nothing is subscribed and no
            // refresh is requested.
            _client = client;
            if (_client == null) return;
            _client.ConfigChanged += _ =>
            {
                // sidecar 回推「配置实际变了」时才重拉。
                _refreshPending = true;
            };
            // 所有收到的帧都从这里过：
            //   model.catalog —— 获取可用模型的返回
            //   provider.test —— Key 检测的返回
            _client.Received -= OnClientReceived;
            // Removing the handler before adding it keeps OnClientReceived subscribed once, even
            // when Bind runs again with the same client after a reconnect.
            _client.Received += OnClientReceived;
            // Forces a reload on the next Watch pass even if the sidecar never sends a
            // ConfigChanged.
            _refreshPending = true;
        }

        /// <summary>常驻 tick，在主线程调用。</summary>
        public static void Watch()
        {
            // Does its work only on every 30th call. The counter keeps running across calls, so
            // calls 1 to 29 return at once and call 30 continues.
            if (++_watchTick % 30 != 0) return;
            UIRoot root = GameRefs.UiRoot;
            UIOptionWindow window = root != null ? root.optionWindow : null;
            if (window == null) return;
            // Returns while the settings window is missing or hidden. A reply that arrives
            // meanwhile waits in its volatile field, and a request past 20 seconds times out on
            // the first pass after the window reopens.
            if (!window.gameObject.activeInHierarchy) return;
            // 设置窗口打开时，顺手消费获取模型/检测 Key 的返回
            ConsumeCatalogResult();
            ConsumeTestKeyResult();
            // If the tab is still in the window's arrays, only a pending config refresh is
            // applied. Otherwise Install runs again, for example after the arrays were replaced.
            if (IsInjectionAlive(window))
            {
                if (_refreshPending) { _refreshPending = false; RefreshFromConfig(); }
                return;
            }
            Install(window);
        }

        private static int _watchTick;

        /// <summary>设置窗口打开/刷新时调，注入页签并切到本页。</summary>
        public static void Open(UIOptionWindow window)
        {
            if (window == null)
            {
                Plugin.Log.LogWarning("[模型页] 拿不到 UIOptionWindow，无法打开设置。");
                return;
            }
            // Install already rolls back failures that happen inside its own try block. This catch
            // covers anything thrown before that block.
            try { Install(window); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[模型页] 打开时注入失败：" + ex.Message);
                return; // 注入没成，就让窗口用原样打开，不要切走用户正在看的页签
            }
            // _index stays -1 when Install gave up, so the window keeps the tab the user was
            // looking at.
            if (_index >= 0)
            {
                SwitchTo(window, _index);
            }
        }

        private static void Install(UIOptionWindow window)
        {
            // Nothing to inject into without at least one native tab to clone.
            if (window == null || window.tabButtons == null || window.tabButtons.Length == 0) return;
            if (_installed && IsInjectionAlive(window)) return;
            // Both are reset before any change so that a failure partway through leaves the tab
            // marked as not installed.
            _installed = false;
            _index = -1;

            // 改数组前留这份快照，注入中途出问题就整个退回去，原生设置窗口一点都不会乱。
            UIButton[] prevButtons = window.tabButtons;
            Text[] prevTexts = window.tabTexts;
            UIButton[] prevRevert = window.revertButtons;
            Component newButton = null;
            GameObject newContent = null;
            // tabTweeners is reached by reflection and handled as an untyped Array. Its element
            // type is read at runtime to find the matching component on the cloned content.
            FieldInfo tweenerField = typeof(UIOptionWindow).GetField(
                "tabTweeners", BindingFlags.Instance | BindingFlags.Public);
            object prevTweeners = tweenerField != null ? tweenerField.GetValue(window) : null;

            try
            {
                int originalLen = window.tabButtons.Length;
                if (originalLen == 0)
                {
                    Plugin.Log.LogWarning("[模型页] 设置窗口没有任何页签，放弃注入。");
                    return;
                }
                // The last native tab is the template. Its text and content root come from the
                // same index in tabTexts and tabTweeners.
                UIButton templateButton = window.tabButtons[originalLen - 1];
                Text templateText = window.tabTexts != null && window.tabTexts.Length >= originalLen
                    ? window.tabTexts[originalLen - 1] : null;
                FieldInfo tfInfo = typeof(UIOptionWindow).GetField(
                    "tabTweeners", BindingFlags.Instance | BindingFlags.Public);
                Array templateTweeners = tfInfo != null ? tfInfo.GetValue(window) as Array : null;
                Component templateContent = templateTweeners != null && templateTweeners.Length >= originalLen
                    ? templateTweeners.GetValue(originalLen - 1) as Component : null;

                if (templateButton == null || templateContent == null)
                {
                    Plugin.Log.LogWarning("[模型页] 页签模板缺失，放弃注入。");
                    return;
                }
                // Searched in the native content root, which is never modified.
                // CreateHiddenRevertSlot later clones whatever is found here.
                Transform revertTemplate = FindRevertTemplate(templateContent.transform);

                Plugin.Log.LogInfo("[模型页] 步骤1：克隆页签按钮");
                UIButton clonedButton = UnityEngine.Object.Instantiate(templateButton, templateButton.transform.parent);
                newButton = clonedButton;
                clonedButton.name = "tab-model-" + originalLen;
                RectTransform clonedRect = clonedButton.GetComponent<RectTransform>();
                RectTransform templateRect = templateButton.GetComponent<RectTransform>();
                // The spacing is measured as the x difference between the last two tabs and is
                // used unless it is under 1 unit. Example: previous tab at x=320 and template at
                // x=480 give 160, so the new button goes to x=640.
                float tabSpacing = TabWidth;
                if (originalLen >= 2 && window.tabButtons[originalLen - 2] != null)
                {
                    var prevRect = window.tabButtons[originalLen - 2].GetComponent<RectTransform>();
                    if (prevRect != null && templateRect != null)
                    {
                        float spacing = templateRect.anchoredPosition.x - prevRect.anchoredPosition.x;
                        if (Mathf.Abs(spacing) > 1f) tabSpacing = spacing;
                    }
                }
                if (clonedRect != null && templateRect != null)
                {
                    clonedRect.anchoredPosition = new Vector2(
                        templateRect.anchoredPosition.x + tabSpacing,
                        templateRect.anchoredPosition.y);
                    Plugin.Log.LogInfo(string.Format("[模型页] 页签按钮位置：模板 x={0:0.#},y={1:0.#}、",
                            templateRect.anchoredPosition.x, templateRect.anchoredPosition.y) +
                        string.Format("间距 {0:0.#} → 新按钮 x={1:0.#}（滑块 x={2:0.#}）",
                            tabSpacing, clonedRect.anchoredPosition.x, TabWidth * originalLen));
                }

                Plugin.Log.LogInfo("[模型页] 步骤2：处理页签文字");
                // The clone usually carries its own Text child. If it does not, a copy of the
                // template's Text is placed under the clone with the same anchors, pivot, position
                // and size.
                Text newText = clonedButton.GetComponentInChildren<Text>(true);
                if (newText == null && templateText != null)
                {
                    newText = UnityEngine.Object.Instantiate(templateText, clonedButton.transform, false);
                    RectTransform textRect = newText.transform as RectTransform;
                    var templateTextRect = templateText.transform as RectTransform;
                    if (textRect != null && templateTextRect != null)
                    {
                        textRect.anchorMin = templateTextRect.anchorMin;
                        textRect.anchorMax = templateTextRect.anchorMax;
                        textRect.pivot = templateTextRect.pivot;
                        textRect.anchoredPosition = templateTextRect.anchoredPosition;
                        textRect.sizeDelta = templateTextRect.sizeDelta;
                    }
                }
                if (newText != null)
                {
                    newText.text = TabLabel;
                    Plugin.Log.LogInfo("[模型页] 页签文字对象 = " + newText.name +
                        "（parent=" + newText.transform.parent?.name + "、" +
                        "是按钮子物体=" + newText.transform.IsChildOf(clonedButton.transform) + "）");
                }
                else
                {
                    // Thrown on purpose so that the catch block below rolls back the button that
                    // was already cloned.
                    throw new InvalidOperationException("克隆的页签按钮里找不到 Text，放弃注入。");
                }

                Plugin.Log.LogInfo("[模型页] 步骤3：克隆内容根");
                // The content root is cloned next to the template content. Its children are
                // destroyed from the last one down, keeping only the root and its components,
                // including the tweener, for BuildPage to fill.
                newContent = UnityEngine.Object.Instantiate(templateContent.gameObject, templateContent.transform.parent);
                newContent.name = "model-tab-content";
                for (int i = newContent.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(newContent.transform.GetChild(i).gameObject);

                // Finds the clone's tweener by the runtime element type, so the new array slot
                // holds the same kind of component as the native ones.
                Type tweenerElementType = templateTweeners.GetType().GetElementType();
                Component newTweener = newContent.GetComponent(tweenerElementType);
                // Stays inactive until SetTabIndex selects this tab.
                newContent.SetActive(false);

                Plugin.Log.LogInfo("[模型页] 步骤4：扩展 tabButtons/tabTexts/tabTweeners 数组");
                // All three arrays grow to the same length, so index originalLen means the new tab
                // in each of them.
                int newLen = originalLen + 1;
                Array.Resize(ref window.tabButtons, newLen);
                window.tabButtons[originalLen] = clonedButton;

                Array.Resize(ref window.tabTexts, newLen);
                window.tabTexts[originalLen] = newText;

                // The array is created with the field's element type rather than as object[], so
                // FieldInfo.SetValue accepts it for the typed tabTweeners field.
                var bigger = Array.CreateInstance(tweenerElementType, newLen);
                Array.Copy(prevTweeners as Array, bigger, (prevTweeners as Array).Length);
                bigger.SetValue(newTweener, originalLen);
                tweenerField.SetValue(window, bigger);

                if (window.tabTexts != null && window.tabTexts.Length > originalLen && window.tabTexts[originalLen] != null)
                {
                    window.tabTexts[originalLen].text = TabLabel;
                    Plugin.Log.LogInfo("[模型页] 页签文字 = " + window.tabTexts[originalLen].text);
                }
                else
                {
                    Plugin.Log.LogWarning("[模型页] 页签文字对象为空，页签会显示成模板文字。");
                }

                // Removes every component whose type name is Localizer from the tab text and its
                // children, matching by name because that type is not referenced here. This keeps
                // the text as TabLabel.
                StripLocalizers(window.tabTexts[originalLen] != null ? window.tabTexts[originalLen].transform : null);

                // The index is copied into a local so the click handler captures a fixed value
                // instead of a field that changes later.
                int tabIndex = originalLen;
                clonedButton.onClick += _ => SwitchTo(window, tabIndex);

                Plugin.Log.LogInfo("[模型页] 步骤5：构建页面控件");
                UIButton revertSlot = BuildPage(newContent.transform, window, revertTemplate);

                // revertButtons grows only when it has exactly one slot per original tab. A longer
                // array just gets the slot filled, and a shorter one is left unchanged.
                if (window.revertButtons != null)
                {
                    if (window.revertButtons.Length == originalLen)
                        Array.Resize(ref window.revertButtons, newLen);
                    if (window.revertButtons.Length > originalLen)
                        window.revertButtons[originalLen] = revertSlot;
                }

                Plugin.Log.LogInfo("[模型页] 步骤6：完成");
                // Set only here, after every step has succeeded. A throw anywhere above leaves the
                // state as not installed.
                _index = originalLen;
                _installed = true;
                Plugin.Log.LogInfo($"[模型页] 已注入设置页签，索引 {_index}（原有 {originalLen} 个）。");
            }
            catch (Exception ex)
            {
                // 注入到一半抛异常：把数组全退回快照，摘掉刚建的节点，
                // 原生设置窗口保持原样，不存在「页签注入一半但内容没了」这种半成品状态。
                try
                {
                    // Puts back the original array references and destroys the clones, so the
                    // native window looks exactly as it did before.
                    window.tabButtons = prevButtons;
                    window.tabTexts = prevTexts;
                    window.revertButtons = prevRevert;
                    if (tweenerField != null && prevTweeners != null)
                        tweenerField.SetValue(window, prevTweeners);
                    if (newButton != null) UnityEngine.Object.Destroy(newButton.gameObject);
                    if (newContent != null) UnityEngine.Object.Destroy(newContent);
                }
                catch
                {
                    // 回滚本身出问题就别再折腾原生数组了，重开游戏即可
                }
                _installed = false;
                _index = -1;
                Plugin.Log.LogWarning("[模型页] 注入失败（已回滚，设置窗口不受影响）：" + ex);
            }
        }

        /// <summary>
        /// Prefers an exact child named revert-button. Otherwise it takes the first direct child
        /// whose name starts with that prefix, and returns null if there is none, in which case an
        /// empty placeholder is used.
        /// </summary>
        private static Transform FindRevertTemplate(Transform contentRoot)
        {
            if (contentRoot == null) return null;
            Transform exact = contentRoot.Find("revert-button");
            if (exact != null) return exact;
            for (int i = 0; i < contentRoot.childCount; i++)
            {
                Transform child = contentRoot.GetChild(i);
                if (child.name.StartsWith("revert-button", StringComparison.Ordinal)) return child;
            }
            return null;
        }

        private static void StripLocalizers(Transform root)
        {
            if (root == null) return;
            try
            {
                Component[] all = root.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i];
                    if (c == null) continue;
                    if (c.GetType().Name != "Localizer") continue;
                    UnityEngine.Object.Destroy(c);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[模型页] 摘除 Localizer 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Every one of the three arrays must still hold a non-null entry at _index. Unity's
        /// overloaded null check also fails for destroyed objects, so a destroyed button or content
        /// counts as not installed.
        /// </summary>
        private static bool IsInjectionAlive(UIOptionWindow window)
        {
            if (window == null || _index < 0) return false;
            var buttons = window.tabButtons;
            var texts = window.tabTexts;
            if (buttons == null || buttons.Length <= _index || buttons[_index] == null) return false;
            if (texts == null || texts.Length <= _index || texts[_index] == null) return false;
            var tweenField = typeof(UIOptionWindow).GetField(
                "tabTweeners", BindingFlags.Instance | BindingFlags.Public);
            var tweenerSlots = tweenField != null ? tweenField.GetValue(window) as Array : null;
            if (tweenerSlots == null || tweenerSlots.Length <= _index) return false;
            return tweenerSlots.GetValue(_index) != null;
        }

        /// <summary>
        /// The non-public SetTabIndex is called with the index and true. If the method cannot be
        /// found the call is skipped, but the page is still refreshed.
        /// </summary>
        private static void SwitchTo(UIOptionWindow window, int index)
        {
            try
            {
                // SetTabIndex 不是公开方法，只能走反射。
                MethodInfo setIndex = typeof(UIOptionWindow).GetMethod(
                    "SetTabIndex", BindingFlags.Instance | BindingFlags.NonPublic);
                setIndex?.Invoke(window, new object[] { index, true });
                // Not forced, so switching back to this tab keeps unsaved edits.
                RefreshFromConfig();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[模型页] 切页签失败：" + ex.Message);
            }
        }

        // ------------------------------------------------------------------ 构建页面

        /// <summary>
        /// 构建页面控件，返回隐藏的「恢复」按钮占位。
        ///
        /// 交互布局（从上到下）：
        ///   一、标题
        ///   二、左栏供应商列表 + 预设/新增；右栏 API 密钥、API 地址、模型列表与添加
        ///   三、状态行
        /// </summary>
        private static UIButton BuildPage(Transform root, UIOptionWindow window, Transform revertTemplate)
        {
            // Resolved before any text is created, because AddText, AddInput and AddButton all
            // read _font.
            _font = FontProvider.Resolve();

            // Stretches the cloned content root over its parent so the layout groups below fill
            // the whole tab area.
            RectTransform rootRect = root as RectTransform;
            if (rootRect != null)
            {
                rootRect.anchorMin = Vector2.zero;
                rootRect.anchorMax = Vector2.one;
                rootRect.pivot = new Vector2(0.5f, 0.5f);
                rootRect.offsetMin = Vector2.zero;
                rootRect.offsetMax = Vector2.zero;
            }

            VerticalLayoutGroup rootLayout = root.gameObject.AddComponent<VerticalLayoutGroup>();
            rootLayout.childControlWidth = true;
            rootLayout.childControlHeight = true;
            rootLayout.childForceExpandWidth = true;
            rootLayout.childForceExpandHeight = false;
            rootLayout.spacing = 8f;
            // Padding is 30 on the left, 24 on the right, 12 at the top and 60 at the bottom.
            rootLayout.padding = new RectOffset(30, 24, 12, 60);

            // 页面标题
            RectTransform head = UiFactory.Node("page-head", root);
            LayoutElement headLayout = head.gameObject.AddComponent<LayoutElement>();
            headLayout.preferredHeight = 32f;
            UiFactory.Stretch(AddText(head, "供应商与模型", 18, LabelColor, TextAnchor.MiddleLeft).rectTransform);

            // 两栏主体
            RectTransform body = UiFactory.Node("page-body", root);
            LayoutElement bodyLayout = body.gameObject.AddComponent<LayoutElement>();
            bodyLayout.minHeight = 260f;
            // The body takes all remaining height but never less than 260, and the status row
            // below keeps its 24.
            bodyLayout.flexibleHeight = 1f;
            HorizontalLayoutGroup bodyRow = body.gameObject.AddComponent<HorizontalLayoutGroup>();
            bodyRow.childControlWidth = true;
            bodyRow.childControlHeight = true;
            bodyRow.childForceExpandWidth = false;
            bodyRow.childForceExpandHeight = true;
            bodyRow.spacing = PageTop;
            bodyRow.childAlignment = TextAnchor.UpperLeft;

            BuildProviderPane(body, window);
            BuildEditorPane(body);

            // 状态行
            RectTransform hintRow = UiFactory.Node("hint-row", root);
            LayoutElement hintLayout = hintRow.gameObject.AddComponent<LayoutElement>();
            hintLayout.preferredHeight = 24f;
            _hint = AddText(hintRow, string.Empty, 15, HintColor, TextAnchor.MiddleLeft);
            UiFactory.Stretch(_hint.rectTransform);

            // 隐藏的「恢复」按钮占位，让 revertButtons 有对应槽位。
            UIButton revertSlot = CreateHiddenRevertSlot(root, revertTemplate);

            // 保存挂到 applyButton
            HookApplyButton(window);

            BuildCatalogPopup(root);

            // Forced so that a freshly built page always starts from the sidecar state, ignoring a
            // dirty draft left from an earlier build.
            RefreshFromConfig(force: true);
            LogTextDiagnostics("密钥输入框", _apiKeyField != null ? _apiKeyField.textComponent : null);
            return revertSlot;
        }

        private static void BuildProviderPane(RectTransform body, UIOptionWindow window)
        {
            RectTransform pane = UiFactory.Node("provider-pane", body);
            LayoutElement paneLayout = pane.gameObject.AddComponent<LayoutElement>();
            // A fixed 190-wide column. The editor column gets all the extra width.
            paneLayout.preferredWidth = 190f;
            paneLayout.flexibleWidth = 0f;
            paneLayout.flexibleHeight = 1f;
            pane.gameObject.AddComponent<Image>().color = CardBgColor;

            VerticalLayoutGroup stack = pane.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(8, 8, 8, 8);
            stack.spacing = 6f;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;

            // 标题
            RectTransform head = UiFactory.Node("provider-head", pane);
            LayoutElement headLayout = head.gameObject.AddComponent<LayoutElement>();
            headLayout.preferredHeight = 26f;
            UiFactory.Stretch(AddText(head, "供应商", 15, DimColor, TextAnchor.MiddleLeft).rectTransform);

            // 供应商列表
            _providerList = AddScrollList(pane, "provider-list", 80f);

            AddText(pane, "预设供应商", 12, DimColor, TextAnchor.MiddleLeft)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;

            RectTransform presetRow = AddRow(pane, "provider-preset-row", 28f, 0f);
            _presetCombo = CreatePresetCombo(window, presetRow);

            RectTransform addRow = AddRow(pane, "add-provider-row", 28f, 0f);
            _addProviderField = AddInput(addRow, "供应商 ID", password: false, height: 26f, preferredWidth: 0f);
            // Prefilled with the default provider ID, so the first click on + adds it.
            _addProviderField.text = DefaultProvider;
            AddButton(addRow, "+", OnAddProvider, width: 28f, height: 26f, fontSize: 16);
        }

        /// <summary>
        /// 克隆游戏自带的 UIComboBox（下拉列表、箭头全是它自带的），不自己画；
        /// 只换条目和监听。
        /// </summary>
        private static UIComboBox CreatePresetCombo(UIOptionWindow window, RectTransform parent)
        {
            // Tries the language, resolution and display-mode combo boxes in that order as the
            // template to clone. Without any of them the page still works through the ID field.
            UIComboBox top = window != null ? window.languageComp : null;
            if (top == null && window != null) top = window.resolutionComp;
            if (top == null && window != null) top = window.displayModeComp;
            if (top == null)
            {
                Plugin.Log.LogWarning("[模型页] 找不到原生下拉框模板，预设供应商只能用 ID 输入。");
                return null;
            }

            UIComboBox comp = null;
            GameObject comboGo = null;
            try
            {
                RectTransform combo = UiFactory.Node("preset-combo-host", parent);
                UiFactory.Stretch(combo);
                LayoutElement comboLayout0 = combo.gameObject.AddComponent<LayoutElement>();
                comboLayout0.flexibleWidth = 1f;
                comboLayout0.preferredHeight = 26f;
                // worldPositionStays false keeps the clone's local layout values relative to the
                // host instead of its old world position.
                comboGo = (GameObject)UnityEngine.Object.Instantiate(top.gameObject, (Transform)combo, false);
                comboGo.name = "provider-preset-combo";
                comboGo.SetActive(true);
                comp = comboGo.GetComponent<UIComboBox>();
                if (comp == null)
                {
                    UnityEngine.Object.Destroy(comboGo);
                    return null;
                }

                // 铺满我们这一格（左右撑开列宽）
                RectTransform r = comboGo.transform as RectTransform;
                if (r != null)
                {
                    r.anchorMin = new Vector2(0f, 0f);
                    r.anchorMax = new Vector2(1f, 1f);
                    r.offsetMin = Vector2.zero;
                    r.offsetMax = Vector2.zero;
                }
                // Reuses the LayoutElement the template already has, if any, and adds one only
                // when it is missing.
                LayoutElement comboLayout = comboGo.GetComponent<LayoutElement>() ?? comboGo.AddComponent<LayoutElement>();
                comboLayout.preferredHeight = 26f;
                comboLayout.flexibleWidth = 1f;

                // 只换条目和监听。
                comp.translated = true;
                // The native items are replaced by the preset names. ItemsData holds each index,
                // so itemIndex maps straight into PresetIds.
                comp.Items.Clear();
                comp.ItemsData.Clear();
                for (int i = 0; i < PresetNames.Length; i++)
                {
                    comp.Items.Add(PresetNames[i]);
                    comp.ItemsData.Add(i);
                }
                comp.UpdateItems();
                // Set before the listener is added, so the first item is selected without firing
                // OnPresetChanged.
                comp.itemIndex = 0;   // 默认第一项
                comp.onItemIndexChange.AddListener(OnPresetChanged);

                // 字体和其它 Text 同源
                if (_font != null)
                {
                    Text[] texts = comboGo.GetComponentsInChildren<Text>(true);
                    for (int i = 0; i < texts.Length; i++) texts[i].font = _font;
                }

                // 把弹出的列表定位到这一格上。
                RectTransform root3 = comboGo.transform as RectTransform;
                // The dropdown list child is found by its exact name. Anchored and pivoted at the
                // bottom with y=26, it opens upward from the top edge of the 26-high combo and is
                // 150 tall.
                RectTransform scrollBox = comboGo.transform.Find("Dropdown List ScrollBox") as RectTransform;
                if (root3 != null && scrollBox != null)
                {
                    scrollBox.anchorMin = new Vector2(0f, 0f);
                    scrollBox.anchorMax = new Vector2(1f, 0f);
                    scrollBox.pivot = new Vector2(0.5f, 0f);
                    scrollBox.sizeDelta = new Vector2(0f, 150f);
                    scrollBox.anchoredPosition = new Vector2(0f, 26f);
                }
                return comp;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[模型页] 创建预设供应商下拉框失败：" + ex.Message);
                // Any partly built clone is removed. The caller then treats the combo as absent.
                if (comboGo != null) UnityEngine.Object.Destroy(comboGo);
                return null;
            }
        }

        /// <summary>选预设 = 只把 ID 填进输入框，点 + 再添加；「自定义」清空输入框。</summary>
        private static void OnPresetChanged()
        {
            // Ignores changes made from code and out-of-range indexes.
            if (_suppressPresetEvent || _presetCombo == null) return;
            int preset = _presetCombo.itemIndex;
            if (preset < 0 || preset >= PresetIds.Length) return;

            // The custom entry clears the ID field and focuses it, because a custom provider needs
            // an ID and base URL the user types in.
            if (preset == PresetCustomIndex)   // 自定义
            {
                // 清空输入框、让用户自己填
                if (_addProviderField != null)
                {
                    _addProviderField.text = string.Empty;
                    _addProviderField.ActivateInputField();
                }
                SetEditorHint("输入自定义供应商 ID 和 API 地址，然后点 + 添加", warn: false);
                return;
            }

            // A preset only fills in its ID; the provider is added when + is clicked. If that ID
            // is already in the list it is simply selected, so no duplicate is created.
            string pid = PresetIds[preset];
            if (_addProviderField != null)
            {
                _addProviderField.text = pid;   // 填好 ID，等用户点 + 才真的加入列表
            }
            // 已经在列表里的就直接选中，别再加个一样的
            ProviderDraft existing = _providers.Find(p => p.Id == pid);
            if (existing != null)
            {
                SelectProvider(pid);
                SetEditorHint("「" + existing.Name + "」已在列表中", warn: false);
                return;
            }
            SetEditorHint("已选择 " + PresetNames[preset] + "；点 + 添加", warn: false);
        }

        private static void BuildEditorPane(RectTransform body)
        {
            RectTransform pane = UiFactory.Node("editor-pane", body);
            LayoutElement paneLayout = pane.gameObject.AddComponent<LayoutElement>();
            paneLayout.flexibleWidth = 1f;
            paneLayout.flexibleHeight = 1f;
            pane.gameObject.AddComponent<Image>().color = CardBgColor;

            VerticalLayoutGroup stack = pane.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(10, 10, 8, 8);
            stack.spacing = 6f;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;

            // 顶部：Key 指示点 + 名称 + 删除
            RectTransform head = AddRow(pane, "editor-head", 34f, 0f);
            // The dot starts in the missing color. RefreshEditor, OnApiKeyChanged and the key test
            // recolor it later.
            _keyDot = AddDot(head, KeyMissingColor);
            _editorTitle = AddText(head, string.Empty, 18, LabelColor, TextAnchor.MiddleLeft);
            _editorTitle.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            AddButton(head, "删除", OnDeleteProvider, width: 46f, height: 24f, fontSize: 14);

            // API 密钥
            RectTransform keyRow = AddRow(pane, "api-key-row", PageLeft, 0f);
            AddFixedLabel(keyRow, "API 密钥", 70f);
            _apiKeyField = AddInput(keyRow, "粘贴 API 密钥", password: true,
                height: 28f, preferredWidth: 0f);
            // Each keystroke updates the selected draft through OnApiKeyChanged. Code that writes
            // this field wraps the write in _suppressFieldEvents.
            _apiKeyField.onValueChanged.AddListener(OnApiKeyChanged);
            _testKeyButton = AddButton(keyRow, "检测", OnTestKey, width: 52f, height: 28f, fontSize: 13);
            // The label is kept so SetTestButtonBusy can switch its text between idle and busy.
            _testKeyButtonLabel = _testKeyButton != null ? _testKeyButton.GetComponentInChildren<Text>(true) : null;

            // 检测结果放在输入框下单独一行
            Text keyStatus = AddText(pane, string.Empty, 12, DimColor, TextAnchor.MiddleLeft);
            keyStatus.horizontalOverflow = HorizontalWrapMode.Wrap;
            keyStatus.verticalOverflow = VerticalWrapMode.Truncate;
            // 32 high with wrapping, so a longer error message from the sidecar fits on two lines
            // under the key field.
            keyStatus.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
            _keyTestStatus = keyStatus;

            // API 地址（留空使用默认地址）
            RectTransform urlRow = AddRow(pane, "base-url-row", PageLeft, 0f);
            AddFixedLabel(urlRow, "API 地址", 70f);
            _baseUrlField = AddInput(urlRow, "留空使用默认地址", password: false,
                height: 28f, preferredWidth: 0f);
            // Editing the URL clears the last key-test result, because that result was measured
            // against the old address.
            _baseUrlField.onValueChanged.AddListener(OnBaseUrlChanged);

            // 模型栏头
            RectTransform modelsHead = AddRow(pane, "models-head", 26f, 0f);
            // Reuses TabLabel as the models header text.
            AddText(modelsHead, TabLabel, 15, DimColor, TextAnchor.MiddleLeft)
                .gameObject.AddComponent<LayoutElement>().preferredWidth = 52f;
            _modelCount = AddText(modelsHead, string.Empty, 13, DimColor, TextAnchor.MiddleRight);
            _modelCount.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // 模型列表
            _modelList = AddScrollList(pane, "model-list", 90f);

            // 下方：模型 ID 输入框（+ 添加）+ 「获取可用模型」按钮
            RectTransform addModelRow = AddRow(pane, "add-model-row", 28f, 0f);
            // Given a fixed 300 width, so the + button and the fetch button keep their place
            // beside it.
            _addModelField = AddInput(addModelRow, "模型 ID", password: false, height: 26f, preferredWidth: 300f);
            AddButton(addModelRow, "+", OnAddModel, width: 28f, height: 26f, fontSize: 16);
            _catalogButton = AddButton(addModelRow, "获取可用模型", OnFetchModels, width: 112f, height: 26f, fontSize: 13);
            _catalogButtonLabel = _catalogButton != null ? _catalogButton.GetComponentInChildren<Text>(true) : null;

            _editorHint = AddText(pane, string.Empty, 13, DimColor, TextAnchor.MiddleLeft);
            _editorHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            _editorHint.verticalOverflow = VerticalWrapMode.Truncate;
            // 52 high with wrapping, because hints from validation and catalog results can run to
            // several lines.
            _editorHint.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
        }

        /// <summary>
        /// 在页面根下建一个居中的弹窗，显示 API 返回的可用模型。
        /// </summary>
        private static void BuildCatalogPopup(Transform root)
        {
            RectTransform popup = UiFactory.Node("model-catalog-popup", root);
            popup.anchorMin = new Vector2(0.5f, 0.5f);
            popup.anchorMax = new Vector2(0.5f, 0.5f);
            popup.pivot = new Vector2(0.5f, 0.5f);
            popup.sizeDelta = new Vector2(640f, 480f);
            popup.anchoredPosition = Vector2.zero;
            // ignoreLayout takes the popup out of the root's VerticalLayoutGroup, so its centered
            // 640x480 anchoring is kept.
            popup.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            popup.gameObject.AddComponent<Image>().color = new Color(0.055f, 0.09f, 0.13f, 0.985f);
            _catalogPopup = popup;

            // 标题栏 + 关闭按钮
            RectTransform head = UiFactory.Node("catalog-head", popup);
            head.anchorMin = new Vector2(0f, 1f);
            head.anchorMax = new Vector2(1f, 1f);
            head.pivot = new Vector2(0.5f, 1f);
            head.anchoredPosition = new Vector2(0f, -12f);
            // A width delta of -32 leaves 16 on each side. The bar is 38 high and sits 12 below
            // the popup's top edge.
            head.sizeDelta = new Vector2(-32f, 38f);
            HorizontalLayoutGroup headRow = head.gameObject.AddComponent<HorizontalLayoutGroup>();
            headRow.padding = new RectOffset(16, 16, 0, 0);
            headRow.spacing = 8f;
            headRow.childControlWidth = true;
            headRow.childControlHeight = true;
            headRow.childForceExpandWidth = false;
            headRow.childForceExpandHeight = false;
            headRow.childAlignment = TextAnchor.MiddleLeft;

            _catalogTitle = AddText(head, "可用模型", 18, LabelColor, TextAnchor.MiddleLeft);
            _catalogTitle.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            AddButton(head, "×", () =>
            {
                if (_catalogPopup != null) _catalogPopup.gameObject.SetActive(false);
            }, width: 32f, height: 32f, fontSize: 18);

            // 列表区（撑满中间）
            _catalogList = AddScrollList(popup, "catalog-list", 240f);
            // AddScrollList returns the content node. Its parent is the viewport and the
            // viewport's parent is the scroll root, which is stretched to fill the popup, leaving
            // 52 at the bottom for the hint and 60 at the top for the title bar.
            RectTransform listWrap = _catalogList != null ? _catalogList.parent.parent as RectTransform : null;
            if (listWrap != null)
            {
                listWrap.anchorMin = new Vector2(0f, 0f);
                listWrap.anchorMax = new Vector2(1f, 1f);
                listWrap.offsetMin = new Vector2(16f, 52f);
                listWrap.offsetMax = new Vector2(-16f, -60f);
            }

            // 底部提示
            RectTransform hintRow = UiFactory.Node("catalog-hint-row", popup);
            hintRow.anchorMin = new Vector2(0f, 0f);
            hintRow.anchorMax = new Vector2(1f, 0f);
            hintRow.pivot = new Vector2(0.5f, 0f);
            hintRow.anchoredPosition = new Vector2(0f, PageTop);
            hintRow.sizeDelta = new Vector2(-32f, PageLeft);
            _catalogHint = AddText(hintRow, string.Empty, 13, HintColor, TextAnchor.MiddleLeft);
            UiFactory.Stretch(_catalogHint.rectTransform, left: 16f, right: 16f);

            // Hidden until ShowCatalog shows it. The close button only hides it, so the same popup
            // is reused.
            popup.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------ 获取可用模型

        private static void OnFetchModels()
        {
            // Only one catalog request at a time. The flag stays set until the reply or the
            // timeout clears it.
            if (_catalogPending) return;
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return;

            if (_client == null || _client.State != ConnectionState.Ready)
            {
                SetEditorHint("连接 sidecar 后才能获取可用模型", warn: true);
                return;
            }
            // 未知供应商必须先由用户填写 API 地址，否则没有查询入口。
            if (!IsKnownProvider(draft.Id)
                && string.IsNullOrEmpty(draft.BaseUrl == null ? string.Empty : draft.BaseUrl.Trim()))
            {
                SetEditorHint("未知供应商需要先填写 API 地址，才能获取模型列表", warn: true);
                return;
            }

            // Empty URL and key strings are sent as null. When the key field is empty, the sidecar
            // gets no key from this call.
            string id = _client.SendModelCatalog(
                draft.Id,
                string.IsNullOrEmpty(draft.BaseUrl) ? null : draft.BaseUrl.Trim(),
                string.IsNullOrEmpty(draft.ApiKey) ? null : draft.ApiKey.Trim());
            // An empty request ID means nothing was sent. No pending state is set, so the button
            // stays usable.
            if (string.IsNullOrEmpty(id))
            {
                // 没发出去：别当作「请求中」挂着
                SetEditorHint("连接未就绪，暂时无法获取模型列表", warn: true);
                return;
            }

            // The ID is stored so that OnClientReceived accepts only this reply. Any leftover
            // result is cleared before the pending flag is raised.
            _catalogProviderId = draft.Id;
            _catalogRequestId = id;
            _catalogResult = null;
            _catalogPending = true;
            _catalogRequestedAt = Time.realtimeSinceStartup;
            SetCatalogButtonBusy(true);
            SetEditorHint("正在获取「" + draft.Name + "」的可用模型…", warn: false);
        }

        /// <summary>收到 model.catalog / provider.test 帧，在网络线程。只挑自己发过的那一个。</summary>
        private static void OnClientReceived(string type, JsonValue payload, string replyTo)
        {
            // Runs on the network thread and only writes the volatile fields. All UI work is left
            // to the Consume methods on the main thread.
            if (type == "model.catalog")
            {
                // A reply whose replyTo does not match the latest request ID, such as one for an
                // older request, is ignored.
                if (string.IsNullOrEmpty(replyTo) || replyTo != _catalogRequestId) return;
                // The result is stored before the pending flag is cleared, so when the main thread
                // sees pending false the result is already in place.
                _catalogResult = ModelCatalogResult.Parse(payload);
                _catalogPending = false;
                return;
            }
            if (type == "provider.test")
            {
                if (string.IsNullOrEmpty(replyTo) || replyTo != _testKeyRequestId) return;
                _testKeyResult = ProviderTestResult.Parse(payload);
                _testKeyPending = false;
            }
        }

        private static void ConsumeCatalogResult()
        {
            // 请求超过 20s 没回，也要把按钮复位，否则页面会永久锁住
            if (_catalogPending && Time.realtimeSinceStartup - _catalogRequestedAt > 20f)
            {
                _catalogPending = false;
                SetCatalogButtonBusy(false);
                SetEditorHint("获取可用模型超时，请检查 sidecar/网络后重试", warn: true);
                return;
            }
            // Read once into a local and then cleared, so each result is handled exactly once.
            ModelCatalogResult result = _catalogResult;
            if (result == null) return;
            _catalogResult = null;
            SetCatalogButtonBusy(false);

            // 用户在请求过程中换了供应商 → 切回发请求的那个；它已被删除就丢弃结果
            if (SelectedDraft == null || SelectedDraft.Id != _catalogProviderId)
            {
                ProviderDraft owner = _providers.Find(p => p.Id == _catalogProviderId);
                if (owner == null) return;
                SelectProvider(owner.Id);
            }

            // The popup opens on failure too, showing the error text in place of the list.
            ShowCatalog(result);
            if (!string.IsNullOrEmpty(result.Error))
            {
                SetEditorHint("获取可用模型失败：" + result.Error + "；可在「模型 ID」手动填写后点 +", warn: true);
                return;
            }

            // sidecar 补全了 API 地址时，回填到当前供应商
            string adopted = ApplyResolvedBaseUrl(result.ResolvedBaseUrl);
            SetEditorHint(adopted != null
                    ? "已获取 " + result.Models.Count + " 个可用模型；API 地址已补全为 " + adopted
                    : "已获取 " + result.Models.Count + " 个可用模型；点「+ 添加」加入当前供应商",
                warn: false);
        }

        // ------------------------------------------------------------------ Key 检测

        private static void OnTestKey()
        {
            if (_testKeyPending) return;
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return;

            if (_client == null || _client.State != ConnectionState.Ready)
            {
                SetKeyTestStatus("连接 sidecar 后才能检测 Key", warn: true);
                return;
            }
            // A test is allowed with an empty field when the sidecar already stores a key. In that
            // case no key is sent and the stored one is tested.
            if (string.IsNullOrEmpty(draft.ApiKey) && !draft.HasKey)
            {
                SetKeyTestStatus("先填写 API Key", warn: true);
                return;
            }
            if (!IsKnownProvider(draft.Id)
                && string.IsNullOrEmpty(draft.BaseUrl == null ? string.Empty : draft.BaseUrl.Trim()))
            {
                SetKeyTestStatus("未知供应商需要先填写 API 地址", warn: true);
                return;
            }

            string id = _client.SendProviderTest(
                draft.Id,
                string.IsNullOrEmpty(draft.BaseUrl) ? null : draft.BaseUrl.Trim(),
                string.IsNullOrEmpty(draft.ApiKey) ? null : draft.ApiKey.Trim());
            if (string.IsNullOrEmpty(id))
            {
                SetKeyTestStatus("连接未就绪，暂时无法检测", warn: true);
                return;
            }

            _testKeyProviderId = draft.Id;
            _testKeyRequestId = id;
            _testKeyResult = null;
            _testKeyPending = true;
            _testKeyRequestedAt = Time.realtimeSinceStartup;
            SetTestButtonBusy(true);
            SetKeyTestStatus("正在检测 Key…", warn: false);
        }

        /// <summary>
        /// Follows the same timeout, take-once and switch-back-to-owner steps as
        /// ConsumeCatalogResult, but writes to the key status line.
        /// </summary>
        private static void ConsumeTestKeyResult()
        {
            if (_testKeyPending && Time.realtimeSinceStartup - _testKeyRequestedAt > 20f)
            {
                _testKeyPending = false;
                SetTestButtonBusy(false);
                SetKeyTestStatus("检测超时，请检查网络后重试", warn: true);
                return;
            }
            ProviderTestResult result = _testKeyResult;
            if (result == null) return;
            _testKeyResult = null;
            SetTestButtonBusy(false);

            if (SelectedDraft == null || SelectedDraft.Id != _testKeyProviderId)
            {
                ProviderDraft owner = _providers.Find(p => p.Id == _testKeyProviderId);
                if (owner == null) return;
                SelectProvider(owner.Id);
            }

            // On success the resolved URL is adopted without a hint and the latency is shown, with
            // negative values clamped to 0. The dot keeps the test's color until the next
            // RefreshEditor.
            if (result.Ok)
            {
                ApplyResolvedBaseUrl(result.ResolvedBaseUrl);
                SetKeyTestStatus("Key 可用 · " + Mathf.Max(0, result.LatencyMs) + " ms", warn: false);
                if (_keyDot != null) _keyDot.color = KeyOkColor;
            }
            else
            {
                SetKeyTestStatus(string.IsNullOrEmpty(result.Message) ? "检测失败" : result.Message,
                    warn: true);
                if (_keyDot != null) _keyDot.color = KeyMissingColor;
            }
        }

        /// <summary>sidecar 补全了供应商的 API 地址时，回填到当前供应商的 BaseUrl。返回实际采用的地址（没采用为 null）。</summary>
        private static string ApplyResolvedBaseUrl(string resolved)
        {
            // Returns null, changing nothing, when the sidecar gave no URL or there is no draft.
            if (string.IsNullOrEmpty(resolved)) return null;
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return null;
            // 用户正在编辑地址时别抢焦点
            if (_baseUrlField != null && _baseUrlField.isFocused) return null;
            // Trailing slashes and letter case are ignored, so a draft value ending in "/" and the
            // same resolved value without it count as equal and nothing changes.
            if (string.Equals((draft.BaseUrl ?? string.Empty).Trim().TrimEnd('/'), resolved.TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            draft.BaseUrl = resolved;
            _dirty = true;   // 标记为需要保存：随下一次「应用设置」一并提交
            if (_baseUrlField != null)
            {
                // The field is written with events suppressed. The draft has already been updated
                // directly above.
                _suppressFieldEvents = true;
                try { _baseUrlField.text = resolved; } finally { _suppressFieldEvents = false; }
            }
            return resolved;
        }

        /// <summary>
        /// While busy the button is not interactable, which together with the pending flag blocks a
        /// second test.
        /// </summary>
        private static void SetTestButtonBusy(bool busy)
        {
            if (_testKeyButton != null) _testKeyButton.interactable = !busy;
            if (_testKeyButtonLabel != null) _testKeyButtonLabel.text = busy ? "检测中…" : "检测";
        }

        private static void SetKeyTestStatus(string text, bool warn)
        {
            if (_keyTestStatus == null) return;
            _keyTestStatus.text = text ?? string.Empty;
            _keyTestStatus.color = warn ? HintWarnColor : HintOkColor;
        }

        private static void SetCatalogButtonBusy(bool busy)
        {
            if (_catalogButton != null) _catalogButton.interactable = !busy;
            if (_catalogButtonLabel != null) _catalogButtonLabel.text = busy ? "获取中…" : "获取可用模型";
        }

        private static void ShowCatalog(ModelCatalogResult result)
        {
            if (_catalogPopup == null || result == null) return;
            // Models with a null entry or an empty ID are dropped before any row is drawn.
            _catalogModels.Clear();
            foreach (ModelInfo model in result.Models)
            {
                if (model != null && !string.IsNullOrEmpty(model.Id)) _catalogModels.Add(model);
            }

            // The title names the provider the request was for. It falls back to the selected
            // draft, or to the provider ID from the result when no draft is left.
            ProviderDraft draft = _providers.Find(p => p.Id == _catalogProviderId) ?? SelectedDraft;
            _catalogTitle.text = "可用模型 · " + (draft == null ? (result.Provider ?? string.Empty) : draft.Name);
            _catalogPopup.gameObject.SetActive(true);
            // Moved to the last sibling position so it is drawn above the page controls.
            _catalogPopup.SetAsLastSibling();

            // On error the list is emptied and the hint shows the error in the warning color.
            if (!string.IsNullOrEmpty(result.Error))
            {
                ClearChildren(_catalogList);
                _catalogHint.text = result.Error;
                _catalogHint.color = HintWarnColor;
                return;
            }
            _catalogHint.color = HintColor;
            _catalogHint.text = _catalogModels.Count == 0
                ? "没有获取到模型，检查 API 地址/密钥后重试"
                : "共 " + _catalogModels.Count + " 个 · 点击「+ 添加」加入当前供应商";
            RebuildCatalogRows();
        }

        private static void RebuildCatalogRows()
        {
            if (_catalogList == null) return;
            ClearChildren(_catalogList);

            // Rows are compared with the owning provider's models, so the "already added" state
            // follows that provider even while another one is selected.
            ProviderDraft draft = _providers.Find(p => p.Id == _catalogProviderId) ?? SelectedDraft;
            if (_catalogModels.Count == 0)
            {
                AddText(_catalogList, "没有可用模型", 14, DimColor, TextAnchor.MiddleLeft)
                    .gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;
                return;
            }

            foreach (ModelInfo model in _catalogModels)
            {
                // Copied into a local so each row's click handler captures its own model.
                ModelInfo item = model;
                RectTransform row = AddRow(_catalogList, "catalog-row", PageLeft, 4f);

                // Shows just the ID when the name is empty or equal to the ID, otherwise "name ·
                // ID".
                Text label = AddText(row, string.IsNullOrEmpty(item.Name) || item.Name == item.Id ? item.Id : item.Name + "  ·  " + item.Id,
                    14, LabelColor, TextAnchor.MiddleLeft);
                label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Truncate;

                // Models already in the draft get a label in place of the add button. Rows are
                // redrawn after each add, so a button changes into the label.
                if (draft != null && draft.Models.Exists(m => m.Id == item.Id))
                {
                    AddText(row, "已添加", 12, DimColor, TextAnchor.MiddleRight)
                        .gameObject.AddComponent<LayoutElement>().preferredWidth = 52f;
                }
                else
                {
                    AddButton(row, "+ 添加", () => AddCatalogModel(item), width: 64f, height: 24f, fontSize: 13);
                }
            }
        }

        /// <summary>
        /// Adds to the catalog's owning provider first and does nothing if that ID is already
        /// there. The provider list is redrawn because it shows a model count.
        /// </summary>
        private static void AddCatalogModel(ModelInfo model)
        {
            if (model == null || string.IsNullOrEmpty(model.Id)) return;
            ProviderDraft draft = _providers.Find(p => p.Id == _catalogProviderId) ?? SelectedDraft;
            if (draft == null) return;
            if (draft.Models.Exists(m => m.Id == model.Id)) return;   // 已经有了：什么都不做

            draft.Models.Add(new ModelDraft { Id = model.Id, Name = model.Name });
            _dirty = true;
            RebuildProviderList();
            // The model list is redrawn only when the changed provider is the one shown in the
            // editor.
            if (SelectedDraft != null && SelectedDraft.Id == draft.Id) RebuildModelList();
            RebuildCatalogRows();
            SetEditorHint("已添加「" + (string.IsNullOrEmpty(model.Name) ? model.Id : model.Name)
                    + "」；点「应用设置」保存", warn: false);
        }

        /// <summary>只读标签，固定宽度（对齐输入框左边）。</summary>
        private static void AddFixedLabel(Transform parent, string text, float width)
        {
            // Both preferred and minimum width are set, so the layout cannot shrink the label and
            // the input fields in the rows stay aligned.
            Text label = AddText(parent, text, 15, LabelColor, TextAnchor.MiddleLeft);
            LayoutElement l = label.gameObject.AddComponent<LayoutElement>();
            l.preferredWidth = width;
            l.minWidth = width;
        }

        private static Text AddText(Transform parent, string text, int size, Color color, TextAnchor align)
        {
            RectTransform rect = UiFactory.Node("text", parent);
            Text t = UiFactory.AddLabel(rect, _font, size, color, align);
            t.text = text;
            // Rich text is off, so a name containing angle brackets is shown literally.
            // raycastTarget is off, so clicks reach the row or button underneath.
            t.supportRichText = false;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>水平一行（按钮、行）。</summary>
        private static RectTransform AddRow(Transform parent, string name, float height, float pad)
        {
            // Fixed height, because both preferred and minimum height are set. Children keep their
            // own widths and are centered vertically from the left.
            RectTransform row = UiFactory.Node(name, parent);
            LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            HorizontalLayoutGroup group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset((int)pad, (int)pad, 0, 0);
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.MiddleLeft;
            return row;
        }

        /// <summary>带滚动的列表容器（供应商/模型共用）。</summary>
        private static RectTransform AddScrollList(Transform parent, string name, float minHeight)
        {
            // Returns the inner content node rather than the scroll root. Callers add rows and
            // clear children on what is returned.
            RectTransform scroll = UiFactory.Node(name, parent);
            LayoutElement eLayout = scroll.gameObject.AddComponent<LayoutElement>();
            eLayout.flexibleHeight = 1f;
            eLayout.minHeight = minHeight;
            Image sBg = scroll.gameObject.AddComponent<Image>();
            sBg.color = new Color(0f, 0f, 0f, 0.12f);
            sBg.raycastTarget = true;
            ScrollRect sRect = scroll.gameObject.AddComponent<ScrollRect>();
            sRect.horizontal = false;
            sRect.vertical = true;
            sRect.movementType = ScrollRect.MovementType.Clamped;
            sRect.scrollSensitivity = 25f;
            sRect.inertia = true;

            RectTransform viewport = UiFactory.Node("viewport", scroll);
            UiFactory.Stretch(viewport, 2f, 2f, 2f, 2f);
            // A fully transparent image still receives raycasts, so dragging or scrolling over
            // empty space in the list works.
            Image vImg = viewport.gameObject.AddComponent<Image>();
            vImg.color = new Color(0f, 0f, 0f, 0f);
            vImg.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            RectTransform content = UiFactory.Node("content", viewport);
            // Anchored to the top and resized by the ContentSizeFitter to the rows' preferred
            // height, so the ScrollRect can scroll once the rows are taller than the viewport.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup cStack = content.gameObject.AddComponent<VerticalLayoutGroup>();
            cStack.padding = new RectOffset(2, 2, 2, 2);
            cStack.spacing = 2f;
            cStack.childControlWidth = true;
            cStack.childControlHeight = true;
            cStack.childForceExpandWidth = true;
            cStack.childForceExpandHeight = false;
            ContentSizeFitter fit = content.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            sRect.viewport = viewport;
            sRect.content = content;
            return content;
        }

        /// <summary>Key 状态指示点。</summary>
        private static Image AddDot(Transform parent, Color color)
        {
            var dot = UiFactory.Node("key-dot", parent).gameObject;
            LayoutElement dLayout = dot.AddComponent<LayoutElement>();
            dLayout.preferredWidth = 8f;
            dLayout.minWidth = 8f;
            dLayout.preferredHeight = 8f;
            dLayout.minHeight = 8f;
            Image dImg = dot.AddComponent<Image>();
            dImg.color = color;
            dImg.raycastTarget = false;
            return dImg;
        }

        /// <summary>
        /// 单行输入框：Image 底 + 左对齐 Text + Placeholder，纯 UGUI。
        ///
        /// preferredWidth &gt; 0 时给固定宽度；=0 时带 flexibleWidth 撑开。
        /// </summary>
        private static InputField AddInput(Transform parent, string placeholder, bool password,
            float height, float preferredWidth)
        {
            RectTransform root = UiFactory.Node("input", parent);
            LayoutElement layout = root.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            if (preferredWidth > 0f)
            {
                layout.preferredWidth = preferredWidth;
                layout.minWidth = preferredWidth;
            }
            else
            {
                layout.flexibleWidth = 1f;
            }

            Image bg = root.gameObject.AddComponent<Image>();
            bg.color = ControlBgColor;
            bg.raycastTarget = true;
            // Clips text that runs past the field's 8-unit inner margins.
            root.gameObject.AddComponent<RectMask2D>();

            // 文本区（左右各留 8px）
            RectTransform textRect = UiFactory.Node("text", root);
            UiFactory.Stretch(textRect, left: 8f, right: 8f);
            Text text = textRect.gameObject.AddComponent<Text>();
            text.font = _font;
            text.fontSize = 15;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;

            // Placeholder
            RectTransform phRect = UiFactory.Node("placeholder", root);
            UiFactory.Stretch(phRect, left: 8f, right: 8f);
            Text ph = phRect.gameObject.AddComponent<Text>();
            ph.font = _font;
            ph.fontSize = 15;
            ph.color = PlaceholderColor;
            ph.alignment = TextAnchor.MiddleLeft;
            ph.horizontalOverflow = HorizontalWrapMode.Overflow;
            ph.verticalOverflow = VerticalWrapMode.Truncate;
            ph.text = placeholder;

            InputField field = root.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            field.placeholder = ph;
            // targetGraphic 指向底框本身。
            field.targetGraphic = bg;
            field.lineType = InputField.LineType.SingleLine;
            if (password)
            {
                // Password content type shows a bullet for each character, so the typed key is not
                // shown on screen.
                field.contentType = InputField.ContentType.Password;
                field.asteriskChar = '•';
            }
            return field;
        }

        /// <summary>
        /// 小按钮：Image 底 + Button + Text。
        ///
        /// 文字 raycastTarget=false，点文字也命中按钮。
        /// </summary>
        private static Button AddButton(Transform parent, string label, Action action,
            float width, float height, int fontSize)
        {
            RectTransform root = UiFactory.Node("button", parent);
            LayoutElement layout = root.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.minWidth = width;
            layout.preferredHeight = height;
            layout.minHeight = height;

            Image bg = root.gameObject.AddComponent<Image>();
            // 深色半透明底，明显区别于背景；不是亮白色，避免像文字
            bg.color = new Color(0f, 0f, 0f, 0.38f);

            Button btn = root.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = btn.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.84f, 0.9f, 1f, 1f);
            colors.pressedColor = new Color(0.68f, 0.78f, 0.95f, 1f);
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.4f);
            btn.colors = colors;
            Navigation nav = btn.navigation;
            // Navigation is disabled so keyboard or gamepad input cannot move selection onto these
            // buttons.
            nav.mode = Navigation.Mode.None;
            btn.navigation = nav;

            RectTransform labelRect = UiFactory.Node("label", root);
            UiFactory.Stretch(labelRect, left: 2f, right: 2f);
            Text labelText = UiFactory.AddLabel(labelRect, _font, fontSize, Color.white, TextAnchor.MiddleCenter);
            labelText.text = label;
            labelText.supportRichText = false;
            labelText.raycastTarget = false;

            // The action is wrapped in a lambda so any Action, including closures, can be attached
            // to the UnityEvent.
            btn.onClick.AddListener(() => action());
            return btn;
        }

        /// <summary>
        /// 清理内容区子项
        ///
        /// Destroy 不是立刻销毁，先 SetActive(false) 让它脱离布局和 Canvas，
        /// 再销毁。
        /// </summary>
        private static void ClearChildren(RectTransform parent)
        {
            if (parent == null) return;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var go = parent.GetChild(i).gameObject;
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>输出 Text 组件关键属性，定位文本渲染问题。</summary>
        private static void LogTextDiagnostics(string name, Text text)
        {
            if (text == null)
            {
                Plugin.Log.LogWarning("[模型页] " + name + " 的 Text = null");
                return;
            }
            try
            {
                var f = text.font;
                var m = text.material;
                var tex = text.mainTexture;
                Plugin.Log.LogInfo("[模型页] " + name + "：" +
                    "font=" + (f != null ? f.name : "null") + " " +
                    "size=" + text.fontSize + " color=" + ColorUtility.ToHtmlStringRGBA(text.color) + " " +
                    "mat=" + (m != null ? m.name : "null") + " " +
                    "tex=" + (tex != null ? tex.name : "null") + " " +
                    "meshGen=" + text.useMeshGenerator + " " +
                    string.Format("preferred={0:0}x{1:0} ", text.preferredWidth, text.preferredHeight) +
                    string.Format("rect={0:0}x{1:0} ", text.rectTransform.rect.width, text.rectTransform.rect.height) +
                    "enabled=" + text.enabled + " active=" + text.gameObject.activeInHierarchy);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[模型页] " + name + " 诊断失败：" + ex.Message); }
        }

        // ------------------------------------------------------------------ 保存（挂原生「应用设置」按钮）

        /// <summary>
        /// 把保存挂到原生「应用设置」按钮的 onClick 上。同一个窗口只挂一次。
        /// </summary>
        private static void HookApplyButton(UIOptionWindow window)
        {
            // An exception here is logged and leaves the flag false, so the next install on this
            // window tries again.
            if (_applyHooked && _applyHookedWindow == window) return;
            try
            {
                FieldInfo f = typeof(UIOptionWindow).GetField(
                    "applyButton", BindingFlags.Instance | BindingFlags.Public);
                // applyButton is read through reflection as a public instance field and cast to
                // UIButton.
                UIButton applyButton = f != null ? f.GetValue(window) as UIButton : null;

                if (applyButton == null)
                {
                    Plugin.Log.LogWarning("[模型页] 找不到 applyButton，配置将无法保存。");
                    return;
                }
                // Save runs on every apply click. It checks for itself whether there is anything
                // it can submit.
                applyButton.onClick += _ => Save();
                _applyHooked = true;
                _applyHookedWindow = window;
                Plugin.Log.LogInfo("[模型页] 已把配置保存挂到「应用设置」上。");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[模型页] 挂接 applyButton 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 克隆原生「恢复」按钮作为隐藏占位（不可交互、不参与布局），
        /// 填进 revertButtons 对应的槽位；原生页签里没有模板时用空 UIButton 占位。
        /// </summary>
        private static UIButton CreateHiddenRevertSlot(Transform root, Transform template)
        {
            if (template == null)
            {
                Plugin.Log.LogWarning("[模型页] 原生页签里没有 revert-button，用空 UIButton 占位。");
                // Without a template, an inactive empty object with a bare UIButton fills the
                // revertButtons slot.
                GameObject emptyGo = new GameObject("revert-slot-hidden", typeof(RectTransform));
                emptyGo.transform.SetParent(root, worldPositionStays: false);
                emptyGo.SetActive(false);
                return emptyGo.AddComponent<UIButton>();
            }

            Transform clone = UnityEngine.Object.Instantiate(template, root, false);
            clone.name = "revert-slot-hidden";
            LayoutElement layout = clone.GetComponent<LayoutElement>();
            if (layout == null) layout = clone.gameObject.AddComponent<LayoutElement>();
            // ignoreLayout plus SetActive(false) keep the clone from taking space or being
            // clicked. Its inner Button is also made non-interactable.
            layout.ignoreLayout = true;
            UIButton btn = clone.GetComponent<UIButton>();
            if (btn != null && btn.button != null) btn.button.interactable = false;
            clone.gameObject.SetActive(false);
            return btn;
        }

        // ------------------------------------------------------------------ 状态

        /// <summary>page 加载/刷新时调，从 sidecar 的 ConfigState 重建本地编辑态。</summary>
        private static void RefreshFromConfig(bool force = false)
        {
            // Cleared first, so a refresh requested again while this runs is not lost.
            _refreshPending = false;
            ConfigState state = _client != null ? _client.Config : null;
            if (state == null)
            {
                // 没连上 sidecar：还是把页面骨架渲出来，方便在编辑器/离线状态下确认布局。
                if (_providers.Count == 0) SeedDefaults();
                SetHint("未连接 sidecar（编辑器预览）", ok: false);
                RebuildAll();
                return;
            }

            // 本地有未提交修改时，不要把用户刚排好的修改冲掉。
            if (_dirty && !force) return;

            _providers.Clear();
            _removed.Clear();

            // Each provider with an ID becomes a draft. The name falls back to the ID, models
            // without IDs are skipped, and model names fall back to their IDs.
            foreach (ProviderInfo info in state.Providers)
            {
                if (info == null || string.IsNullOrEmpty(info.Id)) continue;
                var draft = new ProviderDraft
                {
                    Id = info.Id,
                    Name = string.IsNullOrEmpty(info.Name) ? info.Id : info.Name,
                    HasKey = info.HasKey,
                    BaseUrl = info.BaseUrl ?? string.Empty,
                    IsActive = info.Id == state.Provider,
                };
                foreach (var m in info.Models)
                {
                    if (m == null || string.IsNullOrEmpty(m.Id)) continue;
                    draft.Models.Add(new ModelDraft
                    {
                        Id = m.Id,
                        Name = string.IsNullOrEmpty(m.Name) ? m.Id : m.Name,
                    });
                }
                _providers.Add(draft);
            }

            // sidecar 只返回过一个最小的 ConfigState 时兜底。
            if (_providers.Count == 0 && !string.IsNullOrEmpty(state.Provider))
            {
                var draft = new ProviderDraft
                {
                    Id = state.Provider,
                    Name = BuiltinName(state.Provider),
                    HasKey = state.IsReady,
                    IsActive = true,
                };
                if (!string.IsNullOrEmpty(state.Model))
                {
                    draft.Models.Add(new ModelDraft { Id = state.Model, Name = state.Model });
                }
                _providers.Add(draft);
            }
            if (_providers.Count == 0) SeedDefaults();

            _activeProvider = state.Provider ?? string.Empty;
            _activeModel = state.Model ?? string.Empty;

            // 选中项：优先保留用户当前选中；否则选当前供应商。
            bool keep = false;
            // Keeps the user's selection if that provider still exists. Otherwise the current
            // provider is selected, or the first one. Example: selected "x" is gone and current
            // "y" is present, so "y" is selected.
            foreach (var p in _providers) if (p.Id == _selectedProvider) keep = true;
            if (!keep)
            {
                _selectedProvider = _providers[0].Id;
                foreach (var p in _providers) if (p.Id == _activeProvider) _selectedProvider = p.Id;
            }
            _dirty = false;

            _suppressFieldEvents = true;
            try
            {
                // 密钥永不回传，重连/刷新必须清空输入框。
                if (_apiKeyField != null) _apiKeyField.text = string.Empty;
            }
            finally { _suppressFieldEvents = false; }

            RebuildAll();
            SetHint(state.IsReady
                ? "已连接 sidecar · " + _providers.Count + " 个供应商"
                : string.IsNullOrEmpty(state.Message) ? "尚未配置 API 密钥" : state.Message,
                ok: state.IsReady);
        }

        /// <summary>
        /// Seeds a default provider if the list is empty, then redraws both lists and reloads the
        /// editor fields from the selected draft.
        /// </summary>
        private static void RebuildAll()
        {
            if (_providers.Count == 0) SeedDefaults();
            RebuildProviderList();
            RebuildModelList();
            RefreshEditor(resetInputs: true);
        }

        private static void RebuildProviderList()
        {
            ClearChildren(_providerList);
            if (_providers.Count == 0)
            {
                Text empty = AddText(_providerList, "还没有供应商", 14, DimColor, TextAnchor.MiddleLeft);
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;
                return;
            }

            foreach (ProviderDraft provider in _providers)
            {
                // Copied into a local so the row's click handler selects this provider and not the
                // last one in the loop.
                ProviderDraft draft = provider;
                bool selected = draft.Id == _selectedProvider;

                RectTransform row = AddRow(_providerList, "provider-" + draft.Id, PageLeft, 6f);
                Image rowBg = row.gameObject.AddComponent<Image>();
                rowBg.color = selected ? RowSelectedColor : RowBgColor;
                rowBg.raycastTarget = true;

                Button rowButton = row.gameObject.AddComponent<Button>();
                rowButton.targetGraphic = rowBg;
                rowButton.transition = Selectable.Transition.ColorTint;
                ColorBlock colors = rowButton.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(0.88f, 0.93f, 1f, 1f);
                colors.pressedColor = new Color(0.72f, 0.82f, 0.96f, 1f);
                rowButton.colors = colors;
                Navigation nav = rowButton.navigation;
                nav.mode = Navigation.Mode.None;
                rowButton.navigation = nav;
                rowButton.onClick.AddListener(() => SelectProvider(draft.Id));

                // The dot is green for a stored key or a key typed in this session.
                bool hasKey = draft.HasKey || !string.IsNullOrEmpty(draft.ApiKey);
                AddDot(row, hasKey ? KeyOkColor : KeyMissingColor);

                Text name = AddText(row, draft.Name, 15, selected ? Color.white : LabelColor, TextAnchor.MiddleLeft);
                name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                name.verticalOverflow = VerticalWrapMode.Truncate;

                // The model count shown at the right of each provider row.
                Text count = AddText(row, draft.Models.Count.ToString(), 12, DimColor, TextAnchor.MiddleRight);
                count.gameObject.AddComponent<LayoutElement>().preferredWidth = 18f;
            }
        }

        private static void RebuildModelList()
        {
            ClearChildren(_modelList);
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                Text empty = AddText(_modelList, "先添加一个供应商", 14, DimColor, TextAnchor.MiddleLeft);
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;
                return;
            }

            // The empty-list message is added, and the loop below then adds no rows.
            if (draft.Models.Count == 0)
            {
                Text empty = AddText(_modelList, "还没有模型，请在下方添加", 14, DimColor, TextAnchor.MiddleLeft);
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;
            }

            foreach (ModelDraft model in draft.Models)
            {
                ModelDraft item = model;
                // A row is marked current only when both the provider and the model ID match the
                // active pair.
                bool current = draft.Id == _activeProvider && item.Id == _activeModel;

                RectTransform row = AddRow(_modelList, "model-" + item.Id, 28f, 6f);
                Image rowBg = row.gameObject.AddComponent<Image>();
                rowBg.color = current ? RowSelectedColor : RowBgColor;
                rowBg.raycastTarget = true;

                Button rowButton = row.gameObject.AddComponent<Button>();
                rowButton.targetGraphic = rowBg;
                rowButton.transition = Selectable.Transition.ColorTint;
                ColorBlock colors = rowButton.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(0.88f, 0.93f, 1f, 1f);
                colors.pressedColor = new Color(0.72f, 0.82f, 0.96f, 1f);
                rowButton.colors = colors;
                Navigation nav = rowButton.navigation;
                nav.mode = Navigation.Mode.None;
                rowButton.navigation = nav;
                // Clicking a row makes that model the active one. The × button removes it instead.
                rowButton.onClick.AddListener(() => SetActiveModel(draft.Id, item.Id));

                Text name = AddText(row, item.Name, 15,
                    current ? Color.white : LabelColor, TextAnchor.MiddleLeft);
                name.gameObject.AddComponent<LayoutElement>().preferredWidth = 320f;
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                name.verticalOverflow = VerticalWrapMode.Truncate;

                if (current)
                {
                    Text tag = AddText(row, "当前", 12, KeyOkColor, TextAnchor.MiddleRight);
                    tag.gameObject.AddComponent<LayoutElement>().preferredWidth = 28f;
                }

                AddButton(row, "×", () => RemoveModel(draft.Id, item.Id),
                    width: 22f, height: 22f, fontSize: 14);
            }

            if (_modelCount != null) _modelCount.text = draft.Models.Count + " 个";
        }

        /// <summary>把当前选中项回填到编辑区。resetInputs=false 时不动密钥输入框，地址框正在编辑时也不动。</summary>
        private static void RefreshEditor(bool resetInputs)
        {
            ProviderDraft draft = SelectedDraft;
            bool has = draft != null;

            if (_editorTitle != null) _editorTitle.text = has ? draft.Name : "没有供应商";
            if (_presetCombo != null)
            {
                // 列表里的供应商对上预设 ID 就亮对应那项，否则是「自定义」
                int idx = has ? Array.IndexOf(PresetIds, draft.Id) : 0;
                if (idx < 0) idx = PresetCustomIndex;   // 自定义
                _suppressPresetEvent = true;
                try { _presetCombo.itemIndex = idx; } finally { _suppressPresetEvent = false; }
            }

            if (_keyTestStatus != null && resetInputs)
            {
                _keyTestStatus.text = string.Empty;
                _keyTestStatus.color = DimColor;
            }

            if (_keyDot != null)
            {
                bool hasKey = has && (draft.HasKey || !string.IsNullOrEmpty(draft.ApiKey));
                _keyDot.color = hasKey ? KeyOkColor : KeyMissingColor;
            }

            if (_apiKeyField != null)
            {
                Text ph = _apiKeyField.placeholder as Text;
                if (ph != null)
                {
                    // When the sidecar already stores a key, the placeholder says a blank field
                    // leaves it unchanged.
                    ph.text = has && draft.HasKey ? "已配置，留空不修改" : "粘贴 API 密钥";
                    ph.color = PlaceholderColor;
                }
                // The key field is reloaded only on a reset, with the draft's typed key. Typing
                // therefore carries over when switching between providers until Save.
                if (resetInputs)
                {
                    _suppressFieldEvents = true;
                    try { _apiKeyField.text = has ? draft.ApiKey : string.Empty; }
                    finally { _suppressFieldEvents = false; }
                }
            }

            // The URL field is reloaded on a reset, or otherwise only when the user is not typing
            // in it.
            if (_baseUrlField != null && (resetInputs || !_baseUrlField.isFocused))
            {
                _suppressFieldEvents = true;
                try { _baseUrlField.text = has ? draft.BaseUrl : string.Empty; }
                finally { _suppressFieldEvents = false; }
            }

            if (_modelCount != null) _modelCount.text = has ? draft.Models.Count + " 个" : string.Empty;

            // The hint shows the first case that applies: no provider, no models, unsaved edits,
            // or the idle tip.
            if (_editorHint != null)
            {
                if (!has)
                {
                    _editorHint.text = "先添加一个供应商";
                    _editorHint.color = HintWarnColor;
                }
                else if (draft.Models.Count == 0)
                {
                    _editorHint.text = "至少添加一个模型，否则无法选择";
                    _editorHint.color = HintWarnColor;
                }
                else if (_dirty)
                {
                    _editorHint.text = "点「应用设置」保存修改";
                    _editorHint.color = HintColor;
                }
                else
                {
                    _editorHint.text = "点模型行设为当前模型";
                    _editorHint.color = DimColor;
                }
            }
        }

        /// <summary>
        /// Makes the given provider the one shown, then redraws both lists and reloads the editor
        /// fields from that draft.
        /// </summary>
        private static void SelectProvider(string id)
        {
            _selectedProvider = id;
            RebuildProviderList();
            RebuildModelList();
            RefreshEditor(resetInputs: true);
        }

        // ------------------------------------------------------------------ 供应商 / 模型 操作

        private static void OnAddProvider()
        {
            // IDs are trimmed and lowercased before they are checked or compared, so "OpenAI" and
            // "openai" count as the same provider.
            string id = (Trim(_addProviderField) ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrEmpty(id))
            {
                SetEditorHint("请输入供应商 ID（如 openai）", warn: true);
                return;
            }
            if (!IsValidProviderId(id))
            {
                SetEditorHint("供应商 ID 只能包含字母、数字、点、下划线和短横线", warn: true);
                return;
            }

            // An existing ID is selected instead of being added a second time.
            foreach (var existing in _providers)
            {
                if (existing.Id == id)
                {
                    SelectProvider(id);
                    SetEditorHint("这个供应商已经存在", warn: true);
                    return;
                }
            }

            var draft = new ProviderDraft
            {
                Id = id,
                Name = BuiltinName(id),
                HasKey = false,
                BaseUrl = string.Empty,
            };
            _providers.Add(draft);
            // Takes the ID out of the pending removals, so deleting and then adding the same
            // provider keeps it.
            _removed.Remove(id);
            _selectedProvider = id;
            _dirty = true;

            if (_addProviderField != null) _addProviderField.text = string.Empty;
            RebuildAll();
            SetEditorHint("已添加：填写 API 密钥，再添加至少一个模型", warn: false);
        }

        private static void OnDeleteProvider()
        {
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return;
            // At least one provider must remain, because selection and the active pair fall back
            // to the first one.
            if (_providers.Count <= 1)
            {
                SetEditorHint("至少保留一个供应商", warn: true);
                return;
            }

            _removed.Add(draft.Id);
            _providers.Remove(draft);
            // If the deleted provider was current, the first remaining provider and its first
            // model become current, or no model when it has none.
            if (_activeProvider == draft.Id)
            {
                _activeProvider = _providers[0].Id;
                _activeModel = _providers[0].Models.Count > 0 ? _providers[0].Models[0].Id : string.Empty;
            }
            _selectedProvider = _providers[0].Id;
            _dirty = true;
            RebuildAll();
            SetHint("已删除供应商，点「应用设置」生效", ok: false);
        }

        private static void OnAddModel()
        {
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return;

            string id = Trim(_addModelField);
            if (string.IsNullOrEmpty(id))
            {
                SetEditorHint("请输入模型 ID（如 gpt-4o）", warn: true);
                return;
            }
            foreach (var existing in draft.Models)
            {
                if (existing.Id == id)
                {
                    SetEditorHint("这个模型已经存在", warn: true);
                    return;
                }
            }

            draft.Models.Add(new ModelDraft { Id = id, Name = id });
            // A new model becomes the current one only when it belongs to the current provider and
            // no current model is set.
            if (draft.Id == _activeProvider && string.IsNullOrEmpty(_activeModel))
            {
                _activeModel = id;
            }
            _dirty = true;

            if (_addModelField != null) _addModelField.text = string.Empty;
            RebuildModelList();
            RefreshEditor(resetInputs: false);
            SetEditorHint("已添加模型，点模型行设为当前", warn: false);
        }

        private static void RemoveModel(string providerId, string modelId)
        {
            ProviderDraft draft = null;
            foreach (var p in _providers) if (p.Id == providerId) draft = p;
            if (draft == null) return;

            draft.Models.RemoveAll(model => model.Id == modelId);
            // Removing the current model moves "current" to the provider's first remaining model,
            // or to none.
            if (providerId == _activeProvider && modelId == _activeModel)
            {
                _activeModel = draft.Models.Count > 0 ? draft.Models[0].Id : string.Empty;
            }
            _dirty = true;
            RebuildModelList();
            RefreshEditor(resetInputs: false);
        }

        private static void SetActiveModel(string providerId, string modelId)
        {
            // Marks the provider as current in every draft, then redraws the provider list as
            // well, since the change also affects it.
            _activeProvider = providerId;
            _activeModel = modelId;
            foreach (var p in _providers) p.IsActive = p.Id == providerId;
            _dirty = true;
            RebuildProviderList();
            RebuildModelList();
            RefreshEditor(resetInputs: false);
            SetHint("当前模型已选，点「应用设置」生效", ok: false);
        }

        private static void OnApiKeyChanged(string value)
        {
            if (_suppressFieldEvents) return;
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return;
            // Runs on each keystroke and clears the last test result, because that result was for
            // a different key.
            draft.ApiKey = value ?? string.Empty;
            _dirty = true;
            if (_keyTestStatus != null)
            {
                _keyTestStatus.text = string.Empty;
                _keyTestStatus.color = DimColor;
            }
            if (_keyDot != null)
            {
                bool hasKey = draft.HasKey || !string.IsNullOrEmpty(draft.ApiKey);
                _keyDot.color = hasKey ? KeyOkColor : KeyMissingColor;
            }
        }

        private static void OnBaseUrlChanged(string value)
        {
            if (_suppressFieldEvents) return;
            ProviderDraft draft = SelectedDraft;
            if (draft == null) return;
            draft.BaseUrl = value ?? string.Empty;
            _dirty = true;
            if (_keyTestStatus != null)
            {
                _keyTestStatus.text = string.Empty;
                _keyTestStatus.color = DimColor;
            }
        }

        private static ProviderDraft SelectedDraft
        {
            get
            {
                for (int i = 0; i < _providers.Count; i++)
                    if (_providers[i].Id == _selectedProvider) return _providers[i];
                // Falls back to the first provider when the stored ID matches nothing, and returns
                // null only when the list is empty.
                return _providers.Count > 0 ? _providers[0] : null;
            }
        }

        private static void SeedDefaults()
        {
            // Does nothing when providers already exist. Otherwise it adds the default provider
            // with two models and makes the first model current.
            if (_providers.Count > 0) return;
            var draft = new ProviderDraft
            {
                Id = DefaultProvider,
                Name = "DeepSeek",
                HasKey = false,
                BaseUrl = string.Empty
            };
            draft.Models.Add(new ModelDraft { Id = DefaultModel, Name = "DeepSeek V4 Flash" });
            draft.Models.Add(new ModelDraft { Id = "deepseek-v4-pro", Name = "DeepSeek V4 Pro" });
            _providers.Add(draft);
            _selectedProvider = DefaultProvider;
            _activeProvider = DefaultProvider;
            _activeModel = DefaultModel;
        }

        private static string BuiltinName(string id)
        {
            // Matches IDs in lowercase and returns the display name for known ones. Any other ID
            // is returned unchanged, with its original casing.
            switch ((id ?? string.Empty).ToLowerInvariant())
            {
                case DefaultProvider: return "DeepSeek";
                case "openai": return "OpenAI";
                case "anthropic": return "Anthropic";
                case "google": return "Google";
                case "openrouter": return "OpenRouter";
                case "xai": return "xAI";
                case "groq": return "Groq";
                case "mistral": return "Mistral";
                case "cerebras": return "Cerebras";
                case "moonshotai": return "Moonshot";
                case "minimax": return "MiniMax";
                case "zai": return "Z.ai";
                case "together": return "Together";
                case "fireworks": return "Fireworks";
                case "nvidia": return "NVIDIA";
                case "github-copilot": return "GitHub Copilot";
                default: return id;
            }
        }

        /// <summary>是否是内置目录里的供应商。未知 id 必须用户自己填 API 地址才能用。</summary>
        private static bool IsKnownProvider(string id)
        {
            // IDs on this list may leave the base URL empty. Fetching, testing and saving all
            // require a URL for any other ID.
            switch ((id ?? string.Empty).ToLowerInvariant())
            {
                case DefaultProvider: case "cerebras": case "together":
                case "openai": case "google": case "nvidia": case "anthropic":
                case "fireworks": case "google-vertex": case "moonshotai-cn": case "zai-coding-cn":
                case "amazon-bedrock": case "github-copilot": case "openrouter": case "moonshotai":
                case "minimax-cn": case "xai": case "zai": case "groq": case "qwen": case "mistral":
                case "minimax": case "vercel-ai-gateway": case "openai-codex":
                case "azure-openai-responses": case "qwen-token-plan": case "huggingface":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsValidProviderId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            foreach (char c in id)
            {
                // Only ASCII letters, digits, dot, underscore and hyphen are allowed. For example
                // "my-llm_2" passes and "my llm" fails because of the space.
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '_' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        private static string Trim(InputField field)
        {
            // Returns null when there is no field or no text, and the trimmed text otherwise.
            if (field == null || field.text == null) return null;
            return field.text.Trim();
        }

        // ------------------------------------------------------------------ 状态栏/提交

        private static void SetHint(string text, bool ok)
        {
            if (_hint == null) return;
            _hint.text = text;
            _hint.color = ok ? HintOkColor : HintWarnColor;
        }

        private static void SetEditorHint(string text, bool warn)
        {
            if (_editorHint == null) return;
            _editorHint.text = text;
            _editorHint.color = warn ? HintWarnColor : HintColor;
        }

        /// <summary>
        /// 把页面内容提交 sidecar：
        ///   - 每个供应商一份（密钥/地址 + 模型列表）
        ///   - 已删除的供应商
        ///   - 当前供应商与模型
        /// </summary>
        private static void Save()
        {
            if (_client == null) { SetHint("sidecar 未连接", ok: false); return; }
            if (_providers.Count == 0) { SetHint("没有可保存的供应商", ok: false); return; }

            // Providers without models are checked before missing URLs. The first provider that
            // fails is selected, so the hint appears next to it, and nothing is sent.
            foreach (var p in _providers)
            {
                if (p.Models.Count <= 0)
                {
                    _selectedProvider = p.Id;
                    SelectProvider(p.Id);
                    SetEditorHint("供应商「" + p.Name + "」还没有模型，先添加至少一个", warn: true);
                    return;
                }
            }

            // 不在内置目录里的供应商必须有 API 地址。
            foreach (var p in _providers)
            {
                if (!IsKnownProvider(p.Id)
                    && string.IsNullOrEmpty((p.BaseUrl ?? string.Empty).Trim()))
                {
                    _selectedProvider = p.Id;
                    SelectProvider(p.Id);
                    SetEditorHint("未知供应商「" + p.Name + "」需要填写 API 地址", warn: true);
                    return;
                }
            }

            // Falls back to the first provider and its first model when either half of the active
            // pair is empty.
            if (string.IsNullOrEmpty(_activeProvider) || string.IsNullOrEmpty(_activeModel))
            {
                ProviderDraft first = _providers[0];
                _activeProvider = first.Id;
                _activeModel = first.Models.Count > 0 ? first.Models[0].Id : string.Empty;
            }

            // ------------------------------------------------------------------ 组 payload

            var providers = JsonValue.NewObject();
            foreach (var p in _providers)
            {
                var entry = JsonValue.NewObject();
                // A key is added only when one was typed, so a blank field sends no key. The
                // placeholder tells the user that this leaves a stored key unchanged.
                string key = p.ApiKey != null ? p.ApiKey.Trim() : string.Empty;
                if (key.Length > 0) entry.Set("apiKey", key);
                // An empty URL is sent as an explicit JSON null, and any other URL is trimmed
                // first.
                entry.Set("baseUrl", string.IsNullOrEmpty(p.BaseUrl)
                    ? JsonValue.Null : JsonValue.Of(p.BaseUrl.Trim()));
                var ms = JsonValue.NewArray();
                foreach (var m in p.Models)
                {
                    var mo = JsonValue.NewObject();
                    mo.Set("id", m.Id);
                    mo.Set("name", string.IsNullOrEmpty(m.Name) ? m.Id : m.Name);
                    ms.Add(mo);
                }
                entry.Set("models", ms);
                providers.Set(p.Id, entry);
            }
            var removed = JsonValue.NewArray();
            foreach (var r in _removed) removed.Add(r);

            // Passes only the provider map, the removed IDs and the active pair. The other
            // arguments are left null.
            string requestId = _client.SendConfigSet(null, null, null, null, null,
                providers, removed, _activeProvider, _activeModel);
            // An empty ID means nothing was sent. The drafts, typed keys and dirty flag are kept
            // so the user can apply again.
            if (string.IsNullOrEmpty(requestId))
            {
                SetHint("sidecar 未连接，配置未发送", ok: false);
                Plugin.Log.LogWarning("[模型页] 配置未发送（客户端未就绪）。");
                return;
            }

            // 提交后清空内存里的密钥，只留「已配置」标记。
            foreach (var p in _providers)
            {
                if (!string.IsNullOrEmpty(p.ApiKey)) p.HasKey = true;
                p.ApiKey = string.Empty;
            }
            _suppressFieldEvents = true;
            try { if (_apiKeyField != null) _apiKeyField.text = string.Empty; }
            finally { _suppressFieldEvents = false; }
            // Clearing the flag lets the sidecar's next ConfigChanged reload the page with the
            // confirmed state.
            _dirty = false;
            SetHint("已提交，等待 sidecar 确认…", ok: true);
            Plugin.Log.LogInfo($"[模型页] 已提交 {_providers.Count} 个供应商，当前 {_activeProvider}/{_activeModel}。");
        }
    }
}
