/*
 * Tests that values written through AppSettings and PacsSettings (by the camera settings, the preset
 * store and the DICOM settings) land in the data folder's JSON files, where a new settings instance
 * reads them back, and that declared defaults and App.config values come back while nothing is
 * written.
 */
using System;
using System.Configuration;
using System.IO;
using Config.Net;
using LiveView.Logic;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings;
using Xunit;

namespace LiveView.Tests.Settings
{
    /// <summary>
    /// These tests write through the program's static settings entry points and then read the JSON
    /// file with a separate Config.Net instance, so a pass shows the value reached the file and not
    /// only an in-memory object. The class is in the Camera collection, which runs alone, because
    /// CameraSettings.Current and the preset list are shared with other tests. The camera test puts
    /// back the earlier blue value and preset list in its finally block; the PACS test leaves its
    /// host and port written.
    /// </summary>
    [Collection("Camera")]
    public class AppSettingsTests
    {
        private static T NewInstance<T>(string fileName) where T : class
        {
            // AppDataLocation in App.config names the data folder and may hold %-style environment
            // variables, which are expanded before the file name is joined on.
            var folder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AppDataLocation"]);
            return new ConfigurationBuilder<T>().UseJsonFile(Path.Combine(folder, fileName)).UseAppConfig().Build();
        }

        [Fact]
        public void CameraSettingsAndPresets_AreReadBackByANewInstance()
        {
            var blue = CameraSettings.Current.Blue;
            var store = new PresetsStore();
            var presets = store.Presets;
            var preset = new Preset(Guid.NewGuid(), "40x", 0.25);
            try
            {
                // Adding 0.05 makes the written value differ from the one already stored, so the
                // assertion cannot pass on an old file.
                CameraSettings.Current.Blue = blue + 0.05;
                CameraSettings.SaveCurrent();
                store.Update(new[] { preset });

                var settings = NewInstance<IAppSettings>("settings.json");

                Assert.Equal(blue + 0.05, settings.CameraSettings_Blue);
                // PresetsJson holds the whole serialized list, so the test only checks that the
                // new preset's Id appears in it.
                Assert.Contains(preset.Id.ToString(), settings.PresetsJson);
            }
            finally
            {
                CameraSettings.Current.Blue = blue;
                CameraSettings.SaveCurrent();
                store.Update(presets);
            }
        }

        [Fact]
        public void PacsSettings_AreReadBackByANewInstance()
        {
            PacsSettings.Set(s =>
            {
                s.RemoteStoreHost = "127.0.0.1";
                s.RemoteStorePort = 11112;
            });

            var settings = NewInstance<IPacsSettings>("pacs.json");

            Assert.Equal("127.0.0.1", settings.RemoteStoreHost);
            Assert.Equal(11112, settings.RemoteStorePort);
        }

        [Fact]
        public void UnwrittenValues_ComeFromDefaultsAndAppConfig()
        {
            Assert.Equal(1.0, AppSettings.Get(s => s.FpsRatio));
            Assert.False(AppSettings.Get(s => s.CalibrationBeforeUsageIsRequired));
            Assert.Equal("http://127.0.0.1:5099/viewer/?id={0}", AppSettings.Get(s => s.BroadcastingViewerUrl));
        }
    }
}
