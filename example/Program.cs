/*
 * Runs one file through the storage provider from end to end. The file named by the first argument
 * is stored once as a private copy and once as a public copy. Both copies are read back and
 * compared byte for byte with the original, and the private copy is then fetched as a download
 * result. The private store's result is kept as FilePath and the public store's result as FileUrl,
 * because the later reads and the preview use those values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.StorageProviders.AzureStorage.Example
{
    /// <summary>
    /// Does the host service's part for one file: stores it privately and publicly, reads both back,
    /// serves the private one as a download and stores a preview when the file is an image.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // appsettings.json is read from the binary's folder. It must hold the ApplicationId
            // that NewFile parses and the settings the provider looks up for that id.
            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var provider = new AzureStorageProvider(configuration, loggerFactory.CreateLogger<AzureStorageProvider>());

            // Throws when no argument is given. The bytes are kept so that each store gets a fresh
            // MemoryStream and the read-backs have something to compare against.
            var content = await File.ReadAllBytesAsync(args[0]);
            var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = Environment.UserName };

            var privateFile = NewFile(configuration, args[0], false);
            privateFile.FileMetadataObject.FilePath = await provider.StoreContentAsync(privateFile, new MemoryStream(content), actor);
            Console.WriteLine(privateFile.FileMetadataObject.FilePath);

            var publicFile = NewFile(configuration, args[0], true);
            publicFile.FileUrl = await provider.StoreContentAsync(publicFile, new MemoryStream(content), actor);
            Console.WriteLine(publicFile.FileUrl);

            foreach (var file in new[] { privateFile, publicFile })
            {
                using var stream = await provider.GetFileContentStreamAsync(file);
                var read = new MemoryStream();
                await stream.CopyToAsync(read);
                Console.WriteLine($"{read.Length} bytes, equal to {args[0]}: {read.ToArray().SequenceEqual(content)}");
            }

            // The cast assumes a FileStreamResult and throws InvalidCastException otherwise. The
            // stream is disposed unread because only the content type and download name are
            // printed.
            var download = (FileStreamResult)await provider.GetFileContentAsync(privateFile);
            await download.FileStream.DisposeAsync();
            Console.WriteLine($"{download.ContentType} {download.FileDownloadName}");

            // Decode returns null for bytes that are not an image, so a text file gets no preview.
            using var bitmap = SKBitmap.Decode(content);
            if (bitmap != null)
            {
                Console.WriteLine(await provider.StorePreviewImageAsync(bitmap, privateFile, actor));
            }
        }

        private static FileEntity NewFile(IConfiguration configuration, string path, bool isPublish)
        {
            // The content type comes from the extension, so report.pdf gives application/pdf. An
            // unknown extension falls back to the generic binary type.
            if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var contentType))
            {
                contentType = "application/octet-stream";
            }

            return new FileEntity
            {
                ApplicationId = Guid.Parse(configuration["ApplicationId"]),
                FileMetadataObject = new FileMetadata { FileName = Path.GetFileName(path), FileType = contentType },
                ObjectId = Guid.NewGuid(),
                ObjectType = "Document",
                IsPublish = isPublish
            };
        }
    }
}
