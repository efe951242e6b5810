using Microsoft.Extensions.DependencyInjection;

namespace WELROVO.BIM.Revit;

/// <summary>
/// The add-in's service provider, built once at add-in start and read by commands, which Revit creates without
/// constructor arguments.
/// </summary>
public static class Host
{
    private static IServiceProvider? _serviceProvider;

    /// <summary>Makes the provider the one every later lookup uses; called by the application at start.</summary>
    public static void Start(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>Throws when the service is not registered or the host has not been started.</summary>
    public static T GetService<T>() where T : notnull
    {
        return Provider.GetRequiredService<T>();
    }

    /// <summary>
    /// The service registered under the key, e.g. the single HostWindow under "HostWindow". Keyed
    /// services are registered by key alone, as object, and cast here.
    /// </summary>
    public static T GetKeyedService<T>(object key) where T : notnull
    {
        return (T)Provider.GetRequiredKeyedService<object>(key);
    }

    private static IServiceProvider Provider =>
        _serviceProvider ?? throw new InvalidOperationException("The host has not been started.");
}
