/*
 * Runs one broadcast session over a SignalR hub. It connects, joins the session, starts the frame
 * loop, attaches the pointer and measurement helpers, and tears all of it down through a single
 * Stop. Start builds the connection with handlers for viewer pointers, frame acknowledgements and
 * newly joined viewers, then joins and sends the current state. The frame loop runs on the thread
 * pool until the shared cancellation source is cancelled. Both the loop and the acknowledgement
 * handler stop the broadcast when FrameSender reports TooSlow. Stop returns at once when the
 * source is null or cancelled, and it takes the source under a lock, so repeated or concurrent
 * stop requests run the teardown once.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using LiveView.Infrastructure;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Logging;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Tools;
using log4net;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class BroadcastStream
    {
        public const int MaxWidth = 1280;
        public const int MaxHeight = 720;

        private const string StoppedByError = "Broadcasting has been stopped due to an error.";
        private const string StoppedByBrokenConnection = "Broadcasting has been stopped due to broken connection.";
        private const string StoppedByCameraDisconnected = "Broadcasting has been stopped.";
        private const string StoppedByCameraConnectionLost = "Broadcasting has been stopped due to disconnected camera.";
        private const string StoppedByTooSlow = "Broadcasting has been stopped due to slow internet connection.";

        /// <summary>
        /// Size of the frame last sent as current state. It starts at the maximum and is updated on
        /// every state broadcast.
        /// </summary>
        public static int Width = MaxWidth;
        public static int Height = MaxHeight;

        private readonly HostPointerController _hostPointerController;

        private readonly ClientPointerDrawer _clientPointerDrawer;
        private readonly ClientPointerReceiver _clientPointerReceiver;
        private readonly FrameSender _frameSender;
        private readonly MeasurementsSender _measurementsSender;
        private readonly HostPointerSender _hostPointerSender;
        private readonly SlideViewController _slideViewController;


        private readonly ILog _log;

        /// <summary>
        /// Shared by the frame loop and every send. It is replaced on reconnect and set to null by
        /// Stop, which is how Stop recognises it has already run.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly object _stopLock = new object();
        private HubConnection _connection;
        private string _currentSessionId;
        private DateTime? _startedAt;

        public string HubConnection { get; }

        public BroadcastStream(SlideViewController slideViewController, string hubConnection)
        {
            HubConnection = hubConnection;

            _clientPointerDrawer = new ClientPointerDrawer(slideViewController);
            _clientPointerReceiver = new ClientPointerReceiver(_clientPointerDrawer);
            _frameSender = new FrameSender(slideViewController);
            _measurementsSender = new MeasurementsSender(slideViewController);
            _hostPointerSender = new HostPointerSender(slideViewController.GetSlideViewSize);
            _hostPointerController = new HostPointerController();

            _slideViewController = slideViewController;

            EventBus.Instance.AppClosingRequested.Subscribe(OnAppClosingRequested);
            _log = LogManager.GetLogger("BroadcastStream");
        }

        public async Task Start(string sessionId)
        {
            try
            {
                _currentSessionId = sessionId;
                _cts = new CancellationTokenSource();
                ConfigureConnection();

                // ConfigureAwait(false) lets the rest of Start continue on a pool thread.
                await _connection.StartAsync(_cts.Token).ConfigureAwait(false);

                // Joins and sends the current state before any frame is sent.
                JoinSession();

                _frameSender.Attach(_connection);
                // The loop runs on a pool thread so Start does not wait for it. Its exceptions are
                // caught inside StartImageSending.
                ThreadPool.QueueUserWorkItem(async x => await StartImageSending());

                _clientPointerDrawer.Attach();
                _measurementsSender.Attach(_connection);
                _hostPointerSender.Attach(_connection);
                _hostPointerController.Attach();

                _startedAt = DateTime.UtcNow;
                EventBus.Instance.BroadcastingStarted.OnNext(Unit.Default);
                StructuredLog.BroadcastingStarted();
            }
            catch (Exception e)
            {
                _log.Error("faild to start broadcasting", e);
                // Any start failure goes through Stop with the generic error message shown to the
                // user.
                Stop(StoppedByError);
            }
        }

        private async Task StartImageSending()
        {
            try
            {
                // _cts is read afresh each turn, so after a reconnect the loop uses the
                // replacement source. On cancellation the delay throws, and the catch calls Stop,
                // which returns at once.
                while (!_cts.IsCancellationRequested)
                {
                    var result = await _frameSender.SendImage(_cts.Token);

                    // Stop cancels the source, so the next turn ends the loop.
                    if (result == DataReceivedResult.TooSlow)
                        Stop(StoppedByTooSlow);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                Stop(StoppedByError);
            }
        }

        private void ConfigureConnection()
        {
            _connection = CreateConnection();
            // Only a close that carries an error stops the broadcast, with the broken-connection
            // message.
            _connection.Closed += error => Task.Run(() =>
            {
                _log.Info("BroadcastStream connection closed");

                if (error != null)
                    OnSocketError(error.Message, error.ToString());
            });

            _connection.On<string>("broadcastClientPointers", data =>
            {
                _clientPointerReceiver.OnBroadcastClientPointer(data);
            });

            // A viewer's acknowledgement carries back the 4-byte timestamp. A round-trip over the
            // waiter's maximum stops the broadcast.
            _connection.On<byte[]>("newImageReceived", async data =>
            {
                var result = _frameSender.OnImageReceived(data);

                if (result == DataReceivedResult.TooSlow)
                    Stop(StoppedByTooSlow);
            });

            // A newly joined viewer gets the current frame and measurement, tagged with its client
            // id.
            _connection.On<string>("newClientJoined", BroadcastCurrentState);
        }

        private void BroadcastCurrentState(string clientId)
        {
            // Unlike SendImage, this bypasses the change detector, so the current frame is always
            // included.
            var imageBytes = _slideViewController.GetLastFrameAsBytes(MaxWidth, MaxHeight, 70, "BroadcastCurrentState");

            Width = imageBytes.Width;
            Height = imageBytes.Height;

            var state = new JObject
            {
                ["measurement"] = _measurementsSender.GetLastMeasurement(),
                ["imageWidth"] = imageBytes.Width,
                ["imageHeight"] = imageBytes.Height,
                ["image"] = imageBytes.Value
            };

            // After joining or reconnecting the id is null, and the state carries no clientId
            // field.
            if (clientId != null)
                state["clientId"] = clientId;

            _connection.SendIfConnected("currentState", state.ToString(), _cts.Token);
        }

        private HubConnection CreateConnection()
        {
            var signalR = new AzureSignalR(HubConnection);
            Uri clientHubUrl = signalR.GetClientHubUrl("BroadcastHub");

            var connection = new HubConnectionBuilder()
                .WithUrl(
                    clientHubUrl,
                    options =>
                    {
                        // The provider is called by the client when it connects, so each reconnect
                        // gets a freshly generated token.
                        options.AccessTokenProvider = () => Task.FromResult(signalR.GenerateAccessToken("BroadcastHub"));
                        options.CloseTimeout = TimeSpan.FromSeconds(2);
                    })
                .WithAutomaticReconnect(new HubConnectionRetryPolicy())
                .Build();

            //if reconnecting is going to fail, this timeout should be a bit more than reconnect interval
            //otherwise, interval could have to be longer because we should wait this timeout on every broken connection
            //(for example, every frame in previous implementation)
            connection.HandshakeTimeout = TimeSpan.FromSeconds(5); 

            connection.KeepAliveInterval = TimeSpan.FromSeconds(10); //  default - 15
            connection.ServerTimeout = TimeSpan.FromSeconds(5); //default - 30

            // After an automatic reconnect, the cancellation source is swapped for a new one and
            // the old one disposed. The session is then joined again and the current state resent.
            connection.Reconnected += _ => Task.Run(() =>
            {
                var oldCts = this._cts;
                this._cts = new CancellationTokenSource();
                oldCts.Dispose();
                JoinSession();
            });

            return connection;
        }

        /// <summary>
        /// Runs synchronously. The join send blocks for up to five seconds, then the current state
        /// goes out without a client id.
        /// </summary>
        private void JoinSession()
        {
            _log.Info("BroadcastStream will join channel " + _currentSessionId);
            _connection.SendIfConnected("join", _currentSessionId, _cts.Token);
            BroadcastCurrentState(null);
        }

        private void OnSocketError(string eventName, string details = null)
        {
            _log.Error($"Socket error: '{eventName}', details: '{details}'");
            Stop(StoppedByBrokenConnection);
        }

        public void StopByCameraDisconnected()
        {
            Stop(StoppedByCameraDisconnected);
        }

        public void StopByCameraConnectionLost()
        {
            Stop(StoppedByCameraConnectionLost);
        }

        public void StopByUserAction()
        {
            Stop(null); //no message for user
        }


        /// <summary>
        /// Order matters. The counters are read before FrameSender.Detach zeroes them, and the
        /// helpers detach before the stop message is sent. Cancelling makes the frame loop's delay
        /// throw, and the connection is disposed without awaiting.
        /// </summary>
        private void Stop(string reason = null)
        {
            CancellationTokenSource cts;
            lock (_stopLock)
            {
                cts = _cts;
                if (cts == null || cts.IsCancellationRequested)
                    return;
                _cts = null;
            }

            var sentFramesCount = _frameSender.SentFramesCount;
            var sentFramesBytes = _frameSender.SentFramesBytes;

            _frameSender.Detach();
            _clientPointerDrawer.Detach();
            _measurementsSender.Detach();
            _hostPointerSender.Detach();
            _hostPointerController.Detach();

            // Sent while the connection may still be open and before cancellation, without a
            // token.
            _connection?.SendIfConnected("stop", _currentSessionId);

            cts.Cancel();

            _connection?.DisposeAsync().ConfigureAwait(false);
            _connection = null;

            EventBus.Instance.BroadcastingStopped.OnNext(Unit.Default);

            // A broadcast that never reached _startedAt logs a zero duration.
            StructuredLog.BroadcastingStopped(_startedAt == null ? TimeSpan.Zero : DateTime.UtcNow - _startedAt.Value,
                sentFramesCount, sentFramesBytes);

            _startedAt = null;

            // A user stop and app closing pass null, so no notification is shown.
            if (!string.IsNullOrEmpty(reason)) //if need to show bad event reason
                MessageWindow.ShowAsNotification("Broadcasting", reason);
        } //end Stop

        public void OnAppClosingRequested(Unit arg)
        {
            Stop(null);
        }
    }
}
