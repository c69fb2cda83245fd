using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using GameHubManager.Services.Contracts;
using Microsoft.Extensions.Configuration;

namespace GameHubManager.Services
{
    /// <summary>
    /// Reads <c>&lt;UpdateServer&gt;/&lt;name&gt;.json</c>, a static record such as
    /// <c>{"version":"1.0.0.0","package":"x.exe"}</c>; the package address is absolute or relative to the record.
    /// </summary>
    public class UpdateService(IConfiguration configuration) : IUpdateService
    {
        private readonly string? _server = configuration["UpdateServer"];

        // Long enough for a package download; the check has its own shorter limit.
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

        public async Task<UpdateMetadata> CheckUpdateAsync(string name, string version)
        {
            try
            {
                Uri record = new(new Uri(_server!.TrimEnd('/') + "/"), Uri.EscapeDataString(name) + ".json");
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(10));
                using JsonDocument json = JsonDocument.Parse(await _http.GetStringAsync(record, cts.Token));
                string latest = json.RootElement.GetProperty("version").GetString()!;
                Uri package = new(record, json.RootElement.GetProperty("package").GetString()!);
                return new(Version.Parse(latest) > Version.Parse(version), name, latest, package);
            }
            catch (Exception)
            {
                // Unset setting, unreachable server, HTTP error or unreadable record: no update.
                return new(false, name);
            }
        }

        public async Task UpdateAsync(UpdateMetadata metadata)
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(metadata.Package!.LocalPath));
            await File.WriteAllBytesAsync(file, await _http.GetByteArrayAsync(metadata.Package));
            // The shell runs an installer with the elevation it asks for.
            _ = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
    }
}
