/*
 * Translates a parsed program into one flat byte-code buffer plus tables of globals, functions and
 * string constants, returned as an Ea4Program. Compile works in a fixed order: a first pass gives
 * every global a slot and every function an index, a second pass emits each function body, and a
 * final added function stores the initial values of the non-extern globals. Statements and
 * expressions are emitted by recursive descent for a stack machine, and a name is looked up first
 * among locals, then globals, then builtins. Forward jumps reserve a 4-byte absolute offset that
 * is filled in later, and break and continue sites wait in lists until their loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorlaZo.Desktop.EA;
namespace DorlaZo.Desktop.EA.Mql4
{
    /// <summary>
    /// 单遍 AST → .ea4（字节码）编译器。输出一个初始化程序（全局变量初始化）。
    /// </summary>
    public class Compiler
    {
        /// <summary>
        /// All state is per instance and is never reset, so a second Compile on the same object
        /// would append to this program and stream.
        /// </summary>
        private readonly Ea4Program _p = new();
        /// <summary>
        /// Deduplicates string constants: each distinct string is stored once in _p.Constants and
        /// keeps its first index.
        /// </summary>
        private readonly Dictionary<object, int> _constMap = new();
        /// <summary>
        /// Global name to slot index, filled in pass 1 so that function bodies can refer to globals
        /// declared after them.
        /// </summary>
        private readonly Dictionary<string, int> _globalMap = new();
        /// <summary>
        /// Function name to index in _p.Functions, filled before any body is compiled so that calls
        /// to later-declared functions still compile as CALL_LOCAL rather than builtin calls.
        /// </summary>
        private readonly Dictionary<string, int> _funcMap = new();
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _bw;
        /// <summary>
        /// Null outside a function body, which makes EmitLoad and EmitStore go straight to globals.
        /// </summary>
        private Dictionary<string, int> _locals;  // 当前函数作用域（名字 → 局部槽）
        /// <summary>
        /// Next free local slot. It only grows within a function, so slots from closed blocks are
        /// not reused and the final value is the function's total slot count.
        /// </summary>
        private int _localCount;
        /// <summary>
        /// Operand positions of pending break and continue jumps. Each loop records the list
        /// lengths on entry and patches and removes only the entries added after that mark, which
        /// keeps nested loops apart.
        /// </summary>
        private readonly List<int> _breakPatch = new();
        private readonly List<int> _continuePatch = new();

        public Compiler()
        {
            _bw = new BinaryWriter(_stream);
        }

        public Ea4Program Compile(ProgramNode program, string sourceName)
        {
            _p.SourceName = sourceName;

            // pass 1: 注册全局与函数（编译后回填入口）
            foreach (var decl in program.Decls)
            {
                if (decl is VarDecl vd)
                {
                    // The slot is the global's position in declaration order, e.g. the third
                    // global gets slot 2.
                    int slot = _p.Globals.Count;
                    object initValue = DefaultValue(vd.Type);
                    // Extern globals take their start value from the declaration itself when it is
                    // a literal or a negated literal. Any other initializer gives null here, and
                    // the type default is kept.
                    if (vd.IsExtern && vd.Init != null)
                        initValue = ConstValueOrNull(vd.Init) ?? initValue;
                    _p.Globals.Add(new Ea4Global
                    {
                        Name = vd.Name, Type = vd.Type, SlotIndex = slot,
                        IsExtern = vd.IsExtern,
                        InitValue = initValue,
                    });
                    _globalMap[vd.Name] = slot;
                }
                else if (decl is FuncDecl fd)
                {
                    // The index is taken before Add, so it equals the new entry's position in
                    // _p.Functions.
                    _funcMap[fd.Name] = _p.Functions.Count;
                    _p.Functions.Add(new Ea4Function { Name = fd.Name, ParamCount = fd.Params.Count });
                }
            }

            // pass 2: 编译函数体（记录入口 + 局部槽数）
            foreach (var decl in program.Decls)
            {
                // EntryOffset and LocalCount are set inside CompileFunction, so entries from pass
                // 1 are complete only after this loop.
                if (decl is FuncDecl fd) CompileFunction(fd);
            }

            // 编译初始化程序：带初始值的全局变量写入
            CompileTopLevel(program);

            // Taken after the init program, so the snapshot includes every emitted byte.
            _p.Code = _stream.ToArray();
            // An entry that no function matches stays -1.
            _p.EntryPoint = FindFunc("start", "Start");
            _p.InitEntryPoint = FindFunc("init", "Init");
            _p.DeinitEntryPoint = FindFunc("deinit", "Deinit");
            return _p;
        }

        /// <summary>
        /// Returns the index of the first name present in _funcMap, checking in argument order, so
        /// the lowercase spelling wins if both are declared; -1 if none match.
        /// </summary>
        private int FindFunc(params string[] names)
        {
            foreach (var n in names) if (_funcMap.TryGetValue(n, out int id)) return id;
            return -1;
        }

        private void CompileFunction(FuncDecl fd)
        {
            var fn = _p.Functions[_funcMap[fd.Name]];
            // Entry offsets are absolute byte positions in the shared code buffer, the same form
            // jump operands use.
            fn.EntryOffset = (int)_stream.Position;
            _locals = new Dictionary<string, int>();
            _localCount = 0;
            // Parameters take slots 0..n-1 in declaration order; locals declared in the body
            // continue numbering from n.
            foreach (var prm in fd.Params) _locals[prm.Name] = _localCount++;
            CompileStmt(fd.Body);
            // 统一确保以 RET 结尾
            Emit(OpCode.LOAD_CONST_INT);
            _bw.Write(0);
            Emit(OpCode.RET);
            fn.LocalCount = _localCount;
            _locals = null;
        }

        private void CompileTopLevel(ProgramNode program)
        {
            // 1) 顶层无初始值的 extern/普通全局：已在 Ea4Global 中预置类型默认
            // 2) 顶层有初始值的变量：写入其全局槽（初始化程序的一部分）
            int funcId = _p.Functions.Count;
            _funcMap[la.qa.BT()] = funcId;
            _p.Functions.Add(new Ea4Function { Name = la.qa.BT(), ParamCount = 0 });
            // A fresh, empty scope means every name in an initializer resolves to a global or a
            // builtin.
            _locals = new Dictionary<string, int>();
            _localCount = 0;

            _p.Functions[funcId].EntryOffset = (int)_stream.Position;
            foreach (var d in program.Decls)
            {
                // Extern globals are skipped because pass 1 already placed their constant value in
                // InitValue. Initializers run in declaration order, so a later one can read the
                // value an earlier one stored.
                if (d is VarDecl vd && vd.Init != null && !vd.IsExtern)
                {
                    CompileExpr(vd.Init);
                    Emit(OpCode.STORE_GLOBAL);
                    _bw.Write((short)_globalMap[vd.Name]);
                }
            }
            // 结尾返回
            Emit(OpCode.LOAD_CONST_INT);
            _bw.Write(0);
            Emit(OpCode.RET);
            _p.Functions[funcId].LocalCount = _localCount;
            _locals = null;
        }

        /// <summary>Program startup entry (sets globals with initial values).</summary>
        public int StartupFunctionId => _funcMap.TryGetValue(la.qa.BT(), out int id) ? id : -1;

        private void CompileStmt(StmtNode s)
        {
            switch (s)
            {
                case BlockStmt bs:
                {
                    // A block's declarations end with it: after it, a name it shadowed means the
                    // outer local or the global again.
                    var outer = new Dictionary<string, int>(_locals);
                    foreach (var st in bs.Stmts) CompileStmt(st);
                    _locals = outer;
                    break;
                }
                case VarDeclStmt vd:
                    foreach (var (n, init) in vd.Decls)
                    {
                        // Every declarator gets a new slot even if the name already exists, so an
                        // inner declaration shadows the outer one without overwriting its slot.
                        int slot = _localCount++;
                        _locals[n] = slot;
                        if (init != null) { CompileExpr(init); Emit(OpCode.STORE_LOCAL); _bw.Write((short)slot); }
                    }
                    break;
                case ExprStmt es:
                    CompileExpr(es.Expr);
                    // Each expression leaves one value on the stack; the statement form discards
                    // it so the stack stays balanced.
                    Emit(OpCode.POP);
                    break;
                case IfStmt ifs:
                {
                    CompileExpr(ifs.Cond);
                    Emit(OpCode.JUMP_IF_FALSE);
                    // Layout is: cond, JUMP_IF_FALSE else, then-branch, [JUMP end, else-branch],
                    // end. Without an else, the false jump goes straight past the then-branch.
                    int jElse = ICReserve();
                    CompileStmt(ifs.Then);
                    if (ifs.Else != null)
                    {
                        Emit(OpCode.JUMP);
                        int jEnd = ICReserve();
                        PatchHere(jElse);
                        CompileStmt(ifs.Else);
                        PatchHere(jEnd);
                    }
                    else PatchHere(jElse);
                    break;
                }
                case WhileStmt ws:
                {
                    // Layout is start: cond, JUMP_IF_FALSE end, body, JUMP start, end. Continue
                    // jumps back to start so the condition is re-tested.
                    int start = (int)_stream.Position;
                    CompileExpr(ws.Cond);
                    Emit(OpCode.JUMP_IF_FALSE);
                    int jEnd = ICReserve();
                    var (cps, bps) = (_continuePatch.Count, _breakPatch.Count);
                    CompileStmt(ws.Body);
                    PatchLoopSets(cps, start);           // continue → 回 cond
                    Emit(OpCode.JUMP); PatchWrite(start);
                    // The false exit is patched before the pending breaks, and both receive the
                    // same position just past the back-jump.
                    PatchHere(jEnd);
                    PatchLoopTo(bps);                  // break → 结束
                    break;
                }
                case ForStmt fs:
                {
                    if (fs.Init != null) CompileStmt(fs.Init);
                    // Layout is init, cond: [cond, JUMP_IF_FALSE end], body, post: [post, POP],
                    // JUMP cond, end. Without a condition the only exits are break and return.
                    int cond = (int)_stream.Position;
                    int jEnd = -1;
                    if (fs.Cond != null) { CompileExpr(fs.Cond); Emit(OpCode.JUMP_IF_FALSE); jEnd = ICReserve(); }
                    var (cps, bps) = (_continuePatch.Count, _breakPatch.Count);
                    CompileStmt(fs.Body);
                    // Taken before the post expression is emitted, so a continue still runs the
                    // post step before the condition.
                    int postPos = (int)_stream.Position;
                    PatchLoopSets(cps, postPos);              // continue → post
                    if (fs.Post != null) { CompileExpr(fs.Post); Emit(OpCode.POP); }
                    Emit(OpCode.JUMP); PatchWrite(cond);
                    if (jEnd >= 0) PatchHere(jEnd);
                    PatchLoopTo(bps);                       // break → 结束
                    break;
                }
                case ReturnStmt rs:
                {
                    // A bare return pushes 0 so every RET finds one value to return, matching the
                    // implicit return at the end of each function.
                    if (rs.Value != null) { CompileExpr(rs.Value); Emit(OpCode.RET); }
                    else { Emit(OpCode.LOAD_CONST_INT); _bw.Write(0); Emit(OpCode.RET); }
                    break;
                }
                case BreakStmt:
                    Emit(OpCode.JUMP);
                    // The operand stays zero until the enclosing loop calls PatchLoopTo.
                    _breakPatch.Add(ICReserve());
                    break;
                case ContinueStmt:
                    Emit(OpCode.JUMP);
                    _continuePatch.Add(ICReserve());
                    break;
                default:
                    throw new InvalidOperationException("编译不支持的语句: " + s.GetType().Name);
            }
        }

        private void CompileExpr(ExprNode e)
        {
            switch (e)
            {
                // Literal operands are inline: BinaryWriter writes an int as 4 little-endian
                // bytes, a double as 8 and a bool as 1, while strings are stored as a 2-byte index
                // into the constant table.
                case IntLit il: Emit(OpCode.LOAD_CONST_INT); _bw.Write(il.Value); break;
                case DoubleLit dl: Emit(OpCode.LOAD_CONST_FLOAT); _bw.Write(dl.Value); break;
                case StringLit sl: Emit(OpCode.LOAD_CONST_STRING); _bw.Write((short)AddConst(sl.Value)); break;
                case BoolLit bl: Emit(OpCode.LOAD_CONST_BOOL); _bw.Write(bl.Value); break;
                case NullLit: Emit(OpCode.LOAD_CONST_NULL); break;
                case Ident id: EmitLoad(id.Name); break;
                case CallExpr ce:
                {
                    // Arguments are pushed left to right. A declared function is checked before
                    // builtins, so it takes precedence over a builtin of the same name.
                    foreach (var a in ce.Args) CompileExpr(a);
                    if (_funcMap.TryGetValue(ce.Callee, out int fid))
                    {
                        Emit(OpCode.CALL_LOCAL);
                        _bw.Write((short)fid);
                        _bw.Write((byte)ce.Args.Count);
                    }
                    else
                    {
                        Emit(OpCode.CALL_BUILTIN);
                        _bw.Write((short)BuiltinIndex(ce.Callee));
                        _bw.Write((byte)ce.Args.Count);
                    }
                    break;
                }
                case UnaryExpr ue:
                {
                    if (ue.Op == la.qa.BN() || ue.Op == la.qa.Bn())
                    {
                        if (ue.Operand is not Ident id)
                            throw new InvalidOperationException("自增/自减目标不是变量");
                        // For x = 5 in the postfix form the stack goes [5], DUP [5,5], push 1
                        // [5,5,1], ADD [5,6], store [5], leaving the old value. The prefix form
                        // goes [5], [5,1], [6], DUP [6,6], store [6], leaving the new value.
                        EmitLoad(id.Name);
                        if (!ue.Prefix) Emit(OpCode.DUP);
                        Emit(OpCode.LOAD_CONST_INT); _bw.Write(1);
                        Emit(ue.Op == la.qa.BN() ? OpCode.ADD : OpCode.SUB);
                        if (ue.Prefix) Emit(OpCode.DUP);
                        EmitStore(id.Name);
                        break;
                    }
                    CompileExpr(ue.Operand);
                    switch (ue.Op)
                    {
                        case var s2 when s2 == la.qa.Bu(): Emit(OpCode.NEG); break;
                        // This operator emits nothing after the operand, so its value passes
                        // through unchanged.
                        case var s2 when s2 == la.qa.BV(): break;
                        case var s2 when s2 == la.qa.Bv(): Emit(OpCode.NOT); break;
                        case var s2 when s2 == la.qa.BW(): Emit(OpCode.BNOT); break;
                    }
                    break;
                }
                case BinaryExpr be:
                {
                    // 短路：逻辑与/或
                    if (be.Op == la.qa.Bw() || be.Op == la.qa.BX())
                    {
                        // DUP keeps a copy of the left value: if the jump is taken, that copy
                        // becomes the result and the right side is never evaluated; otherwise POP
                        // drops it and the right operand's value replaces it.
                        CompileExpr(be.Left);
                        Emit(OpCode.DUP);
                        Emit(be.Op == la.qa.Bw() ? OpCode.JUMP_IF_FALSE : OpCode.JUMP_IF_TRUE);
                        int jd = ICReserve();
                        Emit(OpCode.POP);
                        CompileExpr(be.Right);
                        PatchHere(jd);
                        break;
                    }
                    // The left operand is pushed first, so the right operand is on top when the
                    // operator runs.
                    CompileExpr(be.Left);
                    CompileExpr(be.Right);
                    OpCode opcode = be.Op switch
                    {
                        "+" => OpCode.ADD,
                        "-" => OpCode.SUB,
                        "*" => OpCode.MUL,
                        "/" => OpCode.DIV,
                        "%" => OpCode.MOD,
                        "<" => OpCode.LT,
                        ">" => OpCode.GT,
                        "&" => OpCode.BAND,
                        "|" => OpCode.BOR,
                        "^" => OpCode.BXOR,
                        var s2 when s2 == la.qa.Bx() => OpCode.EQ,
                        var s2 when s2 == la.qa.BY() => OpCode.NEQ,
                        var s2 when s2 == la.qa.By() => OpCode.LE,
                        var s2 when s2 == la.qa.Bz() => OpCode.GE,
                        var s2 when s2 == la.qa.BZ() => OpCode.SHL,
                        var s2 when s2 == la.qa.bA() => OpCode.SHR,
                        _ => throw new InvalidOperationException("编译不支持的二元运算符: " + be.Op),
                    };
                    Emit(opcode);
                    break;
                }
                case AssignExpr ae:
                {
                    if (ae.Target is not Ident id) throw new InvalidOperationException("赋值目标不是变量");
                    if (ae.Op == la.qa.bb())
                    {
                        CompileExpr(ae.Value);
                    }
                    else
                    {
                        // Compound assignment loads the current value first. For x = 3 and an
                        // ADD-mapped operator with value 4: [3], [3,4], ADD [7], DUP [7,7], store
                        // [7].
                        EmitLoad(id.Name);
                        CompileExpr(ae.Value);
                        switch (ae.Op)
                        {
                            case var s2 when s2 == la.qa.bC(): Emit(OpCode.ADD); break;
                            case var s2 when s2 == la.qa.bc(): Emit(OpCode.SUB); break;
                            case var s2 when s2 == la.qa.bD(): Emit(OpCode.MUL); break;
                            case var s2 when s2 == la.qa.bd(): Emit(OpCode.DIV); break;
                            case var s2 when s2 == la.qa.bE(): Emit(OpCode.MOD); break;
                            default: throw new InvalidOperationException();
                        }
                    }
                    // The store consumes one copy, and the other remains as the value of the
                    // assignment expression.
                    Emit(OpCode.DUP);        // 赋值表达式保留值
                    EmitStore(id.Name);
                    break;
                }
                case TernaryExpr te:
                {
                    CompileExpr(te.Cond);
                    Emit(OpCode.JUMP_IF_FALSE);
                    // Same jump layout as IfStmt, but each branch leaves a value, so exactly one
                    // result reaches the code after the expression.
                    int jElse = ICReserve();
                    CompileExpr(te.Then);
                    Emit(OpCode.JUMP);
                    int jEnd = ICReserve();
                    PatchHere(jElse);
                    CompileExpr(te.Else);
                    PatchHere(jEnd);
                    break;
                }
                default:
                    throw new InvalidOperationException("编译不支持的表达式: " + e.GetType().Name);
            }
        }

        /// <summary>标识符载入：局部变量 / 全局变量 / 内建常量 / （回退）内建 0 元调用。</summary>
        private void EmitLoad(string name)
        {
            // Lookup order decides shadowing: a local hides a global of the same name, and a
            // global hides a builtin.
            if (_locals != null && _locals.TryGetValue(name, out int local))
            {
                Emit(OpCode.LOAD_LOCAL);
                _bw.Write((short)local);
            }
            else if (_globalMap.TryGetValue(name, out int g))
            {
                Emit(OpCode.LOAD_GLOBAL);
                _bw.Write((short)g);
            }
            else if (Builtins.GetImpl(name) != null)
            {
                // 内建常量
                Emit(OpCode.CALL_BUILTIN);
                _bw.Write((short)BuiltinIndex(name));
                _bw.Write((byte)0);
            }
            else
            {
                // A name that is neither a variable nor a known builtin is compiled as a
                // zero-argument call to a builtin named with a "__" prefix.
                Emit(OpCode.CALL_BUILTIN);
                _bw.Write((short)BuiltinIndex("__" + name));
                _bw.Write((byte)0);
            }
        }

        private void EmitStore(string name)
        {
            // Unlike EmitLoad there is no builtin fallback: storing to a name that is neither
            // local nor global throws.
            if (_locals != null && _locals.TryGetValue(name, out int local))
            {
                Emit(OpCode.STORE_LOCAL);
                _bw.Write((short)local);
            }
            else if (_globalMap.TryGetValue(name, out int g))
            {
                Emit(OpCode.STORE_GLOBAL);
                _bw.Write((short)g);
            }
            else throw new InvalidOperationException("赋值目标未声明: " + name + la.qa.aT());
        }

        private int AddConst(string s)
        {
            object key = s;
            // Repeated identical strings reuse the first index, e.g. two uses of the same literal
            // both load constant 0 if it was added first.
            if (_constMap.TryGetValue(key, out int id)) return id;
            id = _p.Constants.Count;
            _p.Constants.Add(s);
            _constMap[key] = id;
            return id;
        }

        private void Emit(OpCode op) => _bw.Write((byte)op);

        // 占位 4 字节跳转偏移，供回填
        private int ICReserve()
        {
            // Writes four zero bytes as the placeholder and returns their start offset, e.g. a
            // reservation at byte 10 occupies bytes 10 to 13.
            int pos = (int)_stream.Position;
            _bw.Write(0);
            return pos;
        }

        private void PatchHere(int at)
        {
            // Jump targets are absolute offsets. Patching the slot reserved at 10 while the stream
            // is at 30 writes 30 into bytes 10 to 13 and then moves the stream back to 30.
            int target = (int)_stream.Position;                    // 要跳到“下一条指令”
            long save = _stream.Position;
            _stream.Position = at;
            _bw.Write(target);
            _stream.Position = save;
        }

        /// <summary>
        /// Used only for backward jumps, whose target is already known, so no placeholder is
        /// needed.
        /// </summary>
        private void PatchWrite(int target) { _bw.Write(target); }

        private void PatchLoopSets(int mark, int target)
        {
            // Every pending continue from mark onward gets the same target, and the stream
            // position is restored afterwards so emission resumes at the end.
            long save = _stream.Position;
            for (int i = mark; i < _continuePatch.Count; i++)
            {
                _stream.Position = _continuePatch[i];
                _bw.Write(target);
            }
            _stream.Position = save;
            _continuePatch.RemoveRange(mark, _continuePatch.Count - mark);
        }

        private void PatchLoopTo(int mark)
        {
            // Breaks are patched to the current position, so this must run after the loop's last
            // instruction has been emitted.
            for (int i = mark; i < _breakPatch.Count; i++) PatchHere(_breakPatch[i]);
            _breakPatch.RemoveRange(mark, _breakPatch.Count - mark);
        }

        /// <summary>
        /// The zero-value type defaults for globals; a type that matches none of the listed names
        /// falls back to int 0.
        /// </summary>
        private static object DefaultValue(string type) => type switch
        {
            var s2 when s2 == la.qa.at() || s2 == la.qa.aW() || s2 == la.qa.aw() => 0,
            var s2 when s2 == la.qa.aU() => 0.0,
            var s2 when s2 == la.qa.au() => la.qa.ar(),
            var s2 when s2 == la.qa.aV() => false,
            _ => 0,
        };

        /// <summary>
        /// Only literals, and int or double literals under the one negation operator, fold to a
        /// value; any other expression gives null so the caller keeps its default.
        /// </summary>
        private static object? ConstValueOrNull(ExprNode e) => e switch
        {
            IntLit il => il.Value,
            DoubleLit dl => dl.Value,
            StringLit sl => sl.Value,
            BoolLit bl => bl.Value,
            UnaryExpr { Op: var s2, Operand: IntLit nil } when s2 == la.qa.Bu() => -nil.Value,
            UnaryExpr { Op: var s2, Operand: DoubleLit ndl } when s2 == la.qa.Bu() => -ndl.Value,
            _ => null,
        };

        private static int BuiltinIndex(string name) => Builtins.Index(name);
    }
}
