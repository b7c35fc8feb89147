/*
 * Wraps a preset with a selection flag for binding; IsSelected raises change notification only
 * when its value actually changes, while setting Preset always raises it.
 */
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Settings.Objectives
{
	public class PresetViewModel : NotificationObject
	{
		private bool _isSelected;
		private Preset _preset;

		public Preset Preset
		{
			get { return _preset; }
			set
			{
				_preset = value;
				OnPropertyChanged("Preset");
			}
		}

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				if (value == _isSelected)
					return;

				_isSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		public PresetViewModel(Preset preset)
		{
			Preset = preset;
		}
	}
}
