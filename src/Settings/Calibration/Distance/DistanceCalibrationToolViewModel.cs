/*
 * Holds the known distance the user enters for scale calibration and converts it to micrometres
 * according to the chosen unit.
 */
using System;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Settings.Calibration.Distance
{
    public class DistanceCalibrationToolViewModel : NotificationObject
    {
        private double _realValue;
        public double RealValue
        {
            get { return _realValue; }
            set
            {
                _realValue = value;
                OnPropertyChanged(nameof(RealValue));
            }
        }

        private MeasureUnit _selectedUnit;
        public MeasureUnit SelectedUnit
        {
            get { return _selectedUnit; }
            set
            {
                _selectedUnit = value;
                OnPropertyChanged(nameof(SelectedUnit));
            }
        }

        public MeasureUnit[] Units { get; }

        public DistanceCalibrationToolViewModel(double lengthMicrons)
        {
            // Fields are set directly, so construction raises no change notifications; the unit
            // starts as micrometres.
            _realValue = lengthMicrons;
            Units = new[] {MeasureUnit.µm, MeasureUnit.mm};
            _selectedUnit = MeasureUnit.µm;
        }


        /// <summary>
        /// Millimetres are multiplied by 1000, so 2.5 mm gives 2500. A micrometre value below 0.01,
        /// such as 0 or a negative number, is returned as 0.01; millimetre values have no such
        /// lower bound.
        /// </summary>
        public double GetRealValueMicrons()
        {
            switch (_selectedUnit)
            {
                case MeasureUnit.mm:
                    return 1000*_realValue;
                case MeasureUnit.µm:
                    return _realValue < 0.01
                        ? 0.01 : _realValue;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

}
