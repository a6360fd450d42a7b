// The caller's part for the app's tool windows, which the main window has no place to open:
//   dotnet run --project examples/OpenWindow -- <window> <server> <login> <password>
// It starts the app's own Avalonia setup (Program, App and its services), signs in the way the
// login window does, and opens the named window as its constructor expects.
using Avalonia.Controls;
using Avalonia.Threading;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.Views;
using Microsoft.Extensions.DependencyInjection;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: OpenWindow <order|modify|close|chart|ea|studio|hosted|pamm|copy|indicators|help> <server> <login> <password>");
    return 2;
}
int exitCode = 0;
DorlaZo.DesktopMac.Program.BuildAvaloniaApp().Start((_, _) =>
{
    var closed = new CancellationTokenSource();
    Dispatcher.UIThread.Post(async () =>
    {
        try
        {
            var window = await OpenAsync(args[0], args[1], args[2], args[3]);
            window.Closed += (_, _) => closed.Cancel();
            window.Show();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            exitCode = 1;
            closed.Cancel();
        }
    });
    Dispatcher.UIThread.MainLoop(closed.Token);
}, args);
return exitCode;

static async Task<Window> OpenAsync(string name, string server, string login, string password)
{
    var signIn = App.Services.GetRequiredService<LoginViewModel>();
    (signIn.Server, signIn.Login, signIn.Password) = (server, login, password);
    await signIn.SignInCommand.ExecuteAsync(null);
    if (signIn.ErrorMessage != "") throw new Exception(signIn.ErrorMessage);

    var api = App.Services.GetRequiredService<ApiService>();
    var signalR = App.Services.GetRequiredService<SignalRService>();
    async Task<Order> FirstOpenOrder() => (await api.GetOpenOrdersAsync(long.Parse(login))).FirstOrDefault()
        ?? throw new Exception("The account has no open order.");

    // One line per window.
    return name switch
    {
        "order" => new OrderEntryWindow { DataContext = new OrderEntryViewModel(api, signalR) },
        "modify" => new ModifyOrderWindow(new ModifyOrderViewModel(signalR, await FirstOpenOrder())),
        "close" => new CloseOrderWindow(new CloseOrderViewModel(signalR, await FirstOpenOrder())),
        "chart" => new ChartWindow(new ChartViewModel(api, signalR, (await api.GetSymbolsAsync())[0].Name, "H1")),
        "ea" => new EAWindow { DataContext = new EAViewModel(App.Services.GetRequiredService<ExpertAdvisorHost>(), api) },
        "studio" => new EaStudioWindow(App.Services.GetRequiredService<MainViewModel>()),
        "hosted" => new HostedEaWindow(),
        "pamm" => new PammWindow(),
        "copy" => new CopyTradingWindow(),
        "indicators" => new CustomIndicatorWindow(),
        "help" => new HelpWindow(),
        _ => throw new Exception($"Unknown window '{name}'."),
    };
}
