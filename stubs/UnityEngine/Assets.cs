// Stand-in for Unity's asset classes (Font, Material, Shader, Resources, CanvasRenderer,
// CanvasGroup, Screen, SystemInfo, ColorUtility), which cannot be had here. Fonts, materials and shaders are
// inert named holders; Resources finds the loaded assets by name and type.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        public static Shader Find(string name)
        {
            foreach (Shader s in Object.FindObjectsOfType<Shader>()) if (s.name == name) return s;
            // Unity returns null for a shader name it cannot find. This stub instead creates and
            // registers a shader for any name, so Find never returns null.
            Shader created = new Shader { name = name };
            Engine.RegisterAsset(created);
            return created;
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source != null ? source.shader : null; name = source != null ? source.name : string.Empty; }

        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        /// <summary>Properties are whatever was set on the material.</summary>
        public bool HasProperty(string name) { return _floats.ContainsKey(name); }
        public void SetFloat(string name, float value) { _floats[name] = value; }
        public float GetFloat(string name) { float v; return _floats.TryGetValue(name, out v) ? v : 0f; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 3000;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>A font: a name and a size; glyphs are not drawn.</summary>
    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];
        public bool dynamic { get { return true; } }

        /// <summary>A dynamic font draws every character.</summary>
        public bool HasCharacter(char c) { return true; }
        public int fontSize { get; set; } = 14;

        /// <summary>No fonts are installed on the host here.</summary>
        public static string[] GetOSInstalledFontNames() { return new string[0]; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            Font f = new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
            Engine.RegisterAsset(f);
            return f;
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return CreateDynamicFontFromOSFont(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial", size);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        /// <summary>Loads a built-in asset by file name (e.g. "Arial.ttf"), made once.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            Object o;
            if (!Builtin.TryGetValue(path, out o) || o == null)
            {
                // Any path creates a new object of type T named after the file, where Unity gives
                // null for a resource name that is not built in.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                Builtin[path] = o;
                Engine.RegisterAsset(o);
            }
            return o as T;
        }

        /// <summary>Assets loaded so far, by name.</summary>
        public static Object Load(string path) { return Load<Object>(path); }

        public static T Load<T>(string path) where T : Object
        {
            // Folders in the path are dropped and only already-loaded objects are searched by
            // name. Two assets with the same name in different folders are therefore
            // indistinguishable, unlike Unity's loading from Resources folders.
            string n = System.IO.Path.GetFileName(path ?? string.Empty);
            foreach (T t in FindObjectsOfTypeAll<T>()) if (t.name == n) return t;
            return null;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (Object o in FindObjectsOfTypeAll<Object>())
                if (systemTypeInstance.IsInstanceOfType(o) && o.name == System.IO.Path.GetFileName(path)) return o;
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindObjectsOfType<T>(true); }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> list = new List<Object>();
            foreach (Object o in Object.FindObjectsOfType<Object>(true)) if (type.IsInstanceOfType(o)) list.Add(o);
            return list.ToArray();
        }
    }

    /// <summary>What a UI element hands to the renderer: materials and a texture, kept as set.</summary>
    public sealed partial class CanvasRenderer : Component
    {
        private Material[] _materials = new Material[1];

        public int materialCount
        {
            get { return _materials.Length; }
            set { Array.Resize(ref _materials, Math.Max(0, value)); }
        }

        public void SetMaterial(Material material, int index) { if (index >= 0 && index < _materials.Length) _materials[index] = material; }
        public Material GetMaterial() { return GetMaterial(0); }
        public Material GetMaterial(int index) { return index >= 0 && index < _materials.Length ? _materials[index] : null; }
        public void SetTexture(Texture texture) { Texture = texture; }
        public Texture Texture { get; private set; }
        public bool cull { get; set; }
        public void SetAlpha(float alpha) { Alpha = alpha; }
        public float GetAlpha() { return Alpha; }
        private float Alpha = 1f;
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static string deviceModel { get { return "host"; } }
        public static string graphicsDeviceName { get { return "none"; } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
    }

    public static class Screen
    {
        /// <summary>
        /// In Unity these are read-only, but here they are settable and start at a fixed 1920x1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return ToHtmlStringRGB(color) + c.a.ToString("X2");
        }

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Only #RRGGBB and #RRGGBBAA are accepted here. Unity also parses #RGB, #RGBA and
            // colour names such as "red".
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length != 6 && hex.Length != 8) return false;
            uint v;
            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
