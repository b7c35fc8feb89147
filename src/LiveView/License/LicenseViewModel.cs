/*
 * The licence window's view model: lists the licences of a licence manager and adds a licence file
 * chosen by the user, telling the user the outcome.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.CrossCutting;
using Microsoft.Win32;

namespace LiveView.License
{
    public class LicenseViewModel : NotificationObject
    {
        /// <summary>
        /// The manager is both the source of the listed licences and the receiver of each chosen
        /// file.
        /// </summary>
        private readonly ILicenseManager _licenseManager;

        public LicenseViewModel(ILicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
            // The collection is created once and refilled in place, so bindings keep one instance
            // and follow its Clear and Add notifications.
            Licenses = new ObservableCollection<LicenseDataViewModel>();
            AddLicenseCommand = new DelegateCommand(OnAddLicense);
            // The list is filled at construction, so the window shows the manager's licences as
            // soon as it opens.
            RefreshLicenses();
        }

        public ObservableCollection<LicenseDataViewModel> Licenses { get; }

        public ICommand AddLicenseCommand { get; }

        private void OnAddLicense()
        {
            var dialog = new OpenFileDialog { Title = "Add licence file", Filter = "All files (*.*)|*.*", CheckFileExists = true };
            // ShowDialog returns a nullable bool. Cancel or closing the dialog gives something
            // other than true, and nothing is added.
            if (dialog.ShowDialog() != true)
                return;

            switch (_licenseManager.AddLicense(dialog.FileName))
            {
                // Only a success can change the manager's list, so only this case rebuilds it.
                case LicenseAddingResult.Succeed:
                    RefreshLicenses();
                    Notifications.ShowLicenseSuccessfullyAdded();
                    break;
                case LicenseAddingResult.AlreadyAdded:
                    Notifications.ShowLicenseAlreadyAdded();
                    break;
                // Every other result, such as LicenseIsNotValid, shows the invalid-licence notice.
                default:
                    Notifications.ShowInvalidLicenseAdding();
                    break;
            }
        }

        private void RefreshLicenses()
        {
            // The list is cleared before rebuilding from the manager, so entries are never
            // duplicated. Each licence gets a new wrapper.
            Licenses.Clear();
            foreach (var license in _licenseManager.Licenses.Select(l => new LicenseDataViewModel(l)))
                Licenses.Add(license);
        }
    }
}
