/*
 * Holds the camera's red, green and blue balance, magenta hue and saturation, exposure and gain in
 * one shared instance, which is created lazily and loaded from application settings the first time
 * it is read. Every property setter publishes on the event bus's CameraSettingsChanged stream, so
 * subscribers see each change as it happens. UseAppSettings reloads all seven stored values, and
 * SaveCurrent and SaveCurrentExposureGain write the shared instance back to application settings.
 * Clone builds a separate copy, but that copy still publishes on the same shared bus.
 */
using System;
using LiveView.Logic.CrossCutting.Events;
using static LiveView.Logic.CrossCutting.Events.EventBus;

namespace LiveView.Logic.Camera {
    public class CameraSettings {
        /// <summary>
        /// Lazy waits until Current is first read before it reads AppSettings, and its default
        /// thread-safe mode runs GetSettings only once.
        /// </summary>
        private static readonly Lazy<CameraSettings> _current = new Lazy<CameraSettings>(GetSettings);

        public static CameraSettings Current => _current.Value;

        private double _blue;
        private double _green;
        private double _red;
        private double _magentaHue;
        private double _magentaSat;
        private double _exposure;
        private double _gain;

        public double Blue { 
            get => _blue;
            set {
                _blue = value;
                CameraSettingsChanged();
            }
        }


        public double Green {
            get => _green;
            set {
                _green = value;
                CameraSettingsChanged();
            }
        }

        public double Red {
            get => _red;
            set {
                _red = value;
                CameraSettingsChanged();
            }
        }

        public double MagentaHue {
            get => _magentaHue;
            set {
                _magentaHue = value;
                CameraSettingsChanged();
            }
        }

        public double MagentaSat {
            get => _magentaSat;
            set {
                _magentaSat = value;
                CameraSettingsChanged();
            }
        }

        public double Exposure { 
            get => _exposure;
            set {
                // Exposure has a floor of 100. For example, 50 is stored as 100, 100 stays 100 and
                // 250 stays 250. The floor also applies to values loaded by UseAppSettings and to
                // values copied by Clone.
                _exposure = value > 100 ? value : 100;
                CameraSettingsChanged();
            } 
        }

        public double Gain { 
            get => _gain;
            set {
                _gain = value;
                CameraSettingsChanged();
            } 
        }

        /// <summary>
        /// Only Unit is sent, so subscribers can't tell which property changed and must read the
        /// values back from Current.
        /// </summary>
        private void CameraSettingsChanged() {
            Instance.CameraSettingsChanged.OnNext(System.Reactive.Unit.Default);
        }

        private static CameraSettings GetSettings() {
            var settings = new CameraSettings();
            settings.UseAppSettings();
            return settings;
        }

        public void UseAppSettings() {
            
            // Each assignment goes through a setter, so reloading raises seven notifications for
            // the individual properties before the final one.
            Blue = AppSettings.Get(instance => instance.CameraSettings_Blue);
            Green = AppSettings.Get(instance => instance.CameraSettings_Green);
            Red = AppSettings.Get(instance => instance.CameraSettings_Red);
            MagentaHue = AppSettings.Get(instance => instance.CameraSettings_MagentaHue);
            MagentaSat = AppSettings.Get(instance => instance.CameraSettings_MagentaSat);
            Exposure = AppSettings.Get(instance => instance.CameraSettings_LastExposure);
            Gain = AppSettings.Get(instance => instance.CameraSettings_LastGain);
            // This last notification comes after all seven values are set, so a subscriber that
            // reacts to it sees a fully loaded set.
            Instance.CameraSettingsChanged.OnNext(System.Reactive.Unit.Default);
        }

        /// <summary>
        /// It always saves the shared Current instance. A clone's values are persisted only after
        /// they are copied into Current.
        /// </summary>
        public static void SaveCurrent() {
           
            AppSettings.Set(instance => instance.CameraSettings_Blue = Current.Blue);
            AppSettings.Set(instance => instance.CameraSettings_Green = Current.Green);
            AppSettings.Set(instance => instance.CameraSettings_Red = Current.Red);
            AppSettings.Set(instance => instance.CameraSettings_MagentaHue = Current.MagentaHue);
            AppSettings.Set(instance => instance.CameraSettings_MagentaSat = Current.MagentaSat);
            AppSettings.Set(instance => instance.CameraSettings_LastExposure = Current.Exposure);
            AppSettings.Set(instance => instance.CameraSettings_LastGain = Current.Gain);
        }
        /// <summary>
        /// Only exposure and gain are written here, and the stored colour values stay as they were.
        /// </summary>
        public static void SaveCurrentExposureGain() {
            AppSettings.Set(instance => instance.CameraSettings_LastExposure = Current.Exposure);
            AppSettings.Set(instance => instance.CameraSettings_LastGain = Current.Gain);
        }

        /// <summary>
        /// The copy is made through the setters, so it publishes seven change notifications and
        /// applies the exposure floor again.
        /// </summary>
        public CameraSettings Clone() {
            return new CameraSettings {
                Blue = this.Blue,
                Green = this.Green,
                Red = this.Red,
                MagentaHue = this.MagentaHue,
                MagentaSat = this.MagentaSat,
                Exposure = this.Exposure,
                Gain = this.Gain
            };
        }

    }
}
