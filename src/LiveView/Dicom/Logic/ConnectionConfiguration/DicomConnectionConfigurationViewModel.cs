/*
 * Editable view of one connection (AE titles, host, port, TLS) with the result of its last test
 * and, after a failed test, the reason as ErrorMessage.
 */
using LiveView.Dicom.Model;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Dicom.Logic.ConnectionConfiguration
{
    public class DicomConnectionConfigurationViewModel : NotificationObject
    {
        private VerificationStatus _connectionStatus;
        private string _errorMessage;

        public DicomConnectionConfigurationViewModel(DicomConnectionParameter connectionParameter)
        {
            ConnectionParameter = connectionParameter ?? new DicomConnectionParameter();
        }

        /// <summary>
        /// The edited values; the fields below write straight into it.
        /// </summary>
        public DicomConnectionParameter ConnectionParameter { get; }

        public string LocalAE
        {
            get => ConnectionParameter.LocalAE;
            set { ConnectionParameter.LocalAE = value; OnPropertyChanged(); }
        }

        public string RemoteAE
        {
            get => ConnectionParameter.RemoteAE;
            set { ConnectionParameter.RemoteAE = value; OnPropertyChanged(); }
        }

        public string RemoteHost
        {
            get => ConnectionParameter.RemoteHost;
            set { ConnectionParameter.RemoteHost = value; OnPropertyChanged(); }
        }

        public int RemotePort
        {
            get => ConnectionParameter.RemotePort;
            set { ConnectionParameter.RemotePort = value; OnPropertyChanged(); }
        }

        public bool UseTls
        {
            get => ConnectionParameter.UseTls;
            set { ConnectionParameter.UseTls = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Setting Fail also takes the reason of the last failed test into ErrorMessage, before
        /// the status change is raised.
        /// </summary>
        public VerificationStatus ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value, () => ErrorMessage = value == VerificationStatus.Fail ? DicomConnection.GetErrorMessage(ConnectionParameter) : null);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public bool CheckConnectionParameterHasValues() => ConnectionParameter.HasAllRequiredData;
    }
}
