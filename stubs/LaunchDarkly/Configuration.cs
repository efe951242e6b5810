// Stands in for LaunchDarkly.Sdk.Server.Configuration of the LaunchDarkly server SDK. The real one
// carries the SDK key that picks the environment; this one also names the local flags file the
// stand-in client evaluates: LAUNCHDARKLY_FLAGS_FILE, else launchdarkly-flags.json beside this assembly.
namespace LaunchDarkly.Sdk.Server;

public sealed class Configuration
{
    public const string FlagsFileVariable = "LAUNCHDARKLY_FLAGS_FILE";
    public const string DefaultFlagsFileName = "launchdarkly-flags.json";

    public string SdkKey { get; }

    internal string FlagsFilePath { get; }

    private Configuration(string sdkKey)
    {
        SdkKey = sdkKey;
        FlagsFilePath = Environment.GetEnvironmentVariable(FlagsFileVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetDirectoryName(typeof(Configuration).Assembly.Location)!, DefaultFlagsFileName);
    }

    /// <summary>The default configuration for an SDK key.</summary>
    public static Configuration Default(string sdkKey) =>
        new(string.IsNullOrWhiteSpace(sdkKey) ? throw new ArgumentException("An SDK key is required.", nameof(sdkKey)) : sdkKey);
}
