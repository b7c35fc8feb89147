/*
 * Backs the wizard step where the user writes a comment for the captured image. Next is allowed
 * only with a non-blank comment. Next and Back both set DialogResult to true and differ only in
 * SelectedExportDialogResult; Cancel sets it to false. GetSelectedImage then builds the image
 * record from the comment and the series chosen earlier.
 */
using System;
using System.Windows.Media;
using LiveView.Dicom.Service;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Dicom.Export.Image
{
    public class WizardImageViewModel : NotificationObject
    {
        private PatientEntity _selectedPatient;
        private SeriesEntity _selectedSeries;
        private string _newImageComment;
        private bool? _dialogResult;

        public PatientEntity SelectedPatient
        {
            get => _selectedPatient;
            set => SetProperty(ref _selectedPatient, value);
        }

        public SeriesEntity SelectedSeries
        {
            get => _selectedSeries;
            set => SetProperty(ref _selectedSeries, value);
        }

        public string NewImageComment
        {
            get => _newImageComment;
            set => SetProperty(ref _newImageComment, value);
        }

        public ImageSource ImageToSend { get; set; }
        public ExportDialogResult SelectedExportDialogResult { get; set; }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        public RelayCommand GoNextCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }
        public RelayCommand GoBackCommand { get; set; }

        public WizardImageViewModel()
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

        private bool CanGoNextCommand(object arg)
        {
            return !string.IsNullOrWhiteSpace(NewImageComment);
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
        /// Requires SelectedSeries. InstanceNumber follows the images already in the series, so a
        /// series with 2 images gives 3. The count grows only after a successful send, so a failed
        /// attempt gets the same number again.
        /// </summary>
        public ImageEntity GetSelectedImage()
        {
            return new ImageEntity
            {
                ImageComment = NewImageComment,
                InstanceCreationDate = DateTime.Now,
                InstanceNumber = SelectedSeries.IncludedImages.Count + 1,
                InstanceUID = DicomConverter.GenerateUID(),
                PixelSpacingMM = 0
            };
        }
    }
}
