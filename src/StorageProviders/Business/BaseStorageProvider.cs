/*
 * Defines the contract each storage backend fills. A backend stores content or a preview image on
 * behalf of an actor, and reads content back either as a raw stream or as an MVC action result
 * that a controller can return.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using SkiaSharp;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.StorageProviders.Business
{
    public abstract class BaseStorageProvider
    {
        public abstract Task<Stream> GetFileContentStreamAsync(FileEntity fileEntity);
        public abstract Task<IActionResult> GetFileContentAsync(FileEntity fileEntity);
        public abstract Task<string> StoreContentAsync(FileEntity fileEntity, Stream stream, RequestUser actor);
        public abstract Task<string> StorePreviewImageAsync(SKBitmap bmp, FileEntity fileEntity, RequestUser actor);

        protected abstract string GenerateFolderName(string applicationId);

        /// <summary>
        /// The path the file is stored under, as recorded in its metadata.
        /// </summary>
        protected string GetStoredFilePath(FileEntity fileEntity)
        {
            // Reads only FilePath and never FileUrl, so a file whose returned path was never
            // recorded here yields null.
            return fileEntity.FileMetadataObject.FilePath;
        }
    }
}
