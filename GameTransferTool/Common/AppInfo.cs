namespace GameTransferTool.Common;

/// <summary>An installed game.</summary>
public class AppInfo
{
    public uint AppId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Names by Steam language name ("schinese", "english", ...).</summary>
    public Dictionary<string, string> NameLocalized { get; set; } = [];
    /// <summary>Full path of the install folder.</summary>
    public string InstallDir { get; set; } = "";
    public ulong SizeOnDisk { get; set; }
    /// <summary>Path of the icon Steam caches, whether or not it exists.</summary>
    public string Image { get; set; } = "";
}
