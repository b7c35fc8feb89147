/*
 * Stand-in for SharpRaven's SentryEvent: an error event built from an exception.
 */
using System;

namespace SharpRaven.Data
{
    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
