/*
 * A source of the current time, so license checks can use a replaceable clock.
 */
using System;

namespace LiveView.License
{
    public interface ITimeProvider
    {
        DateTime GetTime();
    }
}
