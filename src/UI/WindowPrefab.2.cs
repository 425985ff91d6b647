/*
 * Loads the plugin's window prefab, and any other asset, from an AssetBundle file in a ui folder
 * next to the plugin. The first call to Instantiate or LoadAsset triggers a single load attempt.
 * That attempt caches the prefab and the open bundle in static fields and records its outcome text
 * in Status. Later calls reuse the cache and never retry, even after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 预制体加载器：从插件目录下 ui/ 子目录的 AssetBundle 读取窗口预制体。
    /// 找不到或加载失败时返回 null。
    /// </summary>
    internal static class WindowPrefab
    {
        private const string BundleFile = "dallator-ui";
        private const string BundleSubDir = "ui";
        private const string AssetName = "DallaTorWindow";

        /// <summary>
        /// Set before any load work, so even an exception during loading leaves it latched. _bundle
        /// stays open after success so that LoadAsset can fetch further assets.
        /// </summary>
        private static bool _attempted;
        private static GameObject _prefab;
        private static AssetBundle _bundle;

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("DallaTor.UI");

        public static string Status { get; private set; } = "(未尝试)";

        public static GameObject Instantiate(Transform parent)
        {
            var prefab = Load();
            if (prefab == null)
            {
                return null;
            }

            // Passing false keeps the prefab's local position, rotation and scale under the
            // parent. The copy is then renamed to Panel.
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "Panel";
            return go;
        }

        /// <summary>从同一 bundle 加载其他资源；失败返回 null。</summary>
        public static T LoadAsset<T>(string assetName) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(assetName))
            {
                return default(T);
            }

            try
            {
                // Load runs only to open the bundle. If the prefab was missing, the bundle has
                // already been unloaded, so every lookup returns null.
                Load();
                return _bundle != null ? _bundle.LoadAsset<T>(assetName) : default(T);
            }
            catch (Exception e)
            {
                Log.LogWarning($"[UI] 从 bundle 加载 {assetName} 失败：{e.Message}");
                return default(T);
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
                var path = ResolveBundlePath();
                if (path == null)
                {
                    Status = "未找到 bundle";
                    return null;
                }

                // LoadFromFile returns null instead of throwing when the file cannot be read as a
                // bundle. That case is recorded in Status and logged.
                var bundle = AssetBundle.LoadFromFile(path);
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
                    // Unload(false) frees the bundle but keeps objects already loaded from it.
                    // Clearing _bundle stops LoadAsset from using the bundle afterwards.
                    bundle.Unload(false);
                    _bundle = null;
                    return null;
                }

                Status = $"已加载 {System.IO.Path.GetFileName(path)}";
                Log.LogInfo($"[UI] {Status} → {AssetName}");
                return _prefab;
            }
            catch (Exception e)
            {
                Status = "加载异常：" + e.Message;
                Log.LogWarning($"[UI] {Status}");
                return null;
            }
        }

        private static string ResolveBundlePath()
        {
            // Directories are searched in order: the assembly's own folder, then an DallaTor
            // folder under the plugins path, then the plugins path itself. The first
            // ui/dallator-ui file found is used.
            foreach (var dir in CandidateDirs())
            {
                if (string.IsNullOrEmpty(dir))
                {
                    continue;
                }

                var p = System.IO.Path.Combine(dir, BundleSubDir, BundleFile);
                if (File.Exists(p))
                {
                    return p;
                }
            }

            return null;
        }

        private static string[] CandidateDirs()
        {
            var list = new List<string>();

            try
            {
                // Location can be empty, so that entry is skipped. The try makes a failure here
                // cost only this candidate.
                var location = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(location))
                {
                    list.Add(System.IO.Path.GetDirectoryName(location));
                }
            }
            catch
            {
            }

            try
            {
                // If reading the plugin path throws, the list just ends with fewer candidates.
                // ResolveBundlePath also skips null or empty entries.
                list.Add(System.IO.Path.Combine(Paths.PluginPath, "DallaTor"));
                list.Add(Paths.PluginPath);
            }
            catch
            {
            }

            return list.ToArray();
        }
    }
}
