/*
 * Enumerations shared by the plugin: control kinds counted up from int.MinValue, device connection
 * states, and pair-control use codes.
 */
namespace HSPI_RendarenTuya
{
	internal enum HomeSeerControls
	{
		Unknown = int.MinValue,
		Down = int.MinValue + 1,
		Up = int.MinValue + 2,
		NumericTextEdit = int.MinValue + 3,
	}

	internal enum TuyaDeviceConnectionState
	{
		/// <summary>
		/// Offline is zero and every other connection state is negative.
		/// </summary>
		Offline = 0,
		MQTT = -1,
		TCP = -2,
		Orphaned = -3,
		Removing = -4,
		PluginStopped = -5,
	}

	public enum ePairControlUseLatest
	{
		Not_Specified = 0,
		_On = 1,
		_Off = 2,
		_Dim = 3,
		_On_Alternate = 4,
		_Play = 5,
		_Pause = 6,
		_Stop = 7,
		_Forward = 8,
		_Rewind = 9,
		_Repeat = 10,
		_Shuffle = 11,
		_HeatSetPoint = 12,
		_CoolSetPoint = 13,
		_ThermModeOff = 14,
		_ThermModeHeat = 15,
		_ThermModeCool = 16,
		_ThermModeAuto = 17,
		_DoorLock = 18,
		_DoorUnLock = 19,
		_ThermFanAuto = 20,
		_ThermFanOn = 21,
		_ColorControl = 22,
	}
}
