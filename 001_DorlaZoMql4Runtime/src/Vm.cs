namespace DorlaZo.Mql4Runtime;

/// <summary>Runs a compiled <see cref="Ea4Program"/> against a <see cref="VmContext"/>.</summary>
public class Vm
{
    private readonly Ea4Program _prog;
    private readonly VmContext _ctx;

    public Vm(Ea4Program prog, VmContext ctx) { _prog = prog; _ctx = ctx; }

    public Task RunStartupAsync() => throw new NotImplementedException();
    public Task RunInitAsync() => throw new NotImplementedException();
    public Task RunTickAsync() => throw new NotImplementedException();
    public Task RunDeinitAsync() => throw new NotImplementedException();
}
