/*
 * Loads the institution name and three archive connections (worklist, storage, query) from
 * PacsSettings into editable connection view models, lets the user test them and writes them back.
 * The constructor reads each group of settings and uses an empty DicomConnectionParameter when Get
 * returns null. It then switches UseWorklist and UseQuery on only if the loaded values are filled
 * in. Storage is always tested and saved. Worklist and query are tested and saved only while their
 * switch is on, and otherwise an empty parameter is saved in their place. Save and Cancel close
 * the dialog through DialogResult.
 */
using System;
using System.Threading.Tasks;
using LiveView.Dicom.Logic;
using LiveView.Dicom.Logic.ConnectionConfiguration;
using LiveView.Dicom.Model;
using LiveView.Infrastructure.Mvvm;
using LiveView.Infrastructure.Mvvm.Async;


namespace LiveView.Logic.Dicom.Settings
{
	public class ConnectionSettingsViewModel : NotificationObject
	{
		private bool _useWorklist;
		private bool _useQuery;
		private bool? _dialogResult;


		public DicomConnectionConfigurationViewModel WorklistConnectionParameter { get; set; }

		public DicomConnectionConfigurationViewModel StoreConnectionParameter { get; set; }

		public DicomConnectionConfigurationViewModel QueryConnectionParameter { get; set; }

		public string InstitutionName { get; set; }

		public bool UseWorklist
		{
			get => _useWorklist;
			// The callback resets the worklist status to None, so an earlier test result stops
			// showing once the switch is turned.
			set => SetProperty(ref _useWorklist, value, () => WorklistConnectionParameter.ConnectionStatus = VerificationStatus.None, nameof(UseWorklist));
		}

		public bool UseQuery
		{
			get => _useQuery;
			// Same reset as UseWorklist, applied to the query status.
			set => SetProperty(ref _useQuery, value, () => QueryConnectionParameter.ConnectionStatus = VerificationStatus.None, nameof(UseQuery));
		}


		public RelayCommand SaveCommand { get; set; }

		public RelayCommand CancelCommand { get; set; }

		public AwaitableDelegateCommand TestConnectionCommand { get; set; }

		public bool? DialogResult
		{
			get => _dialogResult;
			set => SetProperty(ref _dialogResult, value, "DialogResult");
		}


		public ConnectionSettingsViewModel()
		{

			InstitutionName = PacsSettings.Get(i => i.InstitutionName);

			// Each group is built inside Get, and a null result falls back to an empty parameter,
			// so the view models below always receive an object.
			var worklistConnectionParameter = PacsSettings.Get(i => new DicomConnectionParameter
			{
				LocalAE = i.LocalWorklistAE,
				RemoteAE = i.RemoteWorklistAE,
				RemoteHost = i.RemoteWorklistHost,
				RemotePort = i.RemoteWorklistPort,
				UseTls = i.WorklistUseTls
			}) ?? new DicomConnectionParameter();

			var storeConnectionParameter = PacsSettings.Get(i => new DicomConnectionParameter
			{
				LocalAE = i.LocalStoreAE,
				RemoteAE = i.RemoteStoreAE,
				RemoteHost = i.RemoteStoreHost,
				RemotePort = i.RemoteStorePort,
				UseTls = i.StoreUseTls,
			}) ?? new DicomConnectionParameter();

			var queryConnectionParameter = PacsSettings.Get(i => new DicomConnectionParameter
			{
				LocalAE = i.LocalQueryAE,
				RemoteAE = i.RemoteQueryAE,
				RemoteHost = i.RemoteQueryHost,
				RemotePort = i.RemoteQueryPort,
				UseTls = i.QueryUseTls
			}) ?? new DicomConnectionParameter();


			WorklistConnectionParameter = new DicomConnectionConfigurationViewModel(worklistConnectionParameter);

			StoreConnectionParameter = new DicomConnectionConfigurationViewModel(storeConnectionParameter);

			QueryConnectionParameter = new DicomConnectionConfigurationViewModel(queryConnectionParameter);


			SaveCommand = new RelayCommand(OnSave);

			CancelCommand = new RelayCommand(OnCancel);

			// The test can run only while CanTestConnection holds.
			TestConnectionCommand = new AwaitableDelegateCommand(OnTestConnection, CanTestConnection);

			// This runs after the view models exist because the UseWorklist setter's callback
			// touches WorklistConnectionParameter. A worklist with saved values starts switched
			// on.
			UseWorklist = WorklistConnectionParameter.CheckConnectionParameterHasValues();
			UseQuery = QueryConnectionParameter.CheckConnectionParameterHasValues();
		}

		/// <summary>
		/// Tests the enabled connections one after another: worklist, then storage, then query.
		/// Each status is first reset to None so the window hides the old result. The awaited
		/// VerificationStatus is then written back on the caller's (UI) thread.
		/// </summary>
		private async Task OnTestConnection()
		{
			if (UseWorklist)
			{
				WorklistConnectionParameter.ConnectionStatus = VerificationStatus.None;
				WorklistConnectionParameter.ConnectionStatus = await DicomConnection.VerifyConnectionAsync(WorklistConnectionParameter.ConnectionParameter);
			}

			StoreConnectionParameter.ConnectionStatus = VerificationStatus.None;
			StoreConnectionParameter.ConnectionStatus = await DicomConnection.VerifyConnectionAsync(StoreConnectionParameter.ConnectionParameter);

			if (UseQuery)
			{
				QueryConnectionParameter.ConnectionStatus = VerificationStatus.None;
				QueryConnectionParameter.ConnectionStatus = await DicomConnection.VerifyConnectionAsync(QueryConnectionParameter.ConnectionParameter);
			}
		}

		/// <summary>
		/// Storage must always be filled in, while worklist and query must be filled in only when
		/// switched on. For example, with UseQuery false an empty query section still allows a
		/// test.
		/// </summary>
		private bool CanTestConnection()
		{
			return StoreConnectionParameter.CheckConnectionParameterHasValues()
				   && (!UseWorklist || WorklistConnectionParameter.CheckConnectionParameterHasValues())
				   && (!UseQuery || QueryConnectionParameter.CheckConnectionParameterHasValues());
		}

		private void OnCancel(object obj)
		{
			DialogResult = false;
		}

		private void OnSave(object obj)
		{
			PacsSettings.Set(o => o.InstitutionName = InstitutionName);

			// A disabled worklist overwrites its saved fields with the values of an empty
			// parameter instead of keeping the old ones.
			var worklist = UseWorklist ? WorklistConnectionParameter.ConnectionParameter : new DicomConnectionParameter();

			PacsSettings.Set(o =>
			{
				o.LocalWorklistAE = worklist.LocalAE;
				o.RemoteWorklistAE = worklist.RemoteAE;
				o.RemoteWorklistHost = worklist.RemoteHost;
				o.RemoteWorklistPort = worklist.RemotePort;
				o.WorklistUseTls = worklist.UseTls;
			});

			var store = StoreConnectionParameter.ConnectionParameter;

			PacsSettings.Set(o =>
			{
				o.LocalStoreAE = store.LocalAE;
				o.RemoteStoreAE = store.RemoteAE;
				o.RemoteStoreHost = store.RemoteHost;
				o.RemoteStorePort = store.RemotePort;
				o.StoreUseTls = store.UseTls;
			});

			var query = UseQuery ? QueryConnectionParameter.ConnectionParameter : new DicomConnectionParameter();

			PacsSettings.Set(o =>
			{
				o.LocalQueryAE = query.LocalAE;
				o.RemoteQueryAE = query.RemoteAE;
				o.RemoteQueryHost = query.RemoteHost;
				o.RemoteQueryPort = query.RemotePort;
				o.QueryUseTls = query.UseTls;
			});

			// Set only after every group is written, so the dialog closes with a positive result.
			DialogResult = true;
		}
	}
}
