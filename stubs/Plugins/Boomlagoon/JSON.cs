// Replacement for the Boomlagoon JSON plug-in: a small JSON parser and writer (objects keep their key order).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Boomlagoon.JSON
{
    public enum JSONValueType { String, Number, Object, Array, Boolean, Null }

    public class JSONValue
    {
        public JSONValue(JSONValueType type) { Type = type; }
        public JSONValue(string str) { Type = JSONValueType.String; Str = str; }
        public JSONValue(double number) { Type = JSONValueType.Number; Number = number; }
        public JSONValue(JSONObject obj) { Type = obj == null ? JSONValueType.Null : JSONValueType.Object; Obj = obj; }
        public JSONValue(JSONArray array) { Type = array == null ? JSONValueType.Null : JSONValueType.Array; Array = array; }
        public JSONValue(bool boolean) { Type = JSONValueType.Boolean; Boolean = boolean; }

        public JSONValueType Type { get; private set; }
        public string Str { get; set; }
        public double Number { get; set; }
        public JSONObject Obj { get; set; }
        public JSONArray Array { get; set; }
        public bool Boolean { get; set; }

        public static implicit operator JSONValue(string str) => str == null ? new JSONValue(JSONValueType.Null) : new JSONValue(str);
        public static implicit operator JSONValue(double number) => new JSONValue(number);
        public static implicit operator JSONValue(JSONObject obj) => new JSONValue(obj);
        public static implicit operator JSONValue(JSONArray array) => new JSONValue(array);
        public static implicit operator JSONValue(bool boolean) => new JSONValue(boolean);

        public override string ToString()
        {
            switch (Type)
            {
                case JSONValueType.String: return Quote(Str);
                case JSONValueType.Number: return Number.ToString("R", CultureInfo.InvariantCulture);
                case JSONValueType.Object: return Obj.ToString();
                case JSONValueType.Array: return Array.ToString();
                case JSONValueType.Boolean: return Boolean ? "true" : "false";
                default: return "null";
            }
        }

        internal static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }

    public class JSONArray : IEnumerable<JSONValue>
    {
        readonly List<JSONValue> values = new List<JSONValue>();

        public JSONArray() { }

        public JSONArray(JSONArray array)
        {
            foreach (JSONValue v in array.values) values.Add(v);
        }

        public int Length => values.Count;

        public JSONValue this[int index]
        {
            get => values[index];
            set => values[index] = value;
        }

        public void Add(JSONValue value) => values.Add(value);
        public void Remove(int index) => values.RemoveAt(index);
        public void Clear() => values.Clear();

        public static JSONArray Parse(string jsonString) => JSONObject.ParseValue(jsonString)?.Array;

        public IEnumerator<JSONValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();

        public override string ToString() => "[" + string.Join(",", values.ConvertAll(v => v?.ToString() ?? "null")) + "]";
    }

    public class JSONObject : IEnumerable<KeyValuePair<string, JSONValue>>
    {
        readonly Dictionary<string, JSONValue> values = new Dictionary<string, JSONValue>();
        readonly List<string> order = new List<string>();

        public JSONObject() { }

        public JSONObject(JSONObject other)
        {
            foreach (KeyValuePair<string, JSONValue> pair in other) Add(pair.Key, pair.Value);
        }

        public JSONValue this[string key]
        {
            get => GetValue(key);
            set => Add(key, value);
        }

        public bool ContainsKey(string key) => values.ContainsKey(key);

        public JSONValue GetValue(string key) => values.TryGetValue(key, out JSONValue v) ? v : null;

        public string GetString(string key) => GetValue(key)?.Type == JSONValueType.String ? GetValue(key).Str : "";
        public double GetNumber(string key) => GetValue(key)?.Type == JSONValueType.Number ? GetValue(key).Number : double.NaN;
        public JSONObject GetObject(string key) => GetValue(key)?.Type == JSONValueType.Object ? GetValue(key).Obj : null;
        public bool GetBoolean(string key) => GetValue(key)?.Type == JSONValueType.Boolean && GetValue(key).Boolean;
        public JSONArray GetArray(string key) => GetValue(key)?.Type == JSONValueType.Array ? GetValue(key).Array : null;

        public Dictionary<string, JSONValue> GetValues() => new Dictionary<string, JSONValue>(values);

        public void Add(string key, JSONValue value)
        {
            if (!values.ContainsKey(key)) order.Add(key);
            values[key] = value ?? new JSONValue(JSONValueType.Null);
        }

        public void Add(KeyValuePair<string, JSONValue> pair) => Add(pair.Key, pair.Value);

        public void Remove(string key)
        {
            if (values.Remove(key)) order.Remove(key);
        }

        public void Clear()
        {
            values.Clear();
            order.Clear();
        }

        public IEnumerator<KeyValuePair<string, JSONValue>> GetEnumerator()
        {
            foreach (string key in order) yield return new KeyValuePair<string, JSONValue>(key, values[key]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString()
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (string key in order)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JSONValue.Quote(key)).Append(':').Append(values[key]);
            }
            return sb.Append('}').ToString();
        }

        // Null when the text is not a JSON object.
        public static JSONObject Parse(string jsonString) => ParseValue(jsonString)?.Obj;

        internal static JSONValue ParseValue(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parser = new Parser(text);
            try
            {
                JSONValue value = parser.Value();
                parser.SkipSpace();
                return parser.AtEnd ? value : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        sealed class Parser
        {
            readonly string s;
            int i;

            public Parser(string text) { s = text; }

            public bool AtEnd => i >= s.Length;

            public void SkipSpace()
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            }

            char Next()
            {
                SkipSpace();
                if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
                return s[i];
            }

            void Expect(char c)
            {
                if (Next() != c) throw new FormatException($"Expected '{c}' at {i}");
                i++;
            }

            bool Literal(string word)
            {
                if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
                i += word.Length;
                return true;
            }

            public JSONValue Value()
            {
                char c = Next();
                switch (c)
                {
                    case '{': return new JSONValue(Object());
                    case '[': return new JSONValue(Array());
                    case '"': return new JSONValue(String());
                    case 't': if (Literal("true")) return new JSONValue(true); break;
                    case 'f': if (Literal("false")) return new JSONValue(false); break;
                    case 'n': if (Literal("null")) return new JSONValue(JSONValueType.Null); break;
                    default:
                        if (c == '-' || char.IsDigit(c)) return new JSONValue(Number());
                        break;
                }
                throw new FormatException($"Unexpected '{c}' at {i}");
            }

            JSONObject Object()
            {
                Expect('{');
                var obj = new JSONObject();
                if (Next() == '}') { i++; return obj; }
                while (true)
                {
                    if (Next() != '"') throw new FormatException($"Expected a key at {i}");
                    string key = String();
                    Expect(':');
                    obj.Add(key, Value());
                    char c = Next();
                    i++;
                    if (c == '}') return obj;
                    if (c != ',') throw new FormatException($"Expected ',' or '}}' at {i}");
                }
            }

            JSONArray Array()
            {
                Expect('[');
                var array = new JSONArray();
                if (Next() == ']') { i++; return array; }
                while (true)
                {
                    array.Add(Value());
                    char c = Next();
                    i++;
                    if (c == ']') return array;
                    if (c != ',') throw new FormatException($"Expected ',' or ']' at {i}");
                }
            }

            string String()
            {
                Expect('"');
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw new FormatException("Unterminated string");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) throw new FormatException("Unterminated string");
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length) throw new FormatException("Bad escape");
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
            }

            double Number()
            {
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    throw new FormatException($"Bad number at {start}");
                return d;
            }
        }
    }
}
