/*
 * Drives EaStudioViewModel over the fixture's API the way the editor window would. Text goes in
 * through OnEditorTextChanged, then compile, backtest, debug, share, export and import run as
 * commands. Their outcomes show up in Problems, Console, events, and the file and clipboard
 * callbacks the tests set.
 */
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.Tests;

public class EaStudioViewModelTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private const string Steps = "int start()\n{\n   int a = 1;\n   int b = a + 2;\n   Print(b);\n   return(0);\n}\n";

    /// <summary>
    /// Buys when the 5-bar simple average is above the 20-bar one and closes the selected order
    /// when it falls below.
    /// </summary>
    private const string MaCross = """
        extern double Lots = 0.1;
        int start()
        {
           double fast = iMA(NULL, 0, 5, 0, MODE_SMA, PRICE_CLOSE, 0);
           double slow = iMA(NULL, 0, 20, 0, MODE_SMA, PRICE_CLOSE, 0);
           if (OrdersTotal() == 0 && fast > slow) OrderSend(Symbol(), OP_BUY, Lots, Ask, 3, 0, 0);
           if (OrdersTotal() > 0 && fast < slow && OrderSelect(0, SELECT_BY_POS)) OrderClose(OrderTicket(), OrderLots(), Bid, 3);
           return(0);
        }
        """;

    private EaStudioViewModel Vm(string source)
    {
        // Each test builds its own view model, so breakpoints, console lines and the selected EA
        // do not carry over between tests.
        var vm = new EaStudioViewModel(new EaStudioApi(server.Api));
        vm.OnEditorTextChanged(source);
        return vm;
    }

    [Fact]
    public async Task Compile_puts_errors_into_problems_on_their_line()
    {
        var vm = Vm("int start()\n{\n   int x = ;\n   return(0);\n}\n");
        await vm.CompileCommand.ExecuteAsync(null);
        Assert.Contains(vm.Problems, p => p.Line == 3);
    }

    [Fact]
    public async Task Backtest_fills_equity_values()
    {
        var vm = Vm(MaCross);
        bool updated = false;
        vm.ResultUpdated += () => updated = true;
        // Ten days back sets where the backtest range starts. The test needs the update event and
        // more than one equity point.
        vm.FromDate = DateTime.UtcNow.AddDays(-10);
        await vm.BacktestCommand.ExecuteAsync(null);
        Assert.True(updated);
        Assert.True(vm.EquityValues.Length > 1);
    }

    [Fact]
    public async Task Debug_pauses_on_a_breakpoint_steps_and_evaluates()
    {
        var vm = Vm(Steps);
        int? line = null;
        vm.CurrentLineChanged += l => line = l;
        vm.ToggleBreakpoint(3);
        await vm.StartDebugCommand.ExecuteAsync(null);
        Assert.True(vm.IsPaused);
        Assert.Equal(3, line);

        await vm.StepOverCommand.ExecuteAsync(null);
        Assert.Equal(4, line);
        Assert.Equal(("1", "int"), await vm.HoverEvalAsync("a"));
        await vm.StopDebugCommand.ExecuteAsync(null);
        Assert.Null(line);
    }

    [Fact]
    public async Task Saved_EA_is_shared_exports_as_ea4_and_imports_back()
    {
        var vm = Vm(Steps);
        vm.Name = "Steps";
        string? copied = null;
        vm.CopyToClipboardRequested += text => copied = text;
        // Sharing before a save is refused with a console message, and nothing is copied.
        await vm.ShareCommand.ExecuteAsync(null);
        Assert.Equal("Save the EA before sharing it", vm.Console[^1].Message);
        Assert.Null(copied);

        await vm.SaveCommand.ExecuteAsync(null);
        await vm.ShareCommand.ExecuteAsync(null);
        // Once saved, the link ends with the id of the EA named Steps in Eas.
        Assert.EndsWith($"/api/ea/{vm.Eas.Single(e => e.Name == "Steps").Id}", copied);
        byte[]? file = null;
        // The callback returns true only for the expected file name, so the success message also
        // proves the name was Steps.ea4.
        vm.SaveFileRequested = (name, bytes) => { file = bytes; return Task.FromResult(name == "Steps.ea4"); };
        await vm.ExportCommand.ExecuteAsync(null);
        Assert.Equal("Exported Steps.ea4", vm.Console[^1].Message);
        // The exported bytes begin with "EA4" followed by a zero byte.
        Assert.Equal("EA4\0"u8.ToArray(), file![..4]);

        // Importing takes the EA's name from the file name without its extension and lists it as
        // compiling.
        vm.OpenFileRequested = () => Task.FromResult<(string, byte[])?>(("Copy.ea4", file));
        await vm.ImportCommand.ExecuteAsync(null);
        Assert.Equal("Copy", vm.Name);
        Assert.Contains(vm.Eas, e => e.Name == "Copy" && e.Compiles);
    }

    [Fact]
    public async Task Empty_source_compile_and_step_without_session_are_refused()
    {
        // Whitespace only, so there is nothing to compile.
        var vm = Vm("   ");
        await vm.CompileCommand.ExecuteAsync(null);
        Assert.StartsWith("Nothing to compile", vm.Console[^1].Message);
        await vm.StepIntoCommand.ExecuteAsync(null);
        Assert.StartsWith("No debug session", vm.Console[^1].Message);
        Assert.Null(await vm.HoverEvalAsync("a"));
    }
}
