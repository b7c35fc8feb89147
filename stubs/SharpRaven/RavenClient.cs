/*
 * Stand-in for SharpRaven's RavenClient, the client of the Sentry error-reporting service. Nothing
 * is sent anywhere: each captured event is written to the log with a new event id, which is
 * returned as the service would return it.
 */
using System;
using log4net;
using SharpRaven.Data;

namespace SharpRaven
{
    public class RavenClient
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RavenClient));
        private readonly string _dsn;

        public RavenClient(string dsn)
        {
            _dsn = dsn;
        }

        public string Capture(SentryEvent @event)
        {
            var id = Guid.NewGuid().ToString("N");
            _logger.Error($"Sentry event {id} (DSN {_dsn}, not sent)", @event.Exception);
            return id;
        }
    }
}
