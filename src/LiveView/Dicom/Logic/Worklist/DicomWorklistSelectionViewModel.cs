/*
 * The worklist tab: the items of a Modality Worklist C-FIND on the worklist peer, loaded when
 * created and again on RefreshAsync, and the item the user picks. Without a configured worklist
 * connection nothing is queried and Message says so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LiveView.Dicom.Model;
using LiveView.Dicom.Service;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Dicom.Logic.Worklist
{
    public class DicomWorklistSelectionViewModel : NotificationObject
    {
        /// <summary>
        /// Negotiated and requested the same way as in the query tab, through FindAsync.
        /// </summary>
        private const string ModalityWorklistFind = "1.2.840.10008.5.1.4.31";
        private readonly DicomConnectionParameter _connection;
        private IList<WorklistEntry> _entries = new List<WorklistEntry>();
        private WorklistEntry _selectedEntry;
        private bool _isBusy;
        private string _message;

        public DicomWorklistSelectionViewModel(DicomConnectionParameter connection)
        {
            _connection = connection;
            // The task is not awaited; a configured connection still sets IsBusy and Message on
            // the constructing thread before the first await.
            RefreshAsync();
        }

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

        /// <summary>
        /// Set for the duration of a query and used to refuse overlapping refreshes.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        public string Message
        {
            get => _message;
            private set => SetProperty(ref _message, value);
        }

        /// <summary>
        /// Queries the worklist again unless a query runs already. Never throws: a failure
        /// empties nothing and shows its reason in Message.
        /// </summary>
        public async Task RefreshAsync()
        {
            // A call during a running query returns at once; no second query is queued.
            if (IsBusy)
                return;
            // Returns before IsBusy is set, so nothing has to be reset.
            if (_connection == null || !_connection.HasAllRequiredData)
            {
                Message = "The worklist connection is not configured.";
                return;
            }

            IsBusy = true;
            Message = "Loading the worklist...";
            try
            {
                // The item of the scheduled procedure step sequence; its empty elements are
                // returned by the peer inside each match, where FromDataset reads the scheduled
                // date and time.
                var step = new DicomDataset()
                    .Add(0x00080060, "CS", string.Empty)
                    .Add(0x00400001, "AE", string.Empty)
                    .Add(0x00400002, "DA", string.Empty)
                    .Add(0x00400003, "TM", string.Empty)
                    .Add(0x00400007, "LO", string.Empty)
                    .Add(0x00400009, "SH", string.Empty);
                // Declared as UTF-8 (ISO_IR 192), matching the Encoding, like the query tab.
                var identifier = new DicomDataset { Encoding = Encoding.UTF8 }
                    .Add(DicomDataset.SpecificCharacterSet, "CS", "ISO_IR 192")
                    .Add(0x00080050, "SH", string.Empty)
                    .Add(0x00080090, "PN", string.Empty)
                    .Add(0x00100010, "PN", string.Empty)
                    .Add(0x00100020, "LO", string.Empty)
                    .Add(0x00100030, "DA", string.Empty)
                    .Add(0x00100040, "CS", string.Empty)
                    .Add(0x0020000D, "UI", string.Empty)
                    .Add(0x00321060, "LO", string.Empty)
                    .Add(0x00400100, step)
                    .Add(0x00401001, "SH", string.Empty);
                var found = await DicomConnection.FindAsync(_connection, ModalityWorklistFind, identifier);
                // Cleared before the list is replaced, so the selection always belongs to the
                // shown entries.
                SelectedEntry = null;
                Entries = found.Select(WorklistEntry.FromDataset).ToList();
                Message = $"{Entries.Count} worklist entries";
            }
            catch (Exception e)
            {
                // The earlier entries and selection stay, and only the reason is shown.
                Message = e.Message;
            }
            finally
            {
                // Reset on success and on failure, so a failed query never blocks later refreshes.
                IsBusy = false;
            }
        }
    }
}
