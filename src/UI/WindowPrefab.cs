/*
 * Opens a UI AssetBundle found next to the plugin and hands out its window prefab, agent button
 * and sprites. Load runs at most once per process. It resolves the first existing bundle file
 * among the candidate folders, opens it, keeps it only if it holds the DallaTorWindow prefab, and
 * records the outcome in Status. Every public loader calls Load first and returns null when the
 * bundle is not held or an exception occurs, so callers can fall back.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace DallaTor.UI
{
    /// <summary>
    /// 加载捆绑在插件 dll 旁的 UI 预制体包。
    /// 包不存在或加载失败时返回 null，调用方无条件走代码构建兜底，不影响运行。
    /// 包是平台相关的（Unity AssetBundle 不能跨平台），路径：.../BepInEx/plugins/DallaTor/ui/dallator-ui（不带扩展名）。
    /// </summary>
    internal static class WindowPrefab
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("DallaTor.UI");

        private const string BundleFile = "dallator-ui";   // 包名不带扩展名
        private const string BundleSubDir = "ui";
        private const string AssetName = "DallaTorWindow";
        private const string AgentButtonAssetName = "DallaTorAgentButton";

        /// <summary>
        /// _attempted is set before any work, so a failed or throwing load is never retried.
        /// </summary>
        private static bool _attempted;
        private static GameObject _prefab;
        private static AssetBundle _bundle;

        /// <summary>
        /// Reflects the outcome of the single load attempt; it keeps its initial text until a
        /// loader first runs.
        /// </summary>
        public static string Status { get; private set; } = "(未尝试)";

        /// <summary>
        /// Each call makes a new copy under parent that keeps its local layout (worldPositionStays
        /// false) and is named Panel; returns null when the prefab is unavailable.
        /// </summary>
        public static GameObject Instantiate(Transform parent)
        {
            GameObject prefab = Load();
            if (prefab == null)
            {
                return null;
            }
            GameObject go = Object.Instantiate(prefab, parent, false);
            go.name = "Panel";
            return go;
        }

        /// <summary>
        /// 加载 Agent 按钮预制体；bundle 缺失时返回 null。
        /// </summary>
        public static GameObject LoadAgentButton() => LoadAsset<GameObject>(AgentButtonAssetName);

        public static T LoadAsset<T>(string assetName) where T : Object
        {
            // An empty or null name returns null without opening the bundle.
            if (string.IsNullOrEmpty(assetName))
            {
                return null;
            }

            try
            {
                // Called for its side effect of opening the bundle. _bundle stays null unless
                // DallaTorWindow was found, so no other asset is available without it.
                Load();
                if (_bundle == null)
                {
                    return null;
                }

                // A missing asset or a type mismatch yields null from the bundle.
                return _bundle.LoadAsset<T>(assetName);
            }
            catch (System.Exception ex)
            {
                Log.LogWarning($"[UI] 从 bundle 加载 {assetName} 失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从 bundle 加载任意 Sprite。找不到时返回 null 由调用方走引擎内置。
        /// </summary>
        public static Sprite LoadSprite(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName))
            {
                return null;
            }

            try
            {
                Load();
                if (_bundle == null)
                {
                    return null;
                }

                // 先按 sprite 名精确匹配，退而取贴图名相同的第一个
                Sprite[] all = _bundle.LoadAllAssets<Sprite>();
                if (all == null)
                {
                    return null;
                }
                Sprite firstBodyMatch = null;
                // An exact sprite-name match returns at once, even after a texture-name match was
                // noted; otherwise the first sprite whose texture carries the name is returned, or
                // null.
                foreach (Sprite candidate in all)
                {
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (candidate.name == spriteName)
                    {
                        return candidate;
                    }
                    if (firstBodyMatch == null && candidate.texture != null && candidate.texture.name == spriteName)
                    {
                        firstBodyMatch = candidate;
                    }
                }

                return firstBodyMatch;
            }
            catch (System.Exception ex)
            {
                Log.LogWarning($"[UI] 从 bundle 加载 Sprite {spriteName} 失败：{ex.Message}");
                return null;
            }
        }

        private static GameObject Load()
        {
            if (_attempted)
            {
                return _prefab;
            }

            _attempted = true;
            try
            {
                string path = ResolveBundlePath();
                if (path == null)
                {
                    Status = "未找到 bundle";
                    // When no file is found, Status changes but no warning is logged.
                    return null;
                }

                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    Status = "bundle 加载失败（平台不匹配或文件损坏）";
                    Log.LogWarning($"[UI] {Status}：{path}");
                    return null;
                }

                _bundle = bundle;
                _prefab = bundle.LoadAsset<GameObject>(AssetName);
                if (_prefab == null)
                {
                    Status = $"bundle 内没有资源 {AssetName}";
                    Log.LogWarning($"[UI] {Status}：{path}");
                    // Unload(false) closes the bundle while leaving objects already loaded from it
                    // alive.
                    bundle.Unload(false);
                    _bundle = null;
                    return null;
                }

                Status = $"已加载 {Path.GetFileName(path)}";
                Log.LogInfo($"[UI] {Status} → {AssetName}");
                return _prefab;
            }
            catch (System.Exception ex)
            {
                Status = "加载异常：" + ex.Message;
                Log.LogWarning($"[UI] {Status}");
                return null;
            }
        }

        private static string ResolveBundlePath()
        {
            // The first existing file wins. The order is the dll folder, then plugins/DallaTor,
            // then plugins.
            foreach (string dir in CandidateDirs())
            {
                if (string.IsNullOrEmpty(dir))
                {
                    continue;
                }
                // With a dll folder D, the path is D/ui/dallator-ui, with no extension.
                string path = Path.Combine(dir, BundleSubDir, BundleFile);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>dll 所在目录、.../BepInEx/plugins/DallaTor 以及插件目录。</summary>
        private static string[] CandidateDirs()
        {
            // Each source is guarded separately, so an unavailable assembly location still leaves
            // the two plugin folders; a folder may appear twice, which only repeats a File.Exists
            // check.
            var dirs = new List<string>();
            try
            {
                string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc))
                {
                    dirs.Add(Path.GetDirectoryName(loc));
                }
            }
            catch
            {
            }

            try
            {
                dirs.Add(Path.Combine(Paths.PluginPath, "DallaTor"));
                dirs.Add(Paths.PluginPath);
            }
            catch
            {
            }

            return dirs.ToArray();
        }
    }
}
