using System.Collections.Generic;

namespace DorlaZo.Desktop.EA.Mql4;

public abstract record StmtNode(int Line) : AstNode(Line);

/// <summary>
/// Record equality compares Stmts by list reference, not by contents, and a with-copy shares that
/// same list.
/// </summary>
public record BlockStmt(List<StmtNode> Stmts, int Line) : StmtNode(Line);

public record VarDeclStmt(string Type, List<(string Name, ExprNode? Expr)> Decls, int Line) : StmtNode(Line);

public record ExprStmt(ExprNode Expr, int Line) : StmtNode(Line);

public record IfStmt(ExprNode Cond, StmtNode Then, StmtNode? Else, int Line) : StmtNode(Line);

public record WhileStmt(ExprNode Cond, StmtNode Body, int Line) : StmtNode(Line);

public record ForStmt(StmtNode? Init, ExprNode? Cond, ExprNode? Post, StmtNode Body, int Line) : StmtNode(Line);
