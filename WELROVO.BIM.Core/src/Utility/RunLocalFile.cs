using System.Diagnostics;

namespace WELROVO.BIM.Core.Utility;
public static class RunLocalFile
{
    /// <summary>
    /// A missing file is ignored without notice. An existing file opens with its associated
    /// application.
    /// </summary>
    public static void Action(string pathFile)
    {
        if (File.Exists(pathFile))
        {
            Process.Start(new ProcessStartInfo(pathFile)
            {
                UseShellExecute = true
            });
        }
    }
}
