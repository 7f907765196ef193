/*
 * Static wrapper around one shared QXConfigFile: every get and update goes through the ConfigFile
 * property, so replacing that property redirects all later reads and writes.
 */
using QXLib;

namespace MeldeTec
{
    internal static class BCProcessParamters
    {
        public static string? GetConfigValue(string key)
        {
            return ConfigFile.GetConfigValue<string>(key);
        }

        public static T? GetConfigValue<T>(string key)
        {
            return ConfigFile.GetConfigValue<T>(key);
        }

        public static void UpdateConfigValue<T>(string key, T value)
        {
            ConfigFile.UpdateConfigValue<T>(key, value);
        }

        public static QXConfigFile ConfigFile { get; set; } = new QXConfigFile();
    }
}
