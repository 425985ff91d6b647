/*
 * Adds a chat entry button to the in-game menu, built from a prefab loaded by WindowPrefab and
 * placed just above the screenshot button. Ensure can be called repeatedly: it returns early while
 * the instance is still parented to the current menu root. Otherwise it destroys the old instance
 * and builds a new one under the current root. The static fields hold the single instance and its
 * Button so that DestroyInstance can detach listeners before destroying the object. Reset also
 * rearms the one-time warning about a missing prefab.
 */
using DallaTor.Game;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 游戏菜单（ESC）里的聊天入口按钮：从 bundle 里的预制体实例化，排在官方「截图」按钮的正上方。
    /// 实例挂在 gameMenu 根下，随菜单一起显隐；gameMenu 重建时跟着重挂。
    /// </summary>
    internal static class AgentMenuButton
    {
        private const string InstanceName = "button-agent";
        /// <summary>
        /// This value is added to the vertical offset. Being negative, it pulls the button five
        /// units toward the anchor.
        /// </summary>
        private const float Gap = -5f;

        private static GameObject _instance;
        private static Button _button;
        private static bool _warnedMissingPrefab;

        /// <summary>建立（或跟随 gameMenu 重建而重挂）聊天入口按钮。</summary>
        public static bool Ensure(KeyCode hotkey, System.Action onOpen)
        {
            Transform root = GameRefs.GameMenuRoot;
            Button anchor = GameRefs.GameMenuScreenshotButton;
            // Returning false here means nothing was built and no state changed.
            if (root == null || anchor == null) return false;

            // gameMenu 被重建（换场景）时，跟着一起挂到新根上
            if (_instance != null && _instance.transform.parent == root) return true;
            DestroyInstance();

            GameObject prefab = WindowPrefab.LoadAgentButton();
            if (prefab == null)
            {
                if (!_warnedMissingPrefab)
                {
                    _warnedMissingPrefab = true;
                    Plugin.Log.LogWarning("[UI] bundle 里没有 DallaTorAgentButton：Game Menu 入口按钮不会出现。请重打 UI bundle（scripts/build-ui-bundle.sh）。");
                }
                return false;
            }

            // Passing false for worldPositionStays keeps the prefab's local layout under the menu
            // root.
            GameObject go = Object.Instantiate(prefab, root, false);
            go.name = InstanceName;
            PlaceAbove(go.transform as RectTransform, anchor.transform as RectTransform);
            go.transform.SetSiblingIndex(anchor.transform.GetSiblingIndex() + 1);   // 紧贴在它上方

            _instance = go;
            _button = go.GetComponent<Button>();
            // The listener wraps onOpen. DestroyInstance removes all listeners before the object
            // is destroyed, so a rebuild never stacks handlers.
            if (_button != null && onOpen != null) _button.onClick.AddListener(() => onOpen());
            BindTip(go, hotkey);
            RectTransform entryRt = go.transform as RectTransform;
            RectTransform anchorRt = anchor.transform as RectTransform;
            if (entryRt != null && anchorRt != null)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[UI] Game Menu 入口位置：截图键 {0} @ {1}，",
                    anchorRt.sizeDelta,
                    anchorRt.anchoredPosition)
                    + string.Format(
                    "入口 {0} @ {1}。",
                    entryRt.sizeDelta,
                    entryRt.anchoredPosition));
            }
            Plugin.Log.LogInfo("[UI] 已在 Game Menu 截图键上方添加聊天入口按钮。");
            return true;
        }

        public static void Reset()
        {
            DestroyInstance();
            _warnedMissingPrefab = false;
        }

        private static void PlaceAbove(RectTransform rt, RectTransform anchor)
        {
            if (rt == null || anchor == null) return;
            rt.anchorMin = anchor.anchorMin;
            rt.anchorMax = anchor.anchorMax;
            rt.pivot = anchor.pivot;
            // The anchors and pivot are copied from the screenshot button, so the offset is
            // measured in the same frame. Example: an anchor at y=100 with height 40 and a button
            // of height 40 gives y = 100 + (40+40)/2 − 5 = 135.
            rt.anchoredPosition = new Vector2(
                anchor.anchoredPosition.x,
                anchor.anchoredPosition.y + (anchor.rect.height + rt.rect.height) * 0.5f + Gap);
        }

        private static void BindTip(GameObject go, KeyCode hotkey)
        {
            // A failure to bind the tooltip is logged and ignored, so the button still works
            // without it.
            try
            {
                UIButton tip = go.GetComponent<UIButton>();
                if (tip == null) return;
                // 标题换成真实热键；正文为空时用默认文本
                tip.tips.tipTitle = Strings.Get("menu.tip.title", hotkey.ToString());
                if (string.IsNullOrEmpty(tip.tips.tipText)) tip.tips.tipText = Strings.Get("menu.tip.text");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[UI] 入口按钮提示绑定失败：" + ex.Message); }
        }

        private static void DestroyInstance()
        {
            if (_button != null) _button.onClick.RemoveAllListeners();
            if (_instance != null) Object.Destroy(_instance);
            // Both fields are cleared so that the next Ensure call builds a new instance.
            _instance = null;
            _button = null;
        }
    }
}
