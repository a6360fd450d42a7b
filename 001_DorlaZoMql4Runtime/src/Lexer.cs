/*
 * Converts MQL4 source text into a flat token list that always ends with one Eof token. Tokenize
 * repeatedly calls SkipWhitespaceAndComments, then picks a reader by the first character:
 * ReadIdent for letters or '_', ReadNumber for digits, ReadString for '"', otherwise ReadPunct.
 * The readers share the cursor _pos and the line counter _line, and columns are recomputed from
 * _pos by ColumnAt. Errors throw LexException by default, but in recover mode they are added to
 * Errors and lexing continues. The cursor is never reset, so a second Tokenize call on the same
 * instance yields only Eof.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorlaZo.Mql4Runtime;

/// <summary>
/// Thrown at the first bad input when recovery is off; the message carries a "Line N: " prefix, and
/// Column stays 0 when the caller passes none.
/// </summary>
public class LexException : Exception
{
    public int Line { get; }
    public int Column { get; }
    public LexException(string msg, int line, int column = 0) : base($"Line {line}: {msg}")
    {
        Line = line; Column = column;
    }
}

public class Lexer
{
    private readonly string _src;
    /// <summary>
    /// Index of the next unread character; only the readers and the skip loop advance it.
    /// </summary>
    private int _pos = 0;
    /// <summary>
    /// 1-based; only SkipWhitespaceAndComments raises it, once for each '\n' it consumes.
    /// </summary>
    private int _line = 1;
    private readonly bool _recover;   // lint mode: collect errors and keep going

    public List<CompileError> Errors { get; } = new();

    public Lexer(string src, bool recover = false) { _src = src; _recover = recover; }

    /// <summary>
    /// Returns a 1-based column by counting characters back to the previous '\n'; e.g. in "ab\ncd"
    /// position 4 ('d') scans 'c', stops at '\n' and gives 2. Each call costs the length of the
    /// line so far.
    /// </summary>
    private int ColumnAt(int pos)
    {
        int col = 1;
        for (int i = pos - 1; i >= 0 && _src[i] != '\n'; i--) col++;
        return col;
    }

    public List<Token> Tokenize()
    {
        var toks = new List<Token>();
        while (_pos < _src.Length)
        {
            SkipWhitespaceAndComments();
            // comment-skip may run to EOF and leave _pos == _src.Length — without this check
            // the next _src[_pos] read below indexes past the end (IndexOutOfRange). This is
            // reachable with code that ends in a // or /* */ comment without a trailing newline.
            if (_pos >= _src.Length) break;
            char c = _src[_pos];
            if (char.IsLetter(c) || c == '_') { toks.Add(ReadIdent()); continue; }
            if (char.IsDigit(c)) { toks.Add(ReadNumber()); continue; }
            if (c == '"') { toks.Add(ReadString()); continue; }
            var punct = ReadPunct();
            // ReadPunct returns null only after stepping over an unexpected character in recover
            // mode, so nothing is added for it.
            if (punct.HasValue) toks.Add(punct.Value);
        }
        // Eof's column is the position just past the last character.
        toks.Add(new Token(TokenType.Eof, "", 0, 0, _line, ColumnAt(_pos)));
        return toks;
    }

    private void SkipWhitespaceAndComments()
    {
        while (_pos < _src.Length)
        {
            char c = _src[_pos];
            // '\n' is tested before char.IsWhiteSpace so that it advances the line counter; '\r'
            // and other whitespace are skipped without counting.
            if (c == '\n') { _line++; _pos++; continue; }
            if (char.IsWhiteSpace(c)) { _pos++; continue; }
            // The inner loop stops on the '\n' without consuming it, so the next pass counts that
            // line.
            if (c == '/' && _pos + 1 < _src.Length && _src[_pos + 1] == '/')
            {
                while (_pos < _src.Length && _src[_pos] != '\n') _pos++;
                continue;
            }
            if (c == '/' && _pos + 1 < _src.Length && _src[_pos + 1] == '*')
            {
                _pos += 2;
                while (_pos + 1 < _src.Length && !(_src[_pos] == '*' && _src[_pos + 1] == '/'))
                {
                    if (_src[_pos] == '\n') _line++;
                    _pos++;
                }
                _pos = Math.Min(_pos + 2, _src.Length);
                continue;
            }
            // Preprocessor directive — '#' to end of line (optional whitespace can appear
            // between '#' and the keyword in MQL4, e.g. "# property"). Examples we must
            // accept: `#property strict`, `#import "user32.dll"`, `#include <...>`,
            // `#define NAME value`, `#ifdef X`, `#endif`. Stripped entirely from the token
            // stream.
            if (c == '#')
            {
                while (_pos < _src.Length && _src[_pos] != '\n') _pos++;
                continue;
            }
            // Any other character, including a '/' not followed by '/' or '*', ends skipping so
            // ReadPunct can lex it as Slash or SlashAssign.
            break;
        }
    }

    private Token ReadIdent()
    {
        int start = _pos;
        // char.IsLetter accepts any Unicode letter, so identifiers are not limited to ASCII.
        int col = ColumnAt(start);
        while (_pos < _src.Length && (char.IsLetterOrDigit(_src[_pos]) || _src[_pos] == '_')) _pos++;
        string id = _src[start.._pos];
        // Keyword lookup is case-sensitive, so "Int" or "null" stay Ident.
        if (Keywords.TryGetValue(id, out var kw)) return new Token(kw, id, 0, 0, _line, col);
        return new Token(TokenType.Ident, id, 0, 0, _line, col);
    }

    private Token ReadNumber()
    {
        int start = _pos;
        int col = ColumnAt(start);
        // Only decimal digits are read: ".5" never reaches here and lexes as Dot then Int 5, and
        // "0x1F" lexes as Int 0 then Ident "x1F".
        bool isDouble = false;
        while (_pos < _src.Length && char.IsDigit(_src[_pos])) _pos++;
        // Example "2.5e-3": the digit "2", the '.', "5", then 'e', '-' and "3" are consumed,
        // isDouble is set and dv becomes 0.0025. A bare "7." is also a double.
        if (_pos < _src.Length && _src[_pos] == '.')
        {
            isDouble = true;
            _pos++;
            while (_pos < _src.Length && char.IsDigit(_src[_pos])) _pos++;
        }
        // Exponent (1e-3, 1E+10, 2e5)
        if (_pos < _src.Length && (_src[_pos] == 'e' || _src[_pos] == 'E'))
        {
            isDouble = true;
            _pos++;
            if (_pos < _src.Length && (_src[_pos] == '+' || _src[_pos] == '-')) _pos++;
            while (_pos < _src.Length && char.IsDigit(_src[_pos])) _pos++;
        }
        string lit = _src[start.._pos];
        // InvariantCulture keeps '.' as the decimal point whatever the host culture, so "1.5"
        // parses to 1.5 everywhere. "1e" with no exponent digits, or an int above int.MaxValue
        // such as "3000000000", is an error like an unexpected char, and lexes as 0 in recover mode.
        double dv = 0;
        int iv = 0;
        if (isDouble ? !double.TryParse(lit, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dv)
                     : !int.TryParse(lit, out iv))
        {
            if (!_recover) throw new LexException($"Invalid number '{lit}'", _line, col);
            Errors.Add(new CompileError(_line, col, $"Invalid number '{lit}'", "error"));
        }
        // After a failed parse in recover mode the token keeps its full literal text with a zero
        // value, so lexing can go on past it.
        if (isDouble) return new Token(TokenType.Double, lit, dv, 0, _line, col);
        return new Token(TokenType.Int, lit, 0, iv, _line, col);
    }

    private Token ReadString()
    {
        // The column is that of the opening quote; the token text is the decoded contents without
        // the quotes.
        int col = ColumnAt(_pos);
        _pos++; // open quote
        var sb = new StringBuilder();
        while (_pos < _src.Length && _src[_pos] != '"')
        {
            // A backslash as the very last character fails this test and is kept literally, after
            // which the string is reported unterminated.
            if (_src[_pos] == '\\' && _pos + 1 < _src.Length)
            {
                _pos++;
                char esc = _src[_pos++];
                // Unknown escapes keep the escaped character, so "\q" yields 'q' and "\'" yields a
                // single quote.
                sb.Append(esc switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    '\\' => '\\',
                    '"' => '"',
                    _ => esc,
                });
            }
            else sb.Append(_src[_pos++]);
        }
        // The end was reached without a closing quote; in recover mode the text read so far is
        // still returned as a String token.
        if (_pos >= _src.Length)
        {
            if (!_recover) throw new LexException("Unterminated string", _line, col);
            Errors.Add(new CompileError(_line, col, "Unterminated string", "error"));
            return new Token(TokenType.String, sb.ToString(), 0, 0, _line, col);
        }
        _pos++; // close
        return new Token(TokenType.String, sb.ToString(), 0, 0, _line, col);
    }

    /// <summary>
    /// Maps reserved words to their token types; any word not listed lexes as Ident.
    /// </summary>
    private static readonly Dictionary<string, TokenType> Keywords = new()
    {
        ["int"] = TokenType.Kw_int,
        ["double"] = TokenType.Kw_double,
        ["string"] = TokenType.Kw_string,
        ["bool"] = TokenType.Kw_bool,
        ["void"] = TokenType.Kw_void,
        ["datetime"] = TokenType.Kw_datetime,
        ["color"] = TokenType.Kw_color,
        ["if"] = TokenType.Kw_if,
        ["else"] = TokenType.Kw_else,
        ["while"] = TokenType.Kw_while,
        ["for"] = TokenType.Kw_for,
        ["return"] = TokenType.Kw_return,
        ["break"] = TokenType.Kw_break,
        ["continue"] = TokenType.Kw_continue,
        ["true"] = TokenType.Kw_true,
        ["false"] = TokenType.Kw_false,
        ["NULL"] = TokenType.Kw_NULL,
        ["extern"] = TokenType.Kw_extern,
        ["static"] = TokenType.Kw_static,
        ["input"] = TokenType.Kw_input,
        ["const"] = TokenType.Kw_const,
        ["struct"] = TokenType.Kw_struct,
        // MQL4 enum declarations (`enum MODE { A, B, C };`). Without this a file carrying
        // `enum` would lex as an ordinary Ident.
        ["enum"] = TokenType.Kw_enum,
    };

    private Token? ReadPunct()
    {
        int col = ColumnAt(_pos);
        char c = _src[_pos];
        // n is '\0' at the end of input, so no two-character form can match there.
        char n = _pos + 1 < _src.Length ? _src[_pos + 1] : '\0';
        // Each case tries its two-character operators before the single character; there are no
        // three-character forms, so "<<=" lexes as ShiftL then Assign, and "^=" as Caret then
        // Assign.
        switch (c)
        {
            case '{': _pos++; return Tok(TokenType.LBrace, c, col);
            case '}': _pos++; return Tok(TokenType.RBrace, c, col);
            case '(': _pos++; return Tok(TokenType.LParen, c, col);
            case ')': _pos++; return Tok(TokenType.RParen, c, col);
            case '[': _pos++; return Tok(TokenType.LBracket, c, col);
            case ']': _pos++; return Tok(TokenType.RBracket, c, col);
            case ';': _pos++; return Tok(TokenType.Semi, c, col);
            case ',': _pos++; return Tok(TokenType.Comma, c, col);
            case '.': _pos++; return Tok(TokenType.Dot, c, col);
            case '?': _pos++; return Tok(TokenType.Question, c, col);
            case ':': _pos++; return Tok(TokenType.Colon, c, col);
            case '+':
                if (n == '+') { _pos += 2; return Tok(TokenType.Inc, "++", col); }
                if (n == '=') { _pos += 2; return Tok(TokenType.PlusAssign, "+=", col); }
                _pos++; return Tok(TokenType.Plus, c, col);
            case '-':
                if (n == '-') { _pos += 2; return Tok(TokenType.Dec, "--", col); }
                if (n == '=') { _pos += 2; return Tok(TokenType.MinusAssign, "-=", col); }
                _pos++; return Tok(TokenType.Minus, c, col);
            case '*':
                if (n == '=') { _pos += 2; return Tok(TokenType.StarAssign, "*=", col); }
                _pos++; return Tok(TokenType.Star, c, col);
            case '/':
                if (n == '=') { _pos += 2; return Tok(TokenType.SlashAssign, "/=", col); }
                _pos++; return Tok(TokenType.Slash, c, col);
            case '%':
                if (n == '=') { _pos += 2; return Tok(TokenType.PercentAssign, "%=", col); }
                _pos++; return Tok(TokenType.Percent, c, col);
            case '=':
                if (n == '=') { _pos += 2; return Tok(TokenType.Eq, "==", col); }
                _pos++; return Tok(TokenType.Assign, c, col);
            case '!':
                if (n == '=') { _pos += 2; return Tok(TokenType.Neq, "!=", col); }
                _pos++; return Tok(TokenType.Bang, c, col);
            case '<':
                if (n == '=') { _pos += 2; return Tok(TokenType.Le, "<=", col); }
                if (n == '<') { _pos += 2; return Tok(TokenType.ShiftL, "<<", col); }
                _pos++; return Tok(TokenType.Lt, c, col);
            case '>':
                if (n == '=') { _pos += 2; return Tok(TokenType.Ge, ">=", col); }
                if (n == '>') { _pos += 2; return Tok(TokenType.ShiftR, ">>", col); }
                _pos++; return Tok(TokenType.Gt, c, col);
            case '&':
                if (n == '&') { _pos += 2; return Tok(TokenType.AndAnd, "&&", col); }
                _pos++; return Tok(TokenType.Amp, c, col);
            case '|':
                if (n == '|') { _pos += 2; return Tok(TokenType.OrOr, "||", col); }
                _pos++; return Tok(TokenType.Pipe, c, col);
            case '^': _pos++; return Tok(TokenType.Caret, c, col);
            case '~': _pos++; return Tok(TokenType.Tilde, c, col);
            // In recover mode the unknown character is recorded and stepped over, and it yields no
            // token.
            default:
                if (!_recover) throw new LexException($"Unexpected char '{c}'", _line, col);
                Errors.Add(new CompileError(_line, col, $"Unexpected char '{c}'", "error"));
                _pos++;
                return null;
        }
    }

    /// <summary>
    /// The char overload serves single symbols and the string overload two-character operators, so
    /// each token keeps its text as written.
    /// </summary>
    private Token Tok(TokenType t, char c, int col) => new(t, c.ToString(), 0, 0, _line, col);
    private Token Tok(TokenType t, string s, int col) => new(t, s, 0, 0, _line, col);
}
