namespace GameTransferTool.Common;

/// <summary>Lists the games installed by one store client.</summary>
public interface IGameFinder
{
    IEnumerable<AppInfo> GetInstalledApps();
}
