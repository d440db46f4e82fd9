/*
 * Stores file streams and JPEG preview images as Azure blobs for each application, and reads them
 * back as a buffered stream or as a download result. Every upload and download first resolves its
 * container through CreateCloudBlobContainer, which reads the application's settings, picks a
 * "-public" container when the application splits containers and the file is published, and
 * creates the container if it is absent. Uploads go through StoreStreamAsync, which tags the blob,
 * refuses to overwrite an existing blob and records the container and URI on the entity's
 * metadata. Downloads rebuild the blob name from the entity's FileUrl or FilePath.
 */
using System;
using System.IO;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.StorageProviders.AzureStorage.Configs;
using GALREVAN.FileManagementService.StorageProviders.Business;
using System.Threading.Tasks;
using SkiaSharp;
using GALREVAN.FileManagementService.Common;
using GALREVAN.Framework.Entities;
using Azure.Storage.Blobs.Specialized;
using System.Net.Http;

namespace GALREVAN.FileManagementService.StorageProviders.AzureStorage
{
    public class AzureStorageProvider : BaseStorageProvider, IStorageProvider
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<AzureStorageProvider> _logger;
        /// <summary>
        /// One static client backs the transport of every container client this class builds, so
        /// connections are shared across instances; its 240-second timeout matches the retry
        /// network timeout set on the blob options.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(240) };

        public AzureStorageProvider(IConfiguration configuration, ILogger<AzureStorageProvider> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        public override async Task<Stream> GetFileContentStreamAsync(FileEntity fileEntity)
        {
            var downloadInfo = await Download(fileEntity);
            using var downloadedBlob = downloadInfo.Value;
            // The whole blob is copied into memory so the download response can be disposed here,
            // and the position is reset so callers read from the start.
            Stream dataStream = new MemoryStream();
            await downloadedBlob.Content.CopyToAsync(dataStream);
            dataStream.Position = 0;
            return dataStream;
        }

        public override async Task<IActionResult> GetFileContentAsync(FileEntity fileEntity)
        {
            var downloadInfo = await Download(fileEntity);
            // Unlike GetFileContentStreamAsync, the blob stream is passed straight to the result
            // without copying, with the content type stored on the blob.
            return new FileStreamResult(downloadInfo.Value.Content, downloadInfo.Value.ContentType)
            {
                FileDownloadName = fileEntity.FileMetadataObject.FileName
            };            
        }

        public override async Task<string> StoreContentAsync(FileEntity fileEntity, Stream stream, RequestUser actor)
        {
            try
            {
                // The path is the dated folder plus the cleaned file name, so a name that leaves
                // Utils.RemoveVietnameseSign as "my report.pdf" is stored as
                // "<appId>/<yyyy>/<MM>/<dd>/my_report.pdf".
                var storePath = $"{GenerateFolderName(fileEntity.ApplicationId.ToString())}/{Utils.RemoveVietnameseSign(fileEntity.FileMetadataObject.FileName)}";
                storePath = storePath.Replace(" ", "_");

                var storedLocation = await StoreStreamAsync(fileEntity, storePath, stream, actor);
                // StoreStreamAsync returns either the absolute URI or the relative path, so an
                // empty value is treated as a failed upload.
                if (string.IsNullOrEmpty(storedLocation))
                {
                    throw new Exception("Cannot upload file.");
                }

                return storedLocation;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, string.Empty);
                throw ex;
            }
        }


        /// <summary>
        /// The preview entity shares the source file's application and object id and is always
        /// marked published, so with SplitPublicContainer it lands in the public container and the
        /// method returns its absolute URI.
        /// </summary>
        public override async Task<string> StorePreviewImageAsync(SKBitmap bmp, FileEntity fileEntity, RequestUser actor)
        {
            //save image
            var previewEntity = new FileEntity()
            {
                ApplicationId = fileEntity.ApplicationId,
                FileMetadataObject = new FileMetadata()
                {
                    FileType = "image/jpeg"
                },
                ObjectId = fileEntity.ObjectId,
                ObjectType = typeof(FileEntity).Name,
                IsPublish = true
            };

            var filePath = GetStoredFilePath(fileEntity);
            var ext = FileUtils.GetFileExtension(filePath);
            // For a stored path "a/b/report.pdf" with extension "pdf" this yields
            // "a/b/report_pdf_preview.jpg", keeping the preview beside the original and naming its
            // source type.
            var storePath = Utils.RemoveVietnameseSign(filePath).Replace("." + ext, "_" + ext + "_preview.jpg").Replace(" ", "_");
            // Encodes at JPEG quality 90; the encoded data is disposed only after the upload has
            // read it.
            using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 90);
            return await StoreStreamAsync(previewEntity, storePath, data.AsStream(), actor);
        }

        public virtual async Task<string> StoreStreamAsync(FileEntity fileEntity, string storePath, Stream fileStream, RequestUser actor)
        {
            var container = await CreateCloudBlobContainer(fileEntity.ApplicationId, fileEntity.IsPublish.GetValueOrDefault());
            var blobClient = container.GetBlobClient(storePath);
            // The stream is rewound because a caller may already have read it, so it has to be
            // seekable.
            fileStream.Position = 0;

            var options = CreateBlobUploadOptions(fileEntity, actor);
            // IfNoneMatch = ETag.All makes the upload fail when a blob already exists at this path
            // instead of replacing it, so the same name uploaded twice on one day is rejected.
            await blobClient.UploadAsync(fileStream, options);
            // These writes change the caller's entity, which is how callers learn where the blob
            // went.
            fileEntity.FileMetadataObject.Container = container.Name;
            fileEntity.FileMetadataObject.AbsoluteUri = Uri.UnescapeDataString(blobClient.Uri.AbsoluteUri);

            // Published files return the full URI; others return the relative path, which Download
            // can later resolve through FileUrl or FilePath.
            return fileEntity.IsPublish.HasValue && fileEntity.IsPublish.Value ?
                fileEntity.FileMetadataObject.AbsoluteUri : storePath;
        }

        protected override string GenerateFolderName(string applicationId)
        {
            // Uses the server's local date, so folders follow local midnight rather than UTC.
            var date = DateTime.Now;
            return $"{applicationId}/{date.ToString("yyyy")}/{date.ToString("MM")}/{date.ToString("dd")}";
        }

        private BlobUploadOptions CreateBlobUploadOptions(FileEntity fileEntity, RequestUser actor)
        {
            var blobHttpHeaders = new BlobHttpHeaders
            {
                ContentType = fileEntity.FileMetadataObject.FileType
            };

            var options = new BlobUploadOptions()
            {
                HttpHeaders = blobHttpHeaders,
                Conditions = new BlobRequestConditions { IfNoneMatch = ETag.All },
                Tags = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "ApplicationId", fileEntity.ApplicationId.ToString() }
                }
            };

            // Optional tags are added only when a value exists, so an upload without an actor or
            // related object carries only ApplicationId.
            if (fileEntity.ObjectId.HasValue)
            {
                options.Tags.Add("RelatedObjectId", fileEntity.ObjectId.Value.ToString());
            }

            if (!string.IsNullOrWhiteSpace(fileEntity.ObjectType))
            {
                options.Tags.Add("RelatedObjectType", fileEntity.ObjectType);
            }

            if (actor != null)
            {
                options.Tags.Add("ActorId", actor.UserId.ToString());
                options.Tags.Add("ActorName", actor.UserName.ToString());
            }

            return options;
        }

        private async Task<BlobContainerClient> CreateCloudBlobContainer(Guid appId, bool isFilePublic)
        {
            var settings = AzureStorageSettings.GetSettings(_configuration, appId);
            if (settings == null)
            {
                throw new Exception("AzureStorageProvider. Cannot find AzureStorageSettings for app " + appId + ".");
            }

            var containerName = settings.ContainerName;
            // Both flags must hold: with SplitPublicContainer false, published and private files
            // share one container.
            var isPublicContainer = settings.SplitPublicContainer & isFilePublic;
            if (isPublicContainer)
            {
                containerName = settings.ContainerName + "-public";
            }

            // Pins the storage service version so requests do not depend on the library's default
            // version.
            var options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2024_05_04)
            {
                Transport = new Azure.Core.Pipeline.HttpClientTransport(_httpClient),
                Retry = { NetworkTimeout = TimeSpan.FromSeconds(240) }
            };
            var container = new BlobContainerClient(settings.ConnectionString, containerName, options);
            // Only the separate public container allows anonymous reads. Access level applies only
            // when the container is first created. An existing container keeps its current access.
            if (isPublicContainer)
            {
                await container.CreateIfNotExistsAsync(PublicAccessType.BlobContainer);
            }
            else
            {
                await container.CreateIfNotExistsAsync(PublicAccessType.None);
            }

            return container;
        }

        private async Task<Response<BlobDownloadInfo>> Download(FileEntity fileEntity)
        {
            var container = await CreateCloudBlobContainer(fileEntity.ApplicationId, fileEntity.IsPublish.GetValueOrDefault());
            // FileUrl wins over FilePath when both are set; if neither has text the file is
            // reported missing.
            var path = !string.IsNullOrWhiteSpace(fileEntity.FileUrl) ? fileEntity.FileUrl : fileEntity.FileMetadataObject.FilePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new FileNotFoundException("TheFilePathEmpty");
            }

            // Stripping the container URI turns a stored absolute URI back into a blob name, while
            // a relative path passes through unchanged.
            var filePath = path.Replace(container.Uri.AbsoluteUri + "/", "");
            var client = container.GetBlobClient(filePath);
            try
            {
                return await client.DownloadAsync();
            }
            catch (RequestFailedException ex)
            {
                // A missing blob gets its own message; other storage errors keep their error code
                // and the path.
                if (ex.ErrorCode == "BlobNotFound")
                {
                    throw new Exception(ex.ErrorCode + ": " + path + " is missing.");
                }
                else
                {
                    throw new Exception(ex.ErrorCode + ". " + path);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
