// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): one timer of a
// socket. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.IO;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// One timer: which switch, on which days, on from StartTime to EndTime. A new entry is
    /// switch 1, one time, 00:00 to 00:00.
    /// </summary>
    [Serializable]
    public class ScheduleEntry
    {
        /// <summary>
        /// The bytes ToBinaryString writes: switch, days, start hour, start minute, end hour,
        /// end minute.
        /// </summary>
        internal const int RecordSize = 6;

        public ScheduleEntry()
        {
            SwitchNumber = 1;
            StartTime = new HourMinute();
            EndTime = new HourMinute();
        }

        public ScheduleEntry(ScheduleEntry entry)
        {
            SwitchNumber = entry.SwitchNumber;
            Days = entry.Days;
            StartTime = HourMinute.Copy(entry.StartTime);
            EndTime = HourMinute.Copy(entry.EndTime);
        }

        public byte SwitchNumber { get; set; }

        public ScheduleDays Days { get; set; }

        public HourMinute StartTime { get; set; }

        public HourMinute EndTime { get; set; }

        /// <summary>
        /// A switch from 1, days within the week, and times within a day.
        /// </summary>
        public virtual bool IsValid
        {
            get
            {
                return SwitchNumber >= 1 && (byte)Days < 128 &&
                    StartTime != null && StartTime.IsValid && EndTime != null && EndTime.IsValid;
            }
        }

        /// <summary>
        /// Writes the entry as the device stores it: RecordSize bytes (a missing time is 00:00).
        /// </summary>
        public virtual void ToBinaryString(Stream stream)
        {
            stream.WriteByte(SwitchNumber);
            stream.WriteByte((byte)Days);
            WriteTime(stream, StartTime);
            WriteTime(stream, EndTime);
        }

        internal static void WriteTime(Stream stream, HourMinute time)
        {
            stream.WriteByte((byte)(time?.Hour ?? 0));
            stream.WriteByte((byte)(time?.Minute ?? 0));
        }
    }
}
