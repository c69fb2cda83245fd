/*
 * The container-built main window binds to itself, gives the service provider to its navigation
 * control and its presenter to the snackbar service, and forwards load and menu-selection events
 * to the view model's commands.
 */
using GameHubManager.ViewModels.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace GameHubManager.Views.Windows
{
    public partial class MainWindow : FluentWindow, INavigationWindow
    {
        public MainWindowViewModel ViewModel { get; }

        public MainWindow(MainWindowViewModel viewModel, IServiceProvider serviceProvider, ISnackbarService snackbarService)
        {
            ViewModel = viewModel;
            // The data context is the window, not the view model, so XAML bindings reach the view
            // model through the ViewModel property.
            DataContext = this;
            InitializeComponent();
            // This must follow InitializeComponent, which creates RootNavigation and
            // SnackbarPresenter; without the provider, Navigate has no way to resolve pages.
            RootNavigation.SetServiceProvider(serviceProvider);
            snackbarService.SetSnackbarPresenter(SnackbarPresenter);
            Loaded += (_, _) => ViewModel.InitializeViewModelCommand.Execute(this);
            RootNavigation.SelectionChanged += (_, e) => ViewModel.NavigationSelectedCommand.Execute(e);
        }

        public void ShowWindow() => Show();

        public void CloseWindow() => Close();

        public bool Navigate(Type pageType) => RootNavigation.Navigate(pageType);
    }
}
