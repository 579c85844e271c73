/*
 * Holds a socket schedule action: an action kind (add, remove or clear) and an array of schedule
 * entries sized by the schedule code. Setting Code reallocates the array and copies the compacted
 * old entries into it, converting each to the entry type of the new code. CompactSchedules keeps
 * the non-null entries packed at the front. The Code setter and IsValid rely on this because both
 * stop at the first null. ToDeviceString writes each entry's binary form into one stream and
 * returns it as Base64.
 */
using System;
using System.Linq;
using Scheduler;
using HomeSeerAPI;
using HomeSeerShared;
using System.IO;
using System.CodeDom;
using TuyaSmart.Device.DataPoints;

namespace HSPI_RendarenTuya
{
	[Serializable]
	public enum ScheduleActionType
	{
		Add=1,
		Remove=2,
		Clear=3,
	}

	[Serializable]
	public sealed class SocketTimeActionConfigurationData : ActionConfigurationData
	{
		#region Properties
		internal ScheduleActionType ScheduleActionType { get; private set; }
		internal ScheduleEntry[] Schedule { get; set; }

		internal override string Code {
			set {
				// Setting the same code again leaves the current array untouched.
				if (String.Equals(Code, value))
					return;
				// Compacting first lets the copy loop below stop at the first null without losing
				// later entries.
				CompactSchedules();
				var oldSchedule = Schedule;
				base.Code = value;
				// Normal and random time get 42 plain entries and cycle time gets 25 cycle
				// entries. An unknown code keeps the old array as Schedule.
				switch(Code)
				{
					case "normalTime":
					case "randomTime":
						Schedule = new ScheduleEntry[42];
						break;
					case "cycleTime":
						Schedule = new CycleEntry[25];
						break;
				}
				if (oldSchedule != null)
				{
					// Entries past the new length are dropped: moving 30 normal entries to cycle
					// time keeps only the first 25.
					for (int x=0; x < oldSchedule.Length && x < Schedule.Length; x++)
					{
						if (oldSchedule[x] == null)
							break;
						
						switch(Code)
						{
							case "normalTime":
							case "randomTime":
								Schedule[x] = new ScheduleEntry(oldSchedule[x]);
								break;
							case "cycleTime":
								Schedule[x] = new CycleEntry(oldSchedule[x]);
								break;
						}
					}
				}

			}
		}

		public override bool IsValid
		{
			get
			{
				if (!base.IsValid)
					return false;
				// Clear needs no entries, so it is valid once a device or tag is set.
				if (ScheduleActionType == ScheduleActionType.Clear)
					return true;

				CompactSchedules();
				for (int x=0; x < Schedule.Length; x++)
				{
					if (Schedule[x] == null)
					{
						// Add and remove need at least one entry, and every entry up to the first
						// null must be valid.
						if (x == 0)
							return false;
						break;
					}
					if (!Schedule[x].IsValid)
						return false;
				}
				return true;
			}
		}

		public int GetMaximumSchedules {
			get
			{
				return TuyaDeviceScheduleDataPoint.GetMaximumSchedules(Code);
			}
		}
		#endregion

		#region Constructor
		public SocketTimeActionConfigurationData(HomeSeerSharedPluginBase plugin, IPlugInAPI.strTrigActInfo trigInfo, string code,
			ScheduleActionType scheduleActionType) 
			: base(plugin, trigInfo)
		{
			Code = code;
			ScheduleActionType = scheduleActionType;
		}

		#endregion

		#region Schedule functions
		//Add a new entry if there's room, returning the schedule entry
		public ScheduleEntry AddEntry()
		{
			// The loop is bounded by GetMaximumSchedules for the current code, not by the array
			// length. It returns null when every slot is taken or the code is unknown.
			for (int x=0; x < GetMaximumSchedules; x++)
			{
				if (Schedule[x] == null)
				{
					switch(Code)
					{
						case "normalTime":
						case "randomTime":
							Schedule[x] = new ScheduleEntry();
							break;
						case "cycleTime":
							Schedule[x] = new CycleEntry();
							break;
						default:
							return null;
					}
					return Schedule[x];
				}
			}
			return null;
		}

		public void CompactSchedules()
		{
			if (Schedule == null)
				return;

			// Each empty slot takes the next later non-null entry, so [A, null, B] becomes [A, B,
			// null]. The loop stops once a slot stays empty, because no entries follow it.
			for (int x=0; x<Schedule.Length; x++)
			{
				if (Schedule[x] == null)
				{
					//Find the first occurring entry an move it up
					for (int y = x+1; y<Schedule.Length; y++)
					{
						if (Schedule[y] != null)
						{
							Schedule[x] = Schedule[y];
							Schedule[y] = null;
							break;
						}
					}
				}
				if (Schedule[x] == null)
					break;
			}
		}

		public string ToDeviceString()
		{
			// A clear action sends an empty payload.
			if (ScheduleActionType == ScheduleActionType.Clear)
				return String.Empty;

			MemoryStream stream = new MemoryStream();
			for (int i = 0; i < this.Schedule.Length; i++)
			{
				if (this.Schedule[i] != null)
				{
					this.Schedule[i].ToBinaryString(stream);
				}
			}
			// When no entry wrote anything, an empty string is returned.
			if (stream.Length == 0L)
			{
				return string.Empty;
			}
			return Convert.ToBase64String(stream.ToArray());
		}
		#endregion
	}
}
