/*
 * Keeps the app to a single instance. The first process creates a named system-wide event and
 * shows the main window. A later process only signals that event and shuts itself down. In the
 * first process, a background worker polls the event every 10 ms and, when signalled, has the UI
 * dispatcher restore and raise the main window. StopAsync cancels the worker and releases the
 * event.
 */
using GameTransferTool.Common;
using GameTransferTool.Services.Contracts;
using GameTransferTool.Views;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Windows.Threading;

namespace GameTransferTool.Services;

public class ApplicationHostService : IHostedService
{
    private readonly IServiceProvider _ServiceProvider;

    private const string SingletonAppName = @"Global\Singleton.{E6E0E002-FB0C-4ABF-BC1D-30AFB97415A4}";
    private EventWaitHandle _SingletonApp;
    private BackgroundWorker _Background;

    public ApplicationHostService(IServiceProvider serviceProvider) => _ServiceProvider = serviceProvider;

    public Task StartAsync(CancellationToken cancellationToken) => HandleActivationAsync();

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _Background?.CancelAsync();
        _Background?.Dispose();
        _SingletonApp?.Dispose();
        return Task.CompletedTask;
    }

    private Task HandleActivationAsync()
    {
        App.LoadTranslations();

        // createdNew is false when another process already created this named event; with
        // auto-reset, each Set releases one wait of the owner and then resets.
        _SingletonApp = new EventWaitHandle(false, EventResetMode.AutoReset, SingletonAppName, out var createdNew);
        if (!createdNew)
        {
            _SingletonApp.Set();
            App.Current.Shutdown();
            return Task.CompletedTask;
        }

        var eventSecurity = _SingletonApp.GetAccessControl();
        // Replaces the access list so that several well-known groups get generic access, and a
        // second launch under another account can still open and signal the event.
        eventSecurity.SetSecurityDescriptorSddlForm("D:(A;OICI;GA;;;SY)(A;OICI;GA;;;BA)(A;OICI;GA;;;BU)(A;OICI;GA;;;WD)", AccessControlSections.Access);
        _SingletonApp.SetAccessControl(eventSecurity);

        _Background = new BackgroundWorker();
        _Background.WorkerSupportsCancellation = true;
        _Background.DoWork += BackgroundWork;
        _Background.RunWorkerAsync();

        // No second main window is shown if one is already open.
        if (App.Current.Windows.OfType<MainWindow>().Any())
            return Task.CompletedTask;

        _ServiceProvider.GetRequiredService<IWindow>().Show();

        return Task.CompletedTask;
    }

    private void BackgroundWork(object sender, DoWorkEventArgs e)
    {
        void BringToFront()
        {
            var mw = Application.Current?.MainWindow;
            if (mw is null)
                return;

            if (mw.WindowState == WindowState.Minimized || mw.Visibility == Visibility.Hidden)
            {
                mw.Show();
                mw.WindowState = WindowState.Normal;
            }

            mw.Activate();
            // Setting Topmost on and then off lifts the window above others without leaving it
            // pinned on top.
            mw.Topmost = true;
            mw.Topmost = false;
            mw.Focus();
        }

        var dispatcher = App.GetService<Dispatcher>();
        while (!_Background.CancellationPending)
        {
            // The short timeout lets the loop see cancellation within about 10 ms; raising the
            // window is posted to the dispatcher because window calls must run on the UI thread.
            if (_SingletonApp.WaitOne(TimeSpan.FromMilliseconds(10)))
                dispatcher.BeginInvoke(BringToFront);
        }
    }
}
