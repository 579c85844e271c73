/*
 * Builds the HomeSeer value/status and value/graphic pairs that define how each plugin device
 * shows its state and which controls it offers. Each method takes a HomeSeer device reference and
 * adds pairs through HS.DeviceVSP_AddPair and HS.DeviceVGP_AddPair; no state is shared between the
 * methods. The data-point methods read a Tuya data point's Mode (a "w" marks it writable) and its
 * Min and Max or its command list, and they return true only when they added a control. Layout
 * comes from Render_Location rows and columns: sliders span three columns beside a one-column
 * number box, and command buttons fill a four-column grid.
 */
using HomeSeerAPI;
using Newtonsoft.Json;
using Scheduler;
using Scheduler.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text;
using System.Web;
using TuyaSmart.Cloud;
using TuyaSmart.Cloud.MessageQueue;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;
using TuyaSmart.Network.Mqtt;
using TuyaSmart.Network.Tcp;
using static HomeSeerAPI.VSVGPairs;

namespace HSPI_RendarenTuya
{
    public partial class HSPI : HomeSeerShared.HomeSeerSharedPluginBase
    {
        /// <summary>
        /// Gives the root device a status-only pair and an icon for each connection state, keyed by
        /// the integer value of TuyaDeviceConnectionState; none of these pairs is clickable. A new
        /// enum member needs its own pair here to get a label and an icon.
        /// </summary>
        private void CreateRootConnectionStatusDevices(int deviceRef)
        {
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            // SingleValue pairs match one exact device value, and the key is the enum's integer,
            // so renumbering TuyaDeviceConnectionState changes which label a stored value shows.
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = (int)TuyaDeviceConnectionState.Offline;
            valueStatusPair.Status = "Offline";
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = (int)TuyaDeviceConnectionState.Offline;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/off.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = (int)TuyaDeviceConnectionState.MQTT;
            valueStatusPair.Status = "MQTT";
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            // MQTT and TCP both use ok.png, so only the status text tells the two live transports
            // apart.
            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = (int)TuyaDeviceConnectionState.MQTT;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/ok.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = (int)TuyaDeviceConnectionState.TCP;
            valueStatusPair.Status = "TCP";
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = (int)TuyaDeviceConnectionState.TCP;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/ok.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = (int)TuyaDeviceConnectionState.Orphaned;
            valueStatusPair.Status = "Orphaned";
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = (int)TuyaDeviceConnectionState.PluginStopped;
            valueStatusPair.Status = "Plugin Stopped";
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            // Orphaned and PluginStopped (below) share nostatus.gif; Removing alone gets
            // alarm.png.
            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = (int)TuyaDeviceConnectionState.Orphaned;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/nostatus.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = (int)TuyaDeviceConnectionState.Removing;
            valueStatusPair.Status = "Removing";
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = (int)TuyaDeviceConnectionState.Removing;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/alarm.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = (int)TuyaDeviceConnectionState.PluginStopped;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/nostatus.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
        }

        /// <summary>
        /// Adds the pair for value 0. When isControllable is true, the pair is Both and marked
        /// _Off, so one entry gives both the status text and an Off button at the given row and
        /// column. Otherwise it is status only, and row and column go unused. Callers can change
        /// the text and the icon through the optional arguments.
        /// </summary>
        private void CreateOffControl(int deviceRef, bool isControllable, int row, int column, string statusName = "Off", string statusGraphic = "/images/HomeSeer/status/off.gif")
        {
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Both : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = 0;
            valueStatusPair.Status = statusName;
            if (isControllable)
            {
                valueStatusPair.ControlUse = ePairControlUse._Off;
                valueStatusPair.Render = Enums.CAPIControlType.Button;
                valueStatusPair.Render_Location.Row = row;
                valueStatusPair.Render_Location.Column = column;
            }
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 0;
            valueGraphicStatusPair.Graphic = statusGraphic;
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
        }

        /// <summary>
        /// Counterpart of CreateOffControl for value 255, marked _On. A device built with both
        /// methods has pairs only for 0 and 255, so setting its value for "on" needs 255, not 1.
        /// </summary>
        private void CreateOnControl(int deviceRef, bool isControllable, int row, int column, string statusName = "On", string statusGraphic = "/images/HomeSeer/status/on.gif")
        {
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Both : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = 255;
            valueStatusPair.Status = statusName;
            if (isControllable)
            {
                valueStatusPair.ControlUse = ePairControlUse._On;
                valueStatusPair.Render = Enums.CAPIControlType.Button;
                valueStatusPair.Render_Location.Row = row;
                valueStatusPair.Render_Location.Column = column;
            }
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 255;
            valueGraphicStatusPair.Graphic = statusGraphic;
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
        }

        /// <summary>
        /// Same value 0 and _Off use as CreateOffControl, with the fixed text "No Motion" and
        /// nomotion.gif.
        /// </summary>
        private void CreateNoMotionControl(int deviceRef, bool isControllable, int row, int column)
        {
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Both : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = 0;
            valueStatusPair.Status = "No Motion";
            if (isControllable)
            {
                valueStatusPair.ControlUse = ePairControlUse._Off;
                valueStatusPair.Render = Enums.CAPIControlType.Button;
                valueStatusPair.Render_Location.Row = row;
                valueStatusPair.Render_Location.Column = column;
            }
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 0;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/nomotion.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
        }

        /// <summary>
        /// Value-255 counterpart with the text "Motion" and motion.gif, marked _On when
        /// controllable.
        /// </summary>
        private void CreateMotionControl(int deviceRef, bool isControllable, int row, int column)
        {
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Both : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.Value = 255;
            valueStatusPair.Status = "Motion";
            if (isControllable)
            {
                valueStatusPair.ControlUse = ePairControlUse._On;
                valueStatusPair.Render = Enums.CAPIControlType.Button;
                valueStatusPair.Render_Location.Row = row;
                valueStatusPair.Render_Location.Column = column;
            }
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 255;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/motion.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
        }

        /// <summary>
        /// Turns a command data point into buttons and drop-down lists. A command whose neighbour
        /// has the same SortOrder becomes an entry in a list; every other command gets its own
        /// button. The counter i places controls four per row at row 1+i/4 and column 1+i%4, so i=5
        /// lands at row 2, column 2.
        /// </summary>
        private bool CreateCommandControls(int deviceRef, TuyaDeviceCommandDataPoint tuyaDeviceCommandDataPoint)
        {
            int i = 0;
            // sortPosition holds the SortOrder of the list being built, so each group gets its
            // leading placeholder only at its first entry.
            int sortPosition = int.MinValue;
            ReadOnlyCollection<TuyaDeviceDataPointCommand> tuyaDeviceDataPointCommands = tuyaDeviceCommandDataPoint.Commands;
            // With no commands there is nothing to show, and false tells the caller that no
            // controls were made.
            if (tuyaDeviceDataPointCommands.Count == 0)
            {
                return false;
            }
            for (int ci = 0; ci < tuyaDeviceDataPointCommands.Count; ci++)
            {
                // Grouping compares only neighbours, so commands that share a SortOrder must be
                // adjacent in Commands to form one list. For example, SortOrders 1,2,2,3 give a
                // button, one list with two entries, and a button, while 2,1,2 gives three
                // buttons.
                if ((ci < tuyaDeviceDataPointCommands.Count - 1 && tuyaDeviceDataPointCommands[ci].SortOrder == tuyaDeviceDataPointCommands[ci + 1].SortOrder) || (ci > 0 && tuyaDeviceDataPointCommands[ci].SortOrder == tuyaDeviceDataPointCommands[ci - 1].SortOrder))
                {
                    // First entry of a new group: this adds the list's leading "*" entry with
                    // value int.MinValue at the current cell, then advances i once for the whole
                    // list.
                    if (sortPosition != tuyaDeviceDataPointCommands[ci].SortOrder)
                    {
                        VSVGPairs.VSPair sortStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                        sortStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                        sortStatusPair.ControlUse = ePairControlUse.Not_Specified;
                        sortStatusPair.Value = int.MinValue;
                        sortStatusPair.Render = Enums.CAPIControlType.Single_Text_from_List;
                        sortStatusPair.Status = string.Empty;
                        sortStatusPair.IncludeValues = false;
                        sortStatusPair.Render_Location.Row = 1 + i / 4;
                        sortStatusPair.Render_Location.Column = 1 + i % 4;
                        sortStatusPair.Render_Location.ColumnSpan = 3;
                        sortStatusPair.StringListAdd = "*";
                        HS.DeviceVSP_AddPair(deviceRef, sortStatusPair);
                        sortPosition = tuyaDeviceDataPointCommands[ci].SortOrder;
                        i++;
                    }
                    // Each grouped command adds its name and CommandValue as one more list entry.
                    // i is not advanced here, so the other entries of a group take no extra grid
                    // cells.
                    VSVGPairs.VSPair listEntryPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                    listEntryPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                    listEntryPair.ControlUse = ePairControlUse.Not_Specified;
                    listEntryPair.Value = tuyaDeviceDataPointCommands[ci].CommandValue;
                    listEntryPair.Render = Enums.CAPIControlType.Single_Text_from_List;
                    listEntryPair.Status = tuyaDeviceDataPointCommands[ci].CommandName;
                    listEntryPair.IncludeValues = false;
                    listEntryPair.Render_Location.Row = 1 + i / 4;
                    listEntryPair.Render_Location.Column = 1 + i % 4;
                    listEntryPair.Render_Location.ColumnSpan = 3;
                    listEntryPair.StringListAdd = tuyaDeviceDataPointCommands[ci].CommandName;
                    HS.DeviceVSP_AddPair(deviceRef, listEntryPair);
                }
                else
                {
                    // A command with a unique SortOrder becomes its own one-column button and uses
                    // one grid cell.
                    VSVGPairs.VSPair commandControlPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                    commandControlPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                    // Commands here is the same collection that was read into
                    // tuyaDeviceDataPointCommands above.
                    commandControlPair.Value = tuyaDeviceCommandDataPoint.Commands[ci].CommandValue;
                    commandControlPair.Status = tuyaDeviceCommandDataPoint.Commands[ci].CommandName;
                    commandControlPair.ControlUse = ePairControlUse.Not_Specified;
                    commandControlPair.Render = Enums.CAPIControlType.Button;
                    commandControlPair.Render_Location.Row = 1 + i / 4;
                    commandControlPair.Render_Location.Column = 1 + i % 4;
                    commandControlPair.Render_Location.ColumnSpan = 1;
                    HS.DeviceVSP_AddPair(deviceRef, commandControlPair);
                    i++;
                }
            }
            // This is reached only when there is at least one command, so it returns true.
            return tuyaDeviceCommandDataPoint.Commands.Count > 0;
        }

        /// <summary>
        /// Shows a numeric reading as a range status. A writable point gets a slider across columns
        /// 1 to 3 and a number box in column 4; a read-only point gets only the status. The shown
        /// value is divided by divisor and has one decimal: with Min 0, Max 1000, divisor 10 and
        /// suffix "°C", a raw 235 shows as "23.5 °C". Returns whether the controls were added.
        /// </summary>
        private bool CreateValueStatus(int deviceRef, TuyaDeviceValueDataPoint tuyaDeviceValueDataPoint, string suffix, int divisor, string graphic)
        {
            bool isControllable = tuyaDeviceValueDataPoint.Mode.Contains("w");
            // A writable point uses Both, so the same range pair supplies the status text and the
            // slider's span, which is raw Min..Max before the divisor.
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Both : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            valueStatusPair.RangeStatusPrefix = string.Empty;
            // A null or blank suffix adds no trailing text; any other suffix gets a space before
            // it.
            valueStatusPair.RangeStatusSuffix = string.IsNullOrWhiteSpace(suffix) ? string.Empty : " " + suffix;
            valueStatusPair.RangeStart = tuyaDeviceValueDataPoint.Min;
            valueStatusPair.RangeEnd = tuyaDeviceValueDataPoint.Max;
            valueStatusPair.RangeStatusDecimals = 1;
            valueStatusPair.RangeStatusDivisor = divisor;
            if (isControllable)
            {
                valueStatusPair.ControlUse = ePairControlUse._Dim;
                valueStatusPair.Render = Enums.CAPIControlType.ValuesRangeSlider;
                valueStatusPair.Render_Location.Row = 1;
                valueStatusPair.Render_Location.Column = 1;
                valueStatusPair.Render_Location.ColumnSpan = 3;
            }
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);


            if (isControllable)
            {
                valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                // NumericTextEdit marks the numeric text-box entry. It sits far below any real
                // reading, so it can't clash with the Min..Max status range.
                valueStatusPair.Value = (int)HomeSeerControls.NumericTextEdit;
                valueStatusPair.ControlUse = ePairControlUse.Not_Specified;
                valueStatusPair.Render = Enums.CAPIControlType.TextBox_Number;
                valueStatusPair.Render_Location.Row = 1;
                valueStatusPair.Render_Location.Column = 4;
                valueStatusPair.Render_Location.ColumnSpan = 1;
                HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);
            }

            // Three icon bands cover values below Min, Min..Max and above Max. The outer two use
            // nostatus.gif, so a reading outside the data point's limits is marked. The 1e-8
            // offsets keep the bands from overlapping at Min and Max.
            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            // The lower band starts at about -2^31 and ends just under Min.
            valueGraphicStatusPair.RangeStart = (float)-(Math.Pow(2, 31) + 1);
            valueGraphicStatusPair.RangeEnd = tuyaDeviceValueDataPoint.Min - 1e-8;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/nostatus.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            valueGraphicStatusPair.RangeStart = tuyaDeviceValueDataPoint.Min;
            valueGraphicStatusPair.RangeEnd = tuyaDeviceValueDataPoint.Max;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/" + graphic;
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            // The upper band runs from just above Max to int.MaxValue.
            valueGraphicStatusPair.RangeStart = tuyaDeviceValueDataPoint.Max + 1e-8;
            valueGraphicStatusPair.RangeEnd = int.MaxValue;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/nostatus.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
            return isControllable;
        }

        /// <summary>
        /// Works like CreateValueStatus, but for brightness. It sets no divisor or suffix, gives a
        /// writable point Down and Up buttons on row 2 in addition to the slider and number box,
        /// and takes its icons from a table scaled over Min..Max instead of one graphic.
        /// </summary>
        private bool CreateBrightValueControls(int deviceRef, TuyaDeviceValueDataPoint tuyaDeviceValueDataPoint)
        {
            bool isControllable = tuyaDeviceValueDataPoint.Mode.Contains("w");
            // No RangeStatusDivisor is set, so the shown brightness is the raw value with one
            // decimal.
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Both : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            valueStatusPair.RangeStart = tuyaDeviceValueDataPoint.Min;
            valueStatusPair.RangeEnd = tuyaDeviceValueDataPoint.Max;
            valueStatusPair.RangeStatusPrefix = string.Empty;
            valueStatusPair.RangeStatusSuffix = string.Empty;
            valueStatusPair.RangeStatusDecimals = 1;
            if (isControllable)
            {
                valueStatusPair.ControlUse = ePairControlUse._Dim;
                valueStatusPair.Render = Enums.CAPIControlType.ValuesRangeSlider;
                valueStatusPair.Render_Location.Row = 1;
                valueStatusPair.Render_Location.Column = 1;
                valueStatusPair.Render_Location.ColumnSpan = 3;
            }
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);


            if (isControllable)
            {
                valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                valueStatusPair.ControlUse = ePairControlUse._Dim;
                // Down and Up identify the step buttons. They share the reserved low values with
                // the NumericTextEdit text box, so these three must stay distinct and outside
                // Min..Max.
                valueStatusPair.Value = (int)HomeSeerControls.Down;
                valueStatusPair.Status = "Down";
                valueStatusPair.Render = Enums.CAPIControlType.Button;
                valueStatusPair.Render_Location.Row = 2;
                valueStatusPair.Render_Location.Column = 1;
                valueStatusPair.Render_Location.ColumnSpan = 1;
                HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

                valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                valueStatusPair.ControlUse = ePairControlUse._Dim;
                valueStatusPair.Value = (int)HomeSeerControls.Up;
                valueStatusPair.Status = "Up";
                valueStatusPair.Render = Enums.CAPIControlType.Button;
                valueStatusPair.Render_Location.Row = 2;
                valueStatusPair.Render_Location.Column = 2;
                valueStatusPair.Render_Location.ColumnSpan = 1;
                HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

                valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                valueStatusPair.Value = (int)HomeSeerControls.NumericTextEdit;
                valueStatusPair.ControlUse = ePairControlUse.Not_Specified;
                valueStatusPair.Render = Enums.CAPIControlType.TextBox_Number;
                valueStatusPair.Render_Location.Row = 1;
                valueStatusPair.Render_Location.Column = 4;
                valueStatusPair.Render_Location.ColumnSpan = 1;
                HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);
            }
            // Each row holds a lower percent, an upper percent and a number for the image name.
            // Each upper bound ends just below the next row's start, so the rows cover 0 to 100 in
            // order.
            double[,] valueBrightnessColors = {
			{0, 05.99999999, 000.00},{06, 17.99999999, 025.00},{18, 24.99999999, 075.00},
			{25, 30.99999999, 000.00},{31, 42.99999999, 025.00},{43, 49.99999999, 075.00},
			{50, 55.99999999, 000.00},{56, 67.99999999, 025.00},{68, 74.99999999, 075.00},
			{75, 80.99999999, 000.00},{81, 92.99999999, 025.00},{93, 99.99999999, 075.00},
			{100, 100.0000000, 000.00}};
            // This is zero when Min equals Max, which collapses every band onto Min.
            double tuyaDeviceValueDataPointRange = tuyaDeviceValueDataPoint.Max - tuyaDeviceValueDataPoint.Min;

            for (int i = 0; i < valueBrightnessColors.GetLength(0); i++)
            {
                VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
                valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
                // Converts percent to a raw value. With Min 10 and Max 1000 (a range of 990), the
                // row 6..17.99999999 covers about 69.4 to 188.2.
                valueGraphicStatusPair.RangeStart = tuyaDeviceValueDataPoint.Min + valueBrightnessColors[i, 0] / 100 * tuyaDeviceValueDataPointRange;
                valueGraphicStatusPair.RangeEnd = tuyaDeviceValueDataPoint.Min + valueBrightnessColors[i, 1] / 100 * tuyaDeviceValueDataPointRange;
                // The file name is "luminance-" plus the lower percent, then "-" plus the third
                // column when that is nonzero. Row 6/25 gives luminance-6-25.png, row 25/0 gives
                // luminance-25.png, and row 100/0 gives luminance-100.png.
                StringBuilder imageFileName = new StringBuilder().Append("/images/HomeSeer/status/luminance-");
                imageFileName.Append(valueBrightnessColors[i, 0]);
                // A zero lower bound prints as "0", so the extra '0' makes the first row's file
                // luminance-00.png.
                if (Math.Abs(valueBrightnessColors[i, 0]) < double.Epsilon)
                {
                    imageFileName.Append('0');
                }
                // A zero third column adds no suffix, so the name ends at the lower percent.
                if (Math.Abs(valueBrightnessColors[i, 2]) > double.Epsilon)
                {
                    imageFileName.Append('-').Append(valueBrightnessColors[i, 2]);
                }
                valueGraphicStatusPair.Graphic = imageFileName.Append(".png").ToString();
                HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
            }
            return isControllable;
        }

        /// <summary>
        /// A battery point gets the fixed battery icons only when it is read-only and spans exactly
        /// 0..100. Any other point falls back to a plain value status with divisor 1, no suffix and
        /// counters.png, and the method returns that call's result; a writable point therefore gets
        /// a slider and a number box there.
        /// </summary>
        private bool CreateBatteryStatus(int deviceRef, TuyaDeviceValueDataPoint tuyaDeviceValueDataPoint)
        {
            if (tuyaDeviceValueDataPoint.Mode.Contains("w") || tuyaDeviceValueDataPoint.Min != 0 || tuyaDeviceValueDataPoint.Max != 100)
            {
                return CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, null, 1, "counters.png");
            }
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            valueStatusPair.RangeStart = tuyaDeviceValueDataPoint.Min;
            valueStatusPair.RangeEnd = tuyaDeviceValueDataPoint.Max;
            valueStatusPair.RangeStatusPrefix = string.Empty;
            // Unlike CreateValueStatus, Unit is used exactly as given, with no added space.
            valueStatusPair.RangeStatusSuffix = tuyaDeviceValueDataPoint.Unit;
            valueStatusPair.RangeStatusDecimals = 1;
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);

            // These bands are in percent. They work directly as raw values because this path runs
            // only when Min is 0 and Max is 100. The third column gives the icon number.
            double[,] batteryLevelRanges = {
			{000, 19.99999999, 000},{020, 39.99999999, 025},{040, 59.99999999, 050},
			{060, 79.99999999, 075},{080, 100, 100}
		};

            for (int ri = 0; ri < batteryLevelRanges.GetLength(0); ri++)
            {
                // A reading of 45 falls in 40..59.99999999 and shows battery_50.png; a reading of
                // 100 falls in the last band and shows battery_100.png.
                VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
                valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
                valueGraphicStatusPair.RangeStart = batteryLevelRanges[ri, 0];
                valueGraphicStatusPair.RangeEnd = batteryLevelRanges[ri, 1];
                StringBuilder imageFileName = new StringBuilder().Append("/images/HomeSeer/status/battery_");
                imageFileName.Append(((int)batteryLevelRanges[ri, 2]).ToString());
                valueGraphicStatusPair.Graphic = imageFileName.Append(".png").ToString();
                HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
            }
            // On the read-only battery path no control was created.
            return false;
        }

        /// <summary>
        /// A string point gets one pair at value 1: a Control text box across all four columns when
        /// writable, otherwise a status-only pair. A writable point uses Control rather than Both,
        /// so no status text is tied to value 1 in that case.
        /// </summary>
        private bool CreateStringControls(int deviceRef, TuyaDeviceStringDataPoint tuyaDeviceStringDataPoint)
        {
            bool isControllable = tuyaDeviceStringDataPoint.Mode.Contains("w");
            VSVGPairs.VSPair valueStatusPair = new VSVGPairs.VSPair(isControllable ? ePairStatusControl.Control : ePairStatusControl.Status);
            valueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueStatusPair.ControlUse = ePairControlUse.Not_Specified;
            valueStatusPair.Value = 1;
            if (isControllable)
            {
                valueStatusPair.Render = Enums.CAPIControlType.TextBox_String;
                valueStatusPair.Render_Location.Row = 1;
                valueStatusPair.Render_Location.Column = 1;
                valueStatusPair.Render_Location.ColumnSpan = 4;
            }
            valueStatusPair.IncludeValues = false;
            HS.DeviceVSP_AddPair(deviceRef, valueStatusPair);


            // A range over the whole int span gives unknown.png, and the single-value pair below
            // marks value 1, the value the string pair uses, with ok.png.
            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            valueGraphicStatusPair.RangeStart = (float)-(Math.Pow(2, 31) + 1.000000);
            valueGraphicStatusPair.RangeEnd = int.MaxValue;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/unknown.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 1;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/ok.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);
            return isControllable;
        }

        /// <summary>
        /// A schedule point gets controls only when writable: a value-0 pair with no render type
        /// and a zero location, and a "Clear Schedules" button with value 1. Icon pairs map 1 to
        /// ok.png and 2 to calendar.gif, on top of a full-int range with unknown.png. Returns
        /// whether the controls were added.
        /// </summary>
        private bool CreateScheduleControls(int deviceRef, TuyaDeviceScheduleDataPoint tuyaDeviceScheduleDataPoint)
        {
            bool isControllable = tuyaDeviceScheduleDataPoint.Mode.Contains("w");
            if (isControllable)
            {
                // The value-0 pair has Not_Specified rendering, row 0, column 0 and span 0, so it
                // adds value 0 as a control without a visible widget.
                VSVGPairs.VSPair setValueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                setValueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                setValueStatusPair.ControlUse = ePairControlUse.Not_Specified;
                setValueStatusPair.Value = 0;
                setValueStatusPair.Render = Enums.CAPIControlType.Not_Specified;
                setValueStatusPair.Render_Location.Row = 0;
                setValueStatusPair.Render_Location.Column = 0;
                setValueStatusPair.Render_Location.ColumnSpan = 0;
                setValueStatusPair.IncludeValues = false;
                HS.DeviceVSP_AddPair(deviceRef, setValueStatusPair);

                setValueStatusPair = new VSVGPairs.VSPair(ePairStatusControl.Control);
                setValueStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
                setValueStatusPair.ControlUse = ePairControlUse.Not_Specified;
                setValueStatusPair.Value = 1;
                setValueStatusPair.Status = "Clear Schedules";
                setValueStatusPair.Render = Enums.CAPIControlType.Button;
                setValueStatusPair.Render_Location.Row = 1;
                setValueStatusPair.Render_Location.Column = 1;
                setValueStatusPair.Render_Location.ColumnSpan = 1;
                setValueStatusPair.IncludeValues = false;
                HS.DeviceVSP_AddPair(deviceRef, setValueStatusPair);
            }

            VSVGPairs.VGPair valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.Range;
            valueGraphicStatusPair.RangeStart = int.MinValue;
            valueGraphicStatusPair.RangeEnd = int.MaxValue;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/unknown.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            // Value 1 is both the Clear Schedules command value and the state shown with ok.png.
            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 1;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/status/ok.png";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            valueGraphicStatusPair = new VSVGPairs.VGPair();
            valueGraphicStatusPair.PairType = VSVGPairs.VSVGPairType.SingleValue;
            valueGraphicStatusPair.Set_Value = 2;
            valueGraphicStatusPair.Graphic = "/images/HomeSeer/ui/calendar.gif";
            HS.DeviceVGP_AddPair(deviceRef, valueGraphicStatusPair);

            return isControllable;
        }
    }
}
