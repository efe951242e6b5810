using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Server;
using Serilog;
using WELROVO.BIM.Core.Utility;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// Feature flags from LaunchDarkly. The SDK key in settings.json ("LaunchDarklySdkKey") picks the
/// LaunchDarkly environment (Dev, Stg, Prod, as <see cref="UpdateEnvironment"/>). Evaluation never
/// throws: without a client, or for an unknown flag, the caller's fallback is returned.
/// </summary>
public sealed class FeatureFlagService : IDisposable
{
    public const string SdkKeySetting = "LaunchDarklySdkKey";

    /// <summary>
    /// Context key used before anyone has signed in.
    /// </summary>
    private const string AnonymousContextKey = "obnetix-plugin-anonymous";

    private static ILogger Logger => LogProvider.GetLogger(typeof(FeatureFlagService));

    private readonly LdClient? _client;

    public FeatureFlagService()
    {
        try
        {
            _client = new LdClient(Configuration.Default(SettingsConfig.GetValue(SdkKeySetting)));
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Feature flags unavailable; fallbacks will be used");
        }
    }

    /// <summary>
    /// The flag's value before anyone is known.
    /// </summary>
    public bool IsEnabled(string key, bool fallback) => IsEnabled(key, null, fallback);

    /// <summary>
    /// The flag's value for the user, or for no one when <paramref name="userId"/> is empty.
    /// </summary>
    public bool IsEnabled(string key, string? userId, bool fallback)
    {
        if (_client is null) return fallback;
        var context = Context.New(string.IsNullOrEmpty(userId) ? AnonymousContextKey : userId);
        var value = _client.BoolVariation(key, context, fallback);
        Logger.Debug("Flag {Key} is {Value}", key, value);
        return value;
    }

    public void Dispose() => _client?.Dispose();
}
