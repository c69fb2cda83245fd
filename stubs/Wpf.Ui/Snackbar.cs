// Stands in for WPF-UI's snackbar, written from the programs' calls in plain WPF: the title and
// message show in the SnackbarPresenter until the timeout (the programs pass no icon, and the
// appearance is not drawn).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui
{
    public interface ISnackbarService
    {
        void SetSnackbarPresenter(SnackbarPresenter presenter);
        void Show(string title, string message, ControlAppearance appearance = ControlAppearance.Secondary, IconElement? icon = null, TimeSpan timeout = default);
    }

    public class SnackbarService : ISnackbarService
    {
        private SnackbarPresenter? _Presenter;
        private DispatcherTimer? _Timer;

        public void SetSnackbarPresenter(SnackbarPresenter presenter)
        {
            _Presenter = presenter;
            _Timer = new DispatcherTimer();
            _Timer.Tick += (_, _) =>
            {
                _Timer.Stop();
                presenter.Content = null;
            };
        }

        public void Show(string title, string message, ControlAppearance appearance = ControlAppearance.Secondary, IconElement? icon = null, TimeSpan timeout = default)
        {
            if (_Presenter is null || _Timer is null)
                return;
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold });
            text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            _Presenter.Content = new Border { Background = Brushes.WhiteSmoke, Padding = new Thickness(12), Child = text };
            _Timer.Stop();
            _Timer.Interval = timeout;
            _Timer.Start();
        }
    }
}

namespace Wpf.Ui.Controls
{
    public class SnackbarPresenter : ContentControl
    {
    }
}
