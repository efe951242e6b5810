using Serilog;

namespace WELROVO.BIM.Core.Utility
{
    public static class FileUtility
    {
        private static ILogger Log => LogProvider.GetLogger(typeof(FileUtility));

        /// <summary>
        /// Never returns false. A missing file is logged and then thrown as FileNotFoundException.
        /// </summary>
        public static bool EnsureFileExists(string filePath)
        {
            if (File.Exists(filePath)) return true;
            Log.Error("File '{FilePath}' not found.", filePath);
            throw new FileNotFoundException($"File '{filePath}' not found.");
        }
    }
}
