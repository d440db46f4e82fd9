/*
 * Holds a file's name and content type, plus the stored path that reads and previews use.
 */
namespace GALREVAN.FileManagementService.Entities
{
    public class FileMetadata
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string FilePath { get; set; }
        public string Container { get; set; }
        public string AbsoluteUri { get; set; }
    }
}
