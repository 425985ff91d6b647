/*
 * Builds uGUI elements in code: Node makes a RectTransform object under a parent, AddPanel and
 * AddLabel attach graphics, and Stretch, TopBar, BottomBar and AnchoredTo set anchors and size. A
 * caller usually creates a node, places it, then adds a panel or label. AddLabel may put its Text
 * on a child rather than the given node, so callers should use the returned component.
 * EnsureEventSystem makes sure pointer and keyboard input reach these elements.
 */
using System;
using DallaTor.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    internal static class UiFactory
    {
        public static RectTransform Node(string name, Transform parent)
        {
            // The RectTransform is requested at creation, which makes the cast on the next line
            // valid.
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            if (parent != null)
            {
                // Passing false keeps the new node's local values instead of compensating for the
                // parent's position and scale.
                rt.SetParent(parent, false);
            }

            rt.localScale = Vector3.one;
            return rt;
        }

        public static Image AddPanel(RectTransform rt, Color color)
        {
            Image image = rt.gameObject.AddComponent<Image>();
            image.color = color;
            // The panel takes pointer events, so clicks stop here instead of reaching whatever
            // lies behind it.
            image.raycastTarget = true;
            return image;
        }

        public static Text AddLabel(
            RectTransform rt,
            Font font,
            int fontSize,
            Color color,
            TextAnchor anchor,
            bool gameMaterial = true
        )
        {
            if (rt == null)
            {
                return null;
            }

            // Text 与其他 Graphic 不能在同一节点；节点上已有 Graphic 时改挂到子节点。
            Text text = rt.gameObject.GetComponent<Text>();
            if (text == null)
            {
                // A GameObject can hold only one Graphic. A node that already has one, such as an
                // Image from AddPanel, gets its Text on a child named "label" stretched over it.
                if (rt.gameObject.GetComponent<Graphic>() != null)
                {
                    Plugin.Log.LogWarning("[UI] 节点「" + rt.name + "」已有 Graphic，Text 不能叠在同一节点；已改挂到子节点「label」。");
                    RectTransform child = Node("label", rt);
                    Stretch(child);
                    rt = child;
                }

                text = rt.gameObject.AddComponent<Text>();
            }

            if (text == null)
            {
                return null;
            }

            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = anchor;
            // Text wraps at the node's width and grows past its height instead of being cut off.
            // raycastTarget is false so labels never take clicks meant for the panel under them.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;
            text.raycastTarget = false;

            // 套用游戏文字样式，让插件文字与原版界面视觉统一。
            if (gameMaterial)
            {
                GameTextStyle.Apply(text, false);
            }

            return text;
        }

        /// <summary>
        /// Fills the parent with the given insets. The right and top values are negated into
        /// offsetMax, so Stretch(rt, 10, 5, 10, 5) gives offsetMin (10, 5) and offsetMax (-10, -5):
        /// 10 in from each side, 5 in from the top and bottom.
        /// </summary>
        public static void Stretch(RectTransform rt, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Spans the parent's full width, because the x size is 0 against anchors at 0 and 1. The
        /// pivot y of 1 pins the bar's top edge to the parent's top, with the given height.
        /// </summary>
        public static void TopBar(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, height);
        }

        public static void BottomBar(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// With both anchors on one point, size is absolute and offset is measured from that point
        /// of the parent.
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
        /// Creates an EventSystem only when neither the current one nor any found in the scene
        /// exists. DontDestroyOnLoad keeps it across scene loads. Errors are logged, not thrown.
        /// </summary>
        public static void EnsureEventSystem()
        {
            try
            {
                if (UnityEngine.EventSystems.EventSystem.current != null)
                {
                    return;
                }

                if (UnityEngine.Object.FindObjectOfType<UnityEngine.EventSystems.EventSystem>() != null)
                {
                    return;
                }

                GameObject go = new GameObject("DallaTorEventSystem");
                go.AddComponent<UnityEngine.EventSystems.EventSystem>();
                go.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
                UnityEngine.Object.DontDestroyOnLoad(go);
                Plugin.Log.LogInfo("场景中缺少 EventSystem，已创建（聊天输入框需要它）。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("创建 EventSystem 失败：" + e.Message);
            }
        }
    }
}
