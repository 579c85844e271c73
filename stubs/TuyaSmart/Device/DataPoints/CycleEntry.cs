// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): one cycling timer
// of a socket. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.IO;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A timer that, between StartTime and EndTime, turns the switch on for OpenTime and off for
    /// OffTime, over and over.
    /// </summary>
    [Serializable]
    public class CycleEntry : ScheduleEntry
    {
        /// <summary>
        /// The ScheduleEntry bytes, then open hour, open minute, off hour, off minute.
        /// </summary>
        internal new const int RecordSize = ScheduleEntry.RecordSize + 4;

        public CycleEntry()
        {
            OpenTime = new HourMinute();
            OffTime = new HourMinute();
        }

        /// <summary>
        /// Copies the entry; from a plain ScheduleEntry the open and off times are 00:00.
        /// </summary>
        public CycleEntry(ScheduleEntry entry)
            : base(entry)
        {
            CycleEntry cycleEntry = entry as CycleEntry;
            OpenTime = HourMinute.Copy(cycleEntry?.OpenTime);
            OffTime = HourMinute.Copy(cycleEntry?.OffTime);
        }

        public HourMinute OpenTime { get; set; }

        public HourMinute OffTime { get; set; }

        public override bool IsValid
        {
            get { return base.IsValid && OpenTime != null && OpenTime.IsValid && OffTime != null && OffTime.IsValid; }
        }

        public override void ToBinaryString(Stream stream)
        {
            base.ToBinaryString(stream);
            WriteTime(stream, OpenTime);
            WriteTime(stream, OffTime);
        }
    }
}
