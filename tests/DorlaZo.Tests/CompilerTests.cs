/*
 * Checks the MQL4 toolchain: Lexer tokens feed the Parser, and the Compiler turns its tree into an
 * Ea4Program with globals, functions, entry points, code and a line map. Recover mode must gather
 * each error with its line instead of stopping at the first. A saved program must load back part
 * for part, and DebugEval must evaluate expressions over a scope of live values.
 */
using DorlaZo.Mql4Runtime;

namespace DorlaZo.Tests;

public class CompilerTests
{
    /// <summary>
    /// Shared with DesktopTests. It mixes an extern with a default, a two-name declaration, a
    /// struct type, an array, a struct-typed global and a helper called from init, so one compile
    /// touches each of these paths.
    /// </summary>
    internal const string SampleEa = """
        extern int Period = 14;
        int a, b;
        struct Level { double price; int hits; };
        double prices[10];
        Level last;

        int Twice(int x) { return x * 2; }

        int init() { b = Twice(Period); return 0; }

        int start()
        {
           prices[0] = Bid;
           last.price = prices[0];
           a = b + 1;
           return 0;
        }
        """;

    /// <summary>
    /// Each stage runs with its default settings. In that mode the lexer throws on bad input, as
    /// the recover test shows.
    /// </summary>
    internal static Ea4Program Compile(string src) =>
        new Compiler().Compile(new Parser(new Lexer(src).Tokenize()).ParseProgram(), "test");

    [Fact]
    public void EaWithExternFunctionArrayAndStructCompiles()
    {
        var prog = Compile(SampleEa);

        // Globals keep their declaration order. Level declares a type, not a variable, so it is
        // absent from the list.
        Assert.Equal(["Period", "a", "b", "prices", "last"], prog.Globals.Select(g => g.Name));
        var period = prog.Globals[0];
        Assert.True(period.IsExtern);
        Assert.Equal(14, period.InitValue);
        Assert.Contains(prog.Functions, f => f.Name == "Twice" && f.ParamCount == 1);
        // EntryPoint and InitEntryPoint index into Functions. With no deinit in the source,
        // DeinitEntryPoint is -1, and the compiler adds a __startup__ function of its own.
        Assert.Equal("start", prog.Functions[prog.EntryPoint].Name);
        Assert.Equal("init", prog.Functions[prog.InitEntryPoint].Name);
        Assert.Equal(-1, prog.DeinitEntryPoint);
        Assert.Contains(prog.Functions, f => f.Name == "__startup__");
        Assert.NotEmpty(prog.Code);
    }

    [Fact]
    public void RecoverModeListsEveryErrorWithItsLine()
    {
        var lexer = new Lexer("int x = 1;\nstring s = \"open;\n", recover: true);
        var tokens = lexer.Tokenize();
        Assert.Contains(lexer.Errors, e => e.Line == 2);
        lexer = new Lexer("int ok = 1;\ndouble e = 1e;\n", recover: true);
        Assert.Equal(TokenType.Eof, lexer.Tokenize()[^1].Type);
        Assert.Equal([2], lexer.Errors.Select(e => e.Line));
        Assert.Throws<LexException>(() => new Lexer("double e = 1e;").Tokenize());

        var parser = new Parser(new Lexer("int f() { return 1 }\nint ok;\ndouble g( { }\n").Tokenize(), recover: true);
        parser.ParseProgram();
        Assert.Equal([1, 3], parser.Errors.Select(e => e.Line));
        Assert.All(parser.Errors, e => Assert.True(e.Column > 0));

        var compiler = new Compiler(recover: true);
        compiler.Compile(new Parser(new Lexer("int start()\n{\n  y = 1;\n  return 0;\n}\n").Tokenize()).ParseProgram(), "t");
        Assert.Contains(compiler.Errors, e => e.Line == 3);
    }

    [Fact]
    public void Ea4SaveAndLoadRoundTrips()
    {
        var prog = Compile(SampleEa);
        using var ms = new MemoryStream();
        prog.Save(ms);
        ms.Position = 0;
        var back = Ea4Program.Load(ms);

        // Compares the code, the function table, the globals, the entry point and the line map one
        // part at a time.
        Assert.Equal(prog.Code, back.Code);
        Assert.Equal(prog.Functions.Select(f => (f.Name, f.ParamCount, f.LocalCount, f.EntryOffset)),
                     back.Functions.Select(f => (f.Name, f.ParamCount, f.LocalCount, f.EntryOffset)));
        Assert.Equal(prog.Globals.Select(g => (g.Name, g.IsExtern, g.InitValue)), back.Globals.Select(g => (g.Name, g.IsExtern, g.InitValue)));
        Assert.Equal(prog.EntryPoint, back.EntryPoint);
        Assert.Equal(prog.LineMap, back.LineMap);
        // Five arbitrary bytes are not a saved program, and Load reports that as
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Ea4Program.Load(new MemoryStream([1, 2, 3, 4, 5])));
    }

    [Fact]
    public void GlobalMultiDeclarationDeclaresEveryName()
    {
        // b has an initializer and a does not; both must still become globals.
        var prog = Compile("int a, b = 3;\nint start() { b = 2; return b; }");
        Assert.Equal(["a", "b"], prog.Globals.Select(g => g.Name));
    }

    [Fact]
    public void DebugEvalKeepsIntegersIntAndEvaluatesOverScope()
    {
        // Element 1 holds 7 and x is 5, so "x * 2 + arr[1]" gives 5 * 2 + 7 = 17. With only int
        // operands the result stays int.
        var arr = new Mql4Array("int", 3);
        arr.Set(1, 7);
        var scope = new Dictionary<string, object> { ["x"] = 5, ["arr"] = arr };

        var r = DebugEval.Eval("x * 2 + arr[1]", scope);
        Assert.True(r.Ok, r.Error);
        Assert.Equal("17", r.Value);
        Assert.Equal("int", r.Type);
        Assert.Equal("int", DebugEval.Eval("2", scope).Type);
        // An unknown name fails the evaluation instead of taking a default value.
        Assert.False(DebugEval.Eval("missing + 1", scope).Ok);
    }
}
