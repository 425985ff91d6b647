using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DallaTor.Common.Json
{
    public enum JsonKind
    {
        Null,
        Bool,
        Number,
        String,
        Array,
        Object
    }

    /// <summary>
    /// JSON 值：线路上的每条消息与插件写出的每个文件都经由它解析和序列化。
    /// 索引缺失的键或越界下标时返回 JSON null（不是 C# null），便于链式读取。
    /// 对象成员保持插入顺序。
    /// </summary>
    public sealed class JsonValue
    {
        private static readonly IReadOnlyList<JsonValue> NoItems = new JsonValue[0];
        private static readonly IEnumerable<KeyValuePair<string, JsonValue>> NoMembers = new KeyValuePair<string, JsonValue>[0];

        private readonly JsonKind _kind;
        private readonly bool _bool;
        private readonly double _number;
        private readonly string _string;
        private readonly List<JsonValue> _items;
        private readonly List<KeyValuePair<string, JsonValue>> _members;
        private readonly Dictionary<string, int> _index;

        private JsonValue(JsonKind kind, bool b = false, double n = 0, string s = null)
        {
            _kind = kind;
            _bool = b;
            _number = n;
            _string = s;
            if (kind == JsonKind.Array) _items = new List<JsonValue>();
            if (kind == JsonKind.Object)
            {
                _members = new List<KeyValuePair<string, JsonValue>>();
                _index = new Dictionary<string, int>(StringComparer.Ordinal);
            }
        }

        /// <summary>共享的 JSON null；不可写。</summary>
        public static JsonValue Null { get; } = new JsonValue(JsonKind.Null);

        public static JsonValue NewObject() { return new JsonValue(JsonKind.Object); }
        public static JsonValue NewArray() { return new JsonValue(JsonKind.Array); }
        public static JsonValue Of(string value) { return value == null ? Null : new JsonValue(JsonKind.String, s: value); }
        public static JsonValue Of(bool value) { return new JsonValue(JsonKind.Bool, b: value); }
        public static JsonValue Of(int value) { return new JsonValue(JsonKind.Number, n: value); }
        public static JsonValue Of(long value) { return new JsonValue(JsonKind.Number, n: value); }
        public static JsonValue Of(double value) { return new JsonValue(JsonKind.Number, n: value); }

        public JsonKind Kind { get { return _kind; } }
        public bool IsNull { get { return _kind == JsonKind.Null; } }
        public bool IsObject { get { return _kind == JsonKind.Object; } }
        public bool IsArray { get { return _kind == JsonKind.Array; } }
        public bool IsString { get { return _kind == JsonKind.String; } }

        /// <summary>数组元素数或对象成员数；其余为 0。</summary>
        public int Count
        {
            get
            {
                if (_items != null) return _items.Count;
                if (_members != null) return _members.Count;
                return 0;
            }
        }

        public IReadOnlyList<JsonValue> Items { get { return _items != null ? (IReadOnlyList<JsonValue>)_items : NoItems; } }

        public IEnumerable<KeyValuePair<string, JsonValue>> Members { get { return _members != null ? (IEnumerable<KeyValuePair<string, JsonValue>>)_members : NoMembers; } }

        public JsonValue this[string key]
        {
            get
            {
                int i;
                if (_index == null || key == null || !_index.TryGetValue(key, out i)) return Null;
                return _members[i].Value;
            }
        }

        public JsonValue this[int index]
        {
            get
            {
                if (_items == null || index < 0 || index >= _items.Count) return Null;
                return _items[index];
            }
        }

        public bool Has(string key) { return _index != null && key != null && _index.ContainsKey(key); }

        public string AsString(string defaultValue = null) { return _kind == JsonKind.String ? _string : defaultValue; }

        public bool AsBool(bool defaultValue = false) { return _kind == JsonKind.Bool ? _bool : defaultValue; }

        public double AsDouble(double defaultValue = 0) { return _kind == JsonKind.Number ? _number : defaultValue; }

        public int AsInt(int defaultValue = 0)
        {
            if (_kind != JsonKind.Number || double.IsNaN(_number)) return defaultValue;
            if (_number >= int.MaxValue) return int.MaxValue;
            if (_number <= int.MinValue) return int.MinValue;
            return (int)_number;
        }

        public long AsLong(long defaultValue = 0)
        {
            if (_kind != JsonKind.Number || double.IsNaN(_number)) return defaultValue;
            if (_number >= long.MaxValue) return long.MaxValue;
            if (_number <= long.MinValue) return long.MinValue;
            return (long)_number;
        }

        /// <summary>设置对象成员（已有的键保持原位置）；值为 C# null 时写入 JSON null。</summary>
        public JsonValue Set(string key, JsonValue value)
        {
            if (_members == null) throw new InvalidOperationException("JSON value is not an object");
            if (key == null) throw new ArgumentNullException("key");
            value = value ?? Null;
            int i;
            if (_index.TryGetValue(key, out i)) _members[i] = new KeyValuePair<string, JsonValue>(key, value);
            else
            {
                _index[key] = _members.Count;
                _members.Add(new KeyValuePair<string, JsonValue>(key, value));
            }
            return this;
        }

        public JsonValue Set(string key, string value) { return Set(key, Of(value)); }
        public JsonValue Set(string key, bool value) { return Set(key, Of(value)); }
        public JsonValue Set(string key, int value) { return Set(key, Of(value)); }
        public JsonValue Set(string key, long value) { return Set(key, Of(value)); }
        public JsonValue Set(string key, double value) { return Set(key, Of(value)); }

        /// <summary>值非 null 时才设置。</summary>
        public JsonValue SetIfNotNull(string key, string value)
        {
            if (value != null) Set(key, Of(value));
            return this;
        }

        public JsonValue Add(JsonValue value)
        {
            if (_items == null) throw new InvalidOperationException("JSON value is not an array");
            _items.Add(value ?? Null);
            return this;
        }

        public JsonValue Add(string value) { return Add(Of(value)); }
        public JsonValue Add(int value) { return Add(Of(value)); }
        public JsonValue Add(long value) { return Add(Of(value)); }
        public JsonValue Add(double value) { return Add(Of(value)); }

        public override string ToString() { return ToJson(); }

        /// <summary>紧凑 JSON 文本。</summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        private void Write(StringBuilder sb)
        {
            switch (_kind)
            {
                case JsonKind.Null: sb.Append("null"); break;
                case JsonKind.Bool: sb.Append(_bool ? "true" : "false"); break;
                case JsonKind.Number: WriteNumber(sb, _number); break;
                case JsonKind.String: WriteString(sb, _string); break;
                case JsonKind.Array:
                    sb.Append('[');
                    for (int i = 0; i < _items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        _items[i].Write(sb);
                    }
                    sb.Append(']');
                    break;
                default:
                    sb.Append('{');
                    for (int i = 0; i < _members.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        WriteString(sb, _members[i].Key);
                        sb.Append(':');
                        _members[i].Value.Write(sb);
                    }
                    sb.Append('}');
                    break;
            }
        }

        private static void WriteNumber(StringBuilder sb, double d)
        {
            // JSON has no NaN or infinity.
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append("null"); return; }
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) sb.Append(((long)d).ToString(CultureInfo.InvariantCulture));
            else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>解析 JSON 文本；格式错误时抛出 FormatException。</summary>
        public static JsonValue Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            Parser p = new Parser(text);
            p.SkipWhitespace();
            JsonValue v = p.ReadValue(0);
            p.SkipWhitespace();
            if (p.Pos != text.Length) throw p.Error("unexpected trailing text");
            return v;
        }

        public static bool TryParse(string text, out JsonValue value)
        {
            try
            {
                value = Parse(text);
                return true;
            }
            catch (FormatException)
            {
                value = null;
                return false;
            }
            catch (ArgumentNullException)
            {
                value = null;
                return false;
            }
        }

        private sealed class Parser
        {
            private const int MaxDepth = 512;
            private readonly string _s;
            public int Pos;

            public Parser(string s) { _s = s; }

            public FormatException Error(string message)
            {
                return new FormatException("JSON " + message + " at " + Pos);
            }

            public void SkipWhitespace()
            {
                while (Pos < _s.Length)
                {
                    char c = _s[Pos];
                    if (c == ' ' || c == '\t' || c == '\n' || c == '\r') Pos++;
                    else break;
                }
            }

            public JsonValue ReadValue(int depth)
            {
                if (depth > MaxDepth) throw Error("nested too deep");
                if (Pos >= _s.Length) throw Error("unexpected end");
                char c = _s[Pos];
                switch (c)
                {
                    case '{': return ReadObject(depth);
                    case '[': return ReadArray(depth);
                    case '"': return new JsonValue(JsonKind.String, s: ReadString());
                    case 't': Expect("true"); return Of(true);
                    case 'f': Expect("false"); return Of(false);
                    case 'n': Expect("null"); return Null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                        throw Error("unexpected character '" + c + "'");
                }
            }

            private void Expect(string word)
            {
                if (string.CompareOrdinal(_s, Pos, word, 0, word.Length) != 0) throw Error("expected " + word);
                Pos += word.Length;
            }

            private JsonValue ReadObject(int depth)
            {
                JsonValue obj = NewObject();
                Pos++;
                SkipWhitespace();
                if (Pos < _s.Length && _s[Pos] == '}') { Pos++; return obj; }
                while (true)
                {
                    SkipWhitespace();
                    if (Pos >= _s.Length || _s[Pos] != '"') throw Error("expected property name");
                    string key = ReadString();
                    SkipWhitespace();
                    if (Pos >= _s.Length || _s[Pos] != ':') throw Error("expected ':'");
                    Pos++;
                    SkipWhitespace();
                    obj.Set(key, ReadValue(depth + 1));
                    SkipWhitespace();
                    if (Pos >= _s.Length) throw Error("unterminated object");
                    char c = _s[Pos++];
                    if (c == '}') return obj;
                    if (c != ',') throw Error("expected ',' or '}'");
                }
            }

            private JsonValue ReadArray(int depth)
            {
                JsonValue arr = NewArray();
                Pos++;
                SkipWhitespace();
                if (Pos < _s.Length && _s[Pos] == ']') { Pos++; return arr; }
                while (true)
                {
                    SkipWhitespace();
                    arr.Add(ReadValue(depth + 1));
                    SkipWhitespace();
                    if (Pos >= _s.Length) throw Error("unterminated array");
                    char c = _s[Pos++];
                    if (c == ']') return arr;
                    if (c != ',') throw Error("expected ',' or ']'");
                }
            }

            private string ReadString()
            {
                Pos++;
                StringBuilder sb = null;
                int start = Pos;
                while (true)
                {
                    if (Pos >= _s.Length) throw Error("unterminated string");
                    char c = _s[Pos];
                    if (c == '"')
                    {
                        string result = sb == null ? _s.Substring(start, Pos - start) : sb.Append(_s, start, Pos - start).ToString();
                        Pos++;
                        return result;
                    }
                    if (c < 0x20) throw Error("control character in string");
                    if (c != '\\') { Pos++; continue; }
                    if (sb == null) sb = new StringBuilder();
                    sb.Append(_s, start, Pos - start);
                    Pos++;
                    if (Pos >= _s.Length) throw Error("unterminated escape");
                    char e = _s[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Error("bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Error("bad escape");
                    }
                    start = Pos;
                }
            }

            private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

            private JsonValue ReadNumber()
            {
                int start = Pos;
                if (_s[Pos] == '-') Pos++;
                if (Pos >= _s.Length || !IsDigit(_s[Pos])) throw Error("bad number");
                if (_s[Pos] == '0') Pos++;
                else while (Pos < _s.Length && IsDigit(_s[Pos])) Pos++;
                if (Pos < _s.Length && _s[Pos] == '.')
                {
                    Pos++;
                    if (Pos >= _s.Length || !IsDigit(_s[Pos])) throw Error("bad number");
                    while (Pos < _s.Length && IsDigit(_s[Pos])) Pos++;
                }
                if (Pos < _s.Length && (_s[Pos] == 'e' || _s[Pos] == 'E'))
                {
                    Pos++;
                    if (Pos < _s.Length && (_s[Pos] == '+' || _s[Pos] == '-')) Pos++;
                    if (Pos >= _s.Length || !IsDigit(_s[Pos])) throw Error("bad number");
                    while (Pos < _s.Length && IsDigit(_s[Pos])) Pos++;
                }
                double d = double.Parse(_s.Substring(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                return Of(d);
            }
        }
    }
}
