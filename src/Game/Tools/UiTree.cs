/*
 * Lists on-screen UI controls by path and clicks them. Snapshot walks every active canvas that is
 * not in world space, depth first, and collects each Selectable that matches an optional filter.
 * Each control is described as JSON with a path made of the canvas name and name#child-index
 * segments. Find follows that path format back to a GameObject, and Click sends a synthetic left
 * click to it. UiSnapshotTool exposes the listing as a read-only tool, while UiClickTool resolves
 * a path, clicks it and marks the action non-undoable.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// UI 控件树：遍历场景内所有活跃的非世界空间 Canvas 下的 Selectable（按钮/输入框/下拉/滑块）。
    /// 路径 = Canvas 名 + 各级 "名字#子节点序号"。
    /// </summary>
    internal static class UiTree
    {
        /// <summary>
        /// These limits apply to one Snapshot call: the number of nodes visited across all
        /// canvases, the depth below a canvas root (the root is depth 0), and the number of
        /// collected controls.
        /// </summary>
        private const int MaxNodes = 4000;
        private const int MaxDepth = 14;
        private const int MaxResults = 150;

        internal static List<JsonValue> Snapshot(string filter, bool includeHidden)
        {
            var results = new List<JsonValue>();
            int visited = 0;
            // A null filter matches everything. Otherwise matching is a lowercase substring test
            // on the path or the label.
            string f = string.IsNullOrWhiteSpace(filter) ? null : filter.Trim().ToLowerInvariant();

            var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            foreach (var canvas in canvases)
            {
                if (canvas == null || !canvas.isActiveAndEnabled || canvas.renderMode == RenderMode.WorldSpace)
                {
                    continue;
                }
                Walk(canvas.transform, "/" + canvas.name, 0, f, includeHidden, results, ref visited);
                // visited is passed by ref, so the node budget covers all canvases together rather
                // than each canvas separately.
                if (results.Count >= MaxResults || visited >= MaxNodes)
                {
                    break;
                }
            }
            return results;
        }

        private static void Walk(Transform node, string path, int depth, string filter, bool includeHidden,
            List<JsonValue> results, ref int visited)
        {
            if (node == null || depth > MaxDepth || results.Count >= MaxResults || visited >= MaxNodes)
            {
                return;
            }
            visited++;
            var go = node.gameObject;
            // Hidden nodes are still descended into and still count toward MaxNodes. Visibility
            // only decides whether this node itself is reported.
            bool visibleChain = includeHidden || go.activeInHierarchy;

            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && visibleChain)
            {
                string label = Label(go);
                // Example: filter "save" matches a control whose path contains "Save", even when
                // its label text is different.
                if (filter == null || path.ToLowerInvariant().Contains(filter) ||
                    (label != null && label.ToLowerInvariant().Contains(filter)))
                {
                    results.Add(Describe(go, selectable, path, label));
                }
            }

            int childCount = node.childCount;
            for (int i = 0; i < childCount; i++)
            {
                var child = node.GetChild(i);
                // The index is the child's position among all its siblings, so two siblings with
                // the same name get distinct segments such as "Button#0" and "Button#1".
                Walk(child, path + "/" + child.name + "#" + i.ToString(), depth + 1, filter, includeHidden, results, ref visited);
            }
        }

        private static JsonValue Describe(GameObject go, Selectable selectable, string path, string label)
        {
            var item = JsonValue.NewObject();
            item.Set("path", path);
            item.Set("type", selectable.GetType().Name);
            item.Set("label", label ?? go.name);
            item.Set("interactable", selectable.IsInteractable());
            item.Set("active", go.activeInHierarchy);

            // Toggle state and input text are added only for those component types. Other
            // selectables carry just the common fields.
            var toggle = go.GetComponent<Toggle>();
            if (toggle != null)
            {
                item.Set("value", toggle.isOn);
            }
            var input = go.GetComponent<InputField>();
            if (input != null)
            {
                item.Set("text", input.text ?? string.Empty);
            }
            return item;
        }

        internal static string Label(GameObject go)
        {
            // Label first uses this object's own non-empty Text. Next it tries the first Text
            // found on the object or its children, including inactive ones, if that text is
            // non-empty. Otherwise it returns the object's name, so the result is never null.
            var text = go.GetComponent<Text>();
            if (text != null && !string.IsNullOrEmpty(text.text))
            {
                return text.text;
            }
            var childText = go.GetComponentInChildren<Text>(true);
            if (childText != null && !string.IsNullOrEmpty(childText.text))
            {
                return childText.text;
            }
            return go.name;
        }

        /// <summary>按路径解析 GameObject；失败返回 null。</summary>
        internal static GameObject Find(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // A path needs a canvas name and at least one segment. Each segment must exactly name
            // the child at its index, so a path stops resolving and gives null once the hierarchy
            // is reordered or renamed.
            var parts = path.Trim().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return null;
            }
            // The first canvas with that name is used, whether or not it is active or in world
            // space.
            var canvas = FindCanvas(parts[0]);
            if (canvas == null)
            {
                return null;
            }
            var node = canvas.transform;
            for (int i = 1; i < parts.Length; i++)
            {
                string seg = parts[i];
                string name;
                int wanted;
                if (!TryParseSegment(seg, out name, out wanted))
                {
                    return null;
                }
                if (wanted < 0 || wanted >= node.childCount)
                {
                    return null;
                }
                var child = node.GetChild(wanted);
                if (child == null || !string.Equals(child.name, name, StringComparison.Ordinal))
                {
                    return null;
                }
                node = child;
            }
            return node.gameObject;
        }

        private static Canvas FindCanvas(string name)
        {
            var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            foreach (var canvas in canvases)
            {
                if (canvas != null && string.Equals(canvas.name, name, StringComparison.Ordinal))
                {
                    return canvas;
                }
            }
            return null;
        }

        private static bool TryParseSegment(string segment, out string name, out int index)
        {
            name = segment;
            index = -1;
            int hash = segment.LastIndexOf('#');
            // A segment is rejected if it has no '#', starts with '#', or has nothing after the
            // last '#'. Using LastIndexOf lets names contain '#': "A#B#2" gives name "A#B" and
            // index 2.
            if (hash <= 0 || hash == segment.Length - 1)
            {
                return false;
            }
            name = segment.Substring(0, hash);
            return int.TryParse(segment.Substring(hash + 1), out index);
        }

        /// <summary>触发一次模拟左键点击（EventSystem + PointerClick）。</summary>
        internal static void Click(GameObject go)
        {
            // The checks run in order: the object has a Selectable, is active in the hierarchy,
            // and is interactable. Each failure throws its own message before any event is sent.
            var selectable = go.GetComponent<Selectable>();
            if (selectable == null)
            {
                throw new InvalidOperationException("目标不是可交互控件");
            }
            if (!go.activeInHierarchy)
            {
                throw new InvalidOperationException("目标不可见");
            }
            if (!selectable.IsInteractable())
            {
                throw new InvalidOperationException("目标已被禁用");
            }
            var rect = go.transform as RectTransform;
            var canvas = go.GetComponentInParent<Canvas>();
            if (rect == null || canvas == null)
            {
                throw new InvalidOperationException("目标缺少 RectTransform/Canvas");
            }
            // The click position is the screen point of the rect's center, converted through the
            // canvas camera.
            var worldCenter = rect.TransformPoint(rect.rect.center);
            var screen = RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, worldCenter);

            var eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                throw new InvalidOperationException("EventSystem 未就绪");
            }
            var eventData = new PointerEventData(eventSystem)
            {
                position = screen,
                button = PointerEventData.InputButton.Left,
                clickCount = 1,
                pointerId = -1
            };
            // ExecuteEvents.Execute sends the click only to pointer-click handlers on this object
            // itself, not to its parents.
            ExecuteEvents.Execute(go, eventData, ExecuteEvents.pointerClickHandler);
        }
    }

    /// <summary>
    /// This tool is read-only. It implements the handler interface directly instead of extending
    /// WriteToolBase, so it never touches the undo slot and gets args without WriteToolBase's
    /// object normalization.
    /// </summary>
    internal sealed class UiSnapshotTool : IGameToolHandler
    {
        public string Name { get { return "ui_snapshot"; } }
        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(() => Build(args));
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            string filter = args["filter"].AsString(null);
            bool includeHidden = args["includeHidden"].AsBool(false);
            var items = UiTree.Snapshot(filter, includeHidden);

            var data = JsonValue.NewObject();
            var arr = JsonValue.NewArray();
            foreach (var item in items)
            {
                arr.Add(item);
            }
            data.Set("controls", arr);
            data.Set("count", items.Count);
            data.Set("display", string.Format("列出 {0} 个可交互控件", items.Count) +
                (string.IsNullOrEmpty(filter) ? string.Empty : "（过滤：" + filter + "）"));
            return new GameToolJobResult { Data = data };
        }
    }

    internal sealed class UiClickTool : WriteToolBase
    {
        public override string Name { get { return "ui_click"; } }
        public override int TimeoutMs { get { return 5000; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            string path = args["path"].AsString(null);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw Fail("path 不能为空");
            }
            GameObject go = UiTree.Find(path);
            if (go == null)
            {
                throw Fail("找不到控件：" + path);
            }
            // The label is read before clicking, so the report describes the control as it was
            // when clicked.
            string label = UiTree.Label(go);
            UiTree.Click(go);
            // A click cannot be reverted, and marking it replaces any pending undo entry.
            WriteActionStack.MarkNonUndoable("点击 " + label);

            var data = JsonValue.NewObject();
            data.Set("path", path);
            data.Set("label", label);
            string display = "已点击「" + label + "」；如需确认结果，再调用 ui_snapshot";
            data.Set("display", display);
            return Ok(display, data);
        }
    }
}
