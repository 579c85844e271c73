/*
 * Turns Tuya data points into HomeSeer status/control pairs (VSPair) and value-to-graphic pairs
 * (VGPair) on an existing HomeSeer device, identified by its reference. CreateEnumControls is the
 * general builder. The specialised Create* methods check that a data point has the shape they
 * expect, such as an entry count, a mode or a Min/Max. If it does, they add fixed labels, images
 * or hand-built pairs; if not, they fall back to the general enum or value builder. Each builder
 * returns whether the device ended up with user-facing controls. The last method copies an
 * account's MQTT setting onto a mapped Tuya device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using HomeSeerAPI;
using static HomeSeerAPI.Enums;
using HomeSeerAPI.Marshalling;
using static HomeSeerAPI.VSVGPairs;
using HomeSeerShared;
using Newtonsoft.Json.Linq;
using Scheduler;
using TuyaSmart;
using TuyaSmart.API;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;

namespace HSPI_RendarenTuya
{
	public partial class HSPI
	{
		/// <summary>
		/// Adds one single-value pair per enum entry, in list order, then the graphics. A pair's
		/// value is the entry's position unless the entry is numeric text, in which case the parsed
		/// number is used. Clashes are pushed upward. For example, ["1","a"] gives "1" the value 1;
		/// "a" starts at its index 1, clashes, and becomes 2. Returns true unless the data point is
		/// read-only, so callers learn whether controls exist.
		/// </summary>
		private bool CreateEnumControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint,
			Dictionary<int, string> valueFormatDictionary = null, string valueImagePath = null,
			Dictionary<int, string> valueImageDictionary = null)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			// More than 8 entries, or any entry longer than 10 characters, switches from a grid of
			// buttons to one drop-down list. For example, 9 short names give a list, and 3 names
			// with one of 12 characters also give a list.
			bool useStringValues = enumValues.Count > 8 || LongestString(enumValues) > 10;

			ePairStatusControl statusControl;
			// Matching ignores case. "ro" gives status-only pairs and "wo" gives control-only
			// pairs. Every other mode, including "rw", gives pairs that act as both.
			switch (tuyaDeviceEnumDataPoint.Mode.ToLower())
			{
				case "ro":
					statusControl = ePairStatusControl.Status;
					break;

				case "wo":
					statusControl = ePairStatusControl.Control;
					break;

				default:
					statusControl = ePairStatusControl.Both;
					break;
			}

			// Holds the values already given out, so no two pairs on the device share a value even
			// when numeric entries collide with positions.
			HashSet<int> usedValues = new HashSet<int>();

			int i = 0;
			// Despite its name, this tracks the smallest value assigned. It starts at int.MaxValue
			// so the first entry always replaces it; maxValue mirrors it from int.MinValue.
			// Together they give the range used by the default graphic.
			int lastValue = int.MaxValue;
			int maxValue = int.MinValue;
			foreach (string enumValue in enumValues)
			{
				int value = i;

				VSPair pair = new VSPair(statusControl);
				pair.PairType = VSVGPairType.SingleValue;

				// The switch only chooses ControlUse, which tells HomeSeer which pair counts as on
				// or off. The first two groups both map to _On_Alternate.
				switch (enumValue.ToLower())
				{
					case "on":
					case "open":
					case "true":
						pair.ControlUse = ePairControlUse._On_Alternate;
						break;

					case "white":
					case "colour":
					case "scene":
					case "scene_1":
					case "scene_2":
					case "scene_3":
					case "scene_4":
						pair.ControlUse = ePairControlUse._On_Alternate;
						break;

					case "closed":
					case "false":
					case "off":
						pair.ControlUse = ePairControlUse._Off;
						break;

					default:
						int parsedValue = int.MinValue;
						// Numeric entries keep their own number as the value: "0" becomes Off and
						// any other number becomes On_Alternate. A name not listed above keeps its
						// position as the value and has no specified use.
						if (int.TryParse(enumValue, out parsedValue))
						{
							value = parsedValue;
							if (parsedValue == 0)
								pair.ControlUse = ePairControlUse._Off;
							else
								pair.ControlUse = ePairControlUse._On_Alternate;
						}
						else
						{
							pair.ControlUse = ePairControlUse.Not_Specified;
						}
						break;
				}

				// Walks upward to the first free value. For example, ["2","x","y"]: "2" takes 2,
				// "x" takes 1, and "y" starts at 2, clashes, and takes 3.
				while (usedValues.Contains(value))
					value++;

				usedValues.Add(value);

				pair.Value = value;
				pair.IncludeValues = false;

				string status;
				// Labels are looked up by the final value, not by the position. The format string
				// receives that value as argument 0. Entries with no matching key show their raw
				// enum text.
				if (valueFormatDictionary != null && valueFormatDictionary.ContainsKey(value))
				{
					status = string.Format(valueFormatDictionary[value], value);
				}
				else
				{
					status = enumValue;
				}

				pair.Status = status;

				lastValue = Math.Min(lastValue, value);
				maxValue = Math.Max(maxValue, value);

				// In list mode every pair gets the same cell (row 1, column 1, span 3), so all
				// entries gather into one drop-down.
				if (useStringValues)
				{
					pair.Render = CAPIControlType.Single_Text_from_List;
					pair.Render_Location.Row = 1;
					pair.Render_Location.Column = 1;
					pair.Render_Location.ColumnSpan = 3;
				}
				else
				{
					pair.Render = CAPIControlType.Button;
					// Buttons fill a grid four wide by position. For example, the sixth entry (i =
					// 5) lands at row 2, column 2.
					pair.Render_Location.Row = 1 + i / 4;
					pair.Render_Location.Column = 1 + i % 4;
					pair.Render_Location.ColumnSpan = 1;
				}

				HS.DeviceVSP_AddPair(deviceRef, pair);
				// The list control is re-registered as Both, so the drop-down also shows the
				// current status and not just acts as a control. A status-only pair stays so.
				if (useStringValues && statusControl != ePairStatusControl.Status)
					HS.DeviceVSP_ChangePair(deviceRef, pair, ePairStatusControl.Both);

				i++;
			}

			// This comparison is exact and case-sensitive. Only the list ["open","closed"] in that
			// order gets the open and closed pictures, on values 0 and 1, which match their
			// positions.
			if (enumValues.Count == 2 && enumValues[0] == "open" && enumValues[1] == "closed")
			{
				VGPair vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = 0;
				vgp.Graphic = "/images/HomeSeer/status/open.png";
				HS.DeviceVGP_AddPair(deviceRef, vgp);

				vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = 1;
				vgp.Graphic = "/images/HomeSeer/status/closed.png";
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}
			else
			{
				// Images given per value are added as they are. Without them, one range graphic
				// covers every value.
				if (valueImageDictionary != null)
				{
					foreach (var kv in valueImageDictionary)
					{
						VGPair vgp = new VGPair();
						vgp.PairType = VSVGPairType.SingleValue;
						vgp.Set_Value = kv.Key;
						vgp.Graphic = kv.Value;
						HS.DeviceVGP_AddPair(deviceRef, vgp);
					}
				}
				else
				{
					VGPair vgp = new VGPair();
					vgp.PairType = VSVGPairType.Range;
					// With two or more distinct values the range spans smallest to largest. A
					// single entry leaves the two equal, so the range falls back to 0 through
					// Count - 1, which is 0..0.
					if (lastValue < maxValue)
					{
						vgp.RangeStart = lastValue;
						vgp.RangeEnd = maxValue;
					}
					else
					{
						vgp.RangeStart = 0;
						vgp.RangeEnd = enumValues.Count - 1;
					}

					vgp.Graphic = valueImagePath == null ? "/images/HomeSeer/status/ok.png" : valueImagePath;
					HS.DeviceVGP_AddPair(deviceRef, vgp);
				}
			}

			return statusControl != ePairStatusControl.Status;
		}

		/// <summary>
		/// Applies only to a 10-entry list. Keys 1 through 10 become "Siren n" labels and attach to
		/// whichever final values from CreateEnumControls match them. The volume image is the range
		/// graphic. Any other count goes to the general builder unchanged.
		/// </summary>
		private bool CreateAlarmtypeControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != 10)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			Dictionary<int, string> valueFormatDictionary = new Dictionary<int, string>(enumValues.Count);
			for (int value = 1; value <= enumValues.Count; value++)
				valueFormatDictionary[value] = $"Siren {value}";

			return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, valueFormatDictionary,
				"/images/HomeSeer/status/volumeup.png");
		}

		/// <summary>
		/// Used only for a read-only point, meaning its mode has no lowercase "w", with 4 or 5
		/// entries. Position n gets label and graphic n from the 4-entry or 5-entry tables. All
		/// pairs are status-only, so it returns false.
		/// </summary>
		private bool CreateBatteryStatusControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (tuyaDeviceEnumDataPoint.Mode.Contains("w") || enumValues.Count < 4 || enumValues.Count > 5)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			for (int value = 0; value < enumValues.Count; value++)
			{
				VSPair pair = new VSPair(ePairStatusControl.Status);
				pair.PairType = VSVGPairType.SingleValue;
				pair.Value = value;
				pair.Status = enumValues.Count == 4 ? batteryStatus4[value] : batteryStatus5[value];
				HS.DeviceVSP_AddPair(deviceRef, pair);

				VGPair vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = value;
				vgp.Graphic = enumValues.Count == 4 ? batteryGraphics4[value] : batteryGraphics5[value];
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}

			return false;
		}

		/// <summary>
		/// Needs exactly 4 entries. The labels are keyed to values 0 to 3, so they replace the raw
		/// text of entries whose final values are 0 to 3.
		/// </summary>
		private bool CreateCountdownControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != 4)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			Dictionary<int, string> valueFormatDictionary = new Dictionary<int, string>(enumValues.Count);
			valueFormatDictionary[0] = "On Continous";
			valueFormatDictionary[1] = "On 1 hour";
			valueFormatDictionary[2] = "On 3 hours";
			valueFormatDictionary[3] = "On 6 hours";

			return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, valueFormatDictionary);
		}

		/// <summary>
		/// Needs exactly 2 entries. Values 0 and 1 each get their own label and image. Null is
		/// passed for the range image because the per-value images are used instead.
		/// </summary>
		private bool CreateDecibelSensitivityControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != 2)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			Dictionary<int, string> valueFormatDictionary = new Dictionary<int, string>(enumValues.Count);
			valueFormatDictionary[0] = "Low Sensitivity";
			valueFormatDictionary[1] = "High Sensitivity";

			Dictionary<int, string> valueImageDictionary = new Dictionary<int, string>(enumValues.Count);
			valueImageDictionary[0] = "/images/HomeSeer/status/volumedown.png";
			valueImageDictionary[1] = "/images/HomeSeer/status/volumeup.png";

			return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, valueFormatDictionary, null,
				valueImageDictionary);
		}

		/// <summary>
		/// Needs exactly 3 entries. Labels are keyed to values 1, 2 and 3, and each applies only if
		/// CreateEnumControls assigns that value.
		/// </summary>
		private bool CreateLightmodeControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != 3)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			Dictionary<int, string> valueFormatDictionary = new Dictionary<int, string>(enumValues.Count);
			valueFormatDictionary[1] = "Color Cycle";
			valueFormatDictionary[2] = "Fixed Color";
			valueFormatDictionary[3] = "Nightlight";

			return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, valueFormatDictionary);
		}

		/// <summary>
		/// Needs exactly 3 entries. It labels values 0 to 2 and uses the motion image as the single
		/// range graphic.
		/// </summary>
		private bool CreateMotionSensitivityControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != 3)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			Dictionary<int, string> valueFormatDictionary = new Dictionary<int, string>(enumValues.Count);
			valueFormatDictionary[0] = "Low Sensitivity";
			valueFormatDictionary[1] = "Medium Sensitivity";
			valueFormatDictionary[2] = "High Sensitivity";

			return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, valueFormatDictionary,
				"/images/HomeSeer/status/motion.gif");
		}

		/// <summary>
		/// Needs exactly 8 entries. Values 0 to 7 each get a direction label and a swipe image.
		/// Eight entries stays within the button limit unless an entry name is longer than 10
		/// characters.
		/// </summary>
		private bool CreatePtzControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != 8)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			Dictionary<int, string> valueFormatDictionary = new Dictionary<int, string>(enumValues.Count);
			valueFormatDictionary[0] = "Up";
			valueFormatDictionary[1] = "Right 1";
			valueFormatDictionary[2] = "Right 2";
			valueFormatDictionary[3] = "Lower";
			valueFormatDictionary[4] = "Down 1";
			valueFormatDictionary[5] = "Down 2";
			valueFormatDictionary[6] = "Left";
			valueFormatDictionary[7] = "Top";

			Dictionary<int, string> valueImageDictionary = new Dictionary<int, string>(enumValues.Count);
			valueImageDictionary[0] = "/images/HomeSeer/status/swipe-up.png";
			valueImageDictionary[1] = "/images/HomeSeer/status/swipe-right.png";
			valueImageDictionary[2] = "/images/HomeSeer/status/swipe-right.png";
			valueImageDictionary[3] = "/images/HomeSeer/status/swipe-down.png";
			valueImageDictionary[4] = "/images/HomeSeer/status/swipe-down.png";
			valueImageDictionary[5] = "/images/HomeSeer/status/swipe-down.png";
			valueImageDictionary[6] = "/images/HomeSeer/status/swipe-left.png";
			valueImageDictionary[7] = "/images/HomeSeer/status/swipe-up.png";

			return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, valueFormatDictionary, null,
				valueImageDictionary);
		}

		/// <summary>
		/// The special layout applies only to a read-only value point whose Min is -20000 and Max
		/// is 20000. Anything else becomes a plain value status. It adds -20000 as a blank "ok"
		/// state, and -2000 to -2003 as the first four named states (table index i maps to -2000 -
		/// i). The range 0 to Max shows the fifth name with the number between "Progress " and "%".
		/// Returns false because all pairs are status-only.
		/// </summary>
		private bool CreateSdFormatStateControls(int deviceRef, TuyaDeviceValueDataPoint tuyaDeviceValueDataPoint)
		{
			if (tuyaDeviceValueDataPoint.Mode.Contains("w") || tuyaDeviceValueDataPoint.Min != -20000 || tuyaDeviceValueDataPoint.Max != 20000)
				return CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, null, 1, "counters.png");

			VSPair pair = new VSPair(ePairStatusControl.Status);
			pair.PairType = VSVGPairType.SingleValue;
			pair.Value = -20000;
			pair.Status = "";
			HS.DeviceVSP_AddPair(deviceRef, pair);
			VGPair vgp = new VGPair();
			vgp.PairType = VSVGPairType.SingleValue;
			vgp.Set_Value = -20000;
			vgp.Graphic = "/images/HomeSeer/status/ok.png";
			HS.DeviceVGP_AddPair(deviceRef, vgp);

			for (int i = 0; i < 4; i++)
			{
				pair = new VSPair(ePairStatusControl.Status);
				pair.PairType = VSVGPairType.SingleValue;
				pair.Value = -2000 - i;
				pair.Status = sdFormatStateNames[i];
				HS.DeviceVSP_AddPair(deviceRef, pair);
				vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = -2000 - i;
				vgp.Graphic = sdFormatStateGraphics[i];
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}

			pair = new VSPair(ePairStatusControl.Status);
			pair.PairType = VSVGPairType.Range;
			pair.RangeStart = 0;
			pair.RangeEnd = tuyaDeviceValueDataPoint.Max;
			pair.Status = sdFormatStateNames[4];
			pair.RangeStatusPrefix = "Progress ";
			pair.RangeStatusSuffix = "%";
			pair.IncludeValues = true;
			HS.DeviceVSP_AddPair(deviceRef, pair);
			vgp = new VGPair();
			vgp.PairType = VSVGPairType.Range;
			vgp.RangeStart = 0;
			vgp.RangeEnd = tuyaDeviceValueDataPoint.Max;
			vgp.Graphic = sdFormatStateGraphics[4];
			HS.DeviceVGP_AddPair(deviceRef, vgp);

			return false;
		}

		/// <summary>
		/// Needs a read-only point with Min 1 and Max 5. Values 1 to 5 take entries 0 to 4 of the
		/// name and graphic tables. Otherwise it falls back to a plain value status.
		/// </summary>
		private bool CreateSdStatusControls(int deviceRef, TuyaDeviceValueDataPoint tuyaDeviceValueDataPoint)
		{
			if (tuyaDeviceValueDataPoint.Mode.Contains("w") || tuyaDeviceValueDataPoint.Min != 1 || tuyaDeviceValueDataPoint.Max != 5)
				return CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, null, 1, "counters.png");

			for (int i = 0; i < 5; i++)
			{
				VSPair pair = new VSPair(ePairStatusControl.Status);
				pair.PairType = VSVGPairType.SingleValue;
				pair.Value = i+1;
				pair.Status = sdStatusNames[i];
				HS.DeviceVSP_AddPair(deviceRef, pair);
				VGPair vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = i + 1;
				vgp.Graphic = sdStatusGraphics[i];
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}

			return false;
		}

		/// <summary>
		/// The status table has one more entry than the enum list. Entry 0 is a status-only state,
		/// and entries 1 onward are buttons whose grid position uses i - 1. For example, i = 1 sits
		/// at row 1, column 1, and i = 5 at row 2, column 1. Returns true.
		/// </summary>
		private bool CreateVacuumDirectionalControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != vacuumDirectionStatus.Length - 1)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			for (int i = 0; i < vacuumDirectionStatus.Length; i++)
			{
				VSPair pair = new VSPair(i == 0 ? ePairStatusControl.Status : ePairStatusControl.Both);

				pair.PairType = VSVGPairType.SingleValue;
				pair.Value = i;
				pair.Status = vacuumDirectionStatus[i];
				if (i > 0)
				{
					pair.ControlUse = (ePairControlUse)vacuumDirectionControlUse[i];
					pair.Render_Location.Row = 1 + (i - 1) / 4;
					pair.Render_Location.Column = 1 + (i - 1) % 4;
					pair.Render_Location.ColumnSpan = 1;
					pair.Render = CAPIControlType.Button;
				}

				HS.DeviceVSP_AddPair(deviceRef, pair);
				VGPair vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = i;
				vgp.Graphic = vacuumDirectionGraphics[i];
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}

			return true;
		}

		/// <summary>
		/// Needs the entry count to equal the mode table length. Slot j moves entry 0 to the last
		/// grid cell and shifts the others forward. For example, with five modes, i = 0 goes to j =
		/// 4 (row 2, column 1) and i = 1 to j = 0 (row 1, column 1).
		/// </summary>
		private bool CreateVacuumModeControls(int deviceRef, TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint)
		{
			IList<string> enumValues = tuyaDeviceEnumDataPoint.EnumValues;
			if (enumValues.Count != vacuumModeStatus.Length)
				return CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint);

			for (int i = 0; i < vacuumModeStatus.Length; i++)
			{
				VSPair pair = new VSPair(ePairStatusControl.Both);

				pair.PairType = VSVGPairType.SingleValue;
				pair.Value = i;
				pair.Status = vacuumModeStatus[i];
				pair.ControlUse = (ePairControlUse)vacuumModeControlUse[i];
				pair.Render = CAPIControlType.Button;
				int j = i == 0 ? vacuumModeStatus.Length - 1 : i - 1;
				pair.Render_Location.Row = 1 + j / 4;
				pair.Render_Location.Column = 1 + j % 4;
				pair.Render_Location.ColumnSpan = 1;
				HS.DeviceVSP_AddPair(deviceRef, pair);
				VGPair vgp = new VGPair();
				vgp.PairType = VSVGPairType.SingleValue;
				vgp.Set_Value = i;
				vgp.Graphic = vacuumModeGraphics[i];
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}

			return true;
		}

		/// <summary>
		/// Controls are built only when the mode contains "w"; a read-only point adds nothing and
		/// returns false. When writable, it adds a picker and a slider over 0 to 0xFFFFFF, Down and
		/// Up buttons, and a named-colour list on row 2.
		/// </summary>
		private bool CreateColorControls(int deviceRef, TuyaDeviceRgbHsvDataPoint tuyaDeviceRgbHsvDataPoint)
		{
			bool useRgbColorValue = tuyaDeviceRgbHsvDataPoint.Mode.Contains("w");
			if (useRgbColorValue)
			{
				VSPair pair = new VSPair(ePairStatusControl.Control);
				pair.PairType = VSVGPairType.Range;
				pair.ControlUse = ePairControlUse._ColorControl;
				pair.RangeStart = 0;
				pair.RangeEnd = 0xFFFFFF;
				pair.Render = CAPIControlType.Color_Picker;
				pair.Render_Location.Row = 1;
				pair.Render_Location.Column = 1;
				pair.Render_Location.ColumnSpan = 3;
				HS.DeviceVSP_AddPair(deviceRef, pair);

				pair = new VSPair(ePairStatusControl.Both);
				pair.PairType = VSVGPairType.Range;
				pair.ControlUse = ePairControlUse._ColorControl;
				pair.IncludeValues = false;
				pair.RangeStart = 0;
				pair.RangeEnd = 0xFFFFFF;
				pair.Render = CAPIControlType.ValuesRangeSlider;
				pair.Render_Location.Row = 1;
				pair.Render_Location.Column = 4;
				pair.Render_Location.ColumnSpan = 3;
				HS.DeviceVSP_AddPair(deviceRef, pair);

				pair = new VSPair(ePairStatusControl.Control);
				pair.PairType = VSVGPairType.SingleValue;
				pair.ControlUse = ePairControlUse.Not_Specified;
				// Down and Up use the reserved low values so they cannot clash with colour values,
				// which lie in 0..0xFFFFFF.
				pair.Value = (int)HomeSeerControls.Down;
				pair.Render = CAPIControlType.Button;
				pair.Status = "Down";
				pair.Render_Location.Row = 2;
				pair.Render_Location.Column = 1;
				pair.Render_Location.ColumnSpan = 1;
				HS.DeviceVSP_AddPair(deviceRef, pair);
				pair = new VSPair(ePairStatusControl.Control);
				pair.PairType = VSVGPairType.SingleValue;
				pair.ControlUse = ePairControlUse.Not_Specified;
				pair.Value = (int)HomeSeerControls.Up;
				pair.Render = CAPIControlType.Button;
				pair.Status = "Up";
				pair.Render_Location.Row = 2;
				pair.Render_Location.Column = 2;
				pair.Render_Location.ColumnSpan = 1;
				HS.DeviceVSP_AddPair(deviceRef, pair);

				pair = new VSPair(ePairStatusControl.Control);
				pair.PairType = VSVGPairType.SingleValue;
				pair.ControlUse = ePairControlUse._ColorControl;
				// Value int.MinValue sits outside the colour range. It carries the "*" first item
				// of the named-colour list in row 2, column 3.
				pair.Value = int.MinValue;
				pair.Render = CAPIControlType.Single_Text_from_List;
				pair.Status = "";
				pair.IncludeValues = false;
				pair.Render_Location.Row = 2;
				pair.Render_Location.Column = 3;
				pair.Render_Location.ColumnSpan = 3;
				pair.StringListAdd = "*";
				HS.DeviceVSP_AddPair(deviceRef, pair);

				// Each colour name is added to the same list cell, with the integer from
				// Colors.ColorToInteger as its value. Choosing a name therefore sends that colour
				// value.
				foreach (string color in Colors.ColorNames())
				{
					pair.PairType = VSVGPairType.SingleValue;
					pair.ControlUse = ePairControlUse._ColorControl;
					pair.Value = Colors.ColorToInteger(color);
					pair.Render = CAPIControlType.Single_Text_from_List;
					pair.Status = color;
					pair.IncludeValues = false;
					pair.Render_Location.Row = 2;
					pair.Render_Location.Column = 3;
					pair.Render_Location.ColumnSpan = 3;
					pair.StringListAdd = color;
					HS.DeviceVSP_AddPair(deviceRef, pair);
				}

				// One range graphic covers the whole 24-bit colour space, so any colour value
				// shows the same custom-colour image.
				VGPair vgp = new VGPair();
				vgp.PairType = VSVGPairType.Range;
				vgp.RangeStart = 0;
				vgp.RangeEnd = 0xFFFFFF;
				vgp.Graphic = "/images/HomeSeer/status/custom-color.png";
				HS.DeviceVGP_AddPair(deviceRef, vgp);
			}

			return useRgbColorValue;
		}

		/// <summary>
		/// Used only when there are exactly 8 labels; otherwise nothing is added. Entry 0 takes
		/// value 0 and entry i takes the single bit 1 &lt;&lt; (i - 1), so i = 1 gives 1 and i = 3
		/// gives 4. Graphics are "ok" for 0 and "alarm" for 1 up to 2^BitCount - 1, which is 255
		/// for BitCount 8.
		/// </summary>
		private bool CreateVacuumErrorStatus(int deviceRef, TuyaDeviceBitmapDataPoint tuyaDeviceBitmapDataPoint)
		{
			if (tuyaDeviceBitmapDataPoint.LabelValues.Count != 8)
				return false;

			for (int i = 0; i < vacuumErrorStatus.Length; i++)
			{
				VSPair pair = new VSPair(ePairStatusControl.Status);

				pair.PairType = VSVGPairType.SingleValue;
				pair.Value = i == 0 ? i : 1 << (i - 1);
				pair.Status = vacuumErrorStatus[i];
				HS.DeviceVSP_AddPair(deviceRef, pair);
			}

			VGPair vgp = new VGPair();
			vgp.PairType = VSVGPairType.SingleValue;
			vgp.Set_Value = 0;
			vgp.Graphic = "/images/HomeSeer/status/ok.png";
			HS.DeviceVGP_AddPair(deviceRef, vgp);

			vgp = new VGPair();
			vgp.PairType = VSVGPairType.Range;
			vgp.RangeStart = 1;
			vgp.RangeEnd = (1 << tuyaDeviceBitmapDataPoint.BitCount) - 1;
			vgp.Graphic = "/images/HomeSeer/status/alarm.png";
			HS.DeviceVGP_AddPair(deviceRef, vgp);

			return false;
		}

		private bool CreateFaultStatus(int deviceRef, TuyaDeviceBitmapDataPoint tuyaDeviceBitmapDataPoint)
		{
			// A cap of 32 labels keeps the shift within long width.
			if (tuyaDeviceBitmapDataPoint.LabelValues.Count > 32)
				return false;

			// Zero means no bit is set, so it gets the "Ok" text. Any non-zero bit pattern falls
			// into the "Error" range below.
			VSPair pair = new VSPair(ePairStatusControl.Status);

			pair.PairType = VSVGPairType.SingleValue;
			pair.Value = 0;
			pair.Status = "Ok";
			HS.DeviceVSP_AddPair(deviceRef, pair);

			pair = new VSPair(ePairStatusControl.Status);

			pair.PairType = VSVGPairType.Range;
			pair.RangeStart = 1;
			// The range end is built with a long shift. For example, BitCount 4 gives 1 to 15, and
			// BitCount 32 gives 1 to 4294967295.
			pair.RangeEnd = (1L << tuyaDeviceBitmapDataPoint.BitCount) - 1;
			pair.Status = "Error";
			HS.DeviceVSP_AddPair(deviceRef, pair);

			VGPair vgp = new VGPair();
			vgp.PairType = VSVGPairType.SingleValue;
			vgp.Set_Value = 0;
			vgp.Graphic = "/images/HomeSeer/status/ok.png";
			HS.DeviceVGP_AddPair(deviceRef, vgp);

			vgp = new VGPair();
			vgp.PairType = VSVGPairType.Range;
			vgp.RangeStart = 1;
			vgp.RangeEnd = (1L << tuyaDeviceBitmapDataPoint.BitCount) - 1;
			vgp.Graphic = "/images/HomeSeer/status/alarm.png";
			HS.DeviceVGP_AddPair(deviceRef, vgp);

			return false;
		}

		/// <summary>
		/// Returns the length of the longest item, or 0 for an empty list. CreateEnumControls uses
		/// it for its 10-character test.
		/// </summary>
		private int LongestString(IList<string> items)
		{
			int maxLength = 0;
			foreach (string item in items)
			{
				if (item.Length > maxLength)
					maxLength = item.Length;
			}

			return maxLength;
		}

		/// <summary>
		/// Does nothing for a null device, for an ID with no HomeSeer mapping (reference 0), or for
		/// a device the cache cannot find. Otherwise it sets MqttOnly from the owning account's
		/// MQTT_ONLY setting, passing the global MQTT-only value into the resolver. If the account
		/// is unknown, the flag is left as it was.
		/// </summary>
		private void SetTuyaDeviceToHomeSeerDeviceSettings(TuyaSmart.Device.TuyaDevice tuyaDevice)
		{
			if (tuyaDevice == null)
				return;

			int deviceRef = pluginData.DeviceMappings.GetHomeSeerDevice(tuyaDevice.Id);
			if (deviceRef == 0) // Device not mapped?
				return;

			if (DeviceInfoCache.GetOrAddDevice(deviceRef) == null) // Device not in HomeSeer?
				return;

			Account account = pluginData.AccountState.GetAccountById(tuyaDevice.AccountId);
			if (account != null)
				tuyaDevice.MqttOnly = account.ResolveNullableBoolSetting(ConfigPage.MQTT_ONLY, pluginData.GlobalMqttOnly);
		}
	}
}
