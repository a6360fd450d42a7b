/*
 * Turns a token list into a syntax tree of declarations, statements and expressions by recursive
 * descent, with one method per grammar level. ParseProgram drives ParseTopDecl, which returns one
 * declaration and leaves any extra comma-separated globals in a shared list that ParseProgram
 * appends right after it. Struct and enum names are recorded as their declarations are parsed, so
 * later code can use them as types. Errors throw ParseException; in recovery mode ParseProgram
 * records them in Errors and skips ahead to resume at the next declaration.
 */
namespace DorlaZo.Mql4Runtime;

public class Parser
{
    /// <summary>
    /// Read by index, and loops stop on an Eof token, so the list must end with one; peeking past
    /// the end throws from the list indexer.
    /// </summary>
    private readonly List<Token> _toks;
    /// <summary>
    /// Index of the current token; only Advance moves it, and ParseProgram compares it before and
    /// after a failed declaration to detect lack of progress.
    /// </summary>
    private int _i;
    /// <summary>
    /// When true, ParseProgram catches ParseException per top-level declaration instead of letting
    /// it escape to the caller.
    /// </summary>
    private readonly bool _recover;
    /// <summary>
    /// Extra names of a global multi-variable declaration; cleared at the start of each
    /// ParseTopDecl so it only holds those of the last one.
    /// </summary>
    private readonly List<VarDecl> _moreDecls = new();

    /// <summary>
    /// Filled only in recovery mode, one entry per failed top-level declaration, with the
    /// exception's position and raw message at severity error.
    /// </summary>
    public List<CompileError> Errors { get; } = new();

    public Parser(List<Token> toks, bool recover = false)
    {
        _toks = toks;
        _recover = recover;
    }

    /// <summary>
    /// Looks ahead o tokens without consuming; ParseReturn uses o = 1 to see the token after '('.
    /// </summary>
    private Token Peek(int o = 0) => _toks[_i + o];
    private Token Advance() => _toks[_i++];
    private bool Check(TokenType t) => Peek().Type == t;
    /// <summary>
    /// Consumes the token only when it has the given type, so callers use it for optional syntax.
    /// </summary>
    private bool Match(TokenType t)
    {
        if (Check(t)) { Advance(); return true; }
        return false;
    }
    /// <summary>
    /// For required syntax: if the current token is '}' and what is ";", the message reads expected
    /// ;, got '}' with that token's line and column; otherwise the token is consumed and returned.
    /// </summary>
    private Token Expect(TokenType t, string what)
    {
        if (!Check(t)) throw new ParseException($"expected {what}, got '{Peek().Text}'", Peek().Line, Peek().Column);
        return Advance();
    }

    /// <summary>
    /// Built-in type keywords; IsTypeStart also accepts identifiers naming declared structs or
    /// enums.
    /// </summary>
    private static readonly HashSet<TokenType> TypeKws = new()
    {
        TokenType.Kw_int, TokenType.Kw_double, TokenType.Kw_string,
        TokenType.Kw_bool, TokenType.Kw_void, TokenType.Kw_datetime, TokenType.Kw_color
    };

    /// <summary>
    /// Filled by ParseStructDecl and ParseEnumDecl as declarations are met, so a name counts as a
    /// type only after its declaration in token order.
    /// </summary>
    private readonly HashSet<string> _structTypes = new();
    private readonly HashSet<string> _enumTypes = new();

    /// <summary>
    /// Decides whether a declaration or statement begins with a type; an unknown identifier starts
    /// an expression instead, so Foo x; before struct Foo is declared parses Foo as an expression
    /// and then fails at x.
    /// </summary>
    private bool IsTypeStart()
    {
        var tk = Peek();
        if (TypeKws.Contains(tk.Type)) return true;
        return tk.Type == TokenType.Ident && (_structTypes.Contains(tk.Text) || _enumTypes.Contains(tk.Text));
    }

    public ProgramNode ParseProgram()
    {
        var decls = new List<AstNode>();
        // The line of the first token becomes the program node's line.
        int line = Peek().Line;
        while (!Check(TokenType.Eof))
        {
            // Without recovery the first ParseException escapes and no partial program is
            // returned.
            if (!_recover)
            {
                decls.Add(ParseTopDecl());
                // Extra names follow the first, keeping source order: int a, b, c; yields VarDecls
                // a, b, c.
                decls.AddRange(_moreDecls);
                continue;
            }
            // Position before the attempt, used to force progress if the declaration failed on its
            // first token.
            int before = _i;
            try
            {
                decls.Add(ParseTopDecl());
                decls.AddRange(_moreDecls);
            }
            catch (ParseException pe)
            {
                // Declarations parsed before the error are kept; the failed one adds nothing, and
                // its pending extra names are dropped because the catch never appends them.
                Errors.Add(new CompileError(pe.Line, pe.Column, pe.RawMessage, "error"));
                // Skipping one token when nothing was consumed keeps the loop from retrying the
                // same token forever.
                if (_i == before) Advance();
                SynchronizeTopLevel();
            }
        }
        return new ProgramNode(decls, line);
    }

    /// <summary>Skip to next ';', '}', or next top-level decl keyword.</summary>
    private void SynchronizeTopLevel()
    {
        while (!Check(TokenType.Eof))
        {
            var t = Peek().Type;
            // A ';' or '}' ends the broken construct, so it is consumed and parsing resumes after
            // it.
            if (t == TokenType.Semi || t == TokenType.RBrace)
            {
                Advance();
                return;
            }
            // Declaration keywords are left in place so the next ParseTopDecl starts on them.
            if (t is TokenType.Kw_extern or TokenType.Kw_input or
                TokenType.Kw_static or TokenType.Kw_const or
                TokenType.Kw_struct or TokenType.Kw_enum or
                TokenType.Kw_int or TokenType.Kw_double or TokenType.Kw_string or
                TokenType.Kw_bool or TokenType.Kw_void or TokenType.Kw_datetime or TokenType.Kw_color)
                return;
            Advance();
        }
    }

    /// <summary>
    /// Parses one global: enum, struct, function definition or variable list. extern or input sets
    /// IsExtern; static and const are accepted but not recorded. After type and name, '(' selects a
    /// function and anything else a variable.
    /// </summary>
    private AstNode ParseTopDecl()
    {
        // Cleared first so extras from the previous declaration are not appended again.
        _moreDecls.Clear();
        if (Check(TokenType.Kw_enum)) return ParseEnumDecl();
        if (Check(TokenType.Kw_struct)) return ParseStructDecl();

        // Only one of extern or input is taken; the second Match runs only when extern is absent.
        bool isExtern = Match(TokenType.Kw_extern) || Match(TokenType.Kw_input);
        Match(TokenType.Kw_static);
        Match(TokenType.Kw_const);
        if (!IsTypeStart()) throw new ParseException($"expected type, got '{Peek().Text}'", Peek().Line, Peek().Column);
        var typeTok = Advance();
        var name = Expect(TokenType.Ident, "identifier").Text;
        int line = typeTok.Line;

        // function?
        if (Check(TokenType.LParen))
        {
            Advance();
            var parms = new List<Param>();
            if (!Check(TokenType.RParen))
            {
                do
                {
                    // Each parameter is optional const, type, optional '&', name, optional empty
                    // brackets and optional default; only the name and type text are kept, so
                    // reference, array and default information are dropped.
                    Match(TokenType.Kw_const);
                    if (!IsTypeStart()) throw new ParseException("expected param type", Peek().Line, Peek().Column);
                    var pt = Advance().Text;
                    Match(TokenType.Amp);
                    var pn = Expect(TokenType.Ident, "param name").Text;
                    // optional array []
                    Match(TokenType.LBracket);
                    Match(TokenType.RBracket);
                    if (Match(TokenType.Assign)) ParseTernary(); // default value (ignored)
                    parms.Add(new Param(pn, pt));
                } while (Match(TokenType.Comma));
            }
            Expect(TokenType.RParen, ")");
            // A function must have a body; a prototype ending in ';' fails at ParseBlock's '{'.
            var body = ParseBlock();
            return new FuncDecl(name, typeTok.Text, parms, body, line);
        }

        // variable(s)
        bool isArray = false;
        ExprNode? arrSize = null;
        // Each bracket pair marks an array; with several dimensions arrSize keeps the last
        // non-empty size, so x[3][4] keeps 4 and x[] leaves it null.
        while (Check(TokenType.LBracket))
        {
            Advance();
            isArray = true;
            if (!Check(TokenType.RBracket)) arrSize = ParseTernary();
            Expect(TokenType.RBracket, "]");
        }
        ExprNode? init = null;
        // Initializers are parsed at ternary level, so a comma ends them and starts the next name.
        if (Match(TokenType.Assign)) init = ParseTernary();
        // multi-var: type a, b; the names after the first are handed to ParseProgram
        while (Match(TokenType.Comma))
        {
            var more = Expect(TokenType.Ident, "identifier").Text;
            ExprNode? moreInit = Match(TokenType.Assign) ? ParseTernary() : null;
            // Extra names share the type, extern flag and line of the first, and are never arrays
            // since no brackets are parsed after them.
            _moreDecls.Add(new VarDecl(more, typeTok.Text, moreInit, IsExtern: isExtern, Line: line, IsArray: false, ArraySize: null));
        }
        Expect(TokenType.Semi, ";");
        return new VarDecl(name, typeTok.Text, init, IsExtern: isExtern, Line: line, IsArray: isArray, ArraySize: arrSize);
    }

    /// <summary>
    /// Parses enum [Name] { A, B = expr, ... } with an optional trailing comma and ';'. An
    /// anonymous enum gets an empty name and is not registered as a type. Values stay unevaluated
    /// expressions, and members without one get null.
    /// </summary>
    private EnumDecl ParseEnumDecl()
    {
        int line = Advance().Line; // enum
        var name = Check(TokenType.Ident) ? Advance().Text : "";
        if (name.Length > 0) _enumTypes.Add(name);
        Expect(TokenType.LBrace, "{");
        var members = new List<EnumMemberDef>();
        while (!Check(TokenType.RBrace) && !Check(TokenType.Eof))
        {
            var memberName = Expect(TokenType.Ident, "enum member").Text;
            ExprNode? value = null;
            if (Match(TokenType.Assign)) value = ParseTernary();
            members.Add(new EnumMemberDef(memberName, value));
            // Without a comma the list must end at '}'; a comma right before '}' is allowed
            // because the loop test stops there.
            if (!Match(TokenType.Comma)) break;
        }
        Expect(TokenType.RBrace, "}");
        Match(TokenType.Semi);
        return new EnumDecl(name, members, line);
    }

    /// <summary>
    /// Parses struct Name { type a, b[expr]; ... } and registers Name as a type before its fields,
    /// so a field can use it. Field array sizes are parsed for syntax only and not stored; each
    /// name becomes its own field with the shared type text.
    /// </summary>
    private StructDecl ParseStructDecl()
    {
        int line = Advance().Line; // struct
        var name = Expect(TokenType.Ident, "struct name").Text;
        _structTypes.Add(name);
        Expect(TokenType.LBrace, "{");
        var fields = new List<StructFieldDef>();
        while (!Check(TokenType.RBrace) && !Check(TokenType.Eof))
        {
            Match(TokenType.Kw_const);
            if (!IsTypeStart()) throw new ParseException($"expected field type, got '{Peek().Text}'", Peek().Line, Peek().Column);
            var ft = Advance().Text;
            do
            {
                var fn = Expect(TokenType.Ident, "field name").Text;
                while (Match(TokenType.LBracket))
                {
                    if (!Check(TokenType.RBracket)) ParseTernary();
                    Expect(TokenType.RBracket, "]");
                }
                fields.Add(new StructFieldDef(ft, fn));
            } while (Match(TokenType.Comma));
            Expect(TokenType.Semi, ";");
        }
        Expect(TokenType.RBrace, "}");
        Match(TokenType.Semi);
        return new StructDecl(name, fields, line);
    }

    /// <summary>
    /// The block takes the line of its '{'. Statements are read until '}', and reaching Eof instead
    /// makes the final Expect throw.
    /// </summary>
    private BlockStmt ParseBlock()
    {
        int line = Peek().Line;
        Expect(TokenType.LBrace, "{");
        var stmts = new List<StmtNode>();
        while (!Check(TokenType.RBrace) && !Check(TokenType.Eof)) stmts.Add(ParseStmt());
        Expect(TokenType.RBrace, "}");
        return new BlockStmt(stmts, line);
    }

    /// <summary>
    /// Chooses by the first token; anything that is neither a keyword statement nor a typed
    /// declaration is an expression statement ending in ';', such as x = 1; or Print(x);.
    /// </summary>
    private StmtNode ParseStmt()
    {
        var t = Peek();
        if (t.Type == TokenType.LBrace) return ParseBlock();
        if (t.Type == TokenType.Kw_if) return ParseIf();
        if (t.Type == TokenType.Kw_while) return ParseWhile();
        if (t.Type == TokenType.Kw_for) return ParseFor();
        if (t.Type == TokenType.Kw_return) return ParseReturn();
        // Nesting inside a loop is not checked here for break or continue.
        if (t.Type == TokenType.Kw_break) { Advance(); Expect(TokenType.Semi, ";"); return new BreakStmt(t.Line); }
        if (t.Type == TokenType.Kw_continue) { Advance(); Expect(TokenType.Semi, ";"); return new ContinueStmt(t.Line); }

        if (IsTypeStart())
        {
            // local decl
            return ParseLocalVarDecl();
        }

        var expr = ParseExpr();
        Expect(TokenType.Semi, ";");
        return new ExprStmt(expr, t.Line);
    }

    /// <summary>
    /// Reads the type, then one or more names with optional dimensions and initializers, and
    /// consumes the ';' itself, which is why ParseFor expects none after it. Unlike globals, every
    /// name carries its own array flag and size.
    /// </summary>
    private StmtNode ParseLocalVarDecl()
    {
        var typeTok = Advance();
        var decls = new List<LocalVar>();
        do
        {
            var name = Expect(TokenType.Ident, "identifier").Text;
            bool isArray = false;
            ExprNode? arrSize = null;
            while (Match(TokenType.LBracket))
            {
                isArray = true;
                if (!Check(TokenType.RBracket)) arrSize = ParseTernary();
                Expect(TokenType.RBracket, "]");
            }
            ExprNode? init = null;
            if (Match(TokenType.Assign)) init = ParseTernary();
            decls.Add(new LocalVar(name, init, isArray, arrSize));
        } while (Match(TokenType.Comma));
        Expect(TokenType.Semi, ";");
        return new VarDeclStmt(typeTok.Text, decls, typeTok.Line);
    }

    /// <summary>
    /// else binds to the nearest if because the inner ParseStmt takes it first: in if (a) if (b) x;
    /// else y; the else belongs to if (b).
    /// </summary>
    private IfStmt ParseIf()
    {
        int line = Advance().Line; // if
        Expect(TokenType.LParen, "(");
        var c = ParseExpr();
        Expect(TokenType.RParen, ")");
        var th = ParseStmt();
        StmtNode? el = null;
        if (Match(TokenType.Kw_else)) el = ParseStmt();
        return new IfStmt(c, th, el, line);
    }

    private WhileStmt ParseWhile()
    {
        int line = Advance().Line;
        Expect(TokenType.LParen, "(");
        var c = ParseExpr();
        Expect(TokenType.RParen, ")");
        var body = ParseStmt();
        return new WhileStmt(c, body, line);
    }

    /// <summary>
    /// Each of the three header parts may be empty, so for(;;) gives null init, cond and inc.
    /// </summary>
    private ForStmt ParseFor()
    {
        int line = Advance().Line;
        Expect(TokenType.LParen, "(");
        StmtNode? init = null;
        // A declaration init consumes its own ';', an expression init needs one here, and an empty
        // init just skips the ';'.
        if (!Check(TokenType.Semi))
        {
            if (IsTypeStart()) init = ParseLocalVarDecl();
            else { init = new ExprStmt(ParseExpr(), Peek().Line); Expect(TokenType.Semi, ";"); }
        }
        else Advance();
        // Condition and increment use ParseExpr, so assignments such as i += 2 are allowed there.
        var cond = Check(TokenType.Semi) ? null : ParseExpr();
        Expect(TokenType.Semi, ";");
        var inc = Check(TokenType.RParen) ? null : ParseExpr();
        Expect(TokenType.RParen, ")");
        var body = ParseStmt();
        return new ForStmt(init, cond, inc, body, line);
    }

    private ReturnStmt ParseReturn()
    {
        int line = Advance().Line;
        ExprNode? v = null;
        if (!Check(TokenType.Semi))
        {
            // "return(x);" and "return x;" give the same node, and "return (a) * b;" parses whole.
            // "return();" gives a null value, the same as "return;".
            if (Check(TokenType.LParen) && Peek(1).Type == TokenType.RParen) { Advance(); Advance(); }
            else v = ParseTernary();
        }
        Expect(TokenType.Semi, ";");
        return new ReturnStmt(v, line);
    }

    // Expressions
    private ExprNode ParseExpr() => ParseAssign();

    /// <summary>
    /// Assignment is lowest precedence and right-associative: a = b = 3 parses as a = (b = 3)
    /// because the right side recurses into ParseAssign. The target is any ternary-level
    /// expression, and no check that it is assignable happens here.
    /// </summary>
    private ExprNode ParseAssign()
    {
        var left = ParseTernary();
        var t = Peek().Type;
        if (t is TokenType.Assign or TokenType.PlusAssign or TokenType.MinusAssign or
            TokenType.StarAssign or TokenType.SlashAssign or TokenType.PercentAssign)
        {
            var op = Advance().Text;
            var right = ParseAssign();
            return new AssignExpr(left, op, right, left.Line);
        }
        return left;
    }

    /// <summary>
    /// Both branches recurse into ParseTernary, so a ? 1 : b ? 2 : 3 nests as a ? 1 : (b ? 2 : 3),
    /// and an unparenthesized assignment inside a branch fails at the Colon check.
    /// </summary>
    private ExprNode ParseTernary()
    {
        var c = ParseLogicalOr();
        if (Match(TokenType.Question))
        {
            var th = ParseTernary();
            Expect(TokenType.Colon, ":");
            var el = ParseTernary();
            return new TernaryExpr(c, th, el, c.Line);
        }
        return c;
    }

    /// <summary>
    /// Precedence runs from loosest to tightest: ||, &amp;&amp;, |, ^, &amp;, equality, comparison,
    /// shift, additive, multiplicative, then unary; each level calls the next for its operands.
    /// </summary>
    private ExprNode ParseLogicalOr() => ParseLeftAssoc(ParseLogicalAnd, TokenType.OrOr);
    private ExprNode ParseLogicalAnd() => ParseLeftAssoc(ParseBitwiseOr, TokenType.AndAnd);
    private ExprNode ParseBitwiseOr() => ParseLeftAssoc(ParseBitwiseXor, TokenType.Pipe);
    private ExprNode ParseBitwiseXor() => ParseLeftAssoc(ParseBitwiseAnd, TokenType.Caret);
    private ExprNode ParseBitwiseAnd() => ParseLeftAssoc(ParseEquality, TokenType.Amp);
    private ExprNode ParseEquality() => ParseLeftAssoc(ParseCompare, TokenType.Eq, TokenType.Neq);
    private ExprNode ParseCompare() => ParseLeftAssoc(ParseShift, TokenType.Lt, TokenType.Gt, TokenType.Le, TokenType.Ge);
    private ExprNode ParseShift() => ParseLeftAssoc(ParseAdd, TokenType.ShiftL, TokenType.ShiftR);
    private ExprNode ParseAdd() => ParseLeftAssoc(ParseMul, TokenType.Plus, TokenType.Minus);
    private ExprNode ParseMul() => ParseLeftAssoc(ParseUnary, TokenType.Star, TokenType.Slash, TokenType.Percent);

    /// <summary>
    /// Folds one level's operators to the left: 10 - 3 - 2 becomes (10 - 3) - 2 = 5, while 1 + 2 *
    /// 3 keeps 2 * 3 as the right operand because next() parses the tighter level first. Each node
    /// takes the line of its leftmost operand.
    /// </summary>
    private ExprNode ParseLeftAssoc(Func<ExprNode> next, params TokenType[] ops)
    {
        var left = next();
        while (true)
        {
            var t = Peek().Type;
            bool match = false;
            foreach (var o in ops) if (t == o) { match = true; break; }
            if (!match) return left;
            var op = Advance();
            var right = next();
            left = new BinaryExpr(left, op.Text, right, left.Line);
        }
    }

    /// <summary>
    /// Prefix operators nest by recursion, so - -x gives two UnaryExprs, and true marks prefix
    /// form. Postfix operators bind tighter: -a[1] negates the indexed element.
    /// </summary>
    private ExprNode ParseUnary()
    {
        var t = Peek().Type;
        if (t is TokenType.Minus or TokenType.Plus or TokenType.Bang or TokenType.Tilde or TokenType.Inc or TokenType.Dec)
        {
            var op = Advance();
            var operand = ParseUnary();
            return new UnaryExpr(op.Text, operand, true, op.Line);
        }
        return ParsePostfix(ParsePrimary());
    }

    /// <summary>
    /// Applies any chain of ++, --, [index] and .field left to right, so a[i].b++ becomes ++ on
    /// member b of a[i]; false marks postfix form.
    /// </summary>
    private ExprNode ParsePostfix(ExprNode e)
    {
        while (true)
        {
            if (Match(TokenType.Inc)) { e = new UnaryExpr("++", e, false, e.Line); continue; }
            if (Match(TokenType.Dec)) { e = new UnaryExpr("--", e, false, e.Line); continue; }
            if (Match(TokenType.LBracket))
            {
                // The index uses full ParseExpr, so an assignment inside brackets is accepted.
                var idx = ParseExpr();
                Expect(TokenType.RBracket, "]");
                e = new IndexExpr(e, idx, e.Line);
                continue;
            }
            if (Match(TokenType.Dot))
            {
                var f = Expect(TokenType.Ident, "field name").Text;
                e = new MemberExpr(e, f, e.Line);
                continue;
            }
            break;
        }
        return e;
    }

    /// <summary>
    /// Literals take their value from the token, and a parenthesized expression returns its inner
    /// node with no grouping node. An identifier followed by '(' becomes a call by name, with
    /// arguments at ternary level so commas separate them; a bare identifier is a variable
    /// reference.
    /// </summary>
    private ExprNode ParsePrimary()
    {
        var t = Peek();
        switch (t.Type)
        {
            case TokenType.Int: Advance(); return new IntLit(t.IntValue, t.Line);
            case TokenType.Double: Advance(); return new DoubleLit(t.DoubleValue, t.Line);
            case TokenType.String: Advance(); return new StringLit(t.Text, t.Line);
            case TokenType.Kw_true: Advance(); return new BoolLit(true, t.Line);
            case TokenType.Kw_false: Advance(); return new BoolLit(false, t.Line);
            case TokenType.Kw_NULL: Advance(); return new NullLit(t.Line);
            case TokenType.LParen:
            {
                Advance();
                var inner = ParseExpr();
                Expect(TokenType.RParen, ")");
                return inner;
            }
            case TokenType.Ident:
            {
                Advance();
                if (Match(TokenType.LParen))
                {
                    var args = new List<ExprNode>();
                    if (!Check(TokenType.RParen))
                    {
                        do { args.Add(ParseTernary()); } while (Match(TokenType.Comma));
                    }
                    Expect(TokenType.RParen, ")");
                    return new CallExpr(t.Text, args, t.Line);
                }
                return new Ident(t.Text, t.Line);
            }
            default:
                // Any other token, such as ')' or ';' where an operand is due, ends parsing with
                // this error.
                throw new ParseException($"unexpected '{t.Text}'", t.Line, t.Column);
        }
    }
}
