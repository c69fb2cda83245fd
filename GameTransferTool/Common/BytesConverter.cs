namespace GameTransferTool.Common;

public static class BytesConverter
{
    private static readonly string[] _Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>Short size text with 1024-based units, e.g. "1.5 GB".</summary>
    public static string BytesToHuman(long bytes)
    {
        double size = bytes;
        var i = 0;
        // Rounded, so 1023.99 KB shows as "1 MB", not "1024 KB".
        for (; Math.Round(size, 1) >= 1024 && i < _Units.Length - 1; i++)
            size /= 1024;
        return FormattableString.Invariant($"{size:0.#} {_Units[i]}");
    }
}
