/*
 * Code-behind that shows each connection's VerificationStatus on the settings window's status
 * labels. The constructor hooks DataContextChanged. The three property-changed handlers, one per
 * connection, act only while the data context is a ConnectionSettingsViewModel, and each sets
 * Visibility on its own connection's labels and help icon, then re-checks the test command.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using LiveView.Dicom.Logic.ConnectionConfiguration;
using LiveView.Infrastructure.Mvvm;
using MahApps.Metro.Controls;


namespace LiveView.Logic.Dicom.Settings
{
	public partial class ConnectionSettingsWindow : MetroWindow
	{
		public ConnectionSettingsWindow()
		{
			this.InitializeComponent();
			this.DataContextChanged += HandleDataContextChanged;
		}

		/// <summary>
		/// Moves the three status handlers from the old view model's connections to the new one's
		/// and runs them once, so the labels start from the current status. Any change of a
		/// connection also re-checks whether the test can run.
		/// </summary>
		private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is ConnectionSettingsViewModel old)
			{
				old.WorklistConnectionParameter.PropertyChanged -= HandleWorklistConnectionPropertyChanged;
				old.StoreConnectionParameter.PropertyChanged -= HandleStoreConnectionPropertyChanged;
				old.QueryConnectionParameter.PropertyChanged -= HandleQueryConnectionPropertyChanged;
			}

			if (e.NewValue is ConnectionSettingsViewModel vm)
			{
				vm.WorklistConnectionParameter.PropertyChanged += HandleWorklistConnectionPropertyChanged;
				vm.StoreConnectionParameter.PropertyChanged += HandleStoreConnectionPropertyChanged;
				vm.QueryConnectionParameter.PropertyChanged += HandleQueryConnectionPropertyChanged;
				HandleWorklistConnectionPropertyChanged(vm, null);
				HandleStoreConnectionPropertyChanged(vm, null);
				HandleQueryConnectionPropertyChanged(vm, null);
			}
		}

		/// <summary>
		/// Runs on any property change of the storage view model and recomputes every visibility
		/// from the current status. The connecting label shows for any status other than None. The
		/// ok label shows only for Ok, and the fail label and its help icon only for Fail.
		/// </summary>
		private void HandleStoreConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (DataContext is ConnectionSettingsViewModel vm)
			{
				StoreConnectingLabel.Visibility = vm.StoreConnectionParameter.ConnectionStatus == VerificationStatus.None
					? Visibility.Collapsed
					: Visibility.Visible;

				StoreOkLabel.Visibility = vm.StoreConnectionParameter.ConnectionStatus == VerificationStatus.Ok
					? Visibility.Visible
					: Visibility.Collapsed;
				StoreFailLabel.Visibility = vm.StoreConnectionParameter.ConnectionStatus == VerificationStatus.Fail
					? Visibility.Visible
					: Visibility.Collapsed;
				// The help icon follows the fail label and carries the error message as its
				// tooltip, so hovering over it shows why the test failed.
				StoreFailHelp.Visibility = StoreFailLabel.Visibility;
				StoreFailHelp.ToolTip = vm.StoreConnectionParameter.ErrorMessage;
				vm.TestConnectionCommand.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// Same mapping as the storage handler, applied to the query labels and help icon.
		/// </summary>
		private void HandleQueryConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (DataContext is ConnectionSettingsViewModel vm)
			{
				QueryConnectingLabel.Visibility = vm.QueryConnectionParameter.ConnectionStatus == VerificationStatus.None
					? Visibility.Collapsed
					: Visibility.Visible;

				QueryOkLabel.Visibility = vm.QueryConnectionParameter.ConnectionStatus == VerificationStatus.Ok
					? Visibility.Visible
					: Visibility.Collapsed;
				QueryFailLabel.Visibility = vm.QueryConnectionParameter.ConnectionStatus == VerificationStatus.Fail
					? Visibility.Visible
					: Visibility.Collapsed;
				QueryFailHelp.Visibility = QueryFailLabel.Visibility;
				QueryFailHelp.ToolTip = vm.QueryConnectionParameter.ErrorMessage;
				vm.TestConnectionCommand.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// Same mapping again, applied to the worklist labels and help icon.
		/// </summary>
		private void HandleWorklistConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (DataContext is ConnectionSettingsViewModel vm)
			{
				WorklistConnectingLabel.Visibility = vm.WorklistConnectionParameter.ConnectionStatus == VerificationStatus.None
					? Visibility.Collapsed
					: Visibility.Visible;

				WorklistOkLabel.Visibility = vm.WorklistConnectionParameter.ConnectionStatus == VerificationStatus.Ok
					? Visibility.Visible
					: Visibility.Collapsed;
				WorklistFailLabel.Visibility = vm.WorklistConnectionParameter.ConnectionStatus == VerificationStatus.Fail
					? Visibility.Visible
					: Visibility.Collapsed;
				WorklistFailHelp.Visibility = WorklistFailLabel.Visibility;
				WorklistFailHelp.ToolTip = vm.WorklistConnectionParameter.ErrorMessage;
				vm.TestConnectionCommand.RaiseCanExecuteChanged();
			}
		}
	}
}
