#pragma warning disable 1591
namespace DorlaZo.DesktopMac {
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.ApplicationLifetimes;
    using global::Avalonia.Data;
    using global::Avalonia.Input;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Imaging;
    using global::Avalonia.Platform;
    using global::Avalonia.Styling;
    using global::Microsoft.Extensions.DependencyInjection;
    using DorlaZo.DesktopMac;

    /// <summary>
    /// App
    /// </summary>
    public partial class App : global::Avalonia.Application {
        /// <summary>
        /// App.Services
        /// </summary>
        public static global::System.IServiceProvider Services { get; private set; }
        /// <summary>
        /// App.Initialize()
        /// </summary>
        public override void Initialize() {
            // Loads App.axaml's brushes and Expander style, which windows created later rely on.
            AvaloniaXamlLoader.Load(this);
        }
        /// <summary>
        /// App.OnFrameworkInitializationCompleted()
        /// </summary>
        public override void OnFrameworkInitializationCompleted() {
            var services = new global::Microsoft.Extensions.DependencyInjection.ServiceCollection();
            // Each singleton is created on its first resolve, not here, and is then shared for the
            // provider's whole life.
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::DorlaZo.Desktop.Services.ApiService>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::DorlaZo.Desktop.Services.SignalRService>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::DorlaZo.Desktop.Services.EaStudioApi>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::DorlaZo.Desktop.EA.ExpertAdvisorHost>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::DorlaZo.DesktopMac.ViewModels.LoginViewModel>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::DorlaZo.DesktopMac.ViewModels.MainViewModel>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::DorlaZo.DesktopMac.ViewModels.HostedEaViewModel>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::DorlaZo.DesktopMac.ViewModels.PammViewModel>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::DorlaZo.DesktopMac.ViewModels.CopyTradingViewModel>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::DorlaZo.DesktopMac.ViewModels.CustomIndicatorViewModel>(services);
            // Services stays null until this line runs, so anything reading App.Services earlier,
            // such as during Initialize or XAML loading, gets null.
            Services = global::Microsoft.Extensions.DependencyInjection.ServiceCollectionContainerBuilderExtensions.BuildServiceProvider(services);

            if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                // Needs Services built first. LoginViewModel is a singleton, so later resolves
                // return this same instance. Under any other lifetime no window is created.
                desktop.MainWindow = new global::DorlaZo.DesktopMac.Views.LoginWindow { DataContext = Services.GetRequiredService<global::DorlaZo.DesktopMac.ViewModels.LoginViewModel>() };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
