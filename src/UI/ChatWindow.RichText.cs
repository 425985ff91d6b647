/*
 * Handles the chat input toolbar, Enter submission, rich-text formatting with clickable links, and
 * reply bodies that mix text and tables. Inserting a checkbox, an icon tag or a colour runs the
 * same steps: restore the snapshot taken by SnapshotInputSelection, edit the field, then give
 * focus back. The game's icon and colour pickers get a raised canvas and a position clamped inside
 * their parent before they pop up. Formatted labels are keyed by their Text in _linkTargets and
 * _linkHandlers, and OnRichLinkClicked reads those maps to route a click to a web page, a tech, a
 * recipe, an achievement or an in-game entity.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;
using UnityEngine.EventSystems;
using DallaTor.Common.Text;
using DallaTor.Common;
using DallaTor.Game.Tools;
using DallaTor.I18n;

namespace DallaTor.UI;

internal sealed partial class ChatWindow
{
    /// <summary>快照当前输入框的选区位置。</summary>
    private void SnapshotInputSelection()
    {
        // A snapshot is taken only while the field has focus, so calling this after focus is lost
        // keeps the previous snapshot instead of overwriting it.
        if (_input == null || !_input.isFocused)
        {
            return;
        }
        _lastSelectionAnchor = _input.selectionAnchorPosition;
        _lastSelectionFocus = _input.selectionFocusPosition;
        // This flag is only set, never cleared, in this file, so after the first focused snapshot
        // every restore reapplies the latest stored positions.
        _hasSelectionSnapshot = true;
    }

    /// <summary>还原最后一次快照到输入框。保证标签插入发生在用户想操作的位置。</summary>
    private void RestoreInputSelection()
    {
        // With no snapshot yet, the field keeps whatever selection it currently has.
        if (_input == null || !_hasSelectionSnapshot)
        {
            return;
        }
        _input.selectionAnchorPosition = _lastSelectionAnchor;
        _input.selectionFocusPosition = _lastSelectionFocus;
    }

    /// <summary>
    /// Restores the user's selection before inserting, so the checkbox lands at the remembered
    /// caret and not wherever focus loss left it. It then refreshes the label and refocuses the
    /// field. Any exception is logged as a warning and not rethrown.
    /// </summary>
    private void OnInsertCheckBoxClicked()
    {
        if (_input == null)
        {
            return;
        }
        try
        {
            // Only captured so the log can show the text before and after the insert.
            var text = _input.text ?? string.Empty;
            RestoreInputSelection();
            _input.InsertCheckBox();
            _input.ForceLabelUpdate();
            RestoreInputFocus();
            Plugin.Log.LogInfo($"[工具条] 复选框：'{text}' → '{_input.text}' caret={_input.caretPosition} 焦点={_input.isFocused} 显示文本='{(_input.textComponent != null ? _input.textComponent.text : "null")}'");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"插入复选框失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Toggles the signal icon picker. The selection callback runs later, when the user picks, and
    /// turns the signal id into an icon tag that is inserted at the restored selection.
    /// </summary>
    private void OnInsertIconClicked()
    {
        if (_input == null)
        {
            return;
        }
        try
        {
            // A second click while the picker is open closes it instead of reopening it.
            if (UISignalTagPicker.isOpened)
            {
                UISignalTagPicker.Close();
                return;
            }

            var pickerTrans = UISignalTagPicker._PickerTrans;
            // The tool menu is hidden first, then the picker canvas is raised, then the position
            // is computed from the tool-menu or input anchor.
            HideToolMenu();
            BoostPickerAboveWindow(pickerTrans, "图标");
            var pos = PickerPositionAboveInput(pickerTrans);
            UISignalTagPicker.Popup(pos, (System.Action<int>)((int signalId) =>
            {
                // The callback fires after the popup closes, so _input is checked again; an id of
                // 0 means the pick was cancelled.
                if (signalId == 0 || _input == null)
                {
                    return; // 原版：signalId == 0 为取消
                }
                var tag = LDB.signals.IconTag(signalId, false);
                // If the id has no tag, the text is left unchanged.
                if (string.IsNullOrEmpty(tag))
                {
                    return;
                }
                var text = _input.text ?? string.Empty;
                RestoreInputSelection();
                _input.InsertGeneralString(tag, true);
                _input.ForceLabelUpdate();
                RestoreInputFocus();
                Plugin.Log.LogInfo($"[工具条] 图标：tag='{tag}' '{text}' → '{_input.text}'");
            }));
            // Logged right after Popup, so it records the picker's state and position as it opens.
            LogPickerState("图标", pickerTrans, pos);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"打开图标选择器失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Follows the same toggle-and-position flow as the icon picker. A null anywhere along the
    /// UIRoot → uiGame → simpleColorPicker chain leaves pickerTrans null, which
    /// BoostPickerAboveWindow only logs and PickerPositionAboveInput turns into the fallback
    /// position.
    /// </summary>
    private void OnPickTextColorClicked()
    {
        if (_input == null)
        {
            return;
        }
        try
        {
            if (UISimpleColorPicker.isOpened)
            {
                UISimpleColorPicker.Close();
                return;
            }

            var picker = UIRoot.instance != null && UIRoot.instance.uiGame != null
                ? UIRoot.instance.uiGame.simpleColorPicker
                : null;
            var pickerTrans = picker != null ? picker.pickerTrans : null;
            HideToolMenu();
            BoostPickerAboveWindow(pickerTrans, "颜色");
            var pos = PickerPositionAboveInput(pickerTrans);
            // GetBrushColor gives the picker its starting colour. The first handler applies a
            // colour index and the second an alpha value, both through OnColorChange with
            // different flags.
            UISimpleColorPicker.Popup(pos, GetBrushColor(),
                idx =>
                {
                    if (_input != null)
                    {
                        // 选区可能被 autoScroll / 输入框失焦冲掉，这里兜回快照；否则会变成插入而非替换
                        RestoreInputSelection();
                        _input.OnColorChange(idx, false);
                        RestoreInputFocus();
                    }
                },
                alpha =>
                {
                    if (_input != null)
                    {
                        RestoreInputSelection();
                        _input.OnColorChange(alpha, true);
                        RestoreInputFocus();
                    }
                });
            LogPickerState("颜色", pickerTrans, pos);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"打开取色器失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 把选择器画布提升至 30001，使其显示在聊天窗（30000）之上。
    /// </summary>
    private static void BoostPickerAboveWindow(RectTransform pickerTrans, string label)
    {
        // A missing transform is logged but not raised as an error.
        if (pickerTrans == null)
        {
            Plugin.Log.LogWarning($"[{label}] 拿不到选择器 RectTransform，无法提升画布层级。");
            return;
        }
        try
        {
            // An existing PickerCanvasBoost is reused, so opening the picker again does not add
            // more components to the same object.
            var boost = pickerTrans.GetComponent<PickerCanvasBoost>();
            if (boost == null)
            {
                boost = pickerTrans.gameObject.AddComponent<PickerCanvasBoost>();
            }
            boost.Apply(NativeTipLayer.Order);
            // This reads the canvas above the picker's parent, the one it sorted under before its
            // own boost, and uses it only for the log line.
            var canvas = pickerTrans.parent != null ? pickerTrans.parent.GetComponentInParent<Canvas>() : null;
            Plugin.Log.LogInfo($"[{label}] 选择器画布 → 30001（聊天窗 30000；原画布 {(canvas != null ? canvas.sortingOrder.ToString() : "?")}）");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[{label}] 提升选择器画布失败：{ex.Message}");
        }
    }

    /// <summary>记录选择器状态，便于诊断位置/层级问题。</summary>
    private void LogPickerState(string label, RectTransform pickerTrans, Vector2 pos)
    {
        try
        {
            var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            // Only the label "图标" selects the signal tag picker; every other label reports the
            // colour picker.
            ManualBehaviour picker = uiGame == null
                ? null
                : (label == "图标" ? (ManualBehaviour)uiGame.signalTagPicker : uiGame.simpleColorPicker);
            var canvas = pickerTrans != null ? pickerTrans.GetComponent<Canvas>() : null;
            // If pickerTrans is null the corners stay at zero, so the logged screen point is the
            // origin or its camera projection.
            var corners = new Vector3[4];
            if (pickerTrans != null)
            {
                pickerTrans.GetWorldCorners(corners);
            }
            var camera = _hostCanvas != null ? _hostCanvas.worldCamera : null;
            // With no host canvas camera the world point is used unchanged, as it is for a
            // screen-space overlay canvas.
            var screenTopLeft = camera != null ? RectTransformUtility.WorldToScreenPoint(camera, corners[0]) : (Vector2)corners[0];
            Plugin.Log.LogInfo(
                $"[{label}] 选择器状态：picker={picker != null} " +
                $"inited={picker != null && picker.inited} active={picker != null && picker.active} " +
                $"pos=({pos.x:0}, {pos.y:0}) 画布单位/像素={_canvasScale:0.###} " +
                $"屏幕左上=({screenTopLeft.x:0}, {screenTopLeft.y:0}) " +
                $"canvas={(canvas != null ? canvas.sortingOrder.ToString() : "null")} " +
                $"override={canvas != null && canvas.overrideSorting} " +
                $"宿主={(_hostCanvas != null ? "嵌套 " + _hostCanvas.sortingOrder : "兜底 Overlay")}");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[{label}] 读取选择器状态失败：{ex.Message}");
        }
    }

    // 选择器左下角锚在工具菜单左下角（无菜单时为输入框左上角），再夹紧在父矩形内。
    private Vector2 PickerPositionAboveInput(RectTransform pickerTrans)
    {
        var fallback = new Vector2(-206f, 194f);
        if (pickerTrans == null)
        {
            return fallback;
        }

        try
        {
            var parent = pickerTrans.parent as RectTransform;
            if (parent == null || parent.rect.width <= 0f || parent.rect.height <= 0f)
            {
                return fallback;
            }

            // This fails only when neither the tool menu nor the input transform can give an
            // anchor.
            if (!TryGetToolMenuAnchorWorld(out var toolMenuWorldPos))
            {
                return fallback;
            }

            var anchorInParentSpace = (Vector2)parent.InverseTransformPoint(toolMenuWorldPos);
            // This is the local point of the parent's centre. For example, pivot (0,0) with size
            // 1000×600 gives (500,300), so the anchor is re-expressed as an offset from the
            // centre.
            var parentLocalCenter = new Vector2(
                (0.5f - parent.pivot.x) * parent.rect.width,
                (0.5f - parent.pivot.y) * parent.rect.height);
            var relativeTopLeft = anchorInParentSpace - parentLocalCenter;

            var localScale = pickerTrans.localScale;
            var scaledWidth = pickerTrans.rect.width * Mathf.Abs(localScale.x);
            var scaledHeight = pickerTrans.rect.height * Mathf.Abs(localScale.y);
            if (scaledWidth <= 0f || scaledHeight <= 0f)
            {
                return fallback;
            }

            var pickerPivot = pickerTrans.pivot;
            // The pivot is offset by the scaled size so the picker's bottom-left corner sits on
            // the anchor. For example, a 300×200 picker with pivot (0.5,0.5) and anchor (-100,-50)
            // gives (50,50).
            var desiredPivotPos = new Vector2(
                relativeTopLeft.x + scaledWidth * pickerPivot.x,
                relativeTopLeft.y + scaledHeight * pickerPivot.y);
            return ClampPickerToParent(pickerTrans, parent, desiredPivotPos);
        }
        catch
        {
            return fallback;
        }
    }

    // 标题图标弹窗：摆在标题输入框下方。
    private Vector2 PickerPositionBelowTitleInput()
    {
        // The same computation as above the input, except the picker hangs below the title field.
        // This method raises the canvas itself, while in the toolbar paths the caller does it.
        var fallback = new Vector2(-206f, 194f);
        var pickerTrans = UISignalTagPicker._PickerTrans;
        BoostPickerAboveWindow(pickerTrans, "标题图标");
        var titleTrans = _conversationTitleInput != null ? _conversationTitleInput.transform as RectTransform : null;
        if (pickerTrans == null || titleTrans == null)
        {
            return fallback;
        }

        try
        {
            var parent = pickerTrans.parent as RectTransform;
            if (parent == null || parent.rect.width <= 0f || parent.rect.height <= 0f)
            {
                return fallback;
            }

            var titleCorners = new Vector3[4];
            titleTrans.GetWorldCorners(titleCorners);
            // corners[0] = 标题输入框左下角。
            var anchorInParentSpace = (Vector2)parent.InverseTransformPoint(titleCorners[0]);
            var parentLocalCenter = new Vector2(
                (0.5f - parent.pivot.x) * parent.rect.width,
                (0.5f - parent.pivot.y) * parent.rect.height);
            var relativeTopLeft = anchorInParentSpace - parentLocalCenter;

            var localScale = pickerTrans.localScale;
            var scaledWidth = pickerTrans.rect.width * Mathf.Abs(localScale.x);
            var scaledHeight = pickerTrans.rect.height * Mathf.Abs(localScale.y);
            if (scaledWidth <= 0f || scaledHeight <= 0f)
            {
                return fallback;
            }

            var pickerPivot = pickerTrans.pivot;
            // Subtracting height × (1 − pivot.y) puts the picker's top edge on the title's
            // bottom-left corner. For example, height 200 and pivot.y 0.5 place the pivot 100
            // units below the anchor.
            var desiredPivotPos = new Vector2(
                relativeTopLeft.x + scaledWidth * pickerPivot.x,
                relativeTopLeft.y - scaledHeight * (1f - pickerPivot.y));
            return ClampPickerToParent(pickerTrans, parent, desiredPivotPos);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Keeps the whole scaled picker inside the parent with an 8-unit margin, using centre-relative
    /// bounds. For a 1000-wide parent and a 300-wide picker with pivot x 0.5: xMin = −500+8+150 =
    /// −342 and xMax = 342.
    /// </summary>
    private static Vector2 ClampPickerToParent(RectTransform pickerTrans, RectTransform parent, Vector2 pos)
    {
        var localScale = pickerTrans.localScale;
        var scaledWidth = pickerTrans.rect.width * Mathf.Abs(localScale.x);
        var scaledHeight = pickerTrans.rect.height * Mathf.Abs(localScale.y);
        if (scaledWidth <= 0f || scaledHeight <= 0f)
        {
            return pos;
        }
        var pickerPivot = pickerTrans.pivot;
        var marginPixels = 8f;
        var xMin = -parent.rect.width * 0.5f + marginPixels + scaledWidth * pickerPivot.x;
        var xMax = parent.rect.width * 0.5f - marginPixels - scaledWidth * (1f - pickerPivot.x);
        var yMin = -parent.rect.height * 0.5f + marginPixels + scaledHeight * pickerPivot.y;
        var yMax = parent.rect.height * 0.5f - marginPixels - scaledHeight * (1f - pickerPivot.y);
        // When the picker is larger than the parent, the range collapses onto the max bound, which
        // pins the picker to the right and top edges.
        if (xMin > xMax) { xMin = xMax; }
        if (yMin > yMax) { yMin = yMax; }
        pos.x = Mathf.Clamp(pos.x, xMin, xMax);
        pos.y = Mathf.Clamp(pos.y, yMin, yMax);
        // The result is rounded to whole units.
        return new Vector2(Mathf.Round(pos.x), Mathf.Round(pos.y));
    }

    /// <summary>
    /// Uses the tool menu's bottom-left corner when the menu has a positive size, otherwise the
    /// input field's top-left corner. It returns false only when there is no input transform.
    /// </summary>
    private bool TryGetToolMenuAnchorWorld(out Vector3 world)
    {
        world = Vector3.zero;
        if (_toolMenu != null && _toolMenu.rect.width > 0f && _toolMenu.rect.height > 0f)
        {
            // −pivot × size is the bottom-left corner measured from the pivot. For example, pivot
            // (0.5,0.5) with size 400×100 gives (−200,−50).
            world = _toolMenu.TransformPoint(new Vector3(
                -_toolMenu.pivot.x * _toolMenu.rect.width,
                -_toolMenu.pivot.y * _toolMenu.rect.height,
                0f));
            return true;
        }

        var inputTrans = _input != null ? _input.transform as RectTransform : null;
        if (inputTrans == null)
        {
            return false;
        }
        // (1 − pivot.y) × height moves up to the top edge instead of the bottom.
        world = inputTrans.TransformPoint(new Vector3(
            -inputTrans.pivot.x * inputTrans.rect.width,
            (1f - inputTrans.pivot.y) * inputTrans.rect.height,
            0f));
        return true;
    }

    /// <summary>
    /// 计算传给 UISimpleColorPicker 的 currentColor。
    /// 有选区时为 -2；否则取画笔颜色，再退回插入点前一字符的颜色，都没有则为 -1（默认）。
    /// </summary>
    private short GetBrushColor()
    {
        var input = _input;
        if (input == null)
        {
            return -1;
        }
        if (input.selectionAnchorPosition != input.selectionFocusPosition)
        {
            return -2;
        }
        if (input.m_BrushColor >= -1)
        {
            return input.m_BrushColor;
        }
        // The caret must be between 1 and the array length, so the index caret−1 is in range. For
        // example, caret 3 reads m_CharColors[2].
        if (input.m_CharColors != null && input.caretPosition > 0 && input.caretPosition <= input.m_CharColors.Length)
        {
            // Values below −1 are raised to −1, so a stored per-character colour can never come
            // out as the −2 selection marker.
            return (short)Mathf.Max((int)input.m_CharColors[input.caretPosition - 1], -1);
        }
        return -1;
    }

    /// <summary>
    /// Submits only when the edit ended with a real Enter press this frame. An empty or
    /// whitespace-only value never submits, and the field is cleared before Submitted runs.
    /// </summary>
    private void OnInputEndEdit(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        // EndEdit 涵盖一切退出方式（Enter / 失焦 / 切窗口），只根据本帧真实按键区分
        var enterPressed = UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter);
        if (!enterPressed)
        {
            return;
        }

        // With the tool menu open and entries visible, Enter picks the highlighted tool and
        // nothing is submitted; an open but empty menu is closed and submission goes ahead.
        if (_toolMenuOpen)
        {
            if (_toolVisible.Count > 0)
            {
                SelectHighlightedTool();
                return;
            }
            HideToolMenu();
        }

        // Trimming uses the value parameter, so clearing _input.text afterwards does not affect
        // what gets submitted.
        var text = value.Trim();
        HideToolMenu();
        if (_input != null)
        {
            // The text and the draft state are reset together before subscribers run, so a handler
            // sees an empty, deactivated field.
            _input.text = string.Empty;
            _draftInput = null;
            _draftRestoreArmed = false;
            _input.DeactivateInputField(true);
        }

        try
        {
            // An exception from a subscriber is logged as an error and does not escape the
            // end-edit callback.
            Submitted?.Invoke(text);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"提交失败：{ex}");
        }
    }

    // ================================================================
    #region 富文本格式化
    // ================================================================

    private static RichTextResult FormatRichText(
        string s,
        RichTextOptions options,
        RichTextProfile profile,
        RichTextLinkAllocator? linkAllocator = null,
        RichTextLinkResolvers? linkResolvers = null)
    {
        // All rich formatting in this window goes through here, so SanitizeIconTags is applied to
        // the rich output; the plain output is left as it is.
        var result = GameRichText.Format(s, profile, options, linkAllocator, linkResolvers);
        result.Rich = SanitizeIconTags(result.Rich);
        return result;
    }

    private static string FormatInline(
        string s,
        RichTextLinkAllocator? linkAllocator = null,
        System.Collections.Generic.List<RichTextLink>? links = null)
    {
        // A convenience overload that passes no resolvers and drops the game-link flag.
        return FormatInline(s, linkAllocator, links, null).Output;
    }

    private static (string Output, bool HasGameLinks) FormatInline(
        string s,
        RichTextLinkAllocator? linkAllocator,
        System.Collections.Generic.List<RichTextLink>? links,
        RichTextLinkResolvers? linkResolvers)
    {
        var result = FormatRichText(s, RichOptions14, RichTextProfile.Inline, linkAllocator, linkResolvers);
        if (links != null)
        {
            // Links are appended to the caller's list, so the list collects links across several
            // calls.
            links.AddRange(result.Links);
        }
        return (result.Rich, result.HasGameLinks);
    }

    private static string ToPlainText(string raw)
    {
        // Null or empty input returns an empty string without calling the formatter.
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }
        return GameRichText.Format(raw, RichTextProfile.Body, RichOptions14).Plain;
    }

    private RichTextResult ApplyRichText(
        Text? label,
        string s,
        RichTextOptions options,
        RichTextProfile profile,
        RichTextLinkAllocator? linkAllocator = null)
    {
        // A fresh allocator is created when none is given, so link ids are allocated per call.
        var allocator = linkAllocator ?? new RichTextLinkAllocator();
        var result = FormatRichText(s, options, profile, allocator, LinkResolvers);
        // The text is formatted even when label is null, so callers still get the result.
        if (label != null)
        {
            if (!label.supportRichText)
            {
                label.supportRichText = true;
            }
            label.text = result.Rich;
            // The checkbox flag is written only when it differs from the formatted result.
            if (label.useCheckBox != result.HasCheckBoxes)
            {
                label.useCheckBox = result.HasCheckBoxes;
            }
            RegisterLinkTargets(label, result.Links, result.HasGameLinks);
        }
        return result;
    }

    private void ApplyPlainText(Text? label, string s)
    {
        if (label == null)
        {
            return;
        }
        // Any earlier link registration is dropped first, so a click handler left on this label
        // cannot resolve old ids.
        ReleaseLinkTargets(label);
        var result = GameRichText.Format(s, RichTextProfile.Plain, RichOptions14);
        label.text = SanitizeIconTags(result.Rich);
        // Plain labels take no raycasts, so they do not receive link clicks.
        label.raycastTarget = false;
        if (label.useCheckBox)
        {
            label.useCheckBox = false; // 纯文本正文列不应有勾选框交互
        }
    }

    private void RegisterLinkTargets(Text label, System.Collections.Generic.List<RichTextLink>? links, bool hasGameLinks)
    {
        if (label == null)
        {
            return;
        }

        // Only web and entity links with a non-empty URL are stored; if ids repeat, the last one
        // wins. Tech, recipe and achievement links need no URL because the id alone is routed.
        var urlById = new System.Collections.Generic.Dictionary<int, string>();
        if (links != null)
        {
            for (var i = 0; i < links.Count; i++)
            {
                var link = links[i];
                if (link != null &&
                    (RichTextLinkAllocator.IsWebId(link.Id) || RichTextLinkAllocator.IsEntityLinkId(link.Id)) &&
                    !string.IsNullOrEmpty(link.Url))
                {
                    urlById[link.Id] = link.Url;
                }
            }
        }

        // The old handler is always unsubscribed first, so rendering the same label again does not
        // stack handlers.
        if (_linkHandlers.TryGetValue(label, out var previousHandler))
        {
            label.onTriggerClick -= previousHandler;
            _linkHandlers.Remove(label);
        }

        // With nothing clickable, the label is removed from the map and stops taking raycasts.
        if (urlById.Count == 0 && !hasGameLinks)
        {
            _linkTargets.Remove(label);
            label.raycastTarget = false;
            return;
        }

        _linkTargets[label] = urlById;
        label.raycastTarget = true;
        // The closure captures this label; keeping it in _linkHandlers lets ReleaseLinkTargets
        // unsubscribe the exact same delegate.
        System.Action<PointerEventData, TextTriggerBounds> handler = (data, bounds) => OnRichLinkClicked(label, data, bounds);
        label.onTriggerClick += handler;
        _linkHandlers[label] = handler;
    }

    private void ReleaseLinkTargets(Text label)
    {
        if (label == null)
        {
            return;
        }
        // This undoes RegisterLinkTargets: it unsubscribes the stored handler and drops the URL
        // map.
        if (_linkHandlers.TryGetValue(label, out var h))
        {
            label.onTriggerClick -= h;
            _linkHandlers.Remove(label);
        }
        _linkTargets.Remove(label);
    }

    /// <summary>销毁动态富文本或表格容器前，移除以其中 Text 为钥匙的外链登记表。</summary>
    private void ReleaseLinksUnder(GameObject root)
    {
        if (root == null)
        {
            return;
        }
        var rootTransform = root.transform;
        // Keys are gathered first because ReleaseLinkTargets removes entries, and changing a
        // Dictionary while enumerating it throws. The set merges labels found in both maps, and
        // IsChildOf also matches the root's own transform.
        var keys = new System.Collections.Generic.HashSet<Text>();
        foreach (var pair in _linkTargets)
        {
            if (pair.Key != null && pair.Key.transform.IsChildOf(rootTransform))
            {
                keys.Add(pair.Key);
            }
        }
        foreach (var pair in _linkHandlers)
        {
            if (pair.Key != null && pair.Key.transform.IsChildOf(rootTransform))
            {
                keys.Add(pair.Key);
            }
        }
        foreach (var key in keys)
        {
            ReleaseLinkTargets(key);
        }
    }

    private void OnRichLinkClicked(Text label, PointerEventData data, TextTriggerBounds bounds)
    {
        // Only left clicks on type 1 bounds are handled.
        if (data.button != PointerEventData.InputButton.Left ||
            bounds.type != 1)
        {
            return;
        }

        // 科技 / 配方 / 成就 为游戏内跳转
        if (RichTextLinkAllocator.IsTechLinkId(bounds.linkId))
        {
            OpenTechLink(bounds.linkId);
            return;
        }
        if (RichTextLinkAllocator.IsRecipeLinkId(bounds.linkId))
        {
            OpenRecipeLink(bounds.linkId);
            return;
        }
        if (RichTextLinkAllocator.IsAchievementLinkId(bounds.linkId))
        {
            OpenAchievementLink(bounds.linkId);
            return;
        }
        // 行星 / 建筑 / 资源矿脉 交给游戏自己的联动路径（见 GameLinkFocus）
        if (RichTextLinkAllocator.IsEntityLinkId(bounds.linkId))
        {
            if (!_linkTargets.TryGetValue(label, out var entityUrls))
            {
                return;
            }
            if (!entityUrls.TryGetValue(bounds.linkId, out var entityUrl) || string.IsNullOrEmpty(entityUrl))
            {
                return;
            }
            OpenEntityLink(entityUrl);
            return;
        }
        if (!RichTextLinkAllocator.IsWebId(bounds.linkId))
        {
            return;
        }
        if (!_linkTargets.TryGetValue(label, out var urls))
        {
            return;
        }
        if (!urls.TryGetValue(bounds.linkId, out var url) || string.IsNullOrEmpty(url))
        {
            return;
        }
        // A web link opens only if it is in this label's map and passes the http check.
        if (!GameRichText.IsHttpUrl(url))
        {
            return;
        }

        try
        {
            Application.OpenURL(url);
            SetStatus(Strings.Get("reply.link.opening"), _accent);
        }
        catch
        {
            // If OpenURL throws, the URL goes to the clipboard and the status shows the failure
            // message.
            GUIUtility.systemCopyBuffer = url;
            SetStatus(Strings.Get("reply.link.open_failed"), _accent);
        }
    }

    // 游戏内跳转：先开面板、再选中；未知或被进度隐藏的条目视为无事发生

    /// <summary>行星 / 建筑 / 资源矿脉联动（dsp://entity/...）。路径由 GameRichText.TryParseEntityUrl 校验，此处只做拆分与查表。</summary>
    private void OpenEntityLink(string url)
    {
        if (!GameRichText.TryParseEntityUrl(url, out var path))
        {
            return; // 畸形路径：静默无事发生
        }
        var parts = path.Substring("dsp://entity/".Length).Split('/');
        if (parts.Length == 2 && parts[0] == "planet" &&
            int.TryParse(parts[1], out var planetId))
        {
            // For a planet link the same id is used as both the planet and the target.
            GameLinkFocus.Focus(new GameTether.Target
            {
                Kind = "planet",
                PlanetId = planetId,
                TargetId = planetId
            });
            return;
        }
        if (parts.Length == 3 &&
            (parts[0] == "building" || parts[0] == "vein") &&
            int.TryParse(parts[1], out var pid) &&
            int.TryParse(parts[2], out var tid))
        {
            GameLinkFocus.Focus(new GameTether.Target
            {
                Kind = parts[0],
                PlanetId = pid,
                TargetId = tid
            });
        }
    }

    private void OpenTechLink(int linkId)
    {
        var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
        // Nothing happens unless the tech tree exists and is initialised.
        if (uiGame == null || uiGame.techTree == null || !uiGame.techTree.inited)
        {
            return;
        }
        // The link id is used as the tech id as it is. If LDB.techs is null, the id is selected
        // without a lookup.
        var techId = linkId;
        if (techId > 0 && LDB.techs != null)
        {
            var tech = LDB.techs.Select(techId);
            if (tech == null)
            {
                // 未知科技：仅打开科技树，不选中
                techId = 0;
            }
            else if (tech.IsHiddenTech && GameMain.history != null &&
                !GameMain.history.TechUnlocked(tech.ID))
            {
                return; // 未解锁的隐藏科技保持不可见
            }
        }
        // The chat window closes before the tree opens; the tree is opened only if it is not
        // already active.
        SetOpen(false);
        if (!uiGame.techTree.active)
        {
            uiGame.OpenTechTree();
        }
        if (techId > 0)
        {
            uiGame.techTree.SelectTech(techId);
        }
    }

    private void OpenRecipeLink(int linkId)
    {
        var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
        if (uiGame == null || LDB.items == null)
        {
            return;
        }
        // Recipe links carry the item id offset by 10000; for example, 11103 maps to item 1103.
        // Items without a maincraft entry are ignored.
        var itemId = linkId - 10000;
        var proto = LDB.items.Select(itemId);
        if (proto == null || proto.maincraft == null)
        {
            return;
        }
        SetOpen(false);
        uiGame.FocusOnReplicate(itemId);
    }

    private void OpenAchievementLink(int linkId)
    {
        var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
        if (uiGame == null)
        {
            return;
        }
        var statWindow = uiGame.statWindow;
        if (statWindow == null || !statWindow.inited)
        {
            return;
        }
        var panel = statWindow.achievementPanelUI;
        if (panel == null)
        {
            return;
        }
        // Achievement links carry the id offset by 20000. Unless the panel has an entry for that
        // id, nothing closes or highlights.
        var achievementId = linkId - 20000;
        if (panel.uiEntries == null || !panel.uiEntries.ContainsKey(achievementId))
        {
            return;
        }
        SetOpen(false);
        panel.HighlightAchievement(achievementId);
    }

    #endregion

    // ================================================================
    #region 正文渲染（外链按 id 分配时固化）
    // ================================================================

    private void RenderReplyBody(ReplyView reply, string raw)
    {
        // Extras from the previous render are cleared first. Text-only replies go into Body in one
        // pass. Otherwise, segments become siblings placed right after Body in order: segments [A,
        // table T, B] put A in Body, T at Body+1 and a clone for B at Body+2.
        if (reply == null || reply.Body == null)
        {
            return;
        }

        ClearBodyExtras(reply);

        // A null raw string is treated as empty.
        var segments = GameRichText.SplitTables(raw ?? string.Empty);
        var hasTable = false;
        for (var i = 0; i < segments.Count; i++)
        {
            if (segments[i].IsTable)
            {
                hasTable = true;
                break;
            }
        }

        if (!hasTable)
        {
            reply.Body.gameObject.SetActive(true);
            ApplyRichText(
                reply.Body,
                raw,
                RichOptions14,
                RichTextProfile.Body);
            return;
        }

        // 含表正文是「文字→表→文字」的线性流：兄弟顺序即视觉顺序。
        // 首段文字复用 Body，其余文字段与表格依次插在其后
        var insertAt = reply.Body.transform.GetSiblingIndex() + 1;
        // The icon mapping is fetched once and applied to every table and clone.
        var tableIconMapping = TryGetPreferredIconMapping();
        var ownerUnused = true;
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            if (segment.IsTable)
            {
                // A table that comes before any text hides Body, so all later text goes into
                // clones placed after the table.
                if (ownerUnused)
                {
                    reply.Body.text = string.Empty;
                    ReleaseLinkTargets(reply.Body);
                    reply.Body.gameObject.SetActive(false);
                    ownerUnused = false; // 表之后的正文须克隆新格，否则会排到表前
                }
                var table = CreateTableText(reply, segment.Table);
                // A failed table creation is skipped without advancing insertAt.
                if (table == null)
                {
                    continue;
                }
                AssignIconMapping(table, tableIconMapping);
                table.transform.SetSiblingIndex(insertAt++);
                reply.BodyExtras.Add(table.gameObject);
                continue;
            }
            // Blank text segments add no element.
            if (string.IsNullOrWhiteSpace(segment.Text))
            {
                continue;
            }
            Text textTarget;
            if (ownerUnused)
            {
                textTarget = reply.Body;
                reply.Body.gameObject.SetActive(true);
                ownerUnused = false;
            }
            else
            {
                textTarget = CreateBodyTextClone(reply);
                if (textTarget == null)
                {
                    continue;
                }
                // 克隆体同样套用图标映射
                AssignIconMapping(textTarget, tableIconMapping);
                textTarget.transform.SetSiblingIndex(insertAt++);
                reply.BodyExtras.Add(textTarget.gameObject);
            }
            // No allocator is passed, so each label gets its own and its link ids start fresh.
            ApplyRichText(textTarget, segment.Text, RichOptions14, RichTextProfile.Body);
        }

        // Reached when the reply has no non-blank text before its first table, or no usable
        // segments at all.
        if (ownerUnused)
        {
            // owner 未被用到：清空并隐藏
            reply.Body.text = string.Empty;
            ReleaseLinkTargets(reply.Body);
            reply.Body.gameObject.SetActive(false);
        }
    }

    #endregion
}
