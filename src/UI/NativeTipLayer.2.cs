/*
 * Lifts the game's own tooltip and popup-menu containers, and a dropdown picker, above the
 * plugin's chat window, and frees the texture and sprite behind a tool icon when that icon goes
 * away. NativeTipLayer.Ensure reads the overlay canvas and four containers from UIRoot, turning
 * any throwing getter into null. It hands each container to Boost, which gives the container its
 * own Canvas with overrideSorting and a fixed order, and returns 1 only when it changed something.
 * PickerCanvasBoost does the same for a picker, but its enable and disable hooks act only after
 * Apply has cached the components. ToolImageSprite destroys whatever pair Adopt handed it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 原生提示层：把游戏自带的几个 Canvas 容器「按名字」抬到高位层级。
    /// 网格上的物品提示等，原本叠在 HUD 根（30000）之下，被 DallaTor 的窗口遮住。
    /// </summary>
    internal static class NativeTipLayer
    {
        /// <summary>
        /// One above the 30000 the log message gives for the chat window, so these containers draw
        /// just in front of it.
        /// </summary>
        public const int Order = 30001;
        /// <summary>
        /// Set once and never cleared, so the summary line below is written at most once per
        /// process, even though later calls may raise containers again.
        /// </summary>
        private static bool _logged;

        public static void Ensure(UIRoot uiRoot)
        {
            if (uiRoot == null)
            {
                return;
            }

            Canvas root;
            try
            {
                // Any exception while reading the overlay canvas is treated as having no canvas,
                // and nothing is changed.
                root = uiRoot.overlayCanvas;
            }
            catch
            {
                root = null;
            }

            if (root == null)
            {
                return;
            }

            // Sums Boost's 0 or 1 results. A second call after all four were raised finds them at
            // Order and gives 0, so nothing new is logged.
            int raised = 0;
            raised += Boost(root, SafeTransform(() => uiRoot.buttonTipTransform), "按钮提示", false);
            raised += Boost(root, SafeTransform(() => uiRoot.itemTipTransform), "物品提示", false);
            // Only the popup menu must take clicks, so only it gets a GraphicRaycaster on its own
            // sorting Canvas.
            raised += Boost(root, SafeTransform(() => uiRoot.genericMenuTransform), "弹出菜单", true);
            raised += Boost(root, SafeTransform(() => uiRoot.buttonTopTipTransform), "顶层提示", false);

            if (raised > 0 && !_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo(
                    $"[UI] 原生提示层已抬到 {Order}（聊天窗 30000），共 {raised} 个容器；"
                    + "提示不会再被窗口切掉。"
                );
            }
        }

        /// <summary>
        /// A getter that throws yields null, which Boost treats as an absent container and counts
        /// as 0.
        /// </summary>
        private static RectTransform SafeTransform(Func<RectTransform> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return null;
            }
        }

        private static int Boost(
            Canvas root,
            RectTransform target,
            string label,
            bool needRaycast
        )
        {
            if (target == null)
            {
                return 0;
            }

            Canvas local = target.GetComponent<Canvas>();
            // Already at Order means an earlier call handled this container: only the shader
            // channels are re-copied, and the raycaster step is skipped.
            if (local != null && local.overrideSorting && local.sortingOrder == Order)
            {
                // 已是本档时也同步根 Canvas 的着色通道。
                local.additionalShaderChannels = root.additionalShaderChannels;
                return 0;
            }

            try
            {
                if (local == null)
                {
                    // An existing Canvas is reused and keeps its other settings. A new one is
                    // added only when none is present.
                    local = target.gameObject.AddComponent<Canvas>();
                }

                // 跟着根 Canvas 走，不写死成某个枚举值，以免丢掉根 Canvas 上的着色通道。
                local.additionalShaderChannels = root.additionalShaderChannels;
                local.overrideSorting = true;
                local.sortingOrder = Order;

                // An existing raycaster is reused and re-enabled. Otherwise one is added.
                if (needRaycast)
                {
                    GraphicRaycaster ray = target.GetComponent<GraphicRaycaster>();
                    if (ray == null)
                    {
                        ray = target.gameObject.AddComponent<GraphicRaycaster>();
                    }

                    ray.enabled = true;
                }

                Plugin.Log.LogInfo(
                    $"[UI] 提示容器「{label}」→ sortingOrder {Order}"
                    + (needRaycast ? "（带 raycaster）" : "")
                );
                return 1;
            }
            catch (Exception e)
            {
                // A failure is logged and counts as 0. Any settings already written before the
                // exception stay in place.
                Plugin.Log.LogWarning("[UI] 提升提示容器「" + label + "」失败：" + e.Message);
                return 0;
            }
        }
    }

    /// <summary>
    /// 下拉选择器的根 Canvas：抬到指定层级，不抬就会被 DallaTor 的窗口盖住；
    /// 选择器要能点选，所以自己的 Canvas 上必须有 GraphicRaycaster。
    /// </summary>
    internal sealed class PickerCanvasBoost : MonoBehaviour
    {
        private Canvas _canvas;
        private GraphicRaycaster _raycaster;

        /// <summary>
        /// Finds or adds the Canvas and raycaster on the first call and caches them, so later calls
        /// only update the order. Shader channels come from the nearest Canvas at or above the
        /// parent. With no parent, or no such Canvas, the channels are left as they are.
        /// </summary>
        public void Apply(int order)
        {
            if (_canvas == null)
            {
                _canvas = gameObject.GetComponent<Canvas>();
                if (_canvas == null)
                {
                    _canvas = gameObject.AddComponent<Canvas>();
                }
            }

            Canvas parentCanvas = transform.parent != null
                ? transform.parent.GetComponentInParent<Canvas>()
                : null;
            if (parentCanvas != null)
            {
                _canvas.additionalShaderChannels = parentCanvas.additionalShaderChannels;
            }
            _canvas.overrideSorting = true;
            _canvas.sortingOrder = order;

            if (_raycaster == null)
            {
                _raycaster = gameObject.GetComponent<GraphicRaycaster>();
                if (_raycaster == null)
                {
                    _raycaster = gameObject.AddComponent<GraphicRaycaster>();
                }
            }

            _raycaster.enabled = true;
        }

        /// <summary>
        /// Undoes OnDisable on re-enable. The sortingOrder from the last Apply was never cleared,
        /// so it takes effect again. Before Apply runs, both fields are null and this does nothing.
        /// </summary>
        private void OnEnable()
        {
            if (_canvas != null)
            {
                _canvas.overrideSorting = true;
            }

            if (_raycaster != null)
            {
                _raycaster.enabled = true;
            }
        }

        /// <summary>
        /// Leaves sortingOrder untouched. Only the override flag and raycaster are switched off.
        /// </summary>
        private void OnDisable()
        {
            // 选择器关掉时把这个 Canvas 还原成普通层，不占着高位不放。
            if (_canvas != null)
            {
                _canvas.overrideSorting = false;
            }

            if (_raycaster != null)
            {
                _raycaster.enabled = false;
            }
        }
    }

    /// <summary>
    /// 工具图标的图像对象：持有一张纹理和一个指向它的 Sprite。
    /// 对象被销毁时 Sprite 与纹理不会一起销毁——
    /// 这里显式释放，否则会泄漏 Unity 资源。
    /// </summary>
    internal sealed class ToolImageSprite : MonoBehaviour
    {
        private Texture2D _texture;
        private Sprite _sprite;

        /// <summary>
        /// Releases the previously held pair first, so replacing an icon image does not leave the
        /// old texture and sprite behind.
        /// </summary>
        public void Adopt(Texture2D texture, Sprite sprite)
        {
            Release();
            _texture = texture;
            _sprite = sprite;
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Nulls each field after destroying it, so a later Release, for example from OnDestroy
        /// after Adopt, does nothing to objects already handed to Destroy.
        /// </summary>
        private void Release()
        {
            if (_sprite != null)
            {
                UnityEngine.Object.Destroy(_sprite);
                _sprite = null;
            }

            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
        }
    }
}
