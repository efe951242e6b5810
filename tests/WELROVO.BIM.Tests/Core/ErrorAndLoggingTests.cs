/*
 * Covers ErrorResult wording and the masking that runs between Serilog and its output. The logging
 * test writes one event through a MaskingTextFormatter wrapped around a plain template formatter.
 * A sink formats it straight into a StringWriter, so the masked text can be read back at once.
 * MaskingEngine loads its rules from a file, and the theory writes rule files to the temp folder
 * to check when masking is on.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Data;
using Xunit;

namespace WELROVO.BIM.Tests.Core;

public class ErrorAndLoggingTests
{
    [Fact]
    public void Error_wording_follows_type_count_and_caller_message()
    {
        var duplicates = new ErrorResult(ErrorType.DuplicateConnections, connectionCount: 3);
        Assert.Equal("Duplicate Connections", duplicates.ErrorDisplayName);
        // StartsWith is used because the message goes on past this sentence; without a count, the
        // same sentence says multiple locations.
        Assert.StartsWith("Connections already exist at 3 locations.", duplicates.ErrorMessage);

        Assert.StartsWith("Connections already exist at multiple locations.", new ErrorResult(ErrorType.DuplicateConnections).ErrorMessage);
        // MemberNotFound gives its own fixed text, and the count of 4 does not appear in it.
        Assert.Equal("Make sure that your model is matching the provided IFC.", new ErrorResult(ErrorType.MemberNotFound, 4).ErrorMessage);

        // A message from the caller replaces the default text, while the display name still comes
        // from the error type.
        var custom = new ErrorResult(ErrorType.AuthenticationFailed, 2, errorMessage: "Log in again.");
        Assert.Equal("Session Expired", custom.ErrorDisplayName);
        Assert.Equal("Log in again.", custom.ErrorMessage);
        Assert.Equal(2, custom.ConnectionCount);
    }

    [Fact]
    public void Shipped_masking_rules_hide_mail_addresses_and_bearer_tokens_in_log_lines()
    {
        var engine = new MaskingEngine(Path.Combine(AppContext.BaseDirectory, "masking.config"));
        var output = new StringWriter();
        var sink = new FormattingSink(new MaskingTextFormatter(new MessageTemplateTextFormatter("{Message:lj}{NewLine}{Exception}"), engine), output);
        var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

        // The address is a property value and the token sits inside the exception text, so masking
        // must cover both the rendered message and the exception.
        logger.Error(new InvalidOperationException("auth Bearer eyJhbGciOi.abc-def_1 refused"), "Signed in as {User}", "Jane.Doe@Example.com");

        var text = output.ToString();
        Assert.DoesNotContain("Jane.Doe", text);
        Assert.DoesNotContain("eyJhbGciOi", text);
        Assert.Contains("Bearer ***", text);
        Assert.Contains("refused", text);
    }

    /// <summary>
    /// Enabled in any letter case masks the text; a disabled file, a pattern that is not a valid
    /// regex, or a wrong root element leaves it unchanged, even where the other rule would match.
    /// </summary>
    [Theory]
    [InlineData("<log4net-mask enable=\"TRUE\"><mask><pattern>secret</pattern></mask></log4net-mask>", "a ***")]
    [InlineData("<log4net-mask enable=\"false\"><mask><pattern>secret</pattern></mask></log4net-mask>", "a secret")]
    [InlineData("<log4net-mask enable=\"true\"><mask><pattern>secret</pattern></mask><mask><pattern>(</pattern></mask></log4net-mask>", "a secret")]
    [InlineData("<other enable=\"true\"><mask><pattern>secret</pattern></mask></other>", "a secret")]
    public void Masking_is_on_only_for_an_enabled_valid_rule_file(string config, string expected)
    {
        var path = Path.Combine(Path.GetTempPath(), $"mask-{Guid.NewGuid():N}.config");
        File.WriteAllText(path, config);

        Assert.Equal(expected, new MaskingEngine(path).Mask("a secret"));
    }

    /// <summary>
    /// Formats each event synchronously into the writer, so the text is there as soon as the log
    /// call returns.
    /// </summary>
    private sealed class FormattingSink(ITextFormatter formatter, TextWriter output) : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => formatter.Format(logEvent, output);
    }
}
