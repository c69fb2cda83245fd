/*
 * Backs the main window by holding its title texts and running a one-time startup step. On first
 * initialization, it asks the update service whether a newer GameHubManager exists for the version
 * from App.GetVersion. If one does, it starts the update, shows a tip, and closes the navigation
 * window once the update finishes, or shows the error instead. When no update is found and the
 * process was started with --update, it shows a success tip. Selecting a navigation item copies
 * that item's TextBlock text into NavigationViewTitle.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameHubManager.Services.Contracts;
using Microsoft.Extensions.Localization;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace GameHubManager.ViewModels.Windows
{
    public partial class MainWindowViewModel(IStringLocalizer localizer, IUpdateService updateService, ISnackbarService snackbarService) : ObservableObject
    {
        private readonly IStringLocalizer _localizer = localizer;
        private readonly IUpdateService _updateService = updateService;
        private readonly ISnackbarService _snackbarService = snackbarService;

        /// <summary>
        /// Makes InitializeViewModelAsync run its body only once per instance.
        /// </summary>
        private bool _Initialized = false;

        [ObservableProperty]
        private string _applicationTitle = "GameHub Manager";

        [ObservableProperty]
        private string _navigationViewTitle = "NavigationView.Title";

        [RelayCommand]
        private async Task InitializeViewModelAsync(object sender)
        {
            if (_Initialized)
            {
                return;
            }

            _Initialized = true;

            // Uses the sender when it is the navigation window, otherwise resolves one from the
            // service container; the result may still be null, hence the conditional close below.
            INavigationWindow? window = (sender as INavigationWindow) ?? App.GetService<INavigationWindow>();

            // Check Update
            UpdateMetadata updateMetadata = await _updateService.CheckUpdateAsync("GameHubManager", App.GetVersion());
            if (updateMetadata.Success == true)
            {
                // Show Tips
                Task task = _updateService.UpdateAsync(updateMetadata);
                _snackbarService.Show(
                            title: (string)_localizer["Title"],
                            message: (string)_localizer["Tips.Updating"],
                            appearance: ControlAppearance.Secondary,
                            icon: null,
                            timeout: TimeSpan.FromSeconds(10));

                try
                {
                    await task;
                    // The window is closed only after the update task completes without throwing.
                    window?.CloseWindow();
                }
                catch (Exception exp)
                {
                    _snackbarService.Show(
                        title: (string)_localizer["Title"],
                        message: $"{_localizer["Tips.UpdateError"]} ({exp.Message})",
                        appearance: ControlAppearance.Secondary,
                        icon: null,
                        timeout: TimeSpan.FromSeconds(5));
                }

                return;
            }

            // Reached only when no update was reported; the --update argument selects the success
            // tip.
            if (Environment.GetCommandLineArgs().Contains("--update"))
            {
                _snackbarService.Show(
                    title: (string)_localizer["Title"],
                    message: $"{_localizer["Tips.UpdateSuccess"]}",
                    appearance: ControlAppearance.Secondary,
                    icon: null,
                    timeout: TimeSpan.FromSeconds(3));
            }
        }

        [RelayCommand]
        private void OnNavigationSelected(RoutedEventArgs e)
        {
            // Each cast is checked, so a selection whose content is not a TextBlock leaves the
            // title unchanged.
            if (e.Source is NavigationView navigationView)
            {
                if (navigationView.SelectedItem is NavigationViewItem navigationViewItem)
                {
                    if (navigationViewItem.Content is System.Windows.Controls.TextBlock textBlock)
                    {
                        NavigationViewTitle = textBlock.Text;
                    }
                }
            }
        }
    }
}
