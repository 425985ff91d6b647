/*
 * Rebuilds a tool's JSON parameter schema into a fresh object that keeps only a fixed set of known
 * keywords, and reports malformed input through an error string. Normalize handles the root, and
 * NormalizeNode recurses through properties, items, additionalProperties and the anyOf/oneOf/allOf
 * lists. NormalizeType and Canonical map type names and aliases onto the seven standard names. One
 * node counter is shared across the whole walk, and it and a depth limit bound the work.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    internal static class ParameterSchema {
        /// <summary>
        /// Depth counts from zero at the root, so nodes down to depth 8 are accepted; the 401st
        /// node visited in one schema fails.
        /// </summary>
        private const int MaxDepth = 8, MaxNodes = 400;
        /// <summary>
        /// Schema used when no parameters are given: an object type with no properties.
        /// </summary>
        internal static JsonValue Empty() {
            JsonValue o = JsonValue.NewObject(); o.Set("type", "object"); o.Set("properties", JsonValue.NewObject()); return o; }
        internal static JsonValue Normalize(JsonValue schema, out string error) {
            // A null schema means no parameters and is not an error; any other non-object is
            // rejected.
            error = null; if (schema == null || schema.IsNull) return Empty(); if (!schema.IsObject) { error = "parameters 必须是对象"; return null; }
            // The counter lives in a one-element array so every recursive call increments the same
            // total.
            int[] budget = { 0 }; JsonValue n = NormalizeNode(schema, 0, budget, out error); if (n == null) return null;
            JsonValue t = n["type"];
            // Checked after normalization, so aliases such as dict or map already read as object;
            // a type array passes only if it includes object, and a missing type is filled in.
            if (!t.IsNull) { if (t.IsString) { if (!string.Equals(t.AsString(null), "object", StringComparison.Ordinal)) { error = "根参数必须声明 type=object"; return null; } }
                else if (t.IsArray && !ContainsObject(t)) { error = "根参数必须允许 object"; return null; } } else n.Set("type", "object");
            if (!n.Has("properties")) n.Set("properties", JsonValue.NewObject());
            return n;
        }
        private static bool ContainsObject(JsonValue types) { foreach (JsonValue t in types.Items) if (t.IsString && string.Equals(t.AsString(null), "object", StringComparison.Ordinal)) return true; return false; }
        /// <summary>
        /// Returns null with error set on the first failure; nested errors are prefixed with their
        /// path segment, such as properties.name, before the child's message.
        /// </summary>
        private static JsonValue NormalizeNode(JsonValue node, int depth, int[] budget, out string error) {
            error = null; if (node == null || !node.IsObject) { error = "schema 节点必须是对象"; return null; } if (depth > MaxDepth) { error = "schema 嵌套过深"; return null; }
            if (++budget[0] > MaxNodes) { error = "schema 节点过多"; return null; }
            // Building a new object means any keyword not copied below is dropped from the output.
            JsonValue o = JsonValue.NewObject();
            // Scalars keep only string, boolean or number values, so an object or array default or
            // const is dropped without error.
            CopyScalar(node, o, "description"); CopyScalar(node, o, "title"); CopyScalar(node, o, "format"); CopyScalar(node, o, "pattern"); CopyScalar(node, o, "default"); CopyScalar(node, o, "const");
            CopyNumber(node, o, "minimum"); CopyNumber(node, o, "maximum"); CopyNumber(node, o, "exclusiveMinimum"); CopyNumber(node, o, "exclusiveMaximum"); CopyNumber(node, o, "minLength"); CopyNumber(node, o, "maxLength"); CopyNumber(node, o, "minItems"); CopyNumber(node, o, "maxItems"); CopyBool(node, o, "uniqueItems");
            if (node.Has("type")) { string e; JsonValue ty = NormalizeType(node["type"], out e); if (ty == null) { error = e; return null; } o.Set("type", ty); }
            // Non-string and empty names are dropped without error.
            if (node.Has("required")) { JsonValue r = JsonValue.NewArray(); foreach (JsonValue v in node["required"].Items) if (v.IsString) { string p = v.AsString(string.Empty); if (p.Length > 0) r.Add(p); } o.Set("required", r); }
            // Object and array members are skipped; if none remain, enum is left out entirely.
            if (node.Has("enum")) { JsonValue e = JsonValue.NewArray(); foreach (JsonValue v in node["enum"].Items) if (!v.IsObject && !v.IsArray) e.Add(v); if (e.Count > 0) o.Set("enum", e); }
            if (node.Has("properties")) { JsonValue p = node["properties"]; if (!p.IsObject) { error = "properties 必须是对象"; return null; } JsonValue r = JsonValue.NewObject(); foreach (KeyValuePair<string, JsonValue> kv in p.Members) { string child; JsonValue c = NormalizeNode(kv.Value, depth + 1, budget, out child); if (c == null) { error = "properties." + kv.Key + "：" + child; return null; } r.Set(kv.Key, c); } o.Set("properties", r); }
            // items may be a single schema or an array of schemas; each is normalized one level
            // deeper.
            if (node.Has("items")) { JsonValue it = node["items"]; if (it.IsArray) { JsonValue arr = JsonValue.NewArray(); foreach (JsonValue v in it.Items) { string child; JsonValue c = NormalizeNode(v, depth + 1, budget, out child); if (c == null) { error = "items：" + child; return null; } arr.Add(c); } o.Set("items", arr); } else { string child; JsonValue c = NormalizeNode(it, depth + 1, budget, out child); if (c == null) { error = "items：" + child; return null; } o.Set("items", c); } }
            // A boolean is kept as is; anything else must be a valid schema node.
            if (node.Has("additionalProperties")) { JsonValue ap = node["additionalProperties"]; if (ap.Kind == JsonKind.Bool) o.Set("additionalProperties", ap); else { string child; JsonValue c = NormalizeNode(ap, depth + 1, budget, out child); if (c == null) { error = "additionalProperties：" + child; return null; } o.Set("additionalProperties", c); } }
            string[] combinators = { "anyOf", "oneOf", "allOf" };
            // A present but empty combinator list is an error rather than being dropped.
            for (int i = 0; i < combinators.Length; i++) { string key = combinators[i]; if (!node.Has(key)) continue; JsonValue arr = JsonValue.NewArray(); foreach (JsonValue v in node[key].Items) { string child; JsonValue c = NormalizeNode(v, depth + 1, budget, out child); if (c == null) { error = key + "：" + child; return null; } arr.Add(c); } if (arr.Count == 0) { error = key + " 不能为空"; return null; } o.Set(key, arr); }
            // Required names without a matching property are removed, e.g. required [a, b] with
            // only a in properties becomes [a]; when properties is absent the list is not
            // filtered.
            if (o.Has("required") && o.Has("properties")) { JsonValue required = JsonValue.NewArray(); foreach (JsonValue value in o["required"].Items) { string k = value.AsString(string.Empty); if (k.Length > 0 && o["properties"].Has(k)) required.Add(k); } o.Set("required", required); }
            // Type is inferred only when absent: properties implies object, otherwise items
            // implies array.
            if (!o.Has("type")) { if (o.Has("properties")) o.Set("type", "object"); else if (o.Has("items")) o.Set("type", "array"); }
            return o;
        }
        private static readonly HashSet<string> Types = new HashSet<string>(StringComparer.Ordinal) { "object", "array", "string", "number", "integer", "boolean", "null" };
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "int", "integer" }, { "int32", "integer" }, { "int64", "integer" }, { "uint", "integer" }, { "uint32", "integer" }, { "uint64", "integer" }, { "long", "integer" }, { "short", "integer" }, { "byte", "integer" }, { "float", "number" }, { "single", "number" }, { "double", "number" }, { "decimal", "number" }, { "num", "number" }, { "bool", "boolean" }, { "str", "string" }, { "text", "string" }, { "list", "array" }, { "dict", "object" }, { "map", "object" } };
        /// <summary>
        /// Arrays are deduplicated after canonicalizing, so [int, integer] becomes [integer]; an
        /// empty array, a non-string member or an unknown name fails.
        /// </summary>
        private static JsonValue NormalizeType(JsonValue type, out string error) { error = null; if (type.IsString) { string value = Canonical(type.AsString(null)); if (value == null) { error = "不支持的 type：" + type.AsString(null); return null; } return JsonValue.Of(value); } if (type.IsArray) { JsonValue arr = JsonValue.NewArray(); HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal); foreach (JsonValue item in type.Items) { if (!item.IsString) { error = "type 数组只能包含字符串"; return null; } string value = Canonical(item.AsString(null)); if (value == null) { error = "不支持的 type：" + item.AsString(null); return null; } if (seen.Add(value)) arr.Add(value); } if (arr.Count == 0) { error = "type 数组不能为空"; return null; } return arr; } error = "type 必须是字符串或字符串数组"; return null; }
        /// <summary>
        /// Tries an exact match, then a case-insensitive alias, then a case-insensitive match
        /// against the standard names, so a padded, capitalized String yields string; blank input
        /// returns null.
        /// </summary>
        private static string Canonical(string raw) { if (string.IsNullOrWhiteSpace(raw)) return null; string value = raw.Trim(); if (Types.Contains(value)) return value; string alias; if (Aliases.TryGetValue(value, out alias)) return alias; foreach (string item in Types) if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return item; return null; }
        private static void CopyScalar(JsonValue source, JsonValue target, string key) { JsonValue v = source[key]; if (v.IsNull) return; if (v.IsString || v.Kind == JsonKind.Bool || v.Kind == JsonKind.Number) target.Set(key, v); }
        /// <summary>
        /// Values of any other kind are ignored, not reported.
        /// </summary>
        private static void CopyNumber(JsonValue source, JsonValue target, string key) { JsonValue v = source[key]; if (v.Kind == JsonKind.Number) target.Set(key, v); }
        private static void CopyBool(JsonValue source, JsonValue target, string key) { JsonValue v = source[key]; if (v.Kind == JsonKind.Bool) target.Set(key, v); }
    }
}
