/*
 * Tests that automatic reconnection retries every second and gives up once 10 s have passed.
 */
using System;
using LiveView.Logic.Broadcast.Streaming;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace LiveView.Tests.Broadcast
{
    public class HubConnectionRetryPolicyTests
    {
        /// <summary>
        /// At 9.9 s the policy still returns one second; from exactly 10 s on it returns null,
        /// which tells the SignalR client to stop reconnecting.
        /// </summary>
        [Theory]
        [InlineData(0.0, 1.0)]
        [InlineData(9.9, 1.0)]
        [InlineData(10.0, null)]
        [InlineData(30.0, null)]
        public void NextRetryDelay_StopsAfterTenSeconds(double elapsedSeconds, double? expectedDelaySeconds)
        {
            // Only ElapsedTime is set, so the result depends on elapsed time alone.
            var context = new RetryContext { ElapsedTime = TimeSpan.FromSeconds(elapsedSeconds) };

            var delay = new HubConnectionRetryPolicy().NextRetryDelay(context);

            Assert.Equal(expectedDelaySeconds, delay?.TotalSeconds);
        }
    }
}
