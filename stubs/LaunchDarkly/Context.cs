// Stands in for LaunchDarkly.Sdk.Context of the LaunchDarkly server SDK: the evaluation context
// (here only its key) that flag rules are matched against.
namespace LaunchDarkly.Sdk;

public readonly struct Context
{
    public string Key { get; }

    private Context(string key) => Key = key;

    /// <summary>A context of the default kind ("user") with the given key.</summary>
    public static Context New(string key) => new(key ?? throw new ArgumentNullException(nameof(key)));
}
