using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// The HTTP part shared by the ObneTix service clients: one HttpClient per service, the bearer
/// token on every call, JSON in and out, and every failure turned into
/// <see cref="ApiResult{T}.Failure"/> instead of a throw.
/// </summary>
internal sealed class ApiClient
{
    public const string CorrelationIdHeader = "X-Correlation-Id";
    public const string UserObjectIdHeader = "X-User-Object-Id";

    private readonly ILogger _logger;
    private readonly string _baseUrl;

    /// <summary>
    /// Has no base address, so it also serves the absolute signed blob links.
    /// </summary>
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromMinutes(30) };

    public ApiClient(Type owner)
    {
        _logger = LogProvider.GetLogger(owner);
        _baseUrl = new ApiConfiguration().BaseUrl;
    }

    public ILogger Logger => _logger;

    /// <summary>
    /// Sends one call to the service at <paramref name="relativePath"/> below the configured
    /// BaseUrl. A non-success reply becomes a failure whose ErrorMessage, and the message of its
    /// HttpRequestException, is the text the service gave (its "detail", "message" or "error"),
    /// so callers can match on it.
    /// </summary>
    public async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string relativePath, string token,
        object? body = null, IReadOnlyDictionary<string, string?>? headers = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(_baseUrl), relativePath));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            foreach (var header in headers ?? new Dictionary<string, string?>())
            {
                if (!string.IsNullOrEmpty(header.Value))
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = ReadErrorText(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
                _logger.Warning("{Method} {Path} failed with {Status}: {Message}", method, relativePath, (int)response.StatusCode, message);
                return ApiResult<T>.Failure(message, new HttpRequestException(message, null, response.StatusCode));
            }

            var data = JsonConvert.DeserializeObject<T>(text);
            return data is null
                ? ApiResult<T>.Failure($"The service sent no data for {relativePath}.")
                : ApiResult<T>.Success(data);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "{Method} {Path} failed", method, relativePath);
            return ApiResult<T>.Failure(ex.Message, ex);
        }
    }

    /// <summary>
    /// The readable text of an error reply: a JSON object's "detail", "message" or "error", or
    /// the body itself when it is short plain text; null when there is none.
    /// </summary>
    private static string? ReadErrorText(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            if (JToken.Parse(body) is JObject json)
            {
                foreach (var key in new[] { "detail", "message", "error" })
                {
                    if (json[key] is JValue { Value: not null } value) return value.ToString();
                }
            }
        }
        catch (JsonReaderException)
        {
            // Not JSON: fall through to the raw text.
        }
        return body.Length <= 500 ? body : null;
    }
}
