/*
 * Holds the slider state for the intensity threshold that separates active from inactive cells.
 * UpdateValues sets the range and default from a response without notifying the owner, and every
 * later change through Value runs the owner's callback to reclassify. Reset returns the slider to
 * the server-supplied threshold.
 */
using System;
using System.Linq;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.ImageAnalysis.Api;

namespace LiveView.Logic.ImageAnalysis
{
    public class ThresholdViewModel : NotificationObject
    {
        private double _defaultValue;
        private double _value;
        private readonly Action _updateCallback;

        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }

        public double Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
                ResetCommand.RaiseCanExecuteChanged();

                // Runs on every set, including a reset.
                _updateCallback();
            }
        }

        public RelayCommand ResetCommand { get; }

        public ThresholdViewModel(Action updateCallback)
        {
            _value = 0.5;
            _updateCallback = updateCallback;
            ResetCommand = new RelayCommand(x => OnReset(), x => CanReset());
        }

        private bool CanReset()
        {
            // Exact comparison, so reset stays enabled whenever the value differs at all from the
            // server default.
            return _value != _defaultValue;
        }

        private void OnReset()
        {
            Value = _defaultValue;
        }

        internal void UpdateValues(AnalysisCell[] cells, double positiveThreshold)
        {
            _defaultValue = positiveThreshold;

            // With no tumour cells, DefaultIfEmpty yields 0, giving a range of 0 to 0.01;
            // intensities from 0.2 to 0.7 give 0.19 to 0.71.
            var range = cells.Where(c => c.Type == AnalysisCellType.Tumor).Select(c => c.Intensity).DefaultIfEmpty();
            MinValue = Math.Max(0, range.Min() - 0.01); //slider does not allows us to have actual min
            MaxValue = Math.Min(1, range.Max() + 0.01); //slider does not allows us to have actual max;

            // A NaN threshold starts at the minimum, and a threshold above the range is capped, so
            // 0.8 becomes 0.71. The field is written directly so the callback does not fire.
            var value = Double.IsNaN(positiveThreshold) ? MinValue : Math.Min(MaxValue, positiveThreshold);
            _value = value;
            // Without a server threshold, reset returns to that starting value.
            if (Double.IsNaN(positiveThreshold))
                _defaultValue = value;
            OnPropertyChanged(nameof(MinValue));
            OnPropertyChanged(nameof(MaxValue));
            OnPropertyChanged(nameof(Value));
            ResetCommand.RaiseCanExecuteChanged();
        }
    }
}
