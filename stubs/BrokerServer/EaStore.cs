// Part of the stand-in for the broker's backend: the accounts' saved EAs.
using DorlaZo.Mql4Runtime;

namespace BrokerServer;

/// <summary>One saved EA: its source (empty for one uploaded as .ea4) and its program when it compiles.</summary>
public sealed class StoredEa
{
    public int Id { get; init; }
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public Ea4Program? Program { get; set; }
    public List<CompileError> Errors { get; set; } = new();
    public DateTime UpdatedAt { get; set; }
    public bool Compiles => Program != null;
}

/// <summary>The users' EAs, kept per account login; hosted EAs run from here too.</summary>
public sealed class EaStore
{
    private readonly Dictionary<long, List<StoredEa>> _byAccount = new();
    private int _nextId;

    private List<StoredEa> For(long login) =>
        _byAccount.TryGetValue(login, out var list) ? list : _byAccount[login] = new List<StoredEa>();

    public IReadOnlyList<StoredEa> List(long login) { lock (_byAccount) return For(login).ToList(); }

    public StoredEa? Get(long login, int id) { lock (_byAccount) return For(login).FirstOrDefault(e => e.Id == id); }

    /// <summary>A null id adds a new EA; an id not in this account's list gives null.</summary>
    public StoredEa? Save(long login, int? id, string name, string source)
    {
        var (prog, errors) = Compile(source, name);
        lock (_byAccount)
        {
            var ea = id is null ? Add(login) : For(login).FirstOrDefault(e => e.Id == id);
            if (ea == null) return null;
            ea.Name = name;
            ea.Source = source;
            ea.Program = prog;
            ea.Errors = errors;
            ea.UpdatedAt = DateTime.UtcNow;
            return ea;
        }
    }

    public StoredEa AddCompiled(long login, string name, Ea4Program prog)
    {
        lock (_byAccount)
        {
            var ea = Add(login);
            ea.Name = name;
            ea.Program = prog;
            ea.UpdatedAt = DateTime.UtcNow;
            return ea;
        }
    }

    private StoredEa Add(long login)
    {
        var ea = new StoredEa { Id = ++_nextId };
        For(login).Add(ea);
        return ea;
    }

    public bool Remove(long login, int id) { lock (_byAccount) return For(login).RemoveAll(e => e.Id == id) > 0; }

    /// <summary>
    /// Lexer, Parser and Compiler in recover mode, so every error comes back with its line and
    /// column; the program is null unless there are none.
    /// </summary>
    public static (Ea4Program? Program, List<CompileError> Errors) Compile(string source, string name)
    {
        var lexer = new Lexer(source, recover: true);
        var parser = new Parser(lexer.Tokenize(), recover: true);
        var ast = parser.ParseProgram();
        var errors = lexer.Errors.Concat(parser.Errors).ToList();
        var compiler = new Compiler(recover: true);
        Ea4Program? prog = null;
        try { prog = compiler.Compile(ast, name); }
        catch (Exception ex) { errors.Add(new CompileError(compiler.CurrentLine, 0, ex.Message)); }
        errors.AddRange(compiler.Errors);
        errors = errors.Distinct().OrderBy(e => e.Line).ThenBy(e => e.Column).ToList();
        return (errors.Count == 0 ? prog : null, errors);
    }
}
