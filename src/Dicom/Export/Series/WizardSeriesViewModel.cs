/*
 * Series step of the export, where the user either names a new series or picks one of the selected
 * patient's earlier series. The step ends through DialogResult, and SelectedExportDialogResult
 * tells the caller whether to go next, go back or cancel. Next and Back both set DialogResult to
 * true, so the caller must read SelectedExportDialogResult to tell them apart. GetSelectedSeries
 * then returns the chosen earlier series or builds a new one.
 */
using System;
using LiveView.Infrastructure.Mvvm;
using System.Collections.Generic;
using LiveView.Dicom.Service;


namespace LiveView.Logic.Dicom.Export.Series
{
	public class WizardSeriesViewModel : NotificationObject
	{
		#region Fields

		private bool _newSeriesSelected = true;
		private PatientEntity _selectedPatient;
		private string _newSeriesDescription;
		private bool? _dialogResult;
		private SeriesEntity _selectedSeriesFromHistory;

		#endregion

		#region Properties

		public PatientEntity SelectedPatient
		{
			get => _selectedPatient;
			// Changing the patient also raises a change for SeriesHistory, because that list is
			// taken from the patient.
			set => SetProperty(ref _selectedPatient, value, () => { OnPropertyChanged(nameof(SeriesHistory)); }, nameof(SelectedPatient));
		}

		public IList<SeriesEntity> SeriesHistory => SelectedPatient?.IncludedSeries;

		public SeriesEntity SelectedSeriesFromHistory
		{
			get => _selectedSeriesFromHistory;
			set => SetProperty(ref _selectedSeriesFromHistory, value, () => OnPropertyChanged(nameof(GoNextCommand)), nameof(SelectedSeriesFromHistory));
		}

		public bool NewSeriesSelected
		{
			get => _newSeriesSelected;
			// Also raises a change for GoNextCommand, because CanGoNextCommand depends on this
			// value.
			set => SetProperty(ref _newSeriesSelected, value, () => OnPropertyChanged(nameof(GoNextCommand)), nameof(NewSeriesSelected));
		}

		public string NewSeriesDescription
		{
			get => _newSeriesDescription;
			set => SetProperty(ref _newSeriesDescription, value, () => OnPropertyChanged(nameof(GoNextCommand)), nameof(NewSeriesDescription));
		}

		public ExportDialogResult SelectedExportDialogResult { get; set; }

		public bool? DialogResult
		{
			get => _dialogResult;
			set => SetProperty(ref _dialogResult, value, nameof(DialogResult));
		}

		#endregion

		#region RelayCommands

		public RelayCommand GoNextCommand { get; set; }

		public RelayCommand CancelCommand { get; set; }

		public RelayCommand GoBackCommand { get; set; }

		#endregion

		#region Methods

		public WizardSeriesViewModel()
		{
			GoNextCommand = new RelayCommand(OnGoNextCommand, CanGoNextCommand);
			GoBackCommand = new RelayCommand(OnGoBack);
			CancelCommand = new RelayCommand(OnCancel);
		}

		private void OnGoNextCommand(object obj)
		{
			SelectedExportDialogResult = ExportDialogResult.Next;
			DialogResult = true;
		}

		/// <summary>
		/// For example, a new series described as "  " blocks Next. When an earlier series is
		/// chosen instead, Next needs SelectedSeriesFromHistory to be set.
		/// </summary>
		private bool CanGoNextCommand(object arg)
		{
			return (!NewSeriesSelected && SelectedSeriesFromHistory != null) || (NewSeriesSelected && !string.IsNullOrWhiteSpace(NewSeriesDescription));
		}

		private void OnGoBack(object obj)
		{
			SelectedExportDialogResult = ExportDialogResult.Back;
			DialogResult = true;
		}

		private void OnCancel(object obj)
		{
			SelectedExportDialogResult = ExportDialogResult.Cancel;
			DialogResult = false;
		}

		/// <summary>
		/// A new series gets a fresh UID and a number one past the patient's series count, such as
		/// 3 for a patient with 2 series. It is not added to IncludedSeries here, and every call
		/// builds another new one.
		/// </summary>
		public SeriesEntity GetSelectedSeries()
		{
			return NewSeriesSelected
				? new SeriesEntity
				{
					SeriesCreationDate = DateTime.Now,
					SeriesInstanceUID = DicomConverter.GenerateUID(),
					SeriesDescription = NewSeriesDescription,
					SeriesNumber = SelectedPatient.IncludedSeries.Count + 1
				}
				: SelectedSeriesFromHistory;
		}

		#endregion
	}
}
