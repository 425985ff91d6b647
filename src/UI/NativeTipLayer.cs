/*
 * Lifts the game's native tooltip containers above the mod's window by giving each one its own
 * sorting Canvas, and lets a picker root do the same for itself. Ensure reads the overlay canvas
 * and four tip transforms from UIRoot through guarded getters and passes each to Boost. It adds up
 * Boost's 1/0 results to decide whether to log a one-time summary. Boost reuses or adds a Canvas,
 * copies the root's shader channels, turns on override sorting at Order, and adds a raycaster only
 * for the menu container. PickerCanvasBoost does the same per instance with a caller-chosen order,
 * and switches the override and raycaster with the object's enabled state.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// NativeTipLayer — 原生悬浮提示的显示层级。
    /// ---------------------------------------------------------------------------
    /// 游戏的原生提示（按钮提示、物品提示、弹出菜单、顶层提示）挂在 UIRoot 的
    /// 几个提示 Transform 下面。DallaTor 的窗口画在 sortingOrder 30000，
    /// 与原生提示相交时提示会被窗口盖住。
    /// 修复：给这些提示容器挂上独立 Canvas（overrideSorting），
    /// 把 sortingOrder 抬到 30001（Order），使提示始终盖在窗口之上。
    /// 弹出菜单容器额外带 GraphicRaycaster，以便接收鼠标。
    /// </summary>
    internal static class NativeTipLayer
    {
        /// <summary>提示容器要使用的 sortingOrder：只比 DallaTor 的 30000 高一档。</summary>
        public const int Order = 30001;

        /// <summary>
        /// Set after the first summary is logged, so later Ensure calls that still change
        /// containers do not repeat the summary; being static, it holds for the life of the
        /// process.
        /// </summary>
        private static bool _logged;

        /// <summary>把所有原生提示容器抬到 Order。幂等：已挂载且已是 Order 的跳过。</summary>
        public static void Ensure(UIRoot uiRoot)
        {
            if (uiRoot == null)
            {
                return;
            }

            Canvas root;
            // The overlayCanvas read is guarded, so a throwing getter is treated like a missing
            // canvas and Ensure returns without changing anything.
            try
            {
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

            // Boost returns 1 only when it changed a container, so touched ranges from 0 to 4; for
            // example, a first call with all four present gives 4, and a repeat call finds every
            // container already at Order and gives 0.
            int touched = 0;
            touched += Boost(root, SafeTransform(() => uiRoot.buttonTipTransform), "按钮提示", false);
            touched += Boost(root, SafeTransform(() => uiRoot.itemTipTransform), "物品提示", false);
            // This is the only container passed needRaycast = true; the other three get a sorting
            // canvas only.
            touched += Boost(root, SafeTransform(() => uiRoot.genericMenuTransform), "弹出菜单", true);
            touched += Boost(root, SafeTransform(() => uiRoot.buttonTopTipTransform), "顶层提示", false);

            if (touched > 0 && !_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo(
                    $"[UI] 原生提示层已抬到 {Order}（聊天窗 30000），共 {touched} 个容器；" +
                    "提示不会再被窗口切掉。");
            }
        }

        /// <summary>
        /// Wraps one UIRoot field read so that a throwing getter becomes null, which Boost then
        /// skips as an absent container and counts as 0.
        /// </summary>
        private static RectTransform SafeTransform(System.Func<RectTransform> getter)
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

        /// <summary>确保容器自身带 Canvas、overrideSorting = Order。返回 1 表示做了修改。</summary>
        private static int Boost(Canvas root, RectTransform target, string label, bool needRaycast)
        {
            if (target == null)
            {
                return 0;
            }

            Canvas existing = target.GetComponent<Canvas>();
            // Only a Canvas that already overrides sorting at exactly Order takes this early exit;
            // one with override off or another order falls through and is reconfigured.
            if (existing != null && existing.overrideSorting && existing.sortingOrder == Order)
            {
                // 已经生效：只兜底 shader 通道。
                existing.additionalShaderChannels = root.additionalShaderChannels;
                return 0;
            }

            try
            {
                // An existing Canvas is reconfigured in place rather than a second one being
                // added.
                Canvas canvas = existing != null
                    ? existing
                    : target.gameObject.AddComponent<Canvas>();

                // The nested canvas takes the root's additionalShaderChannels, so graphics moved
                // under it keep the same vertex channel set they had under the root.
                canvas.additionalShaderChannels = root.additionalShaderChannels;
                canvas.overrideSorting = true;
                canvas.sortingOrder = Order;

                if (needRaycast)
                {
                    GraphicRaycaster gr = target.GetComponent<GraphicRaycaster>();
                    if (gr == null)
                    {
                        gr = target.gameObject.AddComponent<GraphicRaycaster>();
                    }

                    // Set explicitly because a GraphicRaycaster found on the object may have been
                    // disabled.
                    gr.enabled = true;
                }

                Plugin.Log.LogInfo(
                    $"[UI] 提示容器「{label}」→ sortingOrder {Order}" +
                    (needRaycast ? "（带 raycaster）" : ""));
                return 1;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[UI] 提升提示容器「{label}」失败：{ex.Message}");
                return 0;
            }
        }
    }

    /// <summary>
    /// PickerCanvasBoost — 把一次性弹出的选择器自己抬到顶层。
    /// ---------------------------------------------------------------------------
    /// 给选择器根挂一个 Canvas（overrideSorting，sortingOrder 由调用方指定）+
    /// GraphicRaycaster，使它独立排序并能接收鼠标；shader 通道沿用最近的父 Canvas。
    /// 停用时取消独立排序并关闭 raycaster，重新激活时恢复。
    /// </summary>
    internal sealed class PickerCanvasBoost : MonoBehaviour
    {
        /// <summary>
        /// Cached on the first Apply so later Apply calls and the enable/disable hooks work on the
        /// same components.
        /// </summary>
        private Canvas _canvas;
        private GraphicRaycaster _raycaster;

        /// <summary>确保自身带 Canvas（overrideSorting = order）+ raycaster。</summary>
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

            // The search starts at the parent, so the picker's own Canvas is never picked up as
            // the source; with no parent canvas the shader channels are left as they are.
            Canvas parent = transform.parent != null ? transform.parent.GetComponentInParent<Canvas>() : null;
            // 保持 shader 通道列表与父 Canvas 一致。
            if (parent != null)
            {
                _canvas.additionalShaderChannels = parent.additionalShaderChannels;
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
        /// Only the override flag and raycaster are restored; sortingOrder keeps the value from the
        /// last Apply. Before the first Apply both fields are null, so nothing happens.
        /// </summary>
        private void OnEnable()
        {
            // 重新激活时恢复独立排序与射线检测。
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
        /// With override off, the canvas falls back to its parent's sorting while the object is
        /// inactive.
        /// </summary>
        private void OnDisable()
        {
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
}
