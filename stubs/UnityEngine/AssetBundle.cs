// Stand-in for Unity's AssetBundle, which cannot be had here. A bundle file is a plain text
// description of view hierarchies, one or more assets per file:
//
//   # comment
//   asset DallaTorWindow
//   Panel : Image UIWindowDrag
//     panel-bg : Image
//       "close wnd" [off] : Button Text(text="x" fontSize=12)
//     input : InputField(textComponent=@text lineType=MultiLineNewline)
//       text : Text
//
// One node per line, children indented by two spaces under their parent. A node is its name
// (quoted when it holds spaces), an optional [off] (inactive), then after ':' its components:
// a type name, optionally with property settings in parentheses. Every node gets a
// RectTransform. Values: "quoted text" (\n, \" and \\ escapes), numbers, true/false, enum names,
// x,y for a Vector2, #RRGGBB or #RRGGBBAA for a Color, and @path for another node of the asset
// (relative to this node, quoted when it holds spaces; @. is the node itself, @.. its parent):
// a GameObject, Transform or component of the property's type found there. LoadAsset builds the
// hierarchy as a prefab asset (outside the scene) that Instantiate copies; art (sprites,
// textures) is absent, except that an asset whose one line is "texture WxH" loads as a blank
// Texture2D of that size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly Dictionary<string, List<string>> _assets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> _built = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private string _path;

        /// <summary>Reads the bundle file; null when it is missing or holds no asset.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            // Unlike Unity, which reads a binary bundle, this opens a text file. A file with no
            // "asset" line gives null here, and a node line before the first "asset" line throws a
            // FormatException instead of returning null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            AssetBundle bundle = new AssetBundle { _path = path, name = Path.GetFileName(path) };
            List<string> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#') continue;
                if (raw.StartsWith("asset ", StringComparison.Ordinal))
                {
                    current = new List<string>();
                    bundle._assets[trimmed.Substring(6).Trim()] = current;
                    continue;
                }
                if (current == null) throw new FormatException(path + ": node before the first 'asset' line: " + raw);
                current.Add(raw.TrimEnd());
            }
            if (bundle._assets.Count == 0) return null;
            Engine.RegisterAsset(bundle);
            return bundle;
        }

        public string[] GetAllAssetNames() { return new List<string>(_assets.Keys).ToArray(); }

        public bool Contains(string assetName) { return assetName != null && _assets.ContainsKey(assetName); }

        /// <summary>The named view as a prefab (built once), or null.</summary>
        public T LoadAsset<T>(string assetName) where T : Object
        {
            return LoadAsset(assetName, typeof(T)) as T;
        }

        public Object LoadAsset(string assetName, Type type)
        {
            List<string> lines;
            if (assetName == null || !_assets.TryGetValue(assetName, out lines)) return null;
            // Unlike Unity, which hands back the same loaded asset object every time, this builds
            // a new blank Texture2D on each call for a texture asset. It never caches it, and
            // Unload never destroys it.
            if (lines.Count == 1 && lines[0].StartsWith("texture ", StringComparison.Ordinal))
            {
                if (!type.IsAssignableFrom(typeof(Texture2D))) return null;
                string[] size = lines[0].Substring(8).Trim().Split('x');
                return new Texture2D(int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture)) { name = assetName };
            }
            GameObject go;
            if (!_built.TryGetValue(assetName, out go) || go == null)
            {
                go = Build(assetName, lines);
                _built[assetName] = go;
            }
            if (type == typeof(GameObject) || type == typeof(Object)) return go;
            return typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
        }

        /// <summary>Views only: the art assets of a bundle are absent here.</summary>
        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> list = new List<T>();
            // Unlike Unity, which returns every asset of type T, this returns only the views, and
            // only when T is GameObject or Object. LoadAllAssets<Texture2D> gives an empty array
            // even when the bundle holds texture assets.
            if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
                foreach (string n in _assets.Keys) list.Add(LoadAsset<T>(n));
            return list.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (GameObject go in _built.Values) if (go != null) Engine.DestroyNow(go);
            _built.Clear();
            // Here only the built views are destroyed, and even Unload(false) drops the cache.
            // LoadAsset does not check Destroyed, so a later call rebuilds the view, whereas Unity
            // no longer loads from a bundle once it has been unloaded.
            Destroyed = true;
        }

        // ---- building ----

        private sealed class Pending
        {
            public Component Target;
            public MemberInfo Member;
            public Transform Node;
            public string Path;
        }

        private GameObject Build(string assetName, List<string> lines)
        {
            List<Pending> refs = new List<Pending>();
            List<KeyValuePair<int, Transform>> stack = new List<KeyValuePair<int, Transform>>();
            GameObject root = null;
            foreach (string line in lines)
            {
                int indent = 0;
                while (indent < line.Length && line[indent] == ' ') indent++;
                while (stack.Count > 0 && stack[stack.Count - 1].Key >= indent) stack.RemoveAt(stack.Count - 1);
                if (stack.Count == 0 && root != null) throw Error(assetName, line, "a second root node");
                Transform parent = stack.Count > 0 ? stack[stack.Count - 1].Value : null;
                Transform node = BuildNode(assetName, line.Substring(indent), parent, refs);
                if (root == null) root = node.gameObject;
                stack.Add(new KeyValuePair<int, Transform>(indent, node));
            }
            if (root == null) throw new FormatException(_path + ": asset " + assetName + " is empty");
            Engine.MakePrefabAsset(root);
            foreach (Pending p in refs)
            {
                Transform target = Resolve(p.Node, p.Path);
                if (target == null) throw new FormatException(_path + ": " + assetName + ": no node @" + p.Path + " from " + p.Node.name);
                Type want = p.Member is FieldInfo f ? f.FieldType : ((PropertyInfo)p.Member).PropertyType;
                object value;
                if (want == typeof(GameObject)) value = target.gameObject;
                else if (typeof(Component).IsAssignableFrom(want)) value = target.gameObject.GetComponent(want);
                else throw new FormatException(_path + ": " + assetName + ": @" + p.Path + " cannot be a " + want.Name);
                if (value == null) throw new FormatException(_path + ": " + assetName + ": @" + p.Path + " has no " + want.Name);
                SetMember(p.Target, p.Member, value);
            }
            return root;
        }

        private Exception Error(string asset, string line, string why)
        {
            return new FormatException(_path + ": " + asset + ": " + why + ": " + line.Trim());
        }

        private Transform BuildNode(string asset, string text, Transform parent, List<Pending> refs)
        {
            List<string> tokens = Tokenize(asset, text);
            int i = 0;
            string nodeName = Unquote(tokens[i++]);
            bool active = true;
            if (i < tokens.Count && tokens[i] == "[off]") { active = false; i++; }
            GameObject go = new GameObject(nodeName, typeof(RectTransform));
            if (parent == null) go.PrefabAsset = true;
            else go.transform.SetParent(parent, false);
            go.SetActive(active);
            if (i < tokens.Count)
            {
                if (tokens[i] != ":") throw Error(asset, text, "expected ':' before the components");
                for (i++; i < tokens.Count; i++)
                {
                    string tok = tokens[i];
                    int paren = tok.IndexOf('(');
                    string typeName = paren < 0 ? tok : tok.Substring(0, paren);
                    Type type = FindType(typeName);
                    if (type == null) throw Error(asset, text, "unknown component " + typeName);
                    Component c = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
                    if (paren >= 0) ApplySettings(asset, text, c, tok.Substring(paren + 1, tok.Length - paren - 2), refs);
                }
            }
            return go.transform;
        }

        private void ApplySettings(string asset, string line, Component c, string body, List<Pending> refs)
        {
            foreach (string setting in Tokenize(asset, body))
            {
                int eq = setting.IndexOf('=');
                if (eq <= 0) throw Error(asset, line, "setting without '=': " + setting);
                string key = setting.Substring(0, eq);
                string value = setting.Substring(eq + 1);
                MemberInfo member = FindMember(c.GetType(), key);
                if (member == null) throw Error(asset, line, c.GetType().Name + " has no " + key);
                if (value.StartsWith("@", StringComparison.Ordinal))
                {
                    refs.Add(new Pending { Target = c, Member = member, Node = c.transform, Path = Unquote(value.Substring(1)) });
                    continue;
                }
                Type want = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
                SetMember(c, member, Convert(asset, line, value, want));
            }
        }

        private object Convert(string asset, string line, string value, Type want)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (want == typeof(string)) return Unquote(value);
            if (want == typeof(bool)) return value == "true";
            if (want == typeof(int)) return int.Parse(value, inv);
            if (want == typeof(short)) return short.Parse(value, inv);
            if (want == typeof(float)) return float.Parse(value, inv);
            if (want.IsEnum) return Enum.Parse(want, value);
            if (want == typeof(Vector2) || want == typeof(Vector3))
            {
                string[] p = value.Split(',');
                Vector3 v = new Vector3(float.Parse(p[0], inv), float.Parse(p[1], inv), p.Length > 2 ? float.Parse(p[2], inv) : 0f);
                return want == typeof(Vector2) ? (object)(Vector2)v : v;
            }
            if (want == typeof(Color))
            {
                Color color;
                if (!ColorUtility.TryParseHtmlString(value, out color)) throw Error(asset, line, "bad colour " + value);
                return color;
            }
            if (want == typeof(RectOffset))
            {
                string[] p = value.Split(',');
                return new RectOffset(int.Parse(p[0], inv), int.Parse(p[1], inv), int.Parse(p[2], inv), int.Parse(p[3], inv));
            }
            throw Error(asset, line, "cannot set a " + want.Name + " from " + value);
        }

        private static MemberInfo FindMember(Type type, string key)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(key, flags | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) return p;
                FieldInfo f = t.GetField(key, flags | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        private static void SetMember(object target, MemberInfo member, object value)
        {
            if (member is FieldInfo f) f.SetValue(target, value);
            else ((PropertyInfo)member).SetValue(target, value);
        }

        private static Transform Resolve(Transform from, string path)
        {
            Transform t = from;
            foreach (string part in path.Split('/'))
            {
                if (t == null) return null;
                if (part == "." || part.Length == 0) continue;
                if (part == "..") { t = t.parent; continue; }
                t = t.Find(part);
            }
            return t;
        }

        /// <summary>Types by simple name: Unity's first, then any loaded assembly (the game's, the plug-in's).</summary>
        private static Type FindType(string name)
        {
            foreach (string ns in new[] { "UnityEngine.", "UnityEngine.UI.", "UnityEngine.EventSystems.", "UnityEngine.UI.Youthcat." })
            {
                Type t = typeof(AssetBundle).Assembly.GetType(ns + name);
                if (t != null) return t;
            }
            try { Assembly.Load("Assembly-CSharp"); } catch (Exception) { }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type t in types)
                    if (t != null && t.Name == name && typeof(Component).IsAssignableFrom(t)) return t;
            }
            return null;
        }

        /// <summary>Splits on spaces outside quotes and parentheses; ':' stands alone.</summary>
        private List<string> Tokenize(string asset, string text)
        {
            List<string> tokens = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    sb.Append(c);
                    if (c == '\\' && i + 1 < text.Length) sb.Append(text[++i]);
                    else if (c == '"') quoted = false;
                    continue;
                }
                if (c == '"') { quoted = true; sb.Append(c); continue; }
                if (c == '(') depth++;
                if (c == ')') depth--;
                if (depth == 0 && (c == ' ' || c == ':'))
                {
                    if (sb.Length > 0) { tokens.Add(sb.ToString()); sb.Length = 0; }
                    if (c == ':') tokens.Add(":");
                    continue;
                }
                sb.Append(c);
            }
            if (quoted || depth != 0) throw Error(asset, text, "unclosed quote or parenthesis");
            if (sb.Length > 0) tokens.Add(sb.ToString());
            return tokens;
        }

        private static string Unquote(string s)
        {
            if (s.Length < 2 || s[0] != '"' || s[s.Length - 1] != '"') return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length - 1)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
