// Stands in for LaunchDarkly.Sdk.Server.LdClient of the LaunchDarkly server SDK. Instead of
// streaming flags from LaunchDarkly it reads them from a local JSON file on every evaluation, so a
// change to the file is seen at once, as a flag change is streamed to the real client. The file:
//   { "flagValues": { "flag-key": true },
//     "contextTargets": { "flag-key": { "user-id": false } } }
// contextTargets (optional) overrides flagValues for the listed context keys.
using System.Text.Json;

namespace LaunchDarkly.Sdk.Server;

public sealed class LdClient : IDisposable
{
    private readonly Configuration _configuration;
    private bool _disposed;

    public LdClient(Configuration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// The flag's boolean value for the context, or defaultValue when the flag is unknown, not a
    /// boolean, the flags cannot be read, or the client is disposed.
    /// </summary>
    public bool BoolVariation(string key, Context context, bool defaultValue = false)
    {
        if (_disposed || !File.Exists(_configuration.FlagsFilePath)) return defaultValue;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_configuration.FlagsFilePath));
            var root = document.RootElement;
            if (root.TryGetProperty("contextTargets", out var targets)
                && targets.TryGetProperty(key, out var byContext)
                && context.Key is not null
                && byContext.TryGetProperty(context.Key, out var targeted)
                && targeted.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return targeted.GetBoolean();
            }

            return root.TryGetProperty("flagValues", out var values)
                   && values.TryGetProperty(key, out var value)
                   && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : defaultValue;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return defaultValue;
        }
    }

    public void Dispose() => _disposed = true;
}
