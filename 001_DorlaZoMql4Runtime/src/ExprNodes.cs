/*
 * Defines the concrete expression tree records; each takes its own Line argument and hands it to
 * the ExprNode base, so every node reports where it appeared.
 */
using System;
using System.Collections.Generic;

namespace DorlaZo.Mql4Runtime
{
    /// <summary>Assignment like x = expr, x += expr.</summary>
    public record AssignExpr(ExprNode Target, string Op, ExprNode Value, int Line) : ExprNode(Line);

    /// <summary>
    /// Op keeps the operator as plain text; nothing here restricts which operators are allowed.
    /// </summary>
    public record BinaryExpr(ExprNode Left, string Op, ExprNode Right, int Line) : ExprNode(Line);

    /// <summary>
    /// Prefix separates forms such as ++x from x++, which share the same Op string.
    /// </summary>
    public record UnaryExpr(string Op, ExprNode Operand, bool Prefix, int Line) : ExprNode(Line);

    /// <summary>cond ? then : else.</summary>
    public record TernaryExpr(ExprNode Cond, ExprNode Then, ExprNode Else, int Line) : ExprNode(Line);

    /// <summary>
    /// Callee is a bare name string, so a call always targets a named function rather than a
    /// computed expression.
    /// </summary>
    public record CallExpr(string Callee, List<ExprNode> Args, int Line) : ExprNode(Line);

    public record IndexExpr(ExprNode Target, ExprNode Index, int Line) : ExprNode(Line);

    public record MemberExpr(ExprNode Target, string Field, int Line) : ExprNode(Line);

    public record Ident(string Name, int Line) : ExprNode(Line);

    public record IntLit(int Value, int Line) : ExprNode(Line);

    public record DoubleLit(double Value, int Line) : ExprNode(Line);

    public record StringLit(string Value, int Line) : ExprNode(Line);

    public record BoolLit(bool Value, int Line) : ExprNode(Line);

    public record NullLit(int Line) : ExprNode(Line);
}
