/*
 * Backs the first wizard step, where the user picks a patient from one of three tabs: a worklist
 * selection, a worklist query with a typed study description, or the history of recently sent
 * patients. SelectedTabIndex values 0, 1 and 2 map to those tabs in that order. The index decides
 * both whether Next is allowed and which source GetSelectedPatient reads. Next and Cancel close
 * the dialog through DialogResult and record the choice in SelectedExportDialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiveView.Dicom.Logic.Worklist;
using LiveView.Dicom.Model;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Dicom.Export.Patient
{
    public partial class WizardPatientViewModel : NotificationObject
    {
        private PatientEntity _selectedPatientFromHistory;
        private bool? _dialogResult;
        private int _selectedTabIndex;

        public DicomWorklistSelectionViewModel WorklistSelection { get; set; }
        public DicomWorklistQueryViewModel WorklistQuery { get; set; }

        /// <summary>
        /// Exposes the same static list that the sending step appends to, not a copy.
        /// </summary>
        public List<PatientEntity> PatientHistory => PatientEntity.PatientHistory;

        public PatientEntity SelectedPatientFromHistory
        {
            get => _selectedPatientFromHistory;
            // Raising a change for GoNextCommand makes the view re-check CanGoNextCommand when the
            // pick changes.
            set => SetProperty(ref _selectedPatientFromHistory, value, () => OnPropertyChanged(nameof(GoNextCommand)));
        }

        public ExportDialogResult SelectedExportDialogResult { get; set; }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        public RelayCommand GoNextCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }
        public RelayCommand RefreshWorklist { get; set; }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value, () => OnPropertyChanged(nameof(GoNextCommand)));
        }

        public WizardPatientViewModel()
        {
            WorklistSelection = new DicomWorklistSelectionViewModel(PacsSettings.Get(i => new DicomConnectionParameter
            {
                LocalAE = i.LocalWorklistAE,
                RemoteAE = i.RemoteWorklistAE,
                RemoteHost = i.RemoteWorklistHost,
                RemotePort = i.RemoteWorklistPort,
                UseTls = i.WorklistUseTls
            }));

            // Both selections live in child view models, so their changes are forwarded here to
            // re-check GoNextCommand.
            ForwardPropertyChangedEvent(WorklistSelection, nameof(WorklistSelection.SelectedEntry), nameof(GoNextCommand));

            var queryConnection = PacsSettings.Get(i => new DicomConnectionParameter
            {
                LocalAE = i.LocalQueryAE,
                RemoteAE = i.RemoteQueryAE,
                RemoteHost = i.RemoteQueryHost,
                RemotePort = i.RemoteQueryPort,
                UseTls = i.QueryUseTls
            });

            // When the query settings are incomplete, the query tab uses the store connection
            // instead.
            if (!queryConnection.HasAllRequiredData)
                queryConnection = PacsSettings.Get(i => new DicomConnectionParameter
                {
                    LocalAE = i.LocalStoreAE,
                    RemoteAE = i.RemoteStoreAE,
                    RemoteHost = i.RemoteStoreHost,
                    RemotePort = i.RemoteStorePort,
                    UseTls = i.StoreUseTls
                });

            WorklistQuery = new DicomWorklistQueryViewModel(queryConnection);

            ForwardPropertyChangedEvent(WorklistQuery, nameof(WorklistQuery.SelectedEntry), nameof(GoNextCommand));
            ForwardPropertyChangedEvent(WorklistQuery, nameof(WorklistQuery.StudyDescription), nameof(GoNextCommand));

            GoNextCommand = new RelayCommand(OnGoNextCommand, CanGoNextCommand);
            CancelCommand = new RelayCommand(OnCancel);
            RefreshWorklist = new RelayCommand(OnRefreshWorklist);
        }

        /// <summary>
        /// Next is allowed only when the active tab has what GetSelectedPatient needs. Tab 0 needs
        /// a worklist entry, tab 1 an entry plus a non-blank study description, and tab 2 a history
        /// pick; any other index returns false.
        /// </summary>
        private bool CanGoNextCommand(object arg)
        {
            if (SelectedTabIndex == 0 && WorklistSelection.SelectedEntry != null)
                return true;

            if (SelectedTabIndex == 1 && WorklistQuery.SelectedEntry != null && !string.IsNullOrWhiteSpace(WorklistQuery.StudyDescription))
                return true;

            if (SelectedTabIndex == 2 && SelectedPatientFromHistory != null)
                return true;

            return false;
        }

        private void OnGoNextCommand(object obj)
        {
            SelectedExportDialogResult = ExportDialogResult.Next;
            DialogResult = true;
        }

        private void OnCancel(object obj)
        {
            SelectedExportDialogResult = ExportDialogResult.Cancel;
            DialogResult = false;
        }

        private void OnRefreshWorklist(object obj)
        {
            _ = WorklistSelection.RefreshAsync();
        }

        /// <summary>
        /// Call only after CanGoNextCommand has allowed Next, because tabs 0 and 1 use their
        /// selected entry without a null check. Returns null for any index other than 0 to 2.
        /// </summary>
        public PatientEntity GetSelectedPatient()
        {

            if (SelectedTabIndex == 0)
            {
                var wlEntry = WorklistSelection.SelectedEntry;

                // Reuses a history entry with the same study instance UID and patient ID. Repeat
                // sends for one worklist study therefore join the existing patient and its series
                // instead of starting a new one.
                var pe = PatientEntity.PatientHistory.FirstOrDefault(
                    e => e.Worklist.StudyInstanceUID == wlEntry.StudyInstanceUID
                    && e.Worklist.PatientId == wlEntry.PatientId);

                if (pe is null)
                {
                    pe = new PatientEntity();
                    pe.Worklist = WorklistSelection.SelectedEntry;


                    //PACS
                    pe.InstitutionName = PacsSettings.Get(i => i.InstitutionName);
                    pe.StudyCreationDate = DateTime.Now;
                    // Taking ticks modulo int.MaxValue keeps the ID between 0 and 2147483646,
                    // written as a decimal string.
                    pe.StudyId = (DateTime.Now.Ticks % int.MaxValue).ToString();
                    pe.StudyInstanceUID = WorklistSelection.SelectedEntry.StudyInstanceUID;
                }

                return pe;
            }

            if (SelectedTabIndex == 1)
            {
                var wlEntry = WorklistQuery.SelectedEntry;

                // The typed description is applied to the entry before it is wrapped. Unlike tab
                // 0, there is no history lookup here, so every query send creates a new patient
                // entity.
                wlEntry.SetNewStudyData(WorklistQuery.StudyDescription);

                return new PatientEntity
                {
                    Worklist = wlEntry,

                    //PACS
                    InstitutionName = PacsSettings.Get(i => i.InstitutionName),
                    StudyCreationDate = DateTime.Now,
                    StudyId = (DateTime.Now.Ticks % int.MaxValue).ToString(),
                    StudyInstanceUID = wlEntry.StudyInstanceUID,
                };
            }

            if (SelectedTabIndex == 2)
            {
                // Returns the stored history object itself, so later sends add to its series.
                return SelectedPatientFromHistory;
            }

            return null;
        }
    }
}
