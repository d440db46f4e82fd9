/*
 * Tests the Azure blob provider end to end on development storage. Results are checked directly
 * through a BlobServiceClient and also anonymously over HTTP. Each test instance gets its own
 * application id and container name, and its configuration maps that id to the connection, the
 * container and the public-split flag. A private store returns a blob path, which tests copy into
 * FilePath before reading. A public store returns an absolute URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Xunit;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.StorageProviders.AzureStorage.Configs;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.StorageProviders.AzureStorage.Tests
{
    // Runs against Azurite (UseDevelopmentStorage=true), started by run-tests.sh.
    public class AzureStorageProviderTests
    {
        /// <summary>
        /// The shared client sends no credentials, so a successful GET shows that a blob is
        /// anonymously readable and a failed GET shows that it is not.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly Guid _appId = Guid.NewGuid();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own app id and
        /// container. The name is 36 lowercase characters, or 43 with the -public suffix, which is
        /// within the 63 allowed for container names.
        /// </summary>
        private readonly string _container = "test" + Guid.NewGuid().ToString("N");
        private readonly BlobServiceClient _blobService = new BlobServiceClient("UseDevelopmentStorage=true", new BlobClientOptions(BlobClientOptions.ServiceVersion.V2024_05_04));
        private readonly AzureStorageProvider _provider;

        public AzureStorageProviderTests()
        {
            _provider = new AzureStorageProvider(Configuration(_container), NullLogger<AzureStorageProvider>.Instance);
        }

        [Fact]
        public async Task StoreContent_PrivateFile_StoredUnderDatedPathWithTypeAndTags()
        {
            // The name has Vietnamese diacritics and spaces. The expected path shows letters
            // reduced to their base form and spaces turned into underscores.
            var file = NewFile("Báo cáo tháng 5.txt");
            file.ObjectId = Guid.NewGuid();
            file.ObjectType = "Contract";
            var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = "nguyen.van.a" };

            var path = await _provider.StoreContentAsync(file, Content("private"), actor);

            // The expected path is the app id, then folders for the local year and the zero-padded
            // month and day, then the cleaned name.
            var now = DateTime.Now;
            Assert.Equal($"{_appId}/{now:yyyy}/{now:MM}/{now:dd}/Bao_cao_thang_5.txt", path);
            var blob = _blobService.GetBlobContainerClient(_container).GetBlobClient(path);
            Assert.Equal("text/plain", (await blob.GetPropertiesAsync()).Value.ContentType);
            // The tags record the application, the related object and the acting user, each as a
            // string.
            Assert.Equal(new Dictionary<string, string>
            {
                { "ApplicationId", _appId.ToString() },
                { "RelatedObjectId", file.ObjectId.ToString() },
                { "RelatedObjectType", "Contract" },
                { "ActorId", actor.UserId.ToString() },
                { "ActorName", "nguyen.van.a" }
            }, (await blob.GetTagsAsync()).Value.Tags);
        }

        [Fact]
        public async Task StoreContent_PublicFile_GoesToPublicContainerAndReturnsItsUri()
        {
            // A null actor is accepted. A public store returns an absolute URI under the public
            // container rather than a bare path.
            var uri = await _provider.StoreContentAsync(NewFile("photo.txt", isPublish: true), Content("public"), null);

            Assert.StartsWith(PublicContainerUri() + "/", uri);
            Assert.Equal("public", await Http.GetStringAsync(uri));
        }

        [Fact]
        public async Task StoreContent_PublicFileFirstWithoutSplit_LeavesPrivateFilesUnreadable()
        {
            // With SplitPublicContainer off, the test checks that storing a public file first
            // still leaves a later private blob in the configured container refusing anonymous
            // reads.
            var provider = new AzureStorageProvider(Configuration(_container, false), NullLogger<AzureStorageProvider>.Instance);
            await provider.StoreContentAsync(NewFile("photo.txt", isPublish: true), Content("public"), null);

            var path = await provider.StoreContentAsync(NewFile("private.txt"), Content("private"), null);

            var response = await Http.GetAsync(_blobService.GetBlobContainerClient(_container).GetBlobClient(path).Uri);
            Assert.False(response.IsSuccessStatusCode);
        }

        [Fact]
        public async Task GetFileContentStream_ReadsByBarePathAndByFullUri()
        {
            var byPath = NewFile("a.txt");
            // The content is stored through a separate entity and only the returned path is copied
            // in, so this read depends on FilePath alone.
            byPath.FileMetadataObject.FilePath = await _provider.StoreContentAsync(NewFile("a.txt"), Content("by path"), null);
            var byUri = NewFile("b.txt", isPublish: true);
            // This FilePath points nowhere, so the read can succeed only by following FileUrl.
            byUri.FileMetadataObject.FilePath = "not/the/stored/path.txt";
            byUri.FileUrl = await _provider.StoreContentAsync(NewFile("b.txt", isPublish: true), Content("by uri"), null);

            Assert.Equal("by path", await ReadAll(await _provider.GetFileContentStreamAsync(byPath)));
            Assert.Equal("by uri", await ReadAll(await _provider.GetFileContentStreamAsync(byUri)));
        }

        [Fact]
        public async Task GetFileContent_GivesDownloadWithContentTypeAndFileName()
        {
            var file = NewFile("Hợp đồng.pdf", "application/pdf");
            file.FileMetadataObject.FilePath = await _provider.StoreContentAsync(file, Content("%PDF"), null);

            // The download keeps the original name, diacritics included, and the stored content
            // type, while the blob itself is stored under the cleaned name.
            var result = Assert.IsType<FileStreamResult>(await _provider.GetFileContentAsync(file));

            Assert.Equal(("application/pdf", "Hợp đồng.pdf"), (result.ContentType, result.FileDownloadName));
            Assert.Equal("%PDF", await ReadAll(result.FileStream));
        }

        [Fact]
        public async Task StorePreviewImage_StoresImageAtFilePathInPublicContainer()
        {
            var file = NewFile("Ảnh bìa.png", "image/png");
            file.FileMetadataObject.FilePath = await _provider.StoreContentAsync(file, Content("png"), null);
            using var bitmap = new SKBitmap(8, 6);

            var uri = await _provider.StorePreviewImageAsync(bitmap, file, null);

            Assert.EndsWith("/Anh_bia_png_preview.jpg", uri);
            // The preview path is the stored path with .png turned into _png_preview.jpg, in the
            // public container. For example, {appId}/yyyy/MM/dd/Anh_bia.png becomes
            // {appId}/yyyy/MM/dd/Anh_bia_png_preview.jpg.
            Assert.Equal($"{PublicContainerUri()}/{file.FileMetadataObject.FilePath.Replace(".png", "_png_preview.jpg")}", uri);
            // The bitmap's pixels are never set, so only its 8 by 6 size is checked after the
            // round trip through JPEG.
            using var preview = SKBitmap.Decode(await Http.GetByteArrayAsync(uri));
            Assert.Equal((8, 6), (preview.Width, preview.Height));
        }

        [Fact]
        public async Task Settings_MissingOrIncomplete_AreRefused()
        {
            // A whitespace container name counts as incomplete settings and an unknown app id
            // counts as missing settings, and both give null.
            Assert.Null(AzureStorageSettings.GetSettings(Configuration(" "), _appId));
            Assert.Null(AzureStorageSettings.GetSettings(Configuration(_container), Guid.NewGuid()));

            var unknownApp = NewFile("a.txt");
            unknownApp.ApplicationId = Guid.NewGuid();
            // When settings are missing, the provider throws a plain Exception that names the
            // application id.
            var ex = await Assert.ThrowsAsync<Exception>(() => _provider.StoreContentAsync(unknownApp, Content("x"), null));
            Assert.Contains("Cannot find AzureStorageSettings for app " + unknownApp.ApplicationId, ex.Message);
        }

        [Fact]
        public async Task Download_MissingBlobOrEmptyPath_Throws()
        {
            var missing = NewFile("a.txt");
            missing.FileMetadataObject.FilePath = "no/such/blob.txt";
            var ex = await Assert.ThrowsAsync<Exception>(() => _provider.GetFileContentStreamAsync(missing));
            // A missing blob surfaces as a plain Exception whose message is the storage error code
            // followed by the requested path.
            Assert.Equal("BlobNotFound: no/such/blob.txt is missing.", ex.Message);

            await Assert.ThrowsAsync<FileNotFoundException>(() => _provider.GetFileContentAsync(NewFile("a.txt")));
        }

        [Fact]
        public async Task StoreContent_NameAlreadyStored_IsNotOverwritten()
        {
            var path = await _provider.StoreContentAsync(NewFile("same.txt"), Content("first"), null);

            // Both stores map to the same dated path, so the second store fails with
            // BlobAlreadyExists and the first content stays.
            var ex = await Assert.ThrowsAsync<RequestFailedException>(() => _provider.StoreContentAsync(NewFile("same.txt"), Content("second"), null));

            Assert.Equal("BlobAlreadyExists", ex.ErrorCode);
            var blob = _blobService.GetBlobContainerClient(_container).GetBlobClient(path);
            Assert.Equal("first", (await blob.DownloadContentAsync()).Value.Content.ToString());
        }

        /// <summary>
        /// Settings sit under a section named by the app id, so a file whose ApplicationId differs
        /// finds no section.
        /// </summary>
        private IConfiguration Configuration(string containerName, bool splitPublicContainer = true)
        {
            return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                { $"{_appId}:ConnectionString", "UseDevelopmentStorage=true" },
                { $"{_appId}:ContainerName", containerName },
                { $"{_appId}:SplitPublicContainer", splitPublicContainer.ToString() }
            }).Build();
        }

        /// <summary>
        /// The public container's name is the configured name plus -public.
        /// </summary>
        private string PublicContainerUri()
        {
            return _blobService.GetBlobContainerClient(_container + "-public").Uri.AbsoluteUri;
        }

        /// <summary>
        /// ObjectId, ObjectType, FilePath and FileUrl stay unset, so each test sets what its case
        /// needs.
        /// </summary>
        private FileEntity NewFile(string fileName, string fileType = "text/plain", bool isPublish = false)
        {
            return new FileEntity
            {
                ApplicationId = _appId,
                IsPublish = isPublish,
                FileMetadataObject = new FileMetadata { FileName = fileName, FileType = fileType }
            };
        }

        private static Stream Content(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The reader also disposes the stream it reads, including a download result's FileStream.
        /// </summary>
        private static async Task<string> ReadAll(Stream stream)
        {
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }
    }
}
