namespace GameHubManager.Services.Contracts
{
    /// <summary>Finds and installs newer versions of the hub and its tools.</summary>
    public interface IUpdateService
    {
        /// <summary>Asks the update server for the latest version of <paramref name="name"/>; never throws.</summary>
        Task<UpdateMetadata> CheckUpdateAsync(string name, string version);

        /// <summary>Downloads the package into the temporary folder and starts it; failures throw.</summary>
        Task UpdateAsync(UpdateMetadata metadata);
    }

    /// <summary>An update check's result; <see cref="Success"/> is true when the server offers a version newer than the one given.</summary>
    public record UpdateMetadata(bool Success, string Name = "", string Version = "", Uri? Package = null);
}
