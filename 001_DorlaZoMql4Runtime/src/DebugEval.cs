/*
 * Evaluates a watch expression by recursive descent, computing values while it parses instead of
 * building a tree. Eval creates a Ctx holding the text, the scope and a cursor, calls ParseOr,
 * then calls ExpectEnd so that leftover text is rejected; any exception becomes a failed result
 * carrying its message. Each precedence level calls the next tighter level for its operands and
 * loops over its own operators, folding results into the left operand. The cursor _i is the only
 * mutable state, and every helper moves it past whitespace and consumed text. Truthy, ToInt and
 * ToNum coerce between the boxed value kinds, and Format and Infer turn the final value into
 * display text and a type label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DorlaZo.Mql4Runtime
{
    /// <summary>
    /// Minimal expression evaluator for the debugger's watch / evaluate feature.
    /// It evaluates read-only scalar and array-index expressions against a
    /// caller-supplied scope (variables of a script thread or one EA bar) —
    /// the smallest useful MQL4-expression subset. Anything it cannot
    /// evaluate is reported as such rather than guessed.
    ///
    /// Grammar (lowest to highest precedence):
    ///   or:       and ('||' and)*
    ///   and:      bitor ('&&' bitor)*
    ///   bitor:    bitxor ('|' bitxor)*
    ///   bitxor:   bitand ('^' bitand)*
    ///   bitand:   equality ('&' equality)*
    ///   equality: relational (('=='|'!=') relational)*
    ///   relational: shift (('<='|'>='|'<'|'>') shift)*
    ///   shift:    additive (('<<'|'>>') additive)*
    ///   additive: multiplicative (('+'|'-') multiplicative)*
    ///   multiplicative: unary (('*'|'/'|'%') unary)*
    ///   unary:    ('!'|'~'|'-'|'+')* postfix
    ///   postfix:  primary ('[' or ']' | '.' identifier)*
    ///   primary:  number | string | identifier | '(' or ')'
    /// </summary>
    public static class DebugEval
    {
        /// <summary>
        /// Null, empty and whitespace-only text fails before a Ctx is built. Deliberate
        /// EvalExceptions and any other exception, such as the FormatException from a literal like
        /// 1.2.3, both return a failed result with the exception message and do not propagate to
        /// the caller.
        /// </summary>
        public static DebugEvalResult Eval(string expr, IReadOnlyDictionary<string, object> scope)
        {
            if (string.IsNullOrWhiteSpace(expr))
            {
                return DebugEvalResult.Fail("empty expression");
            }
            try
            {
                var ctx = new Ctx(expr, scope);
                object v = ctx.ParseOr();
                // ParseOr stops at the first token it cannot use, so without this check "a b"
                // would quietly evaluate to a.
                ctx.ExpectEnd();
                // Raw keeps the structured value for the debugger's drill-down.
                return new DebugEvalResult(true, Format(v), Infer(v), null) { Raw = v };
            }
            catch (EvalException e)
            {
                return DebugEvalResult.Fail(e.Message);
            }
            catch (Exception e)
            {
                return DebugEvalResult.Fail(e.Message);
            }
        }

        /// <summary>
        /// Zero, NaN, a null or empty string, and null are false. Arrays, structs and any other
        /// object are true. This drives !, &amp;&amp; and ||, which always produce bool.
        /// </summary>
        public static bool Truthy(object v)
        {
            switch (v)
            {
                case bool b: return b;
                case int i: return i != 0;
                case long l: return l != 0;
                case double d: return d != 0.0 && !double.IsNaN(d);
                case string s: return !string.IsNullOrEmpty(s);
                case null: return false;
                default: return true;
            }
        }

        /// <summary>
        /// Doubles print with at most five decimals in the invariant culture, so 1.234567 shows as
        /// 1.23457 and 2.0 as 2. Strings are wrapped in double quotes with no escaping. A null
        /// value shows as uninitialized.
        /// </summary>
        internal static string Format(object v)
        {
            switch (v)
            {
                case null: return "(uninitialized)";
                case Mql4Array arr: return arr.FormatInline(64);
                case Mql4Struct st: return st.FormatInline();
                case string s: return "\"" + s + "\"";
                case bool b: return b ? "true" : "false";
                case double d: return d.ToString("0.#####", CultureInfo.InvariantCulture);
                default: return v.ToString() ?? "";
            }
        }

        /// <summary>
        /// A long is labelled int like an int, so values widened to long by bitwise operators or
        /// negation still show as int.
        /// </summary>
        internal static string Infer(object v)
        {
            switch (v)
            {
                case null: return "?";
                case Mql4Array arr: return arr.TypeLabel;
                case Mql4Struct st: return st.TypeLabel;
                case string _: return "string";
                case bool _: return "bool";
                case double _: return "double";
                case int _: return "int";
                case long _: return "int";
                default: return v.GetType().Name;
            }
        }

        /// <summary>
        /// Marks errors raised on purpose by the parser. Eval turns them into failed results just
        /// as it does other exceptions.
        /// </summary>
        private sealed class EvalException : Exception
        {
            public EvalException(string m) : base(m) { }
        }

        /// <summary>
        /// Single-use parser state. Each Eval builds a fresh Ctx, so the cursor always starts at
        /// zero.
        /// </summary>
        private sealed class Ctx
        {
            private readonly string _s;
            private readonly IReadOnlyDictionary<string, object> _scope;
            /// <summary>
            /// Read position in _s. It only moves forward, and ExpectEnd requires that it reach
            /// _s.Length.
            /// </summary>
            private int _i;
            public Ctx(string s, IReadOnlyDictionary<string, object> scope) { _s = s; _scope = scope; }

            public void ExpectEnd()
            {
                SkipWs();
                if (_i < _s.Length)
                {
                    // For example, "1 )" fails here with unexpected ')'.
                    throw new EvalException($"unexpected '{_s[_i]}'");
                }
            }

            public object ParseOr()
            {
                object l = ParseAnd();
                while (Match("||"))
                {
                    object r = ParseAnd();
                    // Both operands are parsed and evaluated before they are combined, so there is
                    // no short-circuit: "0 && missing" still fails with unknown identifier. The
                    // result is bool, so "2 || 0" yields true.
                    l = Truthy(l) || Truthy(r);
                }
                return l;
            }

            private object ParseAnd()
            {
                object l = ParseBitOr();
                while (Match("&&"))
                {
                    object r = ParseBitOr();
                    l = Truthy(l) && Truthy(r);
                }
                return l;
            }

            private object ParseBitOr()
            {
                object l = ParseBitXor();
                // The !PeekOp("||") guard leaves || for ParseOr. PeekOp does not consume, so _i++
                // takes exactly one character. ToInt truncates doubles, so 5.9 | 2 gives 7 as a
                // long.
                while (PeekOp("|") && !PeekOp("||"))
                {
                    _i++;
                    object r = ParseBitXor();
                    l = ToInt(l) | ToInt(r);
                }
                return l;
            }

            private object ParseBitXor()
            {
                object l = ParseBitAnd();
                while (PeekOp("^"))
                {
                    _i++;
                    object r = ParseBitAnd();
                    // ^ has no two-character form, so no guard is needed.
                    l = ToInt(l) ^ ToInt(r);
                }
                return l;
            }

            private object ParseBitAnd()
            {
                object l = ParseEquality();
                // The same guard as for | keeps && for ParseAnd.
                while (PeekOp("&") && !PeekOp("&&"))
                {
                    _i++;
                    object r = ParseEquality();
                    l = ToInt(l) & ToInt(r);
                }
                return l;
            }

            private object ParseEquality()
            {
                object l = ParseRelational();
                while (true)
                {
                    if (Match("=="))
                    {
                        object r = ParseRelational();
                        // Equality chains left to right on the bool result. In "1 == 1 == 1", the
                        // first comparison gives true, and true is then compared numerically with
                        // 1, giving true.
                        l = AreEqual(l, r);
                    }
                    else if (Match("!="))
                    {
                        object r = ParseRelational();
                        l = !AreEqual(l, r);
                    }
                    else
                    {
                        break;
                    }
                }
                return l;
            }

            private object ParseRelational()
            {
                object l = ParseShift();
                while (true)
                {
                    // The two-character forms are tried first, and the single-character forms
                    // exclude << and >>. Operands go through ToNum, so a non-numeric string counts
                    // as 0: "abc" < 1 is true.
                    if (Match("<=")) { object r = ParseShift(); l = ToNum(l) <= ToNum(r); }
                    else if (Match(">=")) { object r = ParseShift(); l = ToNum(l) >= ToNum(r); }
                    else if (PeekOp("<") && !PeekOp("<<")) { _i++; object r = ParseShift(); l = ToNum(l) < ToNum(r); }
                    else if (PeekOp(">") && !PeekOp(">>")) { _i++; object r = ParseShift(); l = ToNum(l) > ToNum(r); }
                    else break;
                }
                return l;
            }

            private object ParseShift()
            {
                object l = ParseAdditive();
                while (true)
                {
                    // The right operand is truncated to an int count. C# uses only the low six
                    // bits of a long shift count, so 1 << 65 gives 2. Results are long.
                    if (Match("<<")) { object r = ParseAdditive(); l = ToInt(l) << (int)ToInt(r); }
                    else if (Match(">>")) { object r = ParseAdditive(); l = ToInt(l) >> (int)ToInt(r); }
                    else break;
                }
                return l;
            }

            private object ParseAdditive()
            {
                object l = ParseMultiplicative();
                while (true)
                {
                    // + goes through Add so that strings concatenate, while - always goes through
                    // Arith. In "a - -1" the second minus is handled by ParseUnary.
                    if (PeekOp("+")) { _i++; object r = ParseMultiplicative(); l = Add(l, r); }
                    else if (PeekOp("-")) { _i++; object r = ParseMultiplicative(); l = Arith(l, r, '-'); }
                    else break;
                }
                return l;
            }

            private object ParseMultiplicative()
            {
                object l = ParseUnary();
                while (true)
                {
                    // All three operators share Arith, which handles both the integer and the
                    // double paths and the zero-divisor rule.
                    if (PeekOp("*")) { _i++; object r = ParseUnary(); l = Arith(l, r, '*'); }
                    else if (PeekOp("/")) { _i++; object r = ParseUnary(); l = Arith(l, r, '/'); }
                    else if (PeekOp("%")) { _i++; object r = ParseUnary(); l = Arith(l, r, '%'); }
                    else break;
                }
                return l;
            }

            private object ParseUnary()
            {
                SkipWs();
                // Unary operators recurse, so they stack. "!!x" normalizes x to a bool, and "- -3"
                // gives 3.
                if (Match("!"))
                {
                    return !Truthy(ParseUnary());
                }
                if (Match("~"))
                {
                    return ~ToInt(ParseUnary());
                }
                // Ints, longs and bools negate as long, so -true is -1. Anything else negates as a
                // double through ToNum, so -"2.5" gives -2.5.
                if (PeekOp("-"))
                {
                    _i++;
                    object r = ParseUnary();
                    if (IsIntVal(r))
                    {
                        return -ToInt(r);
                    }
                    return -ToNum(r);
                }
                if (PeekOp("+"))
                {
                    _i++;
                    return ParseUnary();
                }
                return ParsePostfix();
            }

            /// <summary>primary, then any chain of [index] / .member drill-downs.</summary>
            private object ParsePostfix()
            {
                object v = ParsePrimary();
                while (true)
                {
                    SkipWs();
                    if (_i < _s.Length && _s[_i] == '[')
                    {
                        _i++;
                        // The index is a full expression, so a[i+1] and a[b[0]] work. SkipWs
                        // before the check allows a space before ].
                        object idx = ParseOr();
                        SkipWs();
                        if (_i >= _s.Length || _s[_i] != ']')
                        {
                            throw new EvalException("missing ']'");
                        }
                        _i++;
                        v = IndexInto(v, idx);
                    }
                    else if (_i < _s.Length && _s[_i] == '.')
                    {
                        _i++;
                        SkipWs();
                        // The member name may follow the dot after whitespace and may contain
                        // letters, digits and underscores.
                        int ms = _i;
                        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_'))
                        {
                            _i++;
                        }
                        if (_i == ms)
                        {
                            throw new EvalException("expected member name after '.'");
                        }
                        v = MemberOf(v, _s.Substring(ms, _i - ms));
                    }
                    else
                    {
                        break;
                    }
                }
                return v;
            }

            private static object IndexInto(object target, object idx)
            {
                switch (target)
                {
                    case Mql4Array arr:
                        // ToInt truncates the index, so a[1.9] reads element 1. The long is cast
                        // to int before Mql4Array.Get receives it.
                        return arr.Get((int)ToInt(idx));
                    default:
                        throw new EvalException("value is not an array");
                }
            }

            private static object MemberOf(object target, string member)
            {
                switch (target)
                {
                    case Mql4Array arr:
                        // Six spellings of the length accessor all return arr.Length. Any other
                        // member on an array fails with a hint.
                        if (member == "length" || member == "Length" || member == "size"
                            || member == "Size" || member == "count" || member == "Count")
                        {
                            return arr.Length;
                        }
                        throw new EvalException("unknown array member '." + member + "' (use .length / .size)");
                    case Mql4Struct st:
                        // Checking Values first gives a clear "no field" message for an unknown
                        // member.
                        if (st.Values.ContainsKey(member))
                        {
                            return st.Get(member);
                        }
                        throw new EvalException("struct has no field '." + member + "'");
                    default:
                        throw new EvalException("member access '." + member + "' is not supported on this value");
                }
            }

            /// <summary>
            /// The first non-space character decides the form. ( starts a group, either quote
            /// starts a string, a digit or a dot followed by a digit starts a number such as .5,
            /// and a letter or underscore starts an identifier.
            /// </summary>
            private object ParsePrimary()
            {
                SkipWs();
                if (_i >= _s.Length)
                {
                    throw new EvalException("unexpected end of expression");
                }
                char c = _s[_i];
                if (c == '(')
                {
                    _i++;
                    object v = ParseOr();
                    SkipWs();
                    if (_i >= _s.Length || _s[_i] != ')')
                    {
                        throw new EvalException("missing ')'");
                    }
                    _i++;
                    return v;
                }
                // Single and double quotes both delimit strings, and only the matching quote
                // closes one.
                if (c == '"' || c == '\'')
                {
                    return ParseString(c);
                }
                if (char.IsDigit(c) || (c == '.' && _i + 1 < _s.Length && char.IsDigit(_s[_i + 1])))
                {
                    return ParseNumber();
                }
                if (char.IsLetter(c) || c == '_')
                {
                    return ParseIdentifier();
                }
                throw new EvalException($"unexpected '{c}'");
            }

            private object ParseString(char quote)
            {
                _i++; // opening quote
                StringBuilder sb = new StringBuilder();
                while (_i < _s.Length && _s[_i] != quote)
                {
                    // \n and \t become a newline and a tab; any other escaped character is kept
                    // literally, so \" embeds a quote. A trailing lone backslash is appended and
                    // then fails as an unterminated string.
                    if (_s[_i] == '\\' && _i + 1 < _s.Length)
                    {
                        _i++;
                        sb.Append(_s[_i] == 'n' ? '\n' : (_s[_i] == 't' ? '\t' : _s[_i]));
                    }
                    else
                    {
                        sb.Append(_s[_i]);
                    }
                    _i++;
                }
                if (_i >= _s.Length)
                {
                    throw new EvalException("unterminated string");
                }
                _i++; // closing quote
                return sb.ToString();
            }

            /// <summary>
            /// Scans digits and dots greedily, with no exponent or suffix support.
            /// </summary>
            private object ParseNumber()
            {
                int start = _i;
                bool isDouble = false;

                // hexadecimal integer literal (0xFF..)
                if (_s[_i] == '0' && _i + 1 < _s.Length && (_s[_i + 1] == 'x' || _s[_i + 1] == 'X'))
                {
                    _i += 2;
                    int hexStart = _i;
                    while (_i < _s.Length && Uri.IsHexDigit(_s[_i])) _i++;
                    // Base-16 conversion reads eight digits as a two's-complement Int32, so
                    // 0xFFFFFFFF gives -1. Nine or more significant digits overflow.
                    return Convert.ToInt32(_s.Substring(hexStart, _i - hexStart), 16);
                }

                while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.'))
                {
                    if (_s[_i] == '.')
                    {
                        isDouble = true;
                    }
                    _i++;
                }
                string tok = _s.Substring(start, _i - start);
                if (isDouble)
                {
                    return double.Parse(tok, CultureInfo.InvariantCulture);
                }
                // An integer literal outside the int range falls back to double, so 3000000000
                // becomes a double.
                return int.TryParse(tok, out int v) ? (object)v : double.Parse(tok, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// A ( after the name, even after spaces, is rejected before the scope is consulted.
            /// true, TRUE, false and FALSE take precedence over scope entries with those names. A
            /// scope entry holding null evaluates to null.
            /// </summary>
            private object ParseIdentifier()
            {
                int start = _i;
                while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_'))
                {
                    _i++;
                }
                string id = _s.Substring(start, _i - start);
                SkipWs();
                if (_i < _s.Length && _s[_i] == '(')
                {
                    // function calls are not evaluated in watches.
                    throw new EvalException("function calls are not allowed in watch expressions ('" + id + "')");
                }
                if (id == "true" || id == "TRUE")
                {
                    return true;
                }
                if (id == "false" || id == "FALSE")
                {
                    return false;
                }
                if (_scope.TryGetValue(id, out object? v))
                {
                    return v;
                }
                throw new EvalException("unknown identifier '" + id + "'");
            }

            private void SkipWs()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i]))
                {
                    _i++;
                }
            }

            /// <summary>
            /// Skips whitespace first, which does advance _i, but never consumes the operator. The
            /// match is an exact substring comparison.
            /// </summary>
            private bool PeekOp(string op)
            {
                SkipWs();
                return _i + op.Length <= _s.Length && _s.Substring(_i, op.Length) == op;
            }

            /// <summary>
            /// Consumes the operator only when PeekOp succeeds.
            /// </summary>
            private bool Match(string op)
            {
                if (!PeekOp(op))
                {
                    return false;
                }
                _i += op.Length;
                return true;
            }

            /// <summary>
            /// Bools count as integers, so true + 1 takes the integer path and gives 2.
            /// </summary>
            private static bool IsIntVal(object v) => v is int || v is long || v is bool;

            // Integer value: ints/bools as-is, doubles truncate toward 0,
            // numeric strings parse, everything else 0.
            private static long ToInt(object v) => v switch
            {
                int i => i,
                long l => l,
                bool b => b ? 1 : 0,
                double d => (long)d,
                string s => long.TryParse(s, out long sv) ? sv : 0,
                _ => 0,
            };

            // Numeric value as double: numeric strings parse, everything else 0.
            private static double ToNum(object v) => v switch
            {
                double d => d,
                int i => i,
                long l => l,
                bool b => b ? 1 : 0,
                string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double sv) ? sv : 0,
                _ => 0,
            };

            /// <summary>
            /// If either side is a string, the other side is converted with ToString and null
            /// becomes empty, so "a" + 1 gives "a1". Only + concatenates: "3" - 1 reaches Arith,
            /// and because a string is not an integer value, it yields the double 2.
            /// </summary>
            private static object Add(object a, object b)
            {
                if (a is string || b is string)
                {
                    // MQL4 string + string concatenation - handy for watches.
                    return (a is string sa ? sa : a?.ToString() ?? "") +
                           (b is string sb ? sb : b?.ToString() ?? "");
                }
                return Arith(a, b, '+');
            }

            /// <summary>
            /// The integer path computes in long and then casts to int, so it returns int even for
            /// long inputs. Division truncates toward zero: 7/2 gives 3 and -7/2 gives -3. A zero
            /// divisor gives 0 instead of throwing. The double path gives 3.5 for 7.0/2 and 0.0
            /// when dividing by 0.0, not infinity.
            /// </summary>
            private static object Arith(object a, object b, char op)
            {
                if (IsIntVal(a) && IsIntVal(b))
                {
                    long x = ToInt(a), y = ToInt(b);
                    switch (op)
                    {
                        case '+': return (int)(x + y);
                        case '-': return (int)(x - y);
                        case '*': return (int)(x * y);
                        case '/': return y == 0 ? 0 : (int)(x / y);
                        case '%': return y == 0 ? 0 : (int)(x % y);
                        default: return 0;
                    }
                }
                double p = ToNum(a), q = ToNum(b);
                switch (op)
                {
                    case '+': return p + q;
                    case '-': return p - q;
                    case '*': return p * q;
                    case '/': return q == 0 ? 0.0 : p / q;
                    case '%': return q == 0 ? 0.0 : p % q;
                }
                return 0.0;
            }

            /// <summary>
            /// If either side is a string, both sides are compared as ToString text, so "1" == 1 is
            /// true but "1.0" == 1 is false, and null == "" is true. Otherwise comparison is
            /// numeric through ToNum, so true == 1 and null == 0 are both true.
            /// </summary>
            private static bool AreEqual(object a, object b)
            {
                if (a is string || b is string)
                {
                    return (a?.ToString() ?? "") == (b?.ToString() ?? "");
                }
                return ToNum(a) == ToNum(b);
            }
        }
    }
}
