/*
 * Backs the toolbar: it starts and stops the live camera feed, reports why a connection attempt
 * failed, opens the DICOM connection settings and drives the PACS export wizard. Connecting and
 * disconnecting run on a worker thread through the slide view controller, and results are posted
 * back to the UI dispatcher before IsCameraConnected changes. Event-bus notifications about lost
 * connections and image analysis reuse the same pause/play path, so a reentrancy flag guards it.
 * Export captures one image up front, then chains modal windows for patient, series, image and
 * sending, moving forward or back by each window's chosen result.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Mvvm;
using LiveView.Infrastructure.Mvvm.Async;
using LiveView.Logic.Camera;
using LiveView.Logic.Camera.Positioning;
using LiveView.Logic.CrossCutting;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Dicom;
using LiveView.Logic.Dicom.Export;
using LiveView.Logic.Dicom.Export.Image;
using LiveView.Logic.Dicom.Export.Patient;
using LiveView.Logic.Dicom.Export.Sending;
using LiveView.Logic.Dicom.Export.Series;
using LiveView.Logic.Dicom.Settings;
using LiveView.Logic.Settings;
using LiveView.Logic.Settings.Calibration;
using LiveView.Logic.Tools;

namespace LiveView.Logic.Toolbar
{
	public class ToolbarViewModel : NotificationObject
	{
		private readonly SlideViewController _slideViewController;
		/// <summary>
		/// One scaling strategy instance is passed to every Connect call.
		/// </summary>
		private readonly ProportionalScalingStrategy _strategy;

		/// <summary>
		/// True while a connect or disconnect is running; pause/play requests that arrive meanwhile
		/// are dropped, not queued.
		/// </summary>
		private bool _pausePlayInProgress;
		private bool _isCameraConnected;

		public ScreenshotViewModel ScreenshotViewModel { get; }
		public ImageAnalysis.ImageAnalysisViewModel ImageAnalysisViewModel { get; }
		public FullScreenController FullScreenController { get; }
		public CalibrationWizardViewModel CalibrationWizardViewModel { get; }
		public RelayCommand ShowDicomConnectionSettingsCommand { get; }
		public RelayCommand ExportToPacsCommand { get; }
		
		
		/// <summary>
		/// Computed on each read from the stored PACS settings. It needs a remote AE title, a host,
		/// a positive port and a local AE title, so for example port 0 gives false. Having no
		/// backing field, its change is announced by hand after the settings dialog closes.
		/// </summary>
		public bool IsPacsConfigured => PacsSettings.Get(s =>
			s != null 
			&& !string.IsNullOrWhiteSpace(s.RemoteStoreAE) 
			&& !string.IsNullOrWhiteSpace(s.RemoteStoreHost)
			&& s.RemoteStorePort > 0
			&& !string.IsNullOrWhiteSpace(s.LocalStoreAE));

		public bool IsCameraConnected
		{
			get { return _isCameraConnected; }
			private set
			{
				SetProperty(ref _isCameraConnected, value, nameof(IsCameraConnected));
			}
		}

		public IToolManager ToolManager { get; }

		public AwaitableDelegateCommand PausePlayCommand { get; }

		public ToolbarViewModel(
			SlideViewController slideViewController,
			IToolManager toolManager,
			ScreenshotViewModel screenshotViewModel,
			ImageAnalysis.ImageAnalysisViewModel imageAnalysisViewModel,
			FullScreenController fullScreenController,
			CalibrationWizardViewModel calibrationWizardViewModel)
		{
			_slideViewController = slideViewController;
			_strategy = new ProportionalScalingStrategy();
			ToolManager = toolManager;
			PausePlayCommand = new AwaitableDelegateCommand(OnPausePlay);
			ScreenshotViewModel = screenshotViewModel;
			ImageAnalysisViewModel = imageAnalysisViewModel;
			this.FullScreenController = fullScreenController;
			this.CalibrationWizardViewModel = calibrationWizardViewModel;

			ShowDicomConnectionSettingsCommand = new RelayCommand(OnShowDicomConnectionSettings, null);
			ExportToPacsCommand = new RelayCommand(x =>
			{
				OnExportToPacs();
				return;
			}, null);

			// A lost connection only clears the flag without calling Disconnect, so the next
			// pause/play takes the connect branch.
			EventBus.Instance.CameraConnectionLost.Subscribe(u => OnConnectionLost());
			EventBus.Instance.ImageAnalysisVisibilityChanged.Subscribe(async vis => await this.OnImageAnalysisVisibilityChanged(vis));
			EventBus.Instance.ImageAnalysisRegionSelectionStarted.Subscribe(async vis => await this.OnImageAnalysisAnalyzingStarted());
		}

		private void OnConnectionLost()
		{
			IsCameraConnected = false;
		}

		public async Task OnImageAnalysisVisibilityChanged(bool vis)
		{
			// When the analysis panel closes while the feed is off, OnPausePlay takes its connect
			// branch and resumes the live image; the layout is refreshed in either case.
			if (!vis && !_isCameraConnected)
			{
				await OnPausePlay();
			}
			_slideViewController.UpdateLayout();
		}

		public async Task OnImageAnalysisAnalyzingStarted()
		{
			// Starting a region selection with the camera on runs the disconnect branch and pauses
			// the feed; if the camera is already off, nothing happens.
			if (_isCameraConnected)
			{
				await OnPausePlay();
			}
		}

		public async Task OnPausePlay()
		{
			if (_pausePlayInProgress)
				return;

			_pausePlayInProgress = true;

			// Captured on the calling UI thread before the work moves to the thread pool, so the
			// worker can send state changes back through it.
			var uiContext = Dispatcher.CurrentDispatcher;

			await Task.Factory.StartNew(() =>
			{
				if (IsCameraConnected)
				{
					_slideViewController.Disconnect();

					// IsCameraConnected changes only on the UI thread, at render priority, after
					// Disconnect or Connect has returned.
					uiContext.Invoke(DispatcherPriority.Render, new Action(() => IsCameraConnected = false));
					
				}
				else
				{
					var connectResult = _slideViewController.Connect(_strategy);
					uiContext.Invoke(DispatcherPriority.Render, new Action(() => HandleConnectResult(connectResult)));
				}
			});
			// Cleared only after the await, so the flag covers the whole background operation.
			_pausePlayInProgress = false;
		}

		private void HandleConnectResult(ConnectResult connectResult)
		{
			// Only Ok marks the camera as connected. Every failure leaves it false and shows a
			// matching notification, except a missing license, which publishes a license dialog
			// request instead. Any unlisted value throws.
			switch (connectResult)
			{
				case ConnectResult.Ok:
					IsCameraConnected = true;
					break;
				case ConnectResult.CameraNotFound:
					Notifications.ShowNoCamera();
					break;
				case ConnectResult.DeviceOpenedByAnotherClient:
					Notifications.ShowCameraUsedByAnotherApp();
					break;
				case ConnectResult.Usb30Required:
					Notifications.ShowUsb30Required();
					break;
				case ConnectResult.NoValidLicense:
					EventBus.Instance.LicenseDialogRequested.OnNext(Unit.Default);
					break;
				case ConnectResult.SystemTimeDiffersFromServer:
					Notifications.ShowSystemTimeDiffersFromServer();
					break;
				case ConnectResult.ConfigureError:
					Notifications.ShowCameraConfiguringError();
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(connectResult));
			}
		}

		private void OnShowDicomConnectionSettings(object arg)
		{
			// If the settings window is already open, it is brought forward instead of opening a
			// second one.
			var connectionSettingsWindow = Application.Current.Windows.OfType<ConnectionSettingsWindow>().FirstOrDefault();
			if (connectionSettingsWindow != null)
			{
				connectionSettingsWindow.Activate();
				return;
			}

			DialogHelper.ShowAsDialog(new ConnectionSettingsWindow { Owner = Application.Current.MainWindow }, new ConnectionSettingsViewModel());

			// Raised after ShowAsDialog returns, so the toolbar re-reads IsPacsConfigured with any
			// newly saved settings.
			OnPropertyChanged(nameof(IsPacsConfigured));
		}

		private void OnExportToPacs()
		{
			var datacontext = new DicomExportViewModel();

			// The image is captured once before the wizard opens; stepping back and forth reuses
			// it.
			datacontext.CaptureImage();

			ShowPatientWindow();
			// Each step shows its window modally and then reads the chosen result. Next prepares
			// the following step's view model and shows that window, Back resets the previous
			// step's view model and shows its window again, and any other result ends the wizard.
			void ShowPatientWindow()
			{
				DialogHelper.ShowAsDialog(new DicomExportPatientWindow(), datacontext.WizardPatient);

				if (datacontext.WizardPatient.SelectedExportDialogResult == ExportDialogResult.Next)
				{
					datacontext.UpdateSeriesViewModel();
					ShowSeriesWindow();
				}
			}

			void ShowSeriesWindow()
			{
				var result = new DicomExportSeriesWindow { DataContext = datacontext.WizardSeries, Owner = Application.Current.MainWindow };
				result.ShowDialog();

				if (datacontext.WizardSeries.SelectedExportDialogResult == ExportDialogResult.Next)
				{
					datacontext.UpdateImageViewModel();
					ShowImageWindow();
				}
				else if (datacontext.WizardSeries.SelectedExportDialogResult == ExportDialogResult.Back)
				{
					datacontext.ResetPatientViewModel();
					ShowPatientWindow();
				}
			}

			void ShowImageWindow()
			{
				var result = new DicomExportImageWindow { DataContext = datacontext.WizardImage, Owner = Application.Current.MainWindow };
				result.ShowDialog();

				if (datacontext.WizardImage.SelectedExportDialogResult == ExportDialogResult.Next)
				{
					datacontext.UpdateSendingViewModel();
					ShowSendingWindow();
				}
				else if (datacontext.WizardImage.SelectedExportDialogResult == ExportDialogResult.Back)
				{
					datacontext.ResetSeriesViewModel();
					ShowSeriesWindow();
				}
			}

			// Final step: no result is read, so the wizard ends when this window closes.
			void ShowSendingWindow()
			{
				var result = new DicomExportSendingWindow { DataContext = datacontext.WizardSending, Owner = Application.Current.MainWindow };
				result.ShowDialog();
			}
		}
	}
}
