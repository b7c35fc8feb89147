/*
 * Forwards the host's measurement results to viewers, rescaled to the broadcast frame size. Attach
 * stores the connection and subscribes to completed and cleared measurement events. The latest
 * result is kept so BroadcastStream can also include it in the state sent to newly joined viewers.
 * Detach drops the connection and both subscriptions.
 */
using System.Linq;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Tools;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using System;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class MeasurementsSender
    {
        private readonly SlideViewController _slideViewController;
        private HubConnection _connection;
        private IDisposable _measurementCompletedSub;
        private IDisposable _measurementClearedSub;

        /// <summary>
        /// Null while no measurement is active, in which case GetLastMeasurement returns null.
        /// </summary>
        private MeasurementResult _lastMeasurement;

        public MeasurementsSender(SlideViewController slideViewController)
        {
            _slideViewController = slideViewController;
        }

        public void Attach(HubConnection connection)
        {
            _connection = connection;
            _measurementCompletedSub = EventBus.Instance.MeasurementCompleted.Subscribe(OnMeasurementCompleted);
            _measurementClearedSub = EventBus.Instance.MeasurementCleared.Subscribe((_) => OnMeasurementCleared());
        }

        private void OnMeasurementCleared()
        {
            _lastMeasurement = null;
            _connection.SendAsync("clearMeasurement");
        }

        private void OnMeasurementCompleted(MeasurementResult res)
        {
            _lastMeasurement = res;

            var measurement = GetLastMeasurement();
            // Sent as serialized JSON text, not as an object.
            _connection.SendIfConnected("newMeasurement", measurement.ToString());
        }

        public JObject GetLastMeasurement()
        {
            if (_lastMeasurement == null)
                return null;

            var viewSize = _slideViewController.GetSlideViewSize();

            // Scale from the on-screen view to the broadcast frame (at most 1280x720, the size of
            // the last current state sent), computed per axis.
            var widthRatio = (double) BroadcastStream.Width / viewSize.Width;
            var heightRatio = (double) BroadcastStream.Height / viewSize.Height;

            // The larger ratio is applied to both axes. Example: a 640x480 view gives 2.0 and 1.5,
            // so every point is multiplied by 2.0.
            var ratio = Math.Max(widthRatio, heightRatio);

            // Viewers receive type, label and an array of {x, y} with double coordinates.
            return JObject.FromObject(new
            {
                type = _lastMeasurement.Type,
                label = _lastMeasurement.Label,
                points = _lastMeasurement.Points
                    .Select(p =>
                    {
                        var x = p.X * ratio;
                        var y = p.Y * ratio;

                        return new
                        {
                            x,
                            y
                        };
                    })
                    .ToArray()
            });
        }

        public void Detach()
        {
            _connection = null;
            // Null-conditional, so calling Detach before Attach does no harm.
            _measurementCompletedSub?.Dispose();
            _measurementClearedSub?.Dispose();
        }
    }
}
