using System.Management;

namespace GameTransferTool.Common;

/// <summary>
/// Raises a handler when a USB device arrives or is removed.
/// </summary>
public class UsbEvent
{
    /// <summary>
    /// Kept so the watcher lives as long as this object.
    /// </summary>
    private ManagementEventWatcher? _Watcher;

    /// <param name="scope">The WMI scope to watch; null for this machine's.</param>
    /// <param name="handler">Receives every operation event; its sender is the watcher.</param>
    /// <param name="within">How often WMI polls for the events.</param>
    public void AddUsbEventWatcher(ManagementScope? scope, EventArrivedEventHandler handler, TimeSpan within)
    {
        var query = new WqlEventQuery("__InstanceOperationEvent", within, "TargetInstance ISA 'Win32_USBControllerDevice'");
        _Watcher = new ManagementEventWatcher(scope ?? new ManagementScope(), query);
        _Watcher.EventArrived += handler;
        _Watcher.Start();
    }
}
