/*
 * Reformats MQL4 source text line by line. Each line first has its comments and quoted literals
 * swapped for numbered placeholders, so the later passes never see their contents. The remaining
 * tokens are then re-spaced, and the line is indented from a stack of unclosed braces before the
 * placeholders are restored. Block comments that span lines are tracked across iterations through
 * `inBlock` and copied through with only trailing whitespace trimmed. After every line is placed,
 * lone `{` lines are pulled up onto their heads, trailing blank lines are dropped and one final
 * newline is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DorlaZo.Desktop.Services;

/// <summary>
/// Apply MQL4-style layout: 1TBS braces, 3-space indentation, single
/// spaces around binary operators, case labels indented inside the switch block.
/// </summary>
public static class Mql4Formatter
{
    // ---- string/comment masking -------------------------------------------
    private const char PH_OPEN = '\uE000';
    /// <summary>
    /// `PH_OPEN` and `PH_CLOSE` are private-use characters that bracket a decimal index into a
    /// line's store, and the tokenizer reads each bracketed run as one `Kind.Ph` token.
    /// </summary>
    private const char PH_CLOSE = '\uE001';

    private static MaskResult MaskLine(string line)
    {
        var sb = new StringBuilder();
        var store = new List<string>();
        // The index is the store's current count, so placeholders are numbered 0, 1, 2 in order of
        // appearance, which is what `Restore` looks up.
        string Put(string lit) { int m = store.Count; store.Add(lit); return PH_OPEN + m.ToString() + PH_CLOSE; }
        bool opensBlock = false;
        int i = 0, n = line.Length;
        while (i < n)
        {
            char c = line[i], c2 = i + 1 < n ? line[i + 1] : '\0';
            if (c == '/' && c2 == '/')
            {
                sb.Append(Put(line[i..]));
                i = n;
                break;
            }
            if (c == '/' && c2 == '*')
            {
                int end = line.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    opensBlock = true;
                    sb.Append(Put(line[i..]));
                    i = n;
                    break;
                }
                sb.Append(Put(line[i..(end + 2)]));
                i = end + 2;
            }
            else if (c == '"' || c == '\'')
            {
                char quote = c;
                int j = i + 1;
                while (j < n)
                {
                    // A backslash skips the next character, so `\"` does not end the literal. A
                    // trailing backslash can push `j` to n+1, which `Math.Min` below clamps.
                    if (line[j] == '\\') { j += 2; continue; }
                    if (line[j] == quote) { j++; break; }
                    j++;
                }
                // An unterminated literal runs to the end of the line.
                int stop = Math.Min(j, n);
                sb.Append(Put(line[i..stop]));
                i = j;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return new MaskResult { Text = sb.ToString(), Store = store, OpensBlock = opensBlock };
    }

    private static readonly Regex PhRe = new(PH_OPEN + @"(\d+)" + PH_CLOSE, RegexOptions.Compiled);

    /// <summary>
    /// Puts each stored original back in place of its placeholder; an index outside the store
    /// yields an empty string.
    /// </summary>
    private static string Restore(string text, List<string> store) => PhRe.Replace(text, m =>
    {
        int idx = int.Parse(m.Groups[1].Value);
        return idx >= 0 && idx < store.Count ? store[idx] : "";
    });

    // ---- tokenizer ------------------------------------------------------
    private enum Kind { Ph, Word, Num, Punct, Op, Other }

    private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
    private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';
    private static bool IsDigit(char c) => c >= '0' && c <= '9';
    private static bool IsHex(char c) => IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

    // Longest operator first (longest-match wins).
    private static readonly string[] OPS_SORTED =
    {
        "<<=", ">>=", "==", "!=", "<=", ">=", "&&", "||", "+=", "-=", "*=",
        "/=", "%=", "&=", "|=", "^=", "<<", ">>", "++", "--",
        "+", "-", "*", "/", "%", "=", "<", ">", "!", "~", "&", "|", "^", "?", ":",
    };

    private struct Tok
    {
        public string Text;
        public Kind Kind;
    }

    /// <summary>
    /// Splits masked code into tokens and throws away all whitespace, so `SpaceTokens` rebuilds
    /// every space from scratch.
    /// </summary>
    private static List<Tok> Tokenize(string code)
    {
        var toks = new List<Tok>();
        int n = code.Length, i = 0;
        while (i < n)
        {
            char c = code[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == PH_OPEN)
            {
                // A missing PH_CLOSE makes the placeholder token run to the end of the code.
                int j = code.IndexOf(PH_CLOSE, i);
                int end = j < 0 ? n : j + 1;
                toks.Add(new Tok { Text = code[i..end], Kind = Kind.Ph });
                i = end;
            }
            else if (IsIdentStart(c))
            {
                int j = i + 1;
                while (j < n && IsIdentPart(code[j])) j++;
                toks.Add(new Tok { Text = code[i..j], Kind = Kind.Word });
                i = j;
            }
            else if (IsDigit(c) || (c == '.' && i + 1 < n && IsDigit(code[i + 1])))
            {
                int j = i;
                if (code[j] == '0' && j + 1 < n && (code[j + 1] == 'x' || code[j + 1] == 'X'))
                {
                    j += 2;
                    while (j < n && IsHex(code[j])) j++;
                }
                else
                {
                    while (j < n && (IsDigit(code[j]) || code[j] == '.')) j++;
                    // An exponent keeps `1.5e-3` as one token instead of splitting at the `-`.
                    if (j < n && (code[j] == 'e' || code[j] == 'E'))
                    {
                        j++;
                        if (j < n && (code[j] == '+' || code[j] == '-')) j++;
                        while (j < n && IsDigit(code[j])) j++;
                    }
                }
                toks.Add(new Tok { Text = code[i..j], Kind = Kind.Num });
                i = j;
            }
            else if (c == ':' && i + 1 < n && code[i + 1] == ':')
            {
                // The scope operator stays one token and, like ".", takes no spaces.
                toks.Add(new Tok { Text = "::", Kind = Kind.Punct });
                i += 2;
            }
            else if ("()[]{},;.".IndexOf(c) >= 0)
            {
                toks.Add(new Tok { Text = c.ToString(), Kind = Kind.Punct });
                i++;
            }
            else
            {
                string matched = "";
                foreach (var o in OPS_SORTED)
                {
                    // Scans `OPS_SORTED` in order, so `<<=` wins over `<<` and `<`. Near the end
                    // of the code, a longer operator cannot match the shorter remainder.
                    if (string.CompareOrdinal(code, i, o, 0, o.Length) == 0) { matched = o; break; }
                }
                if (matched.Length > 0)
                {
                    toks.Add(new Tok { Text = matched, Kind = Kind.Op });
                    i += matched.Length;
                }
                else
                {
                    // Characters outside every other category become single `Other` tokens.
                    toks.Add(new Tok { Text = c.ToString(), Kind = Kind.Other });
                    i++;
                }
            }
        }
        return toks;
    }

    // ---- spacing pass -----------------------------------------------------
    private enum Role { None, Operand, Ctrlkw, Binop, Preunop, Postop, Open, Openbrace, Close, Comma, Dot }

    /// <summary>
    /// After these words, a `(` gets a space, and a following `+` or `-` reads as unary because
    /// `Ctrlkw` is not an operand role.
    /// </summary>
    private static readonly HashSet<string> CONTROL_PAREN_KW =
        new() { "if", "for", "while", "switch", "catch" };

    /// <summary>
    /// Decides from the previous token's role alone. In `a - b` the minus is binary, while after
    /// `(`, `,` or `return` it is unary. `++`/`--` are postfix only after an operand, closer or
    /// another postfix. `*`, `&amp;` and every other operator are always binary here.
    /// </summary>
    private static Role ClassifyOp(string text, Role prev)
    {
        bool prevIsOperand = prev == Role.Operand || prev == Role.Close || prev == Role.Postop;
        if (text == "++" || text == "--")
            return prevIsOperand ? Role.Postop : Role.Preunop;
        if (text.Length == 1 && "+-!~".IndexOf(text[0]) >= 0 && !prevIsOperand)
            return Role.Preunop;
        return Role.Binop;
    }

    /// <summary>
    /// Rebuilds spacing by giving each token a prefix of "" or " ", chosen from its own kind and
    /// the previous token's role. For example, `x=a[i]+foo (1,-2);` becomes `x = a[i] + foo(1,
    /// -2);`.
    /// </summary>
    private static string SpaceTokens(string code)
    {
        var toks = Tokenize(code);
        var sb = new StringBuilder();
        Role prev = Role.None;
        foreach (var t in toks)
        {
            string text = t.Text;
            Role role;
            string pre;
            if (t.Kind == Kind.Ph || t.Kind == Kind.Word || t.Kind == Kind.Num)
            {
                // After "return" and "case" an operator is unary, as after a control keyword.
                role = t.Kind == Kind.Word && (CONTROL_PAREN_KW.Contains(text) || text is "return" or "case") ? Role.Ctrlkw : Role.Operand;
                // An operand gets no space at line start, after an opener, after `.`/`::`, or
                // after a prefix operator such as the `-` in `-2`.
                pre = prev == Role.None || prev == Role.Open || prev == Role.Dot || prev == Role.Preunop ? "" : " ";
            }
            else if (t.Kind == Kind.Op)
            {
                role = ClassifyOp(text, prev);
                // Postfix operators attach to their operand, and prefix ones follow the operand
                // rule. Binary operators are spaced on both sides, except at line start.
                if (role == Role.Postop) pre = "";
                else if (role == Role.Preunop) pre = prev == Role.None || prev == Role.Open || prev == Role.Dot || prev == Role.Preunop ? "" : " ";
                else pre = prev == Role.None ? "" : " ";
            }
            else
            {
                role = text switch
                {
                    "(" or "[" => Role.Open,
                    "{" => Role.Openbrace,
                    ")" or "]" or "}" => Role.Close,
                    "," or ";" => Role.Comma,
                    "." or "::" => Role.Dot,
                    _ => Role.Operand, // "other"
                };
                pre = SpaceBeforePunct(prev, text);
            }
            sb.Append(pre).Append(text);
            prev = role;
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The checks run in order: anything after `.` or `::` attaches, `}` is spaced unless it closes
    /// an empty `{}`, closers and separators attach, and `(` is spaced only after a control
    /// keyword, binary operator, separator or `{`, giving `if (x)` but `foo(x)`.
    /// </summary>
    private static string SpaceBeforePunct(Role prev, string t)
    {
        if (t == "." || t == "::" || prev == Role.Dot) return "";
        if (t == "}")
            return prev == Role.None || prev == Role.Openbrace ? "" : " ";
        if (t == ")" || t == "]" || t == "," || t == ";") return "";
        if (t == "{")
            return prev == Role.None ? "" : " ";
        if (t == "(")
            return (prev == Role.Ctrlkw || prev == Role.Binop || prev == Role.Comma || prev == Role.Openbrace) ? " " : "";
        if (t == "[")
            return (prev == Role.Binop || prev == Role.Comma || prev == Role.Openbrace) ? " " : "";
        return "";
    }

    // ---- brace style up: else / structure heads --------------------------
    private static readonly Regex EndsParen = new(@"\)$");
    /// <summary>
    /// `\b` keeps words such as `redo` from matching `do`.
    /// </summary>
    private static readonly Regex EndsKw = new(@"\b(else|do|struct|enum|class)$");
    private static readonly Regex HasLineComment = new(@"//");

    /// <summary>
    /// Runs on already indented output. A line that is only `{` is appended to the previous line,
    /// which keeps its own indentation, when that line ends in `)` or one of the keywords. Previous
    /// lines containing `//` are skipped so the brace never lands inside a comment.
    /// </summary>
    private static void KrBraceUp(List<string> lines)
    {
        for (int i = 1; i < lines.Count; i++)
        {
            if (lines[i].Trim() != "{") continue;
            var prev = lines[i - 1];
            if (prev.Trim() == "" || HasLineComment.IsMatch(prev)) continue;
            var pt = prev.TrimEnd();
            if (EndsParen.IsMatch(pt) || EndsKw.IsMatch(pt))
            {
                lines[i - 1] = pt + " {";
                lines.RemoveAt(i);
                // Stepping back re-examines the line that moved into slot i after the removal.
                i--;
            }
        }
    }

    // ---- case labels --------------------------------------------------------
    private static readonly Regex CaseLabelRe = new(@"^(case\b|default\b)");
    /// <summary>
    /// Removes the space the spacing pass puts before `:` as a binary operator, so `case 1 :`
    /// becomes `case 1:`; only the first occurrence is replaced.
    /// </summary>
    private static readonly Regex CaseColonRe = new(@"\s+:");
    private static readonly Regex SwitchHeaderRe = new(@"^switch\b");

    // ---- public -----------------------------------------------------------

    public static string Format(string src)
    {
        // CRLF and lone CR are both normalized to LF before splitting.
        var rawLines = src.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        var result = new List<string>();
        bool inBlock = false;
        // Holds one entry per unclosed `{`. An entry is true only for the first `{` on a line that
        // begins with `switch`, so the top entry says whether the current line sits directly in a
        // switch body.
        var openBraces = new List<bool>();
        // Counts consecutive blank lines so that runs collapse to a single blank.
        int blanks = 0;

        foreach (var raw in rawLines)
        {
            string? head = null;
            if (inBlock)
            {
                int close = raw.IndexOf("*/", StringComparison.Ordinal);
                if (close < 0 || raw[(close + 2)..].Trim() == "")
                {
                    result.Add(raw.TrimEnd());
                    if (close >= 0) inBlock = false;
                    blanks = 0;
                    continue;
                }
                // Code after the comment's end is laid out, and its braces counted, like any
                // other line's; the comment's end stays in front of it.
                head = raw[..(close + 2)];
            }
            var m = MaskLine(head == null ? raw : raw[head.Length..]);
            // The comment head is stored at the next free index, so it cannot collide with
            // placeholders `MaskLine` already made.
            if (head != null) { m.Text = PH_OPEN + m.Store.Count.ToString() + PH_CLOSE + " " + m.Text; m.Store.Add(head.Trim()); }
            // A line that is only the opening of a block comment stays verbatim; code before a "/*"
            // is laid out like any other line.
            if (m.OpensBlock && raw.TrimStart().StartsWith("/*")) { result.Add(raw.TrimEnd()); inBlock = true; blanks = 0; continue; }
            inBlock = m.OpensBlock;
            var spaced = m.Text.Trim();
            if (spaced == "")
            {
                blanks++;
                if (blanks <= 1) result.Add("");
                continue;
            }
            blanks = 0;
            // Preprocessor lines get no re-spacing or indentation and do not change brace depth.
            if (spaced.StartsWith("#"))
            {
                result.Add(Restore(spaced, m.Store));
                continue;
            }
            spaced = SpaceTokens(spaced);
            if (CaseLabelRe.IsMatch(spaced)) spaced = CaseColonRe.Replace(spaced, ":", 1);

            // Each leading `}` dedents this line, with a floor of 0. With depth 2, `} else {` goes
            // to level 1.
            int leading = 0;
            foreach (char c in spaced) { if (c == '}') leading++; else break; }
            int depth = openBraces.Count;
            int level = Math.Max(0, depth - leading);
            bool inSwitch = depth > 0 && openBraces[depth - 1];
            bool isCase = CaseLabelRe.IsMatch(spaced);
            // Statements inside a switch body get one extra level to sit under their case labels.
            // Within `switch (x) {` at level 0, `case 1:` lands at level 1, `y = 2;` at level 2
            // and the closing `}` at level 0.
            if (inSwitch && !isCase && spaced.Length > 0 && spaced[0] != '}') level++;

            // Indentation and brace counting both use masked text, so braces inside strings and
            // comments are ignored.
            result.Add(string.Concat(Enumerable.Repeat(INDENT_UNIT, level)) + Restore(spaced, m.Store));

            bool switchHeader = SwitchHeaderRe.IsMatch(spaced);
            bool first = true;
            foreach (char c in spaced)
            {
                if (c == '{')
                {
                    openBraces.Add(switchHeader && first);
                    first = false;
                }
                else if (c == '}' && openBraces.Count > 0)
                {
                    // A surplus `}` with an empty stack is ignored, so depth never goes negative.
                    openBraces.RemoveAt(openBraces.Count - 1);
                }
            }
        }

        // Brace merging runs last, after indentation has been decided with each `{` on its own
        // line.
        KrBraceUp(result);
        while (result.Count > 0 && result[^1] == "") result.RemoveAt(result.Count - 1);
        // Output always ends with exactly one newline, so empty input gives "\n".
        return string.Join("\n", result) + "\n";
    }

    /// <summary>
    /// Each nesting level adds three spaces.
    /// </summary>
    private const string INDENT_UNIT = "   ";

    private sealed class MaskResult
    {
        public string Text = "";
        public List<string> Store = new();
        public bool OpensBlock;
    }
}
