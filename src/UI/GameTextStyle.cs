/*
 * Finds the game's text material and gives Texts a softened copy of it. Resolve tries a named
 * asset loaded through WindowPrefab, then a Resources path, then any loaded Text whose material
 * name contains "widget-text". Only hits are cached, per path, and a warning is logged once if
 * every source fails. The soft properties start from the icon-set material when usable, else the
 * plain game material. Soften copies that material with new _Multiplier/_Sharp values, and the
 * copy is kept in a static field so later reads reuse it. Apply puts that copy on a Text.
 */
using System;
using System.Collections.Generic;
using DallaTor.Game;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// Gives mod Texts the game's own text material, so they render like the game's UI text.
    /// </summary>
    internal static class GameTextStyle
    {
        private const string MaterialPath = "UI/Materials/widget-text-alpha-5x";
        private const string ThickMaterialPath = "UI/Materials/widget-text-alpha-5x-thick";
        private const string IconMaterialPath = "UI/Materials/widget-text-default-icon-set";
        private const string BundledMaterial = "widget-text-alpha-5x";
        private const string BundledThickMaterial = "widget-text-alpha-5x-thick";

        /// <summary>
        /// Keyed by Resources path, and filled only on success, so a failed lookup is retried on
        /// every later access.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        private static Material _softNormal;
        private static Material _softThick;
        private static Material _iconBase;
        /// <summary>
        /// Keeps the missing-material warning to a single log line while Resolve goes on retrying.
        /// </summary>
        private static bool _missingLogged;

        public static Material Material => Resolve(BundledMaterial, MaterialPath);

        public static Material ThickMaterial => Resolve(BundledThickMaterial, ThickMaterialPath);

        /// <summary>Softened menu text material. A copy of the game material with only
        /// _Multiplier/_Sharp changed; the shared game material stays untouched.</summary>
        public static Material SoftMaterial
        {
            get
            {
                // Soften returns (material to use, value to keep); the second item is stored so
                // the next read can reuse the copy instead of making another.
                var result = Soften(IconBaseMaterial ?? Material, _softNormal, multiplier: 2f, sharp: 0.4f);
                _softNormal = result.Item2;
                return result.Item1;
            }
        }

        public static Material SoftThickMaterial
        {
            get
            {
                var result = Soften(IconBaseMaterial ?? ThickMaterial, _softThick, multiplier: 2f, sharp: 0.5f);
                _softThick = result.Item2;
                return result.Item1;
            }
        }

        private static Material IconBaseMaterial
        {
            get
            {
                // Stays null if both the icon material and Material are missing, so the load is
                // retried next time.
                if (_iconBase != null) return _iconBase;
                Material icon = Resources.Load<Material>(IconMaterialPath);
                if (Usable(icon))
                    _iconBase = icon;
                else
                    _iconBase = Material;
                return _iconBase;
            }
        }

        private static Material Resolve(string bundledName, string resourcesPath)
        {
            Material cached;
            if (Cache.TryGetValue(resourcesPath, out cached)) return cached;

            Material material = WindowPrefab.LoadAsset<Material>(bundledName);
            // A material whose shader failed to load counts as missing, so the next source is
            // tried.
            if (!Usable(material)) material = null;
            if (material == null)
            {
                material = Resources.Load<Material>(resourcesPath);
                if (!Usable(material)) material = null;
            }
            if (material == null) material = BorrowFromScene();

            if (material != null)
            {
                Cache[resourcesPath] = material;
                // Runs on each first cache fill per path, so the normal and thick materials each
                // log once.
                Plugin.Log.LogInfo("[UI] 文字材质 = " + material.name + "（" + material.shader.name + "）");
            }
            else if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log.LogWarning("[UI] 找不到游戏文字材质，退回 Unity 默认材质（文字可能几乎不可见）。");
            }
            return material;
        }

        private static bool Usable(Material material)
        {
            if (material == null || material.shader == null) return false;
            // Unity substitutes this internal error shader when a material's real shader can't be
            // used, so such a material is rejected.
            return material.shader.name != "Hidden/InternalErrorShader";
        }

        private static Material BorrowFromScene()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, and the first
                // matching material wins. Any exception yields null.
                foreach (var text in Resources.FindObjectsOfTypeAll<Text>())
                {
                    if (text == null || text.material == null || !Usable(text.material)) continue;
                    if (text.material.name.IndexOf("widget-text", StringComparison.OrdinalIgnoreCase) >= 0)
                        return text.material;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Put the softened game material on a Text and clear its outline opacities.</summary>
        public static void Apply(Text text, bool thick = false)
        {
            if (text == null) return;
            Material material = thick ? SoftThickMaterial : SoftMaterial;
            if (material != null) text.material = material;
            // The outline values are zeroed even when no material could be applied.
            text.outlineOpacities0 = Vector4.zero;
            text.outlineOpacities1 = Vector4.zero;
        }

        private static (Material, Material) Soften(Material source, Material cache,
            float multiplier, float sharp)
        {
            // A kept copy is reused only if it shares the source's shader and carries its name
            // plus "-icarus-soft". For example, a source named "widget-text-alpha-5x" matches
            // "widget-text-alpha-5x-icarus-soft". If the source changes, a fresh copy is made.
            if (cache != null && source != null && cache.shader == source.shader &&
                cache.name == source.name + "-icarus-soft") return (cache, cache);
            // With no source, whatever was kept before (possibly null) is returned and kept.
            if (source == null) return (cache, cache);
            try
            {
                Material copy = new Material(source);
                copy.name = source.name + "-icarus-soft";
                // Only properties the shader declares are set. A shader without them yields a
                // renamed but otherwise identical copy.
                if (copy.HasProperty("_Multiplier"))
                    copy.SetFloat("_Multiplier", multiplier);
                if (copy.HasProperty("_Sharp"))
                    copy.SetFloat("_Sharp", sharp);
                return (copy, copy);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[UI] 复制文字材质失败，退回原材质：" + ex.Message);
                // The shared original is used for now, but the earlier copy stays stored, so the
                // next read tries copying again.
                return (source, cache);
            }
        }
    }
}
