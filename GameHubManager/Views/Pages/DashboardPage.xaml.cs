/*
 * Code-behind for the dashboard page that exposes the injected view model and initializes it when
 * the page loads.
 */
using System.Windows.Controls;
using GameHubManager.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace GameHubManager.Views.Pages
{
    public partial class DashboardPage : Page, INavigableView<DashboardViewModel>
    {
        public DashboardViewModel ViewModel { get; }

        public DashboardPage(DashboardViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();
            // Loaded can fire each time the page is shown again; the view model's own flag keeps
            // initialization to once.
            Loaded += (_, _) => ViewModel.InitializeViewModelCommand.Execute(this);
        }
    }
}
