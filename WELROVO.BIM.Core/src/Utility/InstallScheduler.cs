using System.Diagnostics;
using System.Text;

namespace WELROVO.BIM.Core.Utility;

public static class InstallScheduler
{
    public static void ScheduleAfterHostExit(string msiPath)
    {
        var script = BuildScript(msiPath, Process.GetCurrentProcess().Id);
        var psi = new ProcessStartInfo("powershell.exe", BuildArguments(script))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Disposing releases only the handle. The hidden PowerShell process keeps running and
        // waits for this host to exit.
        using var process = Process.Start(psi);
        if (process is null)
        {
            throw new InvalidOperationException("Failed to start the installer watcher process.");
        }
    }

    /// <summary>
    /// Single quotes are doubled because the path sits in a PowerShell single-quoted string. The
    /// inner double quotes keep a path with spaces as one msiexec argument.
    /// </summary>
    internal static string BuildScript(string msiPath, int hostProcessId) =>
        $"Wait-Process -Id {hostProcessId} -ErrorAction SilentlyContinue; " +
        $"Start-Process -FilePath 'msiexec.exe' -ArgumentList '/i', '\"{msiPath?.Replace("'", "''")}\"'";

    /// <summary>
    /// EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
    /// script needs no command-line escaping.
    /// </summary>
    internal static string BuildArguments(string script) =>
        "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
}
