/*
 * The query tab: searches the archive for studies (Study Root C-FIND at STUDY level) by patient
 * name and ID, keeps the study the user picks and the description of the new study to create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LiveView.Dicom.Model;
using LiveView.Dicom.Service;
using LiveView.Infrastructure.Mvvm;
using LiveView.Infrastructure.Mvvm.Async;

namespace LiveView.Dicom.Logic.Worklist
{
    public class DicomWorklistQueryViewModel : NotificationObject
    {
        /// <summary>
        /// Passed to FindAsync both as the abstract syntax to negotiate and as the SOP class of the
        /// request.
        /// </summary>
        private const string StudyRootFind = "1.2.840.10008.5.1.4.1.2.2.1";
        /// <summary>
        /// May be null or incomplete; SearchAsync checks it on every search.
        /// </summary>
        private readonly DicomConnectionParameter _connection;
        /// <summary>
        /// Starts as an empty list, so a binding never sees null before the first search.
        /// </summary>
        private IList<WorklistEntry> _entries = new List<WorklistEntry>();
        private WorklistEntry _selectedEntry;
        private string _studyDescription;
        private string _message;

        public DicomWorklistQueryViewModel(DicomConnectionParameter connection)
        {
            _connection = connection;
            SearchCommand = new AwaitableDelegateCommand(SearchAsync);
        }

        /// <summary>
        /// Start of the patient name to search for; empty finds every patient.
        /// </summary>
        public string PatientName { get; set; }

        /// <summary>
        /// Trimmed and sent as is; empty leaves the ID unrestricted.
        /// </summary>
        public string PatientId { get; set; }

        public IList<WorklistEntry> Entries
        {
            get => _entries;
            private set => SetProperty(ref _entries, value);
        }

        public WorklistEntry SelectedEntry
        {
            get => _selectedEntry;
            set => SetProperty(ref _selectedEntry, value);
        }

        public string StudyDescription
        {
            get => _studyDescription;
            set => SetProperty(ref _studyDescription, value);
        }

        public string Message
        {
            get => _message;
            private set => SetProperty(ref _message, value);
        }

        public AwaitableDelegateCommand SearchCommand { get; }

        /// <summary>
        /// Never throws: a failure keeps the earlier results and shows its reason in Message.
        /// </summary>
        private async Task SearchAsync()
        {
            // Checked before Message changes, so an unconfigured connection shows only this text
            // and keeps the earlier results.
            if (_connection == null || !_connection.HasAllRequiredData)
            {
                Message = "The query connection is not configured.";
                return;
            }

            Message = "Searching...";
            try
            {
                // A trimmed name gets a trailing * for a prefix match: " Sm " becomes "Sm*". An
                // empty or null name sends an empty value, which matches every patient.
                var name = PatientName?.Trim();
                // UTF-8 encoding goes with character set ISO_IR 192, so the names sent and
                // received decode the same way; the elements with empty values ask the peer to
                // return them in each match.
                var identifier = new DicomDataset { Encoding = Encoding.UTF8 }
                    .Add(DicomDataset.SpecificCharacterSet, "CS", "ISO_IR 192")
                    .Add(0x00080020, "DA", string.Empty)
                    .Add(0x00080030, "TM", string.Empty)
                    .Add(0x00080050, "SH", string.Empty)
                    .Add(0x00080052, "CS", "STUDY")
                    .Add(0x00080090, "PN", string.Empty)
                    .Add(0x00081030, "LO", string.Empty)
                    .Add(0x00100010, "PN", string.IsNullOrEmpty(name) ? string.Empty : name + "*")
                    .Add(0x00100020, "LO", PatientId?.Trim() ?? string.Empty)
                    .Add(0x00100030, "DA", string.Empty)
                    .Add(0x00100040, "CS", string.Empty)
                    .Add(0x0020000D, "UI", string.Empty);
                // Throws IOException on connection or status failures; the catch below turns that
                // into Message before either list property changes.
                var found = await DicomConnection.FindAsync(_connection, StudyRootFind, identifier);
                // The selection is cleared before the list is replaced, so it never refers to an
                // entry missing from the new list.
                SelectedEntry = null;
                Entries = found.Select(WorklistEntry.FromDataset).ToList();
                // For example, three matches give "3 studies found".
                Message = $"{Entries.Count} studies found";
            }
            catch (Exception e)
            {
                // Reached only before Entries is replaced, so on failure the earlier results and
                // selection stay.
                Message = e.Message;
            }
        }
    }
}
