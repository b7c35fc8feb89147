/*
 * Holds the state of the export steps and builds each step's view model from the previous step's
 * selection. Calls must follow the step order. UpdateSeriesViewModel needs a chosen patient,
 * UpdateImageViewModel needs WizardSeries and a captured ImageToSend, and UpdateSendingViewModel
 * needs WizardImage. The Reset methods rebuild a step from scratch, so going back drops the
 * choices made on it.
 */
using System.Drawing;
using LiveView.Dicom.Model;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;
using LiveView.Logic.Dicom.Export.Image;
using LiveView.Logic.Dicom.Export.Patient;
using LiveView.Logic.Dicom.Export.Sending;
using LiveView.Logic.Dicom.Export.Series;
using LiveView.Infrastructure.Extensions;
using LiveView.Dicom.Service;


namespace LiveView.Logic.Dicom.Export
{
	public class DicomExportViewModel : NotificationObject
	{
		public WizardPatientViewModel WizardPatient { get; set; }
		public WizardSeriesViewModel WizardSeries { get; set; }
		public WizardImageViewModel WizardImage { get; set; }
		public WizardSendingViewModel WizardSending { get; internal set; }
		public Bitmap ImageToSend { get; internal set; }



		public DicomExportViewModel()
		{
			WizardPatient = new WizardPatientViewModel();
		}

		public void CaptureImage()
		{
			// Stores the frame to send. UpdateImageViewModel calls ToBitmapSource on it, so the
			// capture comes before that step.
			ImageToSend = SlideViewController.GetLastFrame();
		}

		public void UpdateSeriesViewModel()
		{
			WizardSeries = new WizardSeriesViewModel { SelectedPatient = WizardPatient.GetSelectedPatient() };
		}

		public void ResetSeriesViewModel()
		{
			// Keeps the patient but drops any series choice made on the series step.
			var patient = WizardSeries.SelectedPatient;

			WizardSeries = new WizardSeriesViewModel { SelectedPatient = patient };
		}

		public void UpdateImageViewModel()
		{
			WizardImage = new WizardImageViewModel
			{
				SelectedSeries = WizardSeries.GetSelectedSeries(),
				SelectedPatient = WizardSeries.SelectedPatient,
				ImageToSend = ImageToSend?.ToBitmapSource()
			};
		}

		public void ResetPatientViewModel()
		{
			WizardPatient = new WizardPatientViewModel();
		}

		internal void UpdateSendingViewModel()
		{
			WizardSending = new WizardSendingViewModel
			{
				SelectedPatient = WizardImage.SelectedPatient,
				SelectedSeries = WizardImage.SelectedSeries,
				SelectedImage = WizardImage.GetSelectedImage(),
				ImageToSend = ImageToSend,
			};
		}
	}
}
