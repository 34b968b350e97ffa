// J: the JSON model (Dictionary<string,object> / List<object>) and the JS-like value helpers the files call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Alfa
{
    public static class J
    {
        /// <summary>
        /// Tr is used only by LowerTr, so Turkish casing rules apply there, for example "I"
        /// lowering to "ı".
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture, Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Arguments are taken as key/value pairs, with each key converted by S. A trailing key
        /// without a value is ignored, and a repeated key keeps its last value. Obj("a", 1, "b")
        /// gives {"a":1}.
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            if (kv != null) for (int i = 0; i + 1 < kv.Length; i += 2) d[S(kv[i])] = kv[i + 1];
            return d;
        }
        public static object Get(Dictionary<string, object> d, string key) { object v; return d != null && key != null && d.TryGetValue(key, out v) ? v : null; }
        public static bool Has(Dictionary<string, object> d, string key) { return d != null && key != null && d.ContainsKey(key); }
        public static string S(Dictionary<string, object> d, string key) { return S(Get(d, key)); }
        public static double Num(Dictionary<string, object> d, string key) { return Num(Get(d, key)); }
        /// <summary>
        /// Only a boolean true counts; the string "true" or the number 1 gives false.
        /// </summary>
        public static bool IsTrue(Dictionary<string, object> d, string key) { return Get(d, key) is bool b && b; }
        public static bool IsFalse(object v) { return v is bool b && !b; }
        /// <summary>
        /// A missing key or null counts as not false; only a boolean false gives false.
        /// </summary>
        public static bool NotFalse(Dictionary<string, object> d, string key) { return !IsFalse(Get(d, key)); }
        public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        public static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
        public static string LowerTr(string s) { return (s ?? "").ToLower(Tr); }
        /// <summary>
        /// A null string becomes "", and a negative max leaves the string uncut.
        /// </summary>
        public static string Clip(this string s, int max) { s = s ?? ""; return max >= 0 && s.Length > max ? s.Substring(0, max) : s; }

        /// <summary>
        /// Numeric primitives only; char is not treated as a number.
        /// </summary>
        static bool IsNumber(object v) { return v is int || v is long || v is double || v is decimal || v is float || v is short || v is byte || v is uint || v is ulong || v is ushort || v is sbyte; }

        /// <summary>JS Number(v): null NaN, "" 0, unparsable NaN.</summary>
        public static double Num(object v)
        {
            // null and DBNull give NaN, like JS Number(undefined), while "" and whitespace give 0.
            if (v == null || v is DBNull) return double.NaN;
            if (v is bool b) return b ? 1 : 0;
            if (IsNumber(v)) return Convert.ToDouble(v, Inv);
            var s = v as string;
            if (s == null) return double.NaN;
            s = s.Trim();
            if (s.Length == 0) return 0;
            double r;
            // A "0x" prefix is read as hex, so "0x1A" gives 26, and bad hex digits give NaN.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { long h; return long.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, Inv, out h) ? h : double.NaN; }
            if (s == "Infinity" || s == "+Infinity") return double.PositiveInfinity;
            if (s == "-Infinity") return double.NegativeInfinity;
            // Parsing uses the invariant culture, so "1.5" and "1e3" parse but "1,5" gives NaN.
            return double.TryParse(s, NumberStyles.Float, Inv, out r) ? r : double.NaN;
        }
        /// <summary>Number(v) || def.</summary>
        public static double NumOr(object v, double def) { var n = Num(v); return double.IsNaN(n) || n == 0 ? def : n; }

        public static bool Truthy(object v)
        {
            if (v == null || v is DBNull) return false;
            if (v is bool b) return b;
            if (v is string s) return s.Length > 0;
            if (IsNumber(v)) { var n = Convert.ToDouble(v, Inv); return n != 0 && !double.IsNaN(n); }
            // Any other non-null object is truthy, even an empty list or dictionary, as in JS.
            return true;
        }
        /// <summary>
        /// Any enumerable that is neither a string nor a dictionary counts, so a byte[] or a
        /// List&lt;object&gt; is an array here.
        /// </summary>
        public static bool IsArray(object v) { return v is IEnumerable && !(v is string) && !(v is IDictionary) && !(v is Dictionary<string, object>); }

        public static Dictionary<string, object> D(object v) { return v as Dictionary<string, object>; }
        public static Dictionary<string, object> DD(object v) { return v as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        public static List<object> L(object v) { return IsArray(v) ? ((IEnumerable)v).Cast<object>().ToList() : null; }
        public static List<object> LL(object v) { return L(v) ?? new List<object>(); }

        static string NumStr(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
            // Whole numbers below 1e21 are written without an exponent, so 1e20 gives
            // "100000000000000000000". Others use round-trip form, so 0.1 gives "0.1".
            if (d == Math.Floor(d) && Math.Abs(d) < 1e21) return d.ToString("0", Inv);
            return d.ToString("R", Inv);
        }
        /// <summary>JS String(v); never null.</summary>
        public static string S(object v)
        {
            if (v == null || v is DBNull) return "";
            if (v is string s) return s;
            if (v is bool b) return b ? "true" : "false";
            // Trailing fractional zeros are trimmed: 1.500m gives "1.5" and 2.00m gives "2".
            if (v is decimal m) return m.ToString(Inv).Contains('.') ? m.ToString(Inv).TrimEnd('0').TrimEnd('.') : m.ToString(Inv);
            if (v is double || v is float) return NumStr(Convert.ToDouble(v, Inv));
            if (IsNumber(v)) return Convert.ToString(v, Inv);
            // Dictionaries print as "[object Object]". Other enumerables are joined with commas
            // and no brackets, as JS does with arrays.
            if (v is IDictionary) return "[object Object]";
            if (v is IEnumerable e) return string.Join(",", e.Cast<object>().Select(S));
            if (v is DateTime dt) return dt.ToString("yyyy-MM-ddTHH:mm:ss", Inv);
            return Convert.ToString(v, Inv) ?? "";
        }

        /// <summary>Parses JSON text; empty/whitespace gives null, malformed throws.</summary>
        public static object Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // RecursionLimit lets input nest up to 1000 levels; deeper nesting makes the parser
            // throw.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 }.DeserializeObject(json);
        }

        /// <summary>JSON.stringify.</summary>
        public static string Str(object v) { var sb = new StringBuilder(); W(sb, v, 0); return sb.ToString(); }

        /// <summary>
        /// Type order matters: strings are tested before IEnumerable, and dictionaries before
        /// lists, since both are enumerable. Depth over 200 throws, which also stops a structure
        /// that contains itself.
        /// </summary>
        static void W(StringBuilder sb, object v, int depth)
        {
            if (depth > 200) throw new InvalidOperationException("J.Str: iç içe yapı çok derin");
            if (v == null || v is DBNull) { sb.Append("null"); return; }
            if (v is string s) { Q(sb, s); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (v is char c) { Q(sb, c.ToString()); return; }
            // NaN and infinities are written as null, as JSON.stringify does.
            if (v is double || v is float) { var d = Convert.ToDouble(v, Inv); sb.Append(Finite(d) ? NumStr(d) : "null"); return; }
            if (v is decimal m) { sb.Append(S(m)); return; }
            if (IsNumber(v)) { sb.Append(Convert.ToString(v, Inv)); return; }
            if (v is DateTime dt) { Q(sb, dt.ToString("yyyy-MM-ddTHH:mm:ss", Inv)); return; }
            if (v is IDictionary<string, object> g)
            {
                sb.Append('{'); bool first = true;
                foreach (var kv in g) { if (!first) sb.Append(','); first = false; Q(sb, kv.Key); sb.Append(':'); W(sb, kv.Value, depth + 1); }
                sb.Append('}'); return;
            }
            if (v is IDictionary id)
            {
                sb.Append('{'); bool first = true;
                foreach (DictionaryEntry kv in id) { if (!first) sb.Append(','); first = false; Q(sb, S(kv.Key)); sb.Append(':'); W(sb, kv.Value, depth + 1); }
                sb.Append('}'); return;
            }
            if (v is IEnumerable e)
            {
                sb.Append('['); bool first = true;
                foreach (var x in e) { if (!first) sb.Append(','); first = false; W(sb, x, depth + 1); }
                sb.Append(']'); return;
            }
            // Any other object is written as its ToString text in quotes.
            Q(sb, v.ToString());
        }

        static void Q(StringBuilder sb, string s)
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
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
