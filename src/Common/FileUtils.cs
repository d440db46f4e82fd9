using System.IO;

namespace GALREVAN.FileManagementService.Common
{
    public static class FileUtils
    {
        /// <summary>
        /// Returns the extension of the path without its dot, or an empty string when there is none.
        /// </summary>
        public static string GetFileExtension(string path)
        {
            return Path.GetExtension(path).TrimStart('.');
        }
    }
}
