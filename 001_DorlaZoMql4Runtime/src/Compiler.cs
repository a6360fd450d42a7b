/*
 * Compiles a parsed program tree into one flat byte-code buffer, plus tables for globals,
 * functions, constants and source lines. Compile walks the declarations twice. The first walk
 * records struct layouts, enum values, global slots and function ids, so later code can refer to
 * any of them whatever their order. The second walk emits each function body into the shared
 * buffer. A synthetic __startup__ function, which builds array, struct and initialized non-extern
 * globals, is appended last, and then the entry points are looked up by name. Jumps are 4-byte
 * absolute offsets: forward ones are written as placeholders and patched once the target is
 * reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorlaZo.Mql4Runtime;

/// <summary>
/// AST → .ea4 bytecode. Pass 1 collects globals & function signatures; pass 2 emits code.
/// </summary>
public class Compiler
{
    // --- outputs ---
    public List<CompileError> Errors { get; } = new();
    /// <summary>
    /// Line of the most recent statement or expression with a positive line, or of the function
    /// being emitted; when Fail throws, it still points at the failing construct.
    /// </summary>
    public int CurrentLine => _currentLine;

    // --- state ---
    private readonly Ea4Program _prog = new();
    /// <summary>
    /// Every opcode and operand goes through this writer, so the buffer position is the offset of
    /// the next byte to be emitted, except while a patch briefly seeks back.
    /// </summary>
    private readonly BinaryWriter _w;
    /// <summary>
    /// Maps each interned string to its index in _prog.Constants, so each distinct string is stored
    /// once.
    /// </summary>
    private readonly Dictionary<object, int> _constPool = new();
    /// <summary>
    /// Global name to slot; the slot equals the global's position in _prog.Globals, assigned in
    /// declaration order during pass 1.
    /// </summary>
    private readonly Dictionary<string, int> _globalSlots = new();
    /// <summary>
    /// Filled in pass 1, so a call to a function declared further down still compiles to CALL_USER;
    /// a user function also hides a builtin of the same name.
    /// </summary>
    private readonly Dictionary<string, int> _funcIds = new();
    /// <summary>
    /// A type name found here makes declarations allocate a struct instead of leaving a scalar.
    /// </summary>
    private readonly Dictionary<string, List<StructFieldDef>> _structTypes = new();
    /// <summary>
    /// Consulted by EmitLoad only after locals and globals, so a variable with the same name as an
    /// enum member takes precedence.
    /// </summary>
    private readonly Dictionary<string, int> _enumConsts = new();

    // --- per-function state ---
    private Dictionary<string, int>? _locals;
    /// <summary>
    /// Next free local slot; it only grows within a function, so slots of ended blocks and of
    /// compound-assignment temporaries are never reused, and its final value becomes the function's
    /// LocalCount.
    /// </summary>
    private int _localCount;
    // Locals carry no type at run time, so values stored in double locals (and returned from a
    // double function) are made double here: 1 in `double x = 1;` must divide as 1.0.
    private readonly HashSet<int> _doubleLocals = new();
    // Every local the function declares, for its slot names: _locals forgets a block's own once
    // the block ends.
    private readonly List<KeyValuePair<string, int>> _declared = new();
    /// <summary>
    /// Set when the current function's declared return type is double, so return values pass
    /// through EmitToDouble.
    /// </summary>
    private bool _returnsDouble;
    private int _currentLine;
    /// <summary>
    /// Backing store for all emitted code; jump operands are offsets into this buffer.
    /// </summary>
    private readonly MemoryStream _codeBuf = new();
    /// <summary>
    /// Offsets of 4-byte placeholders left by break; each loop remembers the count at its start and
    /// patches only the entries added after it, which keeps nested loops apart.
    /// </summary>
    private readonly List<int> _breakPatches = new();
    /// <summary>
    /// Same scheme for continue, patched to the loop's re-test point for while or to the post
    /// expression for for.
    /// </summary>
    private readonly List<int> _continuePatches = new();

    /// <summary>
    /// When set, Fail records an error and compilation goes on; otherwise the first Fail throws.
    /// </summary>
    private readonly bool _recover;
    public Compiler(bool recover = false)
    {
        _w = new BinaryWriter(_codeBuf);
        _recover = recover;
    }

    /// <summary>
    /// Errors are recorded with the current line and column 0; the operator switches for binary and
    /// compound assignments throw directly instead of calling this, so they abort even in recover
    /// mode.
    /// </summary>
    private void Fail(string msg)
    {
        if (!_recover) throw new InvalidOperationException(msg);
        Errors.Add(new CompileError(_currentLine, 0, msg, "error"));
    }

    /// <summary>
    /// Uses the instance's tables and buffer without clearing them, so each instance compiles one
    /// program.
    /// </summary>
    public Ea4Program Compile(ProgramNode program, string sourceName)
    {
        _prog.SourceName = sourceName;

        // Pass 1: globals + functions + enum constants
        foreach (var d in program.Decls)
        {
            // Nothing is emitted for a struct; its field list is only stored and looked up later
            // when a declaration or array uses the type name.
            if (d is StructDecl sd) { _structTypes[sd.Name] = sd.Fields; continue; }
            if (d is EnumDecl ed)
            {
                // Members without a value continue from the previous one: for members A, B = 5, C
                // the values are 0, 5, 6.
                int next = 0;
                foreach (var m in ed.Members)
                {
                    // A value that EvalEnumConst cannot fold falls back to next, the same as if no
                    // value had been written.
                    int val = m.Value != null ? EvalEnumConst(m.Value, next) : next;
                    _enumConsts[m.Name] = val;
                    next = val + 1;
                }
                continue;
            }
            if (d is VarDecl v)
            {
                // Slot equals list index, so global slots are dense and follow declaration order.
                int slot = _prog.Globals.Count;
                // Starts from the type default; only an extern global takes its initializer here,
                // and only when it is a literal or negated numeric literal. Non-extern
                // initializers, arrays and structs are produced later as code in __startup__.
                object? init = DefaultFor(v.Type);
                if (v.IsExtern && v.Init != null)
                    init = ConstValue(v.Init) ?? init;
                _prog.Globals.Add(new Ea4Global
                {
                    Name = v.Name, Type = v.Type, SlotIndex = slot,
                    IsExtern = v.IsExtern, InitValue = init
                });
                _globalSlots[v.Name] = slot;
            }
            else if (d is FuncDecl f)
            {
                // Id is the index into _prog.Functions; only the signature is known now, and
                // EmitFunction fills the entry offset and local count.
                _funcIds[f.Name] = _prog.Functions.Count;
                _prog.Functions.Add(new Ea4Function { Name = f.Name, ParamCount = f.Params.Count });
            }
        }

        // Pass 2: function bodies
        foreach (var d in program.Decls)
        {
            // Bodies are emitted in declaration order into one buffer, so each function's entry
            // offset is wherever the previous one ended.
            if (d is FuncDecl f) EmitFunction(f);
        }

        // Entry-point helpers: OnInit/init, OnDeinit/deinit, OnTick/start.
        EmitStartupInitializer(program);
        // Taken after __startup__ is emitted, so its code is included.
        _prog.Code = _codeBuf.ToArray();
        // The first name found wins: OnTick is preferred over start, then OnCalculate; -1 marks a
        // missing entry.
        _prog.EntryPoint = ResolveEntry("OnTick", "start", "OnCalculate");
        _prog.InitEntryPoint = ResolveEntry("OnInit", "init");
        _prog.DeinitEntryPoint = ResolveEntry("OnDeinit", "deinit");
        return _prog;
    }

    /// <summary>
    /// Returns the id of the first listed name that is a compiled function, or -1 if none is.
    /// </summary>
    private int ResolveEntry(params string[] names)
    {
        foreach (var n in names)
            if (_funcIds.TryGetValue(n, out var id)) return id;
        return -1;
    }

    /// <summary>
    /// Resets per-function state, gives parameters slots 0..n-1 in order, converts double
    /// parameters in place at entry, emits the body, and appends a return of 0 so control falling
    /// off the end does not run into the next function's code.
    /// </summary>
    private void EmitFunction(FuncDecl f)
    {
        var fn = _prog.Functions[_funcIds[f.Name]];
        fn.EntryOffset = (int)_codeBuf.Position;

        _locals = new Dictionary<string, int>();
        _localCount = 0;
        foreach (var p in f.Params) _locals[p.Name] = _localCount++;
        _doubleLocals.Clear();
        _declared.Clear();
        _returnsDouble = f.ReturnType == "double";
        _currentLine = f.Line;
        for (int i = 0; i < f.Params.Count; i++)
            if (f.Params[i].Type == "double")
            {
                // Example: for f(int a, double b), slot 1 is loaded, has 0.0 added and is stored
                // back before the body runs, so an int argument 3 is seen as 3.0.
                _doubleLocals.Add(i);
                Emit(OpCode.LOAD_LOCAL); _w.Write((ushort)i);
                EmitToDouble();
                Emit(OpCode.STORE_LOCAL); _w.Write((ushort)i);
            }

        EmitStmt(f.Body);
        // implicit fallthrough return 0
        Emit(OpCode.PUSH_INT); _w.Write(0);
        Emit(OpCode.RET_VAL);

        // Counted after the body, so it includes block locals and compound-assignment temporaries,
        // not just parameters.
        fn.LocalCount = _localCount;
        // Must run before _locals is cleared below; at this point _locals holds only the
        // parameters, since the body's block restored its snapshot.
        CaptureLocalNames(fn);
        _locals = null;
    }

    /// <summary>
    /// _declared is applied after _locals, so a declared local's name lands in its own slot; when
    /// two sibling blocks both declare the same name, each slot still keeps that name. Slots with
    /// no name, such as hidden index temporaries, keep an empty string.
    /// </summary>
    private void CaptureLocalNames(Ea4Function fn)
    {
        fn.LocalNames.Clear();
        // Params first (indices 0..ParamCount-1), then declared locals
        // in slot order. Build a slot-indexed array so all later
        // _locals entries land in their assigned slot.
        var names = new string[_localCount];
        for (int i = 0; i < names.Length; i++) names[i] = "";
        if (_locals != null)
        {
            foreach (var kv in _locals.Concat(_declared))
            {
                if (kv.Value >= 0 && kv.Value < names.Length) names[kv.Value] = kv.Key;
            }
        }
        fn.LocalNames.AddRange(names);
    }

    /// <summary>Emits a synthetic __startup__ initializer that materializes non-extern globals.</summary>
    private void EmitStartupInitializer(ProgramNode prog)
    {
        // Appended after every user function, so its id is one past theirs and the ids already
        // written into CALL_USER operands stay valid.
        int startupId = _prog.Functions.Count;
        _funcIds["__startup__"] = startupId;
        _prog.Functions.Add(new Ea4Function { Name = "__startup__", ParamCount = 0 });
        // An empty local table makes names in initializers resolve to globals, enum constants and
        // builtins; temporaries from compound index assignments still count into LocalCount.
        _locals = new Dictionary<string, int>();
        _localCount = 0;
        _prog.Functions[startupId].EntryOffset = (int)_codeBuf.Position;
        // Initializers run in declaration order, so a global sees the values already stored for
        // the globals above it. Scalars without an initializer emit nothing and keep the InitValue
        // default from pass 1.
        foreach (var d in prog.Decls)
        {
            if (d is VarDecl v && !v.IsExtern)
            {
                // For an array global only the size expression is used, and a missing size
                // allocates length 0; an Init on an array is not emitted.
                if (v.IsArray)
                {
                    _currentLine = v.Line;
                    if (v.ArraySize != null) EmitExpr(v.ArraySize);
                    else { Emit(OpCode.PUSH_INT); _w.Write(0); }
                    EmitArrayAlloc(v.Type);
                    Emit(OpCode.STORE_GLOBAL); _w.Write((ushort)_globalSlots[v.Name]);
                }
                else if (IsStructType(v.Type))
                {
                    // Each struct global gets a fresh instance built from its interned descriptor.
                    _currentLine = v.Line;
                    EmitNewStruct(v.Type);
                    Emit(OpCode.STORE_GLOBAL); _w.Write((ushort)_globalSlots[v.Name]);
                }
                else if (v.Init != null)
                {
                    EmitExpr(v.Init);
                    Emit(OpCode.STORE_GLOBAL); _w.Write((ushort)_globalSlots[v.Name]);
                }
            }
        }
        // Like user functions, __startup__ returns 0 so a call to it leaves one value.
        Emit(OpCode.PUSH_INT); _w.Write(0);
        Emit(OpCode.RET_VAL);
        // No local names are captured for this function.
        _prog.Functions[startupId].LocalCount = _localCount;
        _locals = null;
    }

    /// <summary>
    /// Returns -1 until Compile has run.
    /// </summary>
    public int StartupFunctionId => _funcIds.TryGetValue("__startup__", out var id) ? id : -1;

    // --- statements ---

    private void EmitStmt(StmtNode s)
    {
        if (s.Line > 0) _currentLine = s.Line;
        switch (s)
        {
            case BlockStmt b:
            {
                // A block's declarations end with it: after it, a name it shadowed means the outer
                // local or the global again.
                var outer = new Dictionary<string, int>(_locals!);
                // Only the name-to-slot map is rolled back; the slots stay allocated, so for { int
                // a; } { int a; } the two a get different slots.
                foreach (var st in b.Stmts) EmitStmt(st);
                _locals = outer;
                break;
            }
            case VarDeclStmt vd:
                foreach (var dv in vd.Decls)
                {
                    // Each declarator gets a new slot even if the name already exists, so an inner
                    // declaration shadows the outer one until its block ends.
                    int slot = _localCount++;
                    _locals![dv.Name] = slot;
                    _declared.Add(new(dv.Name, slot));
                    // Array slots are not marked, so later plain assignments to a double array
                    // variable get no conversion.
                    if (vd.Type == "double" && !dv.IsArray) _doubleLocals.Add(slot);
                    if (dv.IsArray)
                    {
                        // A missing size allocates an array of length 0.
                        if (dv.ArraySize != null) EmitExpr(dv.ArraySize);
                        else { Emit(OpCode.PUSH_INT); _w.Write(0); }
                        EmitArrayAlloc(vd.Type);
                        Emit(OpCode.STORE_LOCAL); _w.Write((ushort)slot);
                    }
                    else if (IsStructType(vd.Type))
                    {
                        // Struct locals are always freshly allocated, and an initializer on them
                        // is not emitted.
                        EmitNewStruct(vd.Type);
                        Emit(OpCode.STORE_LOCAL); _w.Write((ushort)slot);
                    }
                    else if (dv.Init != null)
                    {
                        // Scalars without an initializer emit no store at all.
                        EmitExpr(dv.Init);
                        // Example: double x = 1 pushes int 1, adds 0.0, and stores 1.0.
                        if (vd.Type == "double") EmitToDouble();
                        Emit(OpCode.STORE_LOCAL); _w.Write((ushort)slot);
                    }
                }
                break;
            case ExprStmt es:
                // The expression's value is left on the stack and discarded by the POP that
                // follows.
                EmitExpr(es.Expr);
                Emit(OpCode.POP);
                break;
            case IfStmt iff:
                EmitExpr(iff.Cond);
                // Layout: cond, JUMP_IF_FALSE else, then-branch, JUMP end, else: else-branch,
                // end:. Both operands are placeholders filled by PatchTo when their targets are
                // reached.
                Emit(OpCode.JUMP_IF_FALSE); int jfalsePos = ReservePatch();
                EmitStmt(iff.Then);
                if (iff.Else != null)
                {
                    Emit(OpCode.JUMP); int jendPos = ReservePatch();
                    PatchTo(jfalsePos);
                    EmitStmt(iff.Else);
                    PatchTo(jendPos);
                }
                else PatchTo(jfalsePos);
                break;
            case WhileStmt ws:
            {
                // Continue jumps come back here, so they re-test the condition.
                int loopStart = (int)_codeBuf.Position;
                EmitExpr(ws.Cond);
                Emit(OpCode.JUMP_IF_FALSE); int jend = ReservePatch();
                // The counts taken before the body mark which pending break and continue entries
                // belong to this loop; loops nested in the body resolve and remove their own
                // first.
                int bk = _breakPatches.Count;
                int ck = _continuePatches.Count;
                EmitStmt(ws.Body);
                PatchContinues(ck, loopStart);
                // Backward jump: the target is already known, so it is written directly rather
                // than patched.
                Emit(OpCode.JUMP); WriteAbs(loopStart);
                // The false exit and every break of this loop land just past the backward jump.
                PatchTo(jend);
                PatchBreaks(bk);
                break;
            }
            case ForStmt fs:
                // The init is emitted outside any new scope, so a variable it declares stays
                // visible until the enclosing block ends.
                if (fs.Init != null) EmitStmt(fs.Init);
                {
                    int loopStart = (int)_codeBuf.Position;
                    int jendOffset = -1;
                    // Without a condition no exit jump is emitted, and the loop leaves only
                    // through break or return.
                    if (fs.Cond != null)
                    {
                        EmitExpr(fs.Cond);
                        Emit(OpCode.JUMP_IF_FALSE);
                        jendOffset = ReservePatch();
                    }
                    int bk = _breakPatches.Count;
                    int ck = _continuePatches.Count;
                    EmitStmt(fs.Body);
                    int postPos = (int)_codeBuf.Position;
                    // continue in a for body goes to the post expression, not to the condition, so
                    // the step still runs.
                    PatchContinues(ck, postPos);
                    // The post expression's value is discarded, as for an expression statement.
                    if (fs.Post != null) { EmitExpr(fs.Post); Emit(OpCode.POP); }
                    Emit(OpCode.JUMP); WriteAbs(loopStart);
                    if (jendOffset >= 0) PatchTo(jendOffset);
                    PatchBreaks(bk);
                }
                break;
            case ReturnStmt rs:
                // return 1; in a double function yields 1.0. A bare return pushes 0, so every call
                // leaves exactly one value.
                if (rs.Value != null) { EmitExpr(rs.Value); if (_returnsDouble) EmitToDouble(); Emit(OpCode.RET_VAL); }
                else { Emit(OpCode.PUSH_INT); _w.Write(0); Emit(OpCode.RET_VAL); }
                break;
            case BreakStmt:
                // The target is unknown until the enclosing loop ends, so the placeholder offset
                // is queued for PatchBreaks.
                Emit(OpCode.JUMP); _breakPatches.Add(ReservePatch());
                break;
            case ContinueStmt:
                Emit(OpCode.JUMP); _continuePatches.Add(ReservePatch());
                break;
            default:
                Fail("unknown stmt " + s.GetType().Name);
                break;
        }
    }

    // --- expressions ---

    private void EmitExpr(ExprNode e)
    {
        if (e.Line > 0) _currentLine = e.Line;
        switch (e)
        {
            // Operands follow the opcode directly in the byte stream, in the widths written here.
            case IntLit l: Emit(OpCode.PUSH_INT); _w.Write(l.Value); break;
            case DoubleLit l: Emit(OpCode.PUSH_DOUBLE); _w.Write(l.Value); break;
            // Strings are stored as 2-byte indexes into the constant pool, not inline.
            case StringLit l: Emit(OpCode.PUSH_STR); _w.Write((ushort)Intern(l.Value)); break;
            case BoolLit l: Emit(OpCode.PUSH_BOOL); _w.Write((byte)(l.Value ? 1 : 0)); break;
            case NullLit: Emit(OpCode.PUSH_NULL); break;

            case Ident id:
                EmitLoad(id.Name);
                break;

            case IndexExpr idx:
                // An unshadowed series name such as Close[1] becomes a builtin call instead of an
                // array read.
                if (idx.Target is Ident targetIdent && TryEmitSeriesIndex(targetIdent.Name, idx.Index))
                    break;
                // arr[i]: LOAD arr, push i, LOAD_INDEX
                EmitExpr(idx.Target);
                EmitExpr(idx.Index);
                Emit(OpCode.LOAD_INDEX);
                break;

            case MemberExpr m:
                EmitExpr(m.Target);
                Emit(OpCode.LOAD_FIELD);
                _w.Write((ushort)Intern(m.Field));
                break;

            case CallExpr call:
                // Arguments are pushed left to right, so the last argument ends on top of the
                // stack.
                foreach (var a in call.Args) EmitExpr(a);
                // Operands are a 2-byte user function or builtin index, then a 1-byte argument
                // count.
                if (_funcIds.TryGetValue(call.Callee, out int uid))
                {
                    Emit(OpCode.CALL_USER);
                    _w.Write((ushort)uid);
                    _w.Write((byte)call.Args.Count);
                }
                else
                {
                    Emit(OpCode.CALL_BUILTIN);
                    _w.Write((ushort)BuiltinIndex(call.Callee));
                    _w.Write((byte)call.Args.Count);
                }
                break;

            case UnaryExpr u:
                // With x = 5, x++ loads 5, duplicates it, adds 1 and stores 6, leaving 5; ++x adds
                // 1 first and duplicates 6, leaving 6. Only plain identifiers are accepted, not
                // array elements or fields.
                if (u.Op == "++" || u.Op == "--")
                {
                    // ++x / --x: target must be ident
                    if (u.Operand is not Ident lhsPre)
                    {
                        Fail("++/-- needs lvalue");
                        break;
                    }
                    EmitLoad(lhsPre.Name);
                    if (!u.Prefix) Emit(OpCode.DUP);
                    Emit(OpCode.PUSH_INT); _w.Write(1);
                    Emit(u.Op == "++" ? OpCode.ADD : OpCode.SUB);
                    if (u.Prefix) Emit(OpCode.DUP);
                    EmitStore(lhsPre.Name);
                    break;
                }
                EmitExpr(u.Operand);
                switch (u.Op)
                {
                    case "-": Emit(OpCode.NEG); break;
                    // Unary plus emits nothing; any operator not listed also leaves the operand
                    // unchanged.
                    case "+": break;
                    case "!": Emit(OpCode.NOT); break;
                    case "~": Emit(OpCode.BNOT); break;
                }
                break;

            case BinaryExpr b:
                if (b.Op == "&&" || b.Op == "||")
                {
                    // short-circuit
                    EmitExpr(b.Left);
                    // The left value is duplicated so one copy survives the conditional jump: on
                    // short-circuit that copy is the result, otherwise it is popped and the right
                    // side's value takes its place.
                    Emit(OpCode.DUP);
                    Emit(b.Op == "&&" ? OpCode.JUMP_IF_FALSE : OpCode.JUMP_IF_TRUE);
                    int skip = ReservePatch();
                    Emit(OpCode.POP);
                    EmitExpr(b.Right);
                    PatchTo(skip);
                    break;
                }
                EmitExpr(b.Left);
                EmitExpr(b.Right);
                // Both operands are evaluated, left then right, before the operator; an operator
                // not listed throws even in recover mode.
                Emit(b.Op switch
                {
                    "+" => OpCode.ADD, "-" => OpCode.SUB, "*" => OpCode.MUL, "/" => OpCode.DIV, "%" => OpCode.MOD,
                    "==" => OpCode.EQ, "!=" => OpCode.NEQ, "<" => OpCode.LT, ">" => OpCode.GT, "<=" => OpCode.LE, ">=" => OpCode.GE,
                    "&" => OpCode.BAND, "|" => OpCode.BOR, "^" => OpCode.BXOR, "<<" => OpCode.SHL, ">>" => OpCode.SHR,
                    _ => throw new InvalidOperationException("unknown op " + b.Op),
                });
                break;

            case AssignExpr a:
                // Array element: arr[i] = v OR arr[i] op= v
                if (a.Target is IndexExpr lhsIdx)
                {
                    // The simple store pushes array, index and value, and STORE_INDEX takes all
                    // three.
                    if (a.Op == "=")
                    {
                        EmitExpr(lhsIdx.Target);
                        EmitExpr(lhsIdx.Index);
                        EmitExpr(a.Value);
                    }
                    else
                    {
                        // compound: need arr[i] current value too. The index is evaluated once and
                        // kept in a fresh local slot, so a side effect such as i++ runs once.
                        // Stack: push arr, push i (kept), push arr, load i, LOAD_INDEX, push v, op, STORE_INDEX
                        int indexSlot = _localCount++;
                        EmitExpr(lhsIdx.Target);
                        EmitExpr(lhsIdx.Index);
                        // Example: arr[i++] += 2 with i = 0 computes index 0 once, leaves i at 1,
                        // reads arr[0], adds 2 and stores the sum back into arr[0].
                        Emit(OpCode.DUP);
                        Emit(OpCode.STORE_LOCAL); _w.Write((ushort)indexSlot);
                        // The array expression is evaluated a second time for the read, while the
                        // index comes from the temporary.
                        EmitExpr(lhsIdx.Target);
                        Emit(OpCode.LOAD_LOCAL); _w.Write((ushort)indexSlot);
                        Emit(OpCode.LOAD_INDEX);
                        EmitExpr(a.Value);
                        switch (a.Op)
                        {
                            case "+=": Emit(OpCode.ADD); break;
                            case "-=": Emit(OpCode.SUB); break;
                            case "*=": Emit(OpCode.MUL); break;
                            case "/=": Emit(OpCode.DIV); break;
                            case "%=": Emit(OpCode.MOD); break;
                            default: throw new InvalidOperationException();
                        }
                    }
                    Emit(OpCode.STORE_INDEX);
                    break;
                }
                if (a.Target is MemberExpr lhsField)
                {
                    if (a.Op == "=")
                    {
                        EmitExpr(lhsField.Target);
                        EmitExpr(a.Value);
                    }
                    else
                    {
                        // The object expression is emitted twice: the first copy stays for
                        // STORE_FIELD, and the second is consumed by LOAD_FIELD.
                        EmitExpr(lhsField.Target);
                        EmitExpr(lhsField.Target);
                        Emit(OpCode.LOAD_FIELD);
                        _w.Write((ushort)Intern(lhsField.Field));
                        EmitExpr(a.Value);
                        switch (a.Op)
                        {
                            case "+=": Emit(OpCode.ADD); break;
                            case "-=": Emit(OpCode.SUB); break;
                            case "*=": Emit(OpCode.MUL); break;
                            case "/=": Emit(OpCode.DIV); break;
                            case "%=": Emit(OpCode.MOD); break;
                            default: throw new InvalidOperationException();
                        }
                    }
                    // The field is named by an interned constant index, so it is looked up by name
                    // at run time.
                    Emit(OpCode.STORE_FIELD);
                    _w.Write((ushort)Intern(lhsField.Field));
                    break;
                }
                if (a.Target is not Ident lhs)
                {
                    Fail("assignment target must be ident");
                    break;
                }
                if (a.Op == "=")
                {
                    EmitExpr(a.Value);
                } else {
                    EmitLoad(lhs.Name);
                    EmitExpr(a.Value);
                    switch (a.Op)
                    {
                        case "+=": Emit(OpCode.ADD); break;
                        case "-=": Emit(OpCode.SUB); break;
                        case "*=": Emit(OpCode.MUL); break;
                        case "/=": Emit(OpCode.DIV); break;
                        case "%=": Emit(OpCode.MOD); break;
                        default: throw new InvalidOperationException();
                    }
                }
                // Only local slots marked double are converted, and globals declared double are
                // not. The check comes after the operator, so x += 1 on a double local also stores
                // a double.
                if (_locals != null && _locals.TryGetValue(lhs.Name, out int target) && _doubleLocals.Contains(target))
                    EmitToDouble();
                // DUP leaves the stored value as the expression's result, which lets a = b = 3
                // assign 3 to both.
                Emit(OpCode.DUP);
                EmitStore(lhs.Name);
                break;

            case TernaryExpr t:
                EmitExpr(t.Cond);
                // Same jump layout as if/else, but each branch leaves one value.
                Emit(OpCode.JUMP_IF_FALSE); int tElse = ReservePatch();
                EmitExpr(t.Then);
                Emit(OpCode.JUMP); int tEnd = ReservePatch();
                PatchTo(tElse);
                EmitExpr(t.Else);
                PatchTo(tEnd);
                break;

            default:
                Fail("unsupported expr " + e.GetType().Name);
                break;
        }
    }

    // --- helpers ---

    private void EmitNewArray(string type)
    {
        // The element type is written as ArrayTypeCode's encoding of the type name, directly after
        // the opcode.
        Emit(OpCode.NEW_ARRAY);
        _w.Write(ArrayTypeCode.Of(type));
    }

    private bool IsStructType(string type) => _structTypes.ContainsKey(type);

    /// <summary>Descriptor for a struct-typed array. Format: "TypeName;f1:t1,f2:t2...".</summary>
    private string StructDescriptor(string typeName)
    {
        // Example: a struct P with fields x:int and y:double gives "P;x:int,y:double"; the caller
        // interns the string and writes its index.
        var fields = _structTypes[typeName];
        return typeName + ";" + string.Join(",", fields.ConvertAll(f => f.Name + ":" + f.Type));
    }

    /// <summary>Emits the allocation opcode for an array of `type`. Struct arrays use the dedicated opcode.</summary>
    private void EmitArrayAlloc(string type)
    {
        if (IsStructType(type))
        {
            Emit(OpCode.NEW_STRUCT_ARRAY);
            _w.Write((ushort)Intern(StructDescriptor(type)));
        }
        else
        {
            EmitNewArray(type);
        }
    }

    /// <summary>
    /// Allocates one struct from the same descriptor format used for struct arrays.
    /// </summary>
    private void EmitNewStruct(string type)
    {
        Emit(OpCode.NEW_STRUCT);
        _w.Write((ushort)Intern(StructDescriptor(type)));
    }

    /// <summary>
    /// Folds only int literals, a sign applied to an int literal, and enum members already defined;
    /// anything else, including a member defined later, yields fallback.
    /// </summary>
    private int EvalEnumConst(ExprNode e, int fallback)
    {
        switch (e)
        {
            case IntLit l: return l.Value;
            case UnaryExpr u when u.Op == "-" && u.Operand is IntLit l: return -l.Value;
            case UnaryExpr u when u.Op == "+" && u.Operand is IntLit l: return l.Value;
            case Ident id when _enumConsts.TryGetValue(id.Name, out int v): return v;
            default: return fallback;
        }
    }

    /// <summary>
    /// MQL4 series accessors: `Close[0]`, `Open[5]`, etc.
    ///
    /// Returns false if `name` refers to a user-declared variable (local or
    /// global) that shadows any builtin series name — in that case the
    /// caller should emit a normal INDEX load against that var.
    ///
    /// Returns false if `name` is not a known series builtin (Close/Open/
    /// High/Low/Volume/Time).
    ///
    /// Otherwise compiles to:
    ///     Symbol()                  — no args
    ///     0                         — timeframe constant
    ///     &lt;index expr&gt;         — bar shift
    ///     iClose/iOpen/iHigh/iLow/iVolume/iTime with 3 args
    /// </summary>
    private bool TryEmitSeriesIndex(string name, ExprNode index)
    {
        // User override wins, so `double Close[] = {...}` stays a plain array.
        if (_locals != null && _locals.ContainsKey(name)) return false;
        // Checked against the current local scope and all globals; inside __startup__ the local
        // table is empty, so only globals can shadow.
        if (_globalSlots.ContainsKey(name)) return false;

        if (!SeriesBuiltin.TryGetValue(name, out var iFunc)) return false;

        // Symbol()
        Emit(OpCode.CALL_BUILTIN);
        // Symbol is called with zero arguments, and its result becomes the first argument of the
        // iFunc call.
        _w.Write((ushort)BuiltinIndex("Symbol"));
        _w.Write((byte)0);
        // 0 (PERIOD_CURRENT)
        Emit(OpCode.PUSH_INT); _w.Write(0);
        // <shift expr>
        EmitExpr(index);
        // iFunc(Symbol, 0, shift)
        Emit(OpCode.CALL_BUILTIN);
        _w.Write((ushort)BuiltinIndex(iFunc));
        _w.Write((byte)3);
        return true;
    }

    // MQL4 series accessor → iXxx builtin
    private static readonly Dictionary<string, string> SeriesBuiltin = new()
    {
        ["Close"]  = "iClose",
        ["Open"]   = "iOpen",
        ["High"]   = "iHigh",
        ["Low"]    = "iLow",
        ["Volume"] = "iVolume",
        ["Time"]   = "iTime",
    };

    /// <summary>
    /// Resolution order is local, global, enum constant, known builtin, then a builtin named
    /// "__const_" plus the identifier, so a local hides an enum member of the same name.
    /// </summary>
    private void EmitLoad(string name)
    {
        if (_locals != null && _locals.TryGetValue(name, out int loc))
        { Emit(OpCode.LOAD_LOCAL); _w.Write((ushort)loc); return; }
        if (_globalSlots.TryGetValue(name, out int g))
        { Emit(OpCode.LOAD_GLOBAL); _w.Write((ushort)g); return; }
        if (_enumConsts.TryGetValue(name, out int ec))
        { Emit(OpCode.PUSH_INT); _w.Write(ec); return; }
        // Zero-arg builtins can be referenced as idents (e.g. `Symbol`
        // without parentheses). Fall back to the builtin path for any
        // known builtin name.
        if (Builtins.GetImpl(name) != null)
        {
            // Direct CALL_BUILTIN with 0 args.
            Emit(OpCode.CALL_BUILTIN);
            _w.Write((ushort)BuiltinIndex(name));
            _w.Write((byte)0);
            return;
        }
        // Last resort — resolve as a named constant builtin.
        Emit(OpCode.CALL_BUILTIN);
        _w.Write((ushort)BuiltinIndex("__const_" + name));
        _w.Write((byte)0);
    }

    /// <summary>
    /// Adds a double zero so the value becomes a double with the same magnitude; for example, 7
    /// becomes 7.0.
    /// </summary>
    private void EmitToDouble()
    {
        Emit(OpCode.PUSH_DOUBLE); _w.Write(0.0);
        Emit(OpCode.ADD);
    }

    /// <summary>
    /// Only locals and globals can be assigned; enum constants and builtins are not found here and
    /// go to Fail.
    /// </summary>
    private void EmitStore(string name)
    {
        if (_locals != null && _locals.TryGetValue(name, out int loc))
        { Emit(OpCode.STORE_LOCAL); _w.Write((ushort)loc); return; }
        if (_globalSlots.TryGetValue(name, out int g))
        { Emit(OpCode.STORE_GLOBAL); _w.Write((ushort)g); return; }
        Fail("undefined variable '" + name + "'");
    }

    /// <summary>
    /// A repeated string gets its existing index, so equal field names and descriptors share one
    /// pool entry.
    /// </summary>
    private int Intern(string s)
    {
        if (_constPool.TryGetValue(s, out int idx)) return idx;
        idx = _prog.Constants.Count;
        _prog.Constants.Add(s);
        _constPool[s] = idx;
        return idx;
    }

    private void Emit(OpCode op)
    {
        // Keys are instruction-start offsets; patches write operands without calling Emit, so they
        // add no entries.
        if (_currentLine > 0) _prog.LineMap[(int)_codeBuf.Position] = _currentLine;
        _w.Write((byte)op);
    }

    private int ReservePatch()
    {
        // Returns the operand offset so PatchTo can overwrite exactly these 4 bytes later.
        int pos = (int)_codeBuf.Position;
        _w.Write(0); // placeholder 4 bytes
        return pos;
    }

    private void PatchTo(int patchPos)
    {
        // The jump target is the current end of code, which is wherever the next instruction will
        // be emitted. The position is restored afterwards, so emission goes on at the end.
        int target = (int)_codeBuf.Position;
        long save = _codeBuf.Position;
        _codeBuf.Position = patchPos;
        _w.Write(target);
        _codeBuf.Position = save;
    }

    private void WriteAbs(int target)
    {
        // Used for backward jumps whose target offset is already known.
        _w.Write(target);
    }

    private void PatchBreaks(int from)
    {
        // Each break placeholder of this loop gets the current position, just past the loop; the
        // entries are then dropped so an outer loop does not patch them again.
        for (int i = from; i < _breakPatches.Count; i++) PatchTo(_breakPatches[i]);
        _breakPatches.RemoveRange(from, _breakPatches.Count - from);
    }

    /// <summary>
    /// Unlike PatchTo, the target is passed in, because continues point back to the loop start or
    /// to the post expression rather than to the current position.
    /// </summary>
    private void PatchContinues(int from, int target)
    {
        long save = _codeBuf.Position;
        for (int i = from; i < _continuePatches.Count; i++)
        {
            _codeBuf.Position = _continuePatches[i];
            _w.Write(target);
        }
        _codeBuf.Position = save;
        _continuePatches.RemoveRange(from, _continuePatches.Count - from);
    }

    /// <summary>
    /// Type names not listed, including struct and enum type names, default to int 0.
    /// </summary>
    private static object? DefaultFor(string type) => type switch
    {
        "int" or "datetime" or "color" => 0,
        "double" => 0.0,
        "string" => "",
        "bool" => false,
        _ => 0,
    };

    /// <summary>
    /// Only literals fold: -1.5 gives -1.5, while an expression such as 1+2 returns null and the
    /// caller keeps the type default.
    /// </summary>
    private static object? ConstValue(ExprNode e) => e switch
    {
        IntLit l => l.Value,
        DoubleLit l => l.Value,
        StringLit l => l.Value,
        BoolLit l => l.Value,
        UnaryExpr { Op: "-", Operand: IntLit l } => -l.Value,
        UnaryExpr { Op: "-", Operand: DoubleLit l } => -l.Value,
        _ => null,
    };

    /// <summary>
    /// Builtin indexes are fixed at compile time and written as 2-byte operands.
    /// </summary>
    private static int BuiltinIndex(string name) => Builtins.Index(name);
}
