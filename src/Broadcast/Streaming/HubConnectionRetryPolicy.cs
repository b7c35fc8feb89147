/*
 * During automatic reconnect, retries every second while under ten seconds have passed. After that
 * it returns null, which ends reconnecting and lets the connection close.
 */
using System;
using System.Net.Http;
using System.Reactive;
using LiveView.Infrastructure.Logging;
using Microsoft.AspNetCore.SignalR.Client;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class HubConnectionRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            if (retryContext.ElapsedTime < TimeSpan.FromSeconds(10))
                return TimeSpan.FromSeconds(1);

            return null;
        }
    }
}
