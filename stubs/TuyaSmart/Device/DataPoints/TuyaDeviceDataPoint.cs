// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): one data point of a
// device. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// One data point of a device. In the cloud file and the device cache it is an object with
    /// "index", "code", "type", "mode" ("ro", "rw" or "wo"), the fields of its kind, and "value".
    /// Boolean, Raw, None and unknown kinds use this class itself; the others use a subclass.
    /// A value set in NewValue is taken by the device at its next ApplyDataPoints.
    /// </summary>
    public class TuyaDeviceDataPoint
    {
        internal TuyaDeviceDataPoint(JObject definition, TuyaDeviceDataPointTypeEnum dataPointType)
        {
            DataPointIndex = (int)definition["index"];
            Code = (string)definition["code"] ?? string.Empty;
            Mode = (string)definition["mode"] ?? "rw";
            DataPointType = dataPointType;
        }

        public int DataPointIndex { get; }

        public string Code { get; }

        public string Mode { get; }

        public TuyaDeviceDataPointTypeEnum DataPointType { get; }

        /// <summary>
        /// Boolean: bool. Value and Bitmap: long. Enum, String, Colour, Raw and Schedule: string.
        /// Command: string or number. Null until the device has a value.
        /// </summary>
        public object CurrentValue { get; internal set; }

        public object NewValue { get; set; }

        /// <summary>
        /// Builds the data point a cloud file or cache entry describes, with its value.
        /// </summary>
        internal static TuyaDeviceDataPoint FromJson(JObject definition)
        {
            TuyaDeviceDataPointTypeEnum dataPointType = ParseType((string)definition["type"]);
            TuyaDeviceDataPoint dataPoint;
            switch (dataPointType)
            {
                case TuyaDeviceDataPointTypeEnum.Value:
                    dataPoint = new TuyaDeviceValueDataPoint(definition);
                    break;
                case TuyaDeviceDataPointTypeEnum.String:
                    dataPoint = new TuyaDeviceStringDataPoint(definition);
                    break;
                case TuyaDeviceDataPointTypeEnum.Enum:
                    dataPoint = new TuyaDeviceEnumDataPoint(definition);
                    break;
                case TuyaDeviceDataPointTypeEnum.Colour:
                    dataPoint = new TuyaDeviceRgbHsvDataPoint(definition);
                    break;
                case TuyaDeviceDataPointTypeEnum.Bitmap:
                    dataPoint = new TuyaDeviceBitmapDataPoint(definition);
                    break;
                case TuyaDeviceDataPointTypeEnum.Command:
                    dataPoint = new TuyaDeviceCommandDataPoint(definition);
                    break;
                case TuyaDeviceDataPointTypeEnum.Schedule:
                    dataPoint = new TuyaDeviceScheduleDataPoint(definition);
                    break;
                default:
                    dataPoint = new TuyaDeviceDataPoint(definition, dataPointType);
                    break;
            }

            if (definition["value"] is JValue value && value.Value != null && dataPoint.TryConvert(value.Value, out object converted))
            {
                dataPoint.CurrentValue = converted;
            }
            return dataPoint;
        }

        /// <summary>
        /// The entry for the cloud file or the device cache; without the value it is the schema.
        /// </summary>
        internal JObject ToJson(bool withValue)
        {
            JObject json = new JObject();
            json["index"] = DataPointIndex;
            json["code"] = Code;
            json["type"] = DataPointType.ToString().ToLowerInvariant();
            json["mode"] = Mode;
            AddDefinition(json);
            if (withValue && CurrentValue != null)
            {
                json["value"] = JToken.FromObject(CurrentValue);
            }
            return json;
        }

        /// <summary>
        /// Adds the fields of this kind of data point.
        /// </summary>
        internal virtual void AddDefinition(JObject json)
        {
        }

        /// <summary>
        /// Turns a value sent to the device, or read from the cloud, into this data point's own
        /// type. False when the device would not take it.
        /// </summary>
        internal virtual bool TryConvert(object value, out object converted)
        {
            converted = null;
            switch (DataPointType)
            {
                case TuyaDeviceDataPointTypeEnum.Boolean:
                    // A bool, true/false text, or 0 for off and 1 or 255 for on.
                    if (value is bool flag)
                    {
                        converted = flag;
                        return true;
                    }
                    if (value is string text && bool.TryParse(text.Trim(), out flag))
                    {
                        converted = flag;
                        return true;
                    }
                    if (TryGetNumber(value, out double number) && (number == 0 || number == 1 || number == 255))
                    {
                        converted = number != 0;
                        return true;
                    }
                    return false;

                case TuyaDeviceDataPointTypeEnum.Raw:
                    converted = ToText(value);
                    return true;

                default:
                    converted = value;
                    return true;
            }
        }

        internal static bool TryGetNumber(object value, out double number)
        {
            number = 0;
            if (value is string text)
            {
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
            }
            if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint ||
                value is long || value is ulong || value is float || value is double || value is decimal)
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return double.IsFinite(number);
            }
            return false;
        }

        internal static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal static ReadOnlyCollection<string> ReadStrings(JToken token)
        {
            return (token as JArray ?? new JArray()).Select(item => (string)item).ToList().AsReadOnly();
        }

        private static TuyaDeviceDataPointTypeEnum ParseType(string type)
        {
            // "bool" is the name in Tuya's own schemas.
            if (string.Equals(type, "bool", StringComparison.OrdinalIgnoreCase))
            {
                return TuyaDeviceDataPointTypeEnum.Boolean;
            }
            foreach (TuyaDeviceDataPointTypeEnum dataPointType in Enum.GetValues<TuyaDeviceDataPointTypeEnum>())
            {
                if (string.Equals(dataPointType.ToString(), type, StringComparison.OrdinalIgnoreCase))
                {
                    return dataPointType;
                }
            }
            return TuyaDeviceDataPointTypeEnum.UNKNOWN_VALUE;
        }
    }
}
