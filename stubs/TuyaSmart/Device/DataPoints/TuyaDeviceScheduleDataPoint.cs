// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a socket's timer
// schedule data point. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A socket's timers. Its value is the Base64 of its entries, each written by
    /// ScheduleEntry.ToBinaryString; the code "cycleTime" holds CycleEntry records, any other code
    /// ScheduleEntry records. It takes "{+}" and Base64 to add entries (an entry already there is
    /// not added twice, and no more than GetMaximumSchedules are kept), "{-}" and Base64 to remove
    /// the entries equal to those, plain Base64 to replace them all, and empty text or a number
    /// (the "Clear Schedules" control) to clear them. It is a text data point so that the
    /// plug-in's schedule actions, which check MaxLength, can send to it ("maxLength", default
    /// 1024).
    /// </summary>
    public class TuyaDeviceScheduleDataPoint : TuyaDeviceStringDataPoint
    {
        private const string AddPrefix = "{+}";
        private const string RemovePrefix = "{-}";

        internal TuyaDeviceScheduleDataPoint(JObject definition)
            : base(definition, TuyaDeviceDataPointTypeEnum.Schedule, 1024)
        {
        }

        /// <summary>
        /// The entries, or null when there are none.
        /// </summary>
        public ScheduleEntry[] Schedule
        {
            get
            {
                ScheduleEntry[] entries = Decode(CurrentValue as string ?? string.Empty);
                return entries == null || entries.Length == 0 ? null : entries;
            }
        }

        public static int GetMaximumSchedules(string code)
        {
            switch (code)
            {
                case "normalTime":
                case "randomTime":
                    return 42;
                case "cycleTime":
                    return 25;
                default:
                    return 0;
            }
        }

        internal override bool TryConvert(object value, out object converted)
        {
            converted = null;
            if (TryGetNumber(value, out _))
            {
                converted = string.Empty;
                return true;
            }
            if (!(value is string text))
            {
                return false;
            }

            List<ScheduleEntry> entries = new List<ScheduleEntry>(Decode(CurrentValue as string ?? string.Empty) ?? new ScheduleEntry[0]);
            if (text.StartsWith(AddPrefix, StringComparison.Ordinal))
            {
                ScheduleEntry[] added = Decode(text.Substring(AddPrefix.Length));
                if (added == null)
                {
                    return false;
                }
                int maximum = GetMaximumSchedules(Code) > 0 ? GetMaximumSchedules(Code) : int.MaxValue;
                foreach (ScheduleEntry entry in added)
                {
                    if (entries.Count < maximum && !entries.Any(existing => SameEntry(existing, entry)))
                    {
                        entries.Add(entry);
                    }
                }
            }
            else if (text.StartsWith(RemovePrefix, StringComparison.Ordinal))
            {
                ScheduleEntry[] removed = Decode(text.Substring(RemovePrefix.Length));
                if (removed == null)
                {
                    return false;
                }
                entries.RemoveAll(existing => removed.Any(entry => SameEntry(existing, entry)));
            }
            else
            {
                ScheduleEntry[] replaced = Decode(text);
                if (replaced == null)
                {
                    return false;
                }
                entries = new List<ScheduleEntry>(replaced);
            }

            converted = Convert.ToBase64String(ToBytes(entries));
            return true;
        }

        private static byte[] ToBytes(IEnumerable<ScheduleEntry> entries)
        {
            MemoryStream stream = new MemoryStream();
            foreach (ScheduleEntry entry in entries)
            {
                entry.ToBinaryString(stream);
            }
            return stream.ToArray();
        }

        private static bool SameEntry(ScheduleEntry first, ScheduleEntry second)
        {
            return ToBytes(new[] { first }).SequenceEqual(ToBytes(new[] { second }));
        }

        /// <summary>
        /// The entries in Base64 text, or null when it is not Base64 of whole records.
        /// </summary>
        private ScheduleEntry[] Decode(string base64)
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                return null;
            }

            bool cycle = Code == "cycleTime";
            int size = cycle ? CycleEntry.RecordSize : ScheduleEntry.RecordSize;
            if (data.Length % size != 0)
            {
                return null;
            }

            ScheduleEntry[] entries = new ScheduleEntry[data.Length / size];
            for (int i = 0; i < entries.Length; i++)
            {
                int offset = i * size;
                ScheduleEntry entry = cycle ? new CycleEntry() : new ScheduleEntry();
                entry.SwitchNumber = data[offset];
                entry.Days = (ScheduleDays)data[offset + 1];
                entry.StartTime = new HourMinute(data[offset + 2], data[offset + 3]);
                entry.EndTime = new HourMinute(data[offset + 4], data[offset + 5]);
                if (entry is CycleEntry cycleEntry)
                {
                    cycleEntry.OpenTime = new HourMinute(data[offset + 6], data[offset + 7]);
                    cycleEntry.OffTime = new HourMinute(data[offset + 8], data[offset + 9]);
                }
                entries[i] = entry;
            }
            return entries;
        }
    }
}
