/*
 * Holds a flash-scene action for RGB lights: a scene code, a delay byte, a mode byte and six
 * colours. ToString turns them into a hex string that starts with "ffff". RgbCount uses the scene
 * code to decide how many of the colours go into that string.
 */
using System;
using System.Linq;
using System.Text;
using Scheduler;
using HomeSeerAPI;
using HomeSeerShared;
using Newtonsoft.Json;

namespace HSPI_RendarenTuya
{
	[Serializable]
	public class RgbFlashActionConfigurationData : ActionConfigurationData
	{
		#region Properties
		public int RgbCount
		{
			get
			{
				// Scenes 1 and 3 send one colour and scenes 2 and 4 send six; any other code falls
				// back to one.
				switch (Code)
				{
					case "flash_scene_1":
					case "flash_scene_3":
						return 1;
					case "flash_scene_2":
					case "flash_scene_4":
						return 6;
				}
				return 1;
			}
		}

		internal byte Delay { get; set; }
		internal byte Mode { get; set; }
		internal int[] Rgbs { get; set; }
		internal const string FLASH_HEADER = "ffff";
		#endregion

		public RgbFlashActionConfigurationData(HomeSeerSharedPluginBase plugin, IPlugInAPI.strTrigActInfo trigInfo)
			: base(plugin, trigInfo)
		{
			Code = "flash_scene_1";
			Delay = 50;
			Mode = (byte)TuyaUi.FLASH_SCENE_MODE_TYPE.Off_on;
			Rgbs = new int[6] { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0x00FFFF, 0xFFFFFF };
		}

		public override bool IsValid
		{
			get
			{
				if (!base.IsValid)
					return false;
				// Mode must be one of the four FLASH_SCENE_MODE_TYPE values, 1 to 4.
				if (Mode < 1 || Mode > 4)
					return false;
				// Valid only if at least one colour is non-zero.
				for (int x=0;x<Rgbs.Length;x++)
				{
					if (Rgbs[x] != 0)
						return true;
				}
				return false;
			}
		}

		public override string ToString()
		{
			StringBuilder str = new StringBuilder();
			str.Append(FLASH_HEADER);
			// With the defaults (Delay 50, Mode 1, scene 1) the result is "ffff" + "32" + "01" +
			// "ff0000" = "ffff3201ff0000".
			str.AppendFormat("{0:x2}",Delay);
			str.AppendFormat("{0:x2}", Mode);

			for( int x=0; x < RgbCount; x++)
			{
				// Each colour int is split into red, green and blue bytes by shifting 16, 8 and 0
				// bits; the byte cast drops any higher bits.
				str.AppendFormat("{0:x2}", (byte)(Rgbs[x] >>16));
				str.AppendFormat("{0:x2}", (byte)(Rgbs[x] >> 8));
				str.AppendFormat("{0:x2}", (byte)Rgbs[x]);
			}
			return str.ToString();
		}
	}
}
