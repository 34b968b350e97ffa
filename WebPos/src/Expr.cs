/*
 * Evaluates small JavaScript-like expressions embedded in text as "[=...]" blocks. Blocks locates
 * each block and hands its body to Eval, which tokenizes the body and then parses and computes it
 * in one pass with a recursive-descent parser. The parser routes function calls to Call and dotted
 * string methods to Method. Values are carried as plain objects: string, double, bool or null.
 * Truthy, Num and Str give the shared conversion rules that every operator uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WebPos
{
    // ===================== ifade motoru =====================
    public static partial class Expr
    {
        /// <summary>
        /// A lexer token: T is the kind ('s' string, 'n' number, 'i' identifier, 'o' operator) and
        /// V is its payload, a string or a double.
        /// </summary>
        class Tok { public char T; public object V; }
        /// <summary>
        /// The tr-TR culture is used for case mapping and for parsing comma-decimal numbers in
        /// Sayi.
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Condition rules: null is false, a bool is itself, a double is true unless it is 0 or
        /// NaN, and anything else is true when its invariant string form is non-empty.
        /// </summary>
        public static bool Truthy(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            if (v is double) return (double)v != 0 && !double.IsNaN((double)v);
            return Convert.ToString(v, CultureInfo.InvariantCulture).Length > 0;
        }
        /// <summary>
        /// Tries to read a value as a number. Bools and null never count, and a failed parse leaves
        /// d at 0, which the arithmetic operators rely on.
        /// </summary>
        static bool Num(object v, out double d)
        {
            d = 0;
            if (v is double) { d = (double)v; return true; }
            if (v is bool || v == null) return false;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
        /// <summary>
        /// Renders values the way they are concatenated and compared: bools in lowercase, doubles
        /// in invariant form (3.0 becomes "3"), and null as "".
        /// </summary>
        static string Str(object v)
        {
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is double) return ((double)v).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Returns null with ok set to false on any lex error, parse error, leftover tokens or
        /// thrown exception, so callers must check ok rather than the returned value.
        /// </summary>
        public static object Eval(string src, out bool ok)
        {
            ok = true;
            var toks = new List<Tok>();
            string s = src ?? "";
            int i = 0;
            try
            {
                while (i < s.Length)
                {
                    char c = s[i];
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    if (c == '\'' || c == '"')
                    {
                        var sb = new StringBuilder();
                        int j = i + 1;
                        while (j < s.Length && s[j] != c)
                        {
                            // Inside quotes a backslash copies the next character literally, so
                            // "\n" yields 'n' and "\'" yields a quote.
                            if (s[j] == '\\' && j + 1 < s.Length) { sb.Append(s[j + 1]); j += 2; continue; }
                            sb.Append(s[j++]);
                        }
                        // An unterminated string literal fails the whole expression.
                        if (j >= s.Length) { ok = false; return null; }
                        toks.Add(new Tok { T = 's', V = sb.ToString() });
                        i = j + 1;
                        continue;
                    }
                    // Operators are matched before numbers, with longer operators listed first so
                    // "===" is not split into "==" and "=". A leading "." is therefore an
                    // operator, and "-5" lexes as "-" followed by 5.
                    var op = Regex.Match(s.Substring(i), @"^(===|!==|==|!=|>=|<=|&&|\|\||[><!?:()+\-*/,.])");
                    if (op.Success) { toks.Add(new Tok { T = 'o', V = op.Value }); i += op.Length; continue; }
                    var num = Regex.Match(s.Substring(i), @"^\d+(\.\d+)?");
                    if (num.Success) { toks.Add(new Tok { T = 'n', V = double.Parse(num.Value, CultureInfo.InvariantCulture) }); i += num.Length; continue; }
                    // Identifiers may contain dots, so "a.b" is a single token. Method chaining
                    // only works after a literal, a call or a parenthesized value.
                    var id = Regex.Match(s.Substring(i), @"^[A-Za-z_][\w.]*");
                    if (id.Success) { toks.Add(new Tok { T = 'i', V = id.Value }); i += id.Length; continue; }
                    ok = false; return null;
                }
                // p is the shared read position and bad is a sticky error flag. All the parser
                // lambdas close over both.
                int p = 0; bool bad = false;
                Func<object> ternary = null;
                Func<string, bool> eat = v =>
                {
                    if (p < toks.Count && toks[p].T == 'o' && (string)toks[p].V == v) { p++; return true; }
                    return false;
                };
                Func<string, bool> peekOp = v => p < toks.Count && toks[p].T == 'o' && (string)toks[p].V == v;

                Func<object> primary = null;
                Func<object> postfix = null;
                // Called after "(" has been consumed. It collects comma-separated full expressions
                // up to ")".
                Func<List<object>> args = () =>
                {
                    var list = new List<object>();
                    if (eat(")")) return list;
                    do { list.Add(ternary()); } while (eat(","));
                    if (!eat(")")) bad = true;
                    return list;
                };
                primary = () =>
                {
                    if (p >= toks.Count) { bad = true; return ""; }
                    var t = toks[p++];
                    if (t.T == 's' || t.T == 'n') return t.V;
                    // Only true, false, null and function calls are valid identifiers. A bare name
                    // sets bad because there is no variable lookup.
                    if (t.T == 'i')
                    {
                        string name = (string)t.V;
                        if (name == "true") return true;
                        if (name == "false") return false;
                        if (name == "null") return null;
                        if (eat("("))
                        {
                            object cv;
                            if (Call(name, args(), out cv)) return cv;
                            bad = true; return "";
                        }
                        bad = true; return "";
                    }
                    string p0 = (string)t.V;
                    if (p0 == "(") { var v = ternary(); if (!eat(")")) bad = true; return v; }
                    // Unary "!" and "-" bind to a postfix expression only, so "-2*3" is (-2)*3. A
                    // non-numeric operand of "-" gives NaN.
                    if (p0 == "!") return !Truthy(postfix());
                    if (p0 == "-") { double dv; return Num(postfix(), out dv) ? -dv : double.NaN; }
                    bad = true; return "";
                };
                postfix = () =>
                {
                    object v = primary();
                    // Each ".name" or ".name(args)" is applied to the current value through
                    // Method. An unknown method stops parsing with bad set.
                    while (!bad && eat("."))
                    {
                        if (p >= toks.Count || toks[p].T != 'i') { bad = true; break; }
                        string m = (string)toks[p++].V;
                        List<object> a = null;
                        if (eat("(")) a = args();
                        object r;
                        if (!Method(v, m, a, out r)) { bad = true; break; }
                        v = r;
                    }
                    return v;
                };
                Func<object> mul = null, add = null, rel = null, eq = null, and = null, or = null;
                mul = () =>
                {
                    var v = postfix();
                    while (peekOp("*") || peekOp("/"))
                    {
                        string op = (string)toks[p++].V;
                        var r = postfix();
                        // Non-numeric operands count as 0, so "'a'*2" is 0. Division by zero
                        // follows IEEE rules and gives Infinity or NaN.
                        double a, b; Num(v, out a); Num(r, out b);
                        v = op == "*" ? a * b : a / b;
                    }
                    return v;
                };
                add = () =>
                {
                    var v = mul();
                    while (peekOp("+") || peekOp("-"))
                    {
                        string op = (string)toks[p++].V;
                        var r = mul();
                        // Addition is numeric only when both sides are already doubles. Otherwise
                        // it concatenates, so 1+2 is 3 but '1'+2 is "12".
                        if (op == "+") v = (v is double && r is double) ? (object)((double)v + (double)r) : (object)(Str(v) + Str(r));
                        else { double a, b; Num(v, out a); Num(r, out b); v = a - b; }
                    }
                    return v;
                };
                rel = () =>
                {
                    var v = add();
                    while (peekOp(">") || peekOp("<") || peekOp(">=") || peekOp("<="))
                    {
                        string op = (string)toks[p++].V;
                        var r = add();
                        double a, b; int cmp;
                        // The comparison is numeric when both sides parse as numbers, otherwise
                        // ordinal string order. For example, '10'>'9' is true because both parse.
                        if (Num(v, out a) && Num(r, out b)) cmp = a.CompareTo(b);
                        else cmp = string.CompareOrdinal(Str(v), Str(r));
                        v = op == ">" ? cmp > 0 : op == "<" ? cmp < 0 : op == ">=" ? cmp >= 0 : cmp <= 0;
                    }
                    return v;
                };
                eq = () =>
                {
                    var v = rel();
                    while (peekOp("==") || peekOp("!=") || peekOp("===") || peekOp("!=="))
                    {
                        string op = (string)toks[p++].V;
                        var r = rel();
                        double a, b; bool e;
                        // "===" behaves exactly like "==". Because equality uses the same
                        // numeric-or-string rule, '1'==1 is true, and null=='' is true since
                        // Str(null) is "".
                        if (Num(v, out a) && Num(r, out b)) e = a == b; else e = Str(v) == Str(r);
                        v = op[0] == '=' ? e : !e;
                    }
                    return v;
                };
                and = () =>
                {
                    var v = eq();
                    // Both operands are always evaluated, and the result is a bool rather than one
                    // of the operands.
                    while (eat("&&")) { var r = eq(); v = Truthy(v) && Truthy(r); }
                    return v;
                };
                or = () =>
                {
                    var v = and();
                    while (eat("||")) { var r = and(); v = Truthy(v) || Truthy(r); }
                    return v;
                };
                // The rule is right-associative through recursion. Both branches are evaluated
                // before the condition picks one.
                ternary = () =>
                {
                    var c = or();
                    if (eat("?"))
                    {
                        var a = ternary();
                        if (!eat(":")) bad = true;
                        var b = ternary();
                        return Truthy(c) ? a : b;
                    }
                    return c;
                };
                var result = ternary();
                // Every token must be consumed; for example, "1 2" fails here.
                if (bad || p != toks.Count) { ok = false; return null; }
                return result;
            }
            catch { ok = false; return null; }
        }
        /// <summary>
        /// Tries Num first, then trims the text. A comma means tr-TR parsing, so "1.234,5" becomes
        /// 1234.5. Otherwise it tries invariant parsing, and empty or unparsable text gives 0.
        /// </summary>
        static double Sayi(object v)
        {
            double d;
            if (Num(v, out d)) return d;
            var s = Str(v).Trim();
            if (s.Length == 0) return 0;
            if (s.IndexOf(',') >= 0 && double.TryParse(s, NumberStyles.Any, Tr, out d)) return d;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
        static int Tam(List<object> a, int i, int def)
        {
            // Returns argument i truncated to int, or def when the argument is absent.
            return (a == null || a.Count <= i) ? def : (int)Sayi(a[i]);
        }
        static bool Method(object v, string m, List<object> a, out object r)
        {
            // r starts as "" and the receiver is always handled as its string form. Returning
            // false makes the parser fail.
            r = "";
            string s = Str(v);
            switch (m)
            {
                // "length" is valid only without parentheses; "'ab'.length()" passes an empty
                // list, not null, so it fails.
                case "length": r = (double)s.Length; return a == null;
                case "substring":
                {
                    // Both ends are clamped to the string and swapped when reversed, so
                    // "abcdef".substring(4,1) gives "bcd".
                    int x = Math.Max(0, Math.Min(s.Length, Tam(a, 0, 0)));
                    int y = Math.Max(0, Math.Min(s.Length, Tam(a, 1, s.Length)));
                    if (x > y) { int t = x; x = y; y = t; }
                    r = s.Substring(x, y - x); return true;
                }
                case "substr":
                {
                    int st = Tam(a, 0, 0);
                    // A negative start counts from the end, so "abcdef".substr(-2) gives st=4 and
                    // ln=2, which is "ef".
                    if (st < 0) st = Math.Max(0, s.Length + st);
                    st = Math.Min(s.Length, st);
                    int ln = Math.Max(0, Math.Min(s.Length - st, Tam(a, 1, s.Length - st)));
                    r = s.Substring(st, ln); return true;
                }
                // Case mapping uses tr-TR, so 'i' uppercases to 'İ'.
                case "toUpperCase": r = s.ToUpper(Tr); return true;
                case "toLowerCase": r = s.ToLower(Tr); return true;
                case "trim": r = s.Trim(); return true;
                // With no argument the search string is "", which gives 0.
                case "indexOf": r = (double)s.IndexOf(a != null && a.Count > 0 ? Str(a[0]) : "", StringComparison.Ordinal); return true;
                case "replace":
                {
                    string what = (a != null && a.Count > 0) ? Str(a[0]) : "";
                    string rep = (a != null && a.Count > 1) ? Str(a[1]) : "";
                    // Only the first occurrence is replaced, and an empty search string leaves the
                    // text unchanged.
                    int k = what.Length == 0 ? -1 : s.IndexOf(what, StringComparison.Ordinal);
                    r = k < 0 ? s : s.Substring(0, k) + rep + s.Substring(k + what.Length);
                    return true;
                }
                // The number is read through Sayi and the digit count is clamped to 0–10.
                // "3,14159".toFixed(2) gives "3.14", always with a period.
                case "toFixed": r = Sayi(v).ToString("F" + Math.Max(0, Math.Min(10, Tam(a, 0, 0))), CultureInfo.InvariantCulture); return true;
                case "padStart":
                {
                    int len = Tam(a, 0, 0);
                    string pad = (a != null && a.Count > 1) ? Str(a[1]) : " ";
                    // Only the first character of the pad argument is used, and a target shorter
                    // than the text changes nothing.
                    r = pad.Length == 0 ? s : s.PadLeft(Math.Max(s.Length, len), pad[0]);
                    return true;
                }
                case "padEnd":
                {
                    int len = Tam(a, 0, 0);
                    string pad = (a != null && a.Count > 1) ? Str(a[1]) : " ";
                    r = pad.Length == 0 ? s : s.PadRight(Math.Max(s.Length, len), pad[0]);
                    return true;
                }
            }
            return false;
        }

        // "[=ifade]" bloklarini yerine koy
        public static string Blocks(string s)
        {
            // Returns the input unchanged when it has no "[=" marker, and returns "" for null.
            if (string.IsNullOrEmpty(s) || s.IndexOf("[=", StringComparison.Ordinal) < 0) return s ?? "";
            var sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int a = s.IndexOf("[=", i, StringComparison.Ordinal);
                if (a < 0) { sb.Append(s, i, s.Length - i); break; }
                sb.Append(s, i, a - i);
                // q holds the active quote character, so a ']' inside a quoted literal does not
                // end the block. A backslash inside quotes skips the next character.
                int j = a + 2; char q = '\0';
                for (; j < s.Length; j++)
                {
                    char c = s[j];
                    if (q != 0)
                    {
                        if (c == '\\') { j++; continue; }
                        if (c == q) q = '\0';
                        continue;
                    }
                    if (c == '\'' || c == '"') { q = c; continue; }
                    if (c == ']') break;
                }
                // A block with no closing ']' is copied verbatim along with the rest of the text.
                if (j >= s.Length) { sb.Append(s, a, s.Length - a); break; }
                bool ok;
                var v = Eval(s.Substring(a + 2, j - a - 2), out ok);
                // A failed expression leaves its original "[=...]" text in place. Successful
                // results are not rescanned, so "Total: [=2*3]" becomes "Total: 6".
                sb.Append(ok ? Str(v) : s.Substring(a, j - a + 1));
                i = j + 1;
            }
            return sb.ToString();
        }
    }
}
