/*
 * Interprets compiled bytecode as a stack machine: it reads opcodes and little-endian operands
 * from the program's code array, uses one shared operand stack and a list of call frames, and
 * holds global slots typed by their declarations. The host sets extern inputs, runs the startup
 * function, and then calls the init, tick and deinit entry points. Each run pushes a frame and
 * loops until that frame returns, then trims the frames and the stack back on exit or error.
 * VmDebugger is consulted before every instruction and can hold the loop at line starts, reading
 * frames and scopes through the Vm's debugger views while it waits.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace DorlaZo.Mql4Runtime;

/// <summary>Runs a compiled <see cref="Ea4Program"/> against a <see cref="VmContext"/>.</summary>
public class Vm
{
    private readonly Ea4Program _prog;
    private readonly VmContext _ctx;
    /// <summary>
    /// Globals are indexed by slot; _globalTypes holds each slot's declared type name so that every
    /// store converts the value to that type.
    /// </summary>
    private readonly object?[] _globals;
    private readonly string[] _globalTypes;
    /// <summary>
    /// Extern input values by global name, read only when RunStartupAsync initialises the globals.
    /// </summary>
    private readonly Dictionary<string, object?> _inputs = new();
    // Source line of each instruction offset (0 = none), and the offsets where a new line begins.
    private readonly int[] _lines;
    private readonly bool[] _lineStarts;
    /// <summary>
    /// Call stack with the innermost frame last; _ops is one operand stack shared by all frames,
    /// and each frame remembers its own base height.
    /// </summary>
    private readonly List<Frame> _frames = new();
    private readonly List<object?> _ops = new();

    /// <summary>
    /// Sp is the operand stack height when the frame was entered, after its arguments were popped,
    /// and RET_VAL cuts the stack back to it. Pc starts at the function's entry offset, and Line
    /// holds the last source line seen in this frame.
    /// </summary>
    private sealed class Frame(Ea4Function fn, object?[] locals, int sp)
    {
        public readonly Ea4Function Fn = fn;
        public readonly object?[] Locals = locals;
        public readonly int Sp = sp;
        public int Pc = fn.EntryOffset;
        public int Line;
    }

    public Vm(Ea4Program prog, VmContext ctx)
    {
        _prog = prog;
        _ctx = ctx;
        // The slot count is the highest SlotIndex plus one, so globals at slots 0 and 2 give three
        // slots, with slot 1 left null.
        int slots = prog.Globals.Count == 0 ? 0 : prog.Globals.Max(g => g.SlotIndex) + 1;
        _globals = new object?[slots];
        _globalTypes = new string[slots];
        foreach (var g in prog.Globals) _globalTypes[g.SlotIndex] = g.Type;
        _lines = new int[prog.Code.Length];
        _lineStarts = new bool[prog.Code.Length];
        int prev = 0;
        // Offsets are visited in order, so a line start is any mapped offset whose line differs
        // from the previous mapped one: with 0→5, 4→5 and 9→6, offsets 0 and 9 start lines and 4
        // does not. Offsets past the end of the code are ignored.
        foreach (var (offset, line) in prog.LineMap.OrderBy(kv => kv.Key))
        {
            if (offset >= _lines.Length) continue;
            _lines[offset] = line;
            _lineStarts[offset] = line != prev;
            prev = line;
        }
    }

    /// <summary>Null: no debugging, full speed.</summary>
    public VmDebugger? Debugger { get; set; }

    /// <summary>Sets an extern input by global name; applied by <see cref="RunStartupAsync"/>.</summary>
    public void SetInput(string name, object? value) => _inputs[name] = value;

    public Task RunStartupAsync()
    {
        // Globals are reset on each call: an extern that has an input gets it converted to the
        // declared type, and every other global gets its compiled initial value.
        foreach (var g in _prog.Globals)
            _globals[g.SlotIndex] = g.IsExtern && _inputs.TryGetValue(g.Name, out var v) ? Coerce(v, g.Type) : g.InitValue;
        // FindIndex yields -1 when there is no startup function, which RunAsync treats as nothing
        // to run.
        return RunAsync(_prog.Functions.FindIndex(f => f.Name == "__startup__"));
    }

    public Task RunInitAsync() => RunAsync(_prog.InitEntryPoint);
    public Task RunTickAsync() => RunAsync(_prog.EntryPoint);
    public Task RunDeinitAsync() => RunAsync(_prog.DeinitEntryPoint);

    private async Task RunAsync(int fnIndex)
    {
        // An out-of-range index, such as a missing entry point, runs nothing.
        if (fnIndex < 0 || fnIndex >= _prog.Functions.Count) return;
        // Frame depth and stack height on entry; the finally block restores both, so a failed run
        // leaves nothing behind for the next one.
        int depth0 = _frames.Count, sp0 = _ops.Count;
        var code = _prog.Code;
        var f = Enter(_prog.Functions[fnIndex], 0);
        try
        {
            while (true)
            {
                int at = f.Pc;
                // Only mapped offsets update the frame's line, so instructions between mapped
                // offsets report the last line seen.
                if (_lines[at] != 0) f.Line = _lines[at];
                if (Debugger is { } dbg)
                {
                    // Checked before each instruction so that Stop takes effect even between line
                    // starts; a pause is only considered where a new line begins.
                    dbg.ThrowIfStopped();
                    if (_lineStarts[at]) await dbg.AtLineAsync(this, f.Line, _frames.Count);
                }
                var op = (OpCode)code[f.Pc++];
                switch (op)
                {
                    // Operands follow the opcode inline. Ints and jump targets take 4 bytes and
                    // doubles 8. Constant, local, global, function and builtin indexes take 2.
                    // Bools, argument counts and array type codes take 1. Each reader advances Pc
                    // past its operand.
                    case OpCode.PUSH_INT: Push(I32(f)); break;
                    case OpCode.PUSH_DOUBLE: Push(BinaryPrimitives.ReadDoubleLittleEndian(code.AsSpan(f.Pc))); f.Pc += 8; break;
                    case OpCode.PUSH_STR: Push(_prog.Constants[U16(f)]); break;
                    case OpCode.PUSH_BOOL: Push(code[f.Pc++] != 0); break;
                    case OpCode.PUSH_NULL: Push(null); break;
                    case OpCode.LOAD_LOCAL: Push(f.Locals[U16(f)]); break;
                    case OpCode.STORE_LOCAL: f.Locals[U16(f)] = Pop(); break;
                    case OpCode.LOAD_GLOBAL: Push(_globals[U16(f)]); break;
                    // Global stores convert to the slot's declared type, so storing 2.7 into an
                    // int global keeps 2; local stores keep the value as it is.
                    case OpCode.STORE_GLOBAL: { int s = U16(f); _globals[s] = Coerce(Pop(), _globalTypes[s]); break; }
                    case OpCode.NEG: { var a = Pop(); Push(a is double d ? -d : (object)-I(a)); break; }
                    case OpCode.NOT: Push(!Truthy(Pop())); break;
                    case OpCode.BNOT: Push(~I(Pop())); break;
                    case OpCode.DUP: Push(_ops[^1]); break;
                    case OpCode.POP: Pop(); break;
                    // Jump targets are absolute offsets into the code array, not relative to the
                    // current Pc.
                    case OpCode.JUMP: f.Pc = I32(f); break;
                    case OpCode.JUMP_IF_FALSE: { int t = I32(f); if (!Truthy(Pop())) f.Pc = t; break; }
                    case OpCode.JUMP_IF_TRUE: { int t = I32(f); if (Truthy(Pop())) f.Pc = t; break; }
                    // The 2-byte function index is read before the 1-byte argument count; the new
                    // frame becomes current and runs until its RET_VAL.
                    case OpCode.CALL_USER: { var fn = _prog.Functions[U16(f)]; f = Enter(fn, code[f.Pc++]); break; }
                    case OpCode.CALL_BUILTIN:
                    {
                        // Arguments come off the stack last first, so args[0] is the first one
                        // pushed; an unknown builtin still consumes its arguments and pushes null.
                        var impl = Builtins.GetImpl(Builtins.Name(U16(f)));
                        var args = new object?[code[f.Pc++]];
                        for (int i = args.Length - 1; i >= 0; i--) args[i] = Pop();
                        Push(impl == null ? null : await impl(_ctx, args));
                        break;
                    }
                    case OpCode.RET_VAL:
                    {
                        var v = Pop();
                        // Drops anything the callee left above its base, then drops the frame.
                        // When the run's own frame returns, the value is discarded and the run
                        // ends; otherwise the value is pushed for the caller.
                        _ops.RemoveRange(f.Sp, _ops.Count - f.Sp);
                        _frames.RemoveAt(_frames.Count - 1);
                        if (_frames.Count == depth0) return;
                        f = _frames[^1];
                        Push(v);
                        break;
                    }
                    case OpCode.LOAD_INDEX: { int i = I(Pop()); Push(AsArray(Pop()).Get(i)); break; }
                    // The stack holds array, index and value, with the value on top; the converted
                    // value is pushed back so an assignment can be used as an expression.
                    case OpCode.STORE_INDEX:
                    {
                        var v = Pop();
                        int i = I(Pop());
                        var arr = AsArray(Pop());
                        v = Coerce(v, arr.ElemType);
                        arr.Set(i, v!);
                        Push(v);
                        break;
                    }
                    case OpCode.LOAD_FIELD: { var name = (string)_prog.Constants[U16(f)]; Push(AsStruct(Pop()).Get(name)); break; }
                    case OpCode.STORE_FIELD:
                    {
                        var name = (string)_prog.Constants[U16(f)];
                        var v = Pop();
                        var st = AsStruct(Pop());
                        // A field keeps the type of its declared default.
                        v = Coerce(v, st.Get(name) switch { int => "int", double => "double", string => "string", bool => "bool", _ => "" });
                        // A field whose current value is none of these types maps to "", and
                        // Coerce then leaves the new value unchanged.
                        st.Set(name, v);
                        Push(v);
                        break;
                    }
                    // The element type comes from a 1-byte code and the length from the stack.
                    case OpCode.NEW_ARRAY: Push(new Mql4Array(ArrayTypeCode.Name(code[f.Pc++]), I(Pop()))); break;
                    case OpCode.NEW_STRUCT: Push(Mql4Struct.FromDescriptor((string)_prog.Constants[U16(f)])); break;
                    case OpCode.NEW_STRUCT_ARRAY:
                    {
                        var desc = (string)_prog.Constants[U16(f)];
                        // The element type name is the descriptor text before the first ';'. The
                        // array is created empty and then resized to the popped length, with
                        // StructDesc already set.
                        var arr = new Mql4Array(desc.Split(';')[0], 0) { StructDesc = desc };
                        arr.Resize(I(Pop()));
                        Push(arr);
                        break;
                    }
                    case >= OpCode.ADD and <= OpCode.MOD or >= OpCode.EQ and <= OpCode.GE
                        or OpCode.BAND or OpCode.BOR or OpCode.BXOR or OpCode.SHL or OpCode.SHR:
                    {
                        // The right operand is on top, so it is popped first: for 7 - 2 the stack
                        // holds 7 then 2.
                        var b = Pop();
                        Push(Binary(op, Pop(), b));
                        break;
                    }
                    // Also reached by bytes that are not opcodes at all.
                    default: throw new InvalidOperationException($"invalid opcode {op} at offset {at}");
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Runtime errors are wrapped with the current frame's source line.
            // OperationCanceledException passes through unwrapped, so a debugger stop ends the run
            // without being reported as a script error.
            throw new InvalidOperationException($"runtime error in line {f.Line}: {e.Message}", e);
        }
        finally
        {
            _frames.RemoveRange(depth0, _frames.Count - depth0);
            _ops.RemoveRange(sp0, _ops.Count - sp0);
        }
    }

    /// <summary>Pops argc arguments into the parameter slots; missing parameters keep the default (null).</summary>
    private Frame Enter(Ea4Function fn, int argc)
    {
        // Locals beyond the parameters start null.
        var locals = new object?[fn.LocalCount];
        // Arguments are popped last first, and any beyond ParamCount are popped and dropped: with
        // two parameters and three arguments, the third is discarded.
        for (int i = argc - 1; i >= 0; i--)
        {
            var v = Pop();
            if (i < fn.ParamCount) locals[i] = v;
        }
        // The frame's base is taken after the arguments are gone, so they are not part of its
        // stack.
        var f = new Frame(fn, locals, _ops.Count);
        _frames.Add(f);
        return f;
    }

    private void Push(object? v) => _ops.Add(v);
    private object? Pop()
    {
        var v = _ops[^1];
        _ops.RemoveAt(_ops.Count - 1);
        return v;
    }

    /// <summary>
    /// Both read little-endian at Pc and move Pc past the operand.
    /// </summary>
    private int I32(Frame f) { int v = BinaryPrimitives.ReadInt32LittleEndian(_prog.Code.AsSpan(f.Pc)); f.Pc += 4; return v; }
    private int U16(Frame f) { int v = BinaryPrimitives.ReadUInt16LittleEndian(_prog.Code.AsSpan(f.Pc)); f.Pc += 2; return v; }

    private static Mql4Array AsArray(object? v) => v as Mql4Array ?? throw new InvalidOperationException("index on a value that is not an array");
    private static Mql4Struct AsStruct(object? v) => v as Mql4Struct ?? throw new InvalidOperationException("field access on a value that is not a struct");

    private static bool Truthy(object? v) => DebugEval.Truthy(v!);

    /// <summary>
    /// Doubles truncate toward zero (2.9 → 2, -2.9 → -2). Strings parse with the invariant culture
    /// or give 0, and anything unrecognised gives 0.
    /// </summary>
    private static int I(object? v) => v switch
    {
        int i => i, double d => (int)d, bool b => b ? 1 : 0, long l => (int)l,
        string s => int.TryParse(s, CultureInfo.InvariantCulture, out var n) ? n : 0, _ => 0,
    };

    private static double D(object? v) => v switch
    {
        double d => d, int i => i, bool b => b ? 1 : 0, long l => l,
        string s => double.TryParse(s, CultureInfo.InvariantCulture, out var n) ? n : 0, _ => 0,
    };

    /// <summary>
    /// Null prints as empty. Doubles print with 16 significant digits in invariant form, so 0.1 +
    /// 0.2 prints as 0.3.
    /// </summary>
    private static string S(object? v) => v switch
    {
        null => "", string s => s, bool b => b ? "true" : "false",
        double d => d.ToString("G16", CultureInfo.InvariantCulture), _ => v.ToString() ?? "",
    };

    /// <summary>An assignment converts the value to the variable's type (arrays and structs stay as they are).</summary>
    private static object? Coerce(object? v, string type) => v is Mql4Array or Mql4Struct ? v : type switch
    {
        "int" or "datetime" or "color" => I(v),
        "double" or "float" => D(v),
        "string" => S(v),
        "bool" => Truthy(v),
        _ => v,
    };

    /// <summary>MQL4 binary operators: a string operand makes + a join and comparisons textual; a double operand
    /// makes arithmetic double; otherwise int (bools count as 0/1). Division by zero is a runtime error.</summary>
    private static object Binary(OpCode op, object? a, object? b)
    {
        // Strings are checked first, so "a" + 1 gives "a1", and "10" < "9" is true because the
        // comparison is ordinal text.
        if (a is string || b is string)
        {
            string x = S(a), y = S(b);
            int c = string.CompareOrdinal(x, y);
            return op switch
            {
                OpCode.ADD => x + y,
                OpCode.EQ => c == 0, OpCode.NEQ => c != 0, OpCode.LT => c < 0, OpCode.GT => c > 0, OpCode.LE => c <= 0, OpCode.GE => c >= 0,
                _ => throw new InvalidOperationException($"operator {op} is not defined for strings"),
            };
        }
        // Bitwise and shift operators skip the double branch and truncate both sides to int: 5.5 &
        // 3 gives 5 & 3 = 1, while 7.0 / 2 gives 3.5 and 7 / 2 gives 3.
        if ((a is double || b is double) && op is not (OpCode.BAND or OpCode.BOR or OpCode.BXOR or OpCode.SHL or OpCode.SHR))
        {
            double x = D(a), y = D(b);
            return op switch
            {
                OpCode.ADD => x + y, OpCode.SUB => x - y, OpCode.MUL => x * y,
                OpCode.DIV => y == 0 ? throw ZeroDivide() : x / y,
                OpCode.MOD => y == 0 ? throw ZeroDivide() : x % y,
                OpCode.EQ => x == y, OpCode.NEQ => x != y, OpCode.LT => x < y, OpCode.GT => x > y, OpCode.LE => x <= y, _ => x >= y,
            };
        }
        int i = I(a), j = I(b);
        return op switch
        {
            OpCode.ADD => i + j, OpCode.SUB => i - j, OpCode.MUL => i * j,
            OpCode.DIV => j == 0 ? throw ZeroDivide() : i / j,
            OpCode.MOD => j == 0 ? throw ZeroDivide() : i % j,
            OpCode.EQ => i == j, OpCode.NEQ => i != j, OpCode.LT => i < j, OpCode.GT => i > j, OpCode.LE => i <= j, OpCode.GE => i >= j,
            OpCode.BAND => i & j, OpCode.BOR => i | j, OpCode.BXOR => i ^ j, OpCode.SHL => i << j, _ => i >> j,
        };
    }

    private static InvalidOperationException ZeroDivide() => new("zero divide");

    // --- debugger views (read while paused) ---

    private IEnumerable<(string Name, object? Value, string Scope)> Variables(Frame f) =>
        f.Fn.LocalNames.Take(f.Locals.Length).Select((n, i) => (n, f.Locals[i], "local")).Where(v => v.n != "")
            .Concat(_prog.Globals.Select(g => (g.Name, _globals[g.SlotIndex], "global")));

    /// <summary>
    /// Index 0 is the innermost frame, so debugger frame numbers count outward from the current
    /// call.
    /// </summary>
    private Frame FrameAt(int index) => _frames[_frames.Count - 1 - index];

    /// <summary>
    /// Built while paused; each variable carries its formatted text, inferred type, scope and raw
    /// value.
    /// </summary>
    internal IReadOnlyList<DebugFrame> DebugFrames() => Enumerable.Range(0, _frames.Count).Select(i =>
        new DebugFrame(i, FrameAt(i).Fn.Name, FrameAt(i).Line, Variables(FrameAt(i))
            .Select(v => new DebugVariable(v.Name, DebugEval.Format(v.Value!), DebugEval.Infer(v.Value!), v.Scope, v.Value)).ToList())).ToList();

    /// <summary>The frame's locals and all globals by name (a local hides a global of the same name).</summary>
    internal IReadOnlyDictionary<string, object> Scope(int frameIndex)
    {
        var scope = new Dictionary<string, object>();
        // TryAdd keeps the first entry, and locals come first.
        foreach (var v in Variables(FrameAt(frameIndex))) scope.TryAdd(v.Name, v.Value!);
        return scope;
    }
}

/// <summary>
/// Line debugger for a <see cref="Vm"/>: the VM calls it at each instruction offset that starts a source line and
/// it pauses there on a holding breakpoint, at the end of a step or at a run-to line. Resume may also be called
/// before a run (e.g. "into" to stop on the first line).
/// </summary>
public sealed class VmDebugger
{
    /// <summary>Source line → condition (null = always). Writers from another thread lock on it.</summary>
    public Dictionary<int, string?> Breakpoints { get; } = new();
    /// <summary>
    /// Paused exactly while a gate is waiting to be released.
    /// </summary>
    public bool IsPaused => _gate != null;
    public int CurrentLine { get; private set; }
    public IReadOnlyList<DebugFrame> Frames { get; private set; } = [];
    public event Action? Paused;

    /// <summary>
    /// _gate holds the paused VM until Release completes it. _depth is the frame depth a step
    /// compares against, _pausedDepth is the depth of the last pause, and _runTo is the run-to line
    /// or -1.
    /// </summary>
    private volatile TaskCompletionSource? _gate;
    private volatile bool _stopped;
    private Vm? _vm;
    private string _mode = "continue";
    private int _depth, _pausedDepth, _runTo = -1;

    public IReadOnlyDictionary<string, object> Scope(int frameIndex) => _vm?.Scope(frameIndex) ?? new Dictionary<string, object>();

    /// <summary>
    /// Stepping is measured from the depth of the last pause. After a pause at depth 2, "over" next
    /// pauses at a line start at depth 2 or less, skipping lines inside calls, and "out" pauses at
    /// depth 1 or less. The mode persists, so after "into" every line start pauses until another
    /// mode is set.
    /// </summary>
    public void Resume(string mode)
    {
        if (mode is not ("continue" or "into" or "over" or "out")) throw new ArgumentException("unknown resume mode: " + mode, nameof(mode));
        _mode = mode;
        _depth = _pausedDepth;
        _runTo = -1;
        Release();
    }

    /// <summary>
    /// Runs in continue mode until the line is reached; a breakpoint met first still pauses, and
    /// the target stays set until the next Resume.
    /// </summary>
    public void RunTo(int line)
    {
        _mode = "continue";
        _runTo = line;
        Release();
    }

    public void Stop()
    {
        // The VM sees the flag at its next instruction, or as soon as a pending pause is released,
        // and stops with OperationCanceledException.
        _stopped = true;
        Release();
    }

    private void Release()
    {
        // Frames are cleared because they describe the pause being left. The exchange takes the
        // gate atomically, so releases from two threads complete it only once.
        Frames = [];
        Interlocked.Exchange(ref _gate, null)?.TrySetResult();
    }

    internal void ThrowIfStopped()
    {
        if (_stopped) throw new OperationCanceledException("debugging stopped");
    }

    internal async ValueTask AtLineAsync(Vm vm, int line, int depth)
    {
        _vm = vm;
        // "into" pauses at every line start, while "over" and "out" compare the depth with the
        // step depth. A run-to line or a holding breakpoint pauses in any mode, including
        // continue.
        bool pause = _mode switch { "into" => true, "over" => depth <= _depth, "out" => depth < _depth, _ => false }
                     || line == _runTo || BreakpointHolds(line);
        if (!pause) return;
        // The line and frames are captured before anyone is told of the pause.
        _pausedDepth = depth;
        CurrentLine = line;
        Frames = vm.DebugFrames();
        // Continuations run asynchronously, so the thread calling Resume does not go on to run the
        // VM's loop itself.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _gate = gate;
        // A Stop that arrived just before the gate was set would otherwise leave this pause
        // waiting with nobody to release it.
        if (_stopped) Release();
        Paused?.Invoke();
        await gate.Task;
        // Resumed by Stop: end the run rather than go on.
        ThrowIfStopped();
    }

    private bool BreakpointHolds(int line)
    {
        string? cond;
        // Only the lookup is under the lock; the condition is evaluated after the lock is
        // released.
        lock (Breakpoints)
            if (!Breakpoints.TryGetValue(line, out cond)) return false;
        if (string.IsNullOrWhiteSpace(cond)) return true;
        // Conditions evaluate in the innermost frame's scope, and one that fails to evaluate does
        // not pause.
        var r = DebugEval.Eval(cond, _vm!.Scope(0));
        return r.Ok && DebugEval.Truthy(r.Raw!);
    }
}
