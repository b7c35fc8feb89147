/*
 * Tests of the host's hub sends against the running stand-in hub: SendIfConnected reaches a
 * viewer, a frame's acknowledgement feeds FrameSender, and nothing is sent while disconnected.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using LiveView.Logic.Broadcast.Streaming;
using Microsoft.AspNetCore.SignalR.Client;
using MiscUtil.Conversion;
using Xunit;

namespace LiveView.Tests.Broadcast
{
    [Collection(BroadcastEventBusCollection.Name)]
    public class HubConnectionExtensionsTests : IClassFixture<BroadcastHubFixture>
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly BroadcastHubFixture _hub;

        public HubConnectionExtensionsTests(BroadcastHubFixture hub)
        {
            _hub = hub;
        }

        [Fact]
        public async Task SendIfConnected_DeliversToViewer_AndFrameAckFeedsFrameSender()
        {
            var host = _hub.CreateConnection();
            var viewer = _hub.CreateConnection();
            try
            {
                var joined = Expect<string>(host, "newClientJoined");
                var ack = Expect<byte[]>(host, "newImageReceived");
                var pointer = Expect<string>(viewer, "newHostPointer");
                var image = Expect<byte[]>(viewer, "newImage");
                await host.StartAsync();
                await viewer.StartAsync();

                host.SendIfConnected("join", "session-1");
                // An invocation completes only after the hub has handled the host's earlier messages.
                await host.InvokeAsync("clearMeasurement");
                await viewer.InvokeAsync("joinAsViewer", "session-1");
                Assert.Equal(viewer.ConnectionId, await Within(joined));

                host.SendIfConnected("newHostPointer", "{\"x\":10,\"y\":20}");
                Assert.Equal("{\"x\":10,\"y\":20}", await Within(pointer));

                // A frame of realistic size: stamp, then 300 KB standing in for the JPEG.
                var stamp = EndianBitConverter.Little.GetBytes((int) DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var frame = stamp.Concat(Enumerable.Range(0, 300000).Select(i => (byte) i)).ToArray();
                host.SendIfConnected("newImage", frame);

                Assert.Equal(frame, await Within(image));
                var received = await Within(ack);
                Assert.Equal(stamp, received);
                Assert.Equal(DataReceivedResult.Succeed, new FrameSender(null).OnImageReceived(received));
            }
            finally
            {
                await viewer.DisposeAsync();
                await host.DisposeAsync();
            }
        }

        [Fact]
        public void SendIfConnected_ReturnsAtOnceWhenDisconnected()
        {
            var connection = _hub.CreateConnection();
            var watch = Stopwatch.StartNew();

            // SendAsync itself would throw on a connection that is not active.
            connection.SendIfConnected("newImage", new byte[4]);

            // Well under the 5 s a connected send may wait.
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }

        private static Task<T> Expect<T>(HubConnection connection, string method)
        {
            var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.On<T>(method, value => received.TrySetResult(value));
            return received.Task;
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Timeout)));
            return await task;
        }
    }
}
