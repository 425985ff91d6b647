/*
 * Finds the game's own text materials and gives plugin Text components softened copies of them.
 * Resolve tries the plugin bundle first, then Resources, then a material already on a scene Text,
 * and caches any hit by resource path. The soft properties copy the icon-set material, or else the
 * normal or thick one, and set _Multiplier and _Sharp only on the copy. Apply assigns one of those
 * copies to a Text and zeroes its outline opacities.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
/// <summary>
/// 复刻游戏 Text 的材质，避免插件 UI 文字几乎不可见。
/// </summary>
internal static class GameTextStyle
{
    private const string MaterialPath = "UI/Materials/widget-text-alpha-5x";
    private const string ThickMaterialPath = "UI/Materials/widget-text-alpha-5x-thick";
    private const string IconMaterialPath = "UI/Materials/widget-text-default-icon-set";
    private const string BundledMaterial = "widget-text-alpha-5x";
    private const string BundledThickMaterial = "widget-text-alpha-5x-thick";

    private static Material _softNormal;
    private static Material _softThick;
    private static Material _iconBase;   // icon-set 基础材质
    private static bool _missingLogged;

    /// <summary>游戏 UI 文字使用的标准 alpha 材质。</summary>
    public static Material Material => Resolve(BundledMaterial, MaterialPath);

    /// <summary>粗体/强调文字使用的材质。</summary>
    public static Material ThickMaterial => Resolve(BundledThickMaterial, ThickMaterialPath);

    /// <summary>软化后的常规文字材质（_Multiplier=2，_Sharp=0.4）。</summary>
    public static Material SoftMaterial => Soften(IconBaseMaterial ?? Material, ref _softNormal, SoftMultiplier, SoftSharpNormal);

    /// <summary>软化后的粗体材质（_Multiplier=2，_Sharp=0.5）。</summary>
    public static Material SoftThickMaterial => Soften(IconBaseMaterial ?? ThickMaterial, ref _softThick, SoftMultiplier, SoftSharpThick);

    /// <summary>icon-set 材质，不可用时退回标准 alpha 材质。</summary>
    private static Material IconBaseMaterial
    {
        get
        {
            // Once this is set it is reused. If the icon-set material is unusable, Material is
            // stored instead, and a null result leaves the cache empty so the next read tries
            // again.
            if (_iconBase != null) return _iconBase;
            var m = Resources.Load<Material>(IconMaterialPath);
            if (Usable(m)) _iconBase = m;
            else _iconBase = Material;
            return _iconBase;
        }
    }

    private static Material Resolve(string bundledName, string resourcesPath)
    {
        // Only hits are cached, so a failed lookup is retried on every access. The
        // missing-material warning is logged only once, through _missingLogged.
        if (Cache.TryGetValue(resourcesPath, out var cached)) return cached;

        // 优先级：插件内置包 > Resources > 场景现成 Text。
        Material m = WindowPrefab.LoadAsset<Material>(bundledName);
        if (!Usable(m)) m = null;
        if (m == null) m = Resources.Load<Material>(resourcesPath);
        if (!Usable(m)) m = null;
        if (m == null) m = BorrowFromScene();

        if (m != null)
        {
            Cache[resourcesPath] = m;
            Plugin.Log.LogInfo("[UI] 文字材质 = " + m.name + "（" + m.shader.name + "）");
        }
        else if (!_missingLogged)
        {
            _missingLogged = true;
            Plugin.Log.LogWarning("[UI] 找不到游戏文字材质，退回 Unity 默认材质（文字可能几乎不可见）。");
        }
        return m;
    }

    private static bool Usable(Material material)
    {
        if (material == null || material.shader == null) return false;
        // Unity puts Hidden/InternalErrorShader on a material whose shader is missing, so such a
        // material counts as absent.
        return material.shader.name != "Hidden/InternalErrorShader";
    }

    private static Material BorrowFromScene()
    {
        const string marker = "widget-text";
        try
        {
            foreach (var t in Resources.FindObjectsOfTypeAll<Text>())
            {
                if (t == null || t.material == null || !Usable(t.material)) continue;
                // Returns the first Text material whose name contains "widget-text", ignoring
                // case. Any lookup error gives null.
                if (t.material.name.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return t.material;
            }
        }
        catch { }
        return null;
    }

    /// <summary>复用软化后的游戏文字材质，并清零 outline 参数。</summary>
    public static void Apply(Text text, bool thick = false)
    {
        if (text == null) return;
        var target = thick ? SoftThickMaterial : SoftMaterial;
        if (target != null) text.material = target;
        text.outlineOpacities0 = Vector4.zero;
        text.outlineOpacities1 = Vector4.zero;
    }

    // 软化参数：作用在源材质的复制实例上（不就地修改共用的源材质），调整 _Multiplier / _Sharp。
    private const float SoftMultiplier = 2f;
    private const float SoftSharpNormal = 0.4f;
    private const float SoftSharpThick = 0.5f;

    private static Material Soften(Material source, ref Material cache, float multiplier, float sharp)
    {
        // The cached copy is reused while its shader and name still match the current source, e.g.
        // "widget-text-alpha-5x" pairs with "widget-text-alpha-5x-icarus-soft". If copying fails,
        // the unsoftened source is returned and nothing is cached.
        if (cache != null && source != null && cache.shader == source.shader && cache.name == source.name + "-icarus-soft") return cache;
        if (source == null) return cache;
        try
        {
            var m = new Material(source);
            m.name = source.name + "-icarus-soft";
            if (m.HasProperty("_Multiplier")) m.SetFloat("_Multiplier", multiplier);
            if (m.HasProperty("_Sharp")) m.SetFloat("_Sharp", sharp);
            cache = m;
            return m;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[UI] 复制文字材质失败，退回原材质：" + e.Message); return source; }
    }

    private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
}

}
