/*
 * Process-wide access to the settings: AppSettings over IAppSettings and PacsSettings over
 * IPacsSettings. Each reads a JSON file in the data folder (where written values go) and then the
 * program's appSettings; calls from any thread are serialised.
 */
using System;
using System.Configuration;
using System.IO;
using Config.Net;

namespace LiveView.Logic
{
    public static class AppSettings
    {
        private static readonly object _lock = new object();
        private static readonly Lazy<IAppSettings> _settings = new Lazy<IAppSettings>(() => SettingsFiles.Build<IAppSettings>("settings.json"));

        public static T Get<T>(Func<IAppSettings, T> f)
        {
            lock (_lock)
                return f(_settings.Value);
        }

        public static void Set(Action<IAppSettings> a)
        {
            lock (_lock)
                a(_settings.Value);
        }
    }

    public static class PacsSettings
    {
        private static readonly object _lock = new object();
        private static readonly Lazy<IPacsSettings> _settings = new Lazy<IPacsSettings>(() => SettingsFiles.Build<IPacsSettings>("pacs.json"));

        public static T Get<T>(Func<IPacsSettings, T> f)
        {
            lock (_lock)
                return f(_settings.Value);
        }

        public static void Set(Action<IPacsSettings> a)
        {
            lock (_lock)
                a(_settings.Value);
        }
    }

    internal static class SettingsFiles
    {
        /// <summary>
        /// The folder named by appSettings AppDataLocation (environment variables expanded), or
        /// LiveView under the local application data folder when the key is absent.
        /// </summary>
        public static T Build<T>(string fileName) where T : class
        {
            var location = ConfigurationManager.AppSettings["AppDataLocation"];
            var folder = string.IsNullOrEmpty(location)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveView")
                : Environment.ExpandEnvironmentVariables(location);

            return new ConfigurationBuilder<T>()
                .UseJsonFile(Path.Combine(folder, fileName))
                .UseAppConfig()
                .Build();
        }
    }
}
