/*
 * Drives the broadcast panel: it keeps a channel id, builds the shareable viewer link and its QR
 * code from that id, and starts or stops the BroadcastStream through a BroadcastWindow dialog.
 * Camera events from EventBus decide whether broadcasting is allowed, and they stop a running
 * broadcast when the camera goes away. The BroadcastingStarted and BroadcastingStopped events set
 * IsBroadcasting.
 * The id is saved in AppSettings, so the same link survives restarts until the user explicitly
 * refreshes it.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using LiveView.Infrastructure;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.IdGeneration;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Broadcast.Streaming;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Properties;
using log4net;

namespace LiveView.Logic.Broadcast
{
    public class BroadcastViewModel : NotificationObject
    {
        private readonly BroadcastStream _broadcastStream;
        private readonly IIdGenerator _idGenerator;
        private readonly string _broadcastingViewerUrl;
        private readonly ILog _log = LogManager.GetLogger("BroadcastViewModel");

        /// <summary>
        /// Set only by camera events: true after CameraConnected, false after a disconnect or a
        /// lost connection. It starts false, so broadcasting stays disabled until a camera
        /// connects.
        /// </summary>
        private bool _canBroadcast;

        public BroadcastViewModel(BroadcastStream broadcastStream, IIdGenerator idGenerator, string broadcastingViewerUrl)
        {
            _broadcastStream = broadcastStream;
            _idGenerator = idGenerator;
            _broadcastingViewerUrl = broadcastingViewerUrl;
            // Must exist before UpdateBroadcastId runs below, because that call regenerates the QR
            // code.
            QrCodeViewModel = new QrCodeViewModel();

            // The stored id is reused so that viewers' links stay valid across restarts; a new id
            // is generated only when none, or an empty one, is stored.
            var broadcastId = AppSettings.Get(instance => instance.BroadcastId);
            if (string.IsNullOrEmpty(broadcastId))
            {
                broadcastId = _idGenerator.GenerateId();
            }
            UpdateBroadcastId(broadcastId);

            BroadcastCommand = new DelegateCommand(OnBroadcast, CanBroadcast);
            RefreshBroadcastIdCommand = new DelegateCommand(OnRefreshBroadcastId, CanRefreshBroadcastId);
            CopyBroadcastingUrlCommand = new DelegateCommand(OnCopyBroadcastingUrl);
            ShareViaEmailCommand = new DelegateCommand(OnShareViaEmail);

            // Only this subscription is marshalled to the dispatcher; its handler raises
            // CanExecuteChanged, which the command bindings react to on the UI thread.
            EventBus.Instance
                .CameraConnected
                .ObserveOnDispatcher()
                .Subscribe(OnCameraConnected);
            EventBus.Instance
                .CameraConnectionLost
                .Subscribe(OnCameraConnectionLost);
            EventBus.Instance
                .CameraDisconnected
                .Subscribe(OnCameraDisconnected);
            EventBus.Instance
                .BroadcastingStarted
                .Subscribe(_ => SetBroadcastingState(true));
            EventBus.Instance
                .BroadcastingStopped
                .Subscribe(_ => SetBroadcastingState(false));
        }

        public bool IsBroadcasting { get; private set; }
        public string BroadcastId { get; private set; }
        public string BroadcastingUrl { get; private set; }
        public QrCodeViewModel QrCodeViewModel { get; }

        public DelegateCommand BroadcastCommand { get; }
        public DelegateCommand RefreshBroadcastIdCommand { get; }
        public DelegateCommand CopyBroadcastingUrlCommand { get; }
        public DelegateCommand ShareViaEmailCommand { get; }

        private bool CanBroadcast()
        {
            return _canBroadcast;
        }

        public void OnBroadcast()
        {
            // The dialog's Start button invokes this callback; the same callback starts the stream
            // when idle and stops it when live.
            new BroadcastWindow(async () =>
            {
                if (!IsBroadcasting)
                {
                    // Start publishes BroadcastingStarted, or BroadcastingStopped when it fails,
                    // and those events set IsBroadcasting.
                    await _broadcastStream.Start(BroadcastId);
                }
                else
                {
                    // IsBroadcasting is not changed here; it changes when the BroadcastingStopped
                    // subscription runs.
                    _broadcastStream.StopByUserAction();
                }
            }).ShowAsDialog(this);
        }

        private void SetBroadcastingState(bool isBroadcasting)
        {
            IsBroadcasting = isBroadcasting;
            OnPropertyChanged(nameof(IsBroadcasting));
            // Refreshing the id is disabled while live, so the link viewers are using cannot
            // change mid-broadcast.
            RefreshBroadcastIdCommand.RaiseCanExecuteChanged();
        }

        private void OnRefreshBroadcastId()
        {
            var dialogResult = MessageWindow.ShowAsYesNo("Broadcast", Resources.Broadcast_RefreshChannelIdMessage);
            // The result is compared with true, so a null result from a dismissed dialog counts as
            // No.
            if (dialogResult == true)
            {
                UpdateBroadcastId(_idGenerator.GenerateId());
            }
        }

        private bool CanRefreshBroadcastId()
        {
            return !IsBroadcasting;
        }

        private void OnCameraConnected(CameraConnectedArg arg)
        {
            _canBroadcast = true;
            BroadcastCommand.RaiseCanExecuteChanged();
        }

        private void OnCameraDisconnected(Unit arg)
        {
            if (IsBroadcasting)
            {
                // Same as OnCameraConnectionLost except for the stop reason given to the stream;
                // the flag is cleared directly here rather than toggled.
                _broadcastStream.StopByCameraDisconnected();
                IsBroadcasting = false;
                OnPropertyChanged(nameof(IsBroadcasting));
                RefreshBroadcastIdCommand.RaiseCanExecuteChanged();
            }

            _canBroadcast = false;
            BroadcastCommand.RaiseCanExecuteChanged();
        }

        private void OnCameraConnectionLost(Unit arg)
        {
            if (IsBroadcasting)
            {
                _broadcastStream.StopByCameraConnectionLost();
                IsBroadcasting = false;
                OnPropertyChanged(nameof(IsBroadcasting));
                RefreshBroadcastIdCommand.RaiseCanExecuteChanged();
            }

            _canBroadcast = false;
            BroadcastCommand.RaiseCanExecuteChanged();
        }

        private void UpdateBroadcastId(string id)
        {
            BroadcastId = id;
            // _broadcastingViewerUrl is a format string that takes the id as argument 0; for
            // example, "view/{0}" with id "abc" gives "view/abc".
            BroadcastingUrl = string.Format(_broadcastingViewerUrl, BroadcastId);
            OnPropertyChanged(nameof(BroadcastId));
            OnPropertyChanged(nameof(BroadcastingUrl));
            QrCodeViewModel.UpdateQrCode(BroadcastingUrl);

            // Saved so that the constructor picks this id up on the next start.
            AppSettings.Set(instance => instance.BroadcastId = id);
        }

        private void OnCopyBroadcastingUrl()
        {
            try
            {
                // Clipboard access can fail, for example when another process holds the clipboard;
                // the failure is logged and shown to the user rather than thrown.
                Clipboard.SetDataObject(BroadcastingUrl);
            }
            catch (Exception exception)
            {
                _log.Error(exception);
                MessageWindow.ShowAsNotification(
                    Resources.UnknownErrorTitle, 
                    Resources.CopyToClipboardFailedText);
            }
        }

        private void OnShareViaEmail()
        {
            try
            {
                const string subject = "Channel link for CytaRen LiveView";
                var message = "I would like to share a Channel link for CytaRen LiveView with you: " + BroadcastingUrl + " ";
                message += Environment.NewLine + "Please click on the link to connect to the Channel.";
                // Any failure to open the mail client is logged and reported in the same way as a
                // clipboard failure.
                DefaultEmailClient.Open(subject, message);
            }
            catch (Exception exception)
            {
                _log.Error(exception);
                MessageWindow.ShowAsNotification(
                    Resources.UnknownErrorTitle, 
                    Resources.ShareViaEmailFailedText);
            }
        }
    }
}
