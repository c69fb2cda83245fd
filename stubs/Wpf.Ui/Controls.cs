// Stands in for WPF-UI's window, page, dialog and icon controls, written from the programs' calls
// in plain WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
    }

    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }

    public enum ControlAppearance
    {
        Secondary,
    }

    /// <summary>
    /// A dialog showing Content above a close button labelled CloseButtonText.
    /// </summary>
    public class MessageBox : Window
    {
        public string CloseButtonText { get; set; } = "Close";

        public MessageBox()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxWidth = 640;
            MaxHeight = 480;
        }

        /// <summary>
        /// Shows the box modally; the task is complete once it has closed. The programs show it
        /// only as a dialog, so showAsDialog is not read.
        /// </summary>
        public Task ShowDialogAsync(bool showAsDialog = true)
        {
            var close = new Button { Content = CloseButtonText, IsCancel = true, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, _) => Close();
            var content = Content is string text ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } : Content;
            var panel = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            panel.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = panel;
            ShowDialog();
            return Task.CompletedTask;
        }
    }

    public abstract class IconElement : ContentControl
    {
    }

    /// <summary>
    /// Each symbol's value is the code of the glyph that shows it.
    /// </summary>
    public enum SymbolRegular
    {
        Play24 = 0x25B6,
        Pause24 = 0x23F8,
        ArrowClockwise24 = 0x21BB,
        Checkmark24 = 0x2713,
    }

    public class SymbolIcon : IconElement
    {
        public SymbolIcon(SymbolRegular symbol, double fontSize = 14, bool filled = false)
        {
            Content = ((char)symbol).ToString();
            FontFamily = new FontFamily("Segoe UI Symbol");
            FontSize = fontSize;
            FontWeight = filled ? FontWeights.Bold : FontWeights.Normal;
        }
    }
}
