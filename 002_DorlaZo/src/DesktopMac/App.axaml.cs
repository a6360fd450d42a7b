/*
 * Loads the application's XAML, then builds a dependency-injection container once framework setup
 * finishes, publishes it through a static property, and opens a login window bound to the
 * container's login view model.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.DesktopMac {
    public partial class App : Application {
        /// <summary>
        /// Null until OnFrameworkInitializationCompleted assigns it, so resolving services earlier
        /// fails.
        /// </summary>
        public static IServiceProvider Services { get; private set; }

        public override void Initialize() {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted() {
            var services = new ServiceCollection();
            services.AddSingleton<ApiService>();
            services.AddSingleton<SignalRService>();
            services.AddSingleton<EaStudioApi>();
            services.AddSingleton<ExpertAdvisorHost>();
            services.AddSingleton<LoginViewModel>();
            services.AddSingleton<MainViewModel>();
            // Transient view models are created fresh on each resolve, while the singletons above
            // share one instance.
            services.AddTransient<HostedEaViewModel>();
            services.AddTransient<PammViewModel>();
            services.AddTransient<CopyTradingViewModel>();
            services.AddTransient<CustomIndicatorViewModel>();
            // Built before the window exists because the window's DataContext is resolved from it.
            Services = services.BuildServiceProvider();

            // Only a classic desktop lifetime gets a main window here; other lifetimes get none.
            if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                desktop.MainWindow = new LoginWindow { DataContext = Services.GetRequiredService<LoginViewModel>() };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
