/*
 * Holds the chat window's state and handles creating it, tearing it down and moving keyboard focus
 * between its input fields. Create builds a canvas under the game's overlay canvas, or a
 * standalone top-level overlay if that canvas can't be reached. It then loads the window prefab,
 * applies the host scale and layer, subscribes to GameTether events and leaves the root hidden.
 * Reset drops those subscriptions and clears the UI references, flags and collections, so a later
 * Create builds everything again. The focus methods work through the EventSystem's current
 * selection, with _wantInputFocus recording whether the chat input should hold focus. Static
 * resolvers turn icon tags and achievement keys into game IDs, using indexes that are rebuilt
 * lazily whenever LDB hands back a different proto set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using DallaTor.Common.Protocol;
using DallaTor.Config;
using DallaTor.Game;
using DallaTor.Game.Tools;
using DallaTor.I18n;
using DallaTor.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace DallaTor.UI {
    internal sealed partial class ChatWindow {
        private UnityEngine.GameObject _root;
        private UnityEngine.Canvas _canvas;
        private UnityEngine.Canvas _hostCanvas;
        private UnityEngine.RectTransform _panel;
        private UnityEngine.RectTransform _content;
        private UnityEngine.UI.Text _statusText;
        private UnityEngine.UI.Text _titleText;
        private bool _titleFromPrefab;
        private const int MaxTranscriptChars = 120000;
        /// <summary>
        /// Applied together with overrideSorting on the nested canvas, so the window draws above
        /// sibling UI that has a lower sorting order.
        /// </summary>
        private const int CanvasSortingOrder = 30000;
        private const float MaxBubbleWidth = 260f;
        private const float BubblePaddingX = 12f;
        private const float DefaultPanelWidth = 780f;
        private const float DefaultPanelHeight = 520f;
        private const long GameTickPerSecond = 60L;
        private const int IndexTurnScanIntervalFrames = 5;
        private const float ConversationTitleFallbackWidth = 150f;
        private UnityEngine.UI.Text _transcript;
        private UnityEngine.UI.ScrollRect _scroll;
        private UnityEngine.UI.InputField _input;
        private string _draftInput;
        private UnityEngine.RectTransform _inputRoot;
        private UnityEngine.RectTransform _outputRoot;
        private UnityEngine.RectTransform _bottomColumn;
        private UnityEngine.RectTransform _bottomReplacement;
        private UnityEngine.RectTransform _chooseRoot;
        private AskPanel _askPanel;
        private bool _caretPrimed;
        private bool _lastInputFocused;
        private bool _draftRestoreArmed;
        private int _iconMapTick;
        private bool _iconMapReady;
        /// <summary>
        /// Each source/index pair stores the proto set an index was built from, and the index
        /// itself. A lookup rebuilds the index when LDB returns a different set object. These
        /// fields are static, so Reset leaves them alone and every window instance shares them.
        /// </summary>
        private static TechProtoSet _techTagSource;
        private static Dictionary<string, int> _techIdsByTag;
        private static ItemProtoSet _itemTagSource;
        private static Dictionary<string, int> _itemIdsByTag;
        private static RecipeProtoSet _recipeTagSource;
        private static Dictionary<string, int> _recipeResultByTag;
        private static AchievementProtoSet _achievementSidSource;
        private static Dictionary<string, int> _achievementIdsBySid;
        private Block _thinking;
        private bool _thinkingTruncated;
        private UIComboBox _thinkingCombo;
        private bool _suppressThinkingLevelEvent;
        private UIComboBox _permissionCombo;
        private bool _suppressPermissionEvent;
        private const int ThinkingRenderMaxChars = 12000;
        private const int ThinkingStreamWindow = 2000;
        /// <summary>
        /// Two thirds, written as a float.
        /// </summary>
        private const float ThinkingMaxOutputRatio = 0.6666667f;
        private int _itemSeq;
        private UnityEngine.RectTransform _userTemplate;
        private UnityEngine.RectTransform _assistantTemplate;
        private UnityEngine.RectTransform _replyTemplate;
        private bool _tetherHooked;
        private UnityEngine.RectTransform _chatIndex;
        private UnityEngine.RectTransform _chatIndexContent;
        private UnityEngine.RectTransform _conversationTemplate;
        private UnityEngine.RectTransform _recordTemplate;
        private UnityEngine.RectTransform _expandMoreTemplate;
        private UnityEngine.UI.ScrollRect _chatIndexScroll;
        private UnityEngine.UI.Text _chatIndexEmpty;
        private UnityEngine.UI.Button _newConversationButton;
        private int _titleIconCaret;
        private int _titleIconAnchor;
        private UnityEngine.UI.InputField _conversationTitleInput;
        private UnityEngine.UI.Text _conversationTitleOver;
        private ConversationTitleDisplay _conversationTitleDisplay;
        private string _activeConversationId;
        private string _pendingFocusConversationId;
        private string _pendingFocusText;
        private long _pendingFocusTimestamp;
        private string _pendingScrollBottomConversationId;
        private int _nextTurnId;
        private int _currentTurnId;
        private int _focusedTurnId;
        private int _indexTurnScanFrame;
        private bool _timeMarkerDiagnosticLogged;
        private bool _awaitingResponse;

        private bool _busy;
        private UnityEngine.UI.Button _sendButton;
        private UnityEngine.UI.Button _breakButton;
        private const float InputAreaMinHeight = 100f;
        private const float InputAreaMaxHeight = 240f;
        private const float InputAreaPadding = 10f;
        private UnityEngine.UI.LayoutElement _inputAreaLayout;
        private UnityEngine.UI.ScrollRect _inputScroll;
        private UnityEngine.RectTransform _inputScrollContent;
        private UnityEngine.RectTransform _inputTextRect;
        private int _inputAreaRefreshFrames;
        private UnityEngine.RectTransform _toolMenu;
        private UnityEngine.UI.ScrollRect _toolScroll;
        private UnityEngine.GameObject _toolScrollbar;
        private UnityEngine.RectTransform _toolContent;
        private UnityEngine.RectTransform _toolRowTemplate;
        private UnityEngine.UI.Text _toolMenuEmpty;
        private UnityEngine.UI.Text _toolMenuFooter;
        private UnityEngine.UI.Text _toolMenuHint;
        private UnityEngine.UI.Button _toolButton;
        private int _toolSelected;
        private bool _toolMenuOpen;
        private bool _toolCatalogLoaded;
        private bool _suppressToolMenuEvents;

        private UnityEngine.Font _bodyFont;
        private bool _dirty;

        private bool _missingReplyActionsLogged;
        private bool _suppressAutoScrollOnce;
        private int _scrollBottomFrames;
        private int _fontSize;
        private int _maxLines;
        private int _tipLayerTick;
        private float _nextTimeRefreshAt;
        private bool _savedInputing;
        private bool _autoFocusInput;
        private bool _wantInputFocus;
        private int _lastSelectionAnchor;
        private int _lastSelectionFocus;
        private bool _hasSelectionSnapshot;
        private bool _submitPending;
        private KeyChord _sendChord;
        private KeyChord _newlineChord;
        private InputField.OnValidateInput _previousInputValidator;
        private bool _textMaterialRebound;
        private static TextIconMapping _iconTagSource;
        private static HashSet<string> _iconTags;
        private string _lastInputText;

        /// <summary>
        /// Checks activeSelf rather than activeInHierarchy, so it reports the root's own active
        /// flag even if a parent is hidden. Create leaves the root inactive, so this is false until
        /// something activates it.
        /// </summary>
        private bool ViewVisible {
            get { return _root != null && _root.activeSelf; }
        }

        /// <summary>
        /// 把 icons.tag 解析成游戏的科技 ID。
        /// 索引惰性建一次，按 set 的引用判失效——游戏换掉这份表后索引随之重建。解析不到返回 0。
        /// </summary>
        private static int ResolveTechTag(string tag) {
            // An empty tag returns 0 before LDB is touched, so no index gets built for it.
            if (string.IsNullOrEmpty(tag)) {
                return 0;
            }
            TechProtoSet set = LDB.techs;
            if (set == null) {
                return 0;
            }
            // Rebuilds when the game has swapped LDB.techs for a new object, and on the first
            // call, when the index is still null.
            if (!ReferenceEquals(set, _techTagSource) || _techIdsByTag == null) {
                // Ordinal ignore-case comparison, so "Foo" and "foo" land on the same key and the
                // second one is dropped by the first-wins rule.
                Dictionary<string, int> byTag = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                TechProto[] all = set.dataArray;
                if (all != null) {
                    for (int i = 0; i < all.Length; i++) {
                        TechProto proto = all[i];
                        if (proto == null || string.IsNullOrEmpty(proto.IconTag)) {
                            continue;
                        }
                        // 先遇到的赢。
                        if (!byTag.ContainsKey(proto.IconTag)) {
                            byTag[proto.IconTag] = proto.ID;
                        }
                    }
                }
                _techTagSource = set;
                _techIdsByTag = byTag;
            }
            int id;
            // Only the query is trimmed. Stored keys are the IconTag values exactly as they appear
            // on the protos.
            return _techIdsByTag.TryGetValue(tag.Trim(), out id) ? id : 0;
        }

        /// <summary>
        /// 配方 tag 的 ID：物品优先，找不到再按配方 tag 取其 Results[0]。
        /// 两份表都按引用惰性重建。解析不到返回 0。
        /// </summary>
        private static int ResolveRecipeTag(string tag) {
            if (string.IsNullOrEmpty(tag)) {
                return 0;
            }
            // Trimmed once and reused for both the item lookup and the recipe lookup.
            string key = tag.Trim();
            ItemProtoSet items = LDB.items;
            // When LDB.items is null, any item index built earlier is kept and still consulted
            // below.
            if (items != null) {
                if (!ReferenceEquals(items, _itemTagSource) || _itemIdsByTag == null) {
                    Dictionary<string, int> byTag = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    ItemProto[] all = items.dataArray;
                    if (all != null) {
                        for (int i = 0; i < all.Length; i++) {
                            ItemProto proto = all[i];
                            if (proto == null || string.IsNullOrEmpty(proto.IconTag)) {
                                continue;
                            }
                            // 先遇到的赢。
                            if (!byTag.ContainsKey(proto.IconTag)) {
                                byTag[proto.IconTag] = proto.ID;
                            }
                        }
                    }
                    _itemTagSource = items;
                    _itemIdsByTag = byTag;
                }
            }
            // An item hit returns at once, so a tag found in both tables always resolves to the
            // item's own ID and never to a recipe result.
            if (_itemIdsByTag != null && _itemIdsByTag.TryGetValue(key, out int itemId)) {
                return itemId;
            }
            RecipeProtoSet recipes = LDB.recipes;
            if (recipes != null) {
                if (!ReferenceEquals(recipes, _recipeTagSource) || _recipeResultByTag == null) {
                    Dictionary<string, int> byTag = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    RecipeProto[] all = recipes.dataArray;
                    if (all != null) {
                        for (int i = 0; i < all.Length; i++) {
                            RecipeProto proto = all[i];
                            // 先遇到的赢；取配方的首个产物。
                            if (proto == null || string.IsNullOrEmpty(proto.IconTag) || proto.Results == null || proto.Results.Length == 0) {
                                continue;
                            }
                            if (!byTag.ContainsKey(proto.IconTag)) {
                                // Stores the first product's ID, not the recipe's ID. For example,
                                // a recipe whose Results are {A, B} maps its tag to A.
                                byTag[proto.IconTag] = proto.Results[0];
                            }
                        }
                    }
                    _recipeTagSource = recipes;
                    _recipeResultByTag = byTag;
                }
            }
            int id;
            // Returns 0 when neither index has the key, or when no recipe index has ever been
            // built.
            return _recipeResultByTag != null && _recipeResultByTag.TryGetValue(key, out id) ? id : 0;
        }

        /// <summary>
        /// 成就引用键（数字 ID 或 SID）→ 成就 ID。数字键须能在 LDB.achievements 中选中，否则返回 0。
        /// SID 索引按 LDB.achievements 引用惰性重建。
        /// </summary>
        private static int ResolveAchievementKey(string key) {
            if (string.IsNullOrEmpty(key)) {
                return 0;
            }
            string trimmed = key.Trim();
            // Any key that parses as an integer takes this path and never reaches the SID index.
            // "042" is read as 42, and an all-digit SID therefore cannot be looked up as a SID.
            if (int.TryParse(trimmed, out int id)) {
                AchievementProtoSet direct = LDB.achievements;
                // A parsed number is accepted only if Select finds an achievement for it;
                // otherwise the result is 0.
                return direct != null && direct.Select(id) != null ? id : 0;
            }
            AchievementProtoSet set = LDB.achievements;
            if (set == null) {
                return 0;
            }
            if (!ReferenceEquals(set, _achievementSidSource) || _achievementIdsBySid == null) {
                Dictionary<string, int> bySid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                AchievementProto[] all = set.dataArray;
                if (all != null) {
                    for (int i = 0; i < all.Length; i++) {
                        AchievementProto proto = all[i];
                        if (proto == null || string.IsNullOrEmpty(proto.SID)) {
                            continue;
                        }
                        // 先遇到的赢。
                        if (!bySid.ContainsKey(proto.SID)) {
                            bySid[proto.SID] = proto.ID;
                        }
                    }
                }
                _achievementSidSource = set;
                _achievementIdsBySid = bySid;
            }
            int achievementId;
            return _achievementIdsBySid.TryGetValue(trimmed, out achievementId) ? achievementId : 0;
        }

        /// <summary>窗口打开期间是否要屏蔽游戏按键。</summary>
        public bool WantsInputSuppressed {
            // Tied to the window being open rather than to either field having focus, so game keys
            // stay blocked even while nothing in the window is selected.
            get { return IsOpen; }
        }

        /// <summary>输入框当前是否真持有键盘。</summary>
        public bool InputFocused {
            get { return _input != null && _input.isFocused; }
        }

        /// <summary>会话标题输入框当前是否持有键盘。</summary>
        public bool TitleEditing {
            get {
                if (_conversationTitleInput == null) {
                    return false;
                }
                if (_conversationTitleInput.isFocused) {
                    return true;
                }
                // isFocused 可能滞后一帧；EventSystem 当前选中标题输入框也算作焦点。
                EventSystem eventSystem = EventSystem.current;
                // Checked second so that a true isFocused answers immediately without touching the
                // EventSystem.
                return eventSystem != null && ReferenceEquals(eventSystem.currentSelectedGameObject, _conversationTitleInput.gameObject);
            }
        }

        public bool AnyInputFocused {
            get { return InputFocused || TitleEditing; }
        }

        /// <summary>标题输入框是否在这一帧结束编辑。</summary>
        public bool TitleEditEndedThisFrame {
            // Reset sets the end frame to -1, which Time.frameCount never equals, so this stays
            // false until a title edit actually ends.
            get { return Time.frameCount == _titleEditEndFrame; }
        }

        /// <summary>本帧的 Esc 是否已被提问面板或斜杠菜单用掉。</summary>
        public bool EscapeUsedThisFrame {
            // Same-frame comparison as TitleEditEndedThisFrame; the flag expires on the next frame
            // without needing to be cleared.
            get { return Time.frameCount == _escapeUsedFrame; }
        }

        /// <summary>把焦点送进输入框；提问面板显示时不抢焦。</summary>
        public void FocusInput() {
            if (_input == null) {
                return;
            }

            // Returns before _wantInputFocus is set, so while the ask panel shows, the request
            // isn't remembered.
            if (AskShowing) {
                return;
            }

            _wantInputFocus = true;
            // Clearing this lets PrimeInputCaret run its caret fix-up again for the new focus.
            _caretPrimed = false;
            ApplyFocus();
        }

        /// <summary>松开输入框焦点。</summary>
        public void BlurInput() {
            if (_input == null) {
                return;
            }

            _wantInputFocus = false;
            _caretPrimed = false;
            _input.DeactivateInputField(true);
            EventSystem eventSystem = EventSystem.current;
            // Clears the selection only if it still points at the chat input, so a selection
            // another control has since taken is left alone.
            if (eventSystem != null && ReferenceEquals(eventSystem.currentSelectedGameObject, _input.gameObject)) {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        public void BlurActiveInput() {
            // Title editing takes precedence; only one of the two fields is released per call.
            if (TitleEditing) {
                CancelTitleEditing();
                return;
            }
            BlurInput();
        }

        /// <summary>取消标题编辑：刷新标题显示并退出编辑态。</summary>
        public void CancelTitleEditing() {
            if (_conversationTitleInput == null) {
                return;
            }
            // Clears the chat input's focus intent as well, even though it is the title field that
            // loses focus here.
            _wantInputFocus = false;
            RefreshConversationTitle();
            _conversationTitleInput.DeactivateInputField(true);
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && ReferenceEquals(eventSystem.currentSelectedGameObject, _conversationTitleInput.gameObject)) {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Makes the caret of the focused chat input show up and stay visible. It reads and calls
        /// InputField internals through the reflected members, and each of those steps is skipped
        /// when its member is null.
        /// </summary>
        private void PrimeInputCaret() {
            if (_input == null || !_input.isFocused) {
                return;
            }

            try {
                if (InputAllowInputField != null) {
                    object allow = InputAllowInputField.GetValue(_input);
                    // Stops if the reflected allow-input flag reads false, and leaves _caretPrimed
                    // false.
                    if (allow is bool && !((bool)allow)) {
                        return;
                    }
                }

                // Widens the caret to at least 2 units so it can be seen.
                if (_input.caretWidth < 2) {
                    _input.caretWidth = 2;
                }

                // A blink rate of 0 stops the caret from blinking.
                _input.caretBlinkRate = 0f;
                CanvasRenderer renderer = InputCaretRendererField != null
                    ? InputCaretRendererField.GetValue(_input) as CanvasRenderer
                    : null;
                // Invokes the reflected material update only when the caret renderer exists and
                // has no material yet.
                if (renderer != null && renderer.GetMaterial() == null) {
                    InputUpdateCaretMaterialMethod?.Invoke(_input, null);
                }

                bool visible = InputCaretVisibleField != null
                    && InputCaretVisibleField.GetValue(_input) is bool && (bool)InputCaretVisibleField.GetValue(_input);
                if (!visible) {
                    InputSetCaretVisibleMethod?.Invoke(_input, null);
                    InputMarkGeometryDirtyMethod?.Invoke(_input, null);
                    _input.ForceLabelUpdate();
                }

                // _caretPrimed is set only after the caret reads as visible. A call that fails to
                // make it visible leaves the flag false, so a later call tries again.
                if (InputCaretVisibleField != null && InputCaretVisibleField.GetValue(_input) is bool
                    && (bool)InputCaretVisibleField.GetValue(_input)) {
                    _caretPrimed = true;
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("补输入光标失败：" + ex.Message);
            }
        }

        private void ApplyFocus() {
            if (_input == null) {
                return;
            }

            try {
                EventSystem eventSystem = EventSystem.current;
                // Reselects only when the selection differs, so a field that is already selected
                // isn't selected a second time.
                if (eventSystem != null && !ReferenceEquals(eventSystem.currentSelectedGameObject, _input.gameObject)) {
                    eventSystem.SetSelectedGameObject(_input.gameObject);
                }

                // Activates the field first and then selects it. Any exception is logged rather
                // than thrown, so callers carry on even if focusing fails.
                _input.ActivateInputField();
                _input.Select();
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("聚焦输入框失败：" + ex.Message);
            }
        }

        /// <summary>当前键盘焦点描述，供诊断日志。</summary>
        public string DescribeFocus() {
            // Read-only: builds one line with the focus intent, both fields' focus state,
            // interactability and the EventSystem selection, and changes nothing.
            EventSystem eventSystem = EventSystem.current;
            string selected = eventSystem != null && eventSystem.currentSelectedGameObject != null
                ? eventSystem.currentSelectedGameObject.name
                : "null";
            return $"want={_wantInputFocus} isFocused={_input != null && _input.isFocused} "
                 + $"title={TitleEditing} "
                 + $"interactable={_input != null && _input.interactable} "
                 + $"eventSystem=" + (eventSystem != null ? eventSystem.name : "NULL") + " selected=" + selected;
        }

        public event Action<string> Submitted;
        public event Action<List<AskAnswer>> AskCompleted;
        public event Action AskCancelled;
        public event Action<bool> ConfirmationChosen;
        public event Action<BlueprintCardInfo, BlueprintCardAction> BlueprintCardActionRequested;

        public bool AskShowing {
            get { return _askPanel != null && _askPanel.IsShowing; }
        }

        public bool IsOpen { get; private set; }

        public bool Alive {
            get { return _root != null; }
        }

        public bool Created {
            get { return _root != null; }
        }

        public void Reset() {
            // The flag pairs this removal with the single subscription Create makes, and clearing
            // it lets the next Create subscribe again.
            if (_tetherHooked) {
                GameTether.Added -= OnTetherAdded;
                GameTether.Changed -= OnTetherChanged;
                _tetherHooked = false;
            }
            // With _root null, Alive and Created report false and Create no longer returns early,
            // so the window can be rebuilt. The static tag indexes are kept.
            _root = null;
            _canvas = null;
            _hostCanvas = null;
            _canvasScale = 1f;
            _panel = null;
            _content = null;
            _statusText = null;
            _titleText = null;
            _titleFromPrefab = false;
            _transcript = null;
            _scroll = null;
            _input = null;
            _draftInput = null;
            _draftRestoreArmed = false;
            _lines.Clear();
            _items.Clear();
            _linkTargets.Clear();
            _linkHandlers.Clear();
            _toolBlocks.Clear();
            _thinking = null;
            _thinkingText.Length = 0;
            _thinkingCombo = null;
            _suppressThinkingLevelEvent = false;
            _permissionCombo = null;
            _suppressPermissionEvent = false;
            _stream.Length = 0;
            // -1 serves as the empty value for the stream index and for the last rendered length.
            _streamItem = -1;
            _lastStreamRenderLength = -1;
            _scrollBottomFrames = 0;
            _userTemplate = null;
            _assistantTemplate = null;
            _replyTemplate = null;
            _chatIndex = null;
            _chatIndexContent = null;
            _conversationTemplate = null;
            _recordTemplate = null;
            _expandMoreTemplate = null;
            _chatIndexScroll = null;
            _chatIndexEmpty = null;
            _newConversationButton = null;
            _conversationTitleInput = null;
            _conversationTitleOver = null;
            _conversationTitleDisplay = null;
            // -1 never matches Time.frameCount, so TitleEditEndedThisFrame reads false after a
            // reset.
            _titleEditEndFrame = -1;
            _activeConversationId = null;
            _pendingFocusConversationId = null;
            _pendingFocusText = null;
            _pendingFocusTimestamp = 0;
            _pendingScrollBottomConversationId = null;
            _conversations.Clear();
            _conversationViews.Clear();
            _conversationExpanded.Clear();
            _conversationVisible.Clear();
            _turns.Clear();
            _nextTurnId = 0;
            _currentTurnId = 0;
            _focusedTurnId = 0;
            _bodyFont = null;
            _dirty = false;
            IsOpen = false;
            _wantInputFocus = false;
            _hasSelectionSnapshot = false;
            _toolMenu = null;
            _toolScroll = null;
            _toolScrollbar = null;
            _toolContent = null;
            _toolRowTemplate = null;
            _toolMenuEmpty = null;
            _toolMenuFooter = null;
            _toolMenuHint = null;
            _toolButton = null;
            _toolRows.Clear();
            _toolVisible.Clear();
            _toolMenuOpen = false;
            _toolFilter = string.Empty;
            _toolSelected = 0;
            _suppressToolMenuEvents = false;
        }

        public void Create(UIRoot uiRoot, Font font, PluginConfig config) {
            // Calling Create again while the window exists does nothing; Reset must run before it
            // can rebuild.
            if (_root != null) {
                return;
            }
            // Uses 14 when the current UI style supplies no text settings.
            int uiFontBase = UiStyle.Current.HasText ? UiStyle.Current.BaseFontSize : 14;
            // FontScale is clamped to at least 0.5 before rounding. For example, base 14 with
            // scale 1.2 gives round(16.8) = 17, and a scale of 0.3 becomes 0.5, giving 7.
            _fontSize = Mathf.RoundToInt(uiFontBase * Mathf.Max(0.5f, config.FontScale));
            // The transcript line limit never drops below 50, whatever the configured value.
            _maxLines = Mathf.Max(50, config.MaxTranscriptLines);
            _autoFocusInput = config.AutoFocusInput;
            _sendChord = config.SendChord;
            _newlineChord = config.NewlineChord;
            // An invalid thinking level falls back to "high", and a valid one is lowercased. The
            // permission level below does the same with "limited".
            _thinkingLevel = PluginConfig.IsValidThinkingLevel(config.ThinkingLevel) ? config.ThinkingLevel.ToLowerInvariant() : "high";
            _permissionLevel = PluginConfig.IsValidPermissionLevel(config.PermissionLevel) ? config.PermissionLevel.ToLowerInvariant() : "limited";
            _bodyFont = font;
            UiFactory.EnsureEventSystem();

            RectTransform canvasRect = CreateCanvas(uiRoot);
            // _root is set before the prefab loads, so the failure path can destroy the canvas and
            // null it out again.
            _root = canvasRect.gameObject;
            NativeTipLayer.Ensure(uiRoot);
            GameObject instance = WindowPrefab.Instantiate(canvasRect);
            // If the prefab fails to load or wire up, both the instance and the canvas are
            // destroyed and _root goes back to null. Alive then stays false, and a later Create
            // tries again from scratch.
            if (instance == null || !TryWireFromPrefab(instance, config, font)) {
                if (instance != null) {
                    UnityEngine.Object.Destroy(instance);
                }
                Plugin.Log.LogError("[UI] 无法加载 ChatWindow prefab；请确认 ui/dallator-ui 已随插件安装。");
                UnityEngine.Object.Destroy(canvasRect.gameObject);
                _root = null;
                return;
            }
            Plugin.Log.LogInfo("[UI] 窗口来自 prefab（" + WindowPrefab.Status + "）");
            // Runs after wiring because ApplyHostScaleAndLayer does nothing until _panel has been
            // set.
            ApplyHostScaleAndLayer();
            EnsureChatIndex();
            ApplySoftTextMaterials();
            RebuildTranscript();
            // The guard keeps the GameTether handlers from being added twice.
            if (!_tetherHooked) {
                GameTether.Added += OnTetherAdded;
                GameTether.Changed += OnTetherChanged;
                _tetherHooked = true;
            }
            SetStatus(Strings.Get("status.disconnected"), _textDim);
            // The window is built hidden, and IsOpen stays false.
            _root.SetActive(false);
        }

        private RectTransform CreateCanvas(UIRoot uiRoot) {
            Canvas gameCanvas = null;
            // Any exception while reading the overlay canvas is swallowed and handled like a
            // missing canvas, which leads to the standalone fallback.
            try {
                if (uiRoot != null) {
                    gameCanvas = uiRoot.overlayCanvas;
                }
            } catch {
            }

            // With no game canvas the parent is null, and the node starts at the scene root.
            RectTransform canvasRect = UiFactory.Node(
                "DallaTorCanvas",
                gameCanvas != null ? gameCanvas.transform : null);
            Canvas canvas = canvasRect.gameObject.AddComponent<Canvas>();
            _canvas = canvas;

            // Stretches the nested canvas to fill the host canvas exactly.
            if (gameCanvas != null) {
                canvasRect.anchorMin = Vector2.zero;
                canvasRect.anchorMax = Vector2.one;
                canvasRect.pivot = new Vector2(0.5f, 0.5f);
                canvasRect.anchoredPosition = Vector2.zero;
                canvasRect.sizeDelta = Vector2.zero;
                canvasRect.localScale = Vector3.one;
                // Without overrideSorting, a nested canvas would ignore its own sortingOrder.
                canvas.overrideSorting = true;
                canvas.sortingOrder = CanvasSortingOrder;
                // Copies the host's extra shader channels so text and materials under this canvas
                // get the same vertex data.
                canvas.additionalShaderChannels = gameCanvas.additionalShaderChannels;
                _hostCanvas = gameCanvas;
                // Clamped to at least 0.01 because ApplyHostScaleAndLayer divides by this value.
                _canvasScale = Mathf.Max(0.01f, gameCanvas.scaleFactor);
                canvasRect.gameObject.layer = gameCanvas.gameObject.layer;
            } else {
                Plugin.Log.LogWarning("[UI] 拿不到游戏的 Overlay Canvas，退回顶层 Overlay 画布。");
                // A top-level canvas has no game parent keeping it alive, so it is marked to
                // survive scene loads.
                UnityEngine.Object.DontDestroyOnLoad(canvasRect.gameObject);
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = CanvasSortingOrder;
                CopyScalerSettings(canvasRect.gameObject.AddComponent<CanvasScaler>(), uiRoot);
                _canvasScale = 1f;
            }

            // Needed so buttons and input fields on this canvas receive pointer events.
            canvasRect.gameObject.AddComponent<GraphicRaycaster>();
            return canvasRect;
        }

        private void ApplyHostScaleAndLayer() {
            if (_root == null || _panel == null) {
                return;
            }
            if (_hostCanvas != null) {
                _canvasScale = Mathf.Max(0.01f, _hostCanvas.scaleFactor);
                // Scales the panel by the inverse of the host scale factor, so panel units come
                // out as screen pixels. For example, with scaleFactor 1.5 the panel scale becomes
                // about 0.667, and the 780-unit default panel spans 780 pixels rather than 1170.
                _panel.localScale = new Vector3(1f / _canvasScale, 1f / _canvasScale, 1f);
                // Copies the host layer onto every descendant, including the prefab instance
                // created after the canvas took its layer.
                SetLayerRecursively(_root.transform, _hostCanvas.gameObject.layer);
                return;
            }
            // With no host canvas, nothing needs undoing: the scale stays 1 and the layers are
            // left as they are.
            _canvasScale = 1f;
            _panel.localScale = Vector3.one;
        }

        /// <summary>
        /// Walks the hierarchy depth-first; a null transform ends that branch.
        /// </summary>
        private static void SetLayerRecursively(Transform t, int layer) {
            if (t == null) {
                return;
            }
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) {
                SetLayerRecursively(t.GetChild(i), layer);
            }
        }
    }
}
