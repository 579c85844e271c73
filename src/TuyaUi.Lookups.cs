/*
 * Defines the action, socket schedule type and flash mode numbers used by the action classes. A
 * static constructor builds NameValueCollection lookups for the event drop-downs. Each collection
 * maps display text to the stored value, and the _REVERSED collections map a stored code back to
 * its display text. The static constructor fills them once, before any TuyaUi member is used.
 */
using System;
using System.Collections.Specialized;
using HomeSeerAPI;
using HomeSeerShared;
using Scheduler;
using TuyaSmart.Device.DataPoints;
using Newtonsoft.Json;

namespace HSPI_RendarenTuya
{
	internal partial class TuyaUi : SharedUi
	{
		/// <summary>
		/// GetActionConfigurationData switches on these numbers. Subtracting one from a socket
		/// number gives its ScheduleActionType.
		/// </summary>
		internal enum ACTION_NUMBER
		{
			RGB_Flash = 1,
			Socket_Add_Schedule_Entry = 2,
			Socket_Remove_Schedule_Entry = 3,
			Socket_Clear_Schedule = 4,
			Socket_Save_Schedule = 5,
		}

		/// <summary>
		/// Used as a position in SCHEDULE_TYPE: NormalTime 0 reads the first entry, "normalTime".
		/// </summary>
		internal enum SOCKET_SCHEDULE_TYPE
		{
			NormalTime = 0,
			RandomTime = 1,
			CycleTime = 2,
		}

		/// <summary>
		/// These four values are the only modes RgbFlashActionConfigurationData.IsValid accepts,
		/// and they are written as the mode byte.
		/// </summary>
		internal enum FLASH_SCENE_MODE_TYPE
		{
			Off_on = 1,
			Flash = 2,
			Comp = 3,
			Multi = 4,
		}

		internal static readonly NameValueCollection FLASH_SCENES_INDEX;
		internal static readonly NameValueCollection FLASH_SCENES_INDEX_REVERSED;
		internal static readonly NameValueCollection FLASH_SCENE_RATE;
		internal static readonly NameValueCollection FLASH_SCENE_MODE;
		internal static readonly NameValueCollection SCHEDULE_TYPE;
		internal static readonly NameValueCollection SCHEDULE_TYPE_REVERSED;
		internal static readonly NameValueCollection SCHEDULE_SWITCH_NUMBER;

		///Initialize a bunch of static menu lookups
		static TuyaUi()
		{
			FLASH_SCENES_INDEX = new NameValueCollection();
			// The values are the scene codes that RgbCount switches on.
			FLASH_SCENES_INDEX.Add("Scene #1", "flash_scene_1");
			FLASH_SCENES_INDEX.Add("Scene #2", "flash_scene_2");
			FLASH_SCENES_INDEX.Add("Scene #3", "flash_scene_3");
			FLASH_SCENES_INDEX.Add("Scene #4", "flash_scene_4");

			FLASH_SCENES_INDEX_REVERSED = new NameValueCollection();
			FLASH_SCENES_INDEX_REVERSED.Add("flash_scene_1", "Scene #1");
			FLASH_SCENES_INDEX_REVERSED.Add("flash_scene_2", "Scene #2");
			FLASH_SCENES_INDEX_REVERSED.Add("flash_scene_3", "Scene #3");
			FLASH_SCENES_INDEX_REVERSED.Add("flash_scene_4", "Scene #4");

			//Speed
			FLASH_SCENE_RATE = new NameValueCollection();
			// 256 entries, one per byte value, with the key and value both the decimal number,
			// matching the byte Delay.
			for (int x = 0; x <= 255; x++)
				FLASH_SCENE_RATE.Add(String.Format("{0}", x), x.ToString());

			FLASH_SCENE_MODE = new NameValueCollection();
			FLASH_SCENE_MODE.Add("Dim to off, Turn On, Repeat", ((int)FLASH_SCENE_MODE_TYPE.Off_on).ToString());
			FLASH_SCENE_MODE.Add("Flash Color On then Off, Repeat", ((int)FLASH_SCENE_MODE_TYPE.Flash).ToString());
			FLASH_SCENE_MODE.Add("Flash Color and Complimentary Color", ((int)FLASH_SCENE_MODE_TYPE.Comp).ToString());
			FLASH_SCENE_MODE.Add("Flash Color and Multiple Colors", ((int)FLASH_SCENE_MODE_TYPE.Multi).ToString());

			//Schedule
			SCHEDULE_TYPE = new NameValueCollection();
			// SCHEDULE_TYPE.Get is called with a SOCKET_SCHEDULE_TYPE number, so this order must
			// match the enum order.
			SCHEDULE_TYPE.Add("On/Off Schedule", "normalTime");
			SCHEDULE_TYPE.Add("Random Schedule", "randomTime");
			SCHEDULE_TYPE.Add("On/Off with Cycle", "cycleTime");

			SCHEDULE_TYPE_REVERSED = new NameValueCollection();
			SCHEDULE_TYPE_REVERSED.Add("normalTime", "On/Off Schedule");
			SCHEDULE_TYPE_REVERSED.Add("randomTime", "Random Schedule");
			SCHEDULE_TYPE_REVERSED.Add("cycleTime", "On/Off with Cycle");

			SCHEDULE_SWITCH_NUMBER = new NameValueCollection();
			// Eight entries, from "Switch #1" with value "1" up to "Switch #8" with value "8".
			for (int x = 1; x <= 8; x++)
				SCHEDULE_SWITCH_NUMBER.Add(string.Format("Switch #{0}", x), x.ToString());
		}
	}
}
