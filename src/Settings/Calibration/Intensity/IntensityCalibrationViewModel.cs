/*
 * Tracks the scale-calibration step for one preset and exposes a title, instructions and flags for
 * which action is available. It starts NotCalibrated, with instructions to select the objective.
 * The start command moves straight to Calibrated with the scale-calibration text, which enables
 * distance calibration and disables intensity calibration.
 */
using LiveView.Infrastructure.Mvvm;
using LiveView.Properties;

namespace LiveView.Logic.Settings.Calibration.Intensity
{
    public class IntensityCalibrationViewModel : NotificationObject
    {
        private readonly Preset _preset;

        public RelayCommand StartIntensityCalibrationCommand { get; }

        public enum CalibrationState
        {
            NotCalibrated,
            InProgress,
            Calibrated
        }

        private CalibrationState _step;
        public CalibrationState Step
        {
            get { return _step; }
            // Both availability flags are derived from Step, so their notifications are raised
            // here.
            private set
            {
                _step = value;
                OnPropertyChanged(nameof(Step));
                OnPropertyChanged(nameof(CanCalibrateIntensity));
                OnPropertyChanged(nameof(CanCalibrateDistance));
            }
        }

        public bool CanCalibrateIntensity => Step == CalibrationState.NotCalibrated;
        public string Title => "Step 3 of 3: Scale calibration for " + _preset.Title;

        public bool CanCalibrateDistance => Step == CalibrationState.Calibrated;

        private string _stepDescription;
        public string StepDescription
        {
            get { return _stepDescription; }
            private set
            {
                _stepDescription = value;
                OnPropertyChanged(nameof(StepDescription));
            }
        }

        public IntensityCalibrationViewModel(Preset preset)
        {
            _preset = preset;
            StartIntensityCalibrationCommand = new RelayCommand(x => OnStartIntensityCalibration());
            // Assigned to the field directly, so no notification is raised during construction.
            _stepDescription = @"Please choose the objective '" + preset.Title + @"' on your microscope. Then click 'Next'.";
        }

        private void OnStartIntensityCalibration()
        {
            // InProgress is never entered here; the step goes directly from NotCalibrated to
            // Calibrated.
            NextStep(CalibrationState.Calibrated, Resources.ScaleCalibrationInstructions);
        }

        private void NextStep(CalibrationState state, string description)
        {
            Step = state;
            StepDescription = description;
        }
    }
}
