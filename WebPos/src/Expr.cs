/*
 * Evaluates a small expression language held in a string. Eval first scans the text into
 * kind-tagged tokens, then parses them with mutually recursive delegates, one per precedence
 * level. Each level computes its value while parsing, so no tree is built. Values are double,
 * string, bool or null, and Truthy, Num and Str convert between them. The delegates share a token
 * index and a failure flag. A set flag, leftover tokens or any caught exception makes Eval report
 * ok=false and return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WebPos
{
    /// <summary>
    /// Safe expression engine: a tokeniser and a recursive-descent grammar with JavaScript-like semantics.
    /// Deliberately NO dynamic, NO reflection, NO eval — a closed grammar that cannot reach code.
    /// Tokens: 'n'=number, 'i'=identifier, 's'=string, 'o'=operator → a value or null.
    /// </summary>
    public static class Expr
    {
        /// <summary>JS truthiness: false/0/NaN/""/null → false, everything else → true.</summary>
        public static bool Truthy(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            if (v is double) { double d = (double)v; return d != 0 && !double.IsNaN(d); }
            // Any other value, strings included, is true when its invariant text is non-empty, so
            // the strings "0" and "false" are truthy.
            return Convert.ToString(v, CultureInfo.InvariantCulture).Length > 0;
        }

        /// <summary>
        /// Bools and null never count as numbers here. Strings parse as invariant floats, so "2.5"
        /// gives 2.5, while "" and "abc" fail with d left at 0.
        /// </summary>
        static bool Num(object v, out double d)
        {
            d = 0;
            if (v is double) { d = (double)v; return true; }
            if (v is bool || v == null) return false;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        static string Str(object v)
        {
            // Null falls through to empty text, and doubles use invariant formatting, so 1.5
            // becomes "1.5".
            if (v is bool) return (bool)v ? "true" : "false";
            return v is double ? ((double)v).ToString(CultureInfo.InvariantCulture)
                               : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// V holds the parsed double, the unquoted string, the identifier text or the operator
        /// text, according to T.
        /// </summary>
        class Tok { public char T; public object V; }

        /// <summary>Evaluate an expression. ok=false = syntax error or unsupported input; ok=true with return=null = the literal null.</summary>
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
                    char ch = s[i];
                    if (char.IsWhiteSpace(ch)) { i++; continue; }
                    if (ch == '\'' || ch == '"')
                    {
                        var sb = new StringBuilder(); int j = i + 1;
                        // A backslash copies the following character as is, so \n yields the
                        // letter n, not a newline.
                        while (j < s.Length && s[j] != ch) { if (s[j] == '\\' && j + 1 < s.Length) { sb.Append(s[j + 1]); j += 2; } else sb.Append(s[j++]); }
                        if (j >= s.Length) { ok = false; return null; }
                        toks.Add(new Tok { T = 's', V = sb.ToString() }); i = j + 1; continue;
                    }
                    // Longer operators come first in the alternation so "===" is not split into
                    // "==" and "=". A lone "=" or "&" matches nothing here and ends in failure
                    // below.
                    Match m = Regex.Match(s.Substring(i), @"^(===|!==|==|!=|>=|<=|&&|\|\||[><!?:()+\-*/])");
                    if (m.Success) { toks.Add(new Tok { T = 'o', V = m.Value }); i += m.Length; continue; }
                    // Numbers carry no sign or exponent; "-3" becomes the operator "-" and then 3,
                    // and primary applies the minus.
                    Match nm = Regex.Match(s.Substring(i), @"^\d+(\.\d+)?");
                    if (nm.Success) { toks.Add(new Tok { T = 'n', V = double.Parse(nm.Value, CultureInfo.InvariantCulture) }); i += nm.Length; continue; }
                    // Identifiers may contain dots and digits, such as "a.b1", but primary accepts
                    // only true, false and null.
                    Match im = Regex.Match(s.Substring(i), @"^[A-Za-z_][\w.]*");
                    if (im.Success) { toks.Add(new Tok { T = 'i', V = im.Value }); i += im.Length; continue; }
                    ok = false; return null;
                }

                // recursive descent (closures as the grammar; mutable fields: pos, fail flag)
                int p = 0;
                bool bad = false;
                // eat consumes the operator on a match, while peekOp below only looks at it.
                Func<string, bool> eat = v => { if (p < toks.Count && toks[p].T == 'o' && (string)toks[p].V == v) { p++; return true; } return false; };
                Func<string, bool> peekOp = v => p < toks.Count && toks[p].T == 'o' && (string)toks[p].V == v;

                // Declared before assignment so the delegates can call each other recursively.
                Func<object> ternary = null;
                Func<object> primary = null;
                primary = delegate
                {
                    // A failing branch sets bad and returns a placeholder so parsing can continue.
                    // The check after parsing then discards the result.
                    if (p >= toks.Count) { bad = true; return ""; }
                    Tok t = toks[p++];
                    if (t.T == 's' || t.T == 'n') return t.V;
                    if (t.T == 'i')
                    {
                        string v = (string)t.V;
                        if (v == "true") return true; if (v == "false") return false; if (v == "null") return null;
                        bad = true; return "";   // only the literals true/false/null are allowed as identifiers
                    }
                    string op = (string)t.V;
                    if (op == "(") { object g = ternary(); if (!eat(")")) bad = true; return g; }
                    // Unary operators apply to a single primary, so "-2*3" multiplies -2 by 3. A
                    // non-numeric operand such as -'x' gives NaN.
                    if (op == "!") { return !Truthy(primary()); }
                    if (op == "-") { double d; return Num(primary(), out d) ? -d : double.NaN; }
                    bad = true; return "";
                };

                // Precedence from loosest to tightest is or, and, eq, rel, add, mul, primary, and
                // each level loops left to right. For "1+2*3", add gets 1 from mul, sees "+", mul
                // returns 6, and the result is 7.
                Func<object> mul = null, add = null, rel = null, eq = null, and = null, or = null;
                mul = delegate
                {
                    object a = primary();
                    while (peekOp("*") || peekOp("/"))
                    {
                        string o = (string)toks[p++].V;
                        object b = primary();
                        // The results of Num are ignored, so a non-numeric operand counts as 0 and
                        // "a"*2 gives 0.
                        double x, y; Num(a, out x); Num(b, out y);
                        a = o == "*" ? x * y : x / y;
                    }
                    return a;
                };
                add = delegate
                {
                    object a = mul();
                    while (peekOp("+") || peekOp("-"))
                    {
                        string o = (string)toks[p++].V;
                        object b = mul();
                        if (o == "+")
                        {
                            // Addition happens only when both sides are doubles. Otherwise the
                            // text is joined, so 1+"2" gives "12" and true+1 gives "true1".
                            a = (a is double && b is double) ? (object)((double)a + (double)b) : Str(a) + Str(b);
                        }
                        else { double x, y; Num(a, out x); Num(b, out y); a = x - y; }
                    }
                    return a;
                };
                rel = delegate
                {
                    object a = add();
                    while (peekOp(">") || peekOp("<") || peekOp(">=") || peekOp("<="))
                    {
                        string o = (string)toks[p++].V;
                        object b = add();
                        double x, y; int cmp;
                        // For "1<2<3", the first step yields true. True is not numeric, so "true"
                        // is compared with "3" by ordinal. Since 't' sorts after '3', "<" gives
                        // false.
                        if (Num(a, out x) && Num(b, out y)) cmp = x.CompareTo(y);
                        else cmp = string.CompareOrdinal(Str(a), Str(b));   // JS </> on non-numerics: ordinal
                        a = o == ">" ? cmp > 0 : o == "<" ? cmp < 0 : o == ">=" ? cmp >= 0 : cmp <= 0;
                    }
                    return a;
                };
                eq = delegate
                {
                    object a = rel();
                    while (peekOp("==") || peekOp("!=") || peekOp("===") || peekOp("!=="))
                    {
                        string o = (string)toks[p++].V;
                        object b = rel();
                        double x, y;
                        // == and === behave the same: they compare numerically when both sides
                        // parse, and by text otherwise. So "1"==1 and null=="" are both true.
                        bool r = Num(a, out x) && Num(b, out y) ? x == y : Str(a) == Str(b);
                        // Operators that start with "=" are == and ===; the others negate the
                        // result.
                        a = o.StartsWith("=") ? r : !r;
                    }
                    return a;
                };
                and = delegate
                {
                    object a = eq();
                    // Both sides are always evaluated, because parsing must consume their tokens.
                    // The result is a bool, not one of the operands.
                    while (eat("&&")) { object b = eq(); a = Truthy(a) && Truthy(b); }
                    return a;
                };
                or = delegate
                {
                    object a = and();
                    while (eat("||")) { object b = and(); a = Truthy(a) || Truthy(b); }
                    return a;
                };
                ternary = delegate
                {
                    object c = or();
                    if (eat("?"))
                    {
                        // Both branches are parsed and evaluated to advance past their tokens.
                        // Calling ternary recursively makes "a?b:c?d:e" group to the right.
                        object a = ternary();
                        if (!eat(":")) bad = true;
                        object b = ternary();
                        return Truthy(c) ? a : b;
                    }
                    return c;
                };

                object ret = ternary();
                // Leftover tokens fail the parse: in "1 2", parsing stops after 1 with p=1 of 2
                // tokens.
                if (bad || p != toks.Count) { ok = false; return null; }
                return ret;
            }
            catch { ok = false; return null; }
        }
    }
}
