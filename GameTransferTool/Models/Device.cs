/*
 * Holds one entry of the device list: its portable-device connection, storage id, storage name and
 * shown label.
 */
using MediaDevices;

namespace GameTransferTool.Models;

public class Device
{
    public bool IsBusy { get; set; }

    public string StorageId { get; set; } = string.Empty;

    public string Root { get; set; } = string.Empty;

    public MediaDevice WPD { get; set; }

    public string DisplayName { get; set; } = string.Empty;
}
