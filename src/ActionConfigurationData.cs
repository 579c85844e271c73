/*
 * Holds the settings of one event action: a set of device references, a set of tags that ignores
 * case, and a virtual Code string that subclasses give meaning to. GetActionConfigurationData
 * picks the concrete subclass from the action number. It first tries to deserialize the stored
 * DataIn and otherwise builds a default for that action. IsValid needs at least one device or tag,
 * and subclasses add their own checks on top.
 */
using HomeSeerAPI;
using HomeSeerShared;
using Scheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using TuyaSmart.Device.DataPoints;

namespace HSPI_RendarenTuya
{
	[Serializable]
	public class ActionConfigurationData
    {
		#region private fields
		internal ISet<int> Devices;
		internal ISet<string> Tags;
		internal virtual string Code { get; set; }
		#endregion

		#region Constructors
		public ActionConfigurationData
			(HomeSeerSharedPluginBase plugin,
			IPlugInAPI.strTrigActInfo trigInfo)
		{
			Devices = new HashSet<int>();
			// Tags compare without case, so "Kitchen" and "kitchen" are stored as one tag.
			Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
		#endregion

		#region Data functions
			public static ActionConfigurationData GetActionConfigurationData
			(IPlugInAPI.strTrigActInfo trigInfo,
			HomeSeerSharedPluginBase plugin)
		{
			ActionConfigurationData actCfgData = null;

			// Deserialization is tried only when stored data exists, and only for the action
			// numbers listed below.
			if (trigInfo.DataIn != null)
			{
				switch (trigInfo.TANumber)
				{
					case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
						actCfgData = Utilities.Deserialize<RgbFlashActionConfigurationData>(plugin, trigInfo.DataIn, false);
						break;
					case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
					case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
					case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
					case (int)TuyaUi.ACTION_NUMBER.Socket_Save_Schedule:
						actCfgData = Utilities.Deserialize<SocketTimeActionConfigurationData>(plugin, trigInfo.DataIn, false);
						break;
					default:
						break;
				}
			}

			// Falls back to a default when nothing was stored, the action number is not listed
			// above, or deserialization gave null.
			if (actCfgData == null)
			{
				//Build a default action based on the corresponding control type
				switch (trigInfo.TANumber)
				{
					case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
						actCfgData = new RgbFlashActionConfigurationData(plugin, trigInfo);
						break;
					case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
					case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
					case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
					case (int)TuyaUi.ACTION_NUMBER.Socket_Save_Schedule:
						// The schedule type is the first entry of SCHEDULE_TYPE ("normalTime").
						// Subtracting one from the action number gives the action kind: Add
						// Schedule Entry (2) gives Add (1), Remove (3) gives Remove (2), and Clear
						// (4) gives Clear (3).
						actCfgData = new SocketTimeActionConfigurationData(plugin, trigInfo, TuyaUi.SCHEDULE_TYPE.Get((int)TuyaUi.SOCKET_SCHEDULE_TYPE.NormalTime),
							(ScheduleActionType)(trigInfo.TANumber - 1));
						break;
					default:
						break;
				}
			}

			// An action number outside both switches gives null.
			return actCfgData;
		}

		public static bool EventConfigurationReferencesDevice(IPlugInAPI.strTrigActInfo actInfo, int dvRef)
		{
			// Runs the same lookup with no plugin and checks only the device set, not the tags.
			var data = GetActionConfigurationData(actInfo, null);

			return data.Devices.Contains(dvRef);
		}
		#endregion

		public virtual bool IsValid
		{
			get
			{
				if(Devices.Count == 0 && Tags.Count == 0)
					return false;

				return true;
			}
		}

		internal static int ACTION_COUNT = 4; //Number of types of actions
	}
}
