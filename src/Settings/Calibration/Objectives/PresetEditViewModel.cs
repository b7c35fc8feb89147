/*
 * Holds an editable preset title and raises a change notification every time Title is set,
 * including from the constructor.
 */
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Settings.Calibration.Objectives
{
    public class PresetEditViewModel : NotificationObject
    {
        private string _title;

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public PresetEditViewModel(string title)
        {
            Title = title;
        }
    }
}
