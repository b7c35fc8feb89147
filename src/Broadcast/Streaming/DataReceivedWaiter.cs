/*
 * Turns acknowledgement round-trip times into the delay between sends. Adjust decodes a timestamp,
 * measures its age and records it in a bounded queue. The delay then becomes the largest queued
 * value, unless both the current delay and the new sample are at or below the floor, in which case
 * the floor is kept. Delay sleeps for that interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiveView.Logic.CrossCutting.Events;
using MiscUtil.Conversion;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class DataReceivedWaiter
    {
        private readonly int _queueCapacity;
        private readonly int _maxIntervalMs;
        private readonly int _minIntervalMs;
        private readonly Action<int> _onAdjusted;
        private readonly int _initialIntervalMs;
        private int _intervalMs;
        /// <summary>
        /// The most recent round-trips, oldest first, at most _queueCapacity of them.
        /// </summary>
        private readonly Queue<int> _intervals;
        private bool _adjusted;

        public DataReceivedWaiter(int queueCapacity, int maxIntervalMs, int initialIntervalMs, int minIntervalMs, Action<int> onAdjusted = null)
        {
            _queueCapacity = queueCapacity;
            _maxIntervalMs = maxIntervalMs;
            _minIntervalMs = minIntervalMs;
            _initialIntervalMs = initialIntervalMs;
            _onAdjusted = onAdjusted;
            _intervals = new Queue<int>();
            _intervalMs = _initialIntervalMs;
            _adjusted = true;
        }

        public void Clear()
        {
            _intervals.Clear();
            _intervalMs = _initialIntervalMs;
            _adjusted = true;
        }

        public DataReceivedResult Adjust(byte[] unixTime)
        {
            // Reads a little-endian Int32 of Unix seconds at offset 0. Because the stamp is
            // truncated to whole seconds, a measured age can exceed the true round-trip by up to a
            // second.
            var dt = DateTimeOffset.FromUnixTimeSeconds(EndianBitConverter.Little.ToInt32(unixTime, 0));
            var time = DateTimeOffset.UtcNow - dt;
            return AdjustInterval(time);
        }

        private DataReceivedResult AdjustInterval(TimeSpan time)
        {
            // Dequeueing before enqueueing keeps the count at _queueCapacity or below.
            if (_intervals.Count == _queueCapacity)
                _intervals.Dequeue();

            var intervalMs = (int) time.TotalMilliseconds;
            _intervals.Enqueue(intervalMs);

            // Example with a 500 ms floor: at 500, a 300 ms sample keeps 500. A 1200 ms sample
            // makes the delay 1200, and it stays 1200 until that sample has aged out of the queue.
            if (_intervalMs <= _minIntervalMs && intervalMs <= _minIntervalMs)
                _intervalMs = _minIntervalMs;
            else
                _intervalMs = _intervals.Max();
            
            // Above the maximum, the callback is skipped and TooSlow returned, but the large delay
            // is still stored.
            if (_intervalMs > _maxIntervalMs)
                return DataReceivedResult.TooSlow;

            _onAdjusted?.Invoke(_intervalMs);
            _adjusted = true;
            return DataReceivedResult.Succeed;
        }

        public async Task<DataReceivedResult> Delay(CancellationToken cancellationToken)
        {
            _adjusted = false;

            // When the token is cancelled, Task.Delay throws TaskCanceledException instead of
            // returning.
            await Task.Delay(_intervalMs, cancellationToken);
            return DataReceivedResult.Succeed;
        }
    }
}
