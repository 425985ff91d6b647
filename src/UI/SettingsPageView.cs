/*
 * Turns a settings-page prefab from the UI asset bundle into a live view. Create instantiates the
 * prefab, looks up every node it needs by fixed child paths, fills in localized texts, fonts,
 * version info and a QR texture, and then hooks up button listeners. Bind collects every path that
 * fails into one list, and Create throws if that list is not empty, so a returned view has all its
 * bound fields set. Show switches between six panes and restyles the nav buttons. The last section
 * shown is kept in a static field, and ServerVersion and DataDirProvider are static inputs that
 * callers set before RefreshVersions or the diagnostics copy reads them.
 */
using System.Collections.Generic;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 设置页的控制器。界面本体已经是 bundle 里的 prefab；这里只负责三件事：
    /// 绑定节点、导航、把按钮接到动作上。
    /// </summary>
    internal sealed class SettingsPageView
    {
        /// <summary>
        /// Create loads this asset name through WindowPrefab.LoadAsset and throws if nothing comes
        /// back.
        /// </summary>
        public const string PrefabAssetName = "DallaTorSettingsPage";
        /// <summary>
        /// These ids are registered by AddNav in Bind. Show ignores any id that is not among them,
        /// and the same strings are passed to SectionChanged.
        /// </summary>
        public const string SectionGeneral = "general";
        public const string SectionKeys = "keys";
        public const string SectionModel = "model";
        public const string SectionSessions = "sessions";
        public const string SectionTools = "tools";
        public const string SectionAbout = "about";

        /// <summary>
        /// Create sets this to the instantiated prefab. Every other component field below is filled
        /// by Bind, and Create throws when any path or component is missing, so none of them are
        /// null on a view that Create returned.
        /// </summary>
        public RectTransform Root;

        // 服务商 / 模型 两栏的内容容器。
        public RectTransform ProviderList;
        public RectTransform ModelList;
        /// <summary>
        /// Bound under the provider preset row. This class only locates it and never fills it.
        /// </summary>
        public RectTransform PresetHost;

        // 输入框：「添加」一行的两个，以及编辑器里的三个。
        public InputField AddProviderField;
        public InputField AddModelField;
        public Text EditorTitle;
        public Image KeyDot;
        /// <summary>
        /// Its placeholder text, like those of the other input fields, is set by ApplyTexts after
        /// binding.
        /// </summary>
        public InputField ApiKeyField;
        public InputField BaseUrlField;
        public Text ModelCount;
        public Text EditorHint;
        public Text Hint;

        // 连接测试 / 模型推荐。
        public Text KeyTestStatus;
        public Button TestKeyButton;
        public Text TestKeyLabel;
        public Button CatalogButton;
        public Text CatalogLabel;
        public Button AddProviderButton;
        public Button AddModelButton;
        public Button DeleteProviderButton;
        public Button CatalogCloseButton;
        public RectTransform CatalogPopup;
        public RectTransform CatalogList;
        public Text CatalogTitle;
        public Text CatalogHint;

        // 卡片模板。
        public GameObject ProviderRowTemplate;
        /// <summary>
        /// Template nodes live under the prefab's top-level templates node rather than inside a
        /// pane. Bind only checks that they exist.
        /// </summary>
        public GameObject ModelRowTemplate;
        public GameObject CatalogRowTemplate;
        public GameObject EmptyRowTemplate;

        // 权限（常规页）。
        public Button PermissionReadonly;
        /// <summary>
        /// WireActions makes each permission button call SelectPermission with its own level
        /// string. TintPermission recolors the button's target graphic and a child named radio.
        /// </summary>
        public Button PermissionLimited;
        public Button PermissionTakeover;

        // 版本卡与关于页。
        public Text VersionPlugin;
        /// <summary>
        /// The version texts and DataDirValue are written only by RefreshVersions, once during Bind
        /// and again whenever a caller runs it.
        /// </summary>
        public Text VersionBepInEx;
        public Text VersionSidecar;
        public Text VersionProtocol;
        public Text VersionGame;
        public Text VersionUnity;
        /// <summary>
        /// LoadQrTexture replaces this image's texture when the bundle has one; otherwise the
        /// prefab's own texture stays.
        /// </summary>
        public RawImage QrImage;
        public Button KeysResetButton;
        public InputField SessionSearch;
        public Button SessionsOnlyCurrent;
        public Text SessionsCount;
        public RectTransform SessionsList;
        public GameObject ConversationGroupTemplate;
        public GameObject ConversationGapTemplate;
        public GameObject ConversationRowTemplate;
        /// <summary>
        /// Bound inside the conversation-row template rather than a live pane. ApplyTexts gives it
        /// its placeholder.
        /// </summary>
        public InputField ConversationRenameInput;
        public InputField ToolSearch;
        public Button ToolChipAll;
        public Button ToolChipRead;
        public Button ToolChipWrite;
        public Button ToolChipKb;
        public Button ToolChipBlueprint;
        public Button ToolChipScript;
        /// <summary>
        /// ApplyTexts sets the labels of the kb, bp, script and third chips; the remaining chip
        /// labels come from the prefab.
        /// </summary>
        public Button ToolChipThird;
        public Button ToolsEnableAll;
        public RectTransform ToolsList;
        public GameObject ToolRowTemplate;
        public GameObject ToolGroupTitleTemplate;
        public GameObject ToolGapTemplate;
        public Text ToolsLegend;

        public Button CopyDirButton;
        public Button CopyDiagnosticsButton;
        /// <summary>
        /// WireActions makes this button copy GroupNumber.
        /// </summary>
        public Button CopyGroupButton;
        /// <summary>
        /// The copy-dir button copies this text as it reads at click time, so it reflects the most
        /// recent RefreshVersions.
        /// </summary>
        public Text DataDirValue;
        public Text PermissionStatus;

        /// <summary>
        /// Static, so it is shared by every instance. Each successful Show writes it, and a page
        /// created later can start where the last one left off. It stays null until the first Show.
        /// </summary>
        private static string _lastSection;

        public static string InitialSection
        {
            // Before any Show has run, the general section is the default.
            get { return _lastSection ?? SectionGeneral; }
        }

        /// <summary>
        /// Null means the sidecar is not connected. RefreshVersions and BuildDiagnostics read it
        /// when they run, so changing it does not update the version card until RefreshVersions is
        /// called again.
        /// </summary>
        public static string ServerVersion;
        /// <summary>
        /// Invoked on every RefreshVersions and every diagnostics copy. When it is null both use an
        /// empty string, and CopyText then leaves the clipboard alone.
        /// </summary>
        public static System.Func<string> DataDirProvider;

        /// <summary>
        /// This value is copied to the clipboard by CopyGroupButton.
        /// </summary>
        private const string GroupNumber = "123456789";
        /// <summary>
        /// Show uses these nav colors: a translucent tint behind the selected entry, a full-opacity
        /// label when selected, and a 0.62-alpha label when idle. Accent is also used for the
        /// selected permission radio.
        /// </summary>
        private static readonly Color SelectedBg = new Color(0.353f, 0.749f, 1f, 0.13f);
        private static readonly Color SelectedLabel = new Color(1f, 1f, 1f, 1f);
        private static readonly Color IdleLabel = new Color(1f, 1f, 1f, 0.62f);
        private static readonly Color Accent = new Color(0.353f, 0.749f, 1f, 1f);
        private static readonly Color Clear = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// WireActions matches these keys against the rest of a button name after the copy- prefix.
        /// The comparison is ordinal, so case must match exactly. For example, a button named
        /// copy-node copies the value stored under node. The copy-dir, copy-diagnostics and
        /// copy-group buttons also start with copy-, but dir, diagnostics and group are not keys
        /// here, so this loop adds no listener to them.
        /// </summary>
        private static readonly Dictionary<string, string> CreditsLinks = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "pi", "https://github.com/earendil-works/pi" },
            { "bepinex", "https://github.com/BepInEx/BepInEx" },
            { "node", "https://nodejs.org/" },
            { "ws", "https://github.com/websockets/ws" },
            { "typebox", "https://github.com/sinclairzx81/typebox" },
            { "quickjs", "https://github.com/quickjs-ng/quickjs" },
            { "dspcalc", "https://github.com/antian369/dsp-calc" },
            { "lucide", "https://lucide.dev/" },
            { "unityskills", "https://github.com/Unity-Technologies/skills" },
        };

        /// <summary>
        /// The background for the selected permission card, at 0.18 alpha versus 0.13 for the nav.
        /// IdleDot colors the radio on the cards that are not selected.
        /// </summary>
        private static readonly Color SelectedPermBg = new Color(0.353f, 0.749f, 1f, 0.18f);
        private static readonly Color IdleDot = new Color(1f, 1f, 1f, 0.28f);

        /// <summary>
        /// Holds the widgets of one key-table row, built by AddKeyRow. Action is the string given
        /// there. This class binds the widgets but attaches no listeners to them.
        /// </summary>
        public sealed class KeyRowBinding
        {
            public string Action;
            public Text KeyLabel;
            public Button InputButton;
            public Text WaitingText;
            public Text ConflictText;
            public Button DefaultButton;
            public Button ClearButton;
        }

        /// <summary>
        /// Rows are added in the order hotkey, send, newline, which follows the AddKeyRow calls in
        /// Bind.
        /// </summary>
        public readonly List<KeyRowBinding> KeyRows = new List<KeyRowBinding>();

        /// <summary>
        /// Pairs one nav button with the pane it reveals, plus the three graphics that Show
        /// recolors.
        /// </summary>
        private sealed class NavEntry
        {
            public string Id;
            public Button Button;
            public Image Bar;
            public Text Label;
            public Image Background;
            public RectTransform Pane;
        }

        /// <summary>
        /// Filled in AddNav call order. Show checks this list to decide whether an id is valid.
        /// </summary>
        private readonly List<NavEntry> _nav = new List<NavEntry>();
        /// <summary>
        /// Create never calls Show, so until Show runs, this value and the panes' active states
        /// come from the field default and the prefab, not from any switch.
        /// </summary>
        private string _current = SectionGeneral;

        /// <summary>
        /// Raised at the end of every successful Show, after panes and colors are updated. It fires
        /// even when the id equals the current section.
        /// </summary>
        public event System.Action<string> SectionChanged;
        /// <summary>
        /// Only SelectPermission raises this. SetPermissionLevel updates the visuals without
        /// raising it, so code that reflects an existing level can call that instead and avoid a
        /// feedback loop.
        /// </summary>
        public event System.Action<string> PermissionSelected;
        public string CurrentSection { get { return _current; } }

        /// <summary>
        /// The order matters. Bind must finish and pass before ApplyTexts, LoadQrTexture and
        /// WireActions, because those use the bound fields, and WireActions also searches under
        /// Root.
        /// </summary>
        public static SettingsPageView Create(Transform parent, Font font)
        {
            GameObject prefab = WindowPrefab.LoadAsset<GameObject>(PrefabAssetName);
            if (prefab == null)
            {
                throw new System.InvalidOperationException("bundle 里没有设置页 prefab（" + PrefabAssetName + "），请重新打 UI AssetBundle。");
            }
            // Passing false as the third argument keeps the prefab's local layout relative to
            // parent instead of preserving its world position.
            GameObject instance = Object.Instantiate(prefab, parent, false);
            instance.name = "settings-page";
            RectTransform rt = instance.GetComponent<RectTransform>();
            UiFactory.Stretch(rt, 0, 0, 0, 0);
            SettingsPageView view = new SettingsPageView();
            view.Root = rt;

            // Bind appends every failing path instead of stopping at the first, so the exception
            // message lists all the missing nodes at once.
            List<string> missing = new List<string>();
            view.Bind(rt, missing);
            if (missing.Count > 0)
            {
                // 名字对不上就整个不显示，总比列表错位成「啥都没有」强。
                Object.Destroy(instance);
                throw new System.InvalidOperationException("设置页 prefab 缺节点：" + string.Join(", ", missing));
            }
            // Runs after binding because SetPlaceholder uses the bound input fields. Text nodes it
            // cannot find by path are skipped without adding to missing.
            view.ApplyTexts(font);
            view.LoadQrTexture();
            view.WireActions();
            return view;
        }

        /// <summary>
        /// Transform.Find takes slash-separated paths relative to root, so each string here must
        /// match the prefab hierarchy exactly, node name by node name.
        /// </summary>
        private void Bind(Transform root, List<string> missing)
        {
            // 模型页嵌套较深，统一从这一段开始找。
            const string pane = "content/pane-model";
            ProviderList = Bind<RectTransform>(root, pane + "/page-body/provider-pane/provider-list/viewport/content", missing);
            ModelList = Bind<RectTransform>(root, pane + "/page-body/editor-pane/model-list/viewport/content", missing);
            PresetHost = Bind<RectTransform>(root, pane + "/page-body/provider-pane/provider-preset-row/preset-combo-host", missing);
            AddProviderField = Bind<InputField>(root, pane + "/page-body/provider-pane/add-provider-row/input", missing);
            AddModelField = Bind<InputField>(root, pane + "/page-body/editor-pane/add-model-row/input", missing);
            EditorTitle = Bind<Text>(root, pane + "/page-body/editor-pane/editor-head/title", missing);
            KeyDot = Bind<Image>(root, pane + "/page-body/editor-pane/editor-head/key-dot", missing);
            ApiKeyField = Bind<InputField>(root, pane + "/page-body/editor-pane/api-key-row/api-key-input", missing);
            BaseUrlField = Bind<InputField>(root, pane + "/page-body/editor-pane/base-url-row/base-url-input", missing);
            ModelCount = Bind<Text>(root, pane + "/page-body/editor-pane/models-head/count", missing);
            EditorHint = Bind<Text>(root, pane + "/page-body/editor-pane/editor-hint", missing);
            Hint = Bind<Text>(root, pane + "/hint-row/hint", missing);
            KeyTestStatus = Bind<Text>(root, pane + "/page-body/editor-pane/key-status", missing);
            TestKeyButton = Bind<Button>(root, pane + "/page-body/editor-pane/api-key-row/test-button", missing);
            TestKeyLabel = Bind<Text>(root, pane + "/page-body/editor-pane/api-key-row/test-button/label", missing);
            CatalogButton = Bind<Button>(root, pane + "/page-body/editor-pane/add-model-row/catalog-button", missing);
            CatalogLabel = Bind<Text>(root, pane + "/page-body/editor-pane/add-model-row/catalog-button/label", missing);
            AddProviderButton = Bind<Button>(root, pane + "/page-body/provider-pane/add-provider-row/button", missing);
            AddModelButton = Bind<Button>(root, pane + "/page-body/editor-pane/add-model-row/button", missing);
            DeleteProviderButton = Bind<Button>(root, pane + "/page-body/editor-pane/editor-head/delete-button", missing);

            // 推荐弹窗在 prefab 的最上层，盖住两栏。
            CatalogCloseButton = Bind<Button>(root, "model-catalog-popup/catalog-head/catalog-close-button", missing);
            CatalogPopup = Bind<RectTransform>(root, "model-catalog-popup", missing);
            CatalogList = Bind<RectTransform>(root, "model-catalog-popup/catalog-list/viewport/content", missing);
            CatalogTitle = Bind<Text>(root, "model-catalog-popup/catalog-head/title", missing);
            CatalogHint = Bind<Text>(root, "model-catalog-popup/catalog-hint-row/hint", missing);

            ProviderRowTemplate = BindNode(root, "templates/provider-row", missing);
            ModelRowTemplate = BindNode(root, "templates/model-row", missing);
            CatalogRowTemplate = BindNode(root, "templates/catalog-row", missing);
            EmptyRowTemplate = BindNode(root, "templates/empty-row", missing);

            const string gen = "content/pane-general/body/viewport/content/section";
            PermissionReadonly = Bind<Button>(root, gen + "/perm-row/perm-readonly", missing);
            PermissionLimited = Bind<Button>(root, gen + "/perm-row/perm-limited", missing);
            PermissionTakeover = Bind<Button>(root, gen + "/perm-row/perm-takeover", missing);
            DataDirValue = Bind<Text>(root, gen + "/version-card/kv-dir/path", missing);
            CopyDirButton = Bind<Button>(root, gen + "/version-card/kv-dir/copy-dir-button", missing);
            CopyDiagnosticsButton = Bind<Button>(root, "content/pane-general/body/viewport/content/general-actions/copy-diagnostics-button", missing);
            CopyGroupButton = Bind<Button>(root, "content/pane-about/body/viewport/content/group-card/copy-row/copy-group-button", missing);
            // Spelled out in full, this is the same path as gen plus /head/permission-status.
            PermissionStatus = Bind<Text>(root, "content/pane-general/body/viewport/content/section/head/permission-status", missing);
            const string versions = "content/pane-general/body/viewport/content/section/version-card";
            VersionPlugin = Bind<Text>(root, versions + "/kv-plugin/plugin-value", missing);
            VersionBepInEx = Bind<Text>(root, versions + "/kv-plugin/bepinex-value", missing);
            VersionSidecar = Bind<Text>(root, versions + "/kv-sidecar/sidecar-value", missing);
            VersionProtocol = Bind<Text>(root, versions + "/kv-sidecar/protocol-value", missing);
            VersionGame = Bind<Text>(root, versions + "/kv-game/game-value", missing);
            VersionUnity = Bind<Text>(root, versions + "/kv-game/unity-value", missing);
            // Placed here so the version card and DataDirValue are filled before Create returns.
            // It still runs before QrImage and the later fields are bound, which is why
            // RefreshVersions null-checks each text.
            RefreshVersions();
            QrImage = Bind<RawImage>(root, "content/pane-about/body/viewport/content/group-card/qr", missing);

            // The trailing slash lets AddKeyRow append the row name directly. For example,
            // row-open resolves its label at content/pane-keys/body/key-table/row-open/key-label.
            const string keys = "content/pane-keys/body/key-table/";
            AddKeyRow(root, missing, keys, "row-open", "hotkey");
            AddKeyRow(root, missing, keys, "row-send", "send");
            AddKeyRow(root, missing, keys, "row-newline", "newline");
            KeysResetButton = Bind<Button>(root, "content/pane-keys/body/keys-footer/reset-button", missing);

            const string sessions = "content/pane-sessions/body/";
            SessionSearch = Bind<InputField>(root, sessions + "toolbar/search", missing);
            SessionsOnlyCurrent = Bind<Button>(root, sessions + "toolbar/only-current", missing);
            SessionsCount = Bind<Text>(root, sessions + "toolbar/label", missing);
            SessionsList = Bind<RectTransform>(root, sessions + "list/viewport/content", missing);
            ConversationGroupTemplate = BindNode(root, "templates/conv-group", missing);
            ConversationGapTemplate = BindNode(root, "templates/conv-gap", missing);
            ConversationRowTemplate = BindNode(root, "templates/conv-row", missing);
            ConversationRenameInput = Bind<InputField>(root, "templates/conv-row/rename-input", missing);

            const string tools = "content/pane-tools/body/";
            ToolSearch = Bind<InputField>(root, tools + "toolbar/search", missing);
            ToolChipAll = Bind<Button>(root, tools + "toolbar/chip-all", missing);
            ToolChipRead = Bind<Button>(root, tools + "toolbar/chip-read", missing);
            ToolChipWrite = Bind<Button>(root, tools + "toolbar/chip-write", missing);
            ToolChipKb = Bind<Button>(root, tools + "toolbar/chip-kb", missing);
            ToolChipBlueprint = Bind<Button>(root, tools + "toolbar/chip-bp", missing);
            ToolChipScript = Bind<Button>(root, tools + "toolbar/chip-script", missing);
            ToolChipThird = Bind<Button>(root, tools + "toolbar/chip-third", missing);
            ToolsEnableAll = Bind<Button>(root, tools + "toolbar/enable-all", missing);
            ToolsList = Bind<RectTransform>(root, tools + "list/viewport/content", missing);
            ToolRowTemplate = BindNode(root, "templates/tool-row", missing);
            ToolGroupTitleTemplate = BindNode(root, "templates/group-title", missing);
            ToolGapTemplate = BindNode(root, "templates/tool-gap", missing);
            ToolsLegend = Bind<Text>(root, tools + "label", missing);

            // These six calls fix the order of _nav and register the only ids that Show accepts.
            AddNav(root, missing, SectionGeneral, "nav-general", "pane-general");
            AddNav(root, missing, SectionKeys, "nav-keys", "pane-keys");
            AddNav(root, missing, SectionModel, "nav-model", "pane-model");
            AddNav(root, missing, SectionSessions, "nav-sessions", "pane-sessions");
            AddNav(root, missing, SectionTools, "nav-tools", "pane-tools");
            AddNav(root, missing, SectionAbout, "nav-about", "pane-about");
        }

        /// <summary>
        /// Always appends a binding, even when some widgets are missing. Create throws in that
        /// case, so a partial row never reaches a caller.
        /// </summary>
        private void AddKeyRow(Transform root, List<string> missing, string table, string rowName, string action)
        {
            string row = table + rowName;
            var binding = new KeyRowBinding
            {
                Action = action,
                KeyLabel = Bind<Text>(root, row + "/key-label", missing),
                InputButton = Bind<Button>(root, row + "/input", missing),
                WaitingText = Bind<Text>(root, row + "/input/waiting-text", missing),
                ConflictText = Bind<Text>(root, row + "/conflict-text", missing),
                DefaultButton = Bind<Button>(root, row + "/default-button", missing),
                ClearButton = Bind<Button>(root, row + "/clear-button", missing)
            };
            KeyRows.Add(binding);
        }

        /// <summary>
        /// Resetting uvRect to the whole texture keeps any cropping set on the prefab's RawImage
        /// from applying to the loaded texture.
        /// </summary>
        private void LoadQrTexture()
        {
            if (QrImage == null)
            {
                return;
            }
            Texture2D qr = WindowPrefab.LoadAsset<Texture2D>("qq-group");
            if (qr != null)
            {
                QrImage.texture = qr;
                QrImage.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
        }

        /// <summary>
        /// Looks up the button, bar and label under nav/ and the pane under content/. The click
        /// listener calls Show with this entry's id.
        /// </summary>
        private void AddNav(Transform root, List<string> missing, string id, string navName, string paneName)
        {
            Button button = Bind<Button>(root, "nav/" + navName, missing);
            Image bar = Bind<Image>(root, "nav/" + navName + "/bar", missing);
            Text label = Bind<Text>(root, "nav/" + navName + "/label", missing);
            RectTransform pane = Bind<RectTransform>(root, "content/" + paneName, missing);
            // Without a button or pane there is nothing to toggle, so no entry is added. The
            // missing paths are already recorded, so Create will throw.
            if (button == null || pane == null)
            {
                return;
            }
            // The button's target graphic is preferred as the background, provided it is an Image;
            // otherwise an Image on the same object is used.
            Image bg = button.targetGraphic as Image;
            if (bg == null)
            {
                bg = button.GetComponent<Image>();
            }
            if (bg == null)
            {
                // The entry is still added after this, but the recorded name makes Create fail, so
                // it is never used.
                missing.Add("nav/" + navName + "(Image)");
            }
            _nav.Add(new NavEntry { Id = id, Button = button, Bar = bar, Label = label, Background = bg, Pane = pane });
            string target = id;
            button.onClick.AddListener(() => Show(target));
        }

        /// <summary>
        /// Attaches listeners to buttons that Bind found. The null checks only guard against a call
        /// before a successful Bind.
        /// </summary>
        private void WireActions()
        {
            if (PermissionReadonly != null)
            {
                PermissionReadonly.onClick.AddListener(() => SelectPermission("readonly"));
            }
            if (PermissionLimited != null)
            {
                PermissionLimited.onClick.AddListener(() => SelectPermission("limited"));
            }
            if (PermissionTakeover != null)
            {
                PermissionTakeover.onClick.AddListener(() => SelectPermission("takeover"));
            }
            if (CopyDirButton != null)
            {
                CopyDirButton.onClick.AddListener(() => CopyText(DataDirValue != null ? DataDirValue.text : string.Empty));
            }
            if (CopyDiagnosticsButton != null)
            {
                CopyDiagnosticsButton.onClick.AddListener(() => CopyText(BuildDiagnostics()));
            }
            if (CopyGroupButton != null)
            {
                CopyGroupButton.onClick.AddListener(() => CopyText(GroupNumber));
            }
            // Passing true includes inactive objects, so credit buttons in panes that are hidden
            // at this point are found too.
            Button[] buttons = Root.GetComponentsInChildren<Button>(true);
            foreach (Button button in buttons)
            {
                if (button.gameObject.name.StartsWith("copy-", System.StringComparison.Ordinal))
                {
                    string creditId = button.gameObject.name.Substring("copy-".Length);
                    string url;
                    if (CreditsLinks.TryGetValue(creditId, out url))
                    {
                        string target = url;
                        button.onClick.AddListener(() => CopyText(target));
                    }
                }
            }
        }

        /// <summary>
        /// Updates the visuals first and then notifies listeners with the same level string.
        /// </summary>
        public void SelectPermission(string level)
        {
            SetPermissionLevel(level);
            PermissionSelected?.Invoke(level);
        }

        /// <summary>
        /// Level matching ignores case, so ReadOnly selects the readonly card. An unrecognized
        /// level tints no card, yet the status text shows the limited name, because that is
        /// PermissionName's fallback.
        /// </summary>
        public void SetPermissionLevel(string level)
        {
            TintPermission(PermissionReadonly, "readonly", level);
            TintPermission(PermissionLimited, "limited", level);
            TintPermission(PermissionTakeover, "takeover", level);
            if (PermissionStatus != null)
            {
                PermissionStatus.text = Strings.Get("permission.status", PermissionName(level));
            }
        }

        /// <summary>
        /// Anything other than readonly or takeover, including null, maps to the limited name.
        /// </summary>
        private static string PermissionName(string level)
        {
            if (string.Equals(level, "readonly", System.StringComparison.OrdinalIgnoreCase))
            {
                return Strings.Get("permission.level.readonly");
            }
            if (string.Equals(level, "takeover", System.StringComparison.OrdinalIgnoreCase))
            {
                return Strings.Get("permission.level.takeover");
            }
            return Strings.Get("permission.level.limited");
        }

        /// <summary>
        /// Recolors a single card: the selected background or transparent, and the accent or idle
        /// dot on its radio child if that child has an Image.
        /// </summary>
        private static void TintPermission(Button card, string id, string current)
        {
            if (card == null)
            {
                return;
            }
            bool selected = string.Equals(id, current, System.StringComparison.OrdinalIgnoreCase);
            if (card.targetGraphic != null)
            {
                card.targetGraphic.color = selected ? SelectedPermBg : Clear;
            }
            Transform radio = card.transform.Find("radio");
            Image dot = radio != null ? radio.GetComponent<Image>() : null;
            if (dot != null)
            {
                dot.color = selected ? Accent : IdleDot;
            }
        }

        /// <summary>
        /// Null or empty text returns early, so the clipboard keeps whatever it held before.
        /// Otherwise GUIUtility.systemCopyBuffer puts the text on the system clipboard.
        /// </summary>
        private static void CopyText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            GUIUtility.systemCopyBuffer = text;
        }

        /// <summary>
        /// This is public, so it can run again after ServerVersion changes. Each Text is
        /// null-checked because Bind calls it while a missing node still leaves its field null.
        /// </summary>
        public void RefreshVersions()
        {
            // Only null counts as offline; any non-null ServerVersion, even empty, is shown as
            // connected.
            bool connected = ServerVersion != null;
            if (VersionPlugin != null)
            {
                VersionPlugin.text = "DallaTor " + Plugin.PluginVersion;
            }
            if (VersionBepInEx != null)
            {
                VersionBepInEx.text = BepInExVersion();
            }
            if (VersionSidecar != null)
            {
                VersionSidecar.text = connected
                    ? Strings.Get("settings.version.connected", ServerVersion)
                    : Strings.Get("settings.version.offline");
            }
            if (VersionProtocol != null)
            {
                VersionProtocol.text = Strings.Get("settings.version.protocol", Common.Protocol.Protocol.Version);
            }
            if (VersionGame != null)
            {
                // Falls back to an em dash when the game version is not known.
                VersionGame.text = Game.GameRefs.GameVersion ?? "—";
            }
            if (VersionUnity != null)
            {
                VersionUnity.text = Application.unityVersion;
            }
            if (DataDirValue != null)
            {
                DataDirValue.text = DataDirProvider != null ? DataDirProvider() : string.Empty;
            }
        }

        /// <summary>
        /// Reads the assembly version of the Chainloader type and keeps three parts, so Major 1,
        /// Minor 2, Build 3, Revision 4 gives "1.2.3". Any exception, or a null version, yields an
        /// em dash.
        /// </summary>
        private static string BepInExVersion()
        {
            try
            {
                System.Version version = typeof(BepInEx.Bootstrap.Chainloader).Assembly.GetName().Version;
                return version == null ? "—" : string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            catch
            {
                return "—";
            }
        }

        /// <summary>
        /// Builds plain text with one labeled line per item, using local time. It calls
        /// DataDirProvider again rather than reading the page's text.
        /// </summary>
        private static string BuildDiagnostics()
        {
            System.Text.StringBuilder lines = new System.Text.StringBuilder();
            lines.AppendLine("DallaTor 设置页 - 诊断信息");
            lines.AppendLine("时间：" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.AppendLine("插件：" + Plugin.PluginVersion);
            lines.AppendLine("BepInEx：" + BepInExVersion());
            lines.AppendLine("sidecar：" + (ServerVersion ?? "未连接"));
            lines.AppendLine(string.Format("协议：v{0}", Common.Protocol.Protocol.Version));
            lines.AppendLine("游戏：" + (DallaTor.Game.GameRefs.GameVersion ?? "—") + " / Unity " + Application.unityVersion);
            lines.AppendLine("系统：" + SystemInfo.operatingSystem);
            // If Plugin.Instance is null, the ?. chain yields null and the line shows an em dash;
            // the hotkey line works the same way.
            lines.AppendLine("权限：" + (Plugin.Instance?.CurrentPermissionLevel ?? "—"));
            lines.AppendLine("数据目录：" + (DataDirProvider != null ? DataDirProvider() : string.Empty));
            lines.AppendLine("启动器：" + WindowPrefab.Status);
            lines.AppendLine("热键：" + (Plugin.Instance?.CurrentKeyBinding("hotkey").Format() ?? "—"));
            return lines.ToString();
        }

        /// <summary>
        /// First checks that id belongs to a registered entry, so an unknown or empty id changes
        /// nothing and raises no event. Only then does it store the id and restyle every entry in
        /// one pass.
        /// </summary>
        public void Show(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            bool found = false;
            foreach (NavEntry entry in _nav)
            {
                if (entry.Id == id)
                {
                    found = true;
                }
            }
            if (!found)
            {
                return;
            }
            _current = id;
            _lastSection = id;
            foreach (NavEntry entry in _nav)
            {
                bool selected = entry.Id == id;
                if (entry.Pane != null)
                {
                    entry.Pane.gameObject.SetActive(selected);
                }
                if (entry.Background != null)
                {
                    entry.Background.color = selected ? SelectedBg : Clear;
                }
                if (entry.Bar != null)
                {
                    entry.Bar.color = selected ? Accent : Clear;
                }
                if (entry.Label != null)
                {
                    entry.Label.color = selected ? SelectedLabel : IdleLabel;
                    // Runs after the label color is set so the hover logic settles back on the
                    // same color.
                    SyncNavHover(entry, entry.Label.color);
                }
            }
            if (SectionChanged != null)
            {
                SectionChanged(id);
            }
        }

        /// <summary>
        /// 导航按钮是 UIButton（脚本按钮）：它在每次 pointer enter/exit 时按自己的
        /// normalColor 重算目标色，绕开 Transition.None 直接改 Graphic 的会被覆盖。
        /// 这里把 UIButton 的 normalColor 和目标图形对齐，鼠标放上再移开也会停回选中色。
        /// </summary>
        private static void SyncNavHover(NavEntry entry, Color color)
        {
            // Only the first transition is adjusted. A button without a UIButton or without
            // transitions keeps the colors set in Show and gets no hover sync.
            UIButton ui = entry.Button != null ? entry.Button.GetComponent<UIButton>() : null;
            if (ui == null || ui.transitions == null || ui.transitions.Length == 0)
            {
                return;
            }
            ui.transitions[0].normalColor = color;
            ui.RefreshTransitionsImmediately();
        }

        /// <summary>
        /// Checks only that the node exists and records the bare path when it does not.
        /// </summary>
        private static GameObject BindNode(Transform root, string path, List<string> missing)
        {
            Transform t = root.Find(path);
            if (t == null)
            {
                missing.Add(path);
                return null;
            }
            return t.gameObject;
        }

        /// <summary>
        /// A missing node records the path. A node without the component records the path followed
        /// by the type name in parentheses, for example .../input(InputField). Both cases return
        /// null.
        /// </summary>
        private static T Bind<T>(Transform root, string path, List<string> missing) where T : Component
        {
            Transform t = root.Find(path);
            if (t == null)
            {
                missing.Add(path);
                return null;
            }
            T c = t.GetComponent<T>();
            if (c == null)
            {
                missing.Add(path + "(" + typeof(T).Name + ")");
            }
            return c;
        }

        /// <summary>
        /// When a font is given, it replaces the font on every Text under Root, inactive ones and
        /// templates included. A null font leaves the prefab's fonts as they are.
        /// </summary>
        private void ApplyTexts(Font font)
        {
            if (font != null)
            {
                foreach (Text text in Root.GetComponentsInChildren<Text>(true))
                {
                    text.font = font;
                }
            }
            const string pane = "content/pane-model";
            SetText(pane + "/page-body/provider-pane/provider-head/label", Strings.Get("model.provider.title"));
            SetText(pane + "/page-body/provider-pane/preset-label", Strings.Get("model.provider.preset"));
            SetText(pane + "/page-body/editor-pane/editor-head/delete-button/label", Strings.Get("model.provider.delete"));
            SetText(pane + "/page-body/editor-pane/api-key-row/label", Strings.Get("model.api_key.label"));
            SetText(pane + "/page-body/editor-pane/api-key-row/test-button/label", Strings.Get("model.test.button"));
            SetText(pane + "/page-body/editor-pane/base-url-row/label", Strings.Get("model.base_url.label"));
            SetText(pane + "/page-body/editor-pane/models-head/label", Strings.Get("model.label"));
            SetText(pane + "/page-body/editor-pane/add-model-row/catalog-button/label", Strings.Get("model.catalog.button"));
            SetPlaceholder(AddProviderField, Strings.Get("model.provider.id.placeholder"));
            SetPlaceholder(AddModelField, Strings.Get("model.id.placeholder"));
            SetPlaceholder(ApiKeyField, Strings.Get("model.api_key.placeholder"));
            SetPlaceholder(BaseUrlField, Strings.Get("model.base_url.placeholder"));
            SetPlaceholder(ConversationRenameInput, Strings.Get("settings.sessions.rename.placeholder"));
            const string keys = "content/pane-keys/body/key-table/key-head/";
            SetText(keys + "function", Strings.Get("settings.keys.col.function"));
            SetText(keys + "key", Strings.Get("settings.keys.col.key"));
            SetText(keys + "set", Strings.Get("settings.keys.col.set"));
            SetText("content/pane-tools/body/toolbar/chip-kb/label", Strings.Get("settings.tools.chip.kb"));
            SetText("content/pane-tools/body/toolbar/chip-bp/label", Strings.Get("settings.tools.chip.bp"));
            SetText("content/pane-tools/body/toolbar/chip-script/label", Strings.Get("settings.tools.chip.other"));
            SetText("content/pane-tools/body/toolbar/chip-third/label", Strings.Get("settings.tools.chip.mod"));
        }

        /// <summary>
        /// Missing nodes or non-Text nodes are skipped silently and are not added to any missing
        /// list.
        /// </summary>
        private void SetText(string path, string text)
        {
            Transform t = Root.Find(path);
            Text c = t != null ? t.GetComponent<Text>() : null;
            if (c != null)
            {
                c.text = text;
            }
        }

        /// <summary>
        /// Changes the placeholder only when it is a Text component; any other Graphic is left
        /// untouched.
        /// </summary>
        private static void SetPlaceholder(InputField field, string text)
        {
            if (field != null)
            {
                Text placeholder = field.placeholder as Text;
                if (placeholder != null)
                {
                    placeholder.text = text;
                }
            }
        }
    }
}
