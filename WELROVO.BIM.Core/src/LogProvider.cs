using Serilog;
using Serilog.Formatting.Display;

namespace WELROVO.BIM.Core;

public static class LogProvider
{
    /// <summary>
    /// Until Initialize runs, loggers from GetLogger wrap Logger.None and drop every event. A
    /// logger fetched before Initialize keeps that silent instance afterwards.
    /// </summary>
    private static ILogger _logger = Serilog.Core.Logger.None;
    private static bool _initialized;

    public static void Initialize()
    {
        // Only the first call configures logging. Later calls keep the first logger and the first
        // masking rules.
        if (_initialized) return;
        _initialized = true;

        var baseDirectory = Path.GetDirectoryName(typeof(MaskingEngine).Assembly.Location)!;
        var maskingEngine = new MaskingEngine(Path.Combine(baseDirectory, "masking.config"));
        var logFilePath = Path.Combine(Path.GetTempPath(), "obnetix.log");
        var innerFormatter = new MessageTemplateTextFormatter(
            "{Timestamp:yyyy-MM-dd HH:mm:ss,fff} [{ThreadId}] {Level:u5} {SourceContext} - {Message:lj}{NewLine}{Exception}");
        var maskingFormatter = new MaskingTextFormatter(innerFormatter, maskingEngine);

        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.WithThreadId()
            .WriteTo.Console(maskingFormatter)
            .WriteTo.File(maskingFormatter, logFilePath, fileSizeLimitBytes: 1024L * 1024 * 1024, shared: true, retainedFileCountLimit: 31)
            .CreateLogger();
    }

    public static ILogger GetLogger(Type type) => _logger.ForContext(type);

    public static ILogger GetLogger<T>() => _logger.ForContext<T>();

    public static ILogger GetLogger(string categoryName) => _logger.ForContext("SourceContext", categoryName);
}
