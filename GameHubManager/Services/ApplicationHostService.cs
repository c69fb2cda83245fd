/*
 * Runs once as a hosted service when the host starts. It takes the container's navigation window,
 * shows it and navigates it to the dashboard page; it has nothing to undo on stop.
 */
using System.Windows;
using GameHubManager.Views.Pages;
using GameHubManager.Views.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Wpf.Ui.Controls;

namespace GameHubManager.Services
{
    /// <summary>
    /// Shows the main window on the dashboard when the host starts.
    /// </summary>
    public class ApplicationHostService(IServiceProvider serviceProvider) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Skips all of this when a MainWindow is already open. Navigate resolves DashboardPage
            // through the provider that the window's constructor gave its navigation control.
            if (!Application.Current.Windows.OfType<MainWindow>().Any())
            {
                INavigationWindow window = serviceProvider.GetRequiredService<INavigationWindow>();
                window.ShowWindow();
                window.Navigate(typeof(DashboardPage));
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
