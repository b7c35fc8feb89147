/*
 * Sends the host's pointer position and drawn points over a SignalR connection, converting host
 * view pixels to broadcast-stream coordinates with one ratio. Pointer moves are thinned to at most
 * one per 100 ms, and drawn sets are batched. Both are handled on new threads rather than the UI
 * thread. Attach stores the connection before subscribing, and Detach clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LiveView.Logic.CrossCutting.Events;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class HostPointerSender
    {
        /// <summary>
        /// Returns the host view size; it is called on every send, so the ratio follows window
        /// resizes.
        /// </summary>
        private readonly Func<Size> _getSize;

        private HubConnection _connection;

        private IDisposable _broadcastingHostDrewSub;
        private IDisposable _broadcastingHostPointerMovedSub;

        public HostPointerSender(Func<Size> getSize)
        {
            _getSize = getSize;
        }

        public void Attach(HubConnection connection)
        {
            _connection = connection;

            _broadcastingHostPointerMovedSub = EventBus.Instance.BroadcastingHostPointerMoved
                .ObserveOn(NewThreadScheduler.Default)
                .Sample(TimeSpan.FromMilliseconds(100))
                .Subscribe(OnBroadcastingHostPointerMoved);

            _broadcastingHostDrewSub = EventBus.Instance.BroadcastingHostPointDrawn
                .ObserveOn(NewThreadScheduler.Default)
                .Buffer(TimeSpan.FromMilliseconds(500), 25)
                .Where(b => b.Any())
                .Subscribe(OnBroadcastingHostDrew);
        }

        private void OnBroadcastingHostPointerMoved(Point point)
        {
            var ratio = GetRatio();

            var data = new JObject();
            data["x"] = (int)(point.X * ratio);
            data["y"] = (int)(point.Y * ratio);
            _connection?.SendIfConnected("newHostPointer", data.ToString());
        }

        private void OnBroadcastingHostDrew(IList<ClientPointerSet> list)
        {
            var clientId = _connection?.ConnectionId;
            if (clientId == null)
            {
                // ConnectionId is null while not connected or after Detach, so the batch is
                // discarded.
                return;
            }

            // All sets in the batch are flattened into one point list in arrival order.
            var points = list.Aggregate(new List<Timestamped<Point>>(), (agg, next) =>
            {
                agg.AddRange(next.Points);
                return agg;
            });

            // The colour of the first set is used for the whole batch, and alpha is written as a 0
            // to 255 value.
            var clientColor = $"rgba({list[0].Color.R}, {list[0].Color.G}, {list[0].Color.B}, {list[0].Color.A})";

            var ratio = GetRatio();
            var jsonPoints = new JArray(points.Select(t =>
            {
                var jsonPoint = new JObject();
                jsonPoint.Add("x", (int)(t.Value.X * ratio));
                jsonPoint.Add("y", (int)(t.Value.Y * ratio));
                return jsonPoint;
            }).ToArray());

            var data = new JObject();
            data.Add("points", jsonPoints);
            data.Add("clientId", clientId);
            data.Add("clientColor", clientColor);
            _connection?.SendIfConnected("newClientPointers", data.ToString());
        }

        private double GetRatio()
        {
            var hostSize = _getSize.Invoke();
            var wRatio = 1.0 * BroadcastStream.Width / hostSize.Width;
            var hRatio = 1.0 * BroadcastStream.Height / hostSize.Height;
            // Taking the larger ratio inverts the min-based fit in
            // ClientPointerDrawer.TranslateAndDraw. For example, a 1280 by 720 stream and a 640 by
            // 480 view give 2 and 1.5, so 2, and view point (100, 50) is sent as (200, 100).
            return Math.Max(wRatio, hRatio);
        }

        public void Detach()
        {
            _connection = null;
            _broadcastingHostPointerMovedSub?.Dispose();
            _broadcastingHostDrewSub?.Dispose();
        }
    }
}
