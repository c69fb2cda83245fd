/*
 * Builds one generic host when the class is first used, and registers as singletons the startup
 * hosted service, the snackbar and update services, the string localizer, the main window, and the
 * dashboard's view model and page. OnStartup starts the host, which runs the hosted service that
 * shows the window. GetService lets code the container does not build pull services from it.
 * OnExit stops the host and then disposes it.
 */
using System.Reflection;
using System.Windows;
using GameHubManager.Services;
using GameHubManager.Services.Contracts;
using GameHubManager.ViewModels.Pages;
using GameHubManager.ViewModels.Windows;
using GameHubManager.Views.Pages;
using GameHubManager.Views.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace GameHubManager
{
    public partial class App : Application
    {
        /// <summary>
        /// Base path is the executable's folder, so appsettings.json resolves there whatever the
        /// working directory is.
        /// </summary>
        private static readonly IHost _host = Host
            .CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => { c.SetBasePath(AppDomain.CurrentDomain.BaseDirectory); })
            .ConfigureServices((context, services) =>
            {
                // Services
                services.AddHostedService<ApplicationHostService>();
                services.AddSingleton<ISnackbarService, SnackbarService>();
                services.AddSingleton<IUpdateService, UpdateService>();
                // The strings of Resources/Strings.resx.
                services.AddLocalization(options => options.ResourcesPath = "Resources");
                // The lambda returns the non-generic IStringLocalizer, so it is registered under
                // that type, built for base name "Strings" in assembly "GameHubManager", and
                // shared by every consumer.
                services.AddSingleton(sp => sp.GetRequiredService<IStringLocalizerFactory>().Create("Strings", "GameHubManager"));
                // Resolving INavigationWindow builds MainWindow with its view model, the service
                // provider and the snackbar service, so only one window exists for the host's
                // lifetime.
                services.AddSingleton<INavigationWindow, MainWindow>();

                // ViewModels
                services.AddSingleton<MainWindowViewModel>();
                services.AddSingleton<DashboardViewModel>();

                // Views
                services.AddSingleton<DashboardPage>();
            })
            .Build();

        /// <summary>
        /// Null when T was never registered above.
        /// </summary>
        public static T? GetService<T>() where T : class => _host.Services.GetService(typeof(T)) as T;

        public static string GetVersion() => Assembly.GetExecutingAssembly().GetName().Version!.ToString();

        /// <summary>
        /// Start blocks until each hosted service's StartAsync has run, so the main window is shown
        /// by the time this returns.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e) => _host.Start();

        private async void OnExit(object sender, ExitEventArgs e)
        {
            // Stopping before disposing lets hosted services' StopAsync run while the container's
            // services still exist.
            await _host.StopAsync();
            _host.Dispose();
        }
    }
}
