namespace WELROVO.BIM.Core.Utility;

public static class UpdateDownloader
{
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Downloads url to destinationPath, reporting percent done, or null while the size is
    /// unknown. The file is written beside the target first and moved into place only when
    /// complete, so a failed download never leaves a partial installer at destinationPath.
    /// </summary>
    public static async Task DownloadAsync(string url, string destinationPath, IProgress<double?> progress, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var partialPath = destinationPath + ".part";

        using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = File.Create(partialPath);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            progress?.Report(total > 0 ? 0 : null);
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                received += read;
                progress?.Report(total > 0 ? received * 100.0 / total.Value : null);
            }
        }

        File.Move(partialPath, destinationPath, overwrite: true);
    }
}
