/*
 * Tests of FrameSender.OnImageReceived: acknowledged round trips set the send interval published on
 * the EventBus, through DataReceivedWaiter, and a round trip over 5 s reports TooSlow.
 */
using System;
using System.Collections.Generic;
using LiveView.Logic.Broadcast.Streaming;
using LiveView.Logic.CrossCutting.Events;
using MiscUtil.Conversion;
using Xunit;

namespace LiveView.Tests.Broadcast
{
    [Collection(BroadcastEventBusCollection.Name)]
    public class FrameSenderTests
    {
        [Fact]
        public void OnImageReceived_IntervalFollowsSlowestOfLastFiveRoundTrips()
        {
            var sender = new FrameSender(null);
            var intervals = new List<int>();
            using (EventBus.Instance.BroadcastIntervalChanged.Subscribe(intervals.Add))
            {
                Assert.Equal(DataReceivedResult.Succeed, sender.OnImageReceived(StampSecondsAgo(3)));
                for (var i = 0; i < 5; i++)
                {
                    sender.OnImageReceived(StampSecondsAgo(0));
                }
            }

            // Stamps are whole seconds, so a round trip reads up to a second long.
            Assert.Equal(6, intervals.Count);
            Assert.All(intervals.GetRange(0, 5), ms => Assert.InRange(ms, 3000, 3999));
            Assert.True(intervals[5] < 1000);
        }

        [Fact]
        public void OnImageReceived_RoundTripOverFiveSeconds_IsTooSlow()
        {
            var sender = new FrameSender(null);
            var intervals = new List<int>();
            using (EventBus.Instance.BroadcastIntervalChanged.Subscribe(intervals.Add))
            {
                Assert.Equal(DataReceivedResult.TooSlow, sender.OnImageReceived(StampSecondsAgo(6)));
            }

            Assert.Empty(intervals);
        }

        private static byte[] StampSecondsAgo(int seconds)
        {
            return EndianBitConverter.Little.GetBytes((int) DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds);
        }
    }
}
