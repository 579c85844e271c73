using System;

namespace HomeSeerShared.Util
{
    /// <summary>
    /// The system clock in UTC.
    /// </summary>
    public class UtcDateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
