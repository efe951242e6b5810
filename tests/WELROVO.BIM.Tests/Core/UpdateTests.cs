/*
 * Covers the update path: which version counts as newer, cleanup of cached version folders, the
 * installer download with progress, and UpdateViewModel driving a download whose installer cannot
 * be scheduled. FileServer serves a fixed payload over HttpListener on a free loopback port.
 * SyncProgress records each report at once, so progress can be checked right after the await.
 */
using System.Net;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Core.Utility;
using Xunit;

namespace WELROVO.BIM.Tests.Core;

public class UpdateTests
{
    [Theory]
    [InlineData("1.2.0", "1.2.0.1", true)]
    [InlineData("1.2.9", "1.3", true)]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("2.0", "1.9.9", false)]
    public void Newer_version_rule_counts_missing_parts_as_zero(string installed, string candidate, bool newer) =>
        Assert.Equal(newer, UpdateVersion.IsNewer(Version.Parse(installed), Version.Parse(candidate)));

    [Fact]
    public void Cache_cleanup_keeps_only_newer_version_folders()
    {
        var root = Path.Combine(Path.GetTempPath(), $"updates-{Guid.NewGuid():N}");
        foreach (var name in new[] { "1.0.0", "1.2.0", "1.3.0", "notes" })
            Directory.CreateDirectory(Path.Combine(root, name));

        // Only 1.3.0 is above 1.2.0; the equal and lower folders and the folder whose name is not
        // a version are all removed.
        UpdateCache.Cleanup(root, new Version(1, 2, 0));

        Assert.Equal(new[] { "1.3.0" }, Directory.GetDirectories(root).Select(Path.GetFileName));
        // A root that does not exist must be accepted without an exception.
        UpdateCache.Cleanup(Path.Combine(root, "absent"), new Version(1, 0));
    }

    [Fact]
    public async Task Download_writes_the_installer_and_reports_percent_or_unknown_size()
    {
        // 300,000 bytes of a repeating 0 to 255 pattern, so any byte out of place shows in the
        // comparison.
        var payload = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        using var server = new FileServer(payload);
        var target = Path.Combine(Path.GetTempPath(), $"dl-{Guid.NewGuid():N}", "ObneTix-Revit.msi");

        var sized = new List<double?>();
        await UpdateDownloader.DownloadAsync(server.Url + "sized", target, new SyncProgress(sized));
        Assert.Equal(payload, File.ReadAllBytes(target));
        // With a Content-Length known, the last report is 100 percent.
        Assert.Equal(100, sized[^1]);

        var unsized = new List<double?>();
        await UpdateDownloader.DownloadAsync(server.Url + "chunked", target, new SyncProgress(unsized));
        // A chunked response gives no length, so every report is null rather than a percent.
        Assert.All(unsized, p => Assert.Null(p));

        File.Delete(target);
        // A 404 throws HttpRequestException and leaves no file at the target, which was deleted
        // just before.
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateDownloader.DownloadAsync(server.Url + "missing", target, new SyncProgress(new())));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task Update_dialog_downloads_then_reports_where_the_installer_is_when_it_cannot_be_scheduled()
    {
        using var server = new FileServer(new byte[] { 1, 2, 3 });
        // A random fourth part makes each run's latest version differ from earlier runs'.
        var latest = new Version(99, 0, 0, Random.Shared.Next(1, 100_000));
        var viewModel = new UpdateViewModel(PluginHost.Revit, new Version(1, 0), latest, server.Url + "sized");

        await viewModel.DownloadCommand.ExecuteAsync(null);

        // Linux has no powershell.exe to run the installer after Revit exits.
        Assert.Equal(UpdateState.Failed, viewModel.State);
        Assert.Equal($"Installer saved to {viewModel.InstallerPath}. Run it after closing Revit.", viewModel.ErrorMessage);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(viewModel.InstallerPath));
        // After the failure the command can run again, so the user may retry.
        Assert.True(viewModel.DownloadCommand.CanExecute(null));
        Directory.Delete(Path.GetDirectoryName(viewModel.InstallerPath)!, recursive: true);
    }

    private sealed class SyncProgress(List<double?> values) : IProgress<double?>
    {
        public void Report(double? value) => values.Add(value);
    }

    /// <summary>Serves the payload on loopback: with a length, chunked without one, 404 otherwise.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public FileServer(byte[] payload)
        {
            // Binding to port 0 makes the OS pick a free port, which is released before
            // HttpListener claims it.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The serve loop runs in the background for as long as the listener is listening;
            // Dispose closes the listener to stop it.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var path = context.Request.Url!.AbsolutePath;
                    if (path == "/missing") context.Response.StatusCode = 404;
                    else
                    {
                        // Chunked replies carry no Content-Length, while the others set it to the
                        // payload size so the client can work out a percent.
                        context.Response.SendChunked = path == "/chunked";
                        if (!context.Response.SendChunked) context.Response.ContentLength64 = payload.Length;
                        await context.Response.OutputStream.WriteAsync(payload);
                    }
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
