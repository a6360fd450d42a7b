/*
 * Enumerates the token kinds a lexer produces for an MQL4-style language: literal and identifier
 * kinds, reserved words, punctuation and operators, and an end-of-input marker.
 */
using System;

namespace DorlaZo.Mql4Runtime
{
    public enum TokenType
    {
        // literals
        Int, Double, String, Ident,
        // keywords
        Kw_int, Kw_double, Kw_string, Kw_bool, Kw_void, Kw_datetime, Kw_color,
        Kw_if, Kw_else, Kw_while, Kw_for, Kw_return, Kw_break, Kw_continue, Kw_true, Kw_false, Kw_NULL,
        Kw_extern, Kw_static, Kw_input, Kw_const, Kw_struct, Kw_enum,
        // symbols
        LBrace, RBrace, LParen, RParen, LBracket, RBracket, Semi, Comma, Dot, Question, Colon,
        /// <summary>
        /// Compound assignments are single tokens, separate from Assign and the plain arithmetic
        /// operators.
        /// </summary>
        Assign, PlusAssign, MinusAssign, StarAssign, SlashAssign, PercentAssign,
        Plus, Minus, Star, Slash, Percent,
        Eq, Neq, Lt, Gt, Le, Ge,
        AndAnd, OrOr, Bang,
        Amp, Pipe, Caret, Tilde, ShiftL, ShiftR,
        Inc, Dec,
        /// <summary>
        /// Eof marks the end of input once the source is consumed.
        /// </summary>
        Eof
    }
}
