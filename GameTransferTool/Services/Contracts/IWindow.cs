/*
 * Contract for a window: its Loaded event and Show.
 */
using System.Windows;

namespace GameTransferTool.Services.Contracts;

public interface IWindow
{
    event RoutedEventHandler Loaded;
    void Show();
}
