/*
 * Gives a blocking send that does nothing on a disconnected connection or a cancelled token, and
 * waits at most five seconds for the hub call to finish.
 */
using System;
using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;

namespace LiveView.Logic.Broadcast.Streaming
{
    public static class HubConnectionExtensions
    {
        private const int SendingTimeoutMs = 5000;

        public static void SendIfConnected(this HubConnection connection, string methodName, object arg, CancellationToken cancellationToken = default)
        {
            if (connection.State != HubConnectionState.Connected || cancellationToken.IsCancellationRequested)
                return;
            
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                try
                {
                    // Wait blocks the calling thread. On timeout the send is cancelled and the
                    // method returns without error.
                    if (!connection.SendAsync(methodName, arg, cts.Token).Wait(SendingTimeoutMs))
                        cts.Cancel(true);
                }
                catch (AggregateException)
                {
                    // Errors are swallowed if the connection dropped during the send, so a send
                    // racing a disconnect does not throw. While still connected, the error is
                    // rethrown.
                    if (connection.State == HubConnectionState.Connected) 
                        throw;
                }
            }
        }
    }
}
