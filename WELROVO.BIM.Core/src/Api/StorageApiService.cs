using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// Signed blob links from the ObneTix service, and the transfers through them: the IFC goes up,
/// the published connection and parts data come down.
/// </summary>
public class StorageApiService
{
    private const int BufferSize = 81920;

    private readonly ApiClient _api = new(typeof(StorageApiService));

    /// <summary>
    /// A read link to the project's published connection data for the host. With nothing
    /// published the failure's Exception.Message is the service's text "Document not found for
    /// the specified project and type '…'".
    /// </summary>
    public Task<ApiResult<SasModel>> GetDownloadUrlAsync(string token, string projectGuid, PluginHost host) =>
        GetReadLinkAsync(token, projectGuid, "connections", host);

    /// <summary>
    /// A read link to the project's published parts data (stick-model import) for the host.
    /// </summary>
    public Task<ApiResult<SasModel>> GetPartsDownloadUrlAsync(string token, string projectGuid, PluginHost host) =>
        GetReadLinkAsync(token, projectGuid, "parts", host);

    /// <summary>
    /// A write link for the project's IFC file; the file itself goes up with
    /// <see cref="UploadToBlobAsync"/>.
    /// </summary>
    public Task<ApiResult<SasModel>> UploadIfcAsync(string token, string projectGuid, string fileName,
        string correlationId, string userObjectId) =>
        _api.SendAsync<SasModel>(HttpMethod.Post, $"v1/storage/projects/{Escape(projectGuid)}/ifc", token,
            new Dictionary<string, string> { ["file_name"] = fileName },
            new Dictionary<string, string?>
            {
                [ApiClient.UserObjectIdHeader] = userObjectId,
                [ApiClient.CorrelationIdHeader] = correlationId
            });

    /// <summary>
    /// Puts the stream as one block blob through a signed write link, reporting bytes sent.
    /// The uploading user is recorded as blob metadata.
    /// </summary>
    public async Task<ApiResult<bool>> UploadToBlobAsync(string sasUrl, Stream stream, string userObjectId,
        IProgress<(long BytesReceived, long TotalBytes, int Percentage)> progress)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, sasUrl)
            {
                Content = new ProgressStreamContent(stream, progress)
            };
            request.Headers.Add("x-ms-blob-type", "BlockBlob");
            if (!string.IsNullOrEmpty(userObjectId))
                request.Headers.Add("x-ms-meta-userobjectid", userObjectId);

            using var response = await _api.Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = $"Upload failed: {(int)response.StatusCode} {response.ReasonPhrase}";
                _api.Logger.Warning(message);
                return ApiResult<bool>.Failure(message, new HttpRequestException(message, null, response.StatusCode));
            }
            return ApiResult<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _api.Logger.Error(ex, "Upload to blob storage failed");
            return ApiResult<bool>.Failure(ex.Message, ex);
        }
    }

    /// <summary>
    /// The text behind a signed read link, reporting bytes received; empty when it cannot be
    /// downloaded (the reason is logged).
    /// </summary>
    public async Task<string> DownloadJsonStringAsync(string sasUrl,
        IProgress<(long BytesReceived, long TotalBytes, int Percentage)> progress)
    {
        try
        {
            using var response = await _api.Http.GetAsync(sasUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _api.Logger.Warning("Download failed: {Status} {Reason}", (int)response.StatusCode, response.ReasonPhrase);
                return string.Empty;
            }

            var total = response.Content.Headers.ContentLength ?? -1;
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var target = new MemoryStream();
            var buffer = new byte[BufferSize];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                target.Write(buffer, 0, read);
                received += read;
                progress?.Report((received, total, Percent(received, total)));
            }
            return Encoding.UTF8.GetString(target.GetBuffer(), 0, (int)target.Length);
        }
        catch (Exception ex)
        {
            _api.Logger.Error(ex, "Download from blob storage failed");
            return string.Empty;
        }
    }

    private Task<ApiResult<SasModel>> GetReadLinkAsync(string token, string projectGuid, string document, PluginHost host) =>
        _api.SendAsync<SasModel>(HttpMethod.Get,
            $"v1/storage/projects/{Escape(projectGuid)}/{document}?type={host.ToString().ToLowerInvariant()}", token);

    private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

    private static int Percent(long done, long total) => total > 0 ? (int)(done * 100 / total) : 0;

    /// <summary>
    /// Request content that copies the stream in chunks and reports each one.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private readonly Stream _stream;
        private readonly IProgress<(long BytesReceived, long TotalBytes, int Percentage)> _progress;

        public ProgressStreamContent(Stream stream, IProgress<(long BytesReceived, long TotalBytes, int Percentage)> progress)
        {
            _stream = stream;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
        {
            var total = _stream.CanSeek ? _stream.Length - _stream.Position : -1;
            var buffer = new byte[BufferSize];
            long sent = 0;
            int read;
            while ((read = await _stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                sent += read;
                _progress?.Report((sent, total, Percent(sent, total)));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _stream.CanSeek ? _stream.Length - _stream.Position : -1;
            return _stream.CanSeek;
        }
    }
}
