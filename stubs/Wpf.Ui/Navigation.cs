// Stands in for WPF-UI's navigation (INavigationService, NavigationView and its items), written
// from the programs' calls in plain WPF: pages come from the DI container and show in a Frame.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui
{
    public interface INavigationService
    {
        void SetNavigationControl(NavigationView navigation);
        bool NavigateWithHierarchy(Type pageType);
        bool GoBack();
    }

    public class NavigationService(IServiceProvider serviceProvider) : INavigationService
    {
        private NavigationView? _NavigationControl;

        public void SetNavigationControl(NavigationView navigation)
        {
            _NavigationControl = navigation;
            navigation.SetServiceProvider(serviceProvider);
        }

        /// <summary>
        /// Unlike WPF-UI, no page hierarchy or breadcrumb is kept here; this navigates exactly as
        /// Navigate does.
        /// </summary>
        public bool NavigateWithHierarchy(Type pageType) => _NavigationControl?.Navigate(pageType) ?? false;

        public bool GoBack() => _NavigationControl?.GoBack() ?? false;
    }
}

namespace Wpf.Ui.Controls
{
    public interface INavigationWindow
    {
        void ShowWindow();
        void CloseWindow();
        bool Navigate(Type pageType);
    }

    /// <summary>
    /// A menu of NavigationViewItems (hidden while empty) beside the page that is shown.
    /// </summary>
    [ContentProperty(nameof(MenuItems))]
    public class NavigationView : DockPanel
    {
        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NavigationView));

        private readonly ListBox _Menu = new();
        private readonly Frame _Frame = new() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
        private IServiceProvider? _ServiceProvider;
        private bool _Selecting;

        public NavigationView()
        {
            _Menu.SetBinding(VisibilityProperty, new Binding(nameof(ListBox.HasItems)) { Source = _Menu, Converter = new BooleanToVisibilityConverter() });
            SetDock(_Menu, Dock.Left);
            Children.Add(_Menu);
            Children.Add(_Frame);
            _Menu.SelectionChanged += (_, e) =>
            {
                e.Handled = true;
                if (!_Selecting && SelectedItem?.TargetPageType is Type pageType)
                    Navigate(pageType);
                RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
            };
        }

        public IList MenuItems => _Menu.Items;

        public NavigationViewItem? SelectedItem => _Menu.SelectedItem as NavigationViewItem;

        public event RoutedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        public void SetServiceProvider(IServiceProvider serviceProvider) => _ServiceProvider = serviceProvider;

        public bool Navigate(Type pageType)
        {
            var page = _ServiceProvider?.GetService(pageType);
            if (page is null)
                return false;
            if (!ReferenceEquals(_Frame.Content, page))
                _Frame.Navigate(page);
            // The menu shows the page's item, if it has one, without navigating again.
            _Selecting = true;
            _Menu.SelectedItem = MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item => item.TargetPageType == pageType) ?? _Menu.SelectedItem;
            _Selecting = false;
            return true;
        }

        public bool GoBack()
        {
            if (!_Frame.CanGoBack)
                return false;
            _Frame.GoBack();
            return true;
        }
    }

    public class NavigationViewItem : ListBoxItem
    {
        public Type? TargetPageType { get; set; }
    }
}
