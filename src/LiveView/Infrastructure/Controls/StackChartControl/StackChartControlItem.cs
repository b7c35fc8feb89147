/*
 * One titled part of a stacked chart; its value notifies when changed.
 */
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Infrastructure.Controls.StackChartControl
{
    public class StackChartControlItem : NotificationObject
    {
        private double _value;

        public StackChartControlItem(string title, double value)
        {
            Title = title;
            _value = value;
        }

        public string Title { get; }

        public double Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }
    }
}
