/*
 * Holds the built-in functions for [= ...] expressions. Call matches the name exactly; for an
 * unknown name it returns false and leaves result null, so the caller can try other ways to
 * resolve it. The helpers above Call turn arguments into numbers the way JavaScript does for the
 * functions that take JavaScript names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WebPos
{
    // [= ...] ifadelerinin işlevleri: metinden sayı (TN, Sayi'nin okuduğu gibi), sayı biçimi
    // (F, FF), Math.*, parseInt/parseFloat/Number/isNaN. Bilinmeyen ad false döner.
    public static partial class Expr
    {
        /// <summary>
        /// A missing argument gives NaN, so Math.floor() or Math.abs() called with no arguments
        /// yields NaN rather than 0.
        /// </summary>
        static double SayiArg(List<object> a, int i) { return a != null && a.Count > i ? Sayi(a[i]) : double.NaN; }

        // JS Number(): boş metin 0, sayı olmayan metin NaN.
        static double JsNum(object v)
        {
            double d;
            if (v == null) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            if (Num(v, out d)) return d;
            // Text of only whitespace counts as empty, so "  " gives 0 while "abc" gives NaN.
            return Str(v).Trim().Length == 0 ? 0 : double.NaN;
        }

        // parseFloat/parseInt: baştaki sayı kısmı okunur ("12.5 TL" → 12.5), yoksa NaN.
        static double BastakiSayi(object v, bool tam)
        {
            var s = Str(v).TrimStart();
            // The parseInt pattern stops at the first non-digit, so "12.9" gives 12 and "0x1A"
            // gives 0. The parseFloat pattern also accepts a leading dot and an exponent, so
            // ".5e3kg" gives 500.
            var m = System.Text.RegularExpressions.Regex.Match(s, tam ? @"^[+-]?\d+" : @"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?");
            double d;
            return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        static bool Call(string name, List<object> args, out object result)
        {
            result = null;
            var a = args ?? new List<object>();
            switch (name)
            {
                // With no argument, TN, Sayi and Number give 0, parseFloat and parseInt give NaN,
                // and isNaN gives true, as JavaScript does for undefined.
                case "TN": case "Sayi": result = a.Count > 0 ? Sayi(a[0]) : 0.0; return true;
                // Türkçe sayı biçimi: 1234.5 → "1.234,50"; FF ikinci argümandaki .NET biçimiyle.
                case "F": result = (a.Count > 0 ? Sayi(a[0]) : 0).ToString("#,0.00", Tr); return true;
                case "FF": result = (a.Count > 0 ? Sayi(a[0]) : 0).ToString(a.Count > 1 ? Str(a[1]) : "#,0.00", Tr); return true;
                case "Number": result = a.Count > 0 ? JsNum(a[0]) : 0.0; return true;
                case "parseFloat": result = a.Count > 0 ? BastakiSayi(a[0], false) : double.NaN; return true;
                case "parseInt": result = a.Count > 0 ? BastakiSayi(a[0], true) : double.NaN; return true;
                case "isNaN": result = a.Count == 0 || double.IsNaN(JsNum(a[0])); return true;
                // Math.round JS gibi yarımları yukarı yuvarlar: -2.5 → -2.
                case "Math.round": result = Math.Floor(SayiArg(a, 0) + 0.5); return true;
                case "Math.floor": result = Math.Floor(SayiArg(a, 0)); return true;
                case "Math.ceil": result = Math.Ceiling(SayiArg(a, 0)); return true;
                case "Math.abs": result = Math.Abs(SayiArg(a, 0)); return true;
                // With no arguments, min gives +Infinity and max gives -Infinity, as in
                // JavaScript.
                case "Math.min": result = a.Count == 0 ? double.PositiveInfinity : a.Select(Sayi).Min(); return true;
                case "Math.max": result = a.Count == 0 ? double.NegativeInfinity : a.Select(Sayi).Max(); return true;
            }
            return false;
        }
    }
}
