/*
 * Reads one application's Azure connection string, container name and public-container flag from
 * configuration, using the application id as the key.
 */
using System;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Configuration;

namespace GALREVAN.FileManagementService.StorageProviders.AzureStorage.Configs
{
    public class AzureStorageSettings
    {
        public string ConnectionString { get; set; }
        public string ContainerName { get; set; }
        public bool SplitPublicContainer { get; set; }

        public static AzureStorageSettings GetSettings(IConfiguration configuration, Guid applicationId)
        {
            var setting = configuration.GetSetting<AzureStorageSettings>(applicationId.ToString());

            // Returns null when the section is absent or either required string is blank;
            // CreateCloudBlobContainer treats null as a configuration error.
            if (setting == null || string.IsNullOrWhiteSpace(setting.ConnectionString) || string.IsNullOrWhiteSpace(setting.ContainerName))
            {
                return null;
            }

            return new AzureStorageSettings
            {
                ConnectionString = setting.ConnectionString,
                ContainerName = setting.ContainerName,
                SplitPublicContainer = setting.SplitPublicContainer,
            };
        }
    }
}
