/*
 * Runs UpdateService end to end against an HttpListener on a loopback port. Each test fills _files
 * with paths and bodies, and a background loop serves them. The tests cover a newer version being
 * reported and its package downloaded to the temp folder, and cases that must give Success false:
 * an equal or newer installed version, an unreachable server, and a missing or malformed record.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GameHubManager.Services;
using GameHubManager.Services.Contracts;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace GameTools.Tests
{
    /// <summary>Runs <see cref="UpdateService"/> against records served from this test on loopback.</summary>
    public sealed class UpdateServiceTests : IDisposable
    {
        private readonly Dictionary<string, string> _files = new();
        private readonly HttpListener _listener = new();
        /// <summary>
        /// HttpListener prefixes must end with "/".
        /// </summary>
        private readonly string _url = $"http://127.0.0.1:{FreePort()}/";

        public UpdateServiceTests()
        {
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // Serve runs unawaited for the test's lifetime. The listener is started first because
            // Serve loops only while IsListening.
            _ = Serve();
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends Serve.
        /// </summary>
        public void Dispose() => _listener.Close();

        [Fact]
        public async Task NewerVersionIsDownloadedToTempAndStarted()
        {
            string name = $"pkg-{Guid.NewGuid():N}.txt", file = Path.Combine(Path.GetTempPath(), name);
            // The package path is relative, so it must be resolved against the record's URL into
            // _url + "files/" + name. The GUID keeps the temp file name unique.
            _files["/Tool.json"] = $$"""{"version":"2.0.0.0","package":"files/{{name}}"}""";
            _files["/files/" + name] = "package";
            UpdateService service = Service(_url);
            UpdateMetadata metadata = await service.CheckUpdateAsync("Tool", "1.9.9.9");
            // Record equality compares all four values, including the resolved absolute package
            // URI.
            Assert.Equal(new UpdateMetadata(true, "Tool", "2.0.0.0", new Uri($"{_url}files/{name}")), metadata);

            // With no opener such as xdg-open on PATH the shell cannot start a plain file, so starting throws.
            string? path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", "");
            try
            {
                // The download and the write finish before Process.Start throws, so the file check
                // below still holds.
                await Assert.ThrowsAsync<Win32Exception>(() => service.UpdateAsync(metadata));
                Assert.Equal("package", File.ReadAllText(file));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                // Restores PATH and deletes the downloaded file even when an assertion fails.
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("2.0.0.0")]
        [InlineData("2.0.0.1")]
        public async Task SameOrOlderVersionIsNoUpdate(string installed)
        {
            _files["/Tool.json"] = """{"version":"2.0.0.0","package":"p.txt"}""";
            Assert.False((await Service(_url).CheckUpdateAsync("Tool", installed)).Success);
        }

        [Fact]
        public async Task ServerDownIsNoUpdate() =>
            Assert.False((await Service($"http://127.0.0.1:{FreePort()}").CheckUpdateAsync("Tool", "0.0.0.0")).Success);

        [Theory]
        [InlineData(null)]
        [InlineData("""{"version":"two"}""")]
        public async Task MissingOrUnreadableRecordIsNoUpdate(string? record)
        {
            // Null leaves /Tool.json unset, so the server answers 404. The other record lacks
            // "package" and has an unparsable version, and either one fails the check.
            if (record != null)
            {
                _files["/Tool.json"] = record;
            }

            Assert.False((await Service(_url).CheckUpdateAsync("Tool", "0.0.0.0")).Success);
        }

        /// <summary>
        /// Builds the service from in-memory configuration that holds only the UpdateServer key.
        /// </summary>
        private static UpdateService Service(string server) => new(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["UpdateServer"] = server }).Build());

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read back before the probe
        /// stops.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers each request with the file at its path, or 404, until the listener is closed.
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Keys are absolute paths such as /Tool.json. Any other path gets 404, which
                // GetStringAsync turns into an exception.
                if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out string? body))
                {
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                // Close ends each response; a 404 response has an empty body.
                context.Response.Close();
            }
        }
    }
}
