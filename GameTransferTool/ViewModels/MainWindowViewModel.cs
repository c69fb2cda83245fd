/*
 * Drives the main window. It lists the games installed on this machine and keeps a list of
 * connected portable devices, one entry for each device's primary storage. It hands the chosen
 * device to every game. A WMI USB watcher schedules a refresh of the device list on the UI thread
 * when a device appears or disappears. Only the selected device stays connected; other devices are
 * connected just long enough to read their storage. The per-game transfer command moves each game
 * through its start, pause and continue states.
 */
using GameTransferTool.Common;
using GameTransferTool.Models;
using GameTransferTool.Views.Pages;
using MediaDevices;
using System.Collections.ObjectModel;
using System.Management;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Wpf.Ui;

namespace GameTransferTool.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Set at the end of InitializeViewModel, so a repeat call adds no second watcher and no
    /// duplicate games.
    /// </summary>
    private bool _IsInitialized;
    private UsbEvent _UsbEvent;
    private List<IGameFinder> _GameFinders;
    private Window _Window;
    private ComboBox _ComboBox_Devices;

    [ObservableProperty]
    private string _ApplicationTitle = string.Empty;

    [ObservableProperty]
    private bool _IsShowTutorial = false;

    public ObservableCollection<Device> Devices { get; } = [];

    public ObservableCollection<Game> Games { get; } = [];

    [RelayCommand]
    private void InitializeViewModel(Window window)
    {
        if (_IsInitialized)
            return;

        ApplicationTitle = App.GetTranslation("String.Title");
        _Window = window;

        // The combo box is looked up by name so that later refreshes, including USB-triggered
        // ones, can reset its selection.
        _ComboBox_Devices = _Window?.FindName("ComboBox_Devices") as ComboBox;

        _UsbEvent = new UsbEvent();
        _UsbEvent.AddUsbEventWatcher(null, UsbEventHandler, TimeSpan.FromMilliseconds(100));

        _GameFinders =
        [
            new SteamFinder()
        ];

        foreach (var app in _GameFinders.SelectMany((finder) => finder.GetInstalledApps()))
            Games.Add(new Game(app) { State = GameState.None, TransferCommand = TransferGameCommand });

        RefreshDeviceList(_ComboBox_Devices);
        // Raises a selection change by hand, with the combo box's first item as added, so the
        // startup device is connected and handed to the games without user input.
        SelectedDevice(new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new List<Device>(), new List<Device> { _ComboBox_Devices.ItemsSource.Cast<Device>().First() }));

        _IsInitialized = true;
    }

    [RelayCommand]
    private void ShowTutorial(object sender)
    {
        if (IsShowTutorial)
            return;

        IsShowTutorial = true;
        App.GetService<INavigationService>().NavigateWithHierarchy(typeof(Tutorial1Page));
    }

    private void UsbEventHandler(object sender, EventArrivedEventArgs e)
    {
        if (sender is not ManagementEventWatcher watcher)
            return;

        watcher.Stop();

        // Only device creation and deletion events lead to a refresh. It runs on the UI dispatcher
        // 500 ms after the event, because Devices and the combo box belong to the UI.
        if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent" ||
            e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            App.GetService<Dispatcher>().BeginInvoke(async () =>
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500));
                RefreshDeviceList(_ComboBox_Devices);
            });

        watcher.Start();
    }

    [RelayCommand]
    private void RefreshDeviceList(object sender)
    {
        // The current devices are read once. New ones are matched against Devices by WPD equality,
        // and entries whose WPD is missing from this array are dropped further down.
        var devices = MediaDevice.GetDevices().ToArray();
        foreach (var device in devices)
        {
            var isNew = true;
            for (var i = 0; i < Devices.Count; i++)
            {
                if (Devices[i].WPD == device)
                {
                    isNew = false;
                    break;
                }
            }

            if (isNew)
            {
                try
                {
                    // A new device is connected only to read its storage. The finally block
                    // disconnects it again even when reading throws, and a device that throws gets
                    // no entry.
                    device.Connect();
                    switch (device.DeviceType)
                    {
                        case DeviceType.Generic:
                        case DeviceType.Phone:
                            foreach (var storageId in device.FunctionalObjects(FunctionalCategory.Storage) ?? [])
                            {
                                // Only the storage with id s10001 is listed; any other storage ids
                                // are skipped.
                                if (storageId is not "s10001")
                                    continue;

                                var storageInfo = device.GetStorageInfo(storageId);
                                if (storageInfo is not null)
                                {
                                    var name = device.FriendlyName;
                                    if (string.IsNullOrEmpty(name))
                                        name = device.Description;

                                    // Example: with an empty friendly name, the description Phone
                                    // and the storage description Internal storage, DisplayName
                                    // becomes /Phone/Internal storage.
                                    Devices.Add(new Device
                                    {
                                        WPD = device,
                                        StorageId = storageId,
                                        Root = storageInfo.Description,
                                        DisplayName = $"/{name}/{storageInfo.Description}"
                                    });
                                }
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                finally
                {
                    device.Disconnect();
                }
            }
        }

        // ToList copies the matches first because Devices changes inside the loop. For a removed
        // entry that is still connected, the games are told to disconnect before its connection
        // closes.
        foreach (var device in Devices.Where(device => !devices.Contains(device.WPD)).ToList())
        {
            if (device.WPD is { IsConnected: true })
            {
                foreach (var game in Games)
                    game.OnDisconnect();

                device.WPD.Disconnect();
            }
            Devices.Remove(device);
        }

        // The placeholder has no WPD, so it is dropped on the next refresh: null is never in the
        // device array.
        if (Devices.Count == 0)
            Devices.Add(new Device
            {
                DisplayName = App.GetTranslation("String.EmptyDeviceName")
            });

        if (sender is ComboBox comboBox)
        {
            // Falls back to the first entry when the selected one was removed.
            if (comboBox.SelectedIndex == -1)
                comboBox.SelectedIndex = 0;
        }
    }

    [RelayCommand]
    private void SelectedDevice(SelectionChangedEventArgs e)
    {
        // The device selected before is let go first, in the order RefreshDeviceList uses for a
        // removed one. One that was removed is already disconnected and is skipped.
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is Device { WPD.IsConnected: true } previous)
        {
            foreach (var game in Games)
                game.OnDisconnect();

            previous.WPD.Disconnect();
        }
        if (e.AddedItems.Count > 0)
        {
            // The placeholder has no WPD, so choosing it connects nothing and the games get no
            // device.
            if (e.AddedItems[0] is Device device && device.WPD != null)
            {
                device.WPD.Connect();
                foreach (var game in Games)
                    game.OnConnect(_Window, device);
            }
        }
    }

    [RelayCommand]
    private void TransferGame(object sender)
    {
        if (sender is Game game)
        {
            // None starts the game, Started and Continue pause it, Paused resumes it, and Finished
            // ignores the click; clicking a running game therefore pauses it.
            switch (game.State)
            {
                case GameState.None:
                    game.OnStarted();
                    break;
                case GameState.Started:
                    game.OnPaused();
                    break;
                case GameState.Paused:
                    game.OnContinue();
                    break;
                case GameState.Continue:
                    game.OnPaused();
                    break;
                case GameState.Finished:
                    break;
            }
        }
    }
}
