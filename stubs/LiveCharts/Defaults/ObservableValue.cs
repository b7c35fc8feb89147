/*
 * Stand-in for LiveCharts' ObservableValue: a chart value that tells bindings and the chart when
 * it changes.
 */
using System;
using System.ComponentModel;

namespace LiveCharts.Defaults
{
    public class ObservableValue : INotifyPropertyChanged
    {
        private double _value;

        public ObservableValue(double value)
        {
            _value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action PointChanged;

        public double Value
        {
            get => _value;
            set
            {
                _value = value;
                PointChanged?.Invoke();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }
}
