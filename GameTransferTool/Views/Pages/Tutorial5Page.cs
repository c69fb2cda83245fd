/*
 * Fifth tutorial page; gets the shared TutorialViewModel from the container and binds to itself.
 */
using GameTransferTool.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace GameTransferTool.Views.Pages
{
    public partial class Tutorial5Page : INavigableView<TutorialViewModel>
    {
        public TutorialViewModel ViewModel { get; }

        public Tutorial5Page(TutorialViewModel viewModel)
        {
            ViewModel = viewModel;
            // Bindings resolve through ViewModel, the same instance that the other four tutorial
            // pages hold.
            DataContext = this;
            InitializeComponent();
        }
    }
}
