using System.Runtime.InteropServices;
using System.Text;

namespace WELROVO.BIM.Revit.Helpers;

/// <summary>
/// Reads the text of Revit's status bar (the progress of a running export, e.g. "Exporting 42%") through Win32.
/// </summary>
public static class StatusBarReader
{
    private const string StatusBarClassName = "msctls_statusbar32";

    /// <summary>
    /// The status bar text of the given main window; null when there is no window, no status bar, no text, or no
    /// Win32 (off Windows).
    /// </summary>
    public static string? Read(IntPtr mainWindowHandle)
    {
        if (mainWindowHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var statusBar = FindWindowEx(mainWindowHandle, IntPtr.Zero, StatusBarClassName, null);
            if (statusBar == IntPtr.Zero)
            {
                return null;
            }

            var length = GetWindowTextLength(statusBar);
            if (length <= 0)
            {
                return null;
            }

            var text = new StringBuilder(length + 1);
            return GetWindowText(statusBar, text, text.Capacity) > 0 ? text.ToString() : null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string? windowTitle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr windowHandle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr windowHandle, StringBuilder text, int maxCount);
}
