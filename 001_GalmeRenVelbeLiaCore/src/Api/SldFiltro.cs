/*
 * Turns an OGC Filter element from an SLD document into a predicate over one feature's attribute
 * dictionary. Predicado walks the element tree recursively and builds closures for logical and
 * comparison operators, while Expressao builds value closures for literals, property lookups,
 * arithmetic and a few string functions. Comparisons go through Comparar, which compares
 * numerically when both sides convert through ComoNumero and compares the ComoTexto forms
 * otherwise. The XML is read once when the predicate is built, and each feature evaluation only
 * runs the captured closures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalmeRen.VelbeLia.Core.Api
{
    /// <summary>
    /// Interpreta o &lt;Filter&gt; OGC de um arquivo SLD de regras e o transforma
    /// em um predicado sobre o dicionário de atributos de cada feição.
    /// </summary>
    public static class SldFiltro
    {
        // ----- Predicado sobre o <Filter> -----------------------------------
        private static string L(XElement e) => e.Name.LocalName;

        /// <summary>
        /// Dispatches on the local name, so namespace prefixes are ignored. Any unrecognised
        /// element yields a predicate that never matches.
        /// </summary>
        public static Func<IDictionary<string, object>, bool> Predicado(XElement f)
        {
            var kids = f.Elements().ToList();
            switch (L(f))
            {
                case "Filter":
                    // Only the first child is used. A Filter with no child matches every feature.
                    return kids.Count > 0 ? Predicado(kids[0]) : a => true;
                case "And":
                {
                    // Child predicates are built once, up front. An And with no children matches
                    // everything because All on an empty list is true, while an empty Or matches
                    // nothing.
                    var ps = kids.Select(Predicado).ToList();
                    return a => ps.All(p => p(a));
                }
                case "Or":
                {
                    var ps = kids.Select(Predicado).ToList();
                    return a => ps.Any(p => p(a));
                }
                case "Not":
                {
                    // A Not with no child negates an always-false predicate, so it matches
                    // everything.
                    var p = kids.Count > 0 ? Predicado(kids[0]) : a => false;
                    return a => !p(a);
                }
                case "PropertyIsNull":
                {
                    // With no operand the value is taken as null, so the test matches.
                    var e = kids.Count > 0 ? Expressao(kids[0]) : a => null;
                    return a => e(a) == null;
                }
                case "PropertyIsEqualTo":
                case "PropertyIsNotEqualTo":
                case "PropertyIsLessThan":
                case "PropertyIsGreaterThan":
                case "PropertyIsLessThanOrEqualTo":
                case "PropertyIsGreaterThanOrEqualTo":
                {
                    // With fewer than two operands the comparison never matches.
                    if (kids.Count < 2) return a => false;
                    var x = Expressao(kids[0]);
                    var y = Expressao(kids[1]);
                    // Comparison is case-sensitive unless matchCase is exactly "false" in any
                    // casing.
                    var caixa = !string.Equals((string)f.Attribute("matchCase"), "false", StringComparison.OrdinalIgnoreCase);
                    var op = L(f);
                    return a =>
                    {
                        var c = Comparar(x(a), y(a), caixa);
                        // A null on either side makes only NotEqualTo true. For example, a missing
                        // attribute compared with "5" passes NotEqualTo and fails EqualTo.
                        if (c == null) return op == "PropertyIsNotEqualTo";
                        switch (op)
                        {
                            case "PropertyIsEqualTo": return c == 0;
                            case "PropertyIsNotEqualTo": return c != 0;
                            case "PropertyIsLessThan": return c < 0;
                            case "PropertyIsGreaterThan": return c > 0;
                            case "PropertyIsLessThanOrEqualTo": return c <= 0;
                            // This branch is reached only by PropertyIsGreaterThanOrEqualTo.
                            default: return c >= 0;
                        }
                    };
                }
                case "PropertyIsBetween":
                {
                    if (kids.Count < 1) return a => false;
                    var x = Expressao(kids[0]);
                    // Bounds are found by element name, and the first child of each bound is the
                    // expression. If either bound is missing, the filter never matches.
                    var low = kids.FirstOrDefault(e => L(e) == "LowerBoundary");
                    var upp = kids.FirstOrDefault(e => L(e) == "UpperBoundary");
                    var lo = low?.Elements().FirstOrDefault() is { } le ? Expressao(le) : null;
                    var hi = upp?.Elements().FirstOrDefault() is { } ue ? Expressao(ue) : null;
                    if (lo == null || hi == null) return a => false;
                    return a =>
                    {
                        // Both ends are inclusive and always compared case-sensitively. A null
                        // Comparar result makes the lifted comparison false. Value 5 with bounds 1
                        // and 10 gives cl=1 and ch=-1, so it matches.
                        var cl = Comparar(x(a), lo(a), true);
                        var ch = Comparar(x(a), hi(a), true);
                        return cl >= 0 && ch <= 0;
                    };
                }
                case "PropertyIsLike":
                {
                    if (kids.Count < 2) return a => false;
                    var x = Expressao(kids[0]);
                    // The defaults are * for the wildcard, . for a single character and ! for
                    // escape. escapeChar is read before escape.
                    var wild = (string)f.Attribute("wildCard") ?? "*";
                    var one = (string)f.Attribute("singleChar") ?? ".";
                    var esc = (string)f.Attribute("escapeChar") ?? (string)f.Attribute("escape") ?? "!";
                    // The pattern is the text of the second child, anchored so it must cover the
                    // whole value. The regex is built once per predicate.
                    var rx = new Regex("^" + LikeParaRegex(kids[1].Value, wild, one, esc) + "$",
                        string.Equals((string)f.Attribute("matchCase"), "false", StringComparison.OrdinalIgnoreCase)
                            ? RegexOptions.IgnoreCase : RegexOptions.None);
                    return a =>
                    {
                        var v = x(a);
                        // A null value never matches. Numbers go through ComoTexto first, so 3.0
                        // is tested as "3".
                        return v != null && rx.IsMatch(ComoTexto(v));
                    };
                }
                default:
                    return a => false;
            }
        }

        /// <summary>
        /// Returns a closure that yields the expression's value for a feature, or null when the
        /// value cannot be produced.
        /// </summary>
        public static Func<IDictionary<string, object>, object> Expressao(XElement e)
        {
            var kids = e.Elements().ToList();
            switch (L(e))
            {
                case "Literal":
                    // A Literal with an element child evaluates that child. Otherwise its text is
                    // captured once.
                    if (kids.Count > 0) return Expressao(kids[0]);
                    {
                        var v = e.Value;
                        return a => v;
                    }
                case "PropertyName":
                case "ValueReference":
                {
                    var campo = e.Value.Trim();
                    // Only the part after the last colon is kept, so "ns:nome" looks up "nome". A
                    // null dictionary or an absent key yields null.
                    var dp = campo.LastIndexOf(':');
                    if (dp >= 0) campo = campo.Substring(dp + 1);
                    return a => (a != null && a.TryGetValue(campo, out var v)) ? v : null;
                }
                case "Add":
                case "Sub":
                case "Mul":
                case "Div":
                {
                    if (kids.Count < 2) return a => null;
                    var x = Expressao(kids[0]);
                    var y = Expressao(kids[1]);
                    var op = L(e);
                    return a =>
                    {
                        var dx = ComoNumero(x(a));
                        var dy = ComoNumero(y(a));
                        // The result is a double. It is null when either operand is not numeric,
                        // and division by zero also gives null instead of infinity. For example,
                        // Div of "10" and 4 gives 2.5.
                        if (dx == null || dy == null) return null;
                        switch (op)
                        {
                            case "Add": return dx + dy;
                            case "Sub": return dx - dy;
                            case "Mul": return dx * dy;
                            default: return dy != 0 ? dx / dy : null;
                        }
                    };
                }
                case "Function":
                {
                    // Function names are matched case-insensitively. A missing name becomes empty
                    // and falls through to the last branch.
                    var nome = ((string)e.Attribute("name") ?? "").ToLowerInvariant();
                    var args = kids.Select(Expressao).ToList();
                    if (nome == "strconcat" || nome == "concatenate")
                    {
                        // Null arguments contribute an empty string to the concatenation.
                        return a => string.Concat(args.Select(x =>
                        {
                            var v = x(a);
                            return v == null ? "" : ComoTexto(v);
                        }));
                    }
                    // These return null when the first argument is absent or null. The argument
                    // closure runs twice, once for the check and once for the value.
                    if (nome == "strtouppercase") return a => args.Count > 0 && args[0](a) != null ? ComoTexto(args[0](a)).ToUpperInvariant() : null;
                    if (nome == "strtolowercase") return a => args.Count > 0 && args[0](a) != null ? ComoTexto(args[0](a)).ToLowerInvariant() : null;
                    if (nome == "strtrim") return a => args.Count > 0 && args[0](a) != null ? ComoTexto(args[0](a)).Trim() : null;
                    return a => args.Count > 0 ? args[0](a) : null;   // desconhecida: primeiro argumento
                }
                default:
                {
                    // Any other element evaluates to its own text content.
                    var v = e.Value;
                    return a => v;
                }
            }
        }

        /// <summary>
        /// Numeric comparison takes priority, so "10" against 9 returns 1, whereas an ordinal text
        /// comparison would put "10" before "9". caixa=true means an ordinal, case-sensitive text
        /// comparison.
        /// </summary>
        private static int? Comparar(object? x, object? y, bool caixa)
        {
            if (x == null || y == null) return null;
            var dx = ComoNumero(x);
            var dy = ComoNumero(y);
            if (dx != null && dy != null) return dx.Value.CompareTo(dy.Value);
            return string.Compare(ComoTexto(x), ComoTexto(y), caixa ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Booleans are excluded so they never count as numbers. Other values are converted to
        /// invariant text and parsed with Float style, so " 2.5 " gives 2.5 and "1,5" gives null.
        /// </summary>
        public static double? ComoNumero(object? v)
        {
            if (v == null) return null;
            if (v is double d) return d;
            if (v is float f) return f;
            if (v is long l) return l;
            if (v is int i) return i;
            if (v is decimal m) return (double)m;
            if (v is bool) return null;
            return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
        }

        /// <summary>
        /// Null becomes an empty string. A whole double below 1e15 in magnitude prints without
        /// decimals, so 3.0 becomes "3" and 2.5 stays "2.5".
        /// </summary>
        public static string? ComoTexto(object? v)
        {
            if (v == null) return "";
            if (v is double d)
            {
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
                return d.ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Converte um PropertyIsLike (curingas * . !) em regex.</summary>
        private static string LikeParaRegex(string padrao, string coringa, string um, string esc)
        {
            // Each pattern character is compared as a one-character string. An escape followed by
            // another character emits that next character literally, while an escape at the very
            // end is treated as an ordinary character. With the defaults, "A*b!." becomes
            // "A.*b\.".
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < padrao.Length; i++)
            {
                var ch = padrao[i].ToString();
                if (ch == esc && i + 1 < padrao.Length) { sb.Append(Regex.Escape(padrao[++i].ToString())); continue; }
                if (ch == coringa) sb.Append(".*");
                else if (ch == um) sb.Append('.');
                else sb.Append(Regex.Escape(ch));
            }
            return sb.ToString();
        }
    }
}
