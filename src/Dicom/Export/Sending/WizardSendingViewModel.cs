/*
 * Runs the last wizard step. It turns the captured bitmap and the patient, series and image chosen
 * in earlier steps into a DICOM secondary-capture file at a temp path, stores that file to the
 * PACS, and on success records it in the shared history. ImageToSend and the three selection
 * properties must be set before ConvertAndSendCommand runs. SendingInProgress and
 * SendingSuccessful gate the command, and SendingMessage carries the current step or error text to
 * the view.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using LiveView.Dicom.Model;
using LiveView.Dicom.Service;
using LiveView.Infrastructure.Mvvm;
using LiveView.Infrastructure.Mvvm.Async;
using LiveView.Logic.CrossCutting;
using log4net;

namespace LiveView.Logic.Dicom.Export.Sending
{
    public class WizardSendingViewModel : NotificationObject
    {
        private readonly Lazy<ILog> _logger = new Lazy<ILog>(() => { return LogManager.GetLogger(typeof(WizardSendingViewModel)); });
        private PatientEntity _selectedPatient;
        private SeriesEntity _selectedSeries;
        private ImageEntity _selectedImage;
        private string _sendingMessage = string.Empty;
        private bool? _dialogResult;
        private bool _sendingInProgress;
        private bool _sendingSuccessful;

        /// <summary>
        /// DICOM patient
        /// </summary>
        public PatientEntity SelectedPatient
        {
            get => _selectedPatient;
            set => SetProperty(ref _selectedPatient, value);
        }

        /// <summary>
        /// Series to send
        /// </summary>
        public SeriesEntity SelectedSeries
        {
            get => _selectedSeries;
            set => SetProperty(ref _selectedSeries, value);
        }

        /// <summary>
        /// Image to send
        /// </summary>
        public ImageEntity SelectedImage
        {
            get => _selectedImage;
            set => SetProperty(ref _selectedImage, value);
        }

        public Bitmap ImageToSend { get; internal set; }

        public DicomConnectionParameter PacsConnection { get; set; }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        public bool SendingInProgress
        {
            get => _sendingInProgress;
            set => SetProperty(ref _sendingInProgress, value);
        }

        public bool SendingSuccessful
        {
            get => _sendingSuccessful;
            set => SetProperty(ref _sendingSuccessful, value);
        }

        public string SendingMessage
        {
            get { return _sendingMessage; }
            set { SetProperty(ref _sendingMessage, value); }
        }

        public AwaitableDelegateCommand ConvertAndSendCommand { get; set; }
        public RelayCommand CloseCommand { get; set; }

        public WizardSendingViewModel()
        {
            ConvertAndSendCommand = new AwaitableDelegateCommand(OnConvertAndSend, CanConvertAndSend);
            // Both flags feed CanConvertAndSend, so each change is forwarded as a change of
            // ConvertAndSendCommand and the view re-checks whether sending is allowed.
            ForwardPropertyChangedEvent(this, nameof(SendingSuccessful), nameof(ConvertAndSendCommand));
            ForwardPropertyChangedEvent(this, nameof(SendingInProgress), nameof(ConvertAndSendCommand));

            CloseCommand = new RelayCommand(OnClose);
            // Builds the connection from the store settings, not the worklist or query ones, and
            // does so once, when the instance is created.
            PacsConnection = PacsSettings.Get(i => new DicomConnectionParameter
            {
                LocalAE = i.LocalStoreAE,
                RemoteAE = i.RemoteStoreAE,
                RemoteHost = i.RemoteStoreHost,
                RemotePort = i.RemoteStorePort,
                UseTls = i.StoreUseTls
            });
        }

        /// <summary>
        /// Blocks sending while a send runs and for good after one succeeds, so this dialog never
        /// stores the same image twice.
        /// </summary>
        private bool CanConvertAndSend()
        {
            return !SendingSuccessful && !SendingInProgress;
        }

        /// <summary>
        /// Every exit resets SendingInProgress and deletes a temp file left over in the finally
        /// block, including the early return and any exception. Exceptions are logged and shown as
        /// a generic message instead of reaching the command.
        /// </summary>
        private async Task OnConvertAndSend()
        {
            SendingInProgress = true;
            SendingMessage = "Start sending";
            string tmpFile = null;

            try
            {
                if (ImageToSend == null)
                {
                    SendingMessage = "Cannot capture image";
                    SendingSuccessful = false;
                    return;
                }

                tmpFile = Path.GetTempFileName();

                var converter = new DicomConverter();

                SendingMessage = "Converting image to DICOM";
                // A null SelectedPatient throws here and ends in the catch block.
                if (converter.SaveImageAsDicomSecondaryCapture(ImageToSend,
                    SelectedPatient.Worklist,
                    SelectedPatient,
                    SelectedSeries,
                    SelectedImage,
                    tmpFile))
                {
                    SendingMessage = "Converting completed, sending the DICOM file";
                    using (var sender = new StoreClient(PacsConnection))
                    {
                        await sender.StoreFiles(new[] { tmpFile }, true);
                        // On failure this error text stays visible; on success it is replaced
                        // below.
                        SendingMessage = sender.LastErrorMessage;
                    }

                    // Success depends only on the temp file being gone after StoreFiles, not on a
                    // return value. If the file still exists, the send counts as failed.
                    SendingSuccessful = !File.Exists(tmpFile);

                    if (SendingSuccessful)
                    {
                        // History changes only after a confirmed store, so a failed send adds no
                        // image or patient.
                        UpdateHistory();
                        SendingMessage = "Sending completed successfully";
                    }
                }
                else
                {
                    SendingSuccessful = false;
                    SendingMessage = "An error happened when converting the image. Try again or read the logfile.";
                }
            }
            catch (Exception e)
            {
                SendingSuccessful = false;
                _logger.Value.Error("exception when converting to DICOM", e);
                SendingMessage = "An error happened. Try again or read the logfile.";
            }
            finally
            {
                // A successful store has already deleted the file; after a failure it is deleted here.
                if (tmpFile != null && File.Exists(tmpFile))
                    File.Delete(tmpFile);
                SendingInProgress = false;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Records the sent image in the static history shared by all wizard instances. The image
        /// joins its series, the series joins the patient, and the patient joins
        /// PatientEntity.PatientHistory; the series and patient are added only when not already
        /// present. The list is then cut to its newest seven entries by removing from the front, so
        /// 9 entries lose indices 0 and 1.
        /// </summary>
        private void UpdateHistory()
        {
            // Growing this list is what makes WizardImageViewModel give the next image a number
            // one higher.
            SelectedSeries.IncludedImages.Add(SelectedImage);

            if (!SelectedPatient.IncludedSeries.Contains(SelectedSeries))
            {
                SelectedPatient.IncludedSeries.Add(SelectedSeries);
            }

            if (!PatientEntity.PatientHistory.Contains(SelectedPatient))
            {
                PatientEntity.PatientHistory.Add(SelectedPatient);
            }


            // get only the last 7 entries
            if (PatientEntity.PatientHistory.Count > 7)
                PatientEntity.PatientHistory.RemoveRange(0, PatientEntity.PatientHistory.Count - 7);
        }

        /// <summary>
        /// DialogResult is false whatever the outcome, so SendingSuccessful is the only record of
        /// whether the send worked.
        /// </summary>
        private void OnClose(object obj)
        {
            DialogResult = false;
        }
    }
}
