/*
 * Main shell window, built by the container with its view model and the navigation and snackbar
 * services. It binds to itself, hands its navigation and snackbar controls to those services, and
 * forwards window loading and device selection to view-model commands.
 */
using GameTransferTool.Services.Contracts;
using GameTransferTool.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace GameTransferTool.Views
{
    public partial class MainWindow : FluentWindow, IWindow
    {
        public MainWindowViewModel ViewModel { get; }

        public MainWindow(MainWindowViewModel viewModel, INavigationService navigationService, ISnackbarService snackbarService)
        {
            ViewModel = viewModel;
            DataContext = this;
            InitializeComponent();
            // This has to follow InitializeComponent, because the named controls exist only after
            // it runs.
            navigationService.SetNavigationControl(TutorialNavigation);
            snackbarService.SetSnackbarPresenter(SnackbarPresenter);
            Loaded += (_, _) => ViewModel.InitializeViewModelCommand.Execute(this);
            ComboBox_Devices.SelectionChanged += (_, e) => ViewModel.SelectedDeviceCommand.Execute(e);
        }
    }
}
