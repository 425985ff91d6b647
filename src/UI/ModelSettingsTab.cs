/*
 * Adds a model-configuration page to the game's own options window and keeps it in step with a
 * sidecar process reached through SidecarClient. Install uses reflection to clone the window's
 * last tab button and content node and grow the window's tab arrays; BuildPage then fills the new
 * content through SettingsPageView, binds the editor controls and hooks the native apply button to
 * Save. OnClientReceived runs when the sidecar replies and only parses payloads into volatile
 * fields, matched against stored request ids. Watch (every 30 frames) and Tick (every frame) pick
 * those results up while the window is open. Provider and model edits stay in local ProviderDraft
 * lists, marked dirty, until Save sends them all in one config.set message; RefreshFromConfig
 * rebuilds the drafts from the client's config unless unsaved edits exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Common.Transport;
using DallaTor.Core;
using DallaTor.Game;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// AI 模型配置页签：克隆游戏原生设置窗口的页签，注入一页设置面板。<br/>
    /// 左侧是供应商列表——每一个供应商下面独立地添加 / 删除 / 选用自己的模型；
    /// 可从 sidecar 拉取选中供应商的模型目录，把其中的模型加入列表。<br/>
    /// 右侧编辑器：选中供应商的显示名、API 密钥、API URL、模型列表，
    /// 以及「测试密钥是否可用」。<br/>
    /// 配置提交只能通过设置窗口原本的「应用设置」按钮。
    /// </summary>
    internal static class ModelSettingsTab
    {
        /// <summary>
        /// Fallback distance between tab buttons when it cannot be measured from the last two
        /// existing buttons; it is also the per-tab width used for the slider position written to
        /// the log.
        /// </summary>
        private const float TabWidth = 160f;
        /// <summary>
        /// Seeded as the only provider when nothing else exists, pre-filled in the add-provider
        /// field, and counted as a known provider by IsKnownProvider.
        /// </summary>
        private const string DefaultProvider = "deepseek";
        private const string DefaultModel = "deepseek-v4-flash";
        /// <summary>
        /// ItemsData value of the combo's first "custom" entry; every preset entry stores its index
        /// in _presetProviders, which is 0 or more, so -1 cannot collide with a preset.
        /// </summary>
        private const int CustomPresetData = -1;

        // ---------------- 注入 ----------------

        private static int _index = -1;
        /// <summary>
        /// _index is the position of the injected tab inside the window's arrays. _installed marks
        /// a finished injection. Both are cleared together at the start of Install and again on
        /// rollback, so a half-done injection is never treated as live.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Apply-button hook guard, keyed to the window instance that was hooked, so a replacement
        /// window gets its own hook instead of being skipped.
        /// </summary>
        private static bool _applyHooked;
        private static UIOptionWindow _applyHookedWindow;
        private static SidecarClient _client;
        /// <summary>
        /// Local drafts of every provider shown in the left list; edits change only these objects
        /// until Save serialises them.
        /// </summary>
        private static readonly List<ProviderDraft> _providers = new List<ProviderDraft>();
        /// <summary>
        /// Ids deleted since the last refresh; Save sends them as removeProviders. Re-adding an id
        /// takes it out again, and RefreshFromConfig clears the set when it rebuilds from config.
        /// </summary>
        private static readonly HashSet<string> _removed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// _selectedProvider is the provider open in the editor. _activeProvider/_activeModel are
        /// the pair the sidecar should use; they can differ, for example when editing one provider
        /// while another stays active.
        /// </summary>
        private static string _selectedProvider = string.Empty;
        private static string _activeProvider = string.Empty;
        private static string _activeModel = string.Empty;
        /// <summary>
        /// Set by every local edit. While true, non-forced RefreshFromConfig calls return early so
        /// incoming config does not overwrite unsaved work. Save and a full refresh clear it.
        /// </summary>
        private static bool _dirty;

        /// <summary>主线程已接过来的工具目录。</summary>
        private static volatile List<ToolCatalogEntryInfo> _toolCatalog = new List<ToolCatalogEntryInfo>();

        /// <summary>当前被关掉的工具 tool.name 集合。</summary>
        private static volatile List<string> _disabledTools = new List<string>();

        /// <summary>sidecar 推来的工具目录；切出 Unity 主线程之前攒在这里，由 TakeToolsDirty 在主线程接过去。</summary>
        private static volatile List<ToolCatalogEntryInfo> _toolsCatalogResult;

        /// <summary>
        /// Last tools.state parse and its "new catalog" flag; TakeToolsStateResult and
        /// TakeToolsDirty hand them to the main thread once each.
        /// </summary>
        private static volatile ToolsStateInfo _toolsStateResult;
        private static volatile bool _toolsDirty;
        /// <summary>
        /// Id returned by the latest tools.set send.
        /// </summary>
        private static string _toolsSetRequestId;

        /// <summary>tools.state 的原始 payload，下一次 Tick 在主线程交给 Plugin。</summary>
        private static volatile JsonValue _toolCatalogPayload;

        /// <summary>配置有变 / 绑定时置位，下一次 Watch 在主线程重新拉一次配置。</summary>
        private static bool _refreshPending;

        /// <summary>sidecar 推来的 provider.catalog 结果；切出 Unity 主线程之前攒在这里，下帧在主线程接过去。</summary>
        private static volatile ProviderCatalogResult _providerCatalogResult;

        /// <summary>
        /// True while a provider.catalog request is out; together with _providerCatalogLoaded it
        /// keeps EnsureProviderCatalog from sending a second request.
        /// </summary>
        private static volatile bool _providerCatalogPending;

        /// <summary>等 provider.catalog 回来的那份请求 id；不是这份的回包一律丢掉。</summary>
        private static string _providerCatalogRequestId;
        /// <summary>
        /// Set once the first provider catalog is consumed; nothing shown resets it, so the preset
        /// list is fetched at most once per session.
        /// </summary>
        private static bool _providerCatalogLoaded;

        /// <summary>会话索引 / 导出 / 重命名 / 删除的请求状态。</summary>
        private static volatile ConversationsIndexedInfo _conversationsIndexResult;
        /// <summary>
        /// Each conversation request stores the id its reply must carry. A newer request overwrites
        /// the id, so replies to older requests stop matching and are ignored.
        /// </summary>
        private static string _conversationsIndexRequestId;
        private static volatile bool _conversationsDirty;
        private static volatile ConversationsExportedInfo _conversationExportResult;
        private static string _conversationExportRequestId;
        private static string _conversationRenameRequestId;
        private static string _conversationDeleteRequestId;
        /// <summary>
        /// Error code from a failed rename or delete, either from the reply itself or from an
        /// "error" message answering one of those request ids; TakeConversationActionError returns
        /// it once.
        /// </summary>
        private static volatile string _conversationActionError;

        /// <summary>sidecar 推来的预设供应商目录（provider.catalog），供下拉框使用。</summary>
        private static readonly List<ProviderCatalogEntry> _presetProviders = new List<ProviderCatalogEntry>();
        /// <summary>
        /// Raised while code sets the combo's itemIndex itself, so OnPresetChanged ignores the
        /// change event that causes.
        /// </summary>
        private static bool _suppressPresetEvent;

        // ---------------- 字体 / 配色（低不透明度白字） ----------------

        private static Font _font;
        /// <summary>
        /// All text colours are white or tinted at reduced alpha; for example 200/255 ≈ 0.78 for
        /// labels, and hints share 0.686 so the neutral, warn and ok states differ only in hue.
        /// </summary>
        private static readonly Color LabelColor = new Color(1f, 1f, 1f, 200f / 255f);
        private static readonly Color DimColor = new Color(1f, 1f, 1f, 0.58f);
        private static readonly Color PlaceholderColor = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Color HintColor = new Color(1f, 1f, 1f, 0.686f);
        private static readonly Color HintWarnColor = new Color(0.991f, 0.59f, 0.369f, 0.686f);
        private static readonly Color HintOkColor = new Color(0.45f, 0.9f, 0.55f, 0.686f);
        private static readonly Color RowBgColor = new Color(1f, 1f, 1f, 0.04f);
        private static readonly Color RowSelectedColor = new Color(0.35f, 0.75f, 1f, 0.16f);
        private static readonly Color KeyOkColor = new Color(0.45f, 0.9f, 0.55f, 1f);
        private static readonly Color KeyMissingColor = new Color(1f, 0.59f, 0.37f, 1f);

        /// <summary>
        /// Page view and sub-pages for the current injection. ResetPages drops the sub-pages when
        /// the view's root is destroyed with the window, and BuildPage recreates them.
        /// </summary>
        private static SettingsPageView _view;
        private static SettingsKeysPage _keysPage;
        private static SettingsSessionsPage _sessionsPage;
        private static SettingsToolsPage _toolsPage;
        /// <summary>
        /// Frame counter for Tick's 60-frame version and permission refresh.
        /// </summary>
        private static int _settingsFrame;

        // ---------------- 右侧编辑器控件 ----------------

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
        private static UIComboBox _presetCombo;
        /// <summary>
        /// Raised while code writes into the API key or URL field, so the onValueChanged handlers
        /// do not copy that text back into a draft or mark it dirty.
        /// </summary>
        private static bool _suppressFieldEvents;

        /// <summary>模型目录浮层：sidecar 拉回来的选中供应商的模型列表。</summary>
        private static RectTransform _catalogPopup;
        private static RectTransform _catalogList;
        private static Text _catalogTitle;
        private static Text _catalogHint;
        private static Button _catalogButton;
        private static Text _catalogButtonLabel;

        /// <summary>sidecar 推来的目录结果；切出 Unity 主线程之前攒在这里，下帧在主线程接过去。</summary>
        private static volatile ModelCatalogResult _catalogResult;

        /// <summary>浮层里当前列出的模型。</summary>
        private static readonly List<ModelInfo> _catalogModels = new List<ModelInfo>();

        /// <summary>当前这浮层是给哪个供应商的，加入的模型记在这个供应商下。</summary>
        private static string _catalogProviderId = string.Empty;

        /// <summary>正在等 sidecar 回话（按钮禁用）。</summary>
        private static volatile bool _catalogPending;

        /// <summary>
        /// Request id the model.catalog reply must carry, and the realtime second it was sent;
        /// ConsumeCatalogResult gives up after 20 seconds.
        /// </summary>
        private static volatile string _catalogRequestId;
        private static float _catalogRequestedAt;

        /// <summary>「测试密钥是否可用」：测试按钮 + 测试结果文字。</summary>
        private static Button _testKeyButton;

        /// <summary>
        /// Label of the test button, switched between busy and idle text, and the status line
        /// showing the test outcome.
        /// </summary>
        private static Text _testKeyButtonLabel;
        private static Text _keyTestStatus;

        /// <summary>
        /// Same request-id and pending pattern as the catalog request; _testKeyProviderId records
        /// which provider was tested so the result can be shown on that provider even after the
        /// selection changes.
        /// </summary>
        private static volatile bool _testKeyPending;
        private static volatile string _testKeyRequestId;
        private static string _testKeyProviderId = string.Empty;

        /// <summary>sidecar 推来的测试结果；切出 Unity 主线程之前攒在这里，下帧在主线程接过去。</summary>
        private static volatile ProviderTestResult _testKeyResult;

        /// <summary>
        /// Realtime second the key test was sent, for the 20-second timeout in
        /// ConsumeTestKeyResult.
        /// </summary>
        private static float _testKeyRequestedAt;

        /// <summary>
        /// 列表行模板：由 SettingsPageView 建好的隐藏行，每行一律用 <c>Instantiate</c> 从它克隆。
        /// </summary>
        private static GameObject _providerRowTemplate;

        /// <summary>
        /// Hidden row prototypes owned by the view; InstantiateRow clones them and each clone is
        /// filled by child name (for example "name", "count", "key-dot").
        /// </summary>
        private static GameObject _modelRowTemplate;
        private static GameObject _catalogRowTemplate;
        private static GameObject _emptyRowTemplate;

        /// <summary>低频刷新计数（每 30 帧一次）。</summary>
        private static int _watchTick;

        // ------------------------------------------------------------------ 对 Plugin 暴露的绑定

        /// <summary>绑定 SidecarClient，让页面能读写配置。</summary>
        public static void Bind(SidecarClient client)
        {
            // A null client simply leaves the page without a connection: every sending method
            // checks _client and reports offline.
            _client = client;
            if (_client == null)
            {
                return;
            }
            // Any config change from the sidecar only raises a flag; the reload itself happens on
            // the main thread in Watch.
            _client.ConfigChanged += _ => { _refreshPending = true; };
            // Unsubscribing first keeps OnClientReceived registered once even if Bind is called
            // again with the same client.
            _client.Received -= OnClientReceived;
            _client.Received += OnClientReceived;
            // Forces one reload on the next Watch pass that finds the injection alive.
            _refreshPending = true;
        }

        /// <summary>快捷键页是否正在录入按键。</summary>
        public static bool IsCapturingKey => _keysPage != null && _keysPage.HoldsKeys;

        /// <summary>每帧驱动各分页；页面根已被销毁时丢掉分页引用。</summary>
        public static void Tick()
        {
            // Read once into a local so the checks and calls below use the same view even if
            // BuildPage swaps _view meanwhile.
            SettingsPageView view = _view;
            if (view == null || view.Root == null)
            {
                // The view object outlived its destroyed root, so the sub-pages that wrap it are
                // dropped; _view itself is kept and replaced by the next BuildPage.
                if (view != null)
                {
                    ResetPages();
                }
                return;
            }

            UIRoot root = GameRefs.UiRoot;
            UIOptionWindow window = root != null ? root.optionWindow : null;
            // Sub-pages are only driven while the options window is actually visible.
            if (window == null || !window.gameObject.activeInHierarchy)
            {
                return;
            }

            // The raw tools.state payload is taken once and cleared before handing it to Plugin,
            // so each payload is applied at most once and on the main thread.
            JsonValue payload = _toolCatalogPayload;
            if (payload != null)
            {
                _toolCatalogPayload = null;
                Plugin.Instance?.ApplyToolCatalogFromSettings(payload);
            }

            _keysPage?.Tick();
            _sessionsPage?.Tick();
            _toolsPage?.Tick();

            // Versions and permission level are re-read about once per 60 frames rather than every
            // frame; "limited" is used when Plugin is not available.
            if (++_settingsFrame % 60 == 0)
            {
                view.RefreshVersions();
                view.SetPermissionLevel(Plugin.Instance?.CurrentPermissionLevel ?? "limited");
            }
        }

        /// <summary>切分区的回调：「通用」页刷新版本号，「会话」「工具」页按需加载。</summary>
        private static void OnSectionChanged(string id)
        {
            // Section ids come from SettingsPageView; unknown ids, including "model", do nothing
            // here.
            if (id == "general")
            {
                _view?.RefreshVersions();
                return;
            }
            if (id == "sessions")
            {
                _sessionsPage?.EnsureLoaded();
                return;
            }
            if (id == "tools")
            {
                _toolsPage?.EnsureLoaded();
            }
        }

        /// <summary>注入进去的页面根是窗口主机随窗口摧毁的子物体，窗口一次关闭 / 换存档下一次打开都是全新的一棵
        /// ——注入出来的 UI 引用跟着作废，下次打开必须重注入，不然 Tick 空跑、页面永久空白。</summary>
        private static void ResetPages()
        {
            // Only sub-page references are cleared; the editor control fields keep their old
            // references until BuildPage reassigns them.
            _keysPage = null;
            _sessionsPage = null;
            _toolsPage = null;
        }

        // ------------------------------------------------------------------ 生命周期

        /// <summary>低频看门：窗口没开就什么都不做。窗口打开时接收 sidecar 结果、按需重新拉配置，
        /// 注入丢失时重新注入。</summary>
        public static void Watch()
        {
            // Runs its body once every 30 calls; with one call per frame at 60 fps that is about
            // twice a second, which is also how often the 20-second timeouts are checked.
            if (++_watchTick % 30 != 0)
            {
                return;
            }

            UIRoot root = GameRefs.UiRoot;
            UIOptionWindow window = root != null ? root.optionWindow : null;
            if (window == null || !window.gameObject.activeInHierarchy)
            {
                return;
            }

            // Order matters: the provider catalog is consumed before EnsureProviderCatalog looks
            // at the pending and loaded flags, so a just-arrived catalog is not requested again.
            ConsumeProviderCatalog();
            EnsureProviderCatalog();
            ConsumeCatalogResult();
            ConsumeTestKeyResult();

            // Config reloads only happen while the injected page exists; a pending flag survives
            // until then.
            if (IsInjectionAlive(window))
            {
                if (_refreshPending)
                {
                    _refreshPending = false;
                    RefreshFromConfig();
                }
                return;
            }

            // The injection was lost (new window or reset arrays), so it is rebuilt; Install
            // itself returns early if the window has no tabs.
            Install(window);
        }

        /// <summary>「模型」按钮调这里：在游戏自己的选项窗口里注入并切到这页的模型分区。</summary>
        public static void Open(UIOptionWindow window)
        {
            // Entry point for the external "model" button; it injects if needed, switches the
            // window to the injected tab and shows the model section.
            if (window == null)
            {
                Plugin.Log.LogWarning("[模型页] 拿不到 UIOptionWindow，无法打开设置。");
                return;
            }
            // Install catches its own failures and rolls back, so this outer catch only covers
            // exceptions that escape it.
            try
            {
                Install(window);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] 打开时注入失败：" + e.Message);
                return;
            }
            // _index stays -1 when injection failed, and then the tab switch is skipped.
            if (_index >= 0)
            {
                SwitchTo(window, _index);
            }
            SettingsPageView view = _view;
            if (view == null)
            {
                return;
            }
            // The view may still be null if injection never reached BuildPage.
            view.Show("model");
        }

        // ------------------------------------------------------------------ 页签注入 / 切页

        /// <summary>注入游戏自带选项窗口 UIOptionWindow：克隆一个页签按钮 + 一份内容节点，复用它自己的开关动画。</summary>
        private static void Install(UIOptionWindow window)
        {
            // The window needs at least one native tab to clone from.
            if (window == null || window.tabButtons == null || window.tabButtons.Length == 0)
            {
                return;
            }
            if (_installed && IsInjectionAlive(window))
            {
                return;
            }
            // Cleared up front so IsInjectionAlive and Open see "not installed" until the whole
            // injection has succeeded.
            _installed = false;
            _index = -1;

            // The original array references are kept for rollback; Array.Resize below allocates
            // new arrays, so these originals stay untouched.
            UIButton[] oldButtons = window.tabButtons;
            Text[] oldTexts = window.tabTexts;
            UIButton[] oldRevert = window.revertButtons;

            Component createdButton = null;
            GameObject createdContent = null;
            // tabTweeners is read by reflection because its element type is only known at runtime;
            // the new array below is created with that same element type.
            FieldInfo tweenerField = typeof(UIOptionWindow).GetField(
                "tabTweeners", BindingFlags.Instance | BindingFlags.Public);
            object oldTweeners = tweenerField != null ? tweenerField.GetValue(window) : null;

            try
            {
                int oldCount = window.tabButtons.Length;
                if (oldCount == 0)
                {
                    Plugin.Log.LogWarning("[模型页] 设置窗口没有任何页签，放弃注入。");
                    return;
                }

                // The last native tab serves as the template for both the button and the content.
                UIButton templateButton = window.tabButtons[oldCount - 1];
                Text templateText = window.tabTexts != null && window.tabTexts.Length >= oldCount
                    ? window.tabTexts[oldCount - 1]
                    : null;
                FieldInfo tFi = typeof(UIOptionWindow).GetField(
                    "tabTweeners", BindingFlags.Instance | BindingFlags.Public);
                Array oldTweenerArray = tFi != null ? tFi.GetValue(window) as Array : null;
                // The content node is found through the tweener component at the same index as the
                // template button; without it there is nothing to clone.
                Component templateContent = oldTweenerArray != null && oldTweenerArray.Length >= oldCount
                    ? oldTweenerArray.GetValue(oldCount - 1) as Component
                    : null;

                if (templateButton == null || templateContent == null)
                {
                    Plugin.Log.LogWarning("[模型页] 页签模板缺失，放弃注入。");
                    return;
                }

                // Looked up in the template before its content is cloned and emptied, because the
                // clone's children are destroyed below.
                Transform revertTemplateTransform = FindRevertTemplate(templateContent.transform);
                UIButton newTabButton = UnityEngine.Object.Instantiate(
                    templateButton, templateButton.transform.parent);
                createdButton = newTabButton;
                newTabButton.name = "tab-model-" + oldCount;

                RectTransform newRT = newTabButton.GetComponent<RectTransform>();
                RectTransform templateRT = templateButton.GetComponent<RectTransform>();
                // 官方摆法：每页间距 = 模板按钮 x − 前一按钮 x。模板就是最后一页，
                // 它左侧按钮的间距就是新页沿用的间距。
                float spacing = TabWidth;
                // Spacing is measured as the distance between the last two buttons. Example:
                // previous x = 320 and template x = 480 give 160, so the new button goes to x =
                // 640. A gap of 1 or less, such as two buttons at the same x, falls back to
                // TabWidth.
                if (oldCount >= 2 && window.tabButtons[oldCount - 2] != null)
                {
                    RectTransform prevRT =
                        window.tabButtons[oldCount - 2].GetComponent<RectTransform>();
                    if (prevRT != null && templateRT != null)
                    {
                        float s = templateRT.anchoredPosition.x - prevRT.anchoredPosition.x;
                        if (Mathf.Abs(s) > 1f)
                        {
                            spacing = s;
                        }
                    }
                }
                if (newRT != null && templateRT != null)
                {
                    newRT.anchoredPosition = new Vector2(
                        templateRT.anchoredPosition.x + spacing, templateRT.anchoredPosition.y);
                    Plugin.Log.LogInfo(
                        "[模型页] 页签按钮位置："
                        + "模板 x=" + templateRT.anchoredPosition.x.ToString("0.#")
                        + ",y=" + templateRT.anchoredPosition.y.ToString("0.#") + "、"
                        + "间距 " + spacing.ToString("0.#")
                        + " → 新按钮 x=" + newRT.anchoredPosition.x.ToString("0.#")
                        + "（滑块 x=" + (TabWidth * oldCount).ToString("0.#") + "）");
                }

                // 标题文字取自克隆按钮的子物体；没有就从模板文字克隆一个挂上去。
                Text tabLabelText = newTabButton.GetComponentInChildren<Text>(true);
                // When the cloned button has no Text, a copy of the template's text is parented
                // under it and its RectTransform layout is copied field by field so it sits where
                // the original label sits.
                if (tabLabelText == null && templateText != null)
                {
                    tabLabelText = UnityEngine.Object.Instantiate(
                        templateText, newTabButton.transform, false);
                    RectTransform lblRT = tabLabelText.transform as RectTransform;
                    RectTransform srcRT = templateText.transform as RectTransform;
                    if (lblRT != null && srcRT != null)
                    {
                        lblRT.anchorMin = srcRT.anchorMin;
                        lblRT.anchorMax = srcRT.anchorMax;
                        lblRT.pivot = srcRT.pivot;
                        lblRT.anchoredPosition = srcRT.anchoredPosition;
                        lblRT.sizeDelta = srcRT.sizeDelta;
                    }
                }
                if (tabLabelText != null)
                {
                    tabLabelText.text = Strings.Get("settings.tab.title");
                    Plugin.Log.LogInfo(
                        "[模型页] 页签文字对象 = " + tabLabelText.name
                        + "（parent=" + tabLabelText.transform.parent?.name + "、"
                        + "是按钮子物体=" + tabLabelText.transform.IsChildOf(newTabButton.transform) + "）");
                }
                else
                {
                    // Throwing here sends control to the rollback below, which restores the arrays
                    // and destroys the half-built button.
                    throw new InvalidOperationException("克隆的页签按钮里找不到 Text，放弃注入。");
                }

                // —— 克隆内容并植入页面 ——
                GameObject newContent = UnityEngine.Object.Instantiate(
                    templateContent.gameObject, templateContent.transform.parent);
                createdContent = newContent;
                newContent.name = "model-tab-content";
                // Children are removed from the last index down so the indices still to visit are
                // not shifted. Destroy takes effect at the end of the frame, which is why the page
                // is built into the same parent right after.
                for (int i = newContent.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(
                        newContent.transform.GetChild(i).gameObject);
                }
                // The tweener component on the clone has the same type as the array elements, so
                // it can be stored in the enlarged array.
                Type contentType = oldTweenerArray.GetType().GetElementType();
                Component newContentTween = newContent.GetComponent(contentType);
                // Hidden until the window switches to this tab, like the other inactive tab
                // contents.
                newContent.SetActive(false);

                // —— 扩充字段 ——
                int newCount = oldCount + 1;
                // The three tab arrays are grown to the same length so the window sees the new tab
                // at index oldCount in each of them.
                Array.Resize(ref window.tabButtons, newCount);
                window.tabButtons[oldCount] = newTabButton;
                Array.Resize(ref window.tabTexts, newCount);
                window.tabTexts[oldCount] = tabLabelText;
                Array newTweener = Array.CreateInstance(contentType, newCount);
                Array.Copy(oldTweenerArray, newTweener, oldTweenerArray.Length);
                newTweener.SetValue(newContentTween, oldCount);
                tFi.SetValue(window, newTweener);

                if (window.tabTexts != null && window.tabTexts.Length > oldCount
                    && window.tabTexts[oldCount] != null)
                {
                    // The label is set after the array is enlarged, reading it back through the
                    // window's own tabTexts entry.
                    window.tabTexts[oldCount].text = Strings.Get("tab.title");
                    Plugin.Log.LogInfo("[模型页] 页签文字 = " + window.tabTexts[oldCount].text);
                }
                else
                {
                    Plugin.Log.LogWarning("[模型页] 页签文字对象为空，页签会显示成模板文字。");
                }

                // 摘掉克隆体上的 Localizer，免得官方遍历器重刷标题
                StripLocalizers(window.tabTexts?[oldCount]?.transform);

                // The index is copied into a local so the click handler always switches to this
                // tab's position.
                int capturedIndex = oldCount;
                newTabButton.onClick += _ => SwitchTo(window, capturedIndex);

                // —— 构建我们的一页设置面板 ——
                UIButton revertSlot = BuildPage(newContent.transform, window, revertTemplateTransform);
                // The revert array is only grown when it has exactly one entry per old tab; if it
                // is already longer, the slot is just filled, and with a null array nothing is
                // stored.
                if (window.revertButtons != null)
                {
                    if (window.revertButtons.Length == oldCount)
                    {
                        Array.Resize(ref window.revertButtons, newCount);
                    }
                    if (window.revertButtons.Length > oldCount)
                    {
                        window.revertButtons[oldCount] = revertSlot;
                    }
                }

                // Set only after everything above succeeded, making IsInjectionAlive true from
                // here on.
                _index = oldCount;
                _installed = true;

                Plugin.Log.LogInfo("[模型页] 已注入设置页签，索引 " + _index + "（原有 " + oldCount + " 个）。");
            }
            catch (Exception e)
            {
                // Rollback restores the original arrays and tweener array and destroys the clones,
                // so the window is back to its previous tabs. Errors during rollback are swallowed
                // so they do not hide the logged original exception.
                try
                {
                    window.tabButtons = oldButtons;
                    window.tabTexts = oldTexts;
                    window.revertButtons = oldRevert;
                    if (tweenerField != null && oldTweeners != null)
                    {
                        tweenerField.SetValue(window, oldTweeners);
                    }
                    if (createdButton != null)
                    {
                        UnityEngine.Object.Destroy(createdButton.gameObject);
                    }
                    if (createdContent != null)
                    {
                        UnityEngine.Object.Destroy(createdContent);
                    }
                }
                catch
                {
                }
                _installed = false;
                _index = -1;
                Plugin.Log.LogWarning("[模型页] 注入失败（已回滚，设置窗口不受影响）：" + e);
            }
        }

        /// <summary>在模板内容里找原生的 revert-button（按名字或名字前缀），找不到返回 null。</summary>
        private static Transform FindRevertTemplate(Transform contentRoot)
        {
            // Exact child name first, then the first direct child whose name starts with that
            // prefix (for example a numbered copy); only direct children are searched.
            if (contentRoot == null)
            {
                return null;
            }
            Transform revertButton = contentRoot.Find("revert-button");
            if (revertButton != null)
            {
                return revertButton;
            }
            for (int i = 0; i < contentRoot.childCount; i++)
            {
                Transform child = contentRoot.GetChild(i);
                if (child.name.StartsWith("revert-button", StringComparison.Ordinal))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>把克隆体上的所有 Localizer 摘掉，窗口打开 / 语言切换的遍历器就不再重刷它们。</summary>
        private static void StripLocalizers(Transform root)
        {
            if (root == null)
            {
                return;
            }
            try
            {
                // Matched by type name, since the Localizer type is only known by its name here;
                // inactive children are included through the true argument.
                foreach (Component comp in root.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || comp.GetType().Name != "Localizer")
                    {
                        continue;
                    }
                    UnityEngine.Object.Destroy(comp);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] 摘除 Localizer 失败：" + e.Message);
            }
        }

        /// <summary>窗口在但我们的页签注入可能被窗口实例替换后丢失检查。</summary>
        private static bool IsInjectionAlive(UIOptionWindow window)
        {
            // Returns false when any of the three tab arrays no longer has a non-null entry at
            // _index, for example after the window instance was replaced or its arrays rebuilt;
            // Watch then reinstalls.
            if (window == null || _index < 0)
            {
                return false;
            }
            UIButton[] btns = window.tabButtons;
            Text[] texts = window.tabTexts;
            if (btns == null || btns.Length <= _index || btns[_index] == null)
            {
                return false;
            }
            if (texts == null || texts.Length <= _index || texts[_index] == null)
            {
                return false;
            }
            FieldInfo fi = typeof(UIOptionWindow).GetField(
                "tabTweeners", BindingFlags.Instance | BindingFlags.Public);
            Array arr = fi != null ? fi.GetValue(window) as Array : null;
            if (arr == null || arr.Length <= _index)
            {
                return false;
            }
            return arr.GetValue(_index) != null;
        }

        /// <summary>切换到指定页签：调用原生的 SetTabIndex(int,bool) 走原生动画，
        /// 然后从配置刷新一次。</summary>
        private static void SwitchTo(UIOptionWindow window, int index)
        {
            try
            {
                // SetTabIndex is a non-public method, so it is called by reflection with (index,
                // true). If it cannot be found the tab is not switched but the config reload still
                // runs.
                MethodInfo setTab = typeof(UIOptionWindow).GetMethod(
                    "SetTabIndex", BindingFlags.Instance | BindingFlags.NonPublic);
                setTab?.Invoke(window, new object[] { index, true });
                RefreshFromConfig();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] 切页签失败：" + e.Message);
            }
        }

        /// <summary>
        /// 构建设置面板：由 SettingsPageView 搭出分区页面，接上编辑器控件引用与回调，
        /// 返回隐藏的 revert 占位按钮。
        /// </summary>
        private static UIButton BuildPage(Transform root, UIOptionWindow window, Transform revertTemplate)
        {
            // The font is resolved before any control is built, because CreatePresetCombo applies
            // it to the cloned combo's texts.
            _font = FontProvider.Resolve();

            RectTransform rootRT = root as RectTransform;
            if (rootRT != null)
            {
                // Stretches the emptied content root over its parent with zero offsets, so the
                // page fills the whole tab area regardless of the template's size.
                rootRT.anchorMin = Vector2.zero;
                rootRT.anchorMax = Vector2.one;
                rootRT.pivot = new Vector2(0.5f, 0.5f);
                rootRT.offsetMin = Vector2.zero;
                rootRT.offsetMax = Vector2.zero;
            }

            SettingsPageView view = SettingsPageView.Create(root, _font);
            // Sub-pages of a previous injection are dropped before the new view replaces _view.
            ResetPages();
            _view = view;
            // The data directory is resolved lazily on each call, falling back to the launcher's
            // default when Plugin is not available.
            SettingsPageView.DataDirProvider = () =>
                Plugin.Instance?.DataDir ?? SidecarLauncher.DefaultDataDir();
            view.PermissionSelected += level =>
            {
                Plugin.Instance?.ApplyPermissionLevelFromSettings(level);
            };
            view.SectionChanged += OnSectionChanged;
            _keysPage = new SettingsKeysPage(view);
            _sessionsPage = new SettingsSessionsPage(view);
            _toolsPage = new SettingsToolsPage(view);
            view.Show(SettingsPageView.InitialSection);
            view.SetPermissionLevel(Plugin.Instance?.CurrentPermissionLevel ?? "limited");

            // Control references are copied out of the view so the handlers below can work on them
            // directly; each injection overwrites them with the new page's controls.
            _providerList = view.ProviderList;
            _modelList = view.ModelList;
            _editorTitle = view.EditorTitle;
            _keyDot = view.KeyDot;
            _modelCount = view.ModelCount;
            _editorHint = view.EditorHint;
            _apiKeyField = view.ApiKeyField;
            _baseUrlField = view.BaseUrlField;
            _addProviderField = view.AddProviderField;
            _addModelField = view.AddModelField;
            _hint = view.Hint;
            _keyTestStatus = view.KeyTestStatus;
            _testKeyButton = view.TestKeyButton;
            _testKeyButtonLabel = view.TestKeyLabel;
            _catalogPopup = view.CatalogPopup;
            _catalogList = view.CatalogList;
            _catalogTitle = view.CatalogTitle;
            _catalogHint = view.CatalogHint;
            _catalogButton = view.CatalogButton;
            _catalogButtonLabel = view.CatalogLabel;
            _providerRowTemplate = view.ProviderRowTemplate;
            _modelRowTemplate = view.ModelRowTemplate;
            _catalogRowTemplate = view.CatalogRowTemplate;
            _emptyRowTemplate = view.EmptyRowTemplate;

            // Pre-fills the add field with the default provider id, so one click on Add creates
            // it.
            _addProviderField.text = DefaultProvider;

            _apiKeyField.onValueChanged.AddListener(OnApiKeyChanged);
            _baseUrlField.onValueChanged.AddListener(OnBaseUrlChanged);
            _testKeyButton.onClick.AddListener(OnTestKey);
            _catalogButton.onClick.AddListener(OnFetchModels);
            view.AddProviderButton.onClick.AddListener(OnAddProvider);
            view.AddModelButton.onClick.AddListener(OnAddModel);
            view.DeleteProviderButton.onClick.AddListener(OnDeleteProvider);
            view.CatalogCloseButton.onClick.AddListener(() =>
            {
                if (_catalogPopup != null)
                {
                    _catalogPopup.gameObject.SetActive(false);
                }
            });

            // May return null when no native combo template exists; the preset code checks for
            // null throughout.
            _presetCombo = CreatePresetCombo(window, view.PresetHost);
            EnsureProviderCatalog();

            // 窗口要求每页都有 revert 按钮：给本页一个隐藏的占位
            UIButton revertSlot = CreateHiddenRevertSlot(root, revertTemplate);

            // —— 挂接设置窗口原生的「应用设置」按钮 ——
            HookApplyButton(window);
            // force bypasses the dirty check, so a rebuilt page always starts from the sidecar's
            // config instead of drafts from a previous page instance.
            RefreshFromConfig(force: true);

            LogTextDiagnostics("密钥输入框", _apiKeyField != null ? _apiKeyField.textComponent : null);
            return revertSlot;
        }

        // ------------------------------------------------------------------ 供应商预设

        /// <summary>供应商预设下拉框：拿游戏自带下拉框模板实例化，
        /// 选项 = 「自定义」 + 预设目录。</summary>
        private static UIComboBox CreatePresetCombo(UIOptionWindow window, RectTransform host)
        {
            // Tries the language, resolution and display-mode combos in that order and clones the
            // first one found.
            UIComboBox template = window != null ? window.languageComp : null;
            if (template == null && window != null)
            {
                template = window.resolutionComp;
            }
            if (template == null && window != null)
            {
                template = window.displayModeComp;
            }
            if (template == null || host == null)
            {
                Plugin.Log.LogWarning("[模型页] 找不到原生下拉框模板或宿主节点，预设供应商只能用 ID 输入。");
                return null;
            }
            GameObject combo = null;
            try
            {
                combo = UnityEngine.Object.Instantiate(template.gameObject, host, false);
                combo.name = "provider-preset-combo";
                combo.SetActive(true);
                UIComboBox uiCombo = combo.GetComponent<UIComboBox>();
                if (uiCombo == null)
                {
                    UnityEngine.Object.Destroy(combo);
                    return null;
                }
                RectTransform crt = combo.transform as RectTransform;
                if (crt != null)
                {
                    crt.anchorMin = new Vector2(0f, 0f);
                    crt.anchorMax = new Vector2(1f, 1f);
                    crt.offsetMin = Vector2.zero;
                    crt.offsetMax = Vector2.zero;
                }
                // The combo is sized by layout: 26 units high and stretching to the host's width.
                LayoutElement comboLayout = combo.GetComponent<LayoutElement>()
                    ?? combo.AddComponent<LayoutElement>();
                comboLayout.preferredHeight = 26f;
                comboLayout.flexibleWidth = 1f;
                // Marks the items as already translated; FillPresetCombo writes localised or
                // display names itself.
                uiCombo.translated = true;
                FillPresetCombo(uiCombo);
                uiCombo.UpdateItems();
                // Starts on "custom"; RebuildPresetCombo and RefreshEditor later move the
                // selection to match the selected provider.
                uiCombo.itemIndex = 0;
                uiCombo.onItemIndexChange.AddListener(OnPresetChanged);
                if (_font != null)
                {
                    Text[] cts = combo.GetComponentsInChildren<Text>(true);
                    for (int i = 0; i < cts.Length; i++)
                    {
                        cts[i].font = _font;
                    }
                }
                RectTransform comboRT = combo.transform as RectTransform;
                RectTransform listRT = combo.transform.Find("Dropdown List ScrollBox") as RectTransform;
                // The dropdown list is anchored to the combo's bottom edge with a bottom pivot and
                // raised by 26; with the combo 26 high, the list's bottom sits at the combo's top
                // and its 150 units extend upward.
                if (comboRT != null && listRT != null)
                {
                    listRT.anchorMin = new Vector2(0f, 0f);
                    listRT.anchorMax = new Vector2(1f, 0f);
                    listRT.pivot = new Vector2(0.5f, 0f);
                    listRT.sizeDelta = new Vector2(0f, 150f);
                    listRT.anchoredPosition = new Vector2(0f, 26f);
                }
                return uiCombo;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] 创建预设供应商下拉框失败：" + e.Message);
                if (combo != null)
                {
                    UnityEngine.Object.Destroy(combo);
                }
                return null;
            }
        }

        /// <summary>下拉框选项：第一项「自定义」（对应空 id），其后按预设目录顺序。</summary>
        private static void FillPresetCombo(UIComboBox combo)
        {
            if (combo == null)
            {
                return;
            }
            // Items and ItemsData are parallel lists. With two presets A and B: Items = [custom,
            // A, B] and ItemsData = [-1, 0, 1].
            combo.Items.Clear();
            combo.ItemsData.Clear();
            combo.Items.Add(Strings.Get("model.provider.custom"));
            combo.ItemsData.Add(CustomPresetData);
            for (int i = 0; i < _presetProviders.Count; i++)
            {
                combo.Items.Add(_presetProviders[i].Name);
                combo.ItemsData.Add(i);
            }
        }

        /// <summary>预设供应商下拉框：选中项把供应商 id 填进编辑框；已存在的供应商直接选中。</summary>
        private static void OnPresetChanged()
        {
            if (_suppressPresetEvent || _presetCombo == null)
            {
                return;
            }
            // Converts the combo position into a preset index through ItemsData; a missing data
            // entry, -1, or an index outside the current preset list all count as "custom".
            int index = _presetCombo.itemIndex;
            if (index < 0 || index >= _presetCombo.Items.Count)
            {
                return;
            }
            int presetIndex = index < _presetCombo.ItemsData.Count
                ? _presetCombo.ItemsData[index]
                : CustomPresetData;
            if (presetIndex == CustomPresetData || presetIndex < 0
                || presetIndex >= _presetProviders.Count)
            {
                // Custom clears the id field and focuses it so the user can type an id.
                if (_addProviderField != null)
                {
                    _addProviderField.text = string.Empty;
                    _addProviderField.ActivateInputField();
                }
                SetEditorHint(Strings.Get("model.provider.custom_hint"), warn: false);
                return;
            }
            ProviderCatalogEntry preset = _presetProviders[presetIndex];
            string id = preset.Id;
            if (_addProviderField != null)
            {
                _addProviderField.text = id;
            }
            // A preset whose id already has a draft only selects that draft; otherwise the id just
            // waits in the field for the Add button.
            ProviderDraft existing = _providers.Find(p => p.Id == id);
            if (existing != null)
            {
                SelectProvider(id);
                SetEditorHint(Strings.Get("model.provider.exists", existing.Name), warn: false);
                return;
            }
            SetEditorHint(Strings.Get("model.provider.picked", preset.Name), warn: false);
        }

        // ------------------------------------------------------------------ 模型目录

        /// <summary>「拉取模型」：向 sidecar 请求选中供应商的模型目录，结果在浮层里列出。</summary>
        private static void OnFetchModels()
        {
            // Ignores clicks while a catalog request is still outstanding.
            if (_catalogPending)
            {
                return;
            }
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return;
            }
            // Requests are only sent while the connection reports Ready.
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                SetEditorHint(Strings.Get("model.catalog.offline"), warn: true);
                return;
            }
            // 不在内置列表里的供应商没有 sidecar 自带地址，必须先填 API URL。
            if (!IsKnownProvider(draft.Id))
            {
                string apiUrl = (draft.BaseUrl ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(apiUrl))
                {
                    SetEditorHint(Strings.Get("model.catalog.need_base_url"), warn: true);
                    return;
                }
            }
            // Empty URL and key are sent as null; the draft's unsaved key is used if one was
            // typed. An empty returned id means nothing was sent.
            string rid = _client.SendModelCatalog(draft.Id,
                string.IsNullOrEmpty(draft.BaseUrl) ? null : draft.BaseUrl.Trim(),
                string.IsNullOrEmpty(draft.ApiKey) ? null : draft.ApiKey.Trim());
            if (string.IsNullOrEmpty(rid))
            {
                SetEditorHint(Strings.Get("model.catalog.not_ready"), warn: true);
                return;
            }
            // The provider id is recorded because the reply may arrive after the user has selected
            // another provider.
            _catalogProviderId = draft.Id;
            _catalogRequestId = rid;
            // Clears any earlier unread result so only the reply to this request is consumed.
            _catalogResult = null;
            _catalogPending = true;
            _catalogRequestedAt = Time.realtimeSinceStartup;
            SetCatalogButtonBusy(true);
            SetEditorHint(Strings.Get("model.catalog.loading", draft.Name), warn: false);
        }

        // ------------------------------------------------------------------ sidecar 消息

        private static void OnClientReceived(string type, JsonValue payload, string replyTo)
        {
            // ready / tools.state 都带工具目录与被关掉的工具列表。
            if (type == "ready" || type == "tools.state")
            {
                // Only tools.state carries a ToolsStateInfo; for ready the tool list is taken from
                // the same payload but the disabled list comes from config.disabledTools.
                ToolsStateInfo st = type == "tools.state" ? ToolsStateInfo.Parse(payload) : null;
                List<ToolCatalogEntryInfo> cat = new List<ToolCatalogEntryInfo>();
                List<string> dis = new List<string>();
                ToolCatalogEntryInfo.ParseList(payload["toolCatalog"], cat);
                JsonValue disNode = type == "tools.state"
                    ? payload["disabled"]
                    : payload["config"]["disabledTools"];
                // Non-string or empty entries are skipped, so the disabled list only holds real
                // tool names.
                if (disNode != null && disNode.IsArray)
                {
                    foreach (JsonValue item in disNode.Items)
                    {
                        string s = item.AsString(null);
                        if (!string.IsNullOrEmpty(s))
                        {
                            dis.Add(s);
                        }
                    }
                }
                // New list objects are assigned rather than filling the existing ones, so a reader
                // on the main thread sees either the old list or the complete new one.
                _toolsCatalogResult = cat;
                _disabledTools = dis;
                _toolsDirty = true;
                if (st != null)
                {
                    _toolsStateResult = st;
                    _toolCatalogPayload = payload;
                }
                return;
            }

            // Replies are only accepted when replyTo matches the id stored by the corresponding
            // Request method.
            if (type == "conversations.indexed" && replyTo == _conversationsIndexRequestId)
            {
                _conversationsIndexResult = ConversationsIndexedInfo.Parse(payload);
                return;
            }
            if (type == "conversations.exported" && replyTo == _conversationExportRequestId)
            {
                _conversationExportResult = ConversationsExportedInfo.Parse(payload);
                return;
            }
            // 重命名 / 删除成功后会话列表需要刷新。
            if (type == "conversation.renamed" && replyTo == _conversationRenameRequestId)
            {
                ConversationEventInfo info = ConversationEventInfo.Parse(payload);
                if (info.Ok)
                {
                    _conversationsDirty = true;
                }
                else
                {
                    // A failed reply without an error text falls back to a fixed code, so the
                    // caller still sees a non-null error.
                    _conversationActionError = info.Error ?? "rename_failed";
                }
                return;
            }
            if (type == "conversation.deleted" && replyTo == _conversationDeleteRequestId)
            {
                ConversationEventInfo info = ConversationEventInfo.Parse(payload);
                if (info.Ok)
                {
                    _conversationsDirty = true;
                }
                else
                {
                    _conversationActionError = info.Error ?? "delete_failed";
                }
                return;
            }
            // Only errors answering a pending rename or delete are recorded; all other error
            // messages are ignored here.
            if (type == "error")
            {
                string code = payload["code"].AsString("");
                if (replyTo == _conversationRenameRequestId || replyTo == _conversationDeleteRequestId)
                {
                    _conversationActionError = code;
                }
                return;
            }
            if (type == "model.catalog")
            {
                // A reply without replyTo, or to any request other than the latest, is dropped.
                // After a timeout the id is kept, so a late reply to that same request is still
                // accepted and shown on a later Watch pass.
                if (string.IsNullOrEmpty(replyTo) || replyTo != _catalogRequestId)
                {
                    return;
                }
                _catalogResult = ModelCatalogResult.Parse(payload);
                _catalogPending = false;
                return;
            }
            if (type == "provider.catalog")
            {
                if (string.IsNullOrEmpty(replyTo) || replyTo != _providerCatalogRequestId)
                {
                    return;
                }
                _providerCatalogResult = ProviderCatalogResult.Parse(payload);
                _providerCatalogPending = false;
                return;
            }
            // The key-test reply follows the same rule as the model catalog: only the reply to the
            // latest request is stored.
            if (type == "provider.test")
            {
                if (string.IsNullOrEmpty(replyTo) || replyTo != _testKeyRequestId)
                {
                    return;
                }
                _testKeyResult = ProviderTestResult.Parse(payload);
                _testKeyPending = false;
            }
        }

        /// <summary>当前工具目录：有尚未接过去的新目录时优先返回它。</summary>
        public static System.Collections.Generic.IReadOnlyList<ToolCatalogEntryInfo> CurrentToolCatalog =>
            _toolsCatalogResult ?? (System.Collections.Generic.IReadOnlyList<ToolCatalogEntryInfo>)_toolCatalog;

        /// <summary>当前被关掉的工具名。</summary>
        public static System.Collections.Generic.IReadOnlyList<string> CurrentDisabledTools => _disabledTools;

        /// <summary>工具目录有更新时返回 true 一次，并把新目录接过来。</summary>
        public static bool TakeToolsDirty()
        {
            // Returns true once per update. It moves the untaken catalog into _toolCatalog and
            // clears the pending slot, so later calls return false until OnClientReceived flags a
            // new one.
            if (!_toolsDirty)
            {
                return false;
            }
            _toolsDirty = false;
            if (_toolsCatalogResult != null)
            {
                _toolCatalog = _toolsCatalogResult;
            }
            _toolsCatalogResult = null;
            return true;
        }

        public static ToolsStateInfo TakeToolsStateResult()
        {
            // Take-once: returns the last parsed tools.state and clears it, so each result is
            // handled a single time; null means nothing new.
            ToolsStateInfo r = _toolsStateResult;
            _toolsStateResult = null;
            return r;
        }

        /// <summary>发送「tools.set」。disabled 只装被关掉的 tool.name；空集 / null = 全开。</summary>
        public static bool RequestToolsSet(System.Collections.Generic.IEnumerable<string> disabled)
        {
            // Returns false without sending when the client is missing or not Ready, or when the
            // client returned no request id.
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                return false;
            }
            // Null and empty names are dropped; passing null or only empty names sends an empty
            // list, which the summary above treats as all tools enabled.
            List<string> clean = new List<string>();
            if (disabled != null)
            {
                foreach (string s in disabled)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        clean.Add(s);
                    }
                }
            }
            string rid = _client.SendToolsSet(clean);
            if (string.IsNullOrEmpty(rid))
            {
                return false;
            }
            _toolsSetRequestId = rid;
            return true;
        }

        // ---------------- 会话历史 ----------------

        /// <summary>请求会话索引；结果由 TakeConversationsIndexResult 取走。</summary>
        public static bool RequestConversationsIndex()
        {
            // Returns true only when a request id came back; that id becomes the only one whose
            // conversations.indexed reply is kept.
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                return false;
            }
            string rid = _client.SendConversationsIndex();
            if (string.IsNullOrEmpty(rid))
            {
                return false;
            }
            _conversationsIndexRequestId = rid;
            return true;
        }

        public static ConversationsIndexedInfo TakeConversationsIndexResult()
        {
            // Take-once like the other results: returns the parsed index and clears it.
            ConversationsIndexedInfo r = _conversationsIndexResult;
            _conversationsIndexResult = null;
            return r;
        }

        /// <summary>重命名 / 删除成功后会话列表需要刷新时返回 true 一次。</summary>
        public static bool TakeConversationsDirty()
        {
            // Raised by a successful rename or delete reply, and cleared when read, so the
            // sessions page reloads once per change.
            if (!_conversationsDirty)
            {
                return false;
            }
            _conversationsDirty = false;
            return true;
        }

        /// <summary>请求导出一条会话。</summary>
        public static bool RequestConversationExport(string saveKey, string conversationId)
        {
            // Same send pattern as the other requests: no Ready client or no id means false and
            // nothing recorded.
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                return false;
            }
            string rid = _client.SendConversationsExport(saveKey, conversationId);
            if (string.IsNullOrEmpty(rid))
            {
                return false;
            }
            _conversationExportRequestId = rid;
            return true;
        }

        public static ConversationsExportedInfo TakeConversationExportResult()
        {
            ConversationsExportedInfo r = _conversationExportResult;
            _conversationExportResult = null;
            return r;
        }

        /// <summary>重命名一条会话。</summary>
        public static bool RequestConversationRename(string saveKey, string conversationId, string title)
        {
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                return false;
            }
            // Arguments are passed in the client method's order (conversation id, title, save
            // key), which differs from this method's parameter order.
            string rid = _client.SendConversationRename(conversationId, title, saveKey);
            if (string.IsNullOrEmpty(rid))
            {
                return false;
            }
            _conversationRenameRequestId = rid;
            return true;
        }

        /// <summary>
        /// Stores the delete request id; the conversation.deleted or error reply carrying it sets
        /// the dirty flag or the action error.
        /// </summary>
        public static bool RequestConversationDelete(string saveKey, string conversationId)
        {
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                return false;
            }
            string rid = _client.SendConversationDelete(conversationId, saveKey);
            if (string.IsNullOrEmpty(rid))
            {
                return false;
            }
            _conversationDeleteRequestId = rid;
            return true;
        }

        public static string TakeConversationActionError()
        {
            // Returns the last rename or delete error once and clears it; null means no new error.
            string r = _conversationActionError;
            _conversationActionError = null;
            return r;
        }

        /// <summary>预设供应商目录：连接已经就绪且尚未请求过才发。</summary>
        private static void EnsureProviderCatalog()
        {
            // Called from BuildPage and from every Watch pass, so it keeps trying until a client
            // is Ready, then sends exactly one request.
            if (_providerCatalogLoaded || _providerCatalogPending)
            {
                return;
            }
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                return;
            }
            string rid = _client.SendProviderCatalog();
            if (string.IsNullOrEmpty(rid))
            {
                return;
            }
            _providerCatalogRequestId = rid;
            _providerCatalogPending = true;
        }

        /// <summary>接下 sidecar 推回来的供应商目录，重建下拉框。</summary>
        private static void ConsumeProviderCatalog()
        {
            // Takes the result once, replaces the whole preset list with it and rebuilds the
            // combo; the flags stop any further provider catalog requests.
            ProviderCatalogResult result = _providerCatalogResult;
            if (result == null)
            {
                return;
            }
            _providerCatalogResult = null;
            _providerCatalogPending = false;
            _providerCatalogLoaded = true;
            _presetProviders.Clear();
            _presetProviders.AddRange(result.Providers);
            RebuildPresetCombo();
        }

        /// <summary>重建下拉框的选项列表，并把当前供应商对应的那项选中。</summary>
        private static void RebuildPresetCombo()
        {
            if (_presetCombo == null)
            {
                return;
            }
            // The flag is reset in finally so a failing combo update cannot leave preset events
            // muted for good.
            _suppressPresetEvent = true;
            try
            {
                FillPresetCombo(_presetCombo);
                _presetCombo.UpdateItems();
                ProviderDraft draft = SelectedDraft;
                // The combo follows the provider currently open in the editor; a provider that is
                // not a preset maps to "custom".
                _presetCombo.itemIndex = PresetComboIndex(draft != null ? draft.Id : null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] 刷新预设供应商下拉框失败：" + e.Message);
            }
            finally
            {
                _suppressPresetEvent = false;
            }
        }

        /// <summary>预设供应商在下拉框里的下标（0 是「自定义」，其后才是预设）。</summary>
        private static int PresetComboIndex(string id)
        {
            // Shifts by one for the leading "custom" entry: an id at preset position 2 maps to
            // combo index 3, and an unknown or empty id maps to 0.
            int presetIndex = IndexOfPreset(id);
            return presetIndex < 0 ? 0 : presetIndex + 1;
        }

        /// <summary>供应商 id 在预设目录里的下标，找不到返回 -1。</summary>
        private static int IndexOfPreset(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }
            for (int i = 0; i < _presetProviders.Count; i++)
            {
                // Ordinal match, so ids must match case exactly; OnAddProvider lowercases new ids.
                if (string.Equals(_presetProviders[i].Id, id, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>接下 / 报错 sidecar 推回来的模型目录结果（主线程）。</summary>
        private static void ConsumeCatalogResult()
        {
            // Timeout uses realtimeSinceStartup, which keeps counting while game time is paused or
            // scaled; a request older than 20 seconds is abandoned and the button re-enabled.
            if (_catalogPending && Time.realtimeSinceStartup - _catalogRequestedAt > 20f)
            {
                _catalogPending = false;
                SetCatalogButtonBusy(false);
                SetEditorHint(Strings.Get("model.catalog.timeout"), warn: true);
                return;
            }
            ModelCatalogResult result = _catalogResult;
            if (result == null)
            {
                return;
            }
            _catalogResult = null;
            SetCatalogButtonBusy(false);
            // If the user moved to another provider, the result's owner is selected again so the
            // popup matches the editor; if that provider was deleted meanwhile, the result is
            // dropped.
            if (SelectedDraft == null || SelectedDraft.Id != _catalogProviderId)
            {
                ProviderDraft owner = _providers.Find(p => p.Id == _catalogProviderId);
                if (owner == null)
                {
                    return;
                }
                SelectProvider(owner.Id);
            }
            // The popup is shown even on error so the error text appears inside it.
            ShowCatalog(result);
            if (!string.IsNullOrEmpty(result.Error))
            {
                SetEditorHint(Strings.Get("model.catalog.failed", result.Error), warn: true);
                return;
            }
            int count = result.Models.Count;
            // A resolved endpoint that differs from the draft's URL is written into the draft, and
            // the success hint then names it.
            string resolved = ApplyResolvedBaseUrl(result.ResolvedBaseUrl);
            SetEditorHint(resolved != null
                ? Strings.Get("model.catalog.done_base_url", count, resolved)
                : Strings.Get("model.catalog.done", count), warn: false);
        }

        // ------------------------------------------------------------------ 密钥测试

        /// <summary>「测试密钥是否可用」。</summary>
        private static void OnTestKey()
        {
            if (_testKeyPending)
            {
                return;
            }
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return;
            }
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                SetKeyTestStatus(Strings.Get("model.test.offline"), warn: true);
                return;
            }
            // 密钥没填，而配置里也没留着：sidecar 没有密钥就没法发任何请求，不必发出去。
            if (string.IsNullOrEmpty(draft.ApiKey) && !draft.HasKey)
            {
                SetKeyTestStatus(Strings.Get("model.test.need_key"), warn: true);
                return;
            }
            // 不在内置列表里的供应商没有 sidecar 自带地址，空地址就挡在这里。
            if (!IsKnownProvider(draft.Id))
            {
                string apiUrl = (draft.BaseUrl ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(apiUrl))
                {
                    SetKeyTestStatus(Strings.Get("model.test.need_base_url"), warn: true);
                    return;
                }
            }
            // The typed key, if any, travels only in this test request; it is not saved until
            // Save.
            string rid = _client.SendProviderTest(draft.Id,
                string.IsNullOrEmpty(draft.BaseUrl) ? null : draft.BaseUrl.Trim(),
                string.IsNullOrEmpty(draft.ApiKey) ? null : draft.ApiKey.Trim());
            if (string.IsNullOrEmpty(rid))
            {
                SetKeyTestStatus(Strings.Get("model.test.not_ready"), warn: true);
                return;
            }
            _testKeyProviderId = draft.Id;
            _testKeyRequestId = rid;
            _testKeyResult = null;
            _testKeyPending = true;
            _testKeyRequestedAt = Time.realtimeSinceStartup;
            SetTestButtonBusy(true);
            SetKeyTestStatus(Strings.Get("model.test.loading"), warn: false);
        }

        /// <summary>接下 / 报错 sidecar 推回来的密钥测试结果（主线程）。</summary>
        private static void ConsumeTestKeyResult()
        {
            // Same 20-second realtime timeout as the model catalog, checked on Watch passes.
            if (_testKeyPending && Time.realtimeSinceStartup - _testKeyRequestedAt > 20f)
            {
                _testKeyPending = false;
                SetTestButtonBusy(false);
                SetKeyTestStatus(Strings.Get("model.test.timeout"), warn: true);
                return;
            }
            ProviderTestResult result = _testKeyResult;
            if (result == null)
            {
                return;
            }
            _testKeyResult = null;
            SetTestButtonBusy(false);
            // The result is shown on the provider that was tested; if it was deleted meanwhile,
            // the result is dropped.
            if (SelectedDraft == null || SelectedDraft.Id != _testKeyProviderId)
            {
                ProviderDraft owner = _providers.Find(p => p.Id == _testKeyProviderId);
                if (owner == null)
                {
                    return;
                }
                SelectProvider(owner.Id);
            }
            if (result.Ok)
            {
                ApplyResolvedBaseUrl(result.ResolvedBaseUrl);
                // Negative latencies are shown as 0.
                SetKeyTestStatus(
                    Strings.Get("model.test.ok", Mathf.Max(0, result.LatencyMs)),
                    warn: false);
                if (_keyDot != null)
                {
                    _keyDot.color = KeyOkColor;
                }
            }
            else
            {
                string message = string.IsNullOrEmpty(result.Message)
                    ? Strings.Get("model.test.failed")
                    : result.Message;
                SetKeyTestStatus(message, warn: true);
                if (_keyDot != null)
                {
                    // 测试失败把密钥标记点标成橙色 = 密钥不可用。
                    _keyDot.color = KeyMissingColor;
                }
            }
        }

        /// <summary>sidecar 探到的实际端点填回输入框（仅用户没在手改时）。</summary>
        private static string ApplyResolvedBaseUrl(string resolved)
        {
            // Returns the URL it wrote, or null when nothing changed: no value, no draft, the
            // field focused, or an equal URL.
            if (string.IsNullOrEmpty(resolved))
            {
                return null;
            }
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return null;
            }
            if (_baseUrlField != null && _baseUrlField.isFocused)
            {
                return null; // 用户正在手改，不强行覆盖
            }
            string current = (draft.BaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.Equals(current, resolved.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Changing the draft marks it dirty so the learned endpoint is sent on the next Save;
            // the field write is muted so OnBaseUrlChanged does not also run.
            draft.BaseUrl = resolved;
            _dirty = true;
            if (_baseUrlField != null)
            {
                _suppressFieldEvents = true;
                try
                {
                    _baseUrlField.text = resolved;
                }
                finally
                {
                    _suppressFieldEvents = false;
                }
            }
            return resolved;
        }

        // ------------------------------------------------------------------ UI 件

        /// <summary>测试按钮在请求进行中禁用，防止重复发请求。</summary>
        private static void SetTestButtonBusy(bool busy)
        {
            if (_testKeyButton != null)
            {
                _testKeyButton.interactable = !busy;
            }
            if (_testKeyButtonLabel != null)
            {
                _testKeyButtonLabel.text = busy
                    ? Strings.Get("model.test.busy")
                    : Strings.Get("model.test.button");
            }
        }

        /// <summary>密钥测试状态文字行，颜色跟着 ok / warn 走。</summary>
        private static void SetKeyTestStatus(string text, bool warn)
        {
            if (_keyTestStatus == null)
            {
                return;
            }
            _keyTestStatus.text = text ?? string.Empty;
            _keyTestStatus.color = warn ? HintWarnColor : HintOkColor;
        }

        /// <summary>
        /// Counterpart of SetTestButtonBusy for the model-catalog button.
        /// </summary>
        private static void SetCatalogButtonBusy(bool busy)
        {
            if (_catalogButton != null)
            {
                _catalogButton.interactable = !busy;
            }
            if (_catalogButtonLabel != null)
            {
                _catalogButtonLabel.text = busy
                    ? Strings.Get("model.catalog.busy")
                    : Strings.Get("model.catalog.button");
            }
        }

        /// <summary>把目录结果填进浮层并显示出来。</summary>
        private static void ShowCatalog(ModelCatalogResult result)
        {
            if (_catalogPopup == null || result == null)
            {
                return;
            }
            // Models without an id are skipped, because rows and added-checks are keyed by id.
            _catalogModels.Clear();
            for (int i = 0; i < result.Models.Count; i++)
            {
                ModelInfo model = result.Models[i];
                if (model != null && !string.IsNullOrEmpty(model.Id))
                {
                    _catalogModels.Add(model);
                }
            }
            // The title names the draft the request was for; if it no longer exists, the selected
            // draft is used, and with no draft at all the provider id from the reply.
            ProviderDraft draft = _providers.Find(p => p.Id == _catalogProviderId)
                ?? SelectedDraft;
            _catalogTitle.text = Strings.Get("model.catalog.title_with",
                draft == null ? (result.Provider ?? string.Empty) : draft.Name);
            _catalogPopup.gameObject.SetActive(true);
            // Moved to last sibling so the popup renders above the rest of the page.
            _catalogPopup.SetAsLastSibling();
            if (!string.IsNullOrEmpty(result.Error))
            {
                ClearChildren(_catalogList);
                _catalogHint.text = result.Error;
                _catalogHint.color = HintWarnColor;
                return;
            }
            _catalogHint.color = HintColor;
            _catalogHint.text = _catalogModels.Count == 0
                ? Strings.Get("model.catalog.empty_hint")
                : Strings.Get("model.catalog.count_hint", _catalogModels.Count);
            RebuildCatalogRows();
        }

        /// <summary>
        /// Rebuilds the popup rows from _catalogModels, marking models already in the target draft
        /// as added instead of showing an add button.
        /// </summary>
        private static void RebuildCatalogRows()
        {
            if (_catalogList == null)
            {
                return;
            }
            ClearChildren(_catalogList);
            ProviderDraft draft = _providers.Find(p => p.Id == _catalogProviderId)
                ?? SelectedDraft;
            if (_catalogModels.Count == 0)
            {
                EmptyRow(_catalogList, "model.catalog.empty");
                return;
            }
            for (int i = 0; i < _catalogModels.Count; i++)
            {
                ModelInfo model = _catalogModels[i];
                RectTransform row = InstantiateRow(_catalogRowTemplate, _catalogList, "catalog-row");
                if (row == null)
                {
                    return;
                }
                Text label = row.Find("label").GetComponent<Text>();
                // A name equal to the id or missing shows the id alone; otherwise both, for
                // example "Foo  ·  foo-1".
                label.text = string.IsNullOrEmpty(model.Name) || model.Name == model.Id
                    ? model.Id
                    : model.Name + "  ·  " + model.Id;
                bool added = draft != null && draft.Models.Exists(m => m.Id == model.Id);
                Transform addedMark = row.Find("added");
                addedMark.gameObject.SetActive(added);
                if (added)
                {
                    addedMark.GetComponent<Text>().text = Strings.Get("model.catalog.added");
                }
                Transform addButton = row.Find("add-button");
                addButton.gameObject.SetActive(!added);
                if (!added)
                {
                    addButton.Find("label").GetComponent<Text>().text =
                        Strings.Get("model.catalog.add");
                    // model is declared inside the loop body, so each button's closure captures
                    // its own model.
                    addButton.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        AddCatalogModel(model);
                    });
                }
            }
        }

        /// <summary>浮层里点「＋」：把模型记进供应商的模型列表（点「应用设置」才提交）。</summary>
        private static void AddCatalogModel(ModelInfo model)
        {
            // Adds to the draft the catalog was fetched for, falling back to the selected draft,
            // and ignores a model id that draft already has.
            if (model == null || string.IsNullOrEmpty(model.Id))
            {
                return;
            }
            ProviderDraft draft = _providers.Find(p => p.Id == _catalogProviderId)
                ?? SelectedDraft;
            if (draft == null)
            {
                return;
            }
            if (draft.Models.Exists(m => m.Id == model.Id))
            {
                return;
            }
            draft.Models.Add(new ModelDraft { Id = model.Id, Name = model.Name });
            _dirty = true;
            // The provider list shows model counts, so it is rebuilt; the model list only when the
            // target draft is the one on screen; the catalog rows to switch the added mark.
            RebuildProviderList();
            if (SelectedDraft != null && SelectedDraft.Id == draft.Id)
            {
                RebuildModelList();
            }
            RebuildCatalogRows();
            SetEditorHint(Strings.Get("model.catalog.model_added",
                string.IsNullOrEmpty(model.Name) ? model.Id : model.Name), warn: false);
        }

        private static void ClearChildren(RectTransform parent)
        {
            if (parent == null)
            {
                return;
            }
            // Children are hidden before Destroy because Destroy only runs at the end of the
            // frame; hiding takes them out of view and layout at once.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>从隐藏模板克隆一行进列表。</summary>
        private static RectTransform InstantiateRow(GameObject template, RectTransform parent,
            string name)
        {
            // Returns null when the template or parent is missing; list builders then stop adding
            // further rows.
            if (template == null || parent == null)
            {
                Plugin.Log.LogWarning("[模型页] 列表行模板或容器缺失，跳过一行。");
                return null;
            }
            GameObject row = UnityEngine.Object.Instantiate(template, parent, false);
            row.name = name;
            row.SetActive(true);
            return (RectTransform)row.transform;
        }

        /// <summary>空列表提示行：模板自带文字组件，只改内容文字。</summary>
        private static void EmptyRow(RectTransform parent, string textKey)
        {
            RectTransform row = InstantiateRow(_emptyRowTemplate, parent, "empty-row");
            if (row == null)
            {
                return;
            }
            // The empty-row template carries its Text on the root object, so only the text is
            // replaced.
            row.GetComponent<Text>().text = Strings.Get(textKey);
        }

        /// <summary>
        /// Writes font, size, colour, material, texture and layout sizes of a Text to the debug
        /// log; it only reads properties.
        /// </summary>
        private static void LogTextDiagnostics(string name, Text text)
        {
            if (text == null)
            {
                Plugin.Log.LogWarning("[模型页] " + name + " 的 Text = null");
                return;
            }
            try
            {
                Plugin.Log.LogDebug(
                    "[模型页] " + name + "："
                    + "font=" + (text.font != null ? text.font.name : "null") + " "
                    + "size=" + text.fontSize + " color=" + ColorUtility.ToHtmlStringRGBA(text.color) + " "
                    + "mat=" + (text.material != null ? text.material.name : "null") + " "
                    + "tex=" + (text.mainTexture != null ? text.mainTexture.name : "null") + " "
                    + "meshGen=" + text.useMeshGenerator + " "
                    + "preferred=" + text.preferredWidth.ToString("0") + "x"
                    + text.preferredHeight.ToString("0") + " "
                    + "rect=" + text.rectTransform.rect.width.ToString("0") + "x"
                    + text.rectTransform.rect.height.ToString("0") + " "
                    + "enabled=" + text.enabled + " active=" + text.gameObject.activeInHierarchy);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] " + name + " 诊断失败：" + e.Message);
            }
        }

        /// <summary>挂到设置窗口本来的「应用设置」按钮上：点它把编辑器的内容提交给 sidecar。
        /// 我们自己的页签没有应用按钮，这是唯一的配置提交路径。</summary>
        private static void HookApplyButton(UIOptionWindow window)
        {
            // Already hooked on this same window: adding the handler again would make one click
            // run Save twice.
            if (_applyHooked && _applyHookedWindow == window)
            {
                return;
            }
            try
            {
                // applyButton is read through reflection; if it is missing, this page has no way
                // to save.
                FieldInfo fi = typeof(UIOptionWindow).GetField(
                    "applyButton", BindingFlags.Instance | BindingFlags.Public);
                UIButton apply = fi != null ? fi.GetValue(window) as UIButton : null;
                if (apply == null)
                {
                    Plugin.Log.LogWarning("[模型页] 找不到 applyButton，配置将无法保存。");
                    return;
                }
                apply.onClick += _ => Save();
                _applyHooked = true;
                _applyHookedWindow = window;
                Plugin.Log.LogInfo("[模型页] 已把配置保存挂到「应用设置」上。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[模型页] 挂接 applyButton 失败：" + e.Message);
            }
        }

        /// <summary>给本页建一个隐藏的 revert 占位按钮：有 revert-button 模板就克隆它，没有就用空 UIButton。</summary>
        private static UIButton CreateHiddenRevertSlot(Transform root, Transform template)
        {
            // Without a native revert button an inactive empty object with a bare UIButton fills
            // the slot.
            if (template == null)
            {
                Plugin.Log.LogWarning("[模型页] 原生页签里没有 revert-button，用空 UIButton 占位。");
                GameObject empty = new GameObject("revert-slot-hidden", typeof(RectTransform));
                empty.transform.SetParent(root, false);
                empty.SetActive(false);
                return empty.AddComponent<UIButton>();
            }
            Transform clone = UnityEngine.Object.Instantiate(template, root, false);
            clone.name = "revert-slot-hidden";
            // ignoreLayout keeps the clone out of any layout group even if it were activated; it
            // is also made non-interactable and inactive.
            LayoutElement le = clone.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = clone.gameObject.AddComponent<LayoutElement>();
            }
            le.ignoreLayout = true;
            UIButton btn = clone.GetComponent<UIButton>();
            if (btn != null && btn.button != null)
            {
                btn.button.interactable = false;
            }
            clone.gameObject.SetActive(false);
            return btn;
        }

        // ------------------------------------------------------------------ 编辑器

        private static ProviderDraft SelectedDraft
        {
            // Falls back to the first draft when the selected id is empty or no longer exists, so
            // most editor code only needs to handle the empty list.
            get
            {
                for (int i = 0; i < _providers.Count; i++)
                {
                    if (_providers[i].Id == _selectedProvider)
                    {
                        return _providers[i];
                    }
                }
                return _providers.Count > 0 ? _providers[0] : null;
            }
        }

        // ------------------------------------------------------------------ 从配置刷新 UI

        private static void RefreshFromConfig(bool force = false)
        {
            // The pending flag is cleared even when the reload is skipped for unsaved edits below,
            // so the skipped config is only picked up after a later change or a forced refresh.
            _refreshPending = false;
            ConfigState config = _client != null ? _client.Config : null;
            if (config == null)
            {
                // Offline: existing drafts are kept, a default is seeded only into an empty list,
                // and the UI is rebuilt with the offline hint.
                if (_providers.Count == 0)
                {
                    SeedDefaults();
                }
                SetHint(Strings.Get("model.status.offline"), ok: false);
                RebuildAll();
                return;
            }

            if (_dirty && !force)
            {
                // 未保存的本地修改不能被刷新覆盖——保存后由 sidecar 的回包重新进来。
                return;
            }

            // From here the drafts are rebuilt wholly from config; any unsaved local state,
            // including the removed set, is discarded.
            _providers.Clear();
            _removed.Clear();
            foreach (ProviderInfo p in config.Providers)
            {
                // Entries without an id are skipped; a missing name falls back to the id, and
                // models get the same id fallback for their names.
                if (p == null || string.IsNullOrEmpty(p.Id))
                {
                    continue;
                }
                ProviderDraft draft = new ProviderDraft
                {
                    Id = p.Id,
                    Name = string.IsNullOrEmpty(p.Name) ? p.Id : p.Name,
                    HasKey = p.HasKey,
                    BaseUrl = p.BaseUrl ?? string.Empty,
                    IsActive = p.Id == config.Provider
                };
                foreach (ModelInfo m in p.Models)
                {
                    if (m == null || string.IsNullOrEmpty(m.Id))
                    {
                        continue;
                    }
                    draft.Models.Add(new ModelDraft
                    {
                        Id = m.Id,
                        Name = string.IsNullOrEmpty(m.Name) ? m.Id : m.Name
                    });
                }
                _providers.Add(draft);
            }

            // sidecar 的列表为空但回了当前供应商时，至少让用户看到他在用的那个。
            if (_providers.Count == 0 && !string.IsNullOrEmpty(config.Provider))
            {
                ProviderDraft only = new ProviderDraft
                {
                    Id = config.Provider,
                    Name = DisplayName(config.Provider),
                    HasKey = config.IsReady,
                    IsActive = true
                };
                if (!string.IsNullOrEmpty(config.Model))
                {
                    only.Models.Add(new ModelDraft { Id = config.Model, Name = config.Model });
                }
                _providers.Add(only);
            }

            // If neither source produced a provider, the default provider is seeded.
            if (_providers.Count == 0)
            {
                SeedDefaults();
            }

            _activeProvider = config.Provider ?? string.Empty;
            _activeModel = config.Model ?? string.Empty;
            // Selection is kept when that id still exists; otherwise the active provider is chosen
            // if present, else the first draft.
            bool selectedStillExists = false;
            foreach (ProviderDraft d in _providers)
            {
                if (d.Id == _selectedProvider)
                {
                    selectedStillExists = true;
                }
            }
            if (!selectedStillExists)
            {
                _selectedProvider = _providers[0].Id;
                foreach (ProviderDraft d in _providers)
                {
                    if (d.Id == _activeProvider)
                    {
                        _selectedProvider = d.Id;
                    }
                }
            }

            _dirty = false;
            _suppressFieldEvents = true;
            try
            {
                if (_apiKeyField != null)
                {
                    // Keys are never read back from config; HasKey only switches the placeholder
                    // text.
                    _apiKeyField.text = string.Empty; // 密钥永远不回显，只提示「已保存」
                }
            }
            finally
            {
                _suppressFieldEvents = false;
            }

            RebuildAll();
            // A ready config shows the provider count as ok. Otherwise the sidecar's own message
            // is shown, or a need-key hint when it sent none.
            SetHint(config.IsReady
                ? Strings.Get("model.status.ready", _providers.Count)
                : string.IsNullOrEmpty(config.Message)
                    ? Strings.Get("model.status.need_key")
                    : config.Message, ok: config.IsReady);
        }

        private static void RebuildAll()
        {
            // Guarantees at least one draft before the lists are built.
            if (_providers.Count == 0)
            {
                SeedDefaults();
            }
            RebuildProviderList();
            RebuildModelList();
            RefreshEditor(resetInputs: true);
        }

        // ------------------------------------------------------------------ 列表行
        //
        // 每行都从一张隐藏的模板克隆，只改文字、颜色与点击回调。

        private static void RebuildProviderList()
        {
            // Each row is a fresh clone; old rows are destroyed, so listeners from earlier builds
            // do not pile up.
            ClearChildren(_providerList);
            if (_providers.Count == 0)
            {
                EmptyRow(_providerList, "model.provider.empty");
                return;
            }
            for (int i = 0; i < _providers.Count; i++)
            {
                ProviderDraft draft = _providers[i];
                bool selected = draft.Id == _selectedProvider;
                RectTransform row = InstantiateRow(_providerRowTemplate, _providerList,
                    "provider-" + draft.Id);
                if (row == null)
                {
                    return;
                }
                Image rowImage = row.GetComponent<Image>();
                rowImage.color = selected ? RowSelectedColor : RowBgColor;
                // draft is a per-iteration local, so each row selects its own provider.
                row.GetComponent<Button>().onClick.AddListener(() => { SelectProvider(draft.Id); });

                // The dot is green when the sidecar holds a key or one has been typed but not yet
                // saved.
                bool ready = draft.HasKey || !string.IsNullOrEmpty(draft.ApiKey);
                Image dot = row.Find("key-dot").GetComponent<Image>();
                dot.color = ready ? KeyOkColor : KeyMissingColor;

                Text nameText = row.Find("name").GetComponent<Text>();
                nameText.text = draft.Name;
                nameText.color = selected ? Color.white : LabelColor;

                Text countText = row.Find("count").GetComponent<Text>();
                countText.text = draft.Models.Count.ToString();
            }
        }

        private static void RebuildModelList()
        {
            ClearChildren(_modelList);
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                EmptyRow(_modelList, "model.provider.missing");
                return;
            }
            // An empty provider still falls through to _modelCount below, which then reads 0.
            if (draft.Models.Count == 0)
            {
                EmptyRow(_modelList, "model.empty");
            }
            for (int i = 0; i < draft.Models.Count; i++)
            {
                ModelDraft model = draft.Models[i];
                // A model is marked current only when both the provider and the model id match the
                // active pair.
                bool current = draft.Id == _activeProvider && model.Id == _activeModel;
                RectTransform row = InstantiateRow(_modelRowTemplate, _modelList,
                    "model-" + model.Id);
                if (row == null)
                {
                    return;
                }
                Image rowImage = row.GetComponent<Image>();
                rowImage.color = current ? RowSelectedColor : RowBgColor;
                row.GetComponent<Button>().onClick.AddListener(() => { SetActiveModel(draft.Id, model.Id); });

                Text nameText = row.Find("name").GetComponent<Text>();
                nameText.text = model.Name;
                nameText.color = current ? Color.white : LabelColor;

                Transform badge = row.Find("badge");
                badge.gameObject.SetActive(current);
                if (current)
                {
                    badge.GetComponent<Text>().text = Strings.Get("model.current");
                }

                Transform delete = row.Find("delete-button");
                // Delete removes the model from this draft by id; the change is local until Save.
                delete.GetComponent<Button>().onClick.AddListener(() => { RemoveModel(draft.Id, model.Id); });
            }
            if (_modelCount != null)
            {
                _modelCount.text = Strings.Get("model.count", draft.Models.Count);
            }
        }

        /// <summary>把选中供应商的各处写成 UI：标题、下拉框、密钥标记、密钥输入框、URL 框、模型数、提示。</summary>
        private static void RefreshEditor(bool resetInputs)
        {
            ProviderDraft draft = SelectedDraft;
            bool hasDraft = draft != null;
            if (_editorTitle != null)
            {
                _editorTitle.text = hasDraft ? draft.Name : Strings.Get("model.provider.none");
            }
            // 预设供应商下拉框跟着编辑器走：选中项反映当前供应商。
            if (_presetCombo != null)
            {
                _suppressPresetEvent = true;
                try
                {
                    _presetCombo.itemIndex = hasDraft
                        ? PresetComboIndex(draft.Id)
                        : 0;
                }
                finally
                {
                    _suppressPresetEvent = false;
                }
            }

            // 换供应商时把上一个的测试结果清掉，免得新供应商头上挂着别家的「可用」。
            if (_keyTestStatus != null && resetInputs)
            {
                _keyTestStatus.text = string.Empty;
                _keyTestStatus.color = DimColor;
            }
            if (_keyDot != null)
            {
                bool ready = hasDraft && (draft.HasKey || !string.IsNullOrEmpty(draft.ApiKey));
                _keyDot.color = ready ? KeyOkColor : KeyMissingColor;
            }
            if (_apiKeyField != null)
            {
                Text ph = _apiKeyField.placeholder as Text;
                if (ph != null)
                {
                    ph.text = hasDraft && draft.HasKey
                        ? Strings.Get("model.api_key.placeholder_set")
                        : Strings.Get("model.api_key.placeholder");
                    ph.color = PlaceholderColor;
                }
                // Only a full reset rewrites the key field with the draft's unsaved key; partial
                // refreshes leave what the user is typing.
                if (resetInputs)
                {
                    _suppressFieldEvents = true;
                    try
                    {
                        _apiKeyField.text = hasDraft ? draft.ApiKey : string.Empty;
                    }
                    finally
                    {
                        _suppressFieldEvents = false;
                    }
                }
            }
            // The URL field is rewritten on full resets, or on partial ones when the user is not
            // typing in it.
            if (_baseUrlField != null && (resetInputs || !_baseUrlField.isFocused))
            {
                _suppressFieldEvents = true;
                try
                {
                    _baseUrlField.text = hasDraft ? draft.BaseUrl : string.Empty;
                }
                finally
                {
                    _suppressFieldEvents = false;
                }
            }
            if (_modelCount != null)
            {
                _modelCount.text = hasDraft ? Strings.Get("model.count", draft.Models.Count) : string.Empty;
            }

            if (_editorHint != null)
            {
                // Priority: no provider, then a provider without models (which Save would reject),
                // then unsaved changes, then the neutral select hint.
                if (!hasDraft)
                {
                    _editorHint.text = Strings.Get("model.provider.missing");
                    _editorHint.color = HintWarnColor;
                }
                else if (draft.Models.Count == 0)
                {
                    _editorHint.text = Strings.Get("model.none_hint");
                    _editorHint.color = HintWarnColor;
                }
                else if (_dirty)
                {
                    _editorHint.text = Strings.Get("model.hint.save");
                    _editorHint.color = HintColor;
                }
                else
                {
                    _editorHint.text = Strings.Get("model.hint.select");
                    _editorHint.color = DimColor;
                }
            }
        }

        // ------------------------------------------------------------------ 按钮回调

        private static void SelectProvider(string id)
        {
            // Changing the selection rebuilds both lists and fully resets the editor inputs.
            _selectedProvider = id;
            RebuildProviderList();
            RebuildModelList();
            RefreshEditor(resetInputs: true);
        }

        /// <summary>「加入」按钮：把供应商记进列表——密钥 / URL 留在各自输入框里，点「应用设置」才提交。</summary>
        private static void OnAddProvider()
        {
            // Ids are trimmed and lowercased, for example " OpenAI " becomes "openai", then
            // limited to letters, digits, '-', '_' and '.'.
            string id = (Trim(_addProviderField) ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrEmpty(id))
            {
                SetEditorHint(Strings.Get("model.provider.id_required"), warn: true);
                return;
            }
            if (!IsValidProviderId(id))
            {
                SetEditorHint(Strings.Get("model.provider.id_invalid"), warn: true);
                return;
            }
            foreach (ProviderDraft existing in _providers)
            {
                // An existing id is not added twice; that provider is selected and a duplicate
                // warning shown.
                if (existing.Id == id)
                {
                    SelectProvider(id);
                    SetEditorHint(Strings.Get("model.provider.duplicate"), warn: true);
                    return;
                }
            }
            // New drafts start with no key, no URL and no models; Save rejects the draft until it
            // has a model.
            ProviderDraft draft = new ProviderDraft { Id = id, Name = DisplayName(id), HasKey = false, BaseUrl = string.Empty };
            _providers.Add(draft);
            // Re-adding an id deleted earlier in this session cancels its pending removal.
            _removed.Remove(id);
            _selectedProvider = id;
            _dirty = true;
            if (_addProviderField != null)
            {
                _addProviderField.text = string.Empty;
            }
            RebuildAll();
            SetEditorHint(Strings.Get("model.provider.added"), warn: false);
        }

        /// <summary>「删除」按钮。最后一个供应商删不掉。</summary>
        private static void OnDeleteProvider()
        {
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return;
            }
            // At least one provider must stay, so Save always has something to send.
            if (_providers.Count <= 1)
            {
                SetEditorHint(Strings.Get("model.provider.keep_one"), warn: true);
                return;
            }
            _removed.Add(draft.Id);
            _providers.Remove(draft);
            // Deleting the active provider moves the active pair to the first remaining provider
            // and its first model, or an empty model when it has none.
            if (_activeProvider == draft.Id)
            {
                _activeProvider = _providers[0].Id;
                _activeModel = _providers[0].Models.Count > 0 ? _providers[0].Models[0].Id : string.Empty;
            }
            _selectedProvider = _providers[0].Id;
            _dirty = true;
            RebuildAll();
            SetHint(Strings.Get("model.provider.deleted"), ok: false);
        }

        private static void OnAddModel()
        {
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return;
            }
            // Model ids are only trimmed, not lowercased or character-checked; duplicates are
            // detected by exact id match within this provider.
            string id = Trim(_addModelField);
            if (string.IsNullOrEmpty(id))
            {
                SetEditorHint(Strings.Get("model.id.required"), warn: true);
                return;
            }
            foreach (ModelDraft existing in draft.Models)
            {
                if (existing.Id == id)
                {
                    SetEditorHint(Strings.Get("model.duplicate"), warn: true);
                    return;
                }
            }
            draft.Models.Add(new ModelDraft { Id = id, Name = id });
            // 当前供应商还没有选用模型时，新建的模型自动设为当前模型。
            if (draft.Id == _activeProvider && string.IsNullOrEmpty(_activeModel))
            {
                _activeModel = id;
            }
            _dirty = true;
            if (_addModelField != null)
            {
                _addModelField.text = string.Empty;
            }
            RebuildModelList();
            RefreshEditor(resetInputs: false);
            SetEditorHint(Strings.Get("model.added"), warn: false);
        }

        private static void RemoveModel(string providerId, string modelId)
        {
            ProviderDraft draft = null;
            // Scans all drafts; if none has this id the call does nothing.
            foreach (ProviderDraft d in _providers)
            {
                if (d.Id == providerId)
                {
                    draft = d;
                }
            }
            if (draft == null)
            {
                return;
            }
            draft.Models.RemoveAll(m => m.Id == modelId);
            // Removing the active model moves the active choice to the provider's first remaining
            // model, or empty when none remain.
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
            // Only local state changes; the sidecar learns of the new active pair on the next
            // Save.
            _activeProvider = providerId;
            _activeModel = modelId;
            foreach (ProviderDraft d in _providers)
            {
                d.IsActive = d.Id == providerId;
            }
            _dirty = true;
            RebuildProviderList();
            RebuildModelList();
            RefreshEditor(resetInputs: false);
            SetHint(Strings.Get("model.active"), ok: false);
        }

        // ------------------------------------------------------------------ 字段回调

        private static void OnApiKeyChanged(string value)
        {
            // Writes made by code are muted through _suppressFieldEvents; only user typing reaches
            // the draft.
            if (_suppressFieldEvents)
            {
                return;
            }
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return;
            }
            // The typed key is stored in plain text on the draft until Save sends it and clears
            // it.
            draft.ApiKey = value ?? string.Empty;
            _dirty = true;
            // 手上改了密钥，之前那次测试针对的就是另一把密钥——撤掉它，免得误读成「当前密钥可用」。
            if (_keyTestStatus != null)
            {
                _keyTestStatus.text = string.Empty;
                _keyTestStatus.color = DimColor;
            }
            if (_keyDot != null)
            {
                _keyDot.color = draft.HasKey || !string.IsNullOrEmpty(draft.ApiKey)
                    ? KeyOkColor
                    : KeyMissingColor;
            }
        }

        private static void OnBaseUrlChanged(string value)
        {
            // Same muting rule as the key field; a URL change also clears the last test result,
            // since it was for the old endpoint.
            if (_suppressFieldEvents)
            {
                return;
            }
            ProviderDraft draft = SelectedDraft;
            if (draft == null)
            {
                return;
            }
            draft.BaseUrl = value ?? string.Empty;
            _dirty = true;
            if (_keyTestStatus != null)
            {
                _keyTestStatus.text = string.Empty;
                _keyTestStatus.color = DimColor;
            }
        }

        // ------------------------------------------------------------------ 保存

        private static bool IsKnownProvider(string id)
        {
            // Ids the code treats as having an endpoint built into the sidecar; only these may
            // have an empty API URL when fetching, testing or saving. The check is
            // case-insensitive.
            switch ((id ?? string.Empty).ToLowerInvariant())
            {
                case DefaultProvider:
                case "cerebras":
                case "together":
                case "openai":
                case "google":
                case "nvidia":
                case "anthropic":
                case "fireworks":
                case "google-vertex":
                case "moonshotai-cn":
                case "zai-coding-cn":
                case "amazon-bedrock":
                case "github-copilot":
                case "openrouter":
                case "moonshotai":
                case "minimax-cn":
                case "xai":
                case "zai":
                case "groq":
                case "qwen":
                case "mistral":
                case "minimax":
                case "vercel-ai-gateway":
                case "openai-codex":
                case "azure-openai-responses":
                case "qwen-token-plan":
                case "huggingface":
                    return true;
                default:
                    return false;
            }
        }

        private static void Save()
        {
            // Without a client nothing is sent and the drafts stay dirty.
            if (_client == null)
            {
                SetHint(Strings.Get("model.save.offline"), ok: false);
                return;
            }
            if (_providers.Count == 0)
            {
                SetHint(Strings.Get("model.save.no_provider"), ok: false);
                return;
            }

            // 没有模型的供应商不能提交：选中第一个不合格的供应商并提示。
            foreach (ProviderDraft d in _providers)
            {
                if (d.Models.Count <= 0)
                {
                    _selectedProvider = d.Id;
                    SelectProvider(d.Id);
                    SetEditorHint(Strings.Get("model.save.provider_no_model", d.Name), warn: true);
                    return;
                }
            }
            // 不在内置列表里的供应商必须有 API URL；内置供应商可以留空。
            foreach (ProviderDraft d in _providers)
            {
                if (!IsKnownProvider(d.Id))
                {
                    string apiUrl = (d.BaseUrl ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(apiUrl))
                    {
                        _selectedProvider = d.Id;
                        SelectProvider(d.Id);
                        SetEditorHint(Strings.Get("model.save.provider_no_url", d.Name), warn: true);
                        return;
                    }
                }
            }
            // If no complete active pair is set, the first provider and its first model are used;
            // after the checks above that provider has at least one model.
            if (string.IsNullOrEmpty(_activeProvider) || string.IsNullOrEmpty(_activeModel))
            {
                ProviderDraft first = _providers[0];
                _activeProvider = first.Id;
                _activeModel = first.Models.Count > 0 ? first.Models[0].Id : string.Empty;
            }

            // Builds an object keyed by provider id, for example {"openai": {"baseUrl": null,
            // "models": [{"id": "m1", "name": "m1"}]}}; apiKey is included only when a non-blank
            // key was typed.
            JsonValue providers = JsonValue.NewObject();
            foreach (ProviderDraft p in _providers)
            {
                JsonValue entry = JsonValue.NewObject();
                string key = p.ApiKey != null ? p.ApiKey.Trim() : string.Empty;
                if (key.Length > 0)
                {
                    entry.Set("apiKey", key);
                }
                // An empty URL is sent as JSON null, otherwise the trimmed URL.
                entry.Set("baseUrl", string.IsNullOrEmpty(p.BaseUrl)
                    ? JsonValue.Null
                    : JsonValue.Of(p.BaseUrl.Trim()));
                JsonValue models = JsonValue.NewArray();
                foreach (ModelDraft m in p.Models)
                {
                    JsonValue model = JsonValue.NewObject();
                    model.Set("id", m.Id);
                    model.Set("name", string.IsNullOrEmpty(m.Name) ? m.Id : m.Name);
                    models.Add(model);
                }
                entry.Set("models", models);
                providers.Set(p.Id, entry);
            }

            JsonValue removed = JsonValue.NewArray();
            foreach (string id in _removed)
            {
                removed.Add(id);
            }

            // Only the per-provider map, the removals and the active pair are sent; the
            // single-provider arguments are left null.
            string requestId = _client.SendConfigSet(
                provider: null,
                model: null,
                apiKey: null,
                baseUrl: null,
                providerConfig: providers,
                removeProviders: removed,
                activeProvider: _activeProvider,
                activeModel: _activeModel);
            // An empty id means the client did not send, so the drafts keep their keys and stay
            // dirty for another try.
            if (string.IsNullOrEmpty(requestId))
            {
                SetHint(Strings.Get("model.save.not_sent"), ok: false);
                Plugin.Log.LogWarning("[模型页] 配置未发送（客户端未就绪）。");
                return;
            }

            // After sending, every typed key is dropped from memory and the provider is treated as
            // having a stored key; the sidecar's ConfigChanged then triggers a fresh reload.
            foreach (ProviderDraft d in _providers)
            {
                if (!string.IsNullOrEmpty(d.ApiKey))
                {
                    d.HasKey = true;
                }
                d.ApiKey = string.Empty;
            }
            _suppressFieldEvents = true;
            try
            {
                if (_apiKeyField != null)
                {
                    _apiKeyField.text = string.Empty;
                }
            }
            finally
            {
                _suppressFieldEvents = false;
            }
            // Cleared before any reply arrives, so the next refresh may replace the drafts with
            // the sidecar's config.
            _dirty = false;
            SetHint(Strings.Get("model.save.submitted"), ok: true);
            Plugin.Log.LogInfo("[模型页] 已提交 " + _providers.Count
                + " 个供应商，当前 " + _activeProvider + "/" + _activeModel + "。");
        }

        // ------------------------------------------------------------------ 一些小工具

        private static void SeedDefaults()
        {
            // Only fills an empty list; it also makes the default the selected and active provider
            // with no active model.
            if (_providers.Count > 0)
            {
                return;
            }
            ProviderDraft deepseek = new ProviderDraft
            {
                Id = DefaultProvider,
                Name = "DeepSeek",
                HasKey = false,
                BaseUrl = string.Empty
            };
            _providers.Add(deepseek);
            _selectedProvider = DefaultProvider;
            _activeProvider = DefaultProvider;
            _activeModel = string.Empty;
        }

        private static string DisplayName(string id)
        {
            // Display names for common ids; any other id is returned unchanged, with its original
            // casing.
            switch ((id ?? string.Empty).ToLowerInvariant())
            {
                case "deepseek":
                    return "DeepSeek";
                case "openai":
                    return "OpenAI";
                case "anthropic":
                    return "Anthropic";
                case "google":
                    return "Google";
                case "openrouter":
                    return "OpenRouter";
                case "xai":
                    return "xAI";
                case "groq":
                    return "Groq";
                case "mistral":
                    return "Mistral";
                case "cerebras":
                    return "Cerebras";
                case "moonshotai":
                    return "Moonshot";
                case "minimax":
                    return "MiniMax";
                case "zai":
                    return "Z.ai";
                case "together":
                    return "Together";
                case "fireworks":
                    return "Fireworks";
                case "nvidia":
                    return "NVIDIA";
                case "github-copilot":
                    return "GitHub Copilot";
                default:
                    return id;
            }
        }

        // ------------------------------------------------------------------ 供应商 ID 白名单

        private static bool IsValidProviderId(string id)
        {
            // Accepts ASCII letters, digits, '-', '_' and '.' only; an empty id is rejected.
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            foreach (char c in id)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.'))
                {
                    return false;
                }
            }
            return true;
        }

        private static string Trim(InputField field)
        {
            // Returns null for a missing field, otherwise the trimmed text, which may be empty.
            if (field == null || field.text == null)
            {
                return null;
            }
            return field.text.Trim();
        }

        /// <summary>
        /// Writes the page-wide status line: ok uses the green hint colour, anything else the
        /// warning colour.
        /// </summary>
        private static void SetHint(string text, bool ok)
        {
            if (_hint == null)
            {
                return;
            }
            _hint.text = text;
            _hint.color = ok ? HintOkColor : HintWarnColor;
        }

        /// <summary>
        /// Writes the editor's own hint line, in the warning colour or the neutral hint colour.
        /// </summary>
        private static void SetEditorHint(string text, bool warn)
        {
            if (_editorHint == null)
            {
                return;
            }
            _editorHint.text = text;
            _editorHint.color = warn ? HintWarnColor : HintColor;
        }

        // ------------------------------------------------------------------ 草稿数据

        private sealed class ProviderDraft
        {
            /// <summary>
            /// Id is the key used everywhere: selection, active pair, Save's JSON object and the
            /// removed set. HasKey reports whether the sidecar holds a key; IsActive mirrors the
            /// active provider.
            /// </summary>
            public string Id;
            public string Name;
            public bool HasKey;
            public bool IsActive;
            /// <summary>输入框的当前值：空串 = 不改密钥，非空 = 本次提交的新密钥。</summary>
            public string ApiKey = string.Empty;
            /// <summary>API 端点根 URL；空串表示用 sidecar 自带。</summary>
            public string BaseUrl = string.Empty;
            /// <summary>
            /// Models in display and save order; the first one is the fallback whenever the active
            /// model has to be replaced.
            /// </summary>
            public readonly List<ModelDraft> Models = new List<ModelDraft>();
        }

        private sealed class ModelDraft
        {
            /// <summary>
            /// Name defaults to Id when a model is added by hand, and Save falls back to Id when it
            /// is empty.
            /// </summary>
            public string Id;
            public string Name;
        }
    }
}
