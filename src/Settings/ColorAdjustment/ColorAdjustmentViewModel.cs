/*
 * Binds exposure, gain, colour and magenta sliders directly to CameraSettings.Current. Every
 * setter writes through and raises its change notification. A CameraSettingsChanged subscription
 * re-raises every property, so changes made elsewhere also reach the bindings. The owner must call
 * Dispose to release that subscription; the view does this on Unloaded.
 */
using System;
using System.Reactive;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;

namespace LiveView.Logic.Settings.ColorAdjustment
{
    public class ColorAdjustmentViewModel : NotificationObject
    {
        private readonly IDisposable _cameraSettingsChangedSub;

        /// <summary>
        /// Works in square-root units, which spreads small exposures across more of a slider. For
        /// example, setting 10 stores exposure 100, and exposure 49 reads back as 7.
        /// </summary>
        public double ExposureSquare
        {
            get { return Math.Sqrt(CameraSettings.Current.Exposure); }
            set
            {
                CameraSettings.Current.Exposure = Math.Pow(value, 2);
                // Exposure is computed from the same stored value, so it must be notified too, or
                // its binding would show a stale number.
                OnPropertyChanged(nameof(ExposureSquare));
                OnPropertyChanged(nameof(Exposure));
            }
        }

        public double Exposure
        {
            get { return CameraSettings.Current.Exposure; }
        }

        public double Gain
        {
            get { return CameraSettings.Current.Gain; }
            set
            {
                CameraSettings.Current.Gain = value;
                OnPropertyChanged(nameof(Gain));
            }
        }

        public double Blue
        {
            get { return CameraSettings.Current.Blue; }
            set
            {
                CameraSettings.Current.Blue = value;
                OnPropertyChanged(nameof(Blue));
            }
        }

        public double Green
        {
            get { return CameraSettings.Current.Green; }
            set
            {
                CameraSettings.Current.Green = value;
                OnPropertyChanged(nameof(Green));
            }
        }

        public double Red
        {
            get { return CameraSettings.Current.Red; }
            set
            {
                CameraSettings.Current.Red = value;
                OnPropertyChanged(nameof(Red));
            }
        }

        public double MagentaHue
        {
            get { return CameraSettings.Current.MagentaHue; }
            set
            {
                CameraSettings.Current.MagentaHue = value;
                OnPropertyChanged(nameof(MagentaHue));
            }
        }

        public double MagentaSat
        {
            get { return CameraSettings.Current.MagentaSat; }
            set
            {
                CameraSettings.Current.MagentaSat = value;
                OnPropertyChanged(nameof(MagentaSat));
            }
        }


        /// <summary>
        /// Only the command below changes this value, and its setter raises the change by hand.
        /// </summary>
        public bool AdditionalSettingsShown { get; private set; }
        public RelayCommand ChangeAdditionalSettingsShownCommand { get; set; }

        public ColorAdjustmentViewModel()
        {
            _cameraSettingsChangedSub = EventBus.Instance.CameraSettingsChanged.Subscribe(OnCameraSettingsChanged);

            // The command parameter must be a boxed bool. Any other value, including null, throws
            // at the cast.
            ChangeAdditionalSettingsShownCommand = new RelayCommand((val) => ChangeAdditionalSettingsShown((bool)val));
        }

        /// <summary>
        /// Raises a change for every bound property, because the event does not say which setting
        /// changed.
        /// </summary>
        private void OnCameraSettingsChanged(Unit u)
        {
            OnPropertyChanged(nameof(ExposureSquare));
            OnPropertyChanged(nameof(Exposure));
            OnPropertyChanged(nameof(Gain));
            OnPropertyChanged(nameof(Blue));
            OnPropertyChanged(nameof(Green));
            OnPropertyChanged(nameof(Red));
            OnPropertyChanged(nameof(MagentaHue));
            OnPropertyChanged(nameof(MagentaSat));
        }

        private void ChangeAdditionalSettingsShown(bool val)
        {
            AdditionalSettingsShown = val;
            OnPropertyChanged(nameof(AdditionalSettingsShown));
        }

        /// <summary>
        /// Releases the settings subscription. Without this call, this instance keeps receiving
        /// events after its view is gone.
        /// </summary>
        public void Dispose()
        {
            _cameraSettingsChangedSub.Dispose();
        }
    }
}
