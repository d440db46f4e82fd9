/*
 * Describes one stored file: its application, related object, metadata, whether it is public, and
 * its public URL once stored.
 */
using System;

namespace GALREVAN.FileManagementService.Entities
{
    public class FileEntity
    {
        public Guid ApplicationId { get; set; }
        public FileMetadata FileMetadataObject { get; set; }
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public bool? IsPublish { get; set; }
        public string FileUrl { get; set; }
    }
}
