// Stand-in for the maker's framework, which can't be had here: only the members the provider calls.
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Binds the configuration section named <paramref name="key"/>; default when that section is absent.
        /// </summary>
        public static T GetSetting<T>(this IConfiguration configuration, string key)
        {
            var section = configuration.GetSection(key);
            return section.Exists() ? section.Get<T>() : default;
        }
    }
}
