// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a time of day in
// hours and minutes. Written from what the plug-in calls; not Tuya's own code.
using System;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A time of day, or a length of time, in whole hours and minutes. 00:00 when made empty.
    /// </summary>
    [Serializable]
    public class HourMinute
    {
        public HourMinute()
        {
        }

        public HourMinute(TimeSpan time)
        {
            Hour = time.Hours;
            Minute = time.Minutes;
        }

        internal HourMinute(int hour, int minute)
        {
            Hour = hour;
            Minute = minute;
        }

        public int Hour { get; private set; }

        public int Minute { get; private set; }

        public TimeSpan ToTimeSpan()
        {
            return new TimeSpan(Hour, Minute, 0);
        }

        internal bool IsValid
        {
            get { return Hour >= 0 && Hour < 24 && Minute >= 0 && Minute < 60; }
        }

        internal static HourMinute Copy(HourMinute time)
        {
            return time == null ? new HourMinute() : new HourMinute(time.Hour, time.Minute);
        }
    }
}
