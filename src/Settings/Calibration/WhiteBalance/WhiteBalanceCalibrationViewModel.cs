/*
 * Drives the white balance dialog. The start command sets the state to InProgress and runs the
 * white balance calibrator with intensity disabled. It then saves the camera settings, sets the
 * state to Calibrated and finally calls the completion callback supplied by the caller. Step
 * starts at NotCalibrated, and both CanCalibrate and CanNext are worked out from it.
 */
using System;
using System.Threading.Tasks;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Intensity;

namespace LiveView.Logic.Settings.Calibration.WhiteBalance
{
    public class WhiteBalanceCalibrationViewModel : NotificationObject
    {
        private ColorCalibrationState _step;
        private string _stepDescription;
        private readonly Action _onWhiteBalanceCalibrationCompleted;

        public RelayCommand StartColorCalibrationCommand { get; }

        public ColorCalibrationState Step
        {
            get { return _step; }
            // CanCalibrate and CanNext depend on Step, so they are notified together with it, or
            // their bindings would go stale.
            private set
            {
                _step = value;
                OnPropertyChanged(nameof(Step));
                OnPropertyChanged(nameof(CanCalibrate));
                OnPropertyChanged(nameof(CanNext));
            }
        }


        public bool CanCalibrate
        {
            get { return Step == ColorCalibrationState.NotCalibrated; }
        }

        public bool CanNext
        {
            get { return Step == ColorCalibrationState.Calibrated; }
        }

        public string StepDescription
        {
            get { return _stepDescription; }
            private set
            {
                _stepDescription = value;
                OnPropertyChanged(nameof(StepDescription));
            }
        }


        public WhiteBalanceCalibrationViewModel(Action onWhiteBalanceCalibrationCompleted)
        {
            _onWhiteBalanceCalibrationCompleted = onWhiteBalanceCalibrationCompleted;
            // The command runs the calibration asynchronously, so the UI thread is not blocked
            // while it waits.
            StartColorCalibrationCommand = new RelayCommand(async x => await OnStartColorCalibration());

            // Set through the field, so no change is raised before any binding exists.
            _stepDescription = "For the next steps, you will need the microscope calibration slide (with a μm scale bar), which was provided to you with LiveView.\r\n\r\nPlease put the calibration slide under the microscope and leave it there for the entire calibration time.";
        }

        private async Task OnStartColorCalibration()
        {
            NextStep(ColorCalibrationState.InProgress, "Preparing the camera...");
            // The scope is disposed when the block ends, even if Calibrate throws. The string
            // names this method as the owner of the lock.
            using (IntensityLocker.Instance.DisableForScope($"{typeof(WhiteBalanceCalibrationViewModel)}.{nameof(OnStartColorCalibration)}")) //disable intensity temporarily
            { 
                await new WhiteBalanceCalibrator().Calibrate();
                CameraSettings.SaveCurrent();
            }
            NextStep(ColorCalibrationState.Calibrated, "White balance calibration has been completed.");
            // Runs only after calibration and saving have finished and the intensity scope has
            // ended, and it is skipped when the callback is null.
            _onWhiteBalanceCalibrationCompleted?.Invoke();
        }


        private void NextStep(ColorCalibrationState state, string description)
        {
            Step = state;
            StepDescription = description;
        }

        public enum ColorCalibrationState
        {
            NotCalibrated,
            InProgress,
            Calibrated
        }
    }
}
