/*
 * Backs the tutorial pages: it picks the second tutorial image by UI language and moves between
 * pages through the navigation service.
 */
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui;

namespace GameTransferTool.ViewModels.Pages;

public partial class TutorialViewModel : ObservableObject
{
    private readonly INavigationService _NavigationService;

    [ObservableProperty]
    private ImageSource _Tutorial2Image;

    public TutorialViewModel(INavigationService navigationService)
    {
        _NavigationService = navigationService;
        // Every UI language whose two-letter code is zh, traditional variants included, gets
        // Tutorial2.png; all other languages get the English image.
        Tutorial2Image = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? new BitmapImage(new Uri("pack://application:,,,/GameTransferTool;component/Assets/Tutorial2.png")) : new BitmapImage(new Uri("pack://application:,,,/GameTransferTool;component/Assets/Tutorial2_en.png"));
    }

    [RelayCommand]
    private void NavigateForward(Type type)
    {
        _NavigationService.NavigateWithHierarchy(type);
    }

    [RelayCommand]
    private void NavigateBack()
    {
        _NavigationService.GoBack();
    }
}
