/*
 * Sends camera frames over a hub connection only when the picture has changed, and paces itself by
 * how quickly viewers acknowledge them. SendImage is called in a loop. It encodes the last frame,
 * runs it through a frame-difference detector, prefixes a 4-byte little-endian Unix-seconds
 * timestamp, sends the result as "newImage", then waits for the interval held by a
 * DataReceivedWaiter. Acknowledgements arriving through OnImageReceived feed that same waiter, so
 * the wait between sends follows the slowest recent round-trip. Attach must run before SendImage
 * because it creates the detector, and a camera-settings event forces the next frame out.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Accord.Vision.Motion;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using MiscUtil.Conversion;
using Microsoft.AspNetCore.SignalR.Client;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class FrameSender
    {
        private readonly SlideViewController _slideViewController;
        private readonly DataReceivedWaiter _imageReceivedWaiter;

        private CustomFrameDifferenceDetector _customFrameDifferenceDetector;

        private HubConnection _connection;
        /// <summary>
        /// Written by the event-bus callback and read and cleared by the sending loop, so it is
        /// volatile.
        /// </summary>
        private volatile bool _cameraSettingsChanged;
        private IDisposable _cameraSettingsChangedSub;

        public ulong SentFramesBytes { get; private set; }
        public uint SentFramesCount { get; private set; }

        public FrameSender(SlideViewController slideViewController)
        {
            _slideViewController = slideViewController;
            // The waiter keeps the last 5 round-trips, reports TooSlow above 5000 ms, starts at
            // 500 ms and floors at 500 ms. Each accepted interval is published on the event bus.
            _imageReceivedWaiter = new DataReceivedWaiter(5, 5000, 500, 500, 
                intervalMs => EventBus.Instance.BroadcastIntervalChanged.OnNext(intervalMs));
        }

        private void OnCameraSettingsChanged(Unit u)
        {
            _cameraSettingsChanged = true;
        }

        public void Attach(HubConnection connection)
        {
            // A new detector on every attach, so no background from an earlier session carries
            // over.
            _customFrameDifferenceDetector = new CustomFrameDifferenceDetector(true);
            _connection = connection;
            // Puts the send interval back to its initial 500 ms for the new connection.
            _imageReceivedWaiter.Clear();
            // Subscribed on every attach, since Detach disposes the subscription.
            _cameraSettingsChangedSub =
                EventBus.Instance.CameraSettingsChanged.Subscribe(OnCameraSettingsChanged);
        }

        public void Detach()
        {
            _connection = null;
            _cameraSettingsChangedSub?.Dispose();

            // Stop reads these counters for its log before calling Detach, which zeroes them.
            SentFramesCount = 0;
            SentFramesBytes = 0;
        }

        public DataReceivedResult OnImageReceived(byte[] data)
        {
            return _imageReceivedWaiter.Adjust(data);
        }

        private bool CameraImageChanged()
        {
            var lastFrame = LastFrameManager.Instance.GetRaw();
            // With no raw frame to compare, the frame is treated as changed and sent.
            if (lastFrame == null)
                return true;

            using (var unmanagedImage = lastFrame.ToAccordUnmanagedImage())
            {
                _customFrameDifferenceDetector.ProcessFrame(unmanagedImage);

                // The threshold is tiny, so almost any pixel difference counts as a change. A
                // pending camera-settings change sends the frame even with no motion.
                var result = _cameraSettingsChanged || _customFrameDifferenceDetector.MotionLevel > 0.000007;

                if (result)
                {
                    // The background moves only when a frame is sent, so slow drift keeps adding
                    // up against the last sent picture until it crosses the threshold.
                    _customFrameDifferenceDetector.SetBackgroundFrame(unmanagedImage);
                    _cameraSettingsChanged = false;
                }

                return result;
            }
        }

        public async Task<DataReceivedResult> SendImage(CancellationToken cancellationToken)
        {
            //method sends image but awaits answer to send the next one, so client defines the rate.

            var imageBytes = _slideViewController.GetLastFrameAsBytes(BroadcastStream.MaxWidth, BroadcastStream.MaxHeight, 70, "SendImage");

            // Cancellation is checked again after detection, since detection takes time and Stop
            // may have run meanwhile.
            if (imageBytes != null && !cancellationToken.IsCancellationRequested && CameraImageChanged() && !cancellationToken.IsCancellationRequested)
            {
                SentFramesCount++;
                SentFramesBytes += (ulong) imageBytes.Value.Length;

                //send with timestamp to avoid out of order images
                int time = (int) DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Whole seconds go into the first 4 bytes, little-endian. The acknowledgement
                // bytes are decoded the same way by DataReceivedWaiter.Adjust to measure the
                // round-trip.
                var timeBytes = EndianBitConverter.Little.GetBytes(time);
                var combinedBytes = new byte[4 + imageBytes.Value.Length];
                Buffer.BlockCopy(timeBytes, 0, combinedBytes, 0, 4);
                Buffer.BlockCopy(imageBytes.Value, 0, combinedBytes, 4, imageBytes.Value.Length);

                _connection?.SendIfConnected("newImage", combinedBytes, cancellationToken);
            }

            // The wait happens even when nothing was sent, so an unchanged picture is re-checked
            // at the current interval. A cancelled token makes this throw.
            return await _imageReceivedWaiter.Delay(cancellationToken);
        }
    }
}
