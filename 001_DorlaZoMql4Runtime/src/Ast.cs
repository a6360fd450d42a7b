/*
 * Defines immutable syntax-tree records for a parsed program, with each node carrying the source
 * line it came from. A ProgramNode holds the top-level function, variable, enum and struct
 * declarations, and statements nest through BlockStmt bodies.
 */
using System.Collections.Generic;

namespace DorlaZo.Mql4Runtime;

public abstract record AstNode(int Line);

public record ProgramNode(List<AstNode> Decls, int Line) : AstNode(Line);

public record FuncDecl(string Name, string ReturnType, List<Param> Params, BlockStmt Body, int Line) : AstNode(Line);

/// <summary>
/// Line sits before IsArray and ArraySize here, so positional construction must pass the line
/// fifth.
/// </summary>
public record VarDecl(string Name, string Type, ExprNode? Init, bool IsExtern, int Line, bool IsArray, ExprNode? ArraySize) : AstNode(Line);

public record EnumMemberDef(string Name, ExprNode? Value);

public record EnumDecl(string Name, List<EnumMemberDef> Members, int Line) : AstNode(Line);

public record StructFieldDef(string Type, string Name);

public record StructDecl(string Name, List<StructFieldDef> Fields, int Line) : AstNode(Line);

public abstract record StmtNode(int Line) : AstNode(Line);

/// <summary>
/// Record equality compares Stmts by list reference, not by contents, and a with-copy shares that
/// same list.
/// </summary>
public record BlockStmt(List<StmtNode> Stmts, int Line) : StmtNode(Line);

/// <summary>
/// Has no line of its own; the enclosing VarDeclStmt keeps one Type and Line for all its
/// declarators.
/// </summary>
public record LocalVar(string Name, ExprNode? Init, bool IsArray, ExprNode? ArraySize);

public record VarDeclStmt(string Type, List<LocalVar> Decls, int Line) : StmtNode(Line);

public record ExprStmt(ExprNode Expr, int Line) : StmtNode(Line);

/// <summary>
/// Else is null when the statement has no else branch.
/// </summary>
public record IfStmt(ExprNode Cond, StmtNode Then, StmtNode? Else, int Line) : StmtNode(Line);

public record WhileStmt(ExprNode Cond, StmtNode Body, int Line) : StmtNode(Line);

/// <summary>
/// Init is a statement rather than an expression, so it can hold a variable declaration. Init, Cond
/// and Post are nullable, so each can be absent.
/// </summary>
public record ForStmt(StmtNode? Init, ExprNode? Cond, ExprNode? Post, StmtNode Body, int Line) : StmtNode(Line);

public record ReturnStmt(ExprNode? Value, int Line) : StmtNode(Line);

public record BreakStmt(int Line) : StmtNode(Line);

public record ContinueStmt(int Line) : StmtNode(Line);
