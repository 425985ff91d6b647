/*
 * Builds uGUI pieces in code: bare RectTransform nodes, background images, text labels and common
 * anchor layouts, plus a one-time EventSystem check. Callers usually create a node with Node, then
 * give it a layout with Stretch, TopBar, BottomBar or AnchoredTo. Finally they add an Image via
 * AddPanel or a Text via AddLabel. AddLabel may put the text on a new child node when the target
 * already carries a Graphic. Callers must use the returned Text rather than assume it sits on the
 * node they passed in.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    internal static class UiFactory
    {
        public static RectTransform Node(string name, Transform parent)
        {
            // Creating the object with RectTransform up front makes its transform a RectTransform,
            // which is why the cast on the next line succeeds.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // worldPositionStays false keeps the fresh local values instead of changing them to
            // hold the world position under the new parent.
            if (parent != null) rt.SetParent(parent, false);
            rt.localScale = Vector3.one;
            return rt;
        }

        public static Image AddPanel(RectTransform rt, Color color)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            // Raycast target on means the panel catches pointer events, so clicks on it do not
            // reach what lies behind it.
            img.raycastTarget = true;
            return img;
        }

        /// <summary>
        /// Adds Text. If the node already has Graphic (e.g. Panel Image), Unity refuses AddComponent(Text) — use a child node.
        /// </summary>
        public static Text AddLabel(RectTransform rt, Font font, int fontSize, Color color, TextAnchor anchor, bool gameMaterial = true)
        {
            if (rt == null) return null;
            var go = rt.gameObject;
            // An existing Text is reused and all its settings below are overwritten, so calling
            // this twice on one node restyles it rather than stacking labels.
            var text = go.GetComponent<Text>();
            if (text == null)
            {
                if (go.GetComponent<Graphic>() != null)
                {
                    Plugin.Log.LogWarning("[UI] 节点「" + go.name + "」已有 Graphic，Text 不能叠在同一节点；已改挂到子节点「label」。");
                    var child = Node("label", rt);
                    Stretch(child, 0, 0, 0, 0);
                    rt = child;
                }

                text = rt.gameObject.AddComponent<Text>();
            }

            if (text == null) return null;
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = anchor;
            // Text wraps at the node width and grows past its bottom edge instead of being
            // clipped, so long messages need a parent that handles the height.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;
            // Labels ignore raycasts so clicks pass through to the panel or button beneath.
            text.raycastTarget = false;
            if (gameMaterial) GameTextStyle.Apply(text, false);
            return text;
        }

        /// <summary>
        /// Fills the parent with insets in pixels: left 10, top 20, right 10, bottom 5 gives
        /// offsetMin (10,5) and offsetMax (-10,-20); the right and top insets are negated into
        /// offsetMax.
        /// </summary>
        public static void Stretch(RectTransform rt, float left = 0, float top = 0, float right = 0, float bottom = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Pins a full-width strip to the parent's top edge; the top pivot makes height extend
        /// downward from that edge.
        /// </summary>
        public static void TopBar(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// Mirror of TopBar: a full-width strip on the bottom edge whose height extends upward.
        /// </summary>
        public static void BottomBar(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// With both anchors at one point, sizeDelta is the absolute size. For example, anchor
        /// (1,0), pivot (1,0), offset (-10,10) and size (200,40) place a 200x40 box 10 px in from
        /// the bottom-right corner.
        /// </summary>
        public static void AnchoredTo(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 offset, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = offset;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// 多数打包 UI 在运行时不会自动存在 EventSystem，导致聊天框/按钮无法接收输入。
        /// 若场景中已有则忽略。
        /// </summary>
        public static void EnsureEventSystem()
        {
            try
            {
                if (UnityEngine.EventSystems.EventSystem.current != null) return;
                // Second check catches an EventSystem that exists in the scene but is not the
                // current one, so a duplicate is not created.
                if (Object.FindObjectOfType<UnityEngine.EventSystems.EventSystem>() != null) return;
                var go = new GameObject("DallaTorEventSystem");
                go.AddComponent<UnityEngine.EventSystems.EventSystem>();
                go.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
                // Kept across scene loads so input keeps working after the game changes scenes.
                UnityEngine.Object.DontDestroyOnLoad(go);
                Plugin.Log.LogInfo("场景中缺少 EventSystem，已创建（聊天输入框需要它）。");
            }
            catch (System.Exception ex)
            {
                // Failures are only logged; the UI is still built but may not receive input.
                Plugin.Log.LogWarning("创建 EventSystem 失败：" + ex.Message);
            }
        }
    }
}
