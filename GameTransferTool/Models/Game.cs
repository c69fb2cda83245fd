/*
 * Zips one installed game's folder into split archives in the temp folder, uploads the archives to
 * a connected device and writes a JSON manifest there that marks the game as done. The On* methods
 * set State, which updates the icon and progress bar on the dispatcher thread, and they start or
 * cancel a BackgroundWorker that runs OnWork. Pausing does not stop the thread: the zip progress
 * handler and the upload loop check State and sleep while it is Paused. A history file for each
 * device and game records which archives exist and which are uploaded, so a later connection can
 * resume. OnConnect must supply a device first, because every path is derived from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GameTransferTool.Common;
using Ionic.Zip;
using Ionic.Zlib;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace GameTransferTool.Models;

public partial class Game : ObservableObject, IDisposable
{
    /// <summary>
    /// 进度值
    /// </summary>
    [ObservableProperty]
    private double _ProgressValue;
    /// <summary>
    /// 进度条状态
    /// </summary>
    [ObservableProperty]
    private bool _ProgressIndeterminate;
    /// <summary>
    /// 进度条可见性
    /// </summary>
    [ObservableProperty]
    private Visibility _ProgressVisibility = Visibility.Hidden;
    /// <summary>
    /// 状态图标
    /// </summary>
    [ObservableProperty]
    private IconElement _StateIcon;
    /// <summary>
    /// 游戏名
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// 游戏大小
    /// </summary>
    public string Size { get; set; }
    /// <summary>
    /// 游戏图标
    /// </summary>
    public ImageSource Image { get; set; }
    /// <summary>
    /// 传输命令
    /// </summary>
    public ICommand TransferCommand { get; set; }
    /// <summary>
    /// 传输状态
    /// </summary>
    public GameState State
    {
        get => _State;
        // Can be assigned from any thread; SetState moves the icon and progress bar updates onto
        // the dispatcher thread.
        set => SetState(value);
    }
    /// <summary>
    /// 是否已经释放
    /// </summary>
    public bool IsDisposed { get; private set; }
    /// <summary>
    /// 已复制列表
    /// </summary>
    private readonly List<string> _CopiedFiles = new();
    /// <summary>
    /// 压缩文件列表
    /// </summary>
    private List<string> _CompressedFiles = new();
    /// <summary>
    /// 提示默认显示时间
    /// </summary>
    private readonly TimeSpan _TipsDefaultTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 当前状态
    /// </summary>
    private GameState _State;
    /// <summary>
    /// 转换到主线程
    /// </summary>
    private readonly Dispatcher _Dispatcher;
    /// <summary>
    /// 提示服务
    /// </summary>
    private readonly ISnackbarService _SnackbarService;
    /// <summary>
    /// 信息
    /// </summary>
    private readonly AppInfo _App;
    /// <summary>
    /// 后台任务
    /// </summary>
    private readonly BackgroundWorker _Worker;
    /// <summary>
    /// Owner of the message boxes; set by OnConnect.
    /// </summary>
    private Window _Window;
    /// <summary>
    /// Set by OnConnect and cleared by OnDisconnect; every device path, the history path and
    /// IsFinished read it, so they need a connection.
    /// </summary>
    private Device _Device;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="app"></param>
    public Game(AppInfo app)
    {
        // The services are resolved from the application's container, so each game shares the same
        // dispatcher and snackbar service.
        _Dispatcher = App.GetService<Dispatcher>();
        _SnackbarService = App.GetService<ISnackbarService>();
        _App = app;
        _Worker = new BackgroundWorker();
        // Cancellation only raises CancellationPending. OnWork and OnZipProgress must check it
        // themselves, and both do.
        _Worker.WorkerSupportsCancellation = true;
        // OnWork runs on a pool thread, so it reaches the UI only through _Dispatcher.
        _Worker.DoWork += OnWork;

        // The culture maps to a key in NameLocalized. A culture with no mapping gives an empty
        // key, and if that finds no name the plain app.Name is used.
        var name = app.NameLocalized.GetValueOrDefault(GetCurrentLanguage());
        if (string.IsNullOrEmpty(name))
            name = app.Name;
        Name = name;
        // Shows the on-disk size in human-readable units.
        Size = BytesConverter.BytesToHuman((long)app.SizeOnDisk);
        SetImage(app.Image);
    }

    ~Game()
    {
        // Runs from the finalizer, so it leaves the worker alone and only marks the object as
        // disposed.
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This method can run more than once; the IsDisposed check makes every call after the first do
    /// nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;
        if (disposing)
        {
            // Asks a running OnWork to stop before the worker is disposed.
            _Worker.CancelAsync();
            _Worker.Dispose();
        }
        IsDisposed = true;
    }

    /// <summary>
    /// 设置状态
    /// </summary>
    /// <param name="state"></param>
    private void SetState(GameState state)
    {
        // The field is written before the thread switch, so the worker's polling loops see the new
        // state at once.
        _State = state;
        if (_Dispatcher.CheckAccess())
        {
            SetStateInternal();
            return;
        }
        // Invoke blocks the calling worker thread until the icon and progress bar are updated.
        _Dispatcher.Invoke(SetStateInternal);

        void SetStateInternal()
        {
            switch (_State)
            {
                case GameState.None:
                    // Only None resets the bar to 0. Started, Paused and Continue keep the current
                    // value so a resumed transfer continues from it, and Finished only hides the
                    // bar.
                    StateIcon = new SymbolIcon(SymbolRegular.Play24, 14, true);
                    ProgressVisibility = Visibility.Hidden;
                    ProgressValue = 0;
                    break;
                case GameState.Started:
                    StateIcon = new SymbolIcon(SymbolRegular.Pause24, 14, true);
                    ProgressVisibility = Visibility.Visible;
                    break;
                case GameState.Paused:
                    StateIcon = new SymbolIcon(SymbolRegular.ArrowClockwise24, 14, true);
                    ProgressVisibility = Visibility.Visible;
                    break;
                case GameState.Continue:
                    StateIcon = new SymbolIcon(SymbolRegular.Pause24, 14, true);
                    ProgressVisibility = Visibility.Visible;
                    break;
                case GameState.Finished:
                    StateIcon = new SymbolIcon(SymbolRegular.Checkmark24, 14, true);
                    ProgressVisibility = Visibility.Hidden;
                    break;
            }
        }
    }

    private string GetCurrentLanguage()
    {
        // Only the exact culture names below match: "en-US" does not match "en", and "pt-BR" and
        // "es-419" get their own keys.
        var ui = CultureInfo.CurrentUICulture.Name;
        return ui switch
        {
            "ar" => "arabic",
            "bg" => "bulgarian",
            "zh-CN" => "schinese",
            "zh-TW" => "tchinese",
            "cs" => "czech",
            "da" => "danish",
            "nl" => "dutch",
            "en" => "english",
            "fi" => "finnish",
            "fr" => "french",
            "de" => "german",
            "el" => "greek",
            "hu" => "hungarian",
            "id" => "indonesian",
            "it" => "italian",
            "ja" => "japanese",
            "ko" => "koreana",
            "no" => "norwegian",
            "pl" => "polish",
            "pt" => "portuguese",
            "pt-BR" => "brazilian",
            "ro" => "romanian",
            "ru" => "russian",
            "es" => "spanish",
            "es-419" => "latam",
            "sv" => "swedish",
            "th" => "thai",
            "tr" => "turkish",
            "uk" => "ukrainian",
            "vi" => "vietnamese",
            _ => string.Empty
        };
    }

    /// <summary>
    /// 显示提示
    /// </summary>
    /// <param name="message"></param>
    /// <param name="timeout"></param>
    private void ShowTips(string message, TimeSpan timeout)
    {
        // BeginInvoke queues the snackbar and returns without waiting.
        _Dispatcher.BeginInvoke(() =>
        {
            _SnackbarService.Show(Name,
                                  message,
                                  timeout: timeout);
        });
    }
    /// <summary>
    /// 显示通知
    /// </summary>
    /// <param name="message"></param>
    private void ShowMsgBox(string message)
    {
        // Invoke, together with GetResult below, keeps the caller waiting until the user closes
        // the dialog.
        _Dispatcher.Invoke(() =>
        {
            var messageBox = new Wpf.Ui.Controls.MessageBox
            {
                Owner = _Window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = App.GetTranslation("String.Title"),
                Content = message,
                CloseButtonText = App.GetTranslation("String.Close"),
            };
            messageBox.ShowDialogAsync().GetAwaiter().GetResult();
        });
    }

    /// <summary>
    /// 连接
    /// </summary>
    /// <param name="window"></param>
    /// <param name="device"></param>
    public void OnConnect(Window window, Device device)
    {
        // These must be set before IsFinished, which reads the device.
        _Window = window;
        _Device = device;
        if (IsFinished())
        {
            // The manifest is already on the device, so nothing is written again.
            OnFinished(store: false);
            return;
        }
        // Loading replaces both lists. If at least one archive was uploaded earlier, the game is
        // shown as paused so the user can resume it.
        LoadTransferHistory();
        if (_CopiedFiles.Count > 0)
            OnPaused();
    }

    /// <summary>
    /// 断连
    /// </summary>
    public void OnDisconnect()
    {
        // store is false so the history on disk is not changed. The device is cleared only after
        // this call, because storing would need it.
        OnNone(false);
        _Device = null;
        // _CompressedFiles is kept; the next OnConnect reloads both lists from the history for
        // that device.
        _CopiedFiles.Clear();
    }

    /// <summary>
    /// 无
    /// </summary>
    /// <param name="store"></param>
    public void OnNone(bool store = true)
    {
        State = GameState.None;
        // A running OnWork notices the cancellation at its next check and stops there.
        if (_Worker.IsBusy)
            _Worker.CancelAsync();
        if (store)
            StoreTransferProgress();
    }
    /// <summary>
    /// 开始
    /// </summary>
    public void OnStarted()
    {
        if (_Device == null)
        {
            ShowMsgBox(App.GetTranslation("String.NoConnect"));
            return;
        }
        // If the worker is still busy, for example waiting while paused, the state change alone
        // lets it go on.
        State = GameState.Started;
        if (!_Worker.IsBusy)
            _Worker.RunWorkerAsync();
    }
    /// <summary>
    /// 暂停
    /// </summary>
    public void OnPaused()
    {
        State = GameState.Paused;
        // The worker does not stop. It waits in its polling loop, and the history is saved so far.
        StoreTransferProgress();
    }
    /// <summary>
    /// 继续
    /// </summary>
    public void OnContinue()
    {
        State = GameState.Continue;
        // Unlike OnStarted, this does not check for a device.
        if (!_Worker.IsBusy)
            _Worker.RunWorkerAsync();
    }
    /// <summary>
    /// 完成
    /// </summary>
    public void OnFinished(bool store = true)
    {
        State = GameState.Finished;
        // When called from OnWork at the end of a run, this cancels the worker that is calling it,
        // which has no more work to do.
        if (_Worker.IsBusy)
            _Worker.CancelAsync();
        if (store)
            StoreManifestFile();
    }

    /// <summary>
    /// 游戏目录
    /// </summary>
    /// <returns></returns>
    private string GetGamesPath()
    {
        // Uploaded archives go here, named by their local file names.
        return _Device.Root + "/Download/SteamGame";
    }
    /// <summary>
    /// 清单目录
    /// </summary>
    /// <returns></returns>
    private string GetManifestPath()
    {
        // Folder for the manifests; IsFinished looks here for this game's manifest.
        return _Device.Root + "/Android/data/com.privotec.egggame/files/SteamGame";
    }

    /// <summary>
    /// 压缩进度
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnZipProgress(object sender, SaveProgressEventArgs e)
    {
        // Setting Cancel from CancellationPending makes zip.Save stop after a cancel request.
        e.Cancel = _Worker.CancellationPending;
        switch (e.EventType)
        {
            case ZipProgressEventType.Saving_Started:
                ShowTips(App.GetTranslation("String.Compressing"), TimeSpan.FromMinutes(10));
                break;
            case ZipProgressEventType.Saving_AfterWriteEntry:
                // Compression fills the first 70% of the bar; for example, 50 of 200 entries saved
                // gives 50/200*70 = 17.5.
                _Dispatcher.BeginInvoke(() => { ProgressValue = e.EntriesSaved / (double)e.EntriesTotal * 70; });
                // Pausing takes effect between entries. This handler runs on the worker thread, so
                // sleeping here stalls Save until the state changes or a cancel arrives.
                if (State == GameState.Paused)
                {
                    while (!_Worker.CancellationPending)
                    {
                        if (State != GameState.Paused)
                            break;
                        Thread.Sleep(100);
                    }
                }
                break;
            case ZipProgressEventType.Saving_Completed:
                ShowTips(App.GetTranslation("String.Compressed"), _TipsDefaultTimeout);
                break;
        }
    }
    /// <summary>
    /// 压缩错误
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnZipError(object sender, ZipErrorEventArgs e)
    {
        // Cancelling first makes OnWork return after Save instead of storing a partial archive
        // list.
        _Worker.CancelAsync();
        // The worker thread waits here until the user closes the message.
        ShowMsgBox(e.Exception.Message);
    }
    /// <summary>
    /// 压缩目录
    /// </summary>
    /// <param name="sourceDirectoryName"></param>
    /// <param name="filepath"></param>
    /// <returns></returns>
    private List<string> CreateZipArchive(string sourceDirectoryName, string filepath)
    {
        using var zip = new ZipFile();
        zip.AlternateEncoding = Encoding.UTF8;
        zip.AlternateEncodingUsage = ZipOption.Always;
        zip.ZipErrorAction = ZipErrorAction.InvokeErrorEvent;
        zip.CompressionLevel = CompressionLevel.Level6;
        // Splits the archive into parts of 500 * 1024 * 1024 bytes each, so large games produce
        // several files.
        zip.MaxOutputSegmentSize = 500 * 1024 * 1024;
        zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
        zip.SaveProgress += OnZipProgress;
        zip.ZipError += OnZipError;
        // The folder's contents are added under the archive's root.
        zip.AddDirectory(sourceDirectoryName);
        zip.Save(filepath);
        var results = new List<string>();
        // Result order: the .zip path first, then the numbered parts. Only files that exist on
        // disk are returned, so a cancelled save can return fewer.
        if (File.Exists(filepath))
        {
            results.Add(filepath);
        }
        for (var i = 0; i < zip.NumberOfSegmentsForMostRecentSave; i++)
        {
            // Parts are named by replacing ".zip": with 2 segments, "Game.zip" gives "Game.z01"
            // and "Game.z02".
            var file = filepath.Replace(".zip", $".z{i + 1:00}");
            if (File.Exists(file))
            {
                results.Add(file);
            }
        }
        return results;
    }

    /// <summary>
    /// 获取磁盘剩余空间
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    private static ulong GetDiskFreeSpace(string path)
    {
        // Returns the free space of the first drive whose root starts the path, for example "C:\"
        // for a path in "C:\Users\...\Temp". If no drive matches, it returns 0, which makes OnWork
        // report too little space.
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (path.StartsWith(drive.Name, StringComparison.OrdinalIgnoreCase))
            {
                return (ulong)drive.TotalFreeSpace;
            }
        }
        return 0;
    }
    /// <summary>
    /// ADB编号
    /// </summary>
    /// <returns></returns>
    private string GetDeviceSN()
    {
        // Falls back from serial number to friendly name to description, then to "Unknown". Spaces
        // are trimmed only on the fallbacks.
        var dev = _Device.WPD;
        var sn = dev.SerialNumber;
        if (string.IsNullOrEmpty(sn))
        {
            sn = dev.FriendlyName;
            if (string.IsNullOrEmpty(sn))
                sn = dev.Description;
            sn = string.IsNullOrEmpty(sn) ? "Unknown" : sn.Trim(' ');
        }
        return sn;
    }

    /// <summary>
    /// 压缩完成进度
    /// </summary>
    private void SetCompressedProgress()
    {
        // Marks the end of compression, where uploading starts.
        ProgressValue = 70;
    }
    /// <summary>
    /// 传输进度
    /// </summary>
    /// <param name="value"></param>
    private void SetTransferProgress(double value)
    {
        // Uploading fills the last 30%; for example, 2 of 4 archives copied gives 2/4*30+70 = 85.
        ProgressValue = value / _CompressedFiles.Count * 30 + 70;
    }

    /// <summary>
    /// 设置图标
    /// </summary>
    /// <param name="path"></param>
    private void SetImage(string path)
    {
        // A game with no icon cached keeps no image.
        if (!File.Exists(path))
            return;
        // Freezing makes the image usable from threads other than the one that created it.
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the file at once, so it is not held open.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();
        Image = image;
    }

    /// <summary>
    /// 传输记录
    /// </summary>
    private record TransferHistory(List<string> CompressedFiles, List<string> CopiedFiles);

    /// <summary>
    /// 传输记录文件
    /// </summary>
    /// <returns></returns>
    private string GetHistoryPath()
    {
        // One file per device and game. Characters a file name can't hold are dropped from the
        // serial number.
        var sn = string.Concat(GetDeviceSN().Split(Path.GetInvalidFileNameChars()));
        // For example, a serial number "AB:12" gives the folder "AB12" under
        // LocalApplicationData\GameTransferTool, and the file is named by the AppId.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameTransferTool", sn, $"{_App.AppId}.json");
    }
    /// <summary>
    /// 清单文件
    /// </summary>
    /// <returns></returns>
    private string GetManifestFile() => $"{GetManifestPath()}/{_App.AppId}.json";

    /// <summary>
    /// 是否已完成
    /// </summary>
    /// <returns></returns>
    private bool IsFinished() => _Device.WPD.FileExists(GetManifestFile());

    /// <summary>
    /// 读取传输记录
    /// </summary>
    private void LoadTransferHistory()
    {
        // Both lists are reset before reading, so a missing history file leaves an empty history.
        // _CopiedFiles is readonly, so it is refilled rather than replaced.
        _CompressedFiles = new();
        _CopiedFiles.Clear();
        var path = GetHistoryPath();
        if (!File.Exists(path))
            return;
        var history = JsonSerializer.Deserialize<TransferHistory>(File.ReadAllText(path))!;
        _CompressedFiles = history.CompressedFiles;
        _CopiedFiles.AddRange(history.CopiedFiles);
    }
    /// <summary>
    /// 保存传输记录
    /// </summary>
    private void StoreTransferProgress()
    {
        // The directory may not exist on first use, so it is created before writing.
        var path = GetHistoryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new TransferHistory(_CompressedFiles, _CopiedFiles)));
    }
    /// <summary>
    /// 保存清单
    /// </summary>
    private void StoreManifestFile()
    {
        // The device's game app finds the game and its archives through this manifest.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            _App.AppId,
            _App.Name,
            Files = _CompressedFiles.Select(file => $"{GetGamesPath()}/{Path.GetFileName(file)}"),
        });
        // The manifest is uploaded before the local files are deleted, so a failed upload leaves
        // the history and archives in place.
        _Device.WPD.CreateDirectory(GetManifestPath());
        using (var stream = new MemoryStream(manifest))
            _Device.WPD.UploadFile(stream, GetManifestFile());
        // The game is on the device, so its history and temporary archives go.
        File.Delete(GetHistoryPath());
        // These are the temporary archives created by CreateZipArchive.
        foreach (var file in _CompressedFiles)
            File.Delete(file);
    }

    /// <summary>
    /// 后台传输
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnWork(object sender, DoWorkEventArgs e)
    {
        try
        {
            // Archives from an earlier run are used again while all of them are still on disk.
            if (_CompressedFiles.Count == 0 || !_CompressedFiles.All(File.Exists))
            {
                // The check compares the free space against the game's full size on disk.
                var tempPath = Path.GetTempPath();
                if (GetDiskFreeSpace(tempPath) < _App.SizeOnDisk)
                {
                    ShowMsgBox(App.GetTranslation("String.NoSpace"));
                    // This path returns without saving the history, because nothing new was made.
                    State = GameState.None;
                    return;
                }
                // New archives must all be copied again.
                _CopiedFiles.Clear();
                // The archive is named after the install folder, for example "<temp>\MyGame.zip".
                _CompressedFiles = CreateZipArchive(_App.InstallDir, Path.Combine(tempPath, Path.GetFileName(_App.InstallDir) + ".zip"));
                if (_Worker.CancellationPending)
                    return;
                // Saves the new archive list so a later run can reuse the archives.
                StoreTransferProgress();
            }
            // Invoke waits until the bar shows 70 before any upload starts.
            _Dispatcher.Invoke(SetCompressedProgress);

            // Creates the target folder on the device before uploading to it.
            _Device.WPD.CreateDirectory(GetGamesPath());
            // ToList takes a snapshot because _CopiedFiles grows inside the loop. Files recorded
            // as copied are skipped.
            foreach (var file in _CompressedFiles.Except(_CopiedFiles).ToList())
            {
                // Waits while paused and stops when cancelled, as OnZipProgress does.
                while (State == GameState.Paused && !_Worker.CancellationPending)
                    Thread.Sleep(100);
                if (_Worker.CancellationPending)
                    return;
                // A file that is there but not in the history was cut off by an earlier run.
                var target = $"{GetGamesPath()}/{Path.GetFileName(file)}";
                if (_Device.WPD.FileExists(target))
                    _Device.WPD.DeleteFile(target);
                using (var stream = File.OpenRead(file))
                    _Device.WPD.UploadFile(stream, target);
                // The file is recorded and saved only after its upload finishes, so an interrupted
                // file is sent again on the next run.
                _CopiedFiles.Add(file);
                StoreTransferProgress();
                // Passes the count of copied files, so the bar reflects already uploaded archives
                // too.
                _Dispatcher.Invoke(() => SetTransferProgress(_CopiedFiles.Count));
            }
            // Runs on the worker thread; State routes its UI changes through the dispatcher.
            OnFinished();
        }
        catch (Exception exception)
        {
            // A cancelled run, such as one whose device went away, keeps the state it was given.
            if (_Worker.CancellationPending)
                return;
            // The history keeps what was done, so the game can continue from there.
            ShowMsgBox(App.GetTranslation("String.TransferError", exception.Message));
            // Paused lets the user retry with Continue, which restarts the worker because this run
            // is ending.
            State = GameState.Paused;
        }
    }
}
