/*
 * First tutorial page; gets the shared TutorialViewModel from the container and binds to itself.
 */
using GameTransferTool.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace GameTransferTool.Views.Pages
{
    public partial class Tutorial1Page : INavigableView<TutorialViewModel>
    {
        public TutorialViewModel ViewModel {get;}

        public Tutorial1Page(TutorialViewModel viewModel)
        {
            ViewModel = viewModel;
            // XAML bindings reach the view model through the ViewModel property.
            DataContext = this;
            InitializeComponent();
        }
    }
}
