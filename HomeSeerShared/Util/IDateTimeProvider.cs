using System;

namespace HomeSeerShared.Util
{
    /// <summary>
    /// The current time, so that time-dependent code can be given another clock.
    /// </summary>
    public interface IDateTimeProvider
    {
        DateTime UtcNow { get; }
    }
}
