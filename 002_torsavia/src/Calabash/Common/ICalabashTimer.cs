/*
 * Contract for a timer: Interval sets the period, Start and Stop control it, and each Tick handler
 * receives a CancellationToken.
 */
using System;
using System.Threading;

namespace Calabash.Common
{
    public interface ICalabashTimer
    {
        TimeSpan Interval { get; set; }

        event EventHandler<CancellationToken> Tick;
        void Start();
        void Stop();
    }
}
