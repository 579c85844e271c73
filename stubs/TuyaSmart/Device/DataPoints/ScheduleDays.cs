// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the days a timer
// runs on. Written from what the plug-in calls; not Tuya's own code.
using System;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// The week days a schedule entry repeats on; none (OneTime) means it runs once.
    /// </summary>
    [Flags]
    public enum ScheduleDays : byte
    {
        OneTime = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }
}
