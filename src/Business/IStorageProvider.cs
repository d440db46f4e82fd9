/*
 * Declares the asynchronous storage contract: reading a file entity's content either as a raw
 * stream or as an MVC action result, and storing uploaded content or an SKBitmap preview image for
 * an acting user.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using SkiaSharp;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// The calls the file management service makes on a storage provider.
    /// </summary>
    public interface IStorageProvider
    {
        Task<Stream> GetFileContentStreamAsync(FileEntity fileEntity);
        Task<IActionResult> GetFileContentAsync(FileEntity fileEntity);
        Task<string> StoreContentAsync(FileEntity fileEntity, Stream stream, RequestUser actor);
        Task<string> StorePreviewImageAsync(SKBitmap bmp, FileEntity fileEntity, RequestUser actor);
    }
}
