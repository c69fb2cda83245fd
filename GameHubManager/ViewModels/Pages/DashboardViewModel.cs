/*
 * Builds the dashboard's list of app tiles and runs the commands behind them. InitializeViewModel
 * fills Apps once with two localized AppItem entries, whose Command points at the generated
 * OpenPCLinkCommand or OpenGameTransferToolCommand. Opening PCLink first reads the installed file
 * version and asks the update service about it. If an update is reported, it runs the update
 * instead of launching; otherwise it starts the program elevated. The transfer tool is started
 * from the application's own folder after checking that the file exists, and failures are reported
 * through the snackbar service rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameHubManager.Models;
using GameHubManager.Services.Contracts;
using Microsoft.Extensions.Localization;
using Microsoft.VisualBasic;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace GameHubManager.ViewModels.Pages
{
    public partial class DashboardViewModel(IStringLocalizer localizer, IUpdateService updateService, ISnackbarService snackbarService) : ObservableObject
    {
        private readonly IStringLocalizer _localizer = localizer;

        private readonly IUpdateService _updateService = updateService;

        private readonly ISnackbarService _snackbarService = snackbarService;

        /// <summary>
        /// Set on the first run so that Apps is filled only once per instance, even if the command
        /// is executed again.
        /// </summary>
        private bool _Initialized = false;

        public ObservableCollection<AppItem> Apps { get; } = new();

        [RelayCommand]
        private void InitializeViewModel(object sender)
        {
            if (_Initialized)
            {
                return;
            }

            _Initialized = true;

            // Each tile's Command is the generated command for one of the handlers below, so
            // activating the tile runs that handler; the pack URI loads the header image from the
            // assembly's resources.
            Apps.Add(new AppItem()
            {
                Title = (string)_localizer["App.PCLink"],
                Description = (string)_localizer["App.PCLink.Description"],
                Background = new BitmapImage(new Uri("pack://application:,,,/GameHubManager;component/Assets/header-PCLink.png")),
                Command = OpenPCLinkCommand,
            });

            Apps.Add(new AppItem()
            {
                Title = (string)_localizer["App.GameAssistant"],
                Description = (string)_localizer["App.GameAssistant.Description"],
                Background = new BitmapImage(new Uri("pack://application:,,,/GameHubManager;component/Assets/header-GameTransferTool.png")),
                Command = OpenGameTransferToolCommand,
            });
        }

        [RelayCommand]
        private async Task OnOpenPCLinkAsync()
        {
            string pclinkVersion = "0.0.0.0";
            string pclinkPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\TelveDex\PCLink\PrivoTec.PCLink.exe");
            if (File.Exists(pclinkPath))
            {
                pclinkVersion = FileVersionInfo.GetVersionInfo(pclinkPath).FileVersion;
                if (string.IsNullOrEmpty(pclinkVersion))
                {
                    pclinkVersion = "0.0.0.0";
                }
            }

            // Check Update
            UpdateMetadata metaData = await _updateService.CheckUpdateAsync("PCLink", pclinkVersion);
            // A successful check means an update is available; the method then returns without
            // launching, so the program is started only when no update was reported.
            if (metaData.Success == true)
            {
                // Show Tips
                try
                {
                    // The update task is started before the tip is shown, so the message appears
                    // while it runs; awaiting it inside the try turns its failure into an error
                    // tip.
                    Task task = _updateService.UpdateAsync(metaData);
                    _snackbarService.Show(
                                title: (string)_localizer["App.PCLink"],
                                message: (string)_localizer["Tips.Updating"],
                                appearance: ControlAppearance.Secondary,
                                icon: null,
                                timeout: TimeSpan.FromSeconds(10));

                    await task;
                }
                catch (Exception exp)
                {
                    _snackbarService.Show(
                        title: (string)_localizer["App.PCLink"],
                        message: $"{_localizer["Tips.UpdateError"]} ({exp.Message})",
                        appearance: ControlAppearance.Secondary,
                        icon: null,
                        timeout: TimeSpan.FromSeconds(5));
                }

                return;
            }

            try
            {
                // UseShellExecute is needed for the runas verb, which asks Windows to start the
                // program elevated; if the file is missing or the prompt is declined, Start throws
                // and the catch shows the message.
                Process process = new()
                {
                    StartInfo =
                    {
                        FileName = pclinkPath,
                        UseShellExecute = true,
                         Verb = "runas",
                    },
                };

                _ = process.Start();
            }
            catch (Exception exp)
            {
                _snackbarService.Show(
                    title: (string)_localizer["App.PCLink"],
                    message: exp.Message,
                    appearance: ControlAppearance.Secondary,
                    icon: null,
                    timeout: TimeSpan.FromSeconds(5));
            }
        }

        [RelayCommand]
        private void OnOpenGameTransferTool()
        {
            // BaseDirectory ends with a separator, so GetDirectoryName only trims it (C:\Hub\
            // becomes C:\Hub), and the tool is looked for next to the application.
            string gameTransferToolPath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)!, "PrivoTec.GameTransferTool.exe");
            if (File.Exists(gameTransferToolPath) == false)
            {
                _snackbarService.Show(
                    title: (string)_localizer["App.GameAssistant"],
                    message: (string)_localizer["Tips.NotExist"],
                    appearance: ControlAppearance.Secondary,
                    icon: null,
                    timeout: TimeSpan.FromSeconds(5));
                return;
            }

            _ = Process.Start(gameTransferToolPath);
        }
    }
}
