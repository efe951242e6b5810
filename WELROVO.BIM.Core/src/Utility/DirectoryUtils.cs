namespace WELROVO.BIM.Core.Utility
{
    public static class DirectoryUtils
    {
        /// <summary>
        /// Returns true only when this call created the folder.
        /// </summary>
        public static bool CreateDirectoryIfNotExists(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                return true;
            }
            return false;

        }
        public static void DeleteDirectoryIfExists(string folder)
        {
            if (Directory.Exists(folder))
            {
                // Deletes the folder with all of its contents.
                Directory.Delete(folder, recursive: true);
            }
        }

        /// <summary>
        /// Removes only files directly inside path and keeps subfolders. Throws if path does not
        /// exist.
        /// </summary>
        public static void DeleteFilesInDirectory(string path)
        {
            var files = Directory.GetFiles(path);

            foreach (var file in files)
            {
                File.Delete(file);
            }
        }
    }
}
