// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a number data
// point. Written from what the plug-in calls; not Tuya's own code.
using System;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A whole number between "min" and "max" (default 0 and 2147483647), with a "unit".
    /// Its value is a long; a number sent to it is rounded and kept within min and max.
    /// </summary>
    public class TuyaDeviceValueDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceValueDataPoint(JObject definition)
            : base(definition, TuyaDeviceDataPointTypeEnum.Value)
        {
            Min = (double?)definition["min"] ?? 0;
            Max = (double?)definition["max"] ?? int.MaxValue;
            Unit = (string)definition["unit"] ?? string.Empty;
        }

        public double Min { get; }

        public double Max { get; }

        public string Unit { get; }

        internal override void AddDefinition(JObject json)
        {
            json["min"] = Min;
            json["max"] = Max;
            json["unit"] = Unit;
        }

        internal override bool TryConvert(object value, out object converted)
        {
            converted = null;
            if (!TryGetNumber(value, out double number))
            {
                return false;
            }
            if (Max > Min)
            {
                number = Math.Min(Max, Math.Max(Min, number));
            }
            converted = (long)Math.Round(number);
            return true;
        }
    }
}
